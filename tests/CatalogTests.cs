/*
 * Checks the plugin's translation catalogs. Starting the game must load each catalog with its
 * expected entry counts and install the Harmony hooks that use them. The line-based parser must
 * skip comments, unescape keys and values, let later duplicates win and drop malformed lines. A
 * malformed story-context catalog must be rejected without keeping any of its records. Case
 * variants or evaluated keys that collide must be refused at lookup. Private plugin members are
 * reached by reflection through the host's Call and Static helpers, so a renamed member fails
 * these tests at run time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using HarmonyLib;
using HidingSpot.Story;
using Xunit;

namespace BeaconPinesZH.Tests
{
    public class CatalogTests : PluginHost
    {
        /// <summary>
        /// Feeds inline catalog text to the loaders, which read from streams.
        /// </summary>
        private static MemoryStream Utf8(string text)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(text));
        }

        /// <summary>
        /// True when the plugin's Harmony id is among the owners of any patch on the named method.
        /// </summary>
        private static bool IsPatched(Type type, string method)
        {
            return Harmony.GetPatchInfo(AccessTools.Method(type, method)).Owners.Contains(ChineseFontPlugin.PluginGuid);
        }

        [Fact]
        public void AwakeLoadsTheFourCatalogsAndInstallsTheirHooks()
        {
            StartGame();

            // These totals mirror the embedded catalogs, so editing any catalog file means
            // updating both expected log lines.
            Assert.Contains("Loaded translations: story=37, manual=17, evaluated=2, formatted=2, runtimeDisplay=15, contextual=4, storyContexts=10", Log.ToString());
            Assert.Contains("loaded. Translations=54, BookFragments=5, DerivedBookFragments=1, BookChoiceVariants=54, FixedCharms=32, StoryContexts=10", Log.ToString());
            Assert.True(IsPatched(typeof(Card), "Initialize"));
            Assert.True(IsPatched(typeof(StatementNode), "Start"));
            Assert.True(IsPatched(typeof(DialogBox), "SetText"));
            Assert.True(IsPatched(typeof(TextAnimator), "SetText"));
            Assert.True(IsPatched(typeof(StoryTree), "Highlight"));
        }

        [Fact]
        public void TranslationLinesFollowTheCatalogRules()
        {
            var target = new Dictionary<string, string>();
            // Traced: both comment lines are skipped, even the indented one. In the third line the
            // escaped equals sign stays in the key, so the key is "a=b". The value unescapes a
            // doubled backslash, a slash and \n, but keeps \t as written. The empty value, the
            // empty key and the line with no separator are all dropped.
            var count = (int)Call(typeof(ChineseFontPlugin), "LoadTranslationStream", Utf8(
                "# note=skipped\n  # indented=skipped\na\\=b=x\\\\y\\/z\\nw\\t\nkey=first\nkey=second\nempty=\n=no source\nno separator\n"), target);

            // The count is 3 because it includes both "key" lines, while the dictionary holds 2
            // because the second "key" line overwrites the first.
            Assert.Equal(3, count);
            Assert.Equal(2, target.Count);
            Assert.Equal("x\\y/z\nw\\t", target["a=b"]);
            Assert.Equal("second", target["key"]);
        }

        [Fact]
        public void ABrokenContextCatalogIsRejectedWhole()
        {
            StartGame();
            string shipped;
            // The shipped gzipped JSON-lines catalog is the valid baseline that each broken
            // variant is built from.
            using (var resource = typeof(ChineseFontPlugin).Assembly.GetManifestResourceStream("BeaconPinesZH.ContextTranslations.jsonl.gz"))
            using (var reader = new StreamReader(new GZipStream(resource, CompressionMode.Decompress)))
            {
                shipped = reader.ReadToEnd();
            }
            var lines = shipped.Trim().Split('\n');
            // Each variant breaks one record: truncated JSON, a duplicated first record, a renamed
            // speaker field, an unknown kind, or a deleted record.
            var broken = new[]
            {
                shipped.Replace(lines[0], "{\"story\": "),
                shipped.Replace(lines[1], lines[0]),
                shipped.Replace(lines[2], lines[2].Replace("\"speaker\"", "\"actor\"")),
                shipped.Replace(lines[3], lines[3].Replace("\"statement\"", "\"shout\"")),
                shipped.Replace(lines[4] + "\n", string.Empty)
            };
            var contexts = Static<Dictionary<string, string>>("StoryContextTranslations");
            Static<Dictionary<string, string>>("StoryContextKinds").Clear();
            foreach (var catalog in broken)
            {
                contexts.Clear();
                // Reflection wraps the loader's exception. The inner FormatException together with
                // the empty dictionary shows that no record read before the bad one was kept.
                var error = Assert.Throws<TargetInvocationException>(() => Call(Plugin, "LoadStoryContextTranslationStream", Utf8(catalog)));
                Assert.IsType<FormatException>(error.InnerException);
                Assert.Empty(contexts);
            }
            // After every failed load, the untouched text still loads all 10 records.
            Assert.Equal(10, (int)Call(Plugin, "LoadStoryContextTranslationStream", Utf8(shipped)));
            Assert.Equal(10, contexts.Count);
        }

        [Fact]
        public void ConflictingCaseAndEvaluatedKeysStayBlocked()
        {
            StartGame();
            var manual = Static<Dictionary<string, string>>("ManualTranslations");
            manual.Clear();
            // "Ok" and "ok" share one value while "OK" has another. Both "x<comma> y" and
            // "x,<space>y" evaluate to "x, y" but carry different values.
            Call(typeof(ChineseFontPlugin), "LoadTranslationStream", Utf8("Ok=好\nOK=行\nok=好\nx<comma> y=甲\nx,<space>y=乙\n"), manual);
            Call(Plugin, "BuildVisibleTextTranslationVariants");

            // The second slot receives the out-parameter translation.
            var arguments = new object[] { "oK", null };
            // "oK" has no exact key, and its case-insensitive candidates disagree, so the lookup
            // fails instead of picking one.
            Assert.False((bool)Call(typeof(ChineseFontPlugin), "TryTranslateVisibleText", arguments));
            arguments[0] = "x, y";
            Assert.False((bool)Call(typeof(ChineseFontPlugin), "TryTranslateVisibleText", arguments));
            Assert.Contains("Ambiguous evaluated translation key; leaving runtime text unchanged: x, y", Log.ToString());
            // An exact key still translates even though its case variants conflict.
            arguments[0] = "Ok";
            Assert.True((bool)Call(typeof(ChineseFontPlugin), "TryTranslateVisibleText", arguments));
            Assert.Equal("好", arguments[1]);
        }
    }
}
