/*
 * Checks font selection and settings. The plugin tries the configured families and then its
 * defaults, in order, and builds a TMP fallback asset from the first family the font engine
 * accepts. When no family loads, it retries on a lengthening delay. On first start it writes its
 * settings file, and edits to that file take effect on the next start. An invalid book colour is
 * reported once and replaced by black. Destroying the plugin removes the fallback asset, stops the
 * scan and removes its patches.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using Xunit;

namespace BeaconPinesZH.Tests
{
    public class FontAndSettingsTests : PluginHost
    {
        /// <summary>
        /// Settings are read when the plugin starts, so this has to run before StartPlugin.
        /// </summary>
        private void WriteConfig(string font, string scan, string color)
        {
            WriteConfigFile("[Font]\nPreferredFamilies = " + font + "\nScanIntervalSeconds = " + scan + "\n\n[Book]\nTextColor = " + color + "\n");
        }

        private TextMeshProUGUI AddLabel(string text)
        {
            var label = new GameObject("label").AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        [Fact]
        public void BuildsTheChineseAssetFromTheFirstFamilyThatLoads()
        {
            StartPlugin();

            // The first two default families fail, so the third default family becomes the asset.
            // The log order shows the order in which families are tried.
            Assert.Contains("Font 'Microsoft YaHei UI' rejected by FontEngine: Invalid_Face", Log.ToString());
            Assert.Contains("Font 'SimSun' rejected by FontEngine", Log.ToString());
            Assert.Contains("Using font family: Noto Sans SC", Log.ToString());
            var asset = Assert.Single(TMP_Settings.fallbackFontAssets);
            Assert.Equal("BeaconPinesZH TMP Noto Sans SC", asset.name);
            // Besides the Chinese glyphs, the asset must carry the underscore and the middle dot.
            Assert.True(asset.HasCharacter('_', false, false));
            Assert.True(asset.HasCharacter('\u00B7', false, false));
            // U+0323 (combining dot below) has zero advance, so it sits over the preceding
            // character instead of taking up space.
            Assert.Equal(0f, asset.characterLookupTable[0x0323].glyph.metrics.horizontalAdvance);
            Assert.Equal(5f, asset.faceInfo.strikethroughThickness);
        }

        [Fact]
        public void AConfiguredInstalledFamilyWinsOverTheDefaults()
        {
            // The family list is split on semicolons with the spaces trimmed. The uninstalled
            // family is rejected and the installed one after it is used.
            WriteConfig("Missing Sans; My Hei", "0.25", "#000000");
            FontEngine.InstalledFamilies.Add("My Hei");
            StartPlugin();

            Assert.Contains("Font 'Missing Sans' rejected by FontEngine", Log.ToString());
            Assert.Equal("BeaconPinesZH TMP My Hei", TMP_Settings.fallbackFontAssets.Single().name);
        }

        [Fact]
        public void WithNoFamilyInstalledItRetriesAfterOneSecondThenTwo()
        {
            // Timeline: the first attempt runs at start. The second runs at 1.0s, so it has not
            // happened at 0.9s and has by 1.1s. The next is due 2s later, at 3.0s, so the count is
            // still 2 at 2.9s and reaches 3 by 3.2s.
            FontEngine.InstalledFamilies.Clear();
            StartPlugin();
            Assert.Equal(1, Count("No compatible Windows Chinese font was found."));

            RunSeconds(0.9f);
            Assert.Equal(1, Count("Initializing Chinese fonts"));
            RunSeconds(0.2f);
            Assert.Equal(2, Count("Initializing Chinese fonts"));
            RunSeconds(1.8f);
            Assert.Equal(2, Count("Initializing Chinese fonts"));
            FontEngine.InstalledFamilies.Add("Noto Sans SC");
            RunSeconds(0.3f);
            Assert.Equal(3, Count("Initializing Chinese fonts"));
            // A successful retry adds exactly one fallback asset.
            Assert.Single(TMP_Settings.fallbackFontAssets);
        }

        [Fact]
        public void SettingsAreWrittenAndAnEditedFileIsReadOnTheNextStart()
        {
            StartPlugin();
            // The first start writes the defaults, including the comment line under the Book
            // section.
            var written = File.ReadAllText(ConfigPath);
            Assert.Contains("[Font]", written);
            Assert.Contains("PreferredFamilies = Microsoft YaHei UI;Microsoft YaHei;", written);
            Assert.Contains("ScanIntervalSeconds = 0.25", written);
            Assert.Contains("[Book]\n\n## HTML color", written);
            Assert.Contains("TextColor = #000000", written);
            Object.Destroy(Plugin.gameObject);

            FontEngine.InstalledFamilies.Add("My Hei");
            // The edited family is prepended to the list, and the interval is raised to 2 seconds.
            File.WriteAllText(ConfigPath, written.Replace("ScanIntervalSeconds = 0.25", "ScanIntervalSeconds = 2").Replace("PreferredFamilies = ", "PreferredFamilies = My Hei;"));
            StartPlugin();
            var asset = TMP_Settings.fallbackFontAssets.Single();
            Assert.Equal("BeaconPinesZH TMP My Hei", asset.name);
            var label = AddLabel("中文");
            RunSeconds(1.5f);
            // The first scan after the restart has not run at 1.5s. By 2.1s it has, which shows
            // the 2-second interval was read from the edited file.
            Assert.Null(label.font);
            RunSeconds(0.6f);
            Assert.Same(asset, label.font);
        }

        [Fact]
        public void AnInvalidBookColourWarnsOnceAndFallsBackToBlack()
        {
            // A named colour is rejected. Ten scans at the 0.1s interval still produce only one
            // warning.
            WriteConfig("Noto Sans SC", "0.1", "purple");
            StartGame();
            var page = Screens.Book.GetComponent<TextAnimator>().textMesh;
            page.text = "Chapter One";
            RunSeconds(1f);

            Assert.Equal(1, Count("Invalid [Book] TextColor 'purple'; using #000000."));
            Assert.Equal(Color.black, page.color);
        }

        [Fact]
        public void DestroyingThePluginStopsTheScanAndRemovesTheFallbackAndEveryHook()
        {
            StartPlugin();
            // Patches must exist first, or the later ownership check would pass without testing
            // anything.
            Assert.NotEmpty(Harmony.GetAllPatchedMethods());

            Object.Destroy(Plugin.gameObject);
            var label = AddLabel("中文");
            // With the scan stopped, a label added after the destroy never receives the Chinese
            // font.
            RunSeconds(1f);

            Assert.Empty(TMP_Settings.fallbackFontAssets);
            // Methods may still carry patches from other owners but none from the plugin, so every
            // hook it installed was removed.
            Assert.All(Harmony.GetAllPatchedMethods(), method => Assert.Empty(Harmony.GetPatchInfo(method).Owners));
            Assert.Null(label.font);
            Assert.Contains("Plugin unloaded", Log.ToString());
        }
    }
}
