/*
 * Translates the game's English text to Simplified Chinese while it runs and makes that text
 * render with a Windows Chinese font. Awake loads gzip-compressed embedded catalogs into static
 * dictionaries, builds lookup variants from them, and installs Harmony patches. These patches
 * cover font-face loading, story nodes, the display calls those nodes make, book pages, charm
 * cards and the Canvas pre-render callback. While a story node runs, ActiveStoryDisplayContext
 * holds its story, line and speaker, so a display call can pick an exact per-line translation.
 * Separately, a periodic scan first retries font creation, then rewrites matching TMP and legacy
 * UI texts, restyles them through PrepareTranslatedDisplayText and moves them onto the dynamic
 * Chinese font asset, loading glyphs on demand. OnDestroy unpatches and clears the shared static
 * state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.UI;
using UIText = UnityEngine.UI.Text;

namespace BeaconPinesZH
{
    /// <summary>
    /// BepInEx loads this plugin only inside the named game process; the single instance is also
    /// kept in the static _instance so Harmony callbacks, which are static, can reach its logger,
    /// font and caches.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInProcess("Beacon Pines.exe")]
    public sealed class ChineseFontPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchAll in OnDestroy removes only the patches this
        /// plugin installed.
        /// </summary>
        public const string PluginGuid = "community.beaconpines.zh";
        public const string PluginName = "Beacon Pines Simplified Chinese";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Manifest resource names of the gzip-compressed catalogs; the three .txt catalogs hold
        /// one "source=translation" pair per line, parsed by FindUnescapedEquals and
        /// DecodeCatalogValue.
        /// </summary>
        private const string BookFragmentResourceName = "BeaconPinesZH.BookFragmentTranslations.txt.gz";
        private const string ManualTranslationsResourceName = "BeaconPinesZH.ManualTranslations.txt.gz";
        private const string StoryTranslationsResourceName = "BeaconPinesZH.StoryTranslations.txt.gz";
        /// <summary>
        /// One JSON object per line, each a StoryContextTranslationRecord keyed by story, line
        /// number, speaker and source text.
        /// </summary>
        private const string StoryContextTranslationsResourceName = "BeaconPinesZH.ContextTranslations.jsonl.gz";
        /// <summary>
        /// The context catalog loads only if it holds exactly this many records and the per-kind
        /// counts checked in LoadStoryContextTranslationStream; otherwise none of its records are
        /// used.
        /// </summary>
        private const int ExpectedStoryContextTranslationCount = 10;
        /// <summary>
        /// Tried after the configured PreferredFamilies entries, in this order, until FontEngine
        /// and Unity both accept a family; the joined list is also the config default.
        /// </summary>
        private static readonly string[] DefaultFontFamilies = new[]
        {
            "Microsoft YaHei UI",
            "Microsoft YaHei",
            "DengXian",
            "SimHei",
            "SimSun",
            "Noto Sans SC",
            "Microsoft JhengHei UI",
            "Microsoft JhengHei"
        };
        /// <summary>
        /// Style names passed to FontEngine.LoadFontFace in order; the first one that succeeds is
        /// used.
        /// </summary>
        private static readonly string[] DefaultFontStyles = new[] { "Regular", "Normal" };
        /// <summary>
        /// Instance ids of original TMP font assets that already have _tmpFont in their fallback
        /// table, so each asset's table is edited at most once.
        /// </summary>
        private readonly HashSet<int> _patchedTmpFonts = new HashSet<int>();
        /// <summary>
        /// Ids of text components that were given a Chinese font; only the count is reported when
        /// the plugin unloads.
        /// </summary>
        private readonly HashSet<int> _patchedTextObjects = new HashSet<int>();
        /// <summary>
        /// Preferred height of each to-do LayoutElement as first seen, so later growth is measured
        /// from the original height rather than from an already enlarged one.
        /// </summary>
        private readonly Dictionary<int, float> _todoLayoutBaseHeights = new Dictionary<int, float>();
        /// <summary>
        /// Line spacing of each to-do text as first seen; the emphasis extra spacing is always
        /// added to this base, so repeated scans do not accumulate it.
        /// </summary>
        private readonly Dictionary<int, float> _todoTextBaseLineSpacings = new Dictionary<int, float>();
        /// <summary>
        /// Characters already requested from the font once; a character that could not be added is
        /// not requested again on every scan.
        /// </summary>
        private readonly HashSet<char> _attemptedTmpGlyphs = new HashSet<char>();
        private readonly HashSet<char> _loadedTmpGlyphs = new HashSet<char>();
        /// <summary>
        /// Characters already named in a missing-glyph warning, so each is reported once until it
        /// loads.
        /// </summary>
        private readonly HashSet<char> _reportedMissingTmpGlyphs = new HashSet<char>();
        /// <summary>
        /// Glyph revision each text was last rebuilt at; ApplyTmpFont forces a mesh rebuild only
        /// when glyphs were added since.
        /// </summary>
        private readonly Dictionary<int, int> _tmpTextGlyphRevisions = new Dictionary<int, int>();
        /// <summary>
        /// Also used as the point size for FontEngine face loading and as the font asset's sampling
        /// point size, not only as the glyph batch size.
        /// </summary>
        private const int TmpGlyphBatchSize = 64;
        private const float ChineseStrikethroughThickness = 5f;
        private const char TmpUnderlineGlyph = '_';
        /// <summary>
        /// Tolerance for comparing layout heights and line spacings, so values within half a unit
        /// count as unchanged and do not trigger rebuilds.
        /// </summary>
        private const float TodoLayoutHeightEpsilon = 0.5f;
        /// <summary>
        /// Extra line spacing for to-do text with emphasis dots is max(8, fontSize × 0.3): fontSize
        /// 36 gives 10.8, fontSize 20 gives 8.
        /// </summary>
        private const float TodoEmphasisLineSpacingRatio = 0.3f;
        private const float TodoEmphasisMinimumLineSpacing = 8f;
        /// <summary>
        /// A special-font span holding Chinese text is rewritten by ApplyChineseSpecialTextStyle
        /// into the purple bold tags below.
        /// </summary>
        private const string SpecialFontOpenTag = "<font=\"special\">";
        private const string SpecialFontCloseTag = "</font>";
        private const string ChineseSpecialColorOpenTag = "<color=#68489F><b>";
        private const string ChineseSpecialColorCloseTag = "</b></color>";
        private const string ChineseEmphasisOpenTag = "<b>";
        private const string ChineseEmphasisCloseTag = "</b>";
        /// <summary>
        /// A combining dot below, written after each Han character of an &lt;i&gt; span;
        /// TryCreateChineseEmphasisGlyph gives it a zero-advance glyph and ApplyChineseEmphasisMesh
        /// moves its quad under the character.
        /// </summary>
        private const char ChineseEmphasisMark = '\u0323';
        /// <summary>
        /// The cloned credit object is found again by this name, which keeps EnsureHomeAuthorCredit
        /// from adding a second copy.
        /// </summary>
        private const string HomeAuthorCreditObjectName = "BeaconPinesZH Author Credit";
        private const string HomeAuthorCreditText = "汉化制作：SampleTranslator（translator.example）";
        /// <summary>
        /// Story catalog merged with the manual catalog; a manual entry replaces a story entry with
        /// the same key.
        /// </summary>
        private static readonly Dictionary<string, string> Translations = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> ManualTranslations = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Manual entries whose source is not controlled by a story-context record; these may be
        /// applied to any visible text by plain string match.
        /// </summary>
        private static readonly Dictionary<string, string> RuntimeDisplayTranslations = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Case-insensitive view of RuntimeDisplayTranslations; keys whose differently cased
        /// sources have different translations are removed and listed in
        /// AmbiguousCaseInsensitiveTranslations.
        /// </summary>
        private static readonly Dictionary<string, string> CaseInsensitiveTranslations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> AmbiguousCaseInsensitiveTranslations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are manual sources with evaluator tokens such as &lt;line&gt; already resolved,
        /// matching text as the game renders it.
        /// </summary>
        private static readonly Dictionary<string, string> EvaluatedTranslations = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// {0} templates, sorted so the one with the longest literal prefix plus suffix is tried
        /// first.
        /// </summary>
        private static readonly List<FormattedTranslation> FormattedTranslations = new List<FormattedTranslation>();
        /// <summary>
        /// Per-line translations keyed by BuildStoryContextKey; StoryContextKinds,
        /// StoryContextOverrides, StoryContextSources and StoryContextTemplates share the same keys
        /// or sources.
        /// </summary>
        private static readonly Dictionary<string, string> StoryContextTranslations = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> StoryContextKinds = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly HashSet<string> StoryContextOverrides = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> StoryContextSources = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> StoryContextTemplates = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> MissingStoryContextWarnings = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Exact to-do sources, including LF and CRLF forms, mapped to their translation for saved
        /// to-do entries found by the scan.
        /// </summary>
        private static readonly Dictionary<string, string> SavedTodoTranslations = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly HashSet<string> AmbiguousSavedTodoTranslations = new HashSet<string>(StringComparer.Ordinal);
        private static readonly HashSet<string> MissingSavedTodoWarnings = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Reflection bindings per exact story node type; CreateStoryDisplayContext returns null
        /// for any type not listed here.
        /// </summary>
        private static readonly Dictionary<Type, StoryNodeBinding> StoryNodeBindings = new Dictionary<Type, StoryNodeBinding>();
        /// <summary>
        /// Context of the innermost running story node; set by the Begin prefixes, restored by the
        /// finalizer, and read by the display-call prefixes.
        /// </summary>
        private static StoryDisplayContext ActiveStoryDisplayContext;
        private static PropertyInfo _storyNodeStoryProperty;
        private static PropertyInfo _storyNodeLineNumberProperty;
        private static PropertyInfo _storyNameProperty;
        private static MethodInfo _fillStoryVariablesMethod;
        /// <summary>
        /// Each of these flags limits a repeated warning to one log entry per session.
        /// </summary>
        private static bool _storyVariableEvaluationWarningLogged;
        /// <summary>
        /// Set while a Canvas-triggered scan runs, so a nested Canvas callback during that scan
        /// returns at once.
        /// </summary>
        private static bool _canvasRuntimeScanActive;
        private static int _canvasRuntimeCallbackCount;
        private static FieldInfo _storyTreeTurningPointTitleField;
        private static FieldInfo _textAnimatorTextMeshField;
        private static FieldInfo _charmCardTextField;
        private static bool _storyTreeTitleWarningLogged;
        private static bool _charmCardLabelWarningLogged;
        private static bool _bookRenderHookObserved;
        private static readonly Dictionary<string, string> BookFragmentTranslations = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> DerivedBookFragmentTranslations = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> BookChoiceTextTranslations = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, string> ContextualTextTranslations = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Known values of story variables; a template holding the variable is expanded with each
        /// value to find its concrete translated lines.
        /// </summary>
        private static readonly Dictionary<string, string[]> StoryVariableChoices = new Dictionary<string, string[]>(StringComparer.Ordinal)
        {
            { "{holding_book}", new[] { "The Adventures of Hank Atomic Issue #4", "The Adventures of Hank Atomic Issue #5", "The Issue With Self Help, A Helpful Guide", "The Modern Science of Atomic Radiation", "Five Hundred Meals for One Big Pot", "The 5 Pillars of Success", "Natural Photography Volume 5" } },
            { "{luka_first_day_tell_gran}", new[] { "Hey Gran", "Ok" } },
            { "{iggy_word_1}", new[] { "shit", "malice" } },
            { "{iggy_word_2}", new[] { "hard", "crooked", "strange" } },
            { "{iggy_word_3}", new[] { "break", "hide", "pull" } }
        };
        /// <summary>
        /// Book fragments indexed by first character, each list sorted longest first, for the
        /// greedy scan in TranslateBookText.
        /// </summary>
        private static readonly Dictionary<char, List<KeyValuePair<string, string>>> BookFragmentsByFirstCharacter = new Dictionary<char, List<KeyValuePair<string, string>>>();
        /// <summary>
        /// Words a book choice can put in place of ___ in a book fragment.
        /// </summary>
        private static readonly string[] BookChoiceNames =
        {
            "hum", "weep", "break", "rumble", "change", "struggle", "chill", "hard", "sly",
            "fight", "flight", "strange", "tickle", "hide", "ponder", "shame", "malice",
            "shit", "accept", "refuse", "pungent", "junk", "crooked", "smack", "pull", "cling",
        };
        /// <summary>
        /// Charm names looked up in Translations to build FixedCharmTranslations; a name with no
        /// translation only logs a warning.
        /// </summary>
        private static readonly string[] FixedCharmNames =
        {
            "accept", "adorable", "break", "change", "chill", "cling", "crooked", "fight", "flight",
            "hard", "hide", "hum", "incendiary", "indulgent", "junk", "lavish", "malice", "ponder",
            "pull", "pungent", "refuse", "rumble", "shame", "shit", "sly", "smack", "strange",
            "struggle", "succulent", "tender", "tickle", "weep"
        };
        /// <summary>
        /// Case-insensitive, so a card label differing only in case from its charm name still
        /// matches.
        /// </summary>
        private static readonly Dictionary<string, string> FixedCharmTranslations = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Alternate spellings of a book choice word mapped to the canonical word whose translation
        /// they use.
        /// </summary>
        private static readonly Dictionary<string, string> BookChoiceAliases = new Dictionary<string, string>(StringComparer.Ordinal) { { "tickles", "tickle" } };
        /// <summary>
        /// Keyed by the node's identity hash; written when a card is highlighted and consumed by
        /// the next AnimateWord on the same node.
        /// </summary>
        private static readonly Dictionary<int, BookChoiceAnimationState> PendingBookChoiceAnimations = new Dictionary<int, BookChoiceAnimationState>();
        /// <summary>
        /// AnimateWord completion callbacks skipped for Chinese words; run on the next scan tick.
        /// </summary>
        private static readonly Queue<Action> DeferredBookChoiceCallbacks = new Queue<Action>();
        /// <summary>
        /// Last raw colour string parsed, so the config value is parsed again only when it changes.
        /// </summary>
        private string _bookTextColorRaw = string.Empty;
        private Color _bookTextColorValue = Color.black;
        private static ChineseFontPlugin _instance;
        private static Font _fontEngineSource;
        /// <summary>
        /// Family name and instance id of the plugin's own Font, used by LoadFontFacePrefix to
        /// recognise face loads for that font.
        /// </summary>
        private static string _fontEngineFamily;
        private static int _fontEngineSourceId;
        /// <summary>
        /// Diagnostics from LoadFontFacePrefix, reported in missing-glyph warnings.
        /// </summary>
        private static int _fontEngineHookCalls;
        private static FontEngineError _fontEngineLastError;
        private static string _fontEngineLastSource = string.Empty;
        private ConfigEntry<string> _preferredFontFamilies;
        private ConfigEntry<float> _scanInterval;
        private ConfigEntry<string> _bookTextColor;
        /// <summary>
        /// Unity Font built from the chosen system family; the TMP asset is created from it, and
        /// legacy UI.Text components with Chinese text use it directly.
        /// </summary>
        private Font _systemFont;
        /// <summary>
        /// Dynamic TMP font asset used for every Chinese TMP text and added as a fallback to the
        /// game's own TMP fonts.
        /// </summary>
        private TMP_FontAsset _tmpFont;
        private Harmony _harmony;
        /// <summary>
        /// Non-null while the scan coroutine runs; Update scans only while this is null.
        /// </summary>
        private Coroutine _runtimeScanCoroutine;
        /// <summary>
        /// Next unscaled time a text scan may run; shared by all three tick sources.
        /// </summary>
        private float _nextScanAt;
        /// <summary>
        /// Earliest unscaled time of the next font initialization retry after a failure.
        /// </summary>
        private float _nextFontInitializationAt;
        /// <summary>
        /// No scan runs until fonts are ready, so untranslated screens are left alone until then.
        /// </summary>
        private bool _fontReady;
        private bool _runtimeScanObserved;
        private bool _lifecycleStartObserved;
        private bool _lifecycleUpdateObserved;
        private bool _runtimeTickObserved;
        private bool _canvasRuntimeScanWarningLogged;
        /// <summary>
        /// Attempt count; it also sets the retry delay, min(5, attempts) seconds.
        /// </summary>
        private int _fontInitializationAttempts;
        /// <summary>
        /// Raised whenever glyphs are added to _tmpFont, marking already-built text meshes as out
        /// of date.
        /// </summary>
        private int _tmpGlyphRevision;

        private void Awake()
        {
            // Set first: static hooks and helpers read _instance for logging and font state, some
            // during the catalog building below.
            _instance = this;
            // Config.Bind creates each entry with its default when absent and returns the stored
            // value otherwise.
            _preferredFontFamilies = Config.Bind("Font", "PreferredFamilies", string.Join(";", DefaultFontFamilies), "Semicolon-separated Windows font families used for Simplified Chinese text.");
            _scanInterval = Config.Bind("Font", "ScanIntervalSeconds", 0.25f, "How often active text components are checked for Chinese text.");
            _bookTextColor = Config.Bind("Book", "TextColor", "#000000", "HTML color used for text rendered on the opening book pages.");
            // Parse the book colour now so the first scan already has it.
            RefreshBookTextColor();

            // If Harmony cannot start, _harmony stays null and every later patch step is skipped;
            // catalogs and the scan still run.
            try { _harmony = new Harmony(PluginGuid); }
            catch (Exception error) { Logger.LogError("Could not initialize Harmony: " + error); }
            // TMP loads a face through the Font-based overload; the prefix turns that call for the
            // plugin's own font into a load of the system family by name and style.
            var targetMethod = AccessTools.Method(typeof(FontEngine), "LoadFontFace", new[] { typeof(Font), typeof(int) });
            var prefix = AccessTools.Method(typeof(ChineseFontPlugin), "LoadFontFacePrefix");
            if (targetMethod == null || prefix == null)
            {
                Logger.LogError("Could not locate the TextMesh Pro font engine hook.");
            }
            else if (_harmony != null)
            {
                try { _harmony.Patch(targetMethod, prefix: new HarmonyMethod(prefix)); }
                catch (Exception error) { Logger.LogError("Could not install font engine hook: " + error); }
            }
            // Loads all catalogs; the charm and context hooks below are installed only if their
            // dictionaries received entries.
            LoadTranslations();
            if (FixedCharmTranslations.Count > 0 && _harmony != null) InstallCharmCardLabelHook();
            if (StoryContextTranslations.Count > 0 && _harmony != null) InstallStoryContextHooks();
            // Book fragments load after the main catalogs because derived fragments and choice
            // sentences are built from Translations and FixedCharmTranslations.
            if (LoadBookFragmentTranslations() > 0 && _harmony != null)
            {
                InstallBookTextHooks();
            }
            if (_harmony != null)
            {
                // Also installed when no book fragments loaded, so screen text can be scanned from
                // the Canvas callback.
                InstallCanvasRuntimeScanHook();
            }
            // A first font attempt; if the OS or engine is not ready it fails quietly and later
            // ticks retry with a backoff.
            EnsureFontsInitialized("Awake");
            // If the coroutine cannot start, Update runs the ticks instead.
            StartRuntimeScanLoop();
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded. Translations=" + Translations.Count + ", BookFragments=" + BookFragmentTranslations.Count + ", DerivedBookFragments=" + DerivedBookFragmentTranslations.Count + ", BookChoiceVariants=" + BookChoiceTextTranslations.Count + ", FixedCharms=" + FixedCharmTranslations.Count + ", StoryContexts=" + StoryContextTranslations.Count);
        }

        private void LoadTranslations()
        {
            // Every dictionary built from the catalogs is cleared first so reloading cannot leave
            // stale or conflicting entries.
            Translations.Clear();
            ManualTranslations.Clear();
            RuntimeDisplayTranslations.Clear();
            CaseInsensitiveTranslations.Clear();
            AmbiguousCaseInsensitiveTranslations.Clear();
            EvaluatedTranslations.Clear();
            FormattedTranslations.Clear();
            ContextualTextTranslations.Clear();
            FixedCharmTranslations.Clear();
            StoryContextTranslations.Clear();
            StoryContextKinds.Clear();
            StoryContextOverrides.Clear();
            StoryContextSources.Clear();
            StoryContextTemplates.Clear();
            MissingStoryContextWarnings.Clear();
            SavedTodoTranslations.Clear();
            AmbiguousSavedTodoTranslations.Clear();
            MissingSavedTodoWarnings.Clear();

            // Story entries load first so manual entries with the same key replace them in the
            // merge below.
            var storyCount = LoadTranslationResource(StoryTranslationsResourceName, Translations);
            var manualCount = LoadTranslationResource(ManualTranslationsResourceName, ManualTranslations);
            foreach (var entry in ManualTranslations)
            {
                Translations[entry.Key] = entry.Value;
            }
            // Needs the merged Translations, so it runs after the manual entries are copied in.
            BuildFixedCharmTranslations();
            // Must run before BuildVisibleTextTranslationVariants, which reads StoryContextSources
            // and StoryContextTemplates to exclude context-controlled lines.
            var contextCount = LoadStoryContextTranslationResource(StoryContextTranslationsResourceName);
            // Also builds ContextualTextTranslations from the merged catalog.
            BuildVisibleTextTranslationVariants();
            Logger.LogInfo(
                "Loaded translations: story=" + storyCount
                + ", manual=" + manualCount
                + ", evaluated=" + EvaluatedTranslations.Count
                + ", formatted=" + FormattedTranslations.Count
                + ", runtimeDisplay=" + RuntimeDisplayTranslations.Count
                + ", contextual=" + ContextualTextTranslations.Count
                + ", storyContexts=" + contextCount
            );
        }

        /// <summary>
        /// Each fixed charm name must be a key of Translations; found values go into the
        /// case-insensitive charm table used by the card label hook and the book choice names.
        /// </summary>
        private void BuildFixedCharmTranslations()
        {
            foreach (var charmName in FixedCharmNames)
            {
                string translated;
                if (Translations.TryGetValue(charmName, out translated) && !string.IsNullOrEmpty(translated))
                {
                    FixedCharmTranslations[charmName] = translated;
                }
                else
                {
                    Logger.LogWarning("Missing fixed charm translation: " + charmName);
                }
            }
        }

        // Build lookup variants for text as it reaches the renderer: manual translations not
        // controlled by story context, their token-evaluated forms, case-insensitive keys and
        // {0} format templates.
        private void BuildVisibleTextTranslationVariants()
        {
            // Cleared again here so this method gives the same result if it is run more than once.
            EvaluatedTranslations.Clear();
            FormattedTranslations.Clear();
            CaseInsensitiveTranslations.Clear();
            AmbiguousCaseInsensitiveTranslations.Clear();
            RuntimeDisplayTranslations.Clear();

            // A line with a story-context record is translated only through its exact context key,
            // never by plain text match, so the same English in another scene cannot pick up that
            // translation.
            foreach (var entry in ManualTranslations)
            {
                if (!IsStoryContextControlledSource(entry.Key))
                {
                    RuntimeDisplayTranslations.Add(entry.Key, entry.Value);
                }
            }

            // Evaluated sources that produced conflicting translations; once listed, that source
            // is never added again.
            var ambiguousEvaluations = new HashSet<string>(StringComparer.Ordinal);
            var sortedManualTranslations = new List<KeyValuePair<string, string>>(RuntimeDisplayTranslations);
            // Ordinal sort makes first-wins and conflict handling independent of dictionary order.
            sortedManualTranslations.Sort((left, right) => StringComparer.Ordinal.Compare(left.Key, right.Key));
            foreach (var entry in sortedManualTranslations)
            {
                AddCaseInsensitiveTranslationVariant(entry.Key, entry.Value);
                var source = NormalizeBookEvaluatorTokens(entry.Key);
                var translated = NormalizeTranslatedBookEvaluatorTokens(entry.Value);
                // Only sources changed by token resolution are added; an entry without tokens is
                // already covered by RuntimeDisplayTranslations.
                if (!string.Equals(source, entry.Key, StringComparison.Ordinal) && !ambiguousEvaluations.Contains(source))
                {
                    string existing;
                    // Two manual sources such as "A<line>B" and one typed with a real line break
                    // can resolve to the same evaluated text; if their translations differ,
                    // neither is used.
                    if (EvaluatedTranslations.TryGetValue(source, out existing) && !string.Equals(existing, translated, StringComparison.Ordinal))
                    {
                        EvaluatedTranslations.Remove(source);
                        ambiguousEvaluations.Add(source);
                        Logger.LogWarning("Ambiguous evaluated translation key; leaving runtime text unchanged: " + source);
                    }
                    else
                    {
                        EvaluatedTranslations[source] = translated;
                    }
                }

                FormattedTranslation formatted;
                // Entries whose source and translation both hold a {0} placeholder also become
                // prefix/suffix templates.
                if (TryCreateFormattedTranslation(entry.Key, entry.Value, out formatted))
                {
                    FormattedTranslations.Add(formatted);
                }
            }
            BuildDynamicStoryTextTranslations();

            // Longest literal text first: "Day {0} of 7" (9 literal characters) is tried before
            // "{0} left" (5), so a broader template cannot capture a line meant for a narrower
            // one.
            FormattedTranslations.Sort((left, right) =>
            {
                var leftLength = left.SourcePrefix.Length + left.SourceSuffix.Length;
                return (right.SourcePrefix.Length + right.SourceSuffix.Length).CompareTo(leftLength);
            });
        }

        private static void AddCaseInsensitiveTranslationVariant(string source, string translation)
        {
            // Once a key is ambiguous it stays blocked for the rest of the build.
            if (string.IsNullOrEmpty(source) || AmbiguousCaseInsensitiveTranslations.Contains(source))
            {
                return;
            }

            string existing;
            if (!CaseInsensitiveTranslations.TryGetValue(source, out existing))
            {
                CaseInsensitiveTranslations[source] = translation;
                return;
            }

            // A differently cased duplicate with the same translation is harmless and keeps the
            // entry.
            if (string.Equals(existing, translation, StringComparison.Ordinal))
            {
                return;
            }

            // "Ok"→X and "OK"→Y share one case-insensitive key; since X≠Y, the key is dropped and
            // blacklisted.
            CaseInsensitiveTranslations.Remove(source);
            AmbiguousCaseInsensitiveTranslations.Add(source);
        }

        // A story line containing a variable such as {holding_book} can be shown with any of
        // the variable's known values. Where the substituted English line has its own
        // translation, map both the substituted source and the substituted Chinese template
        // to that translation.
        private static void BuildDynamicStoryTextTranslations()
        {
            // Sorted so that, among several sources producing the same variant, the ordinally
            // first one wins in AddContextualTextTranslation.
            ContextualTextTranslations.Clear();
            var sortedTranslations = new List<KeyValuePair<string, string>>(Translations);
            sortedTranslations.Sort((left, right) => StringComparer.Ordinal.Compare(left.Key, right.Key));

            foreach (var translation in sortedTranslations)
            {
                foreach (var variableChoices in StoryVariableChoices)
                {
                    // Only templates that contain this variable's token are expanded.
                    if (translation.Key.IndexOf(variableChoices.Key, StringComparison.Ordinal) < 0)
                    {
                        continue;
                    }

                    foreach (var choice in variableChoices.Value)
                    {
                        // "Read {holding_book}" with "The 5 Pillars of Success" gives the concrete
                        // English line; nothing is added unless that concrete line has its own
                        // translation.
                        var sourceVariant = translation.Key.Replace(variableChoices.Key, choice);
                        string variantTranslation;
                        if (!Translations.TryGetValue(sourceVariant, out variantTranslation))
                        {
                            continue;
                        }
                        // The Chinese template with the English value put in, which is what
                        // variable filling produces from the translated template; it is mapped to
                        // the dedicated translation of the concrete line.
                        var translatedVariant = translation.Value.Replace(variableChoices.Key, choice);
                        AddContextualTextTranslation(sourceVariant, variantTranslation);
                        // The token-resolved forms are added as well so rendered text with real
                        // line breaks and commas matches.
                        AddContextualTextTranslation(
                            NormalizeBookEvaluatorTokens(sourceVariant),
                            NormalizeTranslatedBookEvaluatorTokens(variantTranslation));
                        AddContextualTextTranslation(translatedVariant, variantTranslation);
                        AddContextualTextTranslation(
                            NormalizeTranslatedBookEvaluatorTokens(translatedVariant),
                            NormalizeTranslatedBookEvaluatorTokens(variantTranslation));
                    }
                }
            }
        }

        private static void AddContextualTextTranslation(string source, string translated)
        {
            // Identity and empty mappings are skipped; they would add nothing.
            if (string.IsNullOrEmpty(source) ||
                string.IsNullOrEmpty(translated) ||
                string.Equals(source, translated, StringComparison.Ordinal))
            {
                return;
            }
            // First mapping wins; later sources for the same text are ignored silently.
            if (!ContextualTextTranslations.ContainsKey(source))
            {
                ContextualTextTranslations.Add(source, translated);
            }
        }

        private static bool TryCreateFormattedTranslation(string source, string translated, out FormattedTranslation formatted)
        {
            formatted = null;
            string sourcePrefix, sourceSuffix, translatedPrefix, translatedSuffix;
            // Both sides must hold a placeholder: "Day {0}" with "Day {0} (zh)" gives source
            // prefix "Day ", suffix "", translated prefix "Day ", suffix " (zh)".
            if (!TrySplitFormatPlaceholder(source, out sourcePrefix, out sourceSuffix) ||
                !TrySplitFormatPlaceholder(translated, out translatedPrefix, out translatedSuffix))
            {
                return false;
            }

            formatted = new FormattedTranslation
            {
                SourcePrefix = sourcePrefix,
                SourceSuffix = sourceSuffix,
                TranslatedPrefix = translatedPrefix,
                TranslatedSuffix = translatedSuffix
            };
            return true;
        }

        /// <summary>
        /// Finds the first "{0" followed by "}", ":" or ","; "{0}", "{0:D2}" and "{0,5}" qualify,
        /// "{01}" does not, and any later placeholder stays inside the suffix as literal text.
        /// </summary>
        private static bool TrySplitFormatPlaceholder(string value, out string prefix, out string suffix)
        {
            prefix = string.Empty;
            suffix = string.Empty;
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            var placeholderStart = value.IndexOf("{0", StringComparison.Ordinal);
            if (placeholderStart < 0)
            {
                return false;
            }
            // Searching from start+2 skips "{0" itself; "{0:D2}" gives an end four characters
            // later and a placeholder six characters long.
            var placeholderEnd = value.IndexOf('}', placeholderStart + 2);
            if (placeholderEnd < 0)
            {
                return false;
            }
            var placeholder = value.Substring(placeholderStart, placeholderEnd - placeholderStart + 1);
            if (placeholder.Length < 3 || (placeholder[2] != '}' && placeholder[2] != ':' && placeholder[2] != ','))
            {
                return false;
            }

            // Prefix is the text before the placeholder and suffix the text after its closing
            // brace.
            prefix = value.Substring(0, placeholderStart);
            suffix = value.Substring(placeholderEnd + 1);
            return true;
        }

        /// <summary>
        /// Returns the number of lines read; a missing resource or any exception gives 0, while
        /// entries already written to the target before a failure stay there.
        /// </summary>
        private int LoadTranslationResource(string resourceName, IDictionary<string, string> target)
        {
            try
            {
                // GetManifestResourceStream returns null when no resource has this name, handled
                // below.
                using (var rawStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (rawStream == null)
                    {
                        Logger.LogError("Compressed embedded resource not found: " + resourceName);
                        return 0;
                    }
                    using (var gzipStream = new GZipStream(rawStream, CompressionMode.Decompress))
                    {
                        return LoadTranslationStream(gzipStream, target);
                    }
                }
            }
            catch (Exception error)
            {
                Logger.LogError("Could not load " + resourceName + ": " + error);
                return 0;
            }
        }

        /// <summary>
        /// Reads "source=translation" lines; a later duplicate key replaces the earlier value, but
        /// every accepted line adds to the count, so the count can exceed the number of distinct
        /// keys.
        /// </summary>
        private static int LoadTranslationStream(Stream stream, IDictionary<string, string> target)
        {
            var count = 0;
            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var separator = FindUnescapedEquals(line);
                    // A separator at 0 means an empty key and -1 means no unescaped '='; both skip
                    // the line, as does a line whose first non-space character is '#'.
                    if (separator <= 0 || line.TrimStart().StartsWith("#")) continue;
                    var source = DecodeCatalogValue(line.Substring(0, separator));
                    var translated = DecodeCatalogValue(line.Substring(separator + 1));
                    // A line whose key or value decodes to empty is skipped, so an empty
                    // translation never replaces source text.
                    if (source.Length == 0 || translated.Length == 0) continue;
                    target[source] = translated;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Any format error from the stream reader surfaces as an exception here and yields 0, and
        /// in that case nothing has been added to the context dictionaries.
        /// </summary>
        private int LoadStoryContextTranslationResource(string resourceName)
        {
            try
            {
                using (var rawStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (rawStream == null)
                    {
                        Logger.LogError("Compressed embedded resource not found: " + resourceName);
                        return 0;
                    }
                    using (var gzipStream = new GZipStream(rawStream, CompressionMode.Decompress))
                    {
                        return LoadStoryContextTranslationStream(gzipStream);
                    }
                }
            }
            catch (Exception error)
            {
                Logger.LogError("Could not load " + resourceName + ": " + error);
                return 0;
            }
        }

        /// <summary>
        /// Validates the whole catalog before writing any shared dictionary: a bad, incomplete or
        /// duplicate line throws, so the catalog loads entirely or not at all.
        /// </summary>
        private int LoadStoryContextTranslationStream(Stream stream)
        {
            var records = new List<StoryContextTranslationRecord>();
            var seenKeys = new HashSet<string>(StringComparer.Ordinal);
            var statementCount = 0;
            var bubbleCount = 0;
            var todoCount = 0;
            var bookCount = 0;
            var bookChoiceCount = 0;

            using (var reader = new StreamReader(stream, Encoding.UTF8, true))
            {
                string line;
                var lineNumber = 0;
                while ((line = reader.ReadLine()) != null)
                {
                    // Counted before the blank-line check so error messages give the physical line
                    // in the file.
                    lineNumber++;
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    StoryContextTranslationRecord record;
                    try
                    {
                        // JsonUtility fills the record's public fields by name; a field absent
                        // from the line keeps its empty or zero default and fails the completeness
                        // check below.
                        record = JsonUtility.FromJson<StoryContextTranslationRecord>(line);
                    }
                    catch (Exception error)
                    {
                        throw new FormatException("Invalid context JSON at line " + lineNumber + ".", error);
                    }

                    // Every field is required, including defaultTranslation, and the line number
                    // must be positive since it becomes part of the key.
                    if (record == null ||
                        string.IsNullOrEmpty(record.story) ||
                        record.lineNumber <= 0 ||
                        string.IsNullOrEmpty(record.speaker) ||
                        string.IsNullOrEmpty(record.source) ||
                        string.IsNullOrEmpty(record.translation) ||
                        string.IsNullOrEmpty(record.defaultTranslation) ||
                        !IsSupportedStoryContextKind(record.kind))
                    {
                        throw new FormatException("Incomplete story context at line " + lineNumber + ".");
                    }

                    // Two records for the same source line differ only if story, line, speaker or
                    // text differ; a repeat of all four is rejected.
                    var key = BuildStoryContextKey(
                        record.story, record.lineNumber, record.speaker, record.source);
                    if (!seenKeys.Add(key))
                    {
                        throw new FormatException("Duplicate story context at line " + lineNumber + ".");
                    }

                    switch (record.kind)
                    {
                        case "statement": statementCount++; break;
                        case "bubble": bubbleCount++; break;
                        case "todo": todoCount++; break;
                        case "book": bookCount++; break;
                        case "book_choice": bookChoiceCount++; break;
                    }
                    records.Add(record);
                }
            }

            // The total must be 10 = 5 statements + 1 bubble + 1 to-do + 2 book texts + 1 book
            // choice. Changing the catalog means updating these numbers and
            // ExpectedStoryContextTranslationCount together, or the whole catalog is rejected.
            if (records.Count != ExpectedStoryContextTranslationCount ||
                statementCount != 5 || bubbleCount != 1 || todoCount != 1 ||
                bookCount != 2 || bookChoiceCount != 1)
            {
                // The message lists every count so a catalog edit that changed one kind can be
                // spotted.
                throw new FormatException(
                    "Incomplete story context catalog: total=" + records.Count +
                    ", statement=" + statementCount +
                    ", bubble=" + bubbleCount +
                    ", todo=" + todoCount +
                    ", book=" + bookCount +
                    ", book_choice=" + bookChoiceCount + ".");
            }

            // Second pass, reached only after validation, so the shared dictionaries never hold
            // part of a rejected catalog.
            foreach (var record in records)
            {
                var key = BuildStoryContextKey(
                    record.story, record.lineNumber, record.speaker, record.source);
                // A record whose translation differs from its default is an override; overrides
                // keep their own text even when the displayed line is a known expansion with a
                // manual translation.
                var isOverride = !string.Equals(
                    record.translation, record.defaultTranslation, StringComparison.Ordinal);
                StoryContextTranslations.Add(key, record.translation);
                StoryContextKinds.Add(key, record.kind);
                // Recorded so BuildVisibleTextTranslationVariants keeps these sources out of plain
                // text matching.
                StoryContextSources.Add(record.source);
                string placeholder;
                // Sources with ___ or a {…} token are templates; their known expansions also count
                // as context-controlled.
                if (TryGetStoryContextPlaceholder(record.source, out placeholder))
                {
                    StoryContextTemplates.Add(record.source);
                }
                if (isOverride)
                {
                    StoryContextOverrides.Add(key);
                }
                // To-do lines can reappear later from saved data without a running node, so they
                // also go into the saved to-do lookup the scan uses.
                if (string.Equals(record.kind, "todo", StringComparison.Ordinal))
                {
                    AddSavedTodoTranslationVariants(record.source, record.translation);
                }
            }
            return records.Count;
        }

        private static void AddSavedTodoTranslationVariants(string source, string translation)
        {
            // Saved to-do text can carry its evaluated line breaks as LF or CRLF.
            AddSavedTodoTranslationVariant(source, translation);
            // Resolving <line> to "\n" and to "\r\n" gives two further keys for the same
            // translation.
            AddSavedTodoTranslationVariant(
                NormalizeBookEvaluatorTokens(source, "\n"),
                NormalizeTranslatedBookEvaluatorTokens(translation, "\n"));
            AddSavedTodoTranslationVariant(
                NormalizeBookEvaluatorTokens(source, "\r\n"),
                NormalizeTranslatedBookEvaluatorTokens(translation, "\r\n"));
        }

        /// <summary>
        /// Same rule as the case-insensitive table: first value kept, identical repeats ignored, a
        /// conflicting repeat removes the key and blocks it.
        /// </summary>
        private static void AddSavedTodoTranslationVariant(string source, string translation)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(translation) ||
                AmbiguousSavedTodoTranslations.Contains(source))
            {
                return;
            }
            string existing;
            if (!SavedTodoTranslations.TryGetValue(source, out existing))
            {
                SavedTodoTranslations.Add(source, translation);
                return;
            }
            if (string.Equals(existing, translation, StringComparison.Ordinal))
            {
                return;
            }
            SavedTodoTranslations.Remove(source);
            AmbiguousSavedTodoTranslations.Add(source);
        }

        /// <summary>
        /// The five kinds the catalog and the node bindings use; the catalog count check expects
        /// each of them.
        /// </summary>
        private static bool IsSupportedStoryContextKind(string kind)
        {
            return string.Equals(kind, "statement", StringComparison.Ordinal) ||
                   string.Equals(kind, "bubble", StringComparison.Ordinal) ||
                   string.Equals(kind, "todo", StringComparison.Ordinal) ||
                   string.Equals(kind, "book", StringComparison.Ordinal) ||
                   string.Equals(kind, "book_choice", StringComparison.Ordinal);
        }

        private static string BuildStoryContextKey(
            string story,
            int lineNumber,
            string speaker,
            string source)
        {
            return story + "\u001f" +
                   lineNumber.ToString(CultureInfo.InvariantCulture) + "\u001f" +
                   speaker + "\u001f" +
                   source;
        }

        /// <summary>
        /// True when the text is an exact context source or an expansion of a context template with
        /// one of its known values.
        /// </summary>
        private static bool IsStoryContextControlledSource(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return false;
            }
            // The exact lookup is a set check; only on a miss are the templates expanded one by
            // one.
            if (StoryContextSources.Contains(source))
            {
                return true;
            }
            foreach (var template in StoryContextTemplates)
            {
                if (IsKnownStoryContextExpansion(template, source))
                {
                    return true;
                }
            }
            return false;
        }

        // A template expands to the candidate when its placeholder, ___ for a book choice or
        // a story variable, is replaced by one of that placeholder's known values.
        private static bool IsKnownStoryContextExpansion(string template, string candidate)
        {
            // An empty candidate can never equal an expansion.
            if (string.IsNullOrEmpty(candidate))
            {
                return false;
            }
            string placeholder;
            if (!TryGetStoryContextPlaceholder(template, out placeholder))
            {
                return false;
            }
            // For ___, every book choice word and every alias spelling is tried as the
            // replacement.
            if (string.Equals(placeholder, "___", StringComparison.Ordinal))
            {
                foreach (var choice in BookChoiceNames)
                {
                    if (string.Equals(
                            template.Replace(placeholder, choice), candidate,
                            StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
                foreach (var alias in BookChoiceAliases.Keys)
                {
                    if (string.Equals(
                            template.Replace(placeholder, alias), candidate,
                            StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
                return false;
            }
            // A {…} placeholder must be a variable in StoryVariableChoices; a format slot such as
            // {0} is not listed and gives false.
            string[] choices;
            if (!StoryVariableChoices.TryGetValue(placeholder, out choices))
            {
                return false;
            }
            foreach (var choice in choices)
            {
                if (string.Equals(template.Replace(placeholder, choice), candidate, StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the earlier of the first ___ and the first {…} token; "x {iggy_word_1} ___"
        /// gives "{iggy_word_1}".
        /// </summary>
        private static bool TryGetStoryContextPlaceholder(string template, out string placeholder)
        {
            placeholder = string.Empty;
            if (string.IsNullOrEmpty(template))
            {
                return false;
            }

            var placeholderStart = template.IndexOf("___", StringComparison.Ordinal);
            var placeholderLength = 3;
            var formatStart = template.IndexOf('{');
            // A brace before any ___ wins; a '{' with no later '}' makes the template unusable
            // even if ___ follows.
            if (formatStart >= 0 && (placeholderStart < 0 || formatStart < placeholderStart))
            {
                var formatEnd = template.IndexOf('}', formatStart + 1);
                if (formatEnd < 0)
                {
                    return false;
                }
                placeholderStart = formatStart;
                placeholderLength = formatEnd - formatStart + 1;
            }

            if (placeholderStart < 0)
            {
                return false;
            }
            placeholder = template.Substring(placeholderStart, placeholderLength);
            return true;
        }

        /// <summary>
        /// Builds fragment lookups in order of precedence, direct fragments, derived fragments,
        /// then choice sentences; since the first value for a key is kept, earlier sources win.
        /// </summary>
        private int LoadBookFragmentTranslations()
        {
            BookFragmentTranslations.Clear();
            DerivedBookFragmentTranslations.Clear();
            BookChoiceTextTranslations.Clear();
            BookFragmentsByFirstCharacter.Clear();
            try
            {
                // Any failure below clears all four fragment tables so the book hooks see either a
                // complete set or nothing.
                using (var rawStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(BookFragmentResourceName))
                {
                    if (rawStream == null)
                    {
                        Logger.LogError("Embedded book fragment translations are missing: " + BookFragmentResourceName);
                        return 0;
                    }

                    using (var gzipStream = new GZipStream(rawStream, CompressionMode.Decompress))
                    using (var reader = new StreamReader(gzipStream, Encoding.UTF8, true))
                    {
                        string line;
                        while ((line = reader.ReadLine()) != null)
                        {
                            var separator = FindUnescapedEquals(line);
                            // Same line format as LoadTranslationStream; a later duplicate key
                            // replaces the earlier value.
                            if (separator <= 0 || line.TrimStart().StartsWith("#"))
                            {
                                continue;
                            }
                            var source = DecodeCatalogValue(line.Substring(0, separator));
                            var translated = DecodeCatalogValue(line.Substring(separator + 1));
                            if (source.Length == 0 || translated.Length == 0)
                            {
                                continue;
                            }
                            BookFragmentTranslations[source] = translated;
                        }
                    }
                }
                foreach (var entry in BookFragmentTranslations)
                {
                    AddBookFragmentCandidate(entry);
                }
                // Derivation reads Translations, so the main catalogs must be loaded first.
                var derivedCount = BuildDerivedBookFragmentTranslations();
                foreach (var entry in DerivedBookFragmentTranslations)
                {
                    AddBookFragmentCandidate(entry);
                }
                var choiceVariantCount = BuildBookChoiceTextTranslations();
                foreach (var entry in BookChoiceTextTranslations)
                {
                    AddBookFragmentCandidate(entry);
                }
                // Longest first within each first-character bucket, so the greedy scan prefers
                // "Hello there" over "Hello".
                foreach (var candidates in BookFragmentsByFirstCharacter.Values)
                {
                    candidates.Sort(CompareBookFragmentCandidates);
                }
                if (derivedCount > 0)
                {
                    Logger.LogInfo("Derived book fragment translations from complete story entries: " + derivedCount);
                }
                if (choiceVariantCount > 0)
                {
                    Logger.LogInfo("Built runtime book-choice translation variants: " + choiceVariantCount);
                }
                // Only direct fragments count toward installing the book hooks; derived and choice
                // entries alone do not.
                return BookFragmentTranslations.Count;
            }
            catch (Exception error)
            {
                BookFragmentTranslations.Clear();
                DerivedBookFragmentTranslations.Clear();
                BookChoiceTextTranslations.Clear();
                BookFragmentsByFirstCharacter.Clear();
                Logger.LogError("Could not load book fragment translations: " + error);
                return 0;
            }
        }

        /// <summary>
        /// Each fragment is indexed as stored and with its tokens resolved to LF and to CRLF,
        /// matching how rendered page text can break lines.
        /// </summary>
        private void AddBookFragmentCandidate(KeyValuePair<string, string> entry)
        {
            AddBookFragmentCandidateVariant(entry.Key, entry.Value);
            AddBookFragmentCandidateVariant(
                NormalizeBookEvaluatorTokens(entry.Key, "\n"),
                NormalizeTranslatedBookEvaluatorTokens(entry.Value, "\n"));
            AddBookFragmentCandidateVariant(
                NormalizeBookEvaluatorTokens(entry.Key, "\r\n"),
                NormalizeTranslatedBookEvaluatorTokens(entry.Value, "\r\n"));
        }

        private void AddBookFragmentCandidateVariant(string source, string translated)
        {
            // The first character picks the bucket, so empty keys cannot be indexed.
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(translated))
            {
                return;
            }
            List<KeyValuePair<string, string>> candidates;
            if (!BookFragmentsByFirstCharacter.TryGetValue(source[0], out candidates))
            {
                candidates = new List<KeyValuePair<string, string>>();
                BookFragmentsByFirstCharacter.Add(source[0], candidates);
            }
            // Linear duplicate check within one bucket; the first value for a key is kept and a
            // differing one is only logged.
            foreach (var existing in candidates)
            {
                if (string.Equals(existing.Key, source, StringComparison.Ordinal))
                {
                    if (!string.Equals(existing.Value, translated, StringComparison.Ordinal))
                    {
                        Logger.LogWarning("Conflicting evaluated book fragment for '" + source + "'; keeping the first matching value.");
                    }
                    return;
                }
            }
            candidates.Add(new KeyValuePair<string, string>(source, translated));
        }

        /// <summary>
        /// Longer keys first; equal lengths in ordinal order so the sort result is stable.
        /// </summary>
        private static int CompareBookFragmentCandidates(KeyValuePair<string, string> left, KeyValuePair<string, string> right)
        {
            var lengthOrder = right.Key.Length.CompareTo(left.Key.Length);
            if (lengthOrder != 0)
            {
                return lengthOrder;
            }
            return StringComparer.Ordinal.Compare(left.Key, right.Key);
        }

        // Where a story entry starts with a book fragment in both languages, treat the
        // remaining English and Chinese text as a further book fragment translation.
        private int BuildDerivedBookFragmentTranslations()
        {
            // Cleared so a rebuild does not keep entries from an earlier catalog.
            DerivedBookFragmentTranslations.Clear();
            var fragments = new List<KeyValuePair<string, string>>(BookFragmentTranslations);
            // Longest fragments first: when two fragments both open a story line, the longer one
            // is paired first and its remainder wins.
            fragments.Sort(CompareBookFragmentCandidates);
            var stories = new List<KeyValuePair<string, string>>(Translations);
            stories.Sort((left, right) => StringComparer.Ordinal.Compare(left.Key, right.Key));

            foreach (var fragment in fragments)
            {
                foreach (var story in stories)
                {
                    // Both sides must open with the fragment and the story must be longer:
                    // fragment "Hello, "↔"P" and story "Hello, friend."↔"PQ" give the derived pair
                    // "friend."↔"Q".
                    if (story.Key.Length <= fragment.Key.Length ||
                        !story.Key.StartsWith(fragment.Key, StringComparison.Ordinal) ||
                        !story.Value.StartsWith(fragment.Value, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var source = story.Key.Substring(fragment.Key.Length);
                    var translated = story.Value.Substring(fragment.Value.Length);
                    // A remainder that is already a direct fragment keeps its direct translation.
                    if (source.Length == 0 || translated.Length == 0 || BookFragmentTranslations.ContainsKey(source))
                    {
                        continue;
                    }
                    string existing;
                    // A remainder reached from two stories with different Chinese keeps the first
                    // and logs the conflict.
                    if (DerivedBookFragmentTranslations.TryGetValue(source, out existing))
                    {
                        if (!string.Equals(existing, translated, StringComparison.Ordinal))
                        {
                            Logger.LogWarning("Conflicting derived book fragment translation for '" + source + "'; keeping the first matching value.");
                        }
                    }
                    else
                    {
                        DerivedBookFragmentTranslations.Add(source, translated);
                    }
                }
            }
            return DerivedBookFragmentTranslations.Count;
        }

        // Book links can be rendered with the abstract ___ placeholder or with a concrete
        // story word. Derive concrete source sentences from the abstract control fragments so
        // both runtime forms share the exact translated sentence.
        private int BuildBookChoiceTextTranslations()
        {
            // Cleared before rebuilding from the current fragment table.
            BookChoiceTextTranslations.Clear();
            foreach (var entry in BookFragmentTranslations)
            {
                // Only fragments with ___ on both sides can take a choice word.
                if (entry.Key.IndexOf("___", StringComparison.Ordinal) < 0 ||
                    entry.Value.IndexOf("___", StringComparison.Ordinal) < 0)
                {
                    continue;
                }
                // The abstract sentence is added with tokens resolved, for text still showing ___.
                AddBookChoiceTextTranslation(
                    NormalizeBookEvaluatorTokens(entry.Key),
                    NormalizeTranslatedBookEvaluatorTokens(entry.Value));

                // One concrete sentence per possible choice word, in plain and ink-font form.
                foreach (var choiceName in BookChoiceNames)
                {
                    AddBookChoiceVariants(
                        entry.Key,
                        entry.Value,
                        choiceName,
                        GetTranslatedBookChoiceName(choiceName),
                        GetContextualBookChoiceTranslation(entry.Key, choiceName));
                }

                // Alias spellings produce sentences with their own English word but the canonical
                // word's translation.
                foreach (var alias in BookChoiceAliases)
                {
                    AddBookChoiceVariants(
                        entry.Key,
                        entry.Value,
                        alias.Key,
                        GetTranslatedBookChoiceName(alias.Value),
                        GetContextualBookChoiceTranslation(entry.Key, alias.Key, alias.Value));
                }
            }
            return BookChoiceTextTranslations.Count;
        }

        private static void AddBookChoiceVariants(
            string sourceTemplate,
            string translatedTemplate,
            string sourceChoiceName,
            string translatedChoiceName,
            string contextualTranslation)
        {
            // The ink-font form matches book text in which the chosen word is wrapped in
            // <font=ink_font>…</font>.
            var styledSourceChoiceName = "<font=ink_font>" + sourceChoiceName + SpecialFontCloseTag;
            var styledTranslatedChoiceName = "<font=ink_font>" + translatedChoiceName + SpecialFontCloseTag;

            // Prefer a whole-sentence story translation for the chosen word where one exists;
            // otherwise insert the translated word, plain or in the ink font.
            var translatedTemplateValue = contextualTranslation ?? translatedTemplate;
            // A whole-sentence translation is used unstyled; it holds no ___, so the Replace calls
            // below leave it as it is.
            var styledTranslatedTemplate =
                contextualTranslation ??
                translatedTemplate.Replace("___", styledTranslatedChoiceName);

            // Four entries in all: plain and ink-styled, each with the raw template and with
            // tokens resolved.
            AddBookChoiceVariant(sourceTemplate, translatedTemplateValue, sourceChoiceName, translatedChoiceName);
            AddBookChoiceVariant(sourceTemplate, styledTranslatedTemplate, styledSourceChoiceName, styledTranslatedChoiceName);
            AddBookChoiceVariant(
                NormalizeBookEvaluatorTokens(sourceTemplate),
                NormalizeTranslatedBookEvaluatorTokens(translatedTemplateValue),
                sourceChoiceName,
                translatedChoiceName);
            AddBookChoiceVariant(
                NormalizeBookEvaluatorTokens(sourceTemplate),
                NormalizeTranslatedBookEvaluatorTokens(styledTranslatedTemplate),
                styledSourceChoiceName,
                styledTranslatedChoiceName);
        }

        /// <summary>
        /// Overload without a canonical spelling: only the word itself is tried.
        /// </summary>
        private static string GetContextualBookChoiceTranslation(string sourceTemplate, string sourceChoiceName)
        {
            return GetContextualBookChoiceTranslation(sourceTemplate, sourceChoiceName, null);
        }

        private static string GetContextualBookChoiceTranslation(
            string sourceTemplate,
            string sourceChoiceName,
            string canonicalChoiceName)
        {
            var sourceSentence = sourceTemplate.Replace("___", sourceChoiceName);
            string translatedSentence;
            if (Translations.TryGetValue(sourceSentence, out translatedSentence))
            {
                return translatedSentence;
            }

            // Story text can spell an established dynamic-word alias differently from the
            // story-word page it uses, for example "tickles" follows the "tickle" page.
            if (!string.IsNullOrEmpty(canonicalChoiceName) &&
                !string.Equals(sourceChoiceName, canonicalChoiceName, StringComparison.Ordinal))
            {
                sourceSentence = sourceTemplate.Replace("___", canonicalChoiceName);
                if (Translations.TryGetValue(sourceSentence, out translatedSentence))
                {
                    return translatedSentence;
                }
            }

            return null;
        }

        /// <summary>
        /// Fills ___ on both sides; a translated side with no ___ stays unchanged.
        /// </summary>
        private static void AddBookChoiceVariant(
            string sourceTemplate,
            string translatedTemplate,
            string sourceChoiceName,
            string translatedChoiceName)
        {
            AddBookChoiceTextTranslation(
                sourceTemplate.Replace("___", sourceChoiceName),
                translatedTemplate.Replace("___", translatedChoiceName));
        }

        private static void AddBookChoiceTextTranslation(string source, string translated)
        {
            // Identity pairs and empty strings add nothing and are skipped.
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(translated) || string.Equals(source, translated, StringComparison.Ordinal))
            {
                return;
            }
            // A direct or derived fragment for the same text keeps precedence over a generated
            // sentence.
            if (BookFragmentTranslations.ContainsKey(source) || DerivedBookFragmentTranslations.ContainsKey(source))
            {
                return;
            }
            string existing;
            if (BookChoiceTextTranslations.TryGetValue(source, out existing))
            {
                if (!string.Equals(existing, translated, StringComparison.Ordinal))
                {
                    // The conflict is logged only when the plugin instance is available; the first
                    // value is kept either way.
                    var plugin = _instance;
                    if (plugin == null)
                    {
                        return;
                    }
                    plugin.Logger.LogWarning("Conflicting book-choice translation for '" + source + "'; keeping the first matching value.");
                }
                return;
            }
            BookChoiceTextTranslations.Add(source, translated);
        }

        /// <summary>
        /// Uses the platform line break, which is how the token-resolved rendered text is compared
        /// in the general tables.
        /// </summary>
        private static string NormalizeBookEvaluatorTokens(string value)
        {
            return NormalizeBookEvaluatorTokens(value, Environment.NewLine);
        }

        /// <summary>
        /// Resolves tokens for an English source, with the caller choosing the line break so LF and
        /// CRLF variants can both be built.
        /// </summary>
        private static string NormalizeBookEvaluatorTokens(string value, string lineBreak)
        {
            // The story evaluator uses tokens for characters that cannot be typed directly in
            // some fields. The rendered Unity text contains their resolved values.
            return value
                .Replace("<line>", lineBreak)
                .Replace("<space>", " ")
                .Replace("<comma>", ",")
                .Replace("<close-paren>", ")");
        }

        private static string NormalizeTranslatedBookEvaluatorTokens(string value)
        {
            return NormalizeTranslatedBookEvaluatorTokens(value, Environment.NewLine);
        }

        /// <summary>
        /// Same as the source form except &lt;comma&gt; becomes the full-width Chinese comma, so a
        /// translation never shows an ASCII comma where the token stood.
        /// </summary>
        private static string NormalizeTranslatedBookEvaluatorTokens(string value, string lineBreak)
        {
            return value
                .Replace("<line>", lineBreak)
                .Replace("<space>", " ")
                .Replace("<comma>", "，")
                .Replace("<close-paren>", ")");
        }

        private static string PrepareTranslatedDisplayText(string value)
        {
            // Applied only to text about to be shown, so the source catalogs stay exact.
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // Order matters: tokens are resolved first so the reflow checks see real line breaks;
            // each later step removes the markup it converts, so running this again on its own
            // output gives the same text, which the scan depends on since it reruns it on every
            // text each pass.
            return ApplyChineseSpecialTextStyle(ConvertChineseItalicToEmphasisMarks(
                ConvertAsteriskEmphasisToBold(
                    ReflowKnownNarrowDialogue(ReflowChineseBookIntro(NormalizeTranslatedBookEvaluatorTokens(value))))));
        }

        /// <summary>
        /// Runs of '*' outside rich-text tags and not escaped become markers, paired first with
        /// second, third with fourth; "*甲*" becomes "&lt;b&gt;甲&lt;/b&gt;", while a pair with only
        /// non-Chinese content, or with runs of different length, stays as written.
        /// </summary>
        private static string ConvertAsteriskEmphasisToBold(string value)
        {
            // Simplified Chinese has no italic styling. Render the source markdown's
            // paired asterisk emphasis as strong text while preserving markup tags and
            // ordinary asterisks that are not used as emphasis markers.
            if (string.IsNullOrEmpty(value) || value.IndexOf('*') < 0)
            {
                return value;
            }

            List<AsteriskMarker> markers = null;
            var inRichTextTag = false;
            // Tag content is skipped whole, so an asterisk inside a tag attribute never becomes a
            // marker.
            for (var index = 0; index < value.Length;)
            {
                var ch = value[index];
                if (inRichTextTag)
                {
                    if (ch == '>')
                    {
                        inRichTextTag = false;
                    }
                    index++;
                    continue;
                }
                if (ch == '<')
                {
                    inRichTextTag = true;
                    index++;
                    continue;
                }
                if (ch != '*' || IsEscapedAsterisk(value, index))
                {
                    index++;
                    continue;
                }

                // A run of asterisks forms one marker, so "**" is a single marker of length 2, not
                // two markers.
                var start = index;
                while (index < value.Length && value[index] == '*')
                {
                    index++;
                }
                if (markers == null)
                {
                    markers = new List<AsteriskMarker>();
                }
                markers.Add(new AsteriskMarker(start, index - start));
            }
            // With fewer than two markers nothing can pair.
            if (markers == null || markers.Count < 2)
            {
                return value;
            }

            StringBuilder output = null;
            var copiedUntil = 0;
            // Pairing moves by two even past a skipped pair, so one unmatched marker shifts no
            // later pairs; an odd final marker stays untouched.
            for (var markerIndex = 0; markerIndex + 1 < markers.Count; markerIndex += 2)
            {
                var opening = markers[markerIndex];
                var closing = markers[markerIndex + 1];
                var contentStart = opening.Start + opening.Length;
                var contentLength = closing.Start - contentStart;
                // Unequal marker lengths are ambiguous; leave that markup untouched.
                if (opening.Length != closing.Length || contentLength <= 0)
                {
                    continue;
                }

                var content = value.Substring(contentStart, contentLength);
                // English emphasis keeps its asterisks; only spans containing Han characters are
                // converted.
                if (!ContainsChineseText(content))
                {
                    continue;
                }

                if (output == null)
                {
                    output = new StringBuilder(value.Length + 32);
                }
                // Text between the previous converted pair and this opening marker is copied as it
                // is, then the bold content replaces both markers.
                output.Append(value, copiedUntil, opening.Start - copiedUntil);
                output.Append(ChineseEmphasisOpenTag);
                output.Append(content);
                output.Append(ChineseEmphasisCloseTag);
                copiedUntil = closing.Start + closing.Length;
            }
            if (output == null)
            {
                return value;
            }

            output.Append(value, copiedUntil, value.Length - copiedUntil);
            return output.ToString();
        }

        /// <summary>
        /// An odd number of backslashes right before the asterisk escapes it: "\*" is escaped,
        /// "\\*" is not.
        /// </summary>
        private static bool IsEscapedAsterisk(string value, int offset)
        {
            var backslashes = 0;
            for (var index = offset - 1; index >= 0 && value[index] == '\\'; index--)
            {
                backslashes++;
            }
            return (backslashes & 1) != 0;
        }

        private static string ConvertChineseItalicToEmphasisMarks(string value)
        {
            // Chinese text marked with <i> is shown with an emphasis dot under each
            // Chinese character instead of italics.
            if (string.IsNullOrEmpty(value) ||
                value.IndexOf("<i>", StringComparison.Ordinal) < 0)
            {
                return value;
            }
            // Nested or unbalanced <i> tags are left untouched rather than guessed at.
            if (!HasValidItalicTagStructure(value, "<i>", "</i>"))
            {
                return value;
            }

            var search = 0;
            var copied = 0;
            StringBuilder output = null;
            while (search < value.Length)
            {
                // Each balanced span is handled in turn; the search resumes after its closing tag.
                var openStart = value.IndexOf("<i>", search, StringComparison.Ordinal);
                if (openStart < 0)
                {
                    break;
                }
                var contentStart = openStart + "<i>".Length;
                var closeStart = value.IndexOf("</i>", contentStart, StringComparison.Ordinal);
                if (closeStart < 0)
                {
                    break;
                }

                var content = value.Substring(contentStart, closeStart - contentStart);
                var mark = new StringBuilder(content.Length + 16);
                // A span with no Han character keeps its <i> tags and text; a converted span loses
                // both tags.
                if (!AppendChineseEmphasisMarks(content, mark))
                {
                    search = closeStart + "</i>".Length;
                    continue;
                }
                if (output == null)
                {
                    output = new StringBuilder(value.Length + 32);
                }
                output.Append(value, copied, openStart - copied);
                output.Append(mark);
                copied = closeStart + "</i>".Length;
                search = copied;
            }
            if (output == null)
            {
                return value;
            }
            output.Append(value, copied, value.Length - copied);
            return output.ToString();
        }

        /// <summary>
        /// Accepts only alternating, non-nested pairs: "&lt;i&gt;a&lt;/i&gt;&lt;i&gt;b&lt;/i&gt;"
        /// passes; "&lt;i&gt;&lt;i&gt;a&lt;/i&gt;&lt;/i&gt;", "a&lt;/i&gt;" and an unclosed
        /// "&lt;i&gt;a" fail.
        /// </summary>
        private static bool HasValidItalicTagStructure(
            string value,
            string openTag,
            string closeTag)
        {
            var depth = 0;
            var offset = 0;
            while (offset < value.Length)
            {
                var open = value.IndexOf(openTag, offset, StringComparison.Ordinal);
                var close = value.IndexOf(closeTag, offset, StringComparison.Ordinal);
                if (open < 0 && close < 0)
                {
                    break;
                }
                var closeComesFirst = close >= 0 && (open < 0 || close < open);
                if (closeComesFirst)
                {
                    if (depth != 1)
                    {
                        return false;
                    }
                    depth = 0;
                    offset = close + closeTag.Length;
                }
                else
                {
                    if (depth != 0)
                    {
                        return false;
                    }
                    depth = 1;
                    offset = open + openTag.Length;
                }
            }
            return depth == 0;
        }

        /// <summary>
        /// Copies the text, tags included, and appends the emphasis mark after each Han character
        /// outside tags; "甲乙" becomes "甲" mark "乙" mark. Returns whether any Han character was
        /// found.
        /// </summary>
        private static bool AppendChineseEmphasisMarks(string value, StringBuilder output)
        {
            var containsChinese = false;
            var inRichTextTag = false;
            for (var index = 0; index < value.Length; index++)
            {
                var ch = value[index];
                output.Append(ch);
                if (inRichTextTag)
                {
                    if (ch == '>') inRichTextTag = false;
                    continue;
                }
                if (ch == '<')
                {
                    inRichTextTag = true;
                    continue;
                }
                if (!IsHan(ch)) continue;

                containsChinese = true;
                // A character already followed by a mark gets no second one.
                if (index + 1 >= value.Length || value[index + 1] != ChineseEmphasisMark)
                {
                    // The zero-width mark follows its Chinese character; its mesh is later
                    // moved under that character.
                    output.Append(ChineseEmphasisMark);
                }
            }
            return containsChinese;
        }

        /// <summary>
        /// Compares a single hard-coded Chinese line; any other text passes through unchanged.
        /// </summary>
        private static string ReflowKnownNarrowDialogue(string value)
        {
            // This story line has no wrappable continuation point in the fallback UI font.
            // Produce one visible sentence while keeping the original evaluator data intact. The
            // tokens are already resolved here, so its breaks are compared in their <line> form.
            if (string.Equals(value.Replace("\r\n", "<line>").Replace("\n", "<line>"), "这就是<line>火烧鸡舍<line>那种事。", StringComparison.Ordinal))
            {
                return "这就是火烧鸡舍那种事。";
            }
            return value;
        }

        private static string ReflowChineseBookIntro(string value)
        {
            // Two English story fragments combine to form a continuous sentence. The
            // fallback font and the book's narrow text view make the converter's line break
            // awkward, so display the translated sentence as one soft-wrapped line.
            if (value.IndexOf("厉害。你成功", StringComparison.Ordinal) < 0 &&
                value.IndexOf("我想，是时候", StringComparison.Ordinal) < 0)
            {
                return value;
            }
            var withoutBreaks = value
                .Replace("<line>", string.Empty)
                .Replace("\r", string.Empty)
                .Replace("\n", string.Empty);
            if (string.Equals(withoutBreaks, "厉害。你成功度过了第一个<font=\"special\">转折点</font>，没闹出太大的乱子。", StringComparison.Ordinal) ||
                string.Equals(withoutBreaks, "我想，是时候向你介绍<font=\"special\">故事线</font>了。", StringComparison.Ordinal))
            {
                // Returned without its breaks; IsChineseBookAutoFlowText and the scan then turn on
                // word wrapping for it.
                return withoutBreaks;
            }
            return value;
        }

        /// <summary>
        /// A span with non-Chinese content keeps its special font tags; the search resumes after
        /// its closing tag.
        /// </summary>
        private static string ApplyChineseSpecialTextStyle(string value)
        {
            // Replace special-font spans that hold Chinese text with a purple bold span.
            var search = 0;
            var copied = 0;
            StringBuilder output = null;
            while (search < value.Length)
            {
                var openStart = value.IndexOf(SpecialFontOpenTag, search, StringComparison.Ordinal);
                if (openStart < 0) break;
                var contentStart = openStart + SpecialFontOpenTag.Length;
                var closeStart = value.IndexOf(SpecialFontCloseTag, contentStart, StringComparison.Ordinal);
                // An opening tag with no closing tag ends the pass, keeping everything after it as
                // written.
                if (closeStart < 0) break;

                var content = value.Substring(contentStart, closeStart - contentStart);
                if (ContainsChineseText(content))
                {
                    if (output == null)
                    {
                        output = new StringBuilder(value.Length + 64);
                    }
                    output.Append(value, copied, openStart - copied);
                    output.Append(ChineseSpecialColorOpenTag);
                    output.Append(content);
                    output.Append(ChineseSpecialColorCloseTag);
                    copied = closeStart + SpecialFontCloseTag.Length;
                    search = copied;
                }
                else
                {
                    search = closeStart + SpecialFontCloseTag.Length;
                }
            }
            if (output == null) return value;
            output.Append(value, copied, value.Length - copied);
            return output.ToString();
        }

        /// <summary>
        /// Used by the scan to turn on word wrapping for book text holding either introduction
        /// sentence, even in a longer text.
        /// </summary>
        private static bool IsChineseBookAutoFlowText(string value)
        {
            return !string.IsNullOrEmpty(value) &&
                   (value.IndexOf("厉害。你成功度过了第一个", StringComparison.Ordinal) >= 0 ||
                    value.IndexOf("我想，是时候向你介绍", StringComparison.Ordinal) >= 0);
        }

        /// <summary>
        /// Resolves an alias to its canonical word, then prefers the fixed charm table, then the
        /// merged catalog; an unknown word comes back in English.
        /// </summary>
        private static string GetTranslatedBookChoiceName(string choiceName)
        {
            string canonicalName;
            if (!BookChoiceAliases.TryGetValue(choiceName, out canonicalName))
            {
                canonicalName = choiceName;
            }

            string translated;
            if (FixedCharmTranslations.TryGetValue(canonicalName, out translated))
            {
                return translated;
            }
            if (!Translations.TryGetValue(canonicalName, out translated))
            {
                return choiceName;
            }
            return translated;
        }

        /// <summary>
        /// Patches Card.Initialize(CardInfo, DisplayType) with a postfix that relabels the card;
        /// the card's "text" field must be a TMP_Text or nothing is patched.
        /// </summary>
        private void InstallCharmCardLabelHook()
        {
            try
            {
                var cardType = AccessTools.TypeByName("Card");
                var cardInfoType = AccessTools.TypeByName("CardInfo");
                var displayType = cardType == null ? null : cardType.GetNestedType("DisplayType", BindingFlags.Public | BindingFlags.NonPublic);
                _charmCardTextField = cardType == null ? null : AccessTools.Field(cardType, "text");
                var initialize = cardType == null || cardInfoType == null || displayType == null ? null
                    : AccessTools.Method(cardType, "Initialize", new[] { cardInfoType, displayType });
                var postfix = AccessTools.Method(typeof(ChineseFontPlugin), "TranslateCharmCardLabelPostfix");
                if (initialize == null || postfix == null || _charmCardTextField == null || !typeof(TMP_Text).IsAssignableFrom(_charmCardTextField.FieldType))
                {
                    Logger.LogError("Could not locate the fixed charm card label hook.");
                    return;
                }
                _harmony.Patch(initialize, postfix: new HarmonyMethod(postfix));
            }
            catch (Exception error) { Logger.LogError("Could not install the fixed charm card label hook: " + error); }
        }

        /// <summary>
        /// Runs after Initialize has set the label, so the game's English value can be replaced by
        /// an exact, case-insensitive match against the fixed charm names.
        /// </summary>
        private static void TranslateCharmCardLabelPostfix(object __instance)
        {
            try
            {
                if (__instance == null || _charmCardTextField == null)
                {
                    return;
                }
                var text = _charmCardTextField.GetValue(__instance) as TMP_Text;
                if (text == null || string.IsNullOrEmpty(text.text))
                {
                    return;
                }
                string translated;
                if (!FixedCharmTranslations.TryGetValue(text.text, out translated))
                {
                    return;
                }
                // Display preparation adds the special styling to the translation before it is
                // assigned.
                translated = PrepareTranslatedDisplayText(translated);
                if (!string.Equals(text.text, translated, StringComparison.Ordinal))
                {
                    text.text = translated;
                }
                // Without a ready font only the text changes; a later scan sees the Chinese text
                // and applies the font then.
                if (_instance != null && _instance._fontReady && _instance._tmpFont != null)
                {
                    _instance.ApplyTmpFont(text);
                    _instance._patchedTextObjects.Add(text.GetInstanceID());
                }
            }
            catch (Exception error)
            {
                // Only the first failure is logged; later cards fail quietly.
                if (!_charmCardLabelWarningLogged)
                {
                    _charmCardLabelWarningLogged = true;
                    if (_instance != null)
                    {
                        _instance.Logger.LogWarning("Could not translate a fixed charm card label: " + error.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Installs the per-line context system: node Start methods set the active context, the
        /// game's dialog, bubble, to-do and book display calls translate inside it, and a finalizer
        /// restores the outer context. Every type and method must resolve or none of it is
        /// installed.
        /// </summary>
        private void InstallStoryContextHooks()
        {
            try
            {
                var nodeType = AccessTools.TypeByName("HidingSpot.Story.Node");
                var storyType = AccessTools.TypeByName("HidingSpot.Story.Story");
                var textEvaluatorType = AccessTools.TypeByName("HidingSpot.Story.TextEvaluator");
                var statementNodeType = AccessTools.TypeByName("HidingSpot.Story.StatementNode");
                var bubbleNodeType = AccessTools.TypeByName("HidingSpot.Story.SetBubbleTextNode");
                var todoNodeType = AccessTools.TypeByName("HidingSpot.Story.AddToDoNode");
                var bookNodeType = AccessTools.TypeByName("HidingSpot.Story.BookTextNode");
                var bookChoiceNodeType = AccessTools.TypeByName("HidingSpot.Story.BookChoiceNode");
                var dialogBoxType = AccessTools.TypeByName("DialogBox");
                var textBubbleType = AccessTools.TypeByName("TextBubble");
                var todoPopupType = AccessTools.TypeByName("ToDoPopup");
                var bookType = AccessTools.TypeByName("Book");
                var worldType = AccessTools.TypeByName("World");
                var worldSetPage = worldType == null ? null : AccessTools.Method(worldType, "SetPageText", new[] { typeof(int), typeof(string) });
                var worldAddPage = worldType == null ? null : AccessTools.Method(worldType, "AddPageText", new[] { typeof(int), typeof(string) });
                var statementStart = statementNodeType == null ? null : AccessTools.Method(statementNodeType, "Start", Type.EmptyTypes);
                var bubbleStart = bubbleNodeType == null ? null : AccessTools.Method(bubbleNodeType, "OnStart", Type.EmptyTypes);
                var todoStart = todoNodeType == null ? null : AccessTools.Method(todoNodeType, "Start", Type.EmptyTypes);
                var bookStart = bookNodeType == null ? null : AccessTools.Method(bookNodeType, "Start", Type.EmptyTypes);
                var bookUpdateWorldState = bookNodeType == null ? null : AccessTools.Method(bookNodeType, "UpdateWorldState", Type.EmptyTypes);
                var bookChoiceStart = bookChoiceNodeType == null ? null : AccessTools.Method(bookChoiceNodeType, "Start", Type.EmptyTypes);
                var bookChoiceHighlight = bookChoiceNodeType == null ? null : AccessTools.Method(
                    bookChoiceNodeType, "OnCardHighlighted", new[] { typeof(string), typeof(Action) });
                var dialogSetText = dialogBoxType == null ? null : AccessTools.Method(
                    dialogBoxType, "SetText", new[] { typeof(string), typeof(string), typeof(string), typeof(bool) });
                var bubbleShowText = textBubbleType == null ? null : AccessTools.Method(
                    textBubbleType, "ShowText", new[] { typeof(string), typeof(bool) });
                var todoShowAdd = todoPopupType == null ? null : AccessTools.Method(
                    todoPopupType, "ShowAddToDo", new[] { typeof(string) });
                var bookSetText = bookType == null ? null : AccessTools.Method(bookType, "SetText", new[] { typeof(int), typeof(string) });
                var bookAddText = bookType == null ? null : AccessTools.Method(bookType, "AddText", new[] { typeof(int), typeof(string) });
                var beginPrefix = AccessTools.Method(typeof(ChineseFontPlugin), "BeginStoryNodeContextPrefix");
                var beginBookChoicePrefix = AccessTools.Method(typeof(ChineseFontPlugin), "BeginBookChoiceContextPrefix");
                var restoreFinalizer = AccessTools.Method(typeof(ChineseFontPlugin), "RestoreStoryNodeContextFinalizer");
                var dialogPrefix = AccessTools.Method(typeof(ChineseFontPlugin), "TranslateContextDialogTextPrefix");
                var singlePrefix = AccessTools.Method(typeof(ChineseFontPlugin), "TranslateContextSingleTextPrefix");
                var bookPrefix = AccessTools.Method(typeof(ChineseFontPlugin), "TranslateContextBookTextPrefix");

                // One missing member leaves the whole context system out rather than half of it.
                if (nodeType == null || storyType == null || textEvaluatorType == null ||
                    statementStart == null || bubbleStart == null || todoStart == null ||
                    bookStart == null || bookUpdateWorldState == null ||
                    bookChoiceStart == null || bookChoiceHighlight == null ||
                    dialogSetText == null || bubbleShowText == null || todoShowAdd == null ||
                    bookSetText == null || bookAddText == null ||
                    worldSetPage == null || worldAddPage == null ||
                    beginPrefix == null || beginBookChoicePrefix == null || restoreFinalizer == null ||
                    dialogPrefix == null || singlePrefix == null || bookPrefix == null)
                {
                    Logger.LogError("Could not locate Beacon Pines story context methods.");
                    return;
                }

                // Reflection handles for reading a node's story, line number and story name, and
                // for the game's variable filler.
                _storyNodeStoryProperty = AccessTools.Property(nodeType, "story");
                _storyNodeLineNumberProperty = AccessTools.Property(nodeType, "lineNumber");
                _storyNameProperty = AccessTools.Property(storyType, "name");
                _fillStoryVariablesMethod = AccessTools.Method(
                    textEvaluatorType, "FillVariables", new[] { typeof(string), typeof(bool) });
                if (_storyNodeStoryProperty == null || _storyNodeLineNumberProperty == null ||
                    _storyNameProperty == null || _fillStoryVariablesMethod == null)
                {
                    Logger.LogError("Could not locate Beacon Pines story context fields.");
                    return;
                }

                StoryNodeBindings.Clear();
                // Statements and bubbles take the speaker from the node; to-dos, book text and
                // book choices use a constant speaker, which must match the catalog's speaker
                // field.
                if (!RegisterStoryNodeBinding(statementNodeType, "text", "actorName", null, "statement") ||
                    !RegisterStoryNodeBinding(bubbleNodeType, "text", "actorName", null, "bubble") ||
                    !RegisterStoryNodeBinding(todoNodeType, "text", null, "ui", "todo") ||
                    !RegisterStoryNodeBinding(bookNodeType, "text", null, "narrator", "book") ||
                    !RegisterStoryNodeBinding(
                        bookChoiceNodeType, "text", null, "narrator", "book_choice", "startText"))
                {
                    Logger.LogError("Could not bind Beacon Pines story context node fields.");
                    // A failed binding clears the rest so no node type is partly supported.
                    StoryNodeBindings.Clear();
                    return;
                }

                var beginMethod = new HarmonyMethod(beginPrefix);
                var beginBookChoiceMethod = new HarmonyMethod(beginBookChoicePrefix);
                var restoreMethod = new HarmonyMethod(restoreFinalizer);
                foreach (var method in new[] { statementStart, bubbleStart, todoStart, bookStart, bookChoiceStart })
                {
                    // The finalizer always runs, even when the node throws, so a failure cannot
                    // leave its context active; it returns the exception unchanged.
                    _harmony.Patch(method, prefix: beginMethod, finalizer: restoreMethod);
                }
                // UpdateWorldState also writes book text, so it opens the same context as Start.
                _harmony.Patch(bookUpdateWorldState, prefix: beginMethod, finalizer: restoreMethod);
                _harmony.Patch(bookChoiceHighlight, prefix: beginBookChoiceMethod, finalizer: restoreMethod);
                // These prefixes only act while a context of the matching kind is active.
                _harmony.Patch(dialogSetText, prefix: new HarmonyMethod(dialogPrefix));
                _harmony.Patch(bubbleShowText, prefix: new HarmonyMethod(singlePrefix));
                _harmony.Patch(todoShowAdd, prefix: new HarmonyMethod(singlePrefix));
                // Priority.First puts these before the book fragment prefixes on the same methods,
                // so the exact context translation runs on the English text before generic
                // fragment matching.
                var firstPriorityMethod = new HarmonyMethod(bookPrefix) { priority = Priority.First };
                _harmony.Patch(bookSetText, prefix: firstPriorityMethod);
                _harmony.Patch(bookAddText, prefix: firstPriorityMethod);
                _harmony.Patch(worldSetPage, prefix: firstPriorityMethod);
                _harmony.Patch(worldAddPage, prefix: firstPriorityMethod);
                Logger.LogInfo("Installed story-node context translation hooks (dialogue, bubbles, to-dos, book text, book choices).");
            }
            catch (Exception error)
            {
                Logger.LogError("Could not install story context translation hooks: " + error);
            }
        }

        /// <summary>
        /// A binding needs the source field and either a speaker field or a constant speaker; when
        /// a start-text field name is given, that field must exist too.
        /// </summary>
        private static bool RegisterStoryNodeBinding(
            Type nodeType,
            string sourceFieldName,
            string speakerFieldName,
            string constantSpeaker,
            string kind,
            string bookStartTextFieldName = null)
        {
            if (nodeType == null)
            {
                return false;
            }
            var sourceField = AccessTools.Field(nodeType, sourceFieldName);
            var speakerField = string.IsNullOrEmpty(speakerFieldName) ? null : AccessTools.Field(nodeType, speakerFieldName);
            var bookStartTextField = string.IsNullOrEmpty(bookStartTextFieldName) ? null : AccessTools.Field(nodeType, bookStartTextFieldName);
            if (sourceField == null ||
                (speakerField == null && string.IsNullOrEmpty(constantSpeaker)) ||
                (!string.IsNullOrEmpty(bookStartTextFieldName) && bookStartTextField == null))
            {
                return false;
            }
            // Keyed by exact type, so it replaces any earlier binding for the same node type.
            StoryNodeBindings[nodeType] = new StoryNodeBinding
            {
                SourceField = sourceField,
                SpeakerField = speakerField,
                BookStartTextField = bookStartTextField,
                ConstantSpeaker = constantSpeaker,
                Kind = kind
            };
            return true;
        }

        private static void BeginStoryNodeContextPrefix(object __instance, out StoryDisplayContext __state)
        {
            // Story nodes can run nested. Store and restore the caller's context so a child
            // node cannot clear or replace it.
            __state = ActiveStoryDisplayContext;
            // Null when the node type has no binding; display calls inside it are then not
            // translated.
            ActiveStoryDisplayContext = CreateStoryDisplayContext(__instance);
        }

        /// <summary>
        /// __0 is the highlighted card's choice word.
        /// </summary>
        private static void BeginBookChoiceContextPrefix(
            object __instance,
            string __0,
            out StoryDisplayContext __state)
        {
            __state = ActiveStoryDisplayContext;
            ActiveStoryDisplayContext = CreateStoryDisplayContext(__instance);
            if (ActiveStoryDisplayContext == null)
            {
                return;
            }

            // When the same choice node is highlighted again, keep the prefix it already
            // rendered.
            if (__state != null &&
                string.Equals(__state.Kind, "book_choice", StringComparison.Ordinal) &&
                string.Equals(__state.Story, ActiveStoryDisplayContext.Story, StringComparison.Ordinal) &&
                __state.LineNumber == ActiveStoryDisplayContext.LineNumber &&
                string.Equals(__state.Source, ActiveStoryDisplayContext.Source, StringComparison.Ordinal))
            {
                ActiveStoryDisplayContext.BookStartText = __state.BookStartText;
                ActiveStoryDisplayContext.BookStartTextSource = __state.BookStartTextSource;
            }
            // A null word becomes empty, which the translation step treats as no choice made yet.
            ActiveStoryDisplayContext.ChoiceName = __0 ?? string.Empty;
        }

        /// <summary>
        /// Harmony passes the prefix's __state here; the outer context comes back whether or not
        /// the node threw.
        /// </summary>
        private static Exception RestoreStoryNodeContextFinalizer(
            Exception __exception,
            StoryDisplayContext __state)
        {
            ActiveStoryDisplayContext = __state;
            return __exception;
        }

        /// <summary>
        /// Reads the node's fields by reflection; any failure is logged and gives null.
        /// </summary>
        private static StoryDisplayContext CreateStoryDisplayContext(object node)
        {
            if (node == null)
            {
                return null;
            }
            try
            {
                StoryNodeBinding binding;
                if (!StoryNodeBindings.TryGetValue(node.GetType(), out binding))
                {
                    return null;
                }

                var story = _storyNodeStoryProperty.GetValue(node, null);
                // The catalog uses the story's leaf name, so the runtime path is shortened first.
                var storyName = GetStoryContextCatalogName(
                    story == null ? string.Empty : _storyNameProperty.GetValue(story, null) as string);
                var rawLineNumber = _storyNodeLineNumberProperty.GetValue(node, null);
                // A line number that is not an int becomes 0, which no context record can match.
                var lineNumber = rawLineNumber is int ? (int)rawLineNumber : 0;
                var speaker = binding.SpeakerField == null
                    ? binding.ConstantSpeaker
                    : binding.SpeakerField.GetValue(node) as string;
                // BookStartText and BookStartTextSource both start as the node's English start
                // text; only BookStartText is later replaced with rendered output.
                return new StoryDisplayContext
                {
                    Story = storyName ?? string.Empty,
                    LineNumber = lineNumber,
                    Speaker = speaker ?? string.Empty,
                    Source = binding.SourceField.GetValue(node) as string ?? string.Empty,
                    Kind = binding.Kind,
                    BookStartText = binding.BookStartTextField == null
                        ? string.Empty
                        : binding.BookStartTextField.GetValue(node) as string ?? string.Empty,
                    BookStartTextSource = binding.BookStartTextField == null
                        ? string.Empty
                        : binding.BookStartTextField.GetValue(node) as string ?? string.Empty
                };
            }
            catch (Exception error)
            {
                var plugin = _instance;
                if (plugin != null)
                {
                    plugin.Logger.LogWarning("Could not read story-node context: " + error.Message);
                }
                return null;
            }
        }

        private static bool TryGetStoryContextTranslation(StoryDisplayContext context, out string translated)
        {
            translated = null;
            // Every key part must be present, and the kind must be one of the five supported
            // kinds.
            if (context == null || context.LineNumber <= 0 ||
                string.IsNullOrEmpty(context.Speaker) ||
                string.IsNullOrEmpty(context.Source) ||
                !IsSupportedStoryContextKind(context.Kind))
            {
                return false;
            }
            if (string.IsNullOrEmpty(context.Story))
            {
                return false;
            }
            var key = BuildStoryContextKey(
                context.Story, context.LineNumber, context.Speaker, context.Source);
            string contextKind;
            // The record's kind must match too, so a to-do record cannot translate a statement
            // with the same key.
            return StoryContextKinds.TryGetValue(key, out contextKind) &&
                   string.Equals(contextKind, context.Kind, StringComparison.Ordinal) &&
                   StoryContextTranslations.TryGetValue(key, out translated);
        }

        // The game reports the selected story resource as a full path, while the extracted
        // dictionary uses the resource leaf. Normalize only the context key; the runtime
        // action and returned story text remain unchanged.
        private static string GetStoryContextCatalogName(string runtimeStoryName)
        {
            // Takes the text after the last '/' or '\': "a/b/c" gives "c"; a name ending in a
            // separator is kept whole.
            if (string.IsNullOrEmpty(runtimeStoryName))
            {
                return string.Empty;
            }
            var separator = Math.Max(
                runtimeStoryName.LastIndexOf('/'),
                runtimeStoryName.LastIndexOf('\\'));
            if (separator < 0 || separator + 1 >= runtimeStoryName.Length)
            {
                return runtimeStoryName;
            }
            return runtimeStoryName.Substring(separator + 1);
        }

        /// <summary>
        /// __0 is the dialog text and __1 the speaker; another dialog opened during the node with a
        /// different speaker is left alone.
        /// </summary>
        private static void TranslateContextDialogTextPrefix(ref string __0, string __1)
        {
            var context = ActiveStoryDisplayContext;
            if (context == null ||
                !string.Equals(context.Kind, "statement", StringComparison.Ordinal) ||
                !string.Equals(context.Speaker, __1, StringComparison.Ordinal))
            {
                return;
            }
            TranslateActiveStoryDisplayText(ref __0);
        }

        /// <summary>
        /// Bubbles and to-do popups take their text as the first argument; statement contexts are
        /// also accepted here.
        /// </summary>
        private static void TranslateContextSingleTextPrefix(ref string __0)
        {
            var context = ActiveStoryDisplayContext;
            if (context == null ||
                (!string.Equals(context.Kind, "statement", StringComparison.Ordinal) &&
                 !string.Equals(context.Kind, "bubble", StringComparison.Ordinal) &&
                 !string.Equals(context.Kind, "todo", StringComparison.Ordinal)))
            {
                return;
            }
            TranslateActiveStoryDisplayText(ref __0);
        }

        /// <summary>
        /// __1 is the page text of Book or World SetText/AddText(int, string).
        /// </summary>
        private static void TranslateContextBookTextPrefix(ref string __1)
        {
            var context = ActiveStoryDisplayContext;
            if (context == null ||
                (!string.Equals(context.Kind, "book", StringComparison.Ordinal) &&
                 !string.Equals(context.Kind, "book_choice", StringComparison.Ordinal)))
            {
                return;
            }
            TranslateActiveStoryDisplayText(ref __1);
        }

        /// <summary>
        /// Replaces displayedText with the context translation after choice, variable and
        /// contextual handling; with no record it only logs the gap and leaves the text.
        /// </summary>
        private static void TranslateActiveStoryDisplayText(ref string displayedText)
        {
            var context = ActiveStoryDisplayContext;
            if (context == null)
            {
                return;
            }

            string translated;
            if (TryGetStoryContextTranslation(context, out translated))
            {
                var expandedControlled = false;
                string expandedTranslation;
                // A non-override line already shown with a known choice filled in uses the manual
                // translation of that exact text, which is already prepared and needs no
                // evaluation.
                if (!IsStoryContextTranslationOverride(context) &&
                    TryTranslateExpandedStoryContextText(
                        context, displayedText, out expandedTranslation))
                {
                    translated = expandedTranslation;
                    expandedControlled = true;
                }

                // With a chosen word, a whole-sentence story translation wins; otherwise ___ gets
                // the translated word in the ink font.
                if (string.Equals(context.Kind, "book_choice", StringComparison.Ordinal) &&
                    !string.IsNullOrEmpty(context.ChoiceName))
                {
                    // Prefer the story's whole-sentence translation for the chosen word;
                    // otherwise insert the translated word in the ink font.
                    var sentenceTranslation = GetContextualBookChoiceTranslation(context.Source, context.ChoiceName);
                    if (!string.IsNullOrEmpty(sentenceTranslation))
                    {
                        translated = sentenceTranslation;
                    }
                    else
                    {
                        translated = translated.Replace(
                            "___",
                            "<font=ink_font>" + GetTranslatedBookChoiceName(context.ChoiceName) +
                            SpecialFontCloseTag);
                    }
                }
                // Expanded translations already hold concrete text; the others still have
                // variables for the game's filler.
                if (!expandedControlled)
                {
                    translated = EvaluateStoryContextTranslation(translated);
                }
                string contextualTranslation;
                // A template filled with an English variable value is swapped for that concrete
                // line's own translation.
                if (ContextualTextTranslations.TryGetValue(translated, out contextualTranslation))
                {
                    translated = contextualTranslation;
                }
                // When the displayed text begins with the node's English start text, the stored
                // BookStartText is put in front of the translation.
                if (string.Equals(context.Kind, "book_choice", StringComparison.Ordinal) &&
                    !string.IsNullOrEmpty(context.BookStartText) &&
                    !string.IsNullOrEmpty(displayedText) &&
                    !string.IsNullOrEmpty(context.BookStartTextSource) &&
                    displayedText.StartsWith(context.BookStartTextSource, StringComparison.Ordinal))
                {
                    translated = context.BookStartText + translated;
                }
                // Assigning the ref parameter changes the argument the patched method receives.
                displayedText = PrepareTranslatedDisplayText(translated);
                // The first render of a choice node, before any highlight, stores its output so
                // later highlights can reuse it.
                if (string.Equals(context.Kind, "book_choice", StringComparison.Ordinal) &&
                    string.IsNullOrEmpty(context.ChoiceName))
                {
                    // Before any choice is highlighted, remember the rendered prefix for the
                    // highlights that follow.
                    context.BookStartText = displayedText;
                }
                return;
            }

            LogMissingStoryContextTranslation(context);
        }

        // A template story line can reach the renderer already expanded with one of its
        // known choices. Use the manual translation of that expanded text.
        private static bool TryTranslateExpandedStoryContextText(
            StoryDisplayContext context,
            string displayedText,
            out string translated)
        {
            // Only a known expansion of this context's template qualifies, so unrelated text
            // cannot use this route.
            translated = null;
            if (context == null || string.IsNullOrEmpty(displayedText) ||
                !IsKnownStoryContextExpansion(context.Source, displayedText))
            {
                return false;
            }

            // Uses ManualTranslations, because context-controlled sources were left out of
            // RuntimeDisplayTranslations.
            if (!ManualTranslations.TryGetValue(displayedText, out translated))
            {
                return false;
            }
            translated = PrepareTranslatedDisplayText(translated);
            return true;
        }

        private static void LogMissingStoryContextTranslation(StoryDisplayContext context)
        {
            if (context == null)
            {
                return;
            }
            // Deduplicated per key and kind so each missing line is logged once per session.
            var key = BuildStoryContextKey(
                context.Story, context.LineNumber, context.Speaker, context.Source) +
                "\u001f" + context.Kind;
            if (!MissingStoryContextWarnings.Add(key))
            {
                return;
            }

            // Line breaks are escaped so the warning stays on one log line.
            var visibleSource = (context.Source ?? string.Empty)
                .Replace("\r", "\\r")
                .Replace("\n", "\\n");
            var plugin = _instance;
            if (plugin != null)
            {
                plugin.Logger.LogWarning(
                    "Missing exact story context translation; leaving source text unchanged: " +
                    "story=" + context.Story +
                    ", line=" + context.LineNumber.ToString(CultureInfo.InvariantCulture) +
                    ", speaker=" + context.Speaker +
                    ", kind=" + context.Kind +
                    ", source=" + visibleSource);
            }
        }

        /// <summary>
        /// True for records whose translation differs from their default, as marked during loading.
        /// </summary>
        private static bool IsStoryContextTranslationOverride(StoryDisplayContext context)
        {
            if (context == null || string.IsNullOrEmpty(context.Story))
            {
                return false;
            }
            var key = BuildStoryContextKey(
                context.Story, context.LineNumber, context.Speaker, context.Source);
            return StoryContextOverrides.Contains(key);
        }

        private static string EvaluateStoryContextTranslation(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            // <comma> becomes the full-width comma before evaluation, so the evaluator never sees
            // the token.
            var sentenceSeparatedValue = value.Replace("<comma>", "，");

            try
            {
                if (_fillStoryVariablesMethod != null)
                {
                    // The filler is invoked as a static method with (text, true); a null result or
                    // a failure falls back to the unevaluated text with tokens resolved.
                    var evaluated = _fillStoryVariablesMethod.Invoke(
                        null, new object[] { sentenceSeparatedValue, true }) as string;
                    if (evaluated != null)
                    {
                        return NormalizeTranslatedBookEvaluatorTokens(evaluated);
                    }
                }
            }
            catch (Exception error)
            {
                // Only the first failure is logged.
                if (!_storyVariableEvaluationWarningLogged)
                {
                    _storyVariableEvaluationWarningLogged = true;
                    var plugin = _instance;
                    if (plugin != null)
                    {
                        plugin.Logger.LogWarning(
                            "Could not evaluate variables in a context translation: " +
                            error.Message);
                    }
                }
            }
            return NormalizeTranslatedBookEvaluatorTokens(sentenceSeparatedValue);
        }

        /// <summary>
        /// Patches text-setting calls on TextAnimator, World and Book to run book text through
        /// TranslateBookText; the RenderPage fallback, turning-point titles and choice-word
        /// animation are optional extras.
        /// </summary>
        private void InstallBookTextHooks()
        {
            try
            {
                var textAnimatorType = AccessTools.TypeByName("TextAnimator");
                var bookType = AccessTools.TypeByName("Book");
                var worldType = AccessTools.TypeByName("World");
                var storyTreeType = AccessTools.TypeByName("StoryTree");
                var bookChoiceNodeType = AccessTools.TypeByName("HidingSpot.Story.BookChoiceNode");
                _textAnimatorTextMeshField = textAnimatorType == null ? null : AccessTools.Field(textAnimatorType, "textMesh");
                var animatorSetText = textAnimatorType == null ? null : AccessTools.Method(textAnimatorType, "SetText", new[] { typeof(string) });
                var animatorAddText = textAnimatorType == null ? null : AccessTools.Method(textAnimatorType, "AddText", new[] { typeof(string), typeof(bool) });
                var worldSetPage = worldType == null ? null : AccessTools.Method(worldType, "SetPageText", new[] { typeof(int), typeof(string) });
                var worldAddPage = worldType == null ? null : AccessTools.Method(worldType, "AddPageText", new[] { typeof(int), typeof(string) });
                var bookSetText = bookType == null ? null : AccessTools.Method(bookType, "SetText", new[] { typeof(int), typeof(string) });
                var bookAddText = bookType == null ? null : AccessTools.Method(bookType, "AddText", new[] { typeof(int), typeof(string) });
                var bookRenderPage = bookType == null ? null : AccessTools.Method(bookType, "RenderPage", new[] { typeof(int) });
                var prefix = AccessTools.Method(typeof(ChineseFontPlugin), "TranslateBookTextPrefix");
                var pagePrefix = AccessTools.Method(typeof(ChineseFontPlugin), "TranslateBookPageTextPrefix");
                var renderedPagePrefix = AccessTools.Method(typeof(ChineseFontPlugin), "TranslateRenderedBookPagePrefix");
                var turningPointPostfix = AccessTools.Method(typeof(ChineseFontPlugin), "TranslateTurningPointTitlePostfix");
                // The TurningPoint parameter type is matched by name, so the overload is found by
                // name and parameter shape instead of an exact type lookup.
                var turningPointHighlight = storyTreeType == null ? null : AccessTools.GetDeclaredMethods(storyTreeType)
                    .FirstOrDefault(method => string.Equals(method.Name, "Highlight", StringComparison.Ordinal) &&
                        method.GetParameters().Length == 3 &&
                        string.Equals(method.GetParameters()[0].ParameterType.Name, "TurningPoint", StringComparison.Ordinal) &&
                        method.GetParameters()[1].ParameterType == typeof(bool) &&
                        method.GetParameters()[2].ParameterType == typeof(bool));
                _storyTreeTurningPointTitleField = storyTreeType == null ? null : AccessTools.Field(storyTreeType, "turningPointTitle");
                var choiceHighlighted = bookChoiceNodeType == null ? null : AccessTools.Method(
                    bookChoiceNodeType, "OnCardHighlighted", new[] { typeof(string), typeof(Action) });
                var animateWord = bookChoiceNodeType == null ? null : AccessTools.Method(
                    bookChoiceNodeType, "AnimateWord", new[] { typeof(int), typeof(int), typeof(Action) });
                var rememberAnimationLength = AccessTools.Method(typeof(ChineseFontPlugin), "RememberBookChoiceAnimationLengthPrefix");
                var adjustAnimationLength = AccessTools.Method(typeof(ChineseFontPlugin), "AdjustBookChoiceAnimationLengthPrefix");
                // The six core text methods and both prefixes must exist; the optional hooks only
                // warn when missing.
                if (animatorSetText == null || animatorAddText == null ||
                    worldSetPage == null || worldAddPage == null || bookSetText == null ||
                    bookAddText == null || prefix == null || pagePrefix == null)
                {
                    Logger.LogError("Could not locate Beacon Pines book text methods.");
                    return;
                }

                // TextAnimator takes the text as its first argument, World and Book as their
                // second, hence two prefixes.
                _harmony.Patch(animatorSetText, prefix: new HarmonyMethod(prefix));
                _harmony.Patch(animatorAddText, prefix: new HarmonyMethod(prefix));
                _harmony.Patch(worldSetPage, prefix: new HarmonyMethod(pagePrefix));
                _harmony.Patch(worldAddPage, prefix: new HarmonyMethod(pagePrefix));
                _harmony.Patch(bookSetText, prefix: new HarmonyMethod(pagePrefix));
                _harmony.Patch(bookAddText, prefix: new HarmonyMethod(pagePrefix));
                if (bookRenderPage != null && renderedPagePrefix != null)
                {
                    _harmony.Patch(bookRenderPage, prefix: new HarmonyMethod(renderedPagePrefix));
                }
                else
                {
                    Logger.LogWarning("Could not locate Book.RenderPage fallback hook.");
                }
                if (turningPointHighlight != null && _storyTreeTurningPointTitleField != null && turningPointPostfix != null)
                {
                    _harmony.Patch(turningPointHighlight, postfix: new HarmonyMethod(turningPointPostfix));
                }
                else
                {
                    Logger.LogWarning("Could not locate StoryTree turning-point title hook.");
                }
                if (choiceHighlighted != null && animateWord != null && rememberAnimationLength != null && adjustAnimationLength != null)
                {
                    // Highlighting remembers the translated word's length; AnimateWord then uses
                    // it.
                    _harmony.Patch(choiceHighlighted, prefix: new HarmonyMethod(rememberAnimationLength));
                    _harmony.Patch(animateWord, prefix: new HarmonyMethod(adjustAnimationLength));
                }
                else
                {
                    Logger.LogWarning("Could not locate book-choice animation methods; translated word highlighting may use the English length.");
                }
                Logger.LogInfo("Installed book fragment translation hooks (World, Book, TextAnimator).");
            }
            catch (Exception error) { Logger.LogError("Could not install book fragment hooks: " + error); }
        }

        /// <summary>
        /// Runs on every TextAnimator SetText or AddText call; untranslatable text comes back after
        /// display preparation only.
        /// </summary>
        private static void TranslateBookTextPrefix(ref string __0)
        {
            __0 = TranslateBookText(__0);
        }

        private static void TranslateBookPageTextPrefix(ref string __1)
        {
            __1 = TranslateBookText(__1);
        }

        // Fallback when a page is rendered: translate every text under the book, then the
        // text mesh of the book's TextAnimator.
        private static void TranslateRenderedBookPagePrefix(object __instance)
        {
            // The patched instance must be a Component so its child texts can be found.
            var plugin = _instance;
            var component = __instance as Component;
            if (plugin == null || component == null)
            {
                return;
            }
            try
            {
                if (!_bookRenderHookObserved)
                {
                    _bookRenderHookObserved = true;
                    plugin.Logger.LogInfo("Book.RenderPage display translation fallback observed.");
                }
                // Shared across both passes so the animator's text, if also a child, is handled
                // only once per render.
                var scannedTextIds = new HashSet<int>();
                foreach (var text in component.GetComponentsInChildren<TMP_Text>(true))
                {
                    TranslateRenderedBookText(plugin, text, false, scannedTextIds);
                }
                if (_textAnimatorTextMeshField != null)
                {
                    // The TextAnimator is looked up on the same object by the type that declares
                    // the textMesh field.
                    var animator = component.GetComponent(_textAnimatorTextMeshField.DeclaringType);
                    var animatedText = animator == null ? null : _textAnimatorTextMeshField.GetValue(animator) as TMP_Text;
                    TranslateRenderedBookText(plugin, animatedText, true, scannedTextIds);
                }
            }
            catch (Exception error)
            {
                plugin.Logger.LogWarning("Book.RenderPage display translation failed: " + error.Message);
            }
        }

        /// <summary>
        /// Tries the general visible-text lookup first and otherwise book fragment translation,
        /// then prepares the result, applies the Chinese font and sets the book colour.
        /// </summary>
        private static void TranslateRenderedBookText(
            ChineseFontPlugin plugin,
            TMP_Text text,
            bool forceBookPageColor,
            HashSet<int> scannedTextIds)
        {
            // Add returns false for a text already handled in this render, which returns early.
            if (plugin == null || text == null ||
                (scannedTextIds != null && !scannedTextIds.Add(text.GetInstanceID())) ||
                string.IsNullOrEmpty(text.text))
            {
                return;
            }
            var translationSource = text.text;
            string evaluatedTranslation;
            if (TryTranslateVisibleText(translationSource, out evaluatedTranslation))
            {
                translationSource = evaluatedTranslation;
            }
            else
            {
                evaluatedTranslation = TranslateBookText(translationSource);
                if (!string.Equals(evaluatedTranslation, translationSource, StringComparison.Ordinal))
                {
                    translationSource = evaluatedTranslation;
                }
            }

            var translatedText = PrepareTranslatedDisplayText(translationSource);
            if (!string.Equals(translatedText, text.text, StringComparison.Ordinal))
            {
                text.text = translatedText;
                translationSource = translatedText;
            }
            // Before the font is ready, only the text changes; a later scan applies the font.
            if (ContainsChineseText(translationSource) && plugin._fontReady && plugin._tmpFont != null)
            {
                plugin.ApplyTmpFont(text);
                plugin._patchedTextObjects.Add(text.GetInstanceID());
            }
            // Page colour applies to text under the book's camera-text hierarchy, or to the
            // animator's text when forced.
            if (forceBookPageColor || IsBookPageText(text.transform))
            {
                plugin.ApplyBookTextColor(text);
            }
        }

        /// <summary>
        /// Runs after StoryTree.Highlight; only exact visible-text lookups apply to the title.
        /// </summary>
        private static void TranslateTurningPointTitlePostfix(object __instance)
        {
            if (__instance == null || _storyTreeTurningPointTitleField == null)
            {
                return;
            }
            try
            {
                var title = _storyTreeTurningPointTitleField.GetValue(__instance) as TMP_Text;
                if (title == null || string.IsNullOrEmpty(title.text))
                {
                    return;
                }
                string translated;
                if (!TryTranslateVisibleText(title.text, out translated))
                {
                    return;
                }
                title.text = translated;
                if (ContainsChineseText(translated) && _instance != null && _instance._fontReady && _instance._tmpFont != null)
                {
                    _instance.ApplyTmpFont(title);
                    _instance._patchedTextObjects.Add(title.GetInstanceID());
                }
            }
            catch (Exception error)
            {
                // Only the first failure is logged.
                if (!_storyTreeTitleWarningLogged)
                {
                    _storyTreeTitleWarningLogged = true;
                    if (_instance != null)
                    {
                        _instance.Logger.LogWarning("Could not translate turning-point title: " + error.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Stores the translated word's visible length and whether it holds Chinese, for the
        /// AnimateWord call on the same node.
        /// </summary>
        private static void RememberBookChoiceAnimationLengthPrefix(object __instance, string __0)
        {
            if (__instance == null || string.IsNullOrEmpty(__0))
            {
                return;
            }
            var translated = GetTranslatedBookChoiceName(__0);
            // RuntimeHelpers.GetHashCode gives the identity hash, unaffected by any override of
            // GetHashCode on the node type.
            PendingBookChoiceAnimations[RuntimeHelpers.GetHashCode(__instance)] = new BookChoiceAnimationState
            {
                Length = CountVisibleCharacters(translated),
                SkipMeshAnimation = ContainsChineseText(translated)
            };
        }

        /// <summary>
        /// Each stored state is used once: the length argument becomes the translated length, and
        /// for a Chinese word the original animation is skipped by returning false, with its
        /// callback queued for the next scan tick.
        /// </summary>
        private static bool AdjustBookChoiceAnimationLengthPrefix(object __instance, ref int __1, Action __2)
        {
            if (__instance == null)
            {
                return true;
            }
            var key = RuntimeHelpers.GetHashCode(__instance);
            BookChoiceAnimationState state;
            if (!PendingBookChoiceAnimations.TryGetValue(key, out state))
            {
                return true;
            }
            PendingBookChoiceAnimations.Remove(key);
            // A length of 0 leaves the game's own length in place.
            if (state.Length > 0)
            {
                __1 = state.Length;
            }
            if (!state.SkipMeshAnimation)
            {
                return true;
            }

            // Queued rather than called here, so the completion runs outside the patched method; a
            // null callback is dropped.
            if (__2 != null)
            {
                DeferredBookChoiceCallbacks.Enqueue(__2);
            }
            return false;
        }

        /// <summary>
        /// Counts characters outside &lt;...&gt; tags: "&lt;font=ink_font&gt;ab&lt;/font&gt;" gives
        /// 2.
        /// </summary>
        private static int CountVisibleCharacters(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return 0;
            }
            var count = 0;
            var inTag = false;
            foreach (var ch in value)
            {
                if (!inTag && ch == '<')
                {
                    inTag = true;
                }
                else if (inTag)
                {
                    if (ch == '>')
                    {
                        inTag = false;
                    }
                }
                else
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Whole-text lookups first, in precedence order direct, derived, choice sentence, runtime
        /// display, then general visible text; otherwise a greedy left-to-right fragment scan.
        /// </summary>
        private static string TranslateBookText(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }
            string translated;
            if (BookFragmentTranslations.TryGetValue(value, out translated))
            {
                return PrepareTranslatedDisplayText(translated);
            }
            if (DerivedBookFragmentTranslations.TryGetValue(value, out translated))
            {
                return PrepareTranslatedDisplayText(translated);
            }
            if (BookChoiceTextTranslations.TryGetValue(value, out translated))
            {
                return PrepareTranslatedDisplayText(translated);
            }
            if (RuntimeDisplayTranslations.TryGetValue(value, out translated))
            {
                return PrepareTranslatedDisplayText(translated);
            }
            if (TryTranslateVisibleText(value, out translated))
            {
                return translated;
            }
            // With no fragments indexed the text is returned unchanged, without display
            // preparation.
            if (BookFragmentsByFirstCharacter.Count == 0)
            {
                return value;
            }

            var translatedBuilder = new StringBuilder(value.Length);
            var sourceIndex = 0;
            // At each position the bucket for that character is tried longest first; the first
            // fitting fragment is replaced and the scan jumps past it, otherwise one character is
            // copied: with fragments "XY" and "X", "XYX!" gives tr(XY), tr(X), "!".
            while (sourceIndex < value.Length)
            {
                KeyValuePair<string, string>? match = null;
                List<KeyValuePair<string, string>> candidates;
                if (BookFragmentsByFirstCharacter.TryGetValue(value[sourceIndex], out candidates))
                {
                    foreach (var candidate in candidates)
                    {
                        if (candidate.Key.Length <= value.Length - sourceIndex &&
                            string.CompareOrdinal(value, sourceIndex, candidate.Key, 0, candidate.Key.Length) == 0)
                        {
                            match = candidate;
                            break;
                        }
                    }
                }

                if (match.HasValue)
                {
                    translatedBuilder.Append(match.Value.Value);
                    sourceIndex += match.Value.Key.Length;
                }
                else
                {
                    translatedBuilder.Append(value[sourceIndex]);
                    sourceIndex++;
                }
            }
            // The result is prepared even when no fragment matched.
            return PrepareTranslatedDisplayText(translatedBuilder.ToString());
        }

        /// <summary>
        /// Exact match first, then the match without surrounding whitespace; failing both, a text
        /// only wrapped in quotes still returns true with the quotes removed.
        /// </summary>
        private static bool TryTranslateSavedTodoText(string current, out string translated)
        {
            translated = null;
            if (string.IsNullOrEmpty(current))
            {
                return false;
            }

            string exact;
            if (SavedTodoTranslations.TryGetValue(current, out exact))
            {
                // Outer quotes are removed from the translation as well.
                translated = PrepareTranslatedDisplayText(RemoveTodoOuterQuotes(exact));
                return true;
            }

            // Match without the surrounding whitespace and keep that whitespace in the result.
            var start = 0;
            while (start < current.Length && char.IsWhiteSpace(current[start])) start++;
            var end = current.Length;
            while (end > start && char.IsWhiteSpace(current[end - 1])) end--;
            if (start != 0 || end != current.Length)
            {
                var core = current.Substring(start, end - start);
                if (SavedTodoTranslations.TryGetValue(core, out exact))
                {
                    translated = current.Substring(0, start) +
                        PrepareTranslatedDisplayText(RemoveTodoOuterQuotes(exact)) +
                        current.Substring(end);
                    return true;
                }
            }

            // This counts as success, so the scan writes the unquoted English back.
            var unquoted = RemoveTodoOuterQuotes(current);
            if (string.Equals(unquoted, current, StringComparison.Ordinal))
            {
                return false;
            }
            translated = unquoted;
            return true;
        }

        /// <summary>
        /// Removes one pair of matching straight, curly double or curly single quotes around the
        /// trimmed text and keeps the outer whitespace: "  \"Buy milk\" " becomes "  Buy milk ".
        /// Fewer than two inner characters, or unpaired quotes, leave it unchanged.
        /// </summary>
        private static string RemoveTodoOuterQuotes(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var start = 0;
            while (start < value.Length && char.IsWhiteSpace(value[start])) start++;
            var end = value.Length;
            while (end > start && char.IsWhiteSpace(value[end - 1])) end--;
            if (end - start < 2) return value;

            var open = value[start];
            var close = value[end - 1];
            if (!((open == '"' && close == '"') ||
                  (open == '“' && close == '”') ||
                  (open == '‘' && close == '’')))
            {
                return value;
            }

            return value.Substring(0, start) +
                value.Substring(start + 1, end - start - 2) +
                value.Substring(end);
        }

        private static void LogMissingSavedTodoTranslation(string current)
        {
            // Text with Han characters is treated as already translated and not reported; each
            // other text is reported once.
            if (string.IsNullOrWhiteSpace(current) || ContainsChineseText(current) ||
                !MissingSavedTodoWarnings.Add(current))
            {
                return;
            }
            var visibleSource = current.Replace("\r", "\\r").Replace("\n", "\\n");
            if (_instance != null)
            {
                _instance.Logger.LogWarning(
                    "Missing saved to-do translation; leaving source text unchanged: " +
                    visibleSource);
            }
        }

        /// <summary>
        /// A backslash escapes the next character: in "a\=b=c" the escaped '=' at index 2 is
        /// skipped and 4 is returned, so the key decodes to "a=b".
        /// </summary>
        private static int FindUnescapedEquals(string line)
        {
            var escaped = false;
            for (var index = 0; index < line.Length; index++)
            {
                var current = line[index];
                if (escaped) escaped = false;
                else if (current == '\\') escaped = true;
                else if (current == '=') return index;
            }
            return -1;
        }

        /// <summary>
        /// Decodes \\, \/, \=, \n and \r; an unknown escape keeps its backslash, and so does a lone
        /// backslash at the end.
        /// </summary>
        private static string DecodeCatalogValue(string value)
        {
            var decoded = new StringBuilder(value.Length);
            for (var index = 0; index < value.Length; index++)
            {
                var current = value[index];
                if (current != '\\' || index + 1 >= value.Length)
                {
                    decoded.Append(current);
                    continue;
                }
                var escapeType = value[++index];
                switch (escapeType)
                {
                    case '\\': decoded.Append('\\'); break;
                    case '/': decoded.Append('/'); break;
                    case '=': decoded.Append('='); break;
                    case 'n': decoded.Append('\n'); break;
                    case 'r': decoded.Append('\r'); break;
                    default:
                        decoded.Append('\\');
                        decoded.Append(escapeType);
                        break;
                }
            }
            return decoded.ToString();
        }

        /// <summary>
        /// Lookup order is runtime display, evaluated tokens, unambiguous case-insensitive, {0}
        /// templates, then the text without its outer whitespace; a found value is prepared for
        /// display.
        /// </summary>
        private static bool TryTranslateVisibleText(string current, out string translated)
        {
            translated = null;
            if (string.IsNullOrEmpty(current))
            {
                return false;
            }
            if (RuntimeDisplayTranslations.TryGetValue(current, out translated) ||
                EvaluatedTranslations.TryGetValue(current, out translated))
            {
                translated = PrepareTranslatedDisplayText(translated);
                return true;
            }
            if (!AmbiguousCaseInsensitiveTranslations.Contains(current) &&
                CaseInsensitiveTranslations.TryGetValue(current, out translated))
            {
                translated = PrepareTranslatedDisplayText(translated);
                return true;
            }

            foreach (var formatted in FormattedTranslations)
            {
                // The length check keeps prefix and suffix from overlapping; an empty argument is
                // allowed.
                if (current.Length < formatted.SourcePrefix.Length + formatted.SourceSuffix.Length ||
                    !current.StartsWith(formatted.SourcePrefix, StringComparison.Ordinal) ||
                    !current.EndsWith(formatted.SourceSuffix, StringComparison.Ordinal))
                {
                    continue;
                }

                // "Day {0}" against "Day 12" gives argument "12", copied unchanged between the
                // translated prefix and suffix.
                var argumentLength = current.Length - formatted.SourcePrefix.Length - formatted.SourceSuffix.Length;
                var argument = current.Substring(formatted.SourcePrefix.Length, argumentLength);
                translated = formatted.TranslatedPrefix + argument + formatted.TranslatedSuffix;
                translated = PrepareTranslatedDisplayText(translated);
                return true;
            }

            // Text can carry leading or trailing whitespace around its authored words. Match
            // the inner words and keep the surrounding whitespace.
            var innerStart = 0;
            while (innerStart < current.Length && char.IsWhiteSpace(current[innerStart])) innerStart++;
            var innerEnd = current.Length;
            while (innerEnd > innerStart && char.IsWhiteSpace(current[innerEnd - 1])) innerEnd--;
            if (innerStart > 0 || innerEnd < current.Length)
            {
                var core = current.Substring(innerStart, innerEnd - innerStart);
                string coreTranslated;
                // The core has no outer whitespace, so the recursive call never reaches this step
                // again.
                if (core.Length > 0 && TryTranslateVisibleText(core, out coreTranslated))
                {
                    translated = current.Substring(0, innerStart) + coreTranslated + current.Substring(innerEnd);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Patches Canvas.SendWillRenderCanvases so the scan tick also runs from Unity's pre-render
        /// canvas callback.
        /// </summary>
        private void InstallCanvasRuntimeScanHook()
        {
            try
            {
                var willRender = AccessTools.Method(typeof(Canvas), "SendWillRenderCanvases", Type.EmptyTypes);
                var prefix = AccessTools.Method(typeof(ChineseFontPlugin), "CanvasWillRenderCanvasesPrefix");
                if (willRender == null || prefix == null)
                {
                    Logger.LogError("Could not locate the native Canvas runtime scan hook.");
                    return;
                }
                _harmony.Patch(willRender, prefix: new HarmonyMethod(prefix));
                Logger.LogInfo("Installed native Canvas runtime text scan hook.");
            }
            catch (Exception error) { Logger.LogError("Could not install native Canvas runtime scan hook: " + error); }
        }

        private static void CanvasWillRenderCanvasesPrefix()
        {
            var plugin = _instance;
            // Returns early while a tick from this hook is still running, so text changes made by
            // the scan cannot recurse into another scan.
            if (plugin == null || _canvasRuntimeScanActive) return;
            _canvasRuntimeCallbackCount++;
            if (_canvasRuntimeCallbackCount == 1) plugin.Logger.LogInfo("Canvas runtime callback observed.");
            _canvasRuntimeScanActive = true;
            try { plugin.RunRuntimeScanTick("Canvas"); }
            catch (Exception error)
            {
                if (!plugin._canvasRuntimeScanWarningLogged)
                {
                    plugin._canvasRuntimeScanWarningLogged = true;
                    // Only the first failure is logged.
                    plugin.Logger.LogWarning("Canvas runtime text scan failed: " + error);
                }
            }
            finally { _canvasRuntimeScanActive = false; }
        }

        /// <summary>
        /// Retries fonts and the coroutine here in case they did not start in Awake.
        /// </summary>
        private void Start()
        {
            if (!_lifecycleStartObserved)
            {
                _lifecycleStartObserved = true;
                Logger.LogInfo("Unity Start lifecycle callback observed.");
            }
            EnsureFontsInitialized("Start");
            StartRuntimeScanLoop();
        }

        private void Update()
        {
            if (!_lifecycleUpdateObserved)
            {
                _lifecycleUpdateObserved = true;
                Logger.LogInfo("Unity Update lifecycle callback observed.");
            }
            // While the coroutine runs, Update leaves scanning to it.
            if (_runtimeScanCoroutine != null) return;
            RunRuntimeScanTick("Update");
        }

        private void StartRuntimeScanLoop()
        {
            if (_runtimeScanCoroutine != null) return;
            try
            {
                // StartCoroutine can throw here; the handle stays null and Update takes over.
                _runtimeScanCoroutine = StartCoroutine(RuntimeScanLoop());
                Logger.LogInfo("Started explicit runtime text scan coroutine.");
            }
            catch (Exception error)
            {
                _runtimeScanCoroutine = null;
                Logger.LogWarning("Could not start runtime text scan coroutine; falling back to Update: " + error.Message);
            }
        }

        private IEnumerator RuntimeScanLoop()
        {
            // Waits one frame before the first tick.
            yield return null;
            while (true)
            {
                RunRuntimeScanTick("Coroutine");
                // Clamped to 0.1–5 seconds and measured in real time, so a paused time scale does
                // not stop scanning.
                float interval = Mathf.Clamp(_scanInterval.Value, 0.1f, 5f);
                yield return new WaitForSecondsRealtime(interval);
            }
        }

        /// <summary>
        /// Shared by the coroutine, Update and the Canvas hook; _nextScanAt limits them together to
        /// one scan per interval.
        /// </summary>
        private void RunRuntimeScanTick(string phase)
        {
            if (!_runtimeTickObserved)
            {
                _runtimeTickObserved = true;
                Logger.LogInfo("Runtime scan tick entered (phase=" + phase + ").");
            }
            EnsureFontsInitialized(phase);
            // Deferred callbacks run every tick, even before the font is ready, so skipped
            // animations still complete.
            RunDeferredBookChoiceCallbacks();
            if (!_fontReady || Time.unscaledTime < _nextScanAt) return;
            float interval = Mathf.Clamp(_scanInterval.Value, 0.1f, 5f);
            _nextScanAt = Time.unscaledTime + interval;
            ScanTextComponents();
            if (!_runtimeScanObserved)
            {
                _runtimeScanObserved = true;
                Logger.LogInfo("Runtime text scan active (phase=" + phase + ").");
            }
        }

        private void EnsureFontsInitialized(string phase)
        {
            if (_fontReady) return;
            float now = Time.unscaledTime;
            // After a failure, retries wait until _nextFontInitializationAt.
            if (_fontInitializationAttempts > 0 && now < _nextFontInitializationAt) return;
            _fontInitializationAttempts++;
            Logger.LogInfo("Initializing Chinese fonts (phase=" + phase + ", attempt=" + _fontInitializationAttempts + ").");
            try { _fontReady = TryCreateFonts(); }
            catch (Exception error)
            {
                _fontReady = false;
                Logger.LogError("Chinese font initialization failed (phase=" + phase + "): " + error);
            }
            if (_fontReady)
            {
                // The global fallback and an immediate scan follow the first success.
                RegisterGlobalTmpFallback();
                ScanTextComponents();
                Logger.LogInfo("Chinese fonts initialized (phase=" + phase + ").");
            }
            else
            {
                // The failed attempt's font and font asset are released; the next makes new ones.
                if (_tmpFont != null) Destroy(_tmpFont);
                if (_systemFont != null) Destroy(_systemFont);
                _tmpFont = null;
                _systemFont = null;
                // Retry delay grows with attempts and is capped: 1 s after the first failure, 2 s
                // after the second, 5 s from the fifth on.
                _nextFontInitializationAt = now + Mathf.Min(5f, _fontInitializationAttempts);
            }
        }

        private void RunDeferredBookChoiceCallbacks()
        {
            // Only callbacks queued before this call run now; any queued by a callback wait for
            // the next tick.
            var count = DeferredBookChoiceCallbacks.Count;
            for (var index = 0; index < count; index++)
            {
                var callback = DeferredBookChoiceCallbacks.Dequeue();
                try
                {
                    if (callback != null) callback();
                }
                catch (Exception error)
                {
                    Logger.LogError("Deferred book-choice completion callback failed: " + error);
                }
            }
        }

        /// <summary>
        /// Picks the first candidate family that FontEngine can load and Unity can build a Font
        /// for, then creates the dynamic TMP asset, prepares the strikethrough and emphasis glyphs
        /// and pre-loads catalog glyphs; any failed step returns false.
        /// </summary>
        private bool TryCreateFonts()
        {
            string selectedFamily = null;
            // Probe the family with Unity's FontEngine before selecting it.
            var candidates = GetFontCandidates();
            foreach (var family in candidates)
            {
                // FontEngine must load the family by name before Unity builds a Font for it.
                var probeError = LoadSystemFontFace(family, TmpGlyphBatchSize);
                if (probeError != FontEngineError.Success)
                {
                    Logger.LogWarning("Font '" + family + "' rejected by FontEngine: " + probeError);
                    continue;
                }
                _systemFont = TryCreateDynamicFont(family);
                if (_systemFont != null)
                {
                    selectedFamily = family;
                    break;
                }
            }
            if (_systemFont == null || string.IsNullOrEmpty(selectedFamily))
            {
                Logger.LogError("No compatible Windows Chinese font was found.");
                return false;
            }

            try
            {
                // LoadFontFacePrefix recognizes this font by its instance id or its name prefix.
                _fontEngineSource = _systemFont;
                _fontEngineFamily = selectedFamily;
                // The "BeaconPinesZH " prefix and the instance id both let LoadFontFacePrefix
                // recognise this font.
                _systemFont.name = "BeaconPinesZH " + selectedFamily;
                _fontEngineSourceId = _systemFont.GetInstanceID();
                // Hidden and kept across scene loads, so scene changes do not destroy the font.
                _systemFont.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(_systemFont);
                // Dynamic asset: sampling point size 64, padding 8, SDFAA rendering, 2048×2048
                // atlas; the last argument also turns on multi-atlas support.
                _tmpFont = TMP_FontAsset.CreateFontAsset(
                    _systemFont, TmpGlyphBatchSize, 8, GlyphRenderMode.SDFAA,
                    2048, 2048, AtlasPopulationMode.Dynamic, true);
                if (_tmpFont == null)
                {
                    Logger.LogError("TMP could not create a dynamic Chinese font asset.");
                    return false;
                }
                // Create additional atlas textures when the current atlas has no free space.
                _tmpFont.isMultiAtlasTexturesEnabled = true;
                if (!TryPrepareTmpStrikethrough())
                {
                    Logger.LogError("TMP could not prepare completed to-do strikethrough rendering.");
                    return false;
                }
                if (!TryCreateChineseEmphasisGlyph())
                {
                    Logger.LogError("TMP could not create the Chinese emphasis-mark glyph.");
                    return false;
                }
                // Initially load the complete catalog before its first visible text appears.
                // Otherwise long sentences can be laid out before the remaining glyphs are
                // inserted, leaving a newly reachable page in the English fallback font.
                var catalogGlyphs = CollectCatalogGlyphs();
                // Pre-loads every character the catalogs can show.
                EnsureTmpGlyphs(catalogGlyphs);
                var loadedCatalogGlyphs = _loadedTmpGlyphs.Count;
                var unresolvedCatalogGlyphs = CountUnresolvedGlyphs(catalogGlyphs);
                Logger.LogInfo("Font catalog pre-warm: requested=" + catalogGlyphs.Length +
                    ", loaded=" + loadedCatalogGlyphs + ", unresolved=" + unresolvedCatalogGlyphs);
                // A catalog with glyphs of which none loaded means the face does not work; the
                // attempt fails and is retried.
                if (catalogGlyphs.Length > 0 && loadedCatalogGlyphs == 0)
                {
                    Logger.LogError("TMP could not load any catalog Chinese glyphs.");
                    return false;
                }
                // Keep the runtime font asset for the whole session without saving it.
                _tmpFont.name = "BeaconPinesZH TMP " + selectedFamily;
                _tmpFont.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(_tmpFont);
                Logger.LogInfo("Using font family: " + selectedFamily);
                return true;
            }
            catch (Exception error)
            {
                Logger.LogError("Could not initialize Chinese fonts: " + error);
                return false;
            }
        }

        /// <summary>
        /// Needs the underscore glyph in the asset; the face's underline and strikethrough
        /// thickness are then set to 5.
        /// </summary>
        private bool TryPrepareTmpStrikethrough()
        {
            try
            {
                // Strikethrough rendering needs the underscore glyph in the asset and a
                // visible line thickness.
                string missing;
                _tmpFont.TryAddCharacters(TmpUnderlineGlyph.ToString(), out missing, true);
                if (!_tmpFont.HasCharacter(TmpUnderlineGlyph))
                {
                    return false;
                }

                var faceInfo = _tmpFont.faceInfo;
                faceInfo.underlineThickness = ChineseStrikethroughThickness;
                faceInfo.strikethroughThickness = ChineseStrikethroughThickness;
                // faceInfo is a struct, so the edited copy must be assigned back.
                _tmpFont.faceInfo = faceInfo;
                Logger.LogInfo("Prepared TMP strikethrough decoration glyph and metrics.");
                return true;
            }
            catch (Exception error)
            {
                Logger.LogWarning("Could not prepare TMP strikethrough rendering: " + error);
                return false;
            }
        }

        /// <summary>
        /// Builds the emphasis-mark glyph from the middle dot's atlas image and registers it for
        /// the combining dot character.
        /// </summary>
        private bool TryCreateChineseEmphasisGlyph()
        {
            try
            {
                string missing;
                _tmpFont.TryAddCharacters("·", out missing, true);
                TMP_Character sourceCharacter;
                if (!_tmpFont.characterLookupTable.TryGetValue(0x00B7U, out sourceCharacter) ||
                    sourceCharacter == null || sourceCharacter.glyph == null)
                {
                    return false;
                }

                var sourceGlyph = sourceCharacter.glyph;
                // The new glyph takes one index above the highest existing index, and at least
                // 0x10000: font glyph indices are 16-bit, so no glyph added later can share it.
                uint nextGlyphIndex = 0x10000;
                // Starts at 0x10000 and goes one above the highest index present, so the new index
                // is unused.
                foreach (var existingGlyph in _tmpFont.glyphTable)
                {
                    if (existingGlyph.index >= nextGlyphIndex)
                    {
                        nextGlyphIndex = existingGlyph.index + 1;
                    }
                }

                // The emphasis mark is a zero-advance glyph so it cannot shift the following
                // Chinese character. It reuses the middle dot's atlas image, centered on its
                // own origin.
                var sourceMetrics = sourceGlyph.metrics;
                // GlyphMetrics(width, height, bearingX, bearingY, advance): bearing -width/2
                // centres the image on the pen position and advance 0 keeps the next character in
                // place.
                var glyphMetrics = new GlyphMetrics(
                    sourceMetrics.width,
                    sourceMetrics.height,
                    -sourceMetrics.width / 2f,
                    sourceMetrics.height,
                    0f);
                var glyph = new Glyph(
                    nextGlyphIndex,
                    glyphMetrics,
                    sourceGlyph.glyphRect,
                    sourceGlyph.scale,
                    sourceGlyph.atlasIndex);
                var emphasisCharacter = new TMP_Character(ChineseEmphasisMark, _tmpFont, glyph);
                _tmpFont.glyphTable.Add(glyph);
                _tmpFont.characterTable.Add(emphasisCharacter);
                // Rebuilds the asset's lookup tables so HasCharacter and layout see the added
                // glyph.
                _tmpFont.ReadFontAssetDefinition();
                var created = _tmpFont.HasCharacter(ChineseEmphasisMark);
                if (created)
                {
                    Logger.LogInfo("Created zero-width Chinese emphasis-mark glyph.");
                }
                return created;
            }
            catch (Exception error)
            {
                Logger.LogWarning("Could not create Chinese emphasis-mark glyph: " + error);
                return false;
            }
        }

        /// <summary>
        /// Configured families first, then the defaults, with case-insensitive duplicates removed
        /// keeping the first; "SimHei; Microsoft YaHei" gives SimHei, Microsoft YaHei, then the
        /// remaining defaults.
        /// </summary>
        private string[] GetFontCandidates()
        {
            return (_preferredFontFamilies.Value ?? string.Empty)
                .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => v.Trim())
                .Where(v => v.Length > 0)
                .Concat(DefaultFontFamilies)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
        }

        /// <summary>
        /// Calls Unity's non-public Font.Internal_CreateFont to build a Font from an OS family
        /// name, then requests sample Chinese characters to check it.
        /// </summary>
        private Font TryCreateDynamicFont(string family)
        {
            try
            {
                var method = typeof(Font).GetMethod("Internal_CreateFont", BindingFlags.Static | BindingFlags.NonPublic);
                if (method == null)
                {
                    Logger.LogError("Unity internal font entry point unavailable.");
                    return null;
                }
                var font = new Font();
                method.Invoke(null, new object[] { font, family });
                font.RequestCharactersInTexture("中文简体测试", 32, FontStyle.Normal);
                // A font that is not dynamic and lacks the sample character is still returned,
                // with a warning.
                if (!font.dynamic && !font.HasCharacter('中'))
                {
                    Logger.LogWarning("Font '" + family + "' created without dynamic glyph metadata; continuing.");
                }
                return font;
            }
            catch (Exception error)
            {
                // Reflection wraps the real error in TargetInvocationException; the inner message
                // is logged.
                var actual = error is TargetInvocationException && error.InnerException != null ? error.InnerException : error;
                Logger.LogWarning("Font '" + family + "' unavailable: " + actual.Message);
                return null;
            }
        }

        /// <summary>
        /// Tries each style in order; with no success, the last error is returned.
        /// </summary>
        private static FontEngineError LoadSystemFontFace(string family, int pointSize)
        {
            FontEngineError lastError = FontEngineError.Invalid_Face;
            foreach (var style in DefaultFontStyles)
            {
                lastError = FontEngine.LoadFontFace(family, style, pointSize);
                if (lastError == FontEngineError.Success) return lastError;
            }
            return lastError;
        }

        /// <summary>
        /// For the plugin's own Font, loads the system family by name instead, returns that result
        /// and skips the original by returning false; any other Font goes through unchanged.
        /// </summary>
        private static bool LoadFontFacePrefix(Font __0, int __1, ref FontEngineError __result)
        {
            if (__0 == null || string.IsNullOrEmpty(_fontEngineFamily))
            {
                return true;
            }
            var sourceId = __0.GetInstanceID();
            var name = __0.name ?? string.Empty;
            if (sourceId != _fontEngineSourceId && !name.StartsWith("BeaconPinesZH ", StringComparison.Ordinal))
            {
                return true;
            }
            __result = LoadSystemFontFace(_fontEngineFamily, __1);
            _fontEngineHookCalls++;
            _fontEngineLastError = __result;
            _fontEngineLastSource = name + "#" + sourceId;
            return false;
        }

        /// <summary>
        /// Adds _tmpFont to TMP's global fallback list, so TMP text on other font assets can draw
        /// Chinese glyphs.
        /// </summary>
        private void RegisterGlobalTmpFallback()
        {
            try
            {
                var fallbacks = TMP_Settings.fallbackFontAssets;
                if (fallbacks != null && !fallbacks.Contains(_tmpFont))
                {
                    fallbacks.Add(_tmpFont);
                }
            }
            catch (Exception error)
            {
                Logger.LogWarning("Could not register TMP fallback: " + error.Message);
            }
        }

        /// <summary>
        /// For every runtime TMP text, then every legacy UI.Text, picks a translation path by
        /// hierarchy (saved to-do, book page, other), writes the result back, and applies the
        /// Chinese font, layout and book colour.
        /// </summary>
        private void ScanTextComponents()
        {
            try
            {
                // Picks up a changed config colour before any book text is coloured.
                RefreshBookTextColor();
                // The runtime-object filter excludes asset-only objects.
                foreach (var text in Resources.FindObjectsOfTypeAll<TMP_Text>())
                {
                    if (!IsRuntimeObject(text)) continue;
                    var current = text.text;
                    var isBookPageText = IsBookPageText(text.transform);
                    var isTodoListText = IsTodoListText(text.transform);
                    string translated = null;
                    var savedTodoTranslated = false;
                    if (isTodoListText)
                    {
                        // To-do texts use only the saved to-do path; a miss is logged once.
                        savedTodoTranslated = TryTranslateSavedTodoText(current, out translated);
                        if (!savedTodoTranslated) LogMissingSavedTodoTranslation(current);
                    }
                    else if (isBookPageText && !string.IsNullOrEmpty(current))
                    {
                        translated = TranslateBookText(current);
                    }
                    else if (!string.IsNullOrEmpty(current))
                    {
                        TryTranslateVisibleText(current, out translated);
                    }
                    // A to-do that was only unquoted is written even when it equals nothing in the
                    // catalogs.
                    if (savedTodoTranslated || (!string.IsNullOrEmpty(translated) && !string.Equals(translated, current, StringComparison.Ordinal)))
                    {
                        text.text = translated; current = translated;
                    }
                    // Runs on every text each pass; because preparation leaves its own output
                    // unchanged, already prepared text is not rewritten.
                    var displayTranslated = PrepareTranslatedDisplayText(current);
                    if (!string.Equals(displayTranslated, current, StringComparison.Ordinal))
                    {
                        text.text = displayTranslated;
                        current = displayTranslated;
                    }
                    // Turned on once; havePropertiesChanged makes TMP lay the text out again.
                    if (isBookPageText && IsChineseBookAutoFlowText(current) && !text.enableWordWrapping)
                    {
                        // The long Chinese book introduction needs word wrapping to fit the page.
                        text.enableWordWrapping = true;
                        text.havePropertiesChanged = true;
                    }
                    // Only texts with Han characters get the Chinese font; English text keeps the
                    // game's font.
                    if (ContainsChineseText(current))
                    {
                        ApplyTmpFont(text);
                        ApplyTodoListLayout(text);
                        _patchedTextObjects.Add(text.GetInstanceID());
                    }
                    // The credit is added next to the home screen hint text.
                    if (IsHomeHintOrText(text)) EnsureHomeAuthorCredit(text);
                    if (isBookPageText)
                    {
                        ApplyBookTextColor(text);
                    }
                }

                // Legacy UI.Text takes the translation but not display preparation; Chinese text
                // switches to the Unity Font.
                foreach (var legacy in Resources.FindObjectsOfTypeAll<UIText>())
                {
                    if (!IsRuntimeObject(legacy)) continue;
                    var current = legacy.text;
                    var isBookPageText = IsBookPageText(legacy.transform);
                    var isTodoListText = IsTodoListText(legacy.transform);
                    string translated = null;
                    var savedTodoTranslated = false;
                    if (isTodoListText)
                    {
                        savedTodoTranslated = TryTranslateSavedTodoText(current, out translated);
                        if (!savedTodoTranslated) LogMissingSavedTodoTranslation(current);
                    }
                    else if (isBookPageText && !string.IsNullOrEmpty(current))
                    {
                        translated = TranslateBookText(current);
                    }
                    else if (!string.IsNullOrEmpty(current))
                    {
                        TryTranslateVisibleText(current, out translated);
                    }
                    if (savedTodoTranslated || (!string.IsNullOrEmpty(translated) && !string.Equals(translated, current, StringComparison.Ordinal)))
                    {
                        legacy.text = translated; current = translated;
                    }
                    if (ContainsChineseText(current))
                    {
                        if (legacy.font != _systemFont) legacy.font = _systemFont;
                        _patchedTextObjects.Add(legacy.GetInstanceID());
                    }
                    if (isBookPageText)
                    {
                        ApplyBookTextColor(legacy);
                    }
                }
            }
            catch (Exception error) { Logger.LogWarning("Text scan failed: " + error.Message); }
        }

        /// <summary>
        /// The text object must be named "text - or" and its parent "hint".
        /// </summary>
        private static bool IsHomeHintOrText(TMP_Text text)
        {
            if (text == null || !string.Equals(text.gameObject.name, "text - or", StringComparison.Ordinal))
            {
                return false;
            }
            var parent = text.transform.parent;
            return parent != null && string.Equals(parent.name, "hint", StringComparison.Ordinal);
        }

        private void EnsureHomeAuthorCredit(TMP_Text hintOrText)
        {
            var parent = hintOrText.transform.parent;
            // The name check keeps each scan from adding another copy.
            if (parent.Find(HomeAuthorCreditObjectName) != null) return;
            var credit = UnityEngine.Object.Instantiate(hintOrText, parent, false);
            credit.gameObject.name = HomeAuthorCreditObjectName;
            credit.text = HomeAuthorCreditText;
            credit.enableAutoSizing = false;
            credit.fontSize = 40f;
            credit.enableWordWrapping = false;
            credit.overflowMode = TextOverflowModes.Overflow;
            credit.alignment = TextAlignmentOptions.Center;
            var rectTransform = credit.rectTransform;
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = new Vector2(0f, -88f);
            rectTransform.sizeDelta = new Vector2(800f, 52f);
            rectTransform.localScale = Vector3.one;
            rectTransform.SetAsLastSibling();
            credit.havePropertiesChanged = true;
            ApplyTmpFont(credit);
            _patchedTextObjects.Add(credit.GetInstanceID());
        }

        /// <summary>
        /// Reparses only when the trimmed config value changed; an invalid value uses black and
        /// warns once per change.
        /// </summary>
        private void RefreshBookTextColor()
        {
            var value = _bookTextColor == null || _bookTextColor.Value == null
                ? string.Empty : _bookTextColor.Value.Trim();
            if (string.Equals(value, _bookTextColorRaw, StringComparison.Ordinal)) return;
            _bookTextColorRaw = value;

            Color color;
            if (TryParseBookTextColor(value, out color))
            {
                _bookTextColorValue = color;
                return;
            }
            _bookTextColorValue = Color.black;
            Logger.LogWarning("Invalid [Book] TextColor '" + value + "'; using #000000.");
        }

        /// <summary>
        /// Accepts "#RRGGBB" or "RRGGBBAA"; six digits get an opaque alpha: "#336699" becomes
        /// 0x336699FF, so r=0x33, g=0x66, b=0x99, a=0xFF.
        /// </summary>
        private static bool TryParseBookTextColor(string value, out Color color)
        {
            color = Color.black;
            if (string.IsNullOrEmpty(value)) return false;
            var raw = value[0] == '#' ? value.Substring(1) : value;
            if (raw.Length != 6 && raw.Length != 8) return false;
            uint packed;
            if (!uint.TryParse(raw, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out packed))
            {
                return false;
            }
            if (raw.Length == 6) packed = (packed << 8) | 0xFFu;
            color = new Color32((byte)(packed >> 24), (byte)(packed >> 16), (byte)(packed >> 8), (byte)packed);
            return true;
        }

        /// <summary>
        /// Walks from the text itself up to the root; text is book page text only if some ancestor
        /// is named "book" and some ancestor's name contains "camera text", ignoring case.
        /// </summary>
        private static bool IsBookPageText(Transform transform)
        {
            bool inBook = false;
            bool inCameraText = false;
            for (var current = transform; current != null; current = current.parent)
            {
                var name = current.name ?? string.Empty;
                if (string.Equals(name, "book", StringComparison.OrdinalIgnoreCase)) inBook = true;
                if (name.IndexOf("camera text", StringComparison.OrdinalIgnoreCase) >= 0) inCameraText = true;
            }
            return inBook && inCameraText;
        }

        /// <summary>
        /// Assigns only on a change, so repeated scans do not mark the text dirty.
        /// </summary>
        private void ApplyBookTextColor(TMP_Text text)
        {
            if (text.color == _bookTextColorValue) return;
            text.color = _bookTextColorValue;
            text.havePropertiesChanged = true;
        }

        private void ApplyBookTextColor(UIText text)
        {
            if (text.color == _bookTextColorValue) return;
            text.color = _bookTextColorValue;
        }

        /// <summary>
        /// Loads missing glyphs, adds _tmpFont as a fallback to the text's old font once, switches
        /// the text to _tmpFont and its material, then rebuilds the mesh when new glyphs exist and
        /// places emphasis dots.
        /// </summary>
        private void ApplyTmpFont(TMP_Text text)
        {
            EnsureTmpGlyphs(text.text);

            var currentFont = text.font;
            // Once a text uses _tmpFont, this block is skipped for it.
            if (currentFont != null && currentFont != _tmpFont)
            {
                var currentFontId = currentFont.GetInstanceID();
                if (!_patchedTmpFonts.Contains(currentFontId))
                {
                    var fallbacks = currentFont.fallbackFontAssetTable;
                    if (fallbacks == null)
                    {
                        fallbacks = new List<TMP_FontAsset>();
                        currentFont.fallbackFontAssetTable = fallbacks;
                    }
                    if (!fallbacks.Contains(_tmpFont))
                    {
                        fallbacks.Add(_tmpFont);
                    }
                    _patchedTmpFonts.Add(currentFontId);
                }
            }

            if (text.font != _tmpFont)
            {
                text.font = _tmpFont;
                if (_tmpFont.material != null)
                {
                    text.fontSharedMaterial = _tmpFont.material;
                }
            }
            text.havePropertiesChanged = true;

            var textId = text.GetInstanceID();
            int renderedRevision;
            // A rebuild is needed only when glyphs were added since this text last built its mesh.
            if (!_tmpTextGlyphRevisions.TryGetValue(textId, out renderedRevision) ||
                renderedRevision != _tmpGlyphRevision)
            {
                try { text.ForceMeshUpdate(true, true); }
                catch (Exception error) { Logger.LogWarning("TMP mesh refresh failed: " + error.Message); }
                _tmpTextGlyphRevisions[textId] = _tmpGlyphRevision;
            }
            // Dot placement edits the finished mesh, so it must follow any rebuild.
            if (text.text.IndexOf(ChineseEmphasisMark) >= 0)
            {
                ApplyChineseEmphasisMesh(text);
            }
        }

        /// <summary>
        /// Grows a to-do row to fit wrapped Chinese text and adds spacing for emphasis dots, then
        /// rebuilds the enclosing vertical layout.
        /// </summary>
        private void ApplyTodoListLayout(TMP_Text text)
        {
            if (text == null || !ContainsChineseText(text.text))
            {
                return;
            }

            LayoutElement layout;
            RectTransform content;
            if (!TryGetTodoListLayout(text.transform, out layout, out content))
            {
                return;
            }

            var changedSpacing = ApplyTodoEmphasisLineSpacing(text);
            var layoutId = layout.GetInstanceID();
            float baseHeight;
            // The first height seen is kept as the base; a zero or negative height skips layout.
            if (!_todoLayoutBaseHeights.TryGetValue(layoutId, out baseHeight) || baseHeight <= 0)
            {
                baseHeight = layout.preferredHeight;
                if (baseHeight <= 0)
                {
                    return;
                }
                _todoLayoutBaseHeights[layoutId] = baseHeight;
            }

            var width = text.rectTransform.rect.width;
            if (width <= 0)
            {
                return;
            }

            var singleLineHeight = text.GetPreferredValues("中", width, 0).y;
            var contentHeight = text.GetPreferredValues(text.text, width, 0).y;
            if (singleLineHeight <= 0 || contentHeight <= 0 ||
                float.IsNaN(singleLineHeight) || float.IsNaN(contentHeight) ||
                float.IsInfinity(singleLineHeight) || float.IsInfinity(contentHeight))
            {
                return;
            }

            var translationOverflow = Mathf.Max(0f, baseHeight - singleLineHeight);
            var desiredHeight = Mathf.Max(baseHeight, Mathf.Ceil(contentHeight + translationOverflow));
            var changedLayout = Mathf.Abs(layout.preferredHeight - desiredHeight) >= TodoLayoutHeightEpsilon;
            if (changedLayout)
            {
                layout.preferredHeight = desiredHeight;
            }
            // With no height or spacing change, the costly layout rebuild is skipped.
            if (!changedLayout && !changedSpacing)
            {
                return;
            }

            // The rebuild moves characters, so emphasis dots are placed again afterwards.
            if (content != null)
            {
                LayoutRebuilder.MarkLayoutForRebuild(content);
                LayoutRebuilder.ForceRebuildLayoutImmediate(content);
            }
            if (text.text.IndexOf(ChineseEmphasisMark) >= 0)
            {
                ApplyChineseEmphasisMesh(text);
            }
        }

        /// <summary>
        /// Adds the emphasis extra to the stored base spacing when the text has dots, and returns
        /// to the base without them; returns whether the spacing changed.
        /// </summary>
        private bool ApplyTodoEmphasisLineSpacing(TMP_Text text)
        {
            var textId = text.GetInstanceID();
            float baseLineSpacing;
            if (!_todoTextBaseLineSpacings.TryGetValue(textId, out baseLineSpacing))
            {
                baseLineSpacing = text.lineSpacing;
                _todoTextBaseLineSpacings[textId] = baseLineSpacing;
            }

            var extraLineSpacing = text.text.IndexOf(ChineseEmphasisMark) >= 0
                ? Mathf.Max(TodoEmphasisMinimumLineSpacing, text.fontSize * TodoEmphasisLineSpacingRatio)
                : 0f;
            var desiredLineSpacing = baseLineSpacing + extraLineSpacing;
            if (Mathf.Abs(text.lineSpacing - desiredLineSpacing) < TodoLayoutHeightEpsilon)
            {
                return false;
            }

            text.lineSpacing = desiredLineSpacing;
            text.havePropertiesChanged = true;
            return true;
        }

        private static bool IsTodoContainerName(string name)
        {
            return string.Equals(name, "todo", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("todo(", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsTodoListText(Transform textTransform)
        {
            for (var current = textTransform; current != null; current = current.parent)
            {
                if (IsTodoContainerName(current.name ?? string.Empty))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the nearest to-do ancestor that has a LayoutElement and some VerticalLayoutGroup
        /// above it; that group's RectTransform is the one to rebuild.
        /// </summary>
        private static bool TryGetTodoListLayout(Transform textTransform, out LayoutElement layout, out RectTransform content)
        {
            layout = null;
            content = null;
            for (var current = textTransform; current != null; current = current.parent)
            {
                if (!IsTodoContainerName(current.name ?? string.Empty))
                {
                    continue;
                }

                var candidateLayout = current.GetComponent<LayoutElement>();
                if (candidateLayout == null)
                {
                    continue;
                }
                for (var ancestor = current.parent; ancestor != null; ancestor = ancestor.parent)
                {
                    var group = ancestor.GetComponent<VerticalLayoutGroup>();
                    if (group != null)
                    {
                        layout = candidateLayout;
                        content = group.transform as RectTransform;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Rebuilds the mesh, then moves each visible mark's quad under the Han character before it
        /// and shrinks it.
        /// </summary>
        private static void ApplyChineseEmphasisMesh(TMP_Text text)
        {
            try
            {
                text.ForceMeshUpdate(true, true);
                var info = text.textInfo;
                var changed = false;
                var localDownDirection = GetLocalTextDownDirection(text);

                // Starts at 1: a mark needs at least one character before it.
                for (var index = 1; index < info.characterCount; index++)
                {
                    var mark = info.characterInfo[index];
                    TMP_CharacterInfo baseCharacter;
                    if (mark.character != ChineseEmphasisMark || !mark.isVisible ||
                        !TryGetEmphasisBaseCharacter(info, index, out baseCharacter))
                    {
                        continue;
                    }

                    var materialIndex = mark.materialReferenceIndex;
                    var vertexIndex = mark.vertexIndex;
                    var vertices = info.meshInfo[materialIndex].vertices;
                    // A quad has four vertices; an index too close to the end of the array is
                    // skipped.
                    if (vertices == null || vertexIndex < 0 || vertexIndex + 3 >= vertices.Length)
                    {
                        continue;
                    }

                    // TMP stores each quad as bottom-left, top-left, top-right, bottom-right, so
                    // index + 2 is the top-right corner.
                    var markBottomLeft = vertices[vertexIndex];
                    var markTopRight = vertices[vertexIndex + 2];
                    var markWidth = markTopRight.x - markBottomLeft.x;
                    var markHeight = markTopRight.y - markBottomLeft.y;
                    if (markWidth <= 0f || markHeight <= 0f)
                    {
                        continue;
                    }

                    var characterSize = baseCharacter.topRight.x - baseCharacter.bottomLeft.x;
                    // A 40-wide character gives a target of 8.8; a 10×10 mark scales by 0.88, and
                    // the dot sits 9.68 below the baseline.
                    var scale = Mathf.Max(characterSize * 0.22f, 1f) / Mathf.Max(markWidth, markHeight);
                    var markCenterX = (markBottomLeft.x + markTopRight.x) * 0.5f;
                    var markCenterY = (markBottomLeft.y + markTopRight.y) * 0.5f;
                    // Horizontal centre is halfway between the character's origin and its advance.
                    var centerX = baseCharacter.origin +
                        (baseCharacter.xAdvance - baseCharacter.origin) * 0.5f;
                    var baselineSpacing = Mathf.Max(characterSize * 0.22f, 1f) * 1.1f;
                    var centerY = baseCharacter.baseLine + localDownDirection * baselineSpacing;

                    // Scale the mark's quad about its centre and move it under the base
                    // character; the UV rectangle stays unchanged.
                    for (var corner = vertexIndex; corner < vertexIndex + 4; corner++)
                    {
                        var vertex = vertices[corner];
                        vertex.x = centerX + (vertex.x - markCenterX) * scale;
                        vertex.y = centerY + (vertex.y - markCenterY) * scale;
                        vertices[corner] = vertex;
                    }
                    changed = true;
                }

                if (changed)
                {
                    // Only vertex positions changed, so only vertices are uploaded.
                    text.UpdateVertexData(TMP_VertexDataUpdateFlags.Vertices);
                }
            }
            catch (Exception error)
            {
                var plugin = _instance;
                if (plugin != null)
                {
                    plugin.Logger.LogWarning("Chinese emphasis-mark mesh update failed: " + error.Message);
                }
            }
        }

        /// <summary>
        /// Walks back over invisible characters and other marks to the character the mark follows;
        /// a visible non-Han character stops the search.
        /// </summary>
        private static bool TryGetEmphasisBaseCharacter(
            TMP_TextInfo info,
            int markIndex,
            out TMP_CharacterInfo previous)
        {
            for (var index = markIndex - 1; index >= 0; index--)
            {
                var candidate = info.characterInfo[index];
                if (!candidate.isVisible)
                {
                    continue;
                }
                if (candidate.character == ChineseEmphasisMark)
                {
                    // Skip other emphasis dots to reach the Chinese character they follow.
                    continue;
                }
                if (!IsHan(candidate.character))
                {
                    break;
                }
                previous = candidate;
                return true;
            }
            previous = default(TMP_CharacterInfo);
            return false;
        }

        // Story text can receive a scaled/rotated parent, and custom UI cameras need not
        // use -Y as down. Project the text's own up axis into the render camera's screen
        // space so the dot follows the text's orientation.
        private static float GetLocalTextDownDirection(TMP_Text text)
        {
            // With no transform, down is taken as -Y.
            if (text == null || text.transform == null)
            {
                return -1f;
            }

            var rectTransform = text.transform;
            var graphicCanvas = text.canvas;
            // Overlay canvases use a null camera, other canvases their world camera, and
            // Camera.main when none is set.
            Camera eventCamera = Camera.main;
            if (graphicCanvas != null)
            {
                if (graphicCanvas.renderMode == RenderMode.ScreenSpaceOverlay)
                {
                    eventCamera = null;
                }
                else if (graphicCanvas.worldCamera != null)
                {
                    eventCamera = graphicCanvas.worldCamera;
                }
            }
            try
            {
                // TMP's +Y mesh direction is the visual baseline-to-mean-line direction.
                var localOrigin = rectTransform.TransformPoint(Vector3.zero);
                var localUp = rectTransform.TransformPoint(Vector3.up);
                var origin = RectTransformUtility.WorldToScreenPoint(eventCamera, localOrigin);
                var up = RectTransformUtility.WorldToScreenPoint(eventCamera, localUp);
                var screenDeltaY = up.y - origin.y;
                if (Mathf.Abs(screenDeltaY) > 0.001f)
                {
                    // If the text's +Y appears upward on screen, down is -1; if flipped, +1.
                    return screenDeltaY > 0f ? -1f : 1f;
                }
            }
            catch
            {
            }
            // Fallback when projection fails or yields no vertical difference: the sign of the
            // world Y scale decides.
            return rectTransform.lossyScale.y >= 0f ? -1f : 1f;
        }

        /// <summary>
        /// Adds the text's missing dynamic glyphs to _tmpFont and returns how many were newly
        /// confirmed; any addition raises the glyph revision.
        /// </summary>
        private int EnsureTmpGlyphs(string value)
        {
            if (_tmpFont == null || string.IsNullOrEmpty(value))
            {
                return 0;
            }

            var missing = new List<char>();
            var queuedGlyphs = new HashSet<char>();
            foreach (var ch in EnumerateDynamicGlyphs(value))
            {
                if (HasTmpCharacter(ch))
                {
                    _loadedTmpGlyphs.Add(ch);
                    _reportedMissingTmpGlyphs.Remove(ch);
                    continue;
                }
                // Characters tried before are not retried, and duplicates in one text are queued
                // once.
                if (_attemptedTmpGlyphs.Contains(ch) || !queuedGlyphs.Add(ch)) continue;
                missing.Add(ch);
            }
            if (missing.Count == 0) return 0;

            if (!string.IsNullOrEmpty(_fontEngineFamily))
            {
                // Reloads the face before adding glyphs, since FontEngine holds one loaded face at
                // a time.
                var faceError = LoadSystemFontFace(_fontEngineFamily, TmpGlyphBatchSize);
                if (faceError != FontEngineError.Success)
                {
                    Logger.LogWarning("FontEngine face refresh failed: " + faceError);
                }
            }
            foreach (var ch in missing) _attemptedTmpGlyphs.Add(ch);
            AddTmpGlyphsInBatches(missing, TmpGlyphBatchSize);

            var unresolved = GetUnresolvedGlyphs(missing);
            if (unresolved.Count > 0)
            {
                // A failed 64-character batch can mean TMP rejected only part of the batch.
                // Retry the unresolved values in small groups before reporting a font gap.
                AddTmpGlyphsInBatches(unresolved, 16);
                unresolved = GetUnresolvedGlyphs(unresolved);
            }

            var added = 0;
            foreach (var ch in missing)
            {
                if (!HasTmpCharacter(ch)) continue;
                if (_loadedTmpGlyphs.Add(ch)) added++;
                _reportedMissingTmpGlyphs.Remove(ch);
            }
            ReportMissingTmpGlyphs(unresolved);
            // Raising the revision makes texts already using the font rebuild their meshes.
            if (added > 0) _tmpGlyphRevision++;
            return added;
        }

        /// <summary>
        /// Splits into batches: 150 characters at 64 give 64, 64 and 22; a failing batch is logged
        /// and the rest continue.
        /// </summary>
        private void AddTmpGlyphsInBatches(IList<char> glyphs, int batchSize)
        {
            for (var offset = 0; offset < glyphs.Count; offset += batchSize)
            {
                var count = Math.Min(batchSize, glyphs.Count - offset);
                var chars = new char[count];
                for (var index = 0; index < count; index++)
                {
                    chars[index] = glyphs[offset + index];
                }
                var batch = new string(chars);
                string missing;
                try { _tmpFont.TryAddCharacters(batch, out missing, true); }
                catch (Exception error) { Logger.LogWarning("TMP glyph batch failed: " + error.Message); }
            }
        }

        private List<char> GetUnresolvedGlyphs(IEnumerable<char> glyphs)
        {
            var unresolved = new List<char>();
            foreach (var ch in glyphs)
            {
                if (!HasTmpCharacter(ch)) unresolved.Add(ch);
            }
            return unresolved;
        }

        private int CountUnresolvedGlyphs(string value)
        {
            if (_tmpFont == null || string.IsNullOrEmpty(value)) return 0;
            var unresolved = 0;
            foreach (var ch in EnumerateDynamicGlyphs(value))
            {
                if (!HasTmpCharacter(ch)) unresolved++;
            }
            return unresolved;
        }

        /// <summary>
        /// Searches the font's fallbacks but does not try to add the character.
        /// </summary>
        private bool HasTmpCharacter(char ch)
        {
            return _tmpFont != null && _tmpFont.HasCharacter(ch, true, false);
        }

        /// <summary>
        /// Reports only characters not reported before; the sample holds up to 128 of them.
        /// </summary>
        private void ReportMissingTmpGlyphs(IEnumerable<char> glyphs)
        {
            var sample = new StringBuilder();
            var total = 0;
            foreach (var ch in glyphs)
            {
                if (!_reportedMissingTmpGlyphs.Add(ch)) continue;
                total++;
                if (sample.Length < 128) sample.Append(ch);
            }
            if (total > 0)
            {
                Logger.LogWarning("TMP font has no confirmed glyphs for " + total +
                    " Chinese characters (sample=" + sample + ", hook calls=" +
                    _fontEngineHookCalls + ", last=" + _fontEngineLastError +
                    ", src=" + _fontEngineLastSource + ")");
            }
        }

        /// <summary>
        /// Collects every dynamic-glyph character from the translation tables plus fixed UI and
        /// credit text, sorted so batches form in the same order each run.
        /// </summary>
        private static string CollectCatalogGlyphs()
        {
            var glyphs = new HashSet<char>();
            AddCatalogGlyphs(Translations.Values, glyphs);
            AddCatalogGlyphs(StoryContextTranslations.Values, glyphs);
            AddCatalogGlyphs(BookFragmentTranslations.Values, glyphs);
            AddCatalogGlyphs(DerivedBookFragmentTranslations.Values, glyphs);
            // UI, charm labels, and first-room text are not all story dictionary values.
            AddCatalogGlyphs("中文简体测试加载游戏继续退出设置音频画面或空格新的", glyphs);
            AddCatalogGlyphs(HomeAuthorCreditText, glyphs);
            var orderedGlyphs = new List<char>(glyphs);
            orderedGlyphs.Sort();
            return new string(orderedGlyphs.ToArray());
        }

        private static void AddCatalogGlyphs(IEnumerable<string> values, HashSet<char> glyphs)
        {
            foreach (var value in values)
            {
                AddCatalogGlyphs(value, glyphs);
            }
        }

        private static void AddCatalogGlyphs(string value, HashSet<char> glyphs)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            foreach (var ch in EnumerateDynamicGlyphs(value))
            {
                glyphs.Add(ch);
            }
        }

        /// <summary>
        /// Keeps objects in a loaded scene or active in the hierarchy; assets found by
        /// FindObjectsOfTypeAll are in neither and are skipped.
        /// </summary>
        private static bool IsRuntimeObject(Component c)
        {
            return c != null && c.gameObject != null && (c.gameObject.scene.isLoaded || c.gameObject.activeInHierarchy);
        }

        private static bool ContainsChineseText(string value)
        {
            if (string.IsNullOrEmpty(value)) return false;
            foreach (var ch in value) if (IsHan(ch)) return true;
            return false;
        }

        /// <summary>
        /// Also covers general punctuation U+2000–206F, CJK punctuation U+3000–303F, vertical
        /// forms, small forms and full-width forms U+FF00–FFEF.
        /// </summary>
        private static bool NeedsDynamicGlyph(char ch)
        {
            // Han characters, the middle dot and CJK, general and full-width punctuation
            // come from the Chinese font asset.
            return IsHan(ch) || ch == '\u00B7' ||
                   (ch >= '\u2000' && ch <= '\u206F') ||
                   (ch >= '\u3000' && ch <= '\u303F') ||
                   (ch >= '\uFE10' && ch <= '\uFE1F') ||
                   (ch >= '\uFE30' && ch <= '\uFE4F') ||
                   (ch >= '\uFF00' && ch <= '\uFFEF');
        }

        /// <summary>
        /// Yields each visible character that needs the Chinese font, skipping everything from
        /// '&lt;' to the next '&gt;'.
        /// </summary>
        private static IEnumerable<char> EnumerateDynamicGlyphs(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                yield break;
            }

            // Skip rich text tags; only visible characters need glyphs.
            var inRichTextTag = false;
            foreach (var ch in value)
            {
                if (!inRichTextTag && ch == '<')
                {
                    inRichTextTag = true;
                    continue;
                }
                if (inRichTextTag)
                {
                    if (ch == '>') inRichTextTag = false;
                    continue;
                }
                if (NeedsDynamicGlyph(ch)) yield return ch;
            }
        }

        /// <summary>
        /// CJK Extension A (U+3400–4DBF), unified ideographs (U+4E00–9FFF) and compatibility
        /// ideographs (U+F900–FAFF).
        /// </summary>
        private static bool IsHan(char ch)
        {
            return (ch >= '\u3400' && ch <= '\u4DBF') ||
                   (ch >= '\u4E00' && ch <= '\u9FFF') ||
                   (ch >= '\uF900' && ch <= '\uFAFF');
        }

        /// <summary>
        /// Stops the scan, removes the global fallback and every Harmony patch of this plugin, and
        /// clears the shared static state.
        /// </summary>
        private void OnDestroy()
        {
            Logger.LogInfo("Plugin OnDestroy invoked (scene=" + (gameObject == null ? "<destroyed>" : gameObject.scene.name) + ", start=" + _lifecycleStartObserved + ", update=" + _lifecycleUpdateObserved + ", canvasCallbacks=" + _canvasRuntimeCallbackCount + ", runtimeTick=" + _runtimeTickObserved + ").");
            if (_runtimeScanCoroutine != null)
            {
                try { StopCoroutine(_runtimeScanCoroutine); } catch { }
                _runtimeScanCoroutine = null;
            }
            try
            {
                var fallbacks = TMP_Settings.fallbackFontAssets;
                if (fallbacks != null && _tmpFont != null) fallbacks.Remove(_tmpFont);
            }
            catch { }
            // Removes only patches registered under this plugin's id.
            if (_harmony != null) _harmony.UnpatchAll(PluginGuid);
            _fontEngineSource = null;
            _fontEngineFamily = null;
            _fontEngineSourceId = 0;
            Translations.Clear();
            ManualTranslations.Clear();
            RuntimeDisplayTranslations.Clear();
            EvaluatedTranslations.Clear();
            FormattedTranslations.Clear();
            StoryContextTranslations.Clear();
            StoryContextKinds.Clear();
            StoryContextOverrides.Clear();
            StoryContextSources.Clear();
            StoryContextTemplates.Clear();
            MissingStoryContextWarnings.Clear();
            SavedTodoTranslations.Clear();
            AmbiguousSavedTodoTranslations.Clear();
            MissingSavedTodoWarnings.Clear();
            CaseInsensitiveTranslations.Clear();
            AmbiguousCaseInsensitiveTranslations.Clear();
            StoryNodeBindings.Clear();
            ActiveStoryDisplayContext = null;
            _storyNodeStoryProperty = null;
            _storyNodeLineNumberProperty = null;
            _storyNameProperty = null;
            _fillStoryVariablesMethod = null;
            _storyVariableEvaluationWarningLogged = false;
            _canvasRuntimeScanActive = false;
            _canvasRuntimeCallbackCount = 0;
            _storyTreeTurningPointTitleField = null;
            _storyTreeTitleWarningLogged = false;
            _charmCardTextField = null;
            _charmCardLabelWarningLogged = false;
            BookFragmentTranslations.Clear();
            DerivedBookFragmentTranslations.Clear();
            BookChoiceTextTranslations.Clear();
            ContextualTextTranslations.Clear();
            FixedCharmTranslations.Clear();
            BookFragmentsByFirstCharacter.Clear();
            PendingBookChoiceAnimations.Clear();
            DeferredBookChoiceCallbacks.Clear();
            _todoLayoutBaseHeights.Clear();
            _todoTextBaseLineSpacings.Clear();
            Logger.LogInfo("Plugin unloaded; patched text objects: " + _patchedTextObjects.Count);
        }

        /// <summary>
        /// A {0} template split into the literal text on each side of the placeholder, for source
        /// and translation.
        /// </summary>
        private sealed class FormattedTranslation
        {
            public string SourcePrefix;
            public string SourceSuffix;
            public string TranslatedPrefix;
            public string TranslatedSuffix;
        }

        /// <summary>
        /// Translated word length for AnimateWord, and whether to skip its animation because the
        /// word holds Chinese.
        /// </summary>
        private sealed class BookChoiceAnimationState
        {
            public int Length;
            public bool SkipMeshAnimation;
        }

        /// <summary>
        /// Serializable so JsonUtility can fill it; field names must match the JSON keys exactly.
        /// </summary>
        [Serializable]
        private sealed class StoryContextTranslationRecord
        {
            public string story = string.Empty;
            public int lineNumber;
            public string speaker = string.Empty;
            public string source = string.Empty;
            public string translation = string.Empty;
            public string kind = string.Empty;
            public string defaultTranslation = string.Empty;
        }

        /// <summary>
        /// Reflection fields used to read one node type; ConstantSpeaker is used when SpeakerField
        /// is null.
        /// </summary>
        private sealed class StoryNodeBinding
        {
            public FieldInfo SourceField;
            public FieldInfo SpeakerField;
            public FieldInfo BookStartTextField;
            public string ConstantSpeaker;
            public string Kind;
        }

        /// <summary>
        /// Snapshot of the running story node used for lookup; BookStartText and ChoiceName change
        /// while the node is highlighted.
        /// </summary>
        private sealed class StoryDisplayContext
        {
            public string Story;
            public int LineNumber;
            public string Speaker;
            public string Source;
            public string Kind;
            /// <summary>
            /// Rendered start text of a book choice, reused by later highlights of the same node.
            /// </summary>
            public string BookStartText;
            /// <summary>
            /// English start text, used to recognise displayed text that begins with it.
            /// </summary>
            public string BookStartTextSource;
            /// <summary>
            /// Empty until a card is highlighted; then the highlighted word.
            /// </summary>
            public string ChoiceName;
        }

        /// <summary>
        /// One run of asterisks: start index and run length.
        /// </summary>
        private sealed class AsteriskMarker
        {
            public readonly int Start;
            public readonly int Length;

            public AsteriskMarker(int start, int length)
            {
                Start = start;
                Length = length;
            }
        }
    }
}
