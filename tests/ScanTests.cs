/*
 * Checks what the periodic scan does as frames run. The scan translates visible TMP and legacy UI
 * labels, rewrites markup through PrepareTranslatedDisplayText and gives translated text the
 * Chinese font. It runs at the configured interval, clamped to a range. It also translates saved
 * to-do rows, adds one translator credit beside each home hint, and adds missing glyphs to the
 * font asset in batches.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;
using Xunit;

namespace BeaconPinesZH.Tests
{
    /// <summary>What the runtime scan does as frames run.</summary>
    public class ScanTests : PluginHost
    {
        /// <summary>
        /// The name of the TMP fallback asset built from the default family that loads.
        /// </summary>
        private const string ChineseFont = "BeaconPinesZH TMP Noto Sans SC";
        /// <summary>
        /// Static because the Harmony prefix that fills it is static. It is cleared before each
        /// use.
        /// </summary>
        private static readonly List<int> Batches = new List<int>();

        // Test-only prefix: records each glyph batch the plugin hands to TMP.
        private static void RecordBatch(string characters)
        {
            Batches.Add(characters.Length);
        }

        /// <summary>
        /// Waits 0.3s, which is longer than the default 0.25s interval, so at least one scan has
        /// run.
        /// </summary>
        private TMP_Text ShowLabel(string text)
        {
            var label = Screens.AddLabel(text);
            RunSeconds(0.3f);
            return label;
        }

        private static string Prepare(string value)
        {
            return (string)Call(typeof(ChineseFontPlugin), "PrepareTranslatedDisplayText", value);
        }

        [Fact]
        public void TheScanTranslatesLabelsAndLegacyTextInTheChineseFont()
        {
            StartGame();
            // The labels cover, in order: plain text, punctuation, case, a numeric template,
            // surrounding spaces kept, asterisk emphasis, italic emphasis rendered as dots and a
            // "special" font tag rendered as purple bold.
            var labels = new[] { "New Game", "Yes, please", "CONTINUE", "Day 3 of 7", "  Settings  ", "Be *very* careful", "Listen closely", "Open the <font=\"special\">storybook</font>" }
                .Select(Screens.AddLabel).ToArray();
            Screens.Legacy.text = "Quit";
            RunSeconds(0.3f);

            Assert.Equal(new[] { "新的游戏", "好的，谢谢", "继续游戏", "第3天，共7天", "  设置  ", "要<b>非常</b>小心", "仔\u0323细\u0323听", "打开<color=#68489F><b>故事书</b></color>" }, labels.Select(label => label.text));
            Assert.All(labels, label => Assert.Equal(ChineseFont, label.font.name));
            Assert.Equal("退出", Screens.Legacy.text);
            // Legacy text gets a separate non-TMP font whose name lacks "TMP".
            Assert.Equal("BeaconPinesZH Noto Sans SC", Screens.Legacy.font.name);
        }

        [Fact]
        public void TemplatesAndCaseVariantsFollowTheirRules()
        {
            StartGame();
            // The template fills in the captured number. An empty capture still matches and leaves
            // that slot empty.
            Assert.Equal("第5项，共7项", ShowLabel("5 of 7").text);
            Assert.Equal("第项，共7项", ShowLabel(" of 7").text);
            Assert.Equal("返回", ShowLabel("Back").text);
            // "back" is left untranslated because its case variants conflict, and it keeps TMP's
            // default font because only translated text is given the Chinese font.
            var conflicting = ShowLabel("back");
            Assert.Equal("back", conflicting.text);
            Assert.Equal("LiberationSans SDF", conflicting.font.name);
        }

        [Fact]
        public void DisplayMarkupFollowsItsRules()
        {
            // Stars or italics around Chinese become bold or dot marks, while around Latin text
            // they are left alone. An escaped star stays literal.
            Assert.Equal("<b>中</b> *x* \\*中*", Prepare("**中** *x* \\*中*"));
            Assert.Equal("*ab* <b>中</b>", Prepare("*ab* *中*"));
            Assert.Equal("中\u0323文\u0323 <i>ab</i>", Prepare("<i>中文</i> <i>ab</i>"));
            // Nested or unclosed italic tags are returned unchanged.
            Assert.Equal("<i>a<i>中</i></i>", Prepare("<i>a<i>中</i></i>"));
            Assert.Equal("<i>中", Prepare("<i>中"));
            Assert.Equal("<font=\"special\">ab</font> <color=#68489F><b>中</b></color>", Prepare("<font=\"special\">ab</font> <font=\"special\">中</font>"));
            // Whether <line> is dropped or turned into a newline depends on the sentence, as these
            // three cases pin down.
            Assert.Equal("这就是火烧鸡舍那种事。", Prepare("这就是<line>火烧鸡舍<line>那种事。"));
            Assert.Equal("我想，是时候向你介绍<color=#68489F><b>故事线</b></color>了。", Prepare("我想，是时候向你<line>介绍<font=\"special\">故事线</font>了。"));
            Assert.Equal("我想，是时候\n走了。", Prepare("我想，是时候<line>走了。"));
            var prepared = Prepare("**中** <i>文</i> <font=\"special\">字</font>");
            // Preparing text that is already prepared returns it unchanged, so repeated scans do
            // not stack markup.
            Assert.Equal(prepared, Prepare(prepared));
        }

        [Fact]
        public void TheScanWaitsTheClampedIntervalAndIgnoresACanvasCallbackDuringAScan()
        {
            // An interval of 0.01 is clamped upward. No scan has run after a 0.05s frame, and one
            // has after a total of 0.11s.
            WriteConfigFile("[Font]\nScanIntervalSeconds = 0.01\n");
            StartGame();
            var label = Screens.AddLabel("New Game");
            StandInLoop.RunFrame(0.05f);
            Assert.Equal("New Game", label.text);
            StandInLoop.RunFrame(0.06f);
            Assert.Equal("新的游戏", label.text);

            // A choice callback runs inside the Canvas scan and calls the Canvas callback again.
            PlaySample("choice:");
            // Re-enters the Canvas render callback by reflection while a scan is running.
            Player.ChoiceDone += word => typeof(Canvas).GetMethod("SendWillRenderCanvases", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
            PlaySample("pick: hum");
            StandInLoop.RunFrame(0.02f);
            UnityEngine.Object.Destroy(Plugin.gameObject);
            // The unload log reports the plugin's counters, and this fixes how many Canvas
            // callbacks it counted.
            Assert.Contains("canvasCallbacks=4,", Log.ToString());
        }

        [Fact]
        public void ALongIntervalIsClampedToFiveSeconds()
        {
            // An interval of 9 is clamped to 5: nothing is translated at 4.9s, and the label is
            // translated by 5.1s.
            WriteConfigFile("[Font]\nScanIntervalSeconds = 9\n");
            StartGame();
            var label = Screens.AddLabel("New Game");
            RunSeconds(4.9f);
            Assert.Equal("New Game", label.text);
            RunSeconds(0.2f);
            Assert.Equal("新的游戏", label.text);
        }

        [Fact]
        public void TheSavedToDoRowIsTranslatedAndGrownForEmphasisMarks()
        {
            StartGame();
            PlaySample("todo:");
            RunSeconds(0.3f);
            var row = Screens.ToDoList.transform.Find("todo");
            // The saved row must contain exactly one text component.
            var text = row.GetComponentsInChildren<TMP_Text>(true).Single();

            Assert.Equal("找到旧\u0323棚\u0323屋\u0323\n后面的钥匙", text.text);
            Assert.Equal(ChineseFont, text.font.name);
            // The line spacing and row height are increased so the dot marks below the characters
            // fit.
            Assert.Equal(10.8f, text.lineSpacing, 3);
            Assert.Equal(114f, row.GetComponent<LayoutElement>().preferredHeight);
        }

        [Fact]
        public void SavedToDoRowsMatchInEveryFormAndAMissingOneWarnsOnce()
        {
            StartGame();
            // The rows test a CRLF form, a <line> form with surrounding whitespace, and a missing
            // entry in quoted and unquoted form.
            var rows = new[] { "\"Find the key\r\nbehind the old shed\"", " \"Find the key<line>behind the old shed\"\n", "\"Not in the catalog\"", "Not in the catalog", "Not in the catalog" }
                .Select(Screens.ToDoList.AddRow).ToArray();
            RunSeconds(0.6f);

            // The row's own line break and surrounding whitespace are kept, and the quotes are
            // removed.
            Assert.Equal("找到旧\u0323棚\u0323屋\u0323\r\n后面的钥匙", rows[0].text);
            Assert.Equal(" 找到旧\u0323棚\u0323屋\u0323\n后面的钥匙\n", rows[1].text);
            Assert.Equal("Not in the catalog", rows[2].text);
            // Three rows share the missing source, quoted or not, yet only one warning is logged.
            Assert.Equal(1, Count("Missing saved to-do translation; leaving source text unchanged: Not in the catalog"));
        }

        [Fact]
        public void TheTranslatorCreditIsAddedOncePerHint()
        {
            StartGame();
            var hint = Screens.HomeHint.transform.parent;
            RunSeconds(1f);
            var credits = Resources.FindObjectsOfTypeAll<TMP_Text>().Where(text => text.name == "BeaconPinesZH Author Credit").ToArray();

            var credit = Assert.Single(credits);
            // The credit is placed beside the hint text, under the hint's parent.
            Assert.Same(hint, credit.transform.parent);
            Assert.Equal("汉化制作：SampleTranslator（translator.example）", credit.text);
            Assert.Equal(ChineseFont, credit.font.name);
            Assert.Equal("或", Screens.HomeHint.text);

            var otherHint = new GameObject("hint").transform;
            // A copy named "text - or" under a new parent gets its own credit. The total of two
            // shows that the first hint was not credited again.
            var other = UnityEngine.Object.Instantiate(Screens.HomeHint, otherHint, false);
            other.name = "text - or";
            RunSeconds(1f);
            Assert.NotNull(otherHint.Find("BeaconPinesZH Author Credit"));
            Assert.Equal(2, Resources.FindObjectsOfTypeAll<TMP_Text>().Count(text => text.name == "BeaconPinesZH Author Credit"));
        }

        [Fact]
        public void GlyphsAreAddedOnDemandAndMarksPlacedUnderTheirCharacters()
        {
            StartGame();
            var asset = TMP_Settings.fallbackFontAssets.Single();
            var drawnBefore = ShowLabel("Listen closely");
            var meshBefore = drawnBefore.textInfo;
            // Takes 100 code points from U+6000 upward that are not yet in the asset, and makes
            // the first 20 of them unavailable to the font engine.
            var fresh = Enumerable.Range(0x6000, 2000).Select(code => (char)code).Where(ch => !asset.HasCharacter(ch, false, false)).Take(100).ToArray();
            foreach (var ch in fresh.Take(20))
            {
                FontEngine.LackingCharacters.Add(ch);
            }
            var harmony = new Harmony("tests.batches");
            Batches.Clear();
            // The prefix records the length of each batch passed to TryAddCharacters.
            harmony.Patch(AccessTools.Method(typeof(TMP_FontAsset), "TryAddCharacters"), prefix: new HarmonyMethod(typeof(ScanTests), nameof(RecordBatch)));
            try
            {
                // The 100 characters are added in batches of 64 and 36. The 20 unavailable ones
                // are sent again when the second label shows them, in batches of 16 and 4.
                ShowLabel(new string(fresh));
                ShowLabel(new string(fresh.Take(20).ToArray()));
            }
            finally
            {
                harmony.UnpatchAll("tests.batches");
            }

            Assert.Equal(new[] { 64, 36, 16, 4 }, Batches);
            Assert.Equal(1, Count("TMP font has no confirmed glyphs for 20 Chinese characters"));
            Assert.True(asset.HasCharacter(fresh[20], false, false));
            // Adding glyphs rebuilds the mesh of the label drawn earlier.
            Assert.NotSame(meshBefore, drawnBefore.textInfo);

            var info = drawnBefore.textInfo;
            var markIndex = System.Array.FindIndex(info.characterInfo, character => character.character == '\u0323');
            var marked = info.characterInfo[markIndex - 1];
            var vertices = info.meshInfo[0].vertices;
            var mark = info.characterInfo[markIndex];
            // The dot mark is centred on the preceding character's advance and sits below that
            // character's baseline.
            Assert.Equal((marked.origin + marked.xAdvance) / 2, (vertices[mark.vertexIndex].x + vertices[mark.vertexIndex + 2].x) / 2, 3);
            Assert.True(vertices[mark.vertexIndex + 2].y < marked.baseLine);
        }
    }
}
