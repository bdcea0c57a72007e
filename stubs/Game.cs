// Stand-in for the game's own types (not the game): the HUD's text dialog, signs, ZDOs, wards, language
// and tooltips, with the members this plug-in calls, and GamePrefabs, which builds what the game's
// prefabs hold. Written from the plug-in's calls.
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

/// <summary>The HUD's text dialog.</summary>
public class TextInput : MonoBehaviour
{
    public GameObject m_panel;
    public TMP_InputField m_inputField;
    public TextReceiver m_queuedSign;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_panel.SetActive(true);
        m_inputField.characterLimit = charLimit;
        m_inputField.text = sign.GetText();
        m_inputField.ActivateInputField();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnInput()
    {
        setText(m_inputField.text);
        Hide();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void setText(string text) { m_queuedSign.SetText(text); }
    public void OnCancel() { Hide(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide() { m_panel.SetActive(false); }

    /// <summary>The game's Enter key submits the shown dialog.</summary>
    private void Update()
    {
        if (m_panel.activeSelf && Engine.EnterPressed) OnInput();
    }
}

public class Sign : MonoBehaviour, TextReceiver
{
    public ZNetView m_nview;
    public TMP_Text m_textWidget;
    public int m_characterLimit = 50;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        UpdateText();
    }
    public string GetText() { return m_nview.GetZDO().GetString("text", ""); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string text)
    {
        if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return;
        m_nview.ClaimOwnership();
        m_nview.GetZDO().Set("text", text);
        UpdateText();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateText() { m_textWidget.text = GetText(); }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>This player's peer id.</summary>
    public const long LocalPeer = 1;
    public ZDO m_zdo;
    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null; }
    public bool IsOwner() { return m_zdo != null && m_zdo.Owner == LocalPeer; }
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.Owner = LocalPeer; }
}

/// <summary>A networked object's saved values; 0 owns nothing.</summary>
public class ZDO
{
    private readonly System.Collections.Generic.Dictionary<string, object> values = new System.Collections.Generic.Dictionary<string, object>();
    public long Owner { get; set; }
    public int GetInt(string name, int defaultValue = 0) { return values.TryGetValue(name, out object value) && value is int number ? number : defaultValue; }
    public string GetString(string name, string defaultValue = "") { return values.TryGetValue(name, out object value) && value is string text ? text : defaultValue; }
    public void Set(string name, int value) { values[name] = value; }
    public void Set(string name, string value) { values[name] = value; }
}

/// <summary>A ward.</summary>
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 10f;
    public bool m_permitted;

    /// <summary>False inside an active ward the player is not permitted on.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        // The game's check flashes the ward that refuses access when flash is true. This stub
        // ignores flash and wardCheck and only measures the distance to each active, unpermitted
        // ward.
        return !Resources.FindObjectsOfTypeAll<PrivateArea>().Any(ward => ward.enabled && ward.gameObject.activeInHierarchy &&
            !ward.m_permitted && Vector3.Distance(ward.transform.position, point) <= ward.m_radius + radius);
    }
}

public class Localization
{
    private string language = "English";
    public static Localization instance { get; } = new Localization();
    public string GetSelectedLanguage() { return language; }
    /// <summary>
    /// Only the name is recorded: no translations are loaded, and nothing here turns keys such as
    /// $piece_sign_input into text.
    /// </summary>
    public void SetLanguage(string name) { language = name; }
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "", m_text = "";
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
    }
}

/// <summary>What the game's prefabs hold, built in code for the host.</summary>
public static class GamePrefabs
{
    /// <summary>Latin and Cyrillic letters and the symbols U+2600 to U+2693.</summary>
    public static readonly TMP_FontAsset Font = new TMP_FontAsset("GameFont",
        Enumerable.Range(0x20, 0x5F).Concat(Enumerable.Range(0x400, 0x60)).Concat(Enumerable.Range(0x2600, 0x94)));

    /// <summary>The HUD, a 1920 x 1080 root, with its hidden text dialog; a tooltip on OK carries a prefab.</summary>
    public static TextInput TextDialog()
    {
        RectTransform hud = (RectTransform)new GameObject("Hud", typeof(RectTransform)).transform;
        hud.sizeDelta = new Vector2(1920f, 1080f);
        TextInput dialog = Child(hud, "TextInput", Vector2.zero, Vector2.zero).gameObject.AddComponent<TextInput>();
        Stretch(dialog.transform);
        RectTransform panel = Child(dialog.transform, "panel", Vector2.zero, Vector2.zero);
        Stretch(panel);
        dialog.m_panel = panel.gameObject;
        RectTransform frame = Child(panel, "frame", Vector2.zero, new Vector2(600f, 220f), typeof(Image));
        RectTransform field = Child(frame, "InputField", new Vector2(0f, 30f), new Vector2(560f, 80f), typeof(Image));
        TMP_Text label = Label(field, "Text", "");
        label.enableAutoSizing = true;
        dialog.m_inputField = field.gameObject.AddComponent<TMP_InputField>();
        dialog.m_inputField.textComponent = label;
        Button cancel = DialogButton(frame, "Cancel", -100f);
        cancel.onClick.AddPersistentListener(dialog.OnCancel);
        Button ok = DialogButton(frame, "OK", 100f);
        ok.onClick.AddPersistentListener(dialog.OnInput);
        GameObject tooltip = new GameObject("Tooltip", typeof(RectTransform));
        tooltip.SetActive(false);
        ok.gameObject.AddComponent<UITooltip>().m_tooltipPrefab = tooltip;
        dialog.m_panel.SetActive(false);
        return dialog;
    }

    /// <summary>A sign at the position whose text and settings are on the ZDO; it shows them as it wakes.</summary>
    public static Sign Sign(ZDO zdo, Vector3 position)
    {
        GameObject gameObject = new GameObject("sign");
        gameObject.SetActive(false);
        gameObject.transform.position = position;
        gameObject.AddComponent<ZNetView>().m_zdo = zdo;
        Sign sign = gameObject.AddComponent<Sign>();
        GameObject text = new GameObject("Text", typeof(RectTransform));
        text.transform.SetParent(gameObject.transform, false);
        sign.m_textWidget = Label(text.transform, "Text", "");
        gameObject.SetActive(true);
        return sign;
    }

    private static RectTransform Child(Transform parent, string name, Vector2 position, Vector2 size, params System.Type[] components)
    {
        RectTransform rect = (RectTransform)new GameObject(name, components.Prepend(typeof(RectTransform)).ToArray()).transform;
        rect.SetParent(parent, false);
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }
    private static void Stretch(Transform transform)
    {
        RectTransform rect = (RectTransform)transform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
    }
    private static TMP_Text Label(Transform parent, string name, string text)
    {
        RectTransform rect = Child(parent, name, Vector2.zero, Vector2.zero);
        Stretch(rect);
        TextMeshProUGUI label = rect.gameObject.AddComponent<TextMeshProUGUI>();
        label.font = Font;
        label.text = text;
        return label;
    }
    private static Button DialogButton(RectTransform frame, string name, float x)
    {
        RectTransform rect = Child(frame, name, new Vector2(x, -70f), new Vector2(160f, 40f), typeof(Image));
        Label(rect, "Text", name);
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = rect.GetComponent<Image>();
        return button;
    }
}
