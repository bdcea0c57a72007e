/*
 * Drives the plug-in end to end through a Host built for each test. Start creates the Host over a
 * sign's ZDO and a fresh temp config folder. Run feeds it text commands such as open, click, type,
 * enter, wait and lang. The helpers then read back objects found by name, the sign's saved text,
 * ZDO values, the config file and captured console output. FeatureTests walk through each visible
 * feature and RuleTests through the edge cases behind them. Every test must call Start before any
 * helper that uses host, and Dispose then tears the host down and deletes the folder.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using SignColorPicker;
using SignColorPicker.Example;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The plug-in's state and Harmony's patches are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SignColorPicker.Tests
{
    /// <summary>Each test starts the host as the example does, with a config folder of its own.</summary>
    public abstract class HostTest : IDisposable
    {
        protected const string AlignmentKey = "SignColorPicker.VerticalAlignment";
        /// <summary>
        /// A new Guid in "N" form (32 hex digits, no hyphens) gives every test instance its own
        /// folder. Nothing is created here, so the folder exists only once the plug-in or the test
        /// writes into it, which Dispose allows for.
        /// </summary>
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "signcolorpicker-" + Guid.NewGuid().ToString("N"));
        protected Host host;

        /// <summary>
        /// The file the plug-in binds its settings to, named after its Guid. Tests read it to check
        /// what was written and write it to feed the plug-in config edits.
        /// </summary>
        protected string ConfigFile { get { return Path.Combine(ConfigDir, SignColorPickerPlugin.Guid + ".cfg"); } }
        protected TMP_InputField Editor { get { return host.Dialog.m_inputField; } }
        protected string SavedText { get { return host.Sign.GetText(); } }
        protected string Status { get { return Text("HexStatus"); } }

        /// <summary>
        /// The helpers below all go through host, so they need this call first; a null sign is
        /// handed to Host as it stands.
        /// </summary>
        protected void Start(ZDO sign = null) { host = new Host(ConfigDir, sign); }
        protected static ZDO Zdo(string text)
        {
            ZDO zdo = new ZDO();
            zdo.Set("text", text);
            return zdo;
        }
        /// <summary>Each command as the start runs it; none may be refused.</summary>
        protected void Run(params string[] commands)
        {
            foreach (string command in commands)
            {
                string reply = host.Run(command);
                // A reply starting with "no " counts as a refusal and fails the test with the
                // command and reply in the message. A failing step is named at once instead of
                // surfacing as a later, less clear assertion.
                Assert.False(reply.StartsWith("no ", StringComparison.Ordinal), command + ": " + reply);
            }
        }
        protected string Text(string name) { return host.Find(name).GetComponent<TMP_Text>().text; }
        /// <summary>
        /// Buttons carry their visible label on a child named PickerCaption, so a caption is read
        /// one level below the button itself.
        /// </summary>
        protected string Caption(string button) { return host.Find(button).transform.Find("PickerCaption").GetComponent<TMP_Text>().text; }
        protected string Tooltip(string button) { return host.Find(button).GetComponent<UITooltip>().m_text; }
        /// <summary>
        /// Gives six uppercase hex digits without '#' and without alpha, e.g. pure white gives
        /// "FFFFFF", to compare against the hex the tests type.
        /// </summary>
        protected string Swatch(string name) { return ColorUtility.ToHtmlStringRGB(host.Find(name).GetComponent<Image>().color); }
        protected int Count(string prefix)
        {
            // FindObjectsOfTypeAll also returns inactive objects, so the activeInHierarchy filter
            // makes hidden pages and closed menus drop out of the count. For example, there are 64
            // Symbol_ objects on the first symbol page and 20 on the last.
            return Resources.FindObjectsOfTypeAll<GameObject>().Count(o => o.activeInHierarchy && o.name.StartsWith(prefix, StringComparison.Ordinal));
        }
        protected static string Log(Action action)
        {
            TextWriter console = Console.Out;
            StringWriter log = new StringWriter();
            Console.SetOut(log);
            // finally puts the real writer back even when the action throws, such as a failed
            // assertion inside Run, so later output is not swallowed. Only what goes through
            // Console is captured.
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        public void Dispose()
        {
            // host is null when Start was never reached. The folder may not exist if nothing wrote
            // to it, and when it does it is removed with everything in it.
            host?.Dispose();
            if (Directory.Exists(ConfigDir)) Directory.Delete(ConfigDir, true);
        }
    }

    /// <summary>One test for each thing the plug-in does.</summary>
    public class FeatureTests : HostTest
    {
        [Fact]
        public void LoadBindsConfigAndPatchesUnloadRemovesAll()
        {
            Start();
            // Loading writes the config with the two default custom colours before any dialog is
            // opened.
            Assert.Contains("CustomColorsHex = #FFAA00, #66CCFF", File.ReadAllText(ConfigFile));
            Assert.True(Harmony.HasAnyPatches(SignColorPickerPlugin.Guid));
            Run("open");
            // Destroying the plug-in's object takes one frame to land. After it, the patches, the
            // object named after the plug-in and every focus helper in the dialog, inactive ones
            // included, must be gone.
            UnityEngine.Object.Destroy(host.Plugin.gameObject);
            host.Frame();
            Assert.False(Harmony.HasAnyPatches(SignColorPickerPlugin.Guid));
            Assert.Null(host.Find(SignColorPickerPlugin.Name));
            Assert.Empty(host.Dialog.GetComponentsInChildren<SignColorPickerInputFocus>(true));
        }

        [Fact]
        public void SignDialogGetsOneRowOfControlsAndClosingRestoresIt()
        {
            Start(Zdo("<size=12><color=#FF4040>Hello</color></size>"));
            RectTransform cancel = (RectTransform)host.Dialog.m_panel.GetComponentsInChildren<Button>(true).First(b => b.name == "Cancel").transform;
            Vector3 cancelPosition = cancel.position;
            TMP_Text label = Editor.textComponent;
            float gameSize = label.fontSize;
            Run("open");
            Vector3[] row = new[] { "SignColorButton", "SignSmileButton", "SignFontSizeButton", "SignVerticalAlignmentButton", "Cancel", "OK" }
                .Select(name => host.Find(name).transform.position).ToArray();
            // All six controls must share one centre height to three decimal places, and each must
            // lie to the right of the one listed before it. The listed order is therefore the
            // left-to-right order.
            Assert.All(row, centre => Assert.Equal(row[0].y, centre.y, 3));
            Assert.All(row.Skip(1).Zip(row, (right, left) => right.x - left.x), step => Assert.True(step > 0f));
            // Opening strips the stored tags, leaving only the words in the editor, and tints the
            // label with the stored colour.
            Assert.Equal("Hello", Editor.text);
            Assert.Equal(50, Editor.characterLimit);
            Assert.Equal("FF4040", ColorUtility.ToHtmlStringRGB(label.color));
            // A size set from outside is put back within one frame, with auto-sizing kept off, to
            // the size the label had before opening.
            label.fontSize = 10f;
            host.Frame();
            Assert.False(label.enableAutoSizing);
            Assert.Equal(gameSize, label.fontSize);

            // Cancel must undo everything: the controls are gone, the label is white and
            // auto-sized again, and Cancel is back at its own place with a width of 160.
            Run("click Cancel");
            Assert.Null(host.Find("SignColorButton"));
            Assert.Equal("FFFFFF", ColorUtility.ToHtmlStringRGB(label.color));
            Assert.True(label.enableAutoSizing);
            Assert.Equal(cancelPosition, cancel.position);
            Assert.Equal(160f, cancel.rect.width);
        }

        [Fact]
        public void PaletteColourTintsTheEditorAndIsSavedAsATag()
        {
            Start(Zdo("Hi"));
            Run("open", "click SignColorButton");
            // There are 22 swatches. Color_0 to Color_19 are built in, and Color_20 and Color_21
            // are the two default custom colours, as the config tests below bear out.
            Assert.Equal(22, Count("Color_"));
            Run("click Color_2");
            Assert.Equal("FF4040", ColorUtility.ToHtmlStringRGB(Editor.textComponent.color));
            Assert.Contains("#FF4040", Caption("SignColorButton"));
            Run("click OK");
            Assert.Equal("<color=#FF4040>Hi</color>", SavedText);
            // Choosing Color_0 and saving leaves the text with no colour tag at all.
            Run("open", "click SignColorButton", "click Color_0", "click OK");
            Assert.Equal("Hi", SavedText);
        }

        [Fact]
        public void CustomHexColourGoesToTheConfigAndThePalette()
        {
            Start();
            Run("open", "click SignColorButton", "click HexInput", "type #12AB34", "click AddHexColor");
            Assert.Equal("Color added", Status);
            Assert.Contains("CustomColorsHex = #FFAA00, #66CCFF, #12AB34", File.ReadAllText(ConfigFile));
            // The new colour goes to the end of the config list and so takes the next free swatch,
            // index 22, after the 22 already there.
            Assert.Equal("12AB34", Swatch("Color_22"));
        }

        [Fact]
        public void ConfigEditWhileRunningRebuildsTheOpenPalette()
        {
            Start();
            Run("open", "click SignColorButton");
            File.WriteAllText(ConfigFile, "[Palette]\nCustomColorsHex = #010203, nothex\n");
            // A user's edit comes well after the plug-in's own write; the test's may fall in the same tick.
            File.SetLastWriteTimeUtc(ConfigFile, DateTime.UtcNow.AddSeconds(1));
            // Half a second of waiting lets the plug-in pick the edit up. The rebuilt palette then
            // has the 20 built-in swatches, the one valid custom colour as Color_20 and nothing
            // after it, with the skipped entry reported on the console.
            string log = Log(() => Run("wait 0.5"));
            Assert.Equal("010203", Swatch("Color_20"));
            Assert.Null(host.Find("Color_21"));
            Assert.Contains("Skipping invalid custom HEX color: nothex", log);
        }

        [Fact]
        public void SymbolMenuPagesAndInsertsBeforeClosingTags()
        {
            Start(Zdo("Hi"));
            // Typing puts a closing tag after the text so the insertion point can be checked. 64
            // symbols fill a page and there are three pages, so the last holds 20 (148 in all).
            Run("open", "type </size>", "click SignSmileButton");
            Assert.Equal(64, Count("Symbol_"));
            Assert.Equal("1 / 3", Caption("SymbolPage_1"));
            // SymbolPage_0 steps back and wraps from the first page to the last.
            Run("click SymbolPage_0");
            Assert.Equal("3 / 3", Caption("SymbolPage_1"));
            Assert.Equal(20, Count("Symbol_"));
            // Symbol names carry the code point in hex. The symbol goes before the closing tag,
            // not after it.
            Run("click Symbol_2680");
            Assert.Equal("Hi\u2680</size>", Editor.text);
        }

        [Fact]
        public void FontSizeWrapsTheColourTag()
        {
            Start(Zdo("<color=#FF4040>Hi</color>"));
            Run("open", "click SignFontSizeButton");
            Assert.Equal(23, Count("FontSize_"));
            // The size tag is put outside the colour tag, and picking Auto afterwards removes only
            // the size tag.
            Run("click FontSize_12");
            Assert.Equal("12", Caption("SignFontSizeButton"));
            Run("click OK");
            Assert.Equal("<size=12><color=#FF4040>Hi</color></size>", SavedText);
            Run("open", "click SignFontSizeButton", "click FontSize_Auto", "click OK");
            Assert.Equal("<color=#FF4040>Hi</color>", SavedText);
        }

        [Fact]
        public void AlignmentCyclesAndIsStoredOnTheSign()
        {
            ZDO zdo = Zdo("Hi");
            zdo.Owner = 2;
            Start(zdo);
            Run("open");
            // Four clicks come back to the first caption, so the button cycles through three
            // settings.
            foreach (string caption in new[] { "В", "Н", "Ц", "В" })
            {
                Run("click SignVerticalAlignmentButton");
                Assert.Equal(caption, Caption("SignVerticalAlignmentButton"));
            }
            Run("click OK");
            // Saving after ending on that caption stores 1 on the sign's ZDO, which the sign shows
            // as Top. Writing 2 directly and refreshing the sign gives Bottom without the dialog.
            Assert.Equal(1, zdo.GetInt(AlignmentKey, -1));
            Assert.Equal(VerticalAlignmentOptions.Top, host.Sign.m_textWidget.verticalAlignment);
            zdo.Set(AlignmentKey, 2);
            host.Sign.UpdateText();
            Assert.Equal(VerticalAlignmentOptions.Bottom, host.Sign.m_textWidget.verticalAlignment);
        }

        [Fact]
        public void ReopenSelectsTheSavedSizeColourAndAlignment()
        {
            ZDO zdo = Zdo("<size=12.50><color=#FF4040>Hi</color></size>");
            zdo.Set(AlignmentKey, 2);
            Start(zdo);
            Run("open");
            Assert.Equal("Hi", Editor.text);
            // A stored size of 12.50 is shown without its trailing zero. Stored alignment 2 gives
            // the same caption the cycle showed after its second click.
            Assert.Equal("12.5", Caption("SignFontSizeButton"));
            Assert.Contains("#FF4040", Caption("SignColorButton"));
            Assert.Equal("Н", Caption("SignVerticalAlignmentButton"));
        }

        [Fact]
        public void RussianCaptionsTooltipsAndMessagesFollowTheLanguage()
        {
            Start();
            // Clicking AddHexColor with an empty field puts a message in the status line, which
            // gives a translated message to check.
            Run("lang Russian", "open", "click SignColorButton", "click AddHexColor");
            Assert.Contains("Цвет", Caption("SignColorButton"));
            Assert.Contains("Символы", Caption("SignSmileButton"));
            Assert.Equal("Цвет надписи и свои HEX-цвета", Tooltip("SignColorButton"));
            Assert.Equal("Нужно 6 или 8 HEX-цифр", Status);
            // Switching the language back while the dialog is open relabels captions, tooltips and
            // headings at once.
            Run("lang English");
            Assert.Contains("Color", Caption("SignColorButton"));
            Assert.Equal("Sign color and custom HEX colors", Tooltip("SignColorButton"));
            Assert.Equal("Custom HEX color", Text("HexHeading"));
        }
    }

    /// <summary>The rules, branches and error paths that those features rest on.</summary>
    public class RuleTests : HostTest
    {
        /// <summary>
        /// A text receiver other than a sign, holding tagged text, to show the plug-in only takes
        /// over for signs.
        /// </summary>
        private sealed class Note : TextReceiver
        {
            public string Text = "<color=red>note</color>";
            public string GetText() { return Text; }
            public void SetText(string text) { Text = text; }
        }

        [Fact]
        public void TagsTypedByHandAreReplacedOnSaveNotNested()
        {
            Start(Zdo("<size=12><color=#FF4040>Hi</color></size>"));
            // Tags typed into the editor are stripped on save, and the sign's own size and colour
            // are applied once around the result, so only the '!' is kept.
            Run("open", "type <color=#00FF00><size=3>!</size></color>", "click OK");
            Assert.Equal("<size=12><color=#FF4040>Hi!</color></size>", SavedText);
        }

        [Fact]
        public void LongSignTextIsNotCutAndSymbolsPastTheLimitAreDropped()
        {
            Start(Zdo("<color=#FF4040>Hello world</color>"));
            // The limit of 5 is below the 11-character text, and opening raises the editor's limit
            // to the text's length instead of cutting the text.
            host.Sign.m_characterLimit = 5;
            Run("open");
            Assert.Equal("Hello world", Editor.text);
            Assert.Equal(11, Editor.characterLimit);
            // This text is 11 characters, already at that limit, so inserting a symbol would go
            // past it; the symbol is dropped and the text is left as it was.
            Editor.text = "Hell</size>";
            Run("click SignSmileButton", "click Symbol_2605");
            Assert.Equal("Hell</size>", Editor.text);
        }

        [Fact]
        public void HexInputIsNormalisedAndBadOrKnownColoursAreRefused()
        {
            Start(Zdo("Hi"));
            Run("open", "click SignColorButton", "click AddHexColor");
            // An empty field is refused with a status message.
            Assert.Equal("Enter 6 or 8 HEX digits", Status);
            TMP_InputField hex = host.Find("HexInput").GetComponent<TMP_InputField>();
            // Known colours are matched with or without '#' and in either case: #FF4040 is a
            // built-in swatch and ffaa00 a default custom colour.
            foreach (string known in new[] { "#FF4040", "ffaa00" })
            {
                hex.text = "";
                Run("click HexInput", "type " + known, "click AddHexColor");
                Assert.Equal("Already in palette", Status);
            }
            hex.text = "";
            // Enter adds the colour just as the button does, stored uppercase with '#', and must
            // not close the sign dialog.
            Run("click HexInput", "type aabbcc", "enter");
            Assert.Contains("CustomColorsHex = #FFAA00, #66CCFF, #AABBCC", File.ReadAllText(ConfigFile));
            Assert.True(host.Dialog.m_panel.activeSelf);
        }

        [Fact]
        public void AlignmentIsNotStoredWithoutAccessAtTheSign()
        {
            ZDO zdo = Zdo("Hi");
            zdo.Owner = ZNetView.LocalPeer;
            Start(zdo);
            // Although the ZDO's owner is set to ZNetView.LocalPeer, a PrivateArea object in the
            // scene must keep the alignment from being written, so GetInt falls back to -1.
            new GameObject("ward").AddComponent<PrivateArea>();
            Run("open", "click SignVerticalAlignmentButton", "click OK");
            Assert.Equal(-1, zdo.GetInt(AlignmentKey, -1));
        }

        [Fact]
        public void OtherTextDialogsAreLeftAlone()
        {
            Start();
            // The dialog is opened for a Note rather than a sign. The test expects no controls,
            // the text kept with its tags and the limit passed in left at 30.
            host.Dialog.RequestText(new Note(), "$topic", 30);
            host.Frame();
            Assert.Null(host.Find("SignColorButton"));
            Assert.Equal("<color=red>note</color>", Editor.text);
            Assert.Equal(30, Editor.characterLimit);
        }

        [Fact]
        public void CancelNotWiredToOnCancelLogsAnErrorAndPutsTextAndLimitBack()
        {
            Start(Zdo("<color=#FF4040>Hi</color>"));
            Button cancel = host.Dialog.m_panel.GetComponentsInChildren<Button>(true).First(b => b.name == "Cancel");
            // Replaces Cancel's event with a fresh one that has OnCancel only as a runtime
            // listener and no persistent call, the case the plug-in must refuse.
            cancel.onClick = new Button.ButtonClickedEvent();
            cancel.onClick.AddListener(host.Dialog.OnCancel);
            // Opening is logged as refused and the dialog is left without controls, with the raw
            // tagged text and a limit of 50 + 64 = 114.
            string log = Log(() => Run("open"));
            Assert.Contains("Cannot create sign color picker", log);
            Assert.Null(host.Find("SignColorButton"));
            Assert.Equal("<color=#FF4040>Hi</color>", Editor.text);
            Assert.Equal(50 + 64, Editor.characterLimit);
        }

        [Fact]
        public void AnEarlierConfigFileIsKeptAndItsInvalidEntrySkipped()
        {
            Directory.CreateDirectory(ConfigDir);
            // An existing file is loaded as written. The entry with the non-hex G is skipped in
            // the palette, leaving only #123456 as Color_20, yet the file keeps that entry
            // unchanged.
            File.WriteAllText(ConfigFile, "[Palette]\nCustomColorsHex = #12345G, #123456\n");
            Start();
            Run("open", "click SignColorButton");
            Assert.Equal("123456", Swatch("Color_20"));
            Assert.Null(host.Find("Color_21"));
            Assert.Contains("CustomColorsHex = #12345G, #123456", File.ReadAllText(ConfigFile));
        }
    }
}
