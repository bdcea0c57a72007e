/*
 * Extends the game's sign-editing dialog with a row of added controls: a colour palette with a
 * custom HEX field, a symbol picker, a font-size menu and a vertical-alignment toggle. Harmony
 * patches on TextInput drive it. The RequestText prefix clears earlier state, and the postfix
 * strips color and size tags into the editor and builds the controls by copying the dialog's
 * Cancel button. The setText prefix wraps the submitted text in the chosen tags again, and the
 * Hide postfix tears everything down. All dialog state sits in static fields shared by the patches
 * and the per-frame Update/LateUpdate, so Cleanup runs before each dialog and after it hides.
 * Custom colours live in a config entry that is polled for file changes, and alignment is stored
 * per sign in its network ZDO.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Globalization;
using System.IO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace SignColorPicker
{
    [BepInPlugin(Guid, Name, Version)]
    public sealed class SignColorPickerPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also serves as the Harmony instance ID, so UnpatchSelf in OnDestroy removes the patches
        /// that Awake applied under this ID.
        /// </summary>
        public const string Guid = "com.obdeza.ValheimSignColorPicker";
        public const string Name = "SignColorPicker";
        public const string Version = "1.0.5";

        private Harmony harmony;
        private static SignColorPickerPlugin instance;
        /// <summary>
        /// The TextInput dialog currently being extended; patches compare their __instance to it so
        /// other dialogs pass through untouched.
        /// </summary>
        private static TextInput owner;
        /// <summary>
        /// root holds every added control, so destroying it in Cleanup removes them all; colorMenu
        /// is the palette popup under root.
        /// </summary>
        private static GameObject root, colorMenu;
        private static Button picker;
        /// <summary>
        /// An empty string means no color tag (default sign colour); otherwise the value that goes
        /// into "&lt;color=...&gt;", such as "#FF4040" or whatever value the sign's existing tag
        /// carried.
        /// </summary>
        private static string selectedColor = "";
        /// <summary>
        /// Entries of the size menu after its automatic row, so the menu has FontSizes.Length + 1 =
        /// 23 rows.
        /// </summary>
        private static readonly float[] FontSizes = { 2, 3, 4, 5, 6, 7, 8, 9, 10, 12, 14, 16, 18, 20, 24, 28, 32, 36, 40, 48, 56, 64 };
        /// <summary>
        /// Size written into "&lt;size=...&gt;" on submit; an empty string means no size tag, shown
        /// as "A".
        /// </summary>
        private static string selectedSize = "";
        /// <summary>
        /// Keyed by the same string ApplySize stores in selectedSize ("" for automatic), so
        /// MarkCurrentSize can highlight the matching row.
        /// </summary>
        private static readonly Dictionary<string, Button> SizeOptions = new Dictionary<string, Button>();
        private static Button symbolButton;
        private static GameObject symbolMenu;
        private static Button sizeButton;
        private static GameObject sizeMenu;
        private static Button alignmentButton;
        /// <summary>
        /// 0 = middle, 1 = top, 2 = bottom; only written to the sign when its SetText runs.
        /// </summary>
        private static int selectedVertical;
        /// <summary>
        /// ZDO key under which the chosen vertical alignment is stored on each sign, shared by
        /// every client that reads it.
        /// </summary>
        private const string VerticalAlignmentKey = "SignColorPicker.VerticalAlignment";
        private static TMP_Text inputLabel;
        /// <summary>
        /// Editor label colour before tinting, used again whenever selectedColor does not parse as
        /// a colour.
        /// </summary>
        private static Color inputLabelColor;
        /// <summary>
        /// standardInput is the input field whose label size was captured in standardInputFontSize;
        /// editorFontSize is the size KeepEditorFontSize pins every frame.
        /// </summary>
        private static object standardInput;
        private static float standardInputFontSize, editorFontSize;
        /// <summary>
        /// Puts the editor label's colour, auto-sizing and font size back; set by InitializeEditor
        /// and run once by Cleanup.
        /// </summary>
        private static Action restoreInputAppearance;
        /// <summary>
        /// Shared copy of a TMP caption material, created on first need by CreateCaption and
        /// destroyed by Cleanup.
        /// </summary>
        private static Material captionMaterial;
        private ConfigEntry<string> customColors;
        /// <summary>
        /// Undo actions for changes made to objects the dialog owns (Cancel/OK layout, focus
        /// handlers on them), which outlive root; Cleanup runs and clears them.
        /// </summary>
        private static readonly List<Action> RestoreButtons = new List<Action>();
        /// <summary>
        /// Code points the symbol font can render, filled by CollectSymbols and paged 64 at a time
        /// by BuildSymbols.
        /// </summary>
        private static List<uint> availableSymbols = new List<uint>();
        private static int symbolPage;
        private static TMP_FontAsset symbolFont;
        /// <summary>
        /// The dialog's m_inputField, held as object and read or written through reflection by Get,
        /// Set and ActivateInputField calls.
        /// </summary>
        private static object input;
        /// <summary>
        /// The character limit the caller passed to RequestText, before BeforeRequest added 64.
        /// </summary>
        private static int originalLimit;
        /// <summary>
        /// Last seen write time of the config file; Update compares against it to notice external
        /// edits.
        /// </summary>
        private DateTime configWriteTime;
        /// <summary>
        /// Unscaled time of the next config-file poll, advanced by 0.5 s per poll.
        /// </summary>
        private float nextConfigCheck;
        /// <summary>
        /// Set when the palette needs rebuilding; consumed in the next Update, so changes from
        /// events and file polls are batched into one rebuild.
        /// </summary>
        private bool paletteDirty;
        private static bool Russian
        {
            // True only when localization exists and its selected language equals "Russian"
            // ignoring case; every other language gets the English texts.
            get { return Localization.instance != null && string.Equals(Localization.instance.GetSelectedLanguage(), "Russian", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// Binds the palette entry, records the config file's current write time so the first poll
        /// does not reload it needlessly, subscribes to setting changes and patches this class's
        /// Harmony-attributed methods.
        /// </summary>
        private void Awake()
        {
            instance = this;
            customColors = Config.Bind("Palette", "CustomColorsHex", "#FFAA00, #66CCFF",
                "Extra HEX colors separated by commas: #RRGGBB or #RRGGBBAA. Empty = no extras. / Дополнительные HEX-цвета через запятую. Пустая строка отключает дополнительные цвета.");
            configWriteTime = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
            Config.SettingChanged += OnConfigSettingChanged;

            harmony = new Harmony(Guid);
            // PatchAll with this type applies only the [HarmonyPatch] methods declared in this
            // class.
            harmony.PatchAll(typeof(SignColorPickerPlugin));
        }
        /// <summary>
        /// Unsubscribes and unpatches before Cleanup so no patch runs against half-cleared state,
        /// then drops the static instance used by the static helpers.
        /// </summary>
        private void OnDestroy()
        {
            Config.SettingChanged -= OnConfigSettingChanged;
            harmony?.UnpatchSelf();
            Cleanup();
            instance = null;
        }

        /// <summary>
        /// Reads a field by name from the target's runtime type through AccessTools, which also
        /// reaches non-public fields.
        /// </summary>
        private static object Field(object target, string name)
        {
            return AccessTools.Field(target.GetType(), name).GetValue(target);
        }
        private static object Get(string name)
        {
            // Reads a property of the current input object by reflection; input must already be
            // set.
            return AccessTools.Property(input.GetType(), name).GetValue(input, null);
        }
        private static void Set(string name, object value)
        {
            // Writes a property of the current input object by reflection; input must already be
            // set.
            AccessTools.Property(input.GetType(), name).SetValue(input, value, null);
        }
        /// <summary>
        /// Resets all per-dialog state. It restores the editor label and the dialog's own buttons
        /// first, while those objects still exist, and then destroys the added UI. tooltipPrefab,
        /// standardInput and the symbol list survive, so later dialogs reuse them.
        /// </summary>
        private static void Cleanup()
        {
            // Cleared first so BeforeActivateInputField stops blocking the main input field.
            editingHex = false;
            restoreInputAppearance?.Invoke();
            restoreInputAppearance = null;
            foreach (Action restore in RestoreButtons) restore();
            RestoreButtons.Clear();
            // Unity destroys at the end of the frame, so the references are nulled at once and
            // every null check elsewhere treats the UI as gone.
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
            if (captionMaterial != null) UnityEngine.Object.Destroy(captionMaterial);
            captionMaterial = null;
            colorMenu = null;
            picker = null;
            symbolButton = null;
            symbolMenu = null;
            paletteTemplate = null;
            input = null;
            owner = null;
            captionLanguage = null;
            sizeButton = null;
            sizeMenu = null;
            inputLabel = null;
            editorFontSize = 0;
            selectedColor = "";
            selectedSize = "";
            alignmentButton = null;
            selectedVertical = 0;
            hexInput = null;
            hexStatus = null;
            hexSubmitFrame = -1;
            SizeOptions.Clear();
        }

        [HarmonyPatch(typeof(TextInput), "RequestText")]
        [HarmonyPrefix]
        private static void BeforeRequest(TextInput __instance, TextReceiver sign, ref int charLimit, out int __state)
        {
            Cleanup();
            __state = charLimit;
            // Runs before the original method so the label's font size is read before this plugin
            // changes anything on the field.
            if (sign is Sign) CaptureEditorFontSize(__instance);
            // Adds room for tags; for example "<color=#FF4040>" (15), "</color>" (8), "<size=24>"
            // (9) and "</size>" (7) total 39. A limit of 0 is left alone because 0 means
            // unlimited.
            if (sign is Sign && charLimit > 0) charLimit += 64;
        }

        [HarmonyPatch(typeof(TextInput), "RequestText")]
        [HarmonyPostfix]
        private static void AfterRequest(TextInput __instance, TextReceiver sign, int __state)
        {
            if (!(sign is Sign)) return;

            // Stays null until the sign's text is read, so the catch block only restores text it
            // actually captured.
            string originalText = null;
            // The field's limit before LoadEditorText changes it, so the catch block can put it
            // back. The static originalLimit holds the unraised limit from __state.
            int fieldLimit = 0;
            try
            {
                // owner and input go first because Get, Set and the later helpers read them.
                owner = __instance;
                input = Field(__instance, "m_inputField");
                originalLimit = __state;
                // Full sign text including any color and size tags; InitializeEditor splits the
                // tags off into selectedColor and selectedSize.
                originalText = sign.GetText();
                fieldLimit = (int)Get("characterLimit");
                InitializeEditor(originalText);
                // Mode 2 on the main input: clicking it after HEX editing ends that editing and
                // refocuses the main field; removed again via RestoreButtons.
                AttachFocusHandler(((TMP_InputField)input).gameObject, 2, true);
                // Starts the toggle from the value stored on this sign, or 0 when none is stored.
                selectedVertical = ReadVerticalAlignment((Sign)sign);

                GameObject panel = (GameObject)Field(__instance, "m_panel");
                // Finds Cancel by its persistent onClick target method named OnCancel, not by
                // object name; listeners added at runtime do not count.
                Button cancel = panel.GetComponentsInChildren<Button>(true)
                    .FirstOrDefault(b => b.onClick.GetPersistentEventCount() > 0 &&
                        Enumerable.Range(0, b.onClick.GetPersistentEventCount()).Any(i => b.onClick.GetPersistentMethodName(i) == "OnCancel"));
                if (cancel == null) throw new InvalidOperationException("Cancel button (OnCancel) not found");

                // Stretched over Cancel's parent, so every clone shares the coordinate space of
                // the dialog's own buttons.
                root = new GameObject(Name, typeof(RectTransform));
                RectTransform rootRect = (RectTransform)root.transform;
                rootRect.SetParent(cancel.transform.parent, false);
                rootRect.anchorMin = Vector2.zero;
                rootRect.anchorMax = Vector2.one;
                rootRect.offsetMin = Vector2.zero;
                rootRect.offsetMax = Vector2.zero;
                picker = CloneButton(cancel, rootRect, "SignColorButton");
                RectTransform source = (RectTransform)cancel.transform;
                RectTransform target = (RectTransform)picker.transform;
                target.anchorMin = target.anchorMax = new Vector2(0.5f, 0.5f);
                target.pivot = new Vector2(0.5f, 0.5f);
                // Fixed 115 px width, height copied from Cancel; ArrangeButtonRow later replaces
                // the width.
                target.sizeDelta = new Vector2(115f, source.rect.height);
                Caption(picker, Russian ? "Цвет" : "Color");
                // Forces layout so the rects hold computed sizes before PositionPicker and
                // ArrangeButtonRow read their corners.
                Canvas.ForceUpdateCanvases();
                PositionPicker(panel, cancel, rootRect, target);
                picker.onClick.AddListener(() => ToggleMenu(colorMenu, picker));

                // Top-left pivot so the popup hangs down from where it is placed; ArrangeButtonRow
                // moves it under the picker.
                colorMenu = new GameObject("SignColorMenu", typeof(RectTransform), typeof(Image));
                RectTransform menuRect = (RectTransform)colorMenu.transform;
                menuRect.SetParent(rootRect, false);
                menuRect.anchorMin = menuRect.anchorMax = new Vector2(0.5f, 0.5f);
                menuRect.pivot = new Vector2(0f, 1f);
                menuRect.anchoredPosition = new Vector2(0f, -5f);
                colorMenu.GetComponent<Image>().color = new Color(0.12f, 0.09f, 0.06f, 0.98f);
                // Kept so RebuildPalette can run again from Update when the config changes while
                // the dialog is open.
                paletteTemplate = cancel;
                // Reloading first makes the palette reflect edits made to the config file since
                // the last poll.
                ReloadConfig();
                RebuildPalette();
                // Recorded after the captions are set, so Update only re-captions on a later
                // language change.
                captionLanguage = Russian ? "Russian" : "English";
                colorMenu.SetActive(false);
                MarkCurrentColor();
                // Creates the remaining controls and lays out the whole row, so the picker and
                // colorMenu must already exist.
                CreateSymbolPicker(panel, cancel, rootRect);
            }
            catch (Exception e)
            {
                instance?.Logger.LogError("Cannot create sign color picker: " + e);
                if (input != null && originalText != null)
                {
                    // Restores the limit read before LoadEditorText changed it.
                    Set("characterLimit", fieldLimit);
                    Set("text", originalText);
                }
                Cleanup();
            }
        }
        /// <summary>
        /// Creates the symbol button, the size picker and the alignment toggle, then finds OK and
        /// lays out the row. All buttons and sizeMenu must exist before ArrangeButtonRow because it
        /// sizes and moves them. Finally it builds the symbol popup from the sign's font.
        /// </summary>
        private static void CreateSymbolPicker(GameObject panel, Button cancel, RectTransform rootRect)
        {
            symbolButton = CloneButton(cancel, rootRect, "SignSmileButton");
            Caption(symbolButton, Russian ? "Символы" : "Symbols");
            SetCaptionColor(symbolButton, new Color(1f, 0.8f, 0.35f));
            CreateSizePicker(cancel, rootRect);
            alignmentButton = CloneButton(cancel, rootRect, "SignVerticalAlignmentButton");
            Caption(alignmentButton, AlignmentCaption(selectedVertical));
            // Closes any open popup, cycles the value 0 → 1 → 2 → 0 (captions Ц → В → Н) and
            // refocuses the text field; the value reaches the sign only through AfterSignSetText.
            alignmentButton.onClick.AddListener(() =>
            {
                if (colorMenu != null) colorMenu.SetActive(false);
                if (symbolMenu != null) symbolMenu.SetActive(false);
                if (sizeMenu != null) sizeMenu.SetActive(false);
                selectedVertical = (selectedVertical + 1) % 3;
                Caption(alignmentButton, AlignmentCaption(selectedVertical));
                AccessTools.Method(input.GetType(), "ActivateInputField")?.Invoke(input, null);
            });
            // OK is found by a persistent onClick target method named OnInput or OnEnter,
            // excluding Cancel.
            Button ok = panel.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b != cancel &&
                Enumerable.Range(0, b.onClick.GetPersistentEventCount()).Any(i => b.onClick.GetPersistentMethodName(i) == "OnInput" || b.onClick.GetPersistentMethodName(i) == "OnEnter"));
            if (ok == null) throw new InvalidOperationException("OK button not found");
            // Handlers on Cancel and OK are removed by Cleanup because these dialog buttons
            // persist between openings.
            AttachFocusHandler(cancel.gameObject, 0, true);
            AttachFocusHandler(ok.gameObject, 0, true);
            ArrangeButtonRow(rootRect, cancel, ok);
            symbolMenu = new GameObject("SignSmileMenu", typeof(RectTransform), typeof(Image));
            RectTransform menuRect = (RectTransform)symbolMenu.transform;
            // Parented to the symbol button and anchored at its bottom-left, so the popup follows
            // the button when ArrangeButtonRow moves it.
            menuRect.SetParent(symbolButton.transform, false);
            menuRect.anchorMin = menuRect.anchorMax = Vector2.zero;
            menuRect.pivot = new Vector2(0f, 1f);
            menuRect.anchoredPosition = new Vector2(0f, -5f);
            menuRect.sizeDelta = new Vector2(292f, 298f);
            symbolMenu.GetComponent<Image>().color = new Color(0.12f, 0.09f, 0.06f, 0.98f);

            symbolPage = 0;
            Sign queued = Field(owner, "m_queuedSign") as Sign;
            TMP_Text queuedText = queued != null ? AccessTools.Field(typeof(Sign), "m_textWidget").GetValue(queued) as TMP_Text : null;
            TMP_Text cancelText = cancel.GetComponentsInChildren<TMP_Text>(false).FirstOrDefault(t => t.font != null);
            // The queued sign's own text font comes first, then Cancel's TMP font, then the TMP
            // default, so listed symbols are those the sign can render.
            symbolFont = queuedText != null && queuedText.font != null ? queuedText.font :
                cancelText != null ? cancelText.font : TMP_Settings.defaultFontAsset;
            CollectSymbols();
            BuildSymbols(cancel);
            symbolMenu.SetActive(false);
            symbolButton.onClick.AddListener(() => ToggleMenu(symbolMenu, symbolButton));
        }
        /// <summary>
        /// Closes all three popups, then shows the chosen one only if it was hidden before, so
        /// clicking the button of an open popup just closes it; any HEX editing ends too.
        /// </summary>
        private static void ToggleMenu(GameObject selected, Button button)
        {
            editingHex = false;
            bool show = !selected.activeSelf;
            if (colorMenu != null) colorMenu.SetActive(false);
            if (symbolMenu != null) symbolMenu.SetActive(false);
            if (sizeMenu != null) sizeMenu.SetActive(false);
            if (show)
            {
                // Raising the button first matters for the symbol popup, which is the button's
                // child; raising the popup last then draws it above the other controls.
                button.transform.SetAsLastSibling();
                selected.transform.SetAsLastSibling();
            }
            selected.SetActive(show);
        }

        /// <summary>
        /// Builds the size button and a scrollable popup. A masked viewport is inset 8 px, with 24
        /// px on the right for a scrollbar, and holds one cloned button per size row. The popup is
        /// placed under its button later by ArrangeButtonRow.
        /// </summary>
        private static void CreateSizePicker(Button template, RectTransform parent)
        {
            sizeButton = CloneButton(template, parent, "SignFontSizeButton");
            sizeMenu = new GameObject("SignFontSizeMenu", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            RectTransform menuRect = (RectTransform)sizeMenu.transform;
            menuRect.SetParent(parent, false);
            menuRect.anchorMin = menuRect.anchorMax = new Vector2(0.5f, 0.5f);
            menuRect.pivot = new Vector2(0f, 1f);
            menuRect.anchoredPosition = new Vector2(0f, -5f);
            menuRect.sizeDelta = new Vector2(124f, 212f);
            sizeMenu.GetComponent<Image>().color = new Color(0.12f, 0.09f, 0.06f, 0.98f);
            AddMenuFrame(template, menuRect);

            GameObject viewportObject = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D));
            RectTransform viewport = (RectTransform)viewportObject.transform;
            viewport.SetParent(menuRect, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(8f, 8f);
            viewport.offsetMax = new Vector2(-24f, -8f);
            viewportObject.GetComponent<Image>().color = Color.clear;
            RectTransform content = (RectTransform)new GameObject("Content", typeof(RectTransform)).transform;
            content.SetParent(viewport, false);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(0.5f, 1f);
            // 23 rows × 28 px = 644 px of content inside a 212 px tall popup, which is why the
            // list scrolls.
            content.sizeDelta = new Vector2(0f, (FontSizes.Length + 1) * 28f);
            content.anchoredPosition = Vector2.zero;

            SizeOptions.Clear();
            for (int i = 0; i <= FontSizes.Length; i++)
            {
                // Row 0 is automatic (""); row i uses FontSizes[i - 1] formatted with the
                // invariant culture, and the same string is the dictionary key and the tag value.
                string value = i == 0 ? "" : FontSizes[i - 1].ToString(CultureInfo.InvariantCulture);
                Button option = CloneButton(template, content, "FontSize_" + (value.Length == 0 ? "Auto" : value));
                RectTransform rect = (RectTransform)option.transform;
                rect.anchorMin = new Vector2(0f, 1f);
                rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(0.5f, 1f);
                rect.sizeDelta = new Vector2(0f, 26f);
                // Rows are 26 px tall at a 28 px stride, leaving a 2 px gap.
                rect.anchoredPosition = new Vector2(0f, -i * 28f);
                Caption(option, value.Length == 0 ? "A" : value);
                // value is declared inside the loop, so each listener captures its own size
                // string.
                option.onClick.AddListener(() => ApplySize(value));
                SizeOptions.Add(value, option);
            }
            GameObject scrollbarObject = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            RectTransform scrollbarRect = (RectTransform)scrollbarObject.transform;
            scrollbarRect.SetParent(menuRect, false);
            scrollbarRect.anchorMin = new Vector2(1f, 0f); scrollbarRect.anchorMax = Vector2.one;
            scrollbarRect.offsetMin = new Vector2(-18f, 8f); scrollbarRect.offsetMax = new Vector2(-8f, -8f);
            scrollbarObject.GetComponent<Image>().color = new Color(0.25f, 0.2f, 0.14f);
            GameObject handleObject = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            RectTransform handleRect = (RectTransform)handleObject.transform;
            handleRect.SetParent(scrollbarRect, false);
            handleRect.anchorMin = Vector2.zero; handleRect.anchorMax = Vector2.one;
            handleRect.offsetMin = Vector2.zero; handleRect.offsetMax = Vector2.zero;
            handleObject.GetComponent<Image>().color = new Color(0.85f, 0.7f, 0.4f);
            Scrollbar scrollbar = scrollbarObject.GetComponent<Scrollbar>();
            scrollbar.handleRect = handleRect; scrollbar.targetGraphic = handleObject.GetComponent<Image>();
            // With BottomToTop, a normalized position of 1 shows the top of the list, where the
            // automatic row sits.
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
            ScrollRect scroll = sizeMenu.GetComponent<ScrollRect>();
            scroll.viewport = viewport; scroll.content = content;
            scroll.horizontal = false; scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 28f; scroll.verticalScrollbar = scrollbar;
            scroll.verticalNormalizedPosition = 1f;
            MarkCurrentSize();
            sizeMenu.SetActive(false);
            sizeButton.onClick.AddListener(() => ToggleMenu(sizeMenu, sizeButton));
        }
        private static string CurrentSize(string text)
        {
            // Color tags are removed first so a size tag nested inside an outer color tag still
            // sits at the start. For "<color=red><size=24.50>Hi</size></color>" the match gives
            // 24.5 and the result is "24.5". No match, zero or infinity yields "" (automatic).
            Match match = OuterSize.Match(ColorTags.Replace(text, ""));
            float parsed;
            return match.Success && float.TryParse(match.Groups[1].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out parsed) &&
                parsed > 0 && !float.IsInfinity(parsed) ? parsed.ToString("0.###", CultureInfo.InvariantCulture) : "";
        }
        /// <summary>
        /// Removes every size tag anywhere in the text, then wraps the whole text once; with "24",
        /// "Hi" becomes "&lt;size=24&gt;Hi&lt;/size&gt;", and with "" no tag is added.
        /// </summary>
        private static string WithSize(string text, string value)
        {
            string plainText = SizeTags.Replace(text, "");
            return value.Length == 0 ? plainText : "<size=" + value + ">" + plainText + "</size>";
        }
        /// <summary>
        /// Only records the choice; the tag itself is written when the dialog submits, via
        /// BeforeSetText.
        /// </summary>
        private static void ApplySize(string value)
        {
            selectedSize = value;
            sizeMenu.SetActive(false);
            MarkCurrentSize();
            AccessTools.Method(input.GetType(), "ActivateInputField")?.Invoke(input, null);
        }
        /// <summary>
        /// A size read from an existing sign that is not among FontSizes still shows on the button,
        /// but no row is highlighted.
        /// </summary>
        private static void MarkCurrentSize()
        {
            Caption(sizeButton, selectedSize.Length == 0 ? "A" : selectedSize);
            foreach (KeyValuePair<string, Button> option in SizeOptions)
                SetCaptionColor(option.Value, option.Key == selectedSize ? new Color(1f, 0.8f, 0.35f) : Color.white);
        }
        /// <summary>
        /// Scans two inclusive code-point ranges stored as start/end pairs, 256 + 192 = 448
        /// candidates in total. All lie below 0x10000, so the char cast keeps the full code point.
        /// HasCharacter searches fallback fonts and may add missing glyphs to dynamic fonts.
        /// </summary>
        private static void CollectSymbols()
        {
            availableSymbols = new List<uint>();
            if (symbolFont == null) return;

            int[] ranges = { 0x2600, 0x26FF, 0x2700, 0x27BF };
            for (int r = 0; r < ranges.Length; r += 2)
                for (int cp = ranges[r]; cp <= ranges[r + 1]; cp++)
                {
                    char candidate = (char)cp;
                    if (symbolFont.HasCharacter(candidate, true, true)) availableSymbols.Add((uint)cp);
                }
        }
        /// <summary>
        /// Rebuilds the whole popup for the current page: 64 symbols per page in 8 columns, plus a
        /// page-control row. With 150 symbols, pages = (150 + 63) / 64 = 3; page 2 shows 150 − 128
        /// = 22 symbols in (22 + 7) / 8 = 3 rows, so the height is 20 + 93 + 30 = 143. An empty
        /// list still gives 1 page and 1 row.
        /// </summary>
        private static void BuildSymbols(Button template)
        {
            RectTransform menuRect = (RectTransform)symbolMenu.transform;
            foreach (Transform child in menuRect)
            {
                // Hidden immediately because Destroy only takes effect at frame end; old buttons
                // would otherwise still show and take clicks this frame.
                child.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(child.gameObject);
            }
            int pages = Math.Max(1, (availableSymbols.Count + 63) / 64);
            symbolPage = Math.Max(0, Math.Min(symbolPage, pages - 1));
            int visible = Math.Min(64, availableSymbols.Count - symbolPage * 64);
            int rows = Math.Max(1, (visible + 7) / 8);
            menuRect.sizeDelta = new Vector2(292f, 20f + rows * 31f + 30f);
            AddMenuFrame(template, menuRect);

            for (int i = 0; i < visible; i++)
            {
                uint cp = availableSymbols[symbolPage * 64 + i];
                string symbol = char.ConvertFromUtf32((int)cp);
                Button button = CloneButton(template, menuRect, "Symbol_" + cp.ToString("X4"));
                RectTransform rect = (RectTransform)button.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f); rect.sizeDelta = new Vector2(32f, 29f);
                rect.anchoredPosition = new Vector2(10f + i % 8 * 34f, -10f - i / 8 * 31f);
                // The cloned caption uses the button font, which may lack the symbol, so its
                // graphics are removed and a TMP label in symbolFont is added beside it.
                foreach (Graphic graphic in button.transform.Find("PickerCaption").GetComponents<Graphic>()) { graphic.enabled = false; UnityEngine.Object.Destroy(graphic); }
                GameObject captionObject = new GameObject("UnicodeCaption", typeof(RectTransform));
                // Kept inactive while the label is configured, then activated once font and text
                // are set.
                captionObject.SetActive(false);
                RectTransform captionRect = (RectTransform)captionObject.transform;
                captionRect.SetParent(button.transform, false);
                captionRect.anchorMin = Vector2.zero; captionRect.anchorMax = Vector2.one;
                captionRect.offsetMin = Vector2.zero; captionRect.offsetMax = Vector2.zero;
                TextMeshProUGUI caption = captionObject.AddComponent<TextMeshProUGUI>();
                caption.font = symbolFont;
                caption.fontSize = 23f; caption.alignment = TextAlignmentOptions.Center;
                caption.color = Color.white; caption.raycastTarget = false;
                caption.textWrappingMode = TextWrappingModes.NoWrap; caption.text = symbol;
                captionObject.SetActive(true);
                button.onClick.AddListener(() => InsertSymbol(symbol));
            }
            // Three controls: previous at x 10 (74 px), a disabled page label at x 88 (104 px) and
            // next at x 196 (74 px), ending at 270 inside the 292 px popup.
            for (int i = 0; i < 3; i++)
            {
                int control = i;
                Button button = CloneButton(template, menuRect, "SymbolPage_" + i);
                RectTransform rect = (RectTransform)button.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
                rect.pivot = new Vector2(0f, 1f);
                rect.sizeDelta = new Vector2(i == 1 ? 104f : 74f, 28f);
                rect.anchoredPosition = new Vector2(i == 0 ? 10f : i == 1 ? 88f : 196f, -10f - rows * 31f);
                Caption(button, i == 0 ? "<" : i == 2 ? ">" : symbolPage + 1 + " / " + pages);
                // The page label is never clickable; with a single page the arrows are disabled
                // too.
                if (i == 1 || pages == 1) button.interactable = false;
                else button.onClick.AddListener(() =>
                {
                    // Wraps in both directions: with 3 pages, "<" from page 0 gives (0 + 2) % 3 =
                    // 2 and ">" from page 2 gives 0.
                    symbolPage = (symbolPage + (control == 0 ? pages - 1 : 1)) % pages;
                    BuildSymbols(template);
                });
            }
        }

        /// <summary>
        /// Spans from the picker's left edge (set by PositionPicker) to OK's right edge and lays
        /// the six buttons out left to right. Size and alignment are square at the row height. Five
        /// 8 px gaps and those two squares are taken off, and the rest is split by shares summing
        /// to 1. For a 600 px span with height 40, the flexible width is 600 − 40 − 80 = 480,
        /// giving 96, 120, 40, 40, 158.4 and 105.6.
        /// </summary>
        private static void ArrangeButtonRow(RectTransform parent, Button cancel, Button ok)
        {
            RectTransform pickerRect = (RectTransform)picker.transform;
            RectTransform okRect = (RectTransform)ok.transform;
            Vector3[] corners = new Vector3[4];
            pickerRect.GetWorldCorners(corners);
            float left = corners.Min(c => parent.InverseTransformPoint(c).x);
            okRect.GetWorldCorners(corners);
            float right = corners.Max(c => parent.InverseTransformPoint(c).x);
            float centerY = parent.InverseTransformPoint(pickerRect.TransformPoint(pickerRect.rect.center)).y;
            float height = pickerRect.rect.height;
            float gap = 8f, flexible = right - left - 40f - height * 2f;
            Button[] buttons = { picker, symbolButton, sizeButton, alignmentButton, cancel, ok };
            float[] shares = { 0.2f, 0.25f, 0f, 0f, 0.33f, 0.22f };
            foreach (Button item in buttons)
            {
                RectTransform itemRect = (RectTransform)item.transform;
                // Cancel and OK belong to the dialog, so their original layout is captured before
                // any change and restored by Cleanup.
                if (item == cancel || item == ok)
                {
                    Vector2 minAnchor = itemRect.anchorMin;
                    Vector2 maxAnchor = itemRect.anchorMax;
                    Vector2 pivot = itemRect.pivot;
                    Vector2 size = itemRect.sizeDelta;
                    Vector3 position = itemRect.anchoredPosition3D;
                    RestoreButtons.Add(() =>
                    {
                        // Unity's null check also catches the object having been destroyed since.
                        if (itemRect == null) return;
                        itemRect.anchorMin = minAnchor;
                        itemRect.anchorMax = maxAnchor;
                        itemRect.pivot = pivot;
                        itemRect.sizeDelta = size;
                        itemRect.anchoredPosition3D = position;
                    });
                }
                float width = item == sizeButton || item == alignmentButton ? height : flexible * shares[Array.IndexOf(buttons, item)];
                Vector3 centerWorld = parent.TransformPoint(new Vector3(left + width * 0.5f, centerY, 0));
                itemRect.anchorMin = itemRect.anchorMax = new Vector2(0.5f, 0.5f);
                itemRect.pivot = new Vector2(0.5f, 0.5f);
                itemRect.sizeDelta = new Vector2(width, height);
                // Set after anchors and pivot move to the centre, so the world position is the
                // button's centre.
                itemRect.position = centerWorld;
                left += width + gap;
            }
            RectTransform sizeRect = (RectTransform)sizeButton.transform;
            // Popups with a top-left pivot are placed 5 px below their buttons' bottom-left
            // corners; the symbol popup needs no move because it is parented to its button.
            sizeMenu.transform.position = sizeRect.TransformPoint(new Vector3(sizeRect.rect.xMin, sizeRect.rect.yMin - 5f, 0));
            colorMenu.transform.position = pickerRect.TransformPoint(new Vector3(pickerRect.rect.xMin, pickerRect.rect.yMin - 5f, 0));
        }
        /// <summary>
        /// Inserts before any trailing closing color/size tags, otherwise at the end, not at the
        /// caret. For "Hi&lt;/color&gt;" the insert goes at index 2. If the result would exceed the
        /// field's limit nothing happens. Caret and selection end up right after the symbol;
        /// stringPosition is preferred over caretPosition when the field has it.
        /// </summary>
        private static void InsertSymbol(string value)
        {
            string current = (string)Get("text");
            var caretProperty = AccessTools.Property(input.GetType(), "stringPosition") ?? AccessTools.Property(input.GetType(), "caretPosition");
            Match closing = ClosingFormatTags.Match(current);
            int position = closing.Success ? closing.Index : current.Length;
            int limit = (int)Get("characterLimit");
            if (limit > 0 && current.Length + value.Length > limit) return;
            Set("text", current.Insert(position, value));
            if (caretProperty != null && caretProperty.CanWrite) caretProperty.SetValue(input, position + value.Length, null);
            PropertyInfo selectProperty = AccessTools.Property(input.GetType(), "stringSelectPosition");
            if (selectProperty != null && selectProperty.CanWrite) selectProperty.SetValue(input, position + value.Length, null);
            symbolMenu.SetActive(false);
            AccessTools.Method(input.GetType(), "ActivateInputField")?.Invoke(input, null);
        }

        private void OnConfigSettingChanged(object sender, SettingChangedEventArgs args)
        {
            // Only marks the palette; the rebuild happens once in the next Update.
            paletteDirty = true;
        }

        /// <summary>
        /// Does three things each frame: it polls the config file every 0.5 s of unscaled time, so
        /// polling also runs with scaled time stopped, rebuilds the palette when marked, and
        /// refreshes captions and tooltips after a language change.
        /// </summary>
        private void Update()
        {
            if (Time.unscaledTime >= nextConfigCheck)
            {
                nextConfigCheck = Time.unscaledTime + 0.5f;
                try
                {
                    DateTime writeTime = File.GetLastWriteTimeUtc(Config.ConfigFilePath);
                    // Exists is checked too, so a missing file never triggers a reload.
                    if (File.Exists(Config.ConfigFilePath) && writeTime != configWriteTime)
                    {
                        Config.Reload();
                        // Updated only after Reload succeeds, so a failed reload is retried on the
                        // next poll.
                        configWriteTime = writeTime;
                        paletteDirty = true;
                    }
                }
                catch (Exception e) { Logger.LogWarning("Cannot reload palette config: " + e.Message); }
            }

            if (paletteDirty)
            {
                // Cleared before the check: with no open dialog the flag is dropped, since the
                // next dialog builds its palette fresh.
                paletteDirty = false;
                if (colorMenu != null && paletteTemplate != null)
                    RebuildPalette();
            }

            if (picker != null)
            {
                string language = Russian ? "Russian" : "English";
                if (language != captionLanguage)
                {
                    captionLanguage = language;
                    Caption(picker, Russian ? "Цвет" : "Color");
                    if (symbolButton != null)
                    {
                        Caption(symbolButton, Russian ? "Символы" : "Symbols");
                        SetCaptionColor(symbolButton, new Color(1f, 0.8f, 0.35f));
                    }
                    // Tooltips are chosen by button name, so re-running SetButtonTooltip on every
                    // button, including hidden popups, swaps their language.
                    foreach (Button button in root.GetComponentsInChildren<Button>(true)) SetButtonTooltip(button);
                    if (hexInput != null)
                    {
                        colorMenu.transform.Find("HexHeading").GetComponent<TMP_Text>().text = Russian ? "Свой HEX-цвет" : "Custom HEX color";
                        // Cleared because any status message is in the old language.
                        hexStatus.text = "";
                    }
                    // Caption replaced the picker's text and dropped its color tag, so the colour
                    // mark is applied again.
                    MarkCurrentColor();
                }
            }
        }
        /// <summary>
        /// Removes only the frame and the swatches, keeping the HEX header so typed text survives,
        /// then lays out built-in and custom colours in 5 columns of 36 px below the header. With
        /// 20 built-ins and 2 custom colours, rows = (22 + 4) / 5 = 5 and the height is 95 + 180 =
        /// 275.
        /// </summary>
        private static void RebuildPalette()
        {
            if (colorMenu == null || paletteTemplate == null) return;
            RectTransform palette = (RectTransform)colorMenu.transform;
            // Iterates backwards so child indices stay valid while matching children are handled.
            for (int i = palette.childCount - 1; i >= 0; i--)
            {
                Transform child = palette.GetChild(i);
                if (child.name == "PaletteFrame" || child.name.StartsWith("Color_", StringComparison.Ordinal))
                {
                    child.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(child.gameObject);
                }
            }

            // Built-ins come first, so index 0 is always the "" default swatch that
            // SetButtonTooltip recognises as "Color_0".
            string[] colors = BuiltInColors.Concat(CustomHexColors()).ToArray();
            int rows = (colors.Length + 4) / 5;
            palette.sizeDelta = new Vector2(196f, 95f + rows * 36f);
            AddMenuFrame(paletteTemplate, palette);
            // The header is built once per dialog; Cleanup nulls hexInput so the next dialog
            // builds it again.
            if (hexInput == null) CreateHexHeader(paletteTemplate, palette);
            for (int i = 0; i < colors.Length; i++)
            {
                string swatchColor = colors[i];
                GameObject swatchObject = new GameObject("Color_" + i, typeof(RectTransform), typeof(Image), typeof(Button));
                RectTransform swatch = (RectTransform)swatchObject.transform;
                swatch.SetParent(palette, false);
                swatch.anchorMin = swatch.anchorMax = new Vector2(0f, 1f);
                swatch.pivot = new Vector2(0f, 1f);
                swatch.sizeDelta = new Vector2(30f, 30f);
                swatch.anchoredPosition = new Vector2(11f + i % 5 * 36f, -84f - (i / 5) * 36f);
                Color sample = Color.black;
                // The default "" swatch has no colour to parse and stays black.
                if (swatchColor.Length > 0) ColorUtility.TryParseHtmlString(swatchColor, out sample);
                Image image = swatchObject.GetComponent<Image>();
                image.color = sample;
                Button swatchButton = swatchObject.GetComponent<Button>();
                swatchButton.targetGraphic = image;
                // No transition, so pressing does not tint the swatch away from the colour it
                // shows.
                swatchButton.transition = Selectable.Transition.None;
                swatchButton.navigation = new Navigation { mode = Navigation.Mode.None };
                swatchButton.onClick.AddListener(() => ApplyColor(swatchColor));
                AttachFocusHandler(swatchObject, 0, false);
                // The default swatch's tooltip text stands in SetButtonTooltip, which re-languages it.
                if (swatchColor.Length == 0) SetButtonTooltip(swatchButton);
                else AddTooltip(swatchButton, swatchColor, swatchColor);
            }
        }
        /// <summary>
        /// Creates a single-line white TMP label anchored top-left, using the editor label's font
        /// when known. Rich text is off, so typed text such as "&lt;b&gt;" shows literally. The
        /// object stays inactive until configured.
        /// </summary>
        private static TMP_Text HeaderLabel(Transform parent, string name, string text, Vector2 position, Vector2 size, float fontSize)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform));
            textObject.SetActive(false);
            RectTransform textRect = (RectTransform)textObject.transform;
            textRect.SetParent(parent, false);
            textRect.anchorMin = textRect.anchorMax = new Vector2(0f, 1f);
            textRect.pivot = new Vector2(0f, 1f);
            textRect.anchoredPosition = position; textRect.sizeDelta = size;
            TextMeshProUGUI label = textObject.AddComponent<TextMeshProUGUI>();
            label.font = inputLabel != null ? inputLabel.font : TMP_Settings.defaultFontAsset;
            label.fontSize = fontSize; label.color = Color.white;
            label.alignment = TextAlignmentOptions.MidlineLeft; label.textWrappingMode = TextWrappingModes.NoWrap;
            label.richText = false; label.raycastTarget = false; label.text = text;
            textObject.SetActive(true);
            return label;
        }
        /// <summary>
        /// Builds the heading, a TMP_InputField assembled by hand from an image, a masked viewport
        /// with text and placeholder labels, a "+" button and a status line. The 9-character limit
        /// fits "#" plus 8 digits. Enter and "+" both end in AddHexColor.
        /// </summary>
        private static void CreateHexHeader(Button template, RectTransform parent)
        {
            HeaderLabel(parent, "HexHeading", Russian ? "Свой HEX-цвет" : "Custom HEX color",
                new Vector2(11f, -7f), new Vector2(174f, 20f), 16f);

            GameObject fieldObject = new GameObject("HexInput", typeof(RectTransform), typeof(Image));
            fieldObject.SetActive(false);
            RectTransform fieldRect = (RectTransform)fieldObject.transform;
            fieldRect.SetParent(parent, false);
            fieldRect.anchorMin = fieldRect.anchorMax = new Vector2(0f, 1f);
            fieldRect.pivot = new Vector2(0f, 1f);
            fieldRect.anchoredPosition = new Vector2(11f, -30f);
            fieldRect.sizeDelta = new Vector2(136f, 28f);
            fieldObject.GetComponent<Image>().color = new Color(0.18f, 0.16f, 0.13f);
            RectTransform viewport = (RectTransform)new GameObject("Viewport", typeof(RectTransform), typeof(RectMask2D)).transform;
            viewport.SetParent(fieldRect, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            viewport.offsetMin = new Vector2(5f, 2f);
            viewport.offsetMax = new Vector2(-5f, -2f);

            // Labels from HeaderLabel are re-anchored below to fill the viewport and fixed at 17
            // pt.
            TMP_Text text = HeaderLabel(viewport, "Text", "", Vector2.zero, new Vector2(126f, 28f), 17f);
            TMP_Text placeholder = HeaderLabel(viewport, "Placeholder", "#RRGGBB", Vector2.zero, new Vector2(126f, 28f), 16f);
            placeholder.alignment = text.alignment = TextAlignmentOptions.Left;
            placeholder.enableAutoSizing = text.enableAutoSizing = false;
            placeholder.fontSize = text.fontSize = 17f;
            foreach (TMP_Text label in new[] { text, placeholder })
            {
                RectTransform rect = label.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = Vector2.one;
                rect.pivot = new Vector2(0.5f, 0.5f);
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = Vector2.zero;
            }
            placeholder.color = new Color(0.7f, 0.7f, 0.7f);
            hexInput = fieldObject.AddComponent<TMP_InputField>();
            hexInput.textViewport = viewport;
            hexInput.textComponent = text;
            hexInput.placeholder = placeholder;
            hexInput.targetGraphic = fieldObject.GetComponent<Image>();
            hexInput.lineType = TMP_InputField.LineType.SingleLine;
            hexInput.characterLimit = 9;
            hexInput.pointSize = 17f;
            hexInput.caretWidth = 2;
            hexInput.navigation = new Navigation { mode = Navigation.Mode.Explicit };
            // Mode 1: clicking the field moves keyboard focus from the main input to it while the
            // palette is open.
            AttachFocusHandler(fieldObject, 1, false);
            hexInput.onSubmit.AddListener(_ =>
            {
                // Enter may reach both this listener and BeforeInput in the same frame; the frame
                // stamp lets only the first one add the colour.
                if (hexSubmitFrame == Time.frameCount) return;
                hexSubmitFrame = Time.frameCount;
                AddHexColor();
            });
            fieldObject.SetActive(true);
            hexInput.ForceLabelUpdate();

            Button addButton = CloneButton(template, parent, "AddHexColor");
            RectTransform addRect = (RectTransform)addButton.transform;
            addRect.anchorMin = addRect.anchorMax = new Vector2(0f, 1f);
            addRect.pivot = new Vector2(0f, 1f);
            addRect.anchoredPosition = new Vector2(151f, -30f);
            addRect.sizeDelta = new Vector2(34f, 28f);
            Caption(addButton, "+");
            addButton.onClick.AddListener(AddHexColor);
            hexStatus = HeaderLabel(parent, "HexStatus", "", new Vector2(11f, -60f), new Vector2(174f, 18f), 12f);
        }

        /// <summary>
        /// Trims, adds a missing "#", and accepts exactly 6 or 8 hex digits, returned in upper
        /// case; for example " ff8800" → "#FF8800", while "#FFF" → "".
        /// </summary>
        private static string NormalizeHex(string value)
        {
            string hex = (value ?? "").Trim();
            if (!hex.StartsWith("#", StringComparison.Ordinal)) hex = "#" + hex;
            return Regex.IsMatch(hex, @"\A#[0-9a-fA-F]{6}([0-9a-fA-F]{2})?\z") ? hex.ToUpperInvariant() : "";
        }
        /// <summary>
        /// Returns existing unchanged when the value is invalid, already listed (entries are
        /// normalized first, so "ff8800" matches "#FF8800") or a built-in colour. Otherwise it
        /// appends with ", ": "#FFAA00, #66CCFF" plus "#123456" gives "#FFAA00, #66CCFF, #123456".
        /// Callers detect "nothing added" by comparing with the input.
        /// </summary>
        private static string AppendHexColor(string existing, string hex)
        {
            string color = NormalizeHex(hex);
            if (color.Length == 0) return existing;
            foreach (string entry in (existing ?? "").Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
                if (NormalizeHex(entry) == color) return existing;
            if (BuiltInColors.Contains(color)) return existing;
            return !string.IsNullOrWhiteSpace(existing)
                ? existing.TrimEnd() + ", " + color
                : color;
        }
        /// <summary>
        /// Validates the field, reloads the config so file edits since the last poll are not
        /// overwritten, appends the colour and saves once by hand. It then rebuilds the palette. On
        /// a failed save the in-memory value is put back; SaveOnConfigSet is restored in every
        /// case.
        /// </summary>
        private static void AddHexColor()
        {
            if (hexInput == null || instance == null) return;
            string added = NormalizeHex(hexInput.text);
            if (added.Length == 0)
            {
                hexStatus.color = new Color(1f, 0.5f, 0.4f);
                hexStatus.text = Russian ? "Нужно 6 или 8 HEX-цифр" : "Enter 6 or 8 HEX digits";
                return;
            }
            ReloadConfig();
            string current = instance.customColors.Value;
            string updated = AppendHexColor(current, added);
            // The value was already validated, so an unchanged string here means a duplicate.
            if (updated == current)
            {
                hexStatus.color = new Color(1f, 0.8f, 0.35f);
                hexStatus.text = Russian ? "Уже в палитре" : "Already in palette";
                return;
            }
            bool saveOnSet = instance.Config.SaveOnConfigSet;
            try
            {
                // Off so the Value assignment does not save on its own; the explicit Save below
                // writes once.
                instance.Config.SaveOnConfigSet = false;
                instance.customColors.Value = updated;
                instance.Config.Save();
                // Records this write so the next Update poll does not treat it as an external
                // change and reload.
                instance.configWriteTime = File.GetLastWriteTimeUtc(instance.Config.ConfigFilePath);
                hexStatus.color = new Color(0.6f, 1f, 0.6f);
                hexStatus.text = Russian ? "Цвет добавлен" : "Color added";
                hexInput.text = "";
                RebuildPalette();
                // The Value assignment raised SettingChanged, which marked the palette; it was
                // just rebuilt, so the mark is dropped.
                instance.paletteDirty = false;
            }
            catch (Exception e)
            {
                instance.customColors.Value = current;
                instance.Logger.LogWarning("Cannot save custom color: " + e.Message);
                hexStatus.color = new Color(1f, 0.5f, 0.4f);
                hexStatus.text = Russian ? "Не удалось сохранить" : "Could not save color";
            }
            finally
            {
                instance.Config.SaveOnConfigSet = saveOnSet;
            }
        }

        [HarmonyPatch(typeof(TextInput), "OnInput")]
        [HarmonyPrefix]
        private static bool BeforeInput(TextInput __instance)
        {
            if (owner != __instance) return true;
            if (hexInput != null && (hexInput.isFocused || hexSubmitFrame == Time.frameCount))
            {
                if (hexSubmitFrame != Time.frameCount)
                {
                    hexSubmitFrame = Time.frameCount;
                    AddHexColor();
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// True while the HEX field should own keyboard focus; set by HandleInputPointer, cleared
        /// by ToggleMenu and Cleanup.
        /// </summary>
        private static bool editingHex;
        private static string captionLanguage;
        private static TMP_InputField hexInput;
        private static TMP_Text hexStatus;
        /// <summary>
        /// Frame number of the last HEX submit, -1 for none; deduplicates between onSubmit and
        /// BeforeInput.
        /// </summary>
        private static int hexSubmitFrame = -1;
        /// <summary>
        /// Found once and kept across dialogs; Cleanup does not reset it.
        /// </summary>
        private static GameObject tooltipPrefab;
        /// <summary>
        /// Cancel button the palette frame and "+" button are copied from; needed by later rebuilds
        /// from Update.
        /// </summary>
        private static Button paletteTemplate;

        private static void ReloadConfig()
        {
            // A failed reload is only logged; the palette then uses the values already in memory.
            try { instance.Config.Reload(); }
            catch (Exception e) { instance.Logger.LogWarning("Cannot reload palette config: " + e.Message); }
        }
        /// <summary>
        /// Lazily splits the entry on commas, semicolons and whitespace, adds a missing "#", and
        /// yields upper-case values that pass both the regex and Unity's parser. Other entries are
        /// logged and skipped, again on each rebuild. "#FFAA00, 66ccff;bad" yields "#FFAA00" and
        /// "#66CCFF" and logs "bad".
        /// </summary>
        private static IEnumerable<string> CustomHexColors()
        {
            foreach (string raw in instance.customColors.Value.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string value = raw.Trim();
                if (!value.StartsWith("#")) value = "#" + value;
                Color parsed;
                if (Regex.IsMatch(value, "^#[0-9a-fA-F]{6}([0-9a-fA-F]{2})?$") && ColorUtility.TryParseHtmlString(value, out parsed))
                    yield return value.ToUpperInvariant();
                else
                    instance.Logger.LogWarning("Skipping invalid custom HEX color: " + raw);
            }
        }

        /// <summary>
        /// Copies the template button's images, without its Button, as a background stretched over
        /// the parent. It sits first among the siblings so it draws behind the content, and
        /// raycasts are off so it does not swallow clicks. It is named "PaletteFrame", which the
        /// rebuilds look for when removing it.
        /// </summary>
        private static void AddMenuFrame(Button source, RectTransform parent)
        {
            GameObject frame = new GameObject("PaletteFrame", typeof(RectTransform));
            frame.transform.SetParent(parent, false);
            frame.transform.SetAsFirstSibling();
            CopyVisuals(source.transform, frame.transform, new Dictionary<Transform, Transform>());
            RectTransform rect = (RectTransform)frame.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.localScale = Vector3.one;
            foreach (Image image in frame.GetComponentsInChildren<Image>(true)) image.raycastTarget = false;
        }

        /// <summary>
        /// Builds a new object that copies only the source hierarchy's layout and Image components,
        /// then adds a Button with the same transition, colours and sprites. No listeners, texts or
        /// other components come along; a fresh caption is added. The name given here drives
        /// SetButtonTooltip.
        /// </summary>
        private static Button CloneButton(Button source, Transform parent, string name)
        {
            GameObject clone = new GameObject(name, typeof(RectTransform));
            clone.transform.SetParent(parent, false);
            Dictionary<Transform, Transform> mapping = new Dictionary<Transform, Transform>();
            CopyVisuals(source.transform, clone.transform, mapping);
            Button button = clone.AddComponent<Button>();
            button.transition = source.transition;
            button.colors = source.colors;
            button.spriteState = source.spriteState;
            // The mapping from source transforms to their copies locates the copy of the source's
            // target graphic.
            if (source.targetGraphic != null && mapping.TryGetValue(source.targetGraphic.transform, out Transform target))
                button.targetGraphic = target.GetComponent<Graphic>();
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            CreateCaption(source, button);
            AttachFocusHandler(clone, 0, false);
            SetButtonTooltip(button);
            clone.SetActive(true);
            return button;
        }
        /// <summary>
        /// Takes a tooltip prefab from the first loaded UITooltip that has one and caches it; with
        /// none found the button just gets no tooltip. An existing UITooltip is reused, so calling
        /// again relabels it. Note the argument order: Russian text first.
        /// </summary>
        private static void AddTooltip(Button button, string russian, string english)
        {
            if (tooltipPrefab == null)
            {
                UITooltip source = Resources.FindObjectsOfTypeAll<UITooltip>().FirstOrDefault(t => t.m_tooltipPrefab != null);
                if (source != null) tooltipPrefab = source.m_tooltipPrefab;
            }
            if (tooltipPrefab == null) return;
            UITooltip tooltip = button.GetComponent<UITooltip>() ?? button.gameObject.AddComponent<UITooltip>();
            tooltip.m_tooltipPrefab = tooltipPrefab;
            tooltip.Set("", Russian ? russian : english, null, Vector2.zero);
        }
        /// <summary>
        /// Chooses the tooltip from the GameObject name, so the names used when creating buttons
        /// act as the key. Unmatched names, such as custom colour swatches, get no tooltip here.
        /// </summary>
        private static void SetButtonTooltip(Button button)
        {
            switch (button.name)
            {
                case "SignColorButton": AddTooltip(button, "Цвет надписи и свои HEX-цвета", "Sign color and custom HEX colors"); break;
                case "SignSmileButton": AddTooltip(button, "Добавить символ в конец надписи", "Append a symbol to the sign text"); break;
                case "SignFontSizeButton": AddTooltip(button, "Размер шрифта таблички. A — автоматический", "Sign font size. A restores automatic sizing"); break;
                case "SignVerticalAlignmentButton": AddTooltip(button, "Выравнивание по вертикали: Ц — центр, В — верх, Н — низ",
                    "Vertical alignment: Ц — center, В — top, Н — bottom"); break;
                case "AddHexColor": AddTooltip(button, "Сохранить HEX-цвет в конфиг и палитру", "Save the HEX color to the config and palette"); break;
                default:
                    if (button.name.StartsWith("FontSize_", StringComparison.Ordinal))
                    {
                        // 9 is the length of "FontSize_", leaving "Auto" or the size string such
                        // as "12".
                        string size = button.name.Substring(9);
                        AddTooltip(button, size == "Auto" ? "Автоматический размер" : "Размер " + size,
                            size == "Auto" ? "Automatic size" : "Size " + size);
                    }
                    else if (button.name.StartsWith("SymbolPage_", StringComparison.Ordinal)) AddTooltip(button, "Страницы символов", "Symbol pages");
                    else if (button.name.StartsWith("Symbol_", StringComparison.Ordinal))
                    {
                        // 7 is the length of "Symbol_"; the rest is the X4 hex code point written
                        // by BuildSymbols, parsed back in base 16.
                        string symbol = char.ConvertFromUtf32(Convert.ToInt32(button.name.Substring(7), 16));
                        AddTooltip(button, "Добавить символ " + symbol, "Insert symbol " + symbol);
                    }
                    // Swatch 0 is the empty default entry; the other swatches show their HEX value.
                    else if (button.name == "Color_0") AddTooltip(button, "Стандартный цвет таблички", "Default sign color");
                    break;
            }
        }
        /// <summary>
        /// Recursively mirrors RectTransform layout and Image settings onto new objects and records
        /// each source → copy pair in mapping. Each child's active state is copied only after its
        /// subtree is built.
        /// </summary>
        private static void CopyVisuals(Transform source, Transform target, Dictionary<Transform, Transform> mapping)
        {
            mapping[source] = target;
            RectTransform sourceRect = source as RectTransform;
            RectTransform targetRect = target as RectTransform;
            if (sourceRect != null && targetRect != null)
            {
                targetRect.anchorMin = sourceRect.anchorMin;
                targetRect.anchorMax = sourceRect.anchorMax;
                targetRect.pivot = sourceRect.pivot;
                targetRect.sizeDelta = sourceRect.sizeDelta;
                targetRect.anchoredPosition3D = sourceRect.anchoredPosition3D;
                targetRect.localRotation = sourceRect.localRotation;
                targetRect.localScale = sourceRect.localScale;
            }
            Image sourceImage = source.GetComponent<Image>();
            if (sourceImage != null)
            {
                Image targetImage = target.gameObject.AddComponent<Image>();
                targetImage.sprite = sourceImage.sprite;
                targetImage.type = sourceImage.type;
                targetImage.color = sourceImage.color;
                targetImage.material = sourceImage.material;
                targetImage.preserveAspect = sourceImage.preserveAspect;
                targetImage.fillCenter = sourceImage.fillCenter;
                targetImage.pixelsPerUnitMultiplier = sourceImage.pixelsPerUnitMultiplier;
                targetImage.raycastTarget = sourceImage.raycastTarget;
            }
            foreach (Transform child in source)
            {
                GameObject childClone = new GameObject(child.name, typeof(RectTransform));
                childClone.transform.SetParent(target, false);
                CopyVisuals(child, childClone.transform, mapping);
                childClone.SetActive(child.gameObject.activeSelf);
            }
        }

        /// <summary>
        /// Adds a "PickerCaption" child inset 5 × 2 px. It uses a legacy Text when the source has
        /// an active Text with a font, otherwise a TMP label matching the source's TMP font. With
        /// neither it throws, which AfterRequest catches. Caption and SetCaptionColor find the
        /// label by that name.
        /// </summary>
        private static void CreateCaption(Button source, Button button)
        {
            GameObject captionObject = new GameObject("PickerCaption", typeof(RectTransform));
            captionObject.SetActive(false);
            RectTransform rect = (RectTransform)captionObject.transform;
            rect.SetParent(button.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(5f, 2f);
            rect.offsetMax = new Vector2(-5f, -2f);
            // Only active Text components count, since includeInactive is false.
            Text legacy = source.GetComponentsInChildren<Text>(false).FirstOrDefault(t => t.font != null);
            if (legacy != null)
            {
                Text caption = captionObject.AddComponent<Text>();
                caption.font = legacy.font;
                caption.fontSize = legacy.fontSize;
                caption.fontStyle = legacy.fontStyle;
                caption.alignment = TextAnchor.MiddleCenter;
                caption.supportRichText = true;
                caption.raycastTarget = false;
                caption.horizontalOverflow = HorizontalWrapMode.Overflow;
                caption.verticalOverflow = VerticalWrapMode.Overflow;
                caption.color = Color.white;
            }
            else
            {
                TMP_Text sourceText = source.GetComponentsInChildren<TMP_Text>(false).FirstOrDefault(t => t.font != null);
                if (sourceText == null) throw new InvalidOperationException("Button font not found");
                TextMeshProUGUI caption = captionObject.AddComponent<TextMeshProUGUI>();
                caption.font = sourceText.font;
                // A copy of the source's material, so whitening the face colour does not change the
                // source button's shared material. One copy serves every caption of the dialog;
                // Cleanup destroys it.
                if (captionMaterial == null)
                {
                    captionMaterial = new Material(sourceText.fontSharedMaterial);
                    if (captionMaterial.HasProperty("_FaceColor")) captionMaterial.SetColor("_FaceColor", Color.white);
                }
                caption.fontMaterial = captionMaterial;
                caption.fontSize = sourceText.fontSize;
                caption.fontStyle = sourceText.fontStyle;
                caption.alignment = TextAlignmentOptions.Center;
                // Auto-sizing between 12 pt and the source size lets longer captions shrink to
                // fit.
                caption.enableAutoSizing = true;
                caption.fontSizeMin = 12f;
                caption.fontSizeMax = sourceText.fontSize;
                caption.textWrappingMode = TextWrappingModes.NoWrap;
                caption.overflowMode = TextOverflowModes.Overflow;
                caption.richText = true;
                caption.color = Color.white;
                caption.raycastTarget = false;
                caption.enableVertexGradient = false;
            }
            captionObject.SetActive(true);
        }

        /// <summary>
        /// Shows colour through a rich-text tag while the vertex colour stays white. Existing color
        /// tags are removed first so repeated calls do not nest; "Color" with orange becomes
        /// "&lt;color=#FFCC59&gt;Color&lt;/color&gt;".
        /// </summary>
        private static void SetCaptionColor(Button button, Color color)
        {
            Transform caption = button.transform.Find("PickerCaption");
            if (caption == null) return;
            string html = ColorUtility.ToHtmlStringRGB(color);
            foreach (TMP_Text label in caption.GetComponents<TMP_Text>())
            {
                string text = ColorTags.Replace(label.text, "");
                label.color = Color.white;
                label.text = "<color=#" + html + ">" + text + "</color>";
            }
            foreach (Text label in caption.GetComponents<Text>())
            {
                string text = ColorTags.Replace(label.text, "");
                label.color = Color.white;
                label.text = "<color=#" + html + ">" + text + "</color>";
            }
        }

        /// <summary>
        /// Replaces the whole text, dropping any colour tag, so callers apply SetCaptionColor again
        /// afterwards where colour matters.
        /// </summary>
        private static void Caption(Button button, string text)
        {
            Transform caption = button.transform.Find("PickerCaption");
            if (caption == null) return;
            foreach (TMP_Text label in caption.GetComponents<TMP_Text>()) label.text = text;
            foreach (Text label in caption.GetComponents<Text>()) label.text = text;
        }

        /// <summary>
        /// Records the colour, previews it on the editor label, closes the palette, marks the
        /// picker and refocuses the text field; the tag is written on submit.
        /// </summary>
        private static void ApplyColor(string value)
        {
            selectedColor = value;
            UpdateInputColor();
            colorMenu.SetActive(false);
            MarkCurrentColor();
            AccessTools.Method(input.GetType(), "ActivateInputField")?.Invoke(input, null);
        }
        /// <summary>
        /// The picker caption takes the chosen colour; "" or a value Unity cannot parse shows
        /// black.
        /// </summary>
        private static void MarkCurrentColor()
        {
            Color color;
            if (!ColorUtility.TryParseHtmlString(selectedColor, out color)) color = Color.black;
            SetCaptionColor(picker, color);
        }
        /// <summary>
        /// Any opening or closing color tag anywhere in the text.
        /// </summary>
        private static readonly Regex ColorTags = new Regex(@"</?color\b[^>]*>", RegexOptions.IgnoreCase);
        /// <summary>
        /// A color tag only at the very start (after whitespace), capturing its value with or
        /// without quotes.
        /// </summary>
        private static readonly Regex OuterColor = new Regex(@"^\s*<color\s*=\s*[""']?([^>""'\s]+)[""']?\s*>", RegexOptions.IgnoreCase);
        private static readonly Regex SizeTags = new Regex(@"</?size\b[^>]*>", RegexOptions.IgnoreCase);
        /// <summary>
        /// A size tag at the start with a plain decimal number and optional "px"; signs and
        /// exponents do not match.
        /// </summary>
        private static readonly Regex OuterSize = new Regex(@"^\s*<size\s*=\s*[""']?([0-9]+(?:\.[0-9]+)?)(?:px)?[""']?\s*>", RegexOptions.IgnoreCase);
        /// <summary>
        /// The run of closing color/size tags, with whitespace between them, at the end of the
        /// text.
        /// </summary>
        private static readonly Regex ClosingFormatTags = new Regex(@"(?:</(?:color|size)>\s*)+$", RegexOptions.IgnoreCase);
        /// <summary>
        /// Twenty entries, four rows of five; "" first stands for the default sign colour and
        /// becomes swatch "Color_0".
        /// </summary>
        private static readonly string[] BuiltInColors =
        {
            "", "#FFFFFF", "#FF4040", "#FF8800", "#FFFF00", "#40FF40", "#00FFFF", "#4080FF", "#B060FF", "#FF80C0",
            "#C0C0C0", "#808080", "#800000", "#FF6347", "#FFD700", "#808000", "#008000", "#008080", "#000080", "#FF00FF"
        };
        private static string CurrentColor(string text)
        {
            // Size tags are removed first, so "<size=24><color=#FF0000>Hi" yields "#FF0000"; a
            // text not starting with a color tag yields "".
            Match match = OuterColor.Match(SizeTags.Replace(text, ""));
            if (!match.Success) return "";
            return match.Groups[1].Value;
        }
        private static string EditableText(string text)
        {
            // Removes every color and size tag anywhere; other rich-text tags stay in the editable
            // text.
            return SizeTags.Replace(ColorTags.Replace(text, ""), "");
        }
        private static string FormatSignText(string text, string color, string size)
        {
            // Colour goes inside and size outside: "Hi" with "#FF4040" and "24" gives
            // "<size=24><color=#FF4040>Hi</color></size>". CurrentColor and CurrentSize read
            // either nesting because each strips the other tag kind first.
            string plainText = EditableText(text);
            return WithSize(color.Length == 0 ? plainText : "<color=" + color + ">" + plainText + "</color>", size);
        }
        /// <summary>
        /// Loads the tag-free text. It then captures the editor label's colour, auto-sizing and
        /// size into the restore action before pinning the size and tinting it, so Cleanup can undo
        /// exactly what changed.
        /// </summary>
        private static void InitializeEditor(string text)
        {
            LoadEditorText(text);
            inputLabel = AccessTools.Property(input.GetType(), "textComponent")?.GetValue(input, null) as TMP_Text;
            if (inputLabel != null)
            {
                TMP_Text label = inputLabel;
                inputLabelColor = label.color;
                Color previous = inputLabelColor;
                // Uses the size captured for this same field object when available; otherwise the
                // label's current size.
                float previousSize = standardInput == input && standardInputFontSize > 0 ? standardInputFontSize : label.fontSize;
                bool previousAutoSizing = label.enableAutoSizing;
                editorFontSize = previousSize;
                restoreInputAppearance = () =>
                {
                    if (label == null) return;
                    label.color = previous;
                    label.enableAutoSizing = previousAutoSizing;
                    label.fontSize = previousSize;
                };
                KeepEditorFontSize();
                UpdateInputColor();
            }
        }
        /// <summary>
        /// Called before the original RequestText. It records the label size only the first time a
        /// given input field object is seen, so a size already pinned by KeepEditorFontSize in an
        /// earlier dialog is not taken as the standard.
        /// </summary>
        private static void CaptureEditorFontSize(TextInput dialog)
        {
            object candidate = Field(dialog, "m_inputField");
            if (standardInput == candidate) return;
            TMP_Text label = AccessTools.Property(candidate.GetType(), "textComponent")?.GetValue(candidate, null) as TMP_Text;
            if (label == null) return;
            standardInput = candidate;
            standardInputFontSize = label.fontSize;
        }
        /// <summary>
        /// Disables auto-sizing and pins editorFontSize, writing only when a value differs; runs
        /// every LateUpdate while a label is set.
        /// </summary>
        private static void KeepEditorFontSize()
        {
            if (inputLabel == null) return;
            if (inputLabel.enableAutoSizing) inputLabel.enableAutoSizing = false;
            if (inputLabel.fontSize != editorFontSize) inputLabel.fontSize = editorFontSize;
        }
        private void LateUpdate()
        {
            // LateUpdate runs after ordinary Updates, so these overrides win over changes made
            // earlier in the frame.
            KeepEditorFontSize();
            KeepHexFocus();
        }
        /// <summary>
        /// Adds the focus component with a mode: 0 for buttons and swatches, 1 for the HEX field, 2
        /// for the main input, the cases HandleInputPointer tells apart. restore is true only for
        /// objects that outlive root; handlers on root's children go away with root.
        /// </summary>
        private static void AttachFocusHandler(GameObject target, int mode, bool restore)
        {
            var handler = target.AddComponent<SignColorPickerInputFocus>();
            handler.Mode = mode;
            if (restore) RestoreButtons.Add(() =>
            {
                if (handler == null) return;
                handler.enabled = false;
                UnityEngine.Object.Destroy(handler);
            });
        }
        /// <summary>
        /// Mode 1 while the palette is visible starts HEX editing: the main field is deactivated
        /// and the HEX field focused. Any other mode ends HEX editing. Mode 2, after HEX editing,
        /// reactivates the main field.
        /// </summary>
        internal static void HandleInputPointer(int mode)
        {
            bool wasEditingHex = editingHex;
            editingHex = mode == 1 && hexInput != null && colorMenu != null && colorMenu.activeInHierarchy;
            if (editingHex)
            {
                DeactivateMainInput();
                if (!hexInput.isFocused) hexInput.ActivateInputField();
            }
            else if (mode == 2 && wasEditingHex && input != null)
            {
                AccessTools.Method(input.GetType(), "ActivateInputField")?.Invoke(input, null);
            }
        }
        /// <summary>
        /// Clears TMP_InputField's non-public m_ShouldActivateNextUpdate, if present, so a pending
        /// activation does not refocus the main field next frame, then deactivates it.
        /// </summary>
        private static void DeactivateMainInput()
        {
            TMP_InputField main = input as TMP_InputField;
            if (main == null) return;
            typeof(TMP_InputField).GetField("m_ShouldActivateNextUpdate", BindingFlags.Instance | BindingFlags.NonPublic)?.SetValue(main, false);
            if (main.isFocused) main.DeactivateInputField();
        }
        /// <summary>
        /// Each LateUpdate during HEX editing with the palette visible, selects and focuses the HEX
        /// field again in case anything else took focus.
        /// </summary>
        private static void KeepHexFocus()
        {
            if (!editingHex || hexInput == null || colorMenu == null || !colorMenu.activeInHierarchy) return;
            DeactivateMainInput();
            EventSystem events = EventSystem.current;
            if (events == null) return;
            if (events.currentSelectedGameObject != hexInput.gameObject) events.SetSelectedGameObject(hexInput.gameObject);
            if (!hexInput.isFocused) hexInput.ActivateInputField();
        }
        [HarmonyPatch(typeof(TMP_InputField), nameof(TMP_InputField.ActivateInputField))]
        [HarmonyPrefix]
        private static bool BeforeActivateInputField(TMP_InputField __instance)
        {
            return !IsMainFocusBlocked(__instance, input,
                editingHex && hexInput != null && colorMenu != null && colorMenu.activeInHierarchy);
        }
        private static bool IsMainFocusBlocked(object candidate, object main, bool hexActive)
        {
            // True only when HEX editing is active, a main field exists and the candidate is that
            // same object.
            return hexActive && main != null && candidate == main;
        }
        /// <summary>
        /// Reads colour and size from the tags and strips them. The limit is the original one,
        /// raised to the tag-free length if that is longer, or 0 when unlimited. With originalLimit
        /// 100 and 120 characters of plain text, the limit becomes 120. The limit is set before the
        /// text so nothing is cut.
        /// </summary>
        private static void LoadEditorText(string text)
        {
            selectedColor = CurrentColor(text);
            selectedSize = CurrentSize(text);
            string plainText = EditableText(text);
            Set("characterLimit", originalLimit > 0 ? Math.Max(originalLimit, plainText.Length) : 0);
            Set("text", plainText);
        }
        private static void UpdateInputColor()
        {
            if (inputLabel == null) return;
            Color color;
            // Previews the chosen colour on the editor text; "" or an unparsable value brings back
            // the original colour.
            inputLabel.color = ColorUtility.TryParseHtmlString(selectedColor, out color) ? color : inputLabelColor;
        }
        [HarmonyPatch(typeof(TextInput), "setText")]
        [HarmonyPrefix]
        private static void BeforeSetText(TextInput __instance, ref string text)
        {
            if (input == null || owner != __instance || !(Field(__instance, "m_queuedSign") is Sign)) return;
            text = FormatSignText(text, selectedColor, selectedSize);
        }

        private static int NormalizeVerticalAlignment(int value)
        {
            // Anything outside 0–2 becomes 0 (middle).
            return value >= 0 && value <= 2 ? value : 0;
        }
        private static string AlignmentCaption(int value)
        {
            return NormalizeVerticalAlignment(value) == 1 ? "В" : NormalizeVerticalAlignment(value) == 2 ? "Н" : "Ц";
        }
        private static VerticalAlignmentOptions VerticalAlignment(int value)
        {
            int vertical = NormalizeVerticalAlignment(value);
            return vertical == 1 ? VerticalAlignmentOptions.Top : vertical == 2 ? VerticalAlignmentOptions.Bottom : VerticalAlignmentOptions.Middle;
        }
        private static int ReadVerticalAlignment(Sign sign)
        {
            // Read from the sign's network ZDO; without a view or ZDO the sign counts as middle
            // (0).
            ZNetView view = Field(sign, "m_nview") as ZNetView;
            ZDO zdo = view != null ? view.GetZDO() : null;
            return zdo == null ? 0 : NormalizeVerticalAlignment(zdo.GetInt(VerticalAlignmentKey, 0));
        }
        private static void ApplyVerticalAlignment(Sign sign)
        {
            // Writes only when different, so repeated calls from UpdateText do not touch the text
            // component needlessly.
            TMP_Text text = Field(sign, "m_textWidget") as TMP_Text;
            if (text == null) return;
            VerticalAlignmentOptions alignment = VerticalAlignment(ReadVerticalAlignment(sign));
            if (text.verticalAlignment != alignment) text.verticalAlignment = alignment;
        }
        [HarmonyPatch(typeof(Sign), "UpdateText")]
        [HarmonyPostfix]
        private static void AfterSignUpdateText(Sign __instance)
        {
            ApplyVerticalAlignment(__instance);
        }
        [HarmonyPatch(typeof(Sign), "SetText")]
        [HarmonyPostfix]
        private static void AfterSignSetText(Sign __instance)
        {
            if (owner == null || input == null || Field(owner, "m_queuedSign") != __instance) return;
            ZNetView view = Field(__instance, "m_nview") as ZNetView;
            if (view == null || !view.IsValid() || !view.IsOwner()) return;
            if (!PrivateArea.CheckAccess(__instance.transform.position, 0f, false, false)) return;
            view.GetZDO().Set(VerticalAlignmentKey, NormalizeVerticalAlignment(selectedVertical));
            ApplyVerticalAlignment(__instance);
        }

        /// <summary>
        /// Finds OK, then walks up from Cancel's parent to the first ancestor that has an Image and
        /// contains OK, stopping at the panel. It places the picker as far from that frame's left
        /// edge as OK is from its right edge, level with Cancel. Example: frame −320..320 with OK
        /// ending at 300 gives a 20 px gap and a centre x of −320 + 20 + 57.5 = −242.5.
        /// </summary>
        private static void PositionPicker(GameObject panel, Button cancel, RectTransform rootRect, RectTransform rect)
        {
            Button ok = panel.GetComponentsInChildren<Button>(true).FirstOrDefault(b => b != cancel &&
                Enumerable.Range(0, b.onClick.GetPersistentEventCount()).Any(i => b.onClick.GetPersistentMethodName(i) == "OnInput" || b.onClick.GetPersistentMethodName(i) == "OnEnter"));
            if (ok == null) throw new InvalidOperationException("OK button not found");

            // Cancel's parent is the frame when no ancestor qualifies.
            RectTransform frame = cancel.transform.parent as RectTransform;
            for (Transform candidate = cancel.transform.parent; candidate != null; candidate = candidate.parent)
            {
                if (candidate.GetComponent<Image>() != null && ok.transform.IsChildOf(candidate))
                {
                    frame = candidate as RectTransform;
                    break;
                }
                if (candidate == panel.transform) break;
            }
            if (frame == null) throw new InvalidOperationException("Dialog frame not found");
            Vector3[] corners = new Vector3[4];
            ((RectTransform)ok.transform).GetWorldCorners(corners);
            float okRight = corners.Max(c => frame.InverseTransformPoint(c).x);
            float rightGap = frame.rect.xMax - okRight;
            RectTransform cancelRect = (RectTransform)cancel.transform;
            Vector3 centered = frame.InverseTransformPoint(cancelRect.TransformPoint(cancelRect.rect.center));
            centered.x = frame.rect.xMin + rightGap + rect.rect.width * 0.5f;
            rect.localPosition = rootRect.InverseTransformPoint(frame.TransformPoint(centered));
        }

        [HarmonyPatch(typeof(TextInput), "Hide")]
        [HarmonyPostfix]
        private static void AfterHide(TextInput __instance)
        {
            // Only the dialog this plugin extended triggers Cleanup; hiding any other TextInput
            // leaves state alone.
            if (owner == __instance) Cleanup();
        }
    }
}
