/*
 * Builds a small scene in which SignColorPickerPlugin runs beside the game's text dialog and one
 * sign, and drives it by one-line text commands. Run acts through Engine or the dialog, runs one
 * frame, then answers with either a short reply or a report. The reports come from Show and
 * SignState, which read the live dialog and the sign's ZDO. Dispose tears the whole scene down.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace SignColorPicker.Example
{
    /// <summary>
    /// The host's part: loads the plug-in as BepInEx's loader does and plays the game's part (event
    /// system, language, HUD with its text dialog, one sign, input and frames).
    /// </summary>
    public sealed class Host : IDisposable
    {
        public readonly SignColorPickerPlugin Plugin;
        public readonly TextInput Dialog;
        public readonly Sign Sign;

        public Host(string configPath, ZDO signZdo = null)
        {
            // Set before the plug-in exists, because its base constructor reads Paths.ConfigPath
            // to place its config file.
            Paths.ConfigPath = configPath;
            new GameObject("EventSystem").AddComponent<EventSystem>();
            Localization.instance.SetLanguage("English");
            // The new object is active, so the plug-in's Awake runs inside AddComponent, before
            // the dialog and sign below are built.
            Plugin = new GameObject("BepInEx_Manager").AddComponent<SignColorPickerPlugin>();
            Dialog = GamePrefabs.TextDialog();
            // Without a ZDO the sign starts blank, and SignState reports -1 for the alignment key.
            Sign = GamePrefabs.Sign(signZdo ?? new ZDO(), Vector3.zero);
            // One frame, so every behaviour has had Update and LateUpdate before the first
            // command.
            Frame();
        }

        public void Frame(float seconds = 0.02f) { Engine.RunFrame(seconds); }
        /// <summary>The player uses the sign.</summary>
        public void Open() { Dialog.RequestText(Sign, "$piece_sign_input", Sign.m_characterLimit); }
        public GameObject Find(string name)
        {
            // Inactive objects are skipped, and among equal names the first one created wins.
            return Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(o => o.name == name && o.activeInHierarchy);
        }
        public bool Click(string name)
        {
            GameObject target = Find(name);
            if (target != null) Engine.Click(target);
            return target != null;
        }
        /// <summary>Frames of 0.1 s until that much time has passed.</summary>
        public void Wait(float seconds)
        {
            // Steps of 0.1 s, rounded up: Wait(0.25) runs frames at 0, 0.1 and 0.2, three in all,
            // and zero or less runs none.
            for (float waited = 0f; waited < seconds; waited += 0.1f) Frame(0.1f);
        }

        /// <summary>Carries out one command, runs a frame and answers with what the player sees.</summary>
        public string Run(string line)
        {
            // Splits at the first space only, so "type Hello world" types "Hello world".
            string[] parts = line.Trim().Split(new[] { ' ' }, 2);
            string argument = parts.Length > 1 ? parts[1] : "";
            float seconds;
            string reply;
            switch (parts[0])
            {
                case "open": Open(); reply = "opened"; break;
                case "click": reply = Click(argument) ? "clicked " + argument : "no active object named " + argument; break;
                case "type": reply = Engine.Type(argument) ? "typed " + argument : "no focused field"; break;
                case "enter": Engine.PressEnter(); reply = "pressed Enter"; break;
                case "wait":
                    // A bad number returns before any frame runs.
                    if (!float.TryParse(argument, NumberStyles.Float, CultureInfo.InvariantCulture, out seconds)) return "wait takes seconds\n";
                    Wait(seconds);
                    reply = "waited " + argument + " s";
                    break;
                case "lang": Localization.instance.SetLanguage(argument); reply = "language " + argument; break;
                // No reply yet: the report is built after the frame below.
                case "show": case "sign": reply = null; break;
                default: return "unknown command: " + parts[0] + "\n";
            }
            // The frame comes first so that effects which wait for Update show in the answer, such
            // as focus after ActivateInputField or Enter submitting the dialog.
            Frame();
            return (reply ?? (parts[0] == "show" ? Show() : SignState())) + "\n";
        }

        /// <summary>The dialog's active controls with caption, caption colour and tooltip; focus, editor colour and HEX status.</summary>
        public string Show()
        {
            if (!Dialog.m_panel.activeInHierarchy) return "the dialog is closed";
            StringBuilder text = new StringBuilder();
            // Inactive controls are left out, and the rest come depth first in sibling order.
            foreach (Selectable control in Dialog.m_panel.GetComponentsInChildren<Selectable>(false))
            {
                // A control with no active text is reported by the colour of its own Graphic.
                TMP_Text caption = control.GetComponentsInChildren<TMP_Text>(false).FirstOrDefault();
                Graphic look = caption ?? control.GetComponent<Graphic>();
                UITooltip tooltip = control.GetComponent<UITooltip>();
                text.Append(control.name).Append(caption != null ? " \"" + caption.text + "\"" : "")
                    .Append(" #").Append(ColorUtility.ToHtmlStringRGB(look.color))
                    .Append(tooltip != null && tooltip.m_text.Length > 0 ? " (" + tooltip.m_text + ")" : "").Append('\n');
            }
            TMP_InputField focused = Engine.FocusedField;
            text.Append("focus: ").Append(focused != null ? focused.name + " \"" + focused.text + "\"" : "none").Append('\n');
            text.Append("editor colour: #").Append(ColorUtility.ToHtmlStringRGB(Dialog.m_inputField.textComponent.color));
            GameObject status = Find("HexStatus");
            if (status != null) text.Append("\nHEX status: ").Append(status.GetComponent<TMP_Text>().text);
            return text.ToString();
        }

        public string SignState()
        {
            // -1 means no int is stored under that key on this ZDO.
            ZDO zdo = Sign.m_nview.GetZDO();
            return "text: " + zdo.GetString("text", "") + "\nvertical alignment: " +
                zdo.GetInt("SignColorPicker.VerticalAlignment", -1) + " on the ZDO, " + Sign.m_textWidget.verticalAlignment + " on the sign";
        }

        /// <summary>Destroys every object, the plug-in's too (OnDestroy), at the end of one more frame.</summary>
        public void Dispose()
        {
            // Destroy only queues; the frame below destroys each root with its children and sends
            // OnDestroy to the behaviours that had awoken.
            foreach (GameObject root in Resources.FindObjectsOfTypeAll<GameObject>().Where(o => o.transform.parent == null))
                UnityEngine.Object.Destroy(root);
            Frame();
        }
    }
}
