/*
 * Gives each test a temporary working directory of its own and a captured console, starts the
 * plugin or the full game on demand, and offers helpers to play sample story lines, advance
 * frames, count log text and reach private members by reflection. The constructor redirects the
 * console and directory, and Dispose puts both back and clears the story variables, so no state
 * carries into the next test. StartGame must run before PlaySample, since only it sets Player.
 */
using System;
using System.IO;
using System.Reflection;
using System.Linq;
using BeaconPinesZH.Example;
using HidingSpot.Story;
using UnityEngine;
using Xunit;

// The plugin's tables and Harmony patches are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BeaconPinesZH.Tests
{
    /// <summary>
    /// Does the mod loader's part for a test: a fresh engine and working directory, the console
    /// captured, and the plugin added to a new GameObject. Disposing destroys everything.
    /// </summary>
    public class PluginHost : IDisposable
    {
        /// <summary>
        /// Read at field initialization, before the constructor redirects anything, so Dispose
        /// restores the real writer and directory.
        /// </summary>
        private readonly TextWriter _console = Console.Out;
        private readonly string _directory = Directory.GetCurrentDirectory();
        protected readonly StringWriter Log = new StringWriter();
        protected ChineseFontPlugin Plugin;
        protected GameScreens Screens;
        protected StoryPlayer Player;
        /// <summary>
        /// Static, so the file is read once per run from the test output folder; if it is missing
        /// there, the type initializer throws.
        /// </summary>
        private static readonly string[] SampleStory = File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "opening.story"));

        public PluginHost()
        {
            StandInLoop.Reset();
            var work = Path.Combine(Path.GetTempPath(), "zh-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            Directory.SetCurrentDirectory(work);
            Console.SetOut(Log);
        }

        protected string ConfigPath
        {
            // Built from the current directory, so each test's config lands inside its own
            // temporary folder.
            get { return Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", ChineseFontPlugin.PluginGuid + ".cfg"); }
        }

        protected void WriteConfigFile(string contents)
        {
            // WriteAllText does not create folders, so BepInEx/config is made first.
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
            File.WriteAllText(ConfigPath, contents);
        }

        protected ChineseFontPlugin StartPlugin()
        {
            Plugin = new GameObject("BepInEx_Manager").AddComponent<ChineseFontPlugin>();
            StandInLoop.RunFrame(0.02f);
            return Plugin;
        }

        /// <summary>The game's screens, then the plugin, as the start joins them.</summary>
        protected void StartGame()
        {
            Screens = new GameScreens();
            Player = new StoryPlayer(Screens, "Stories/opening");
            StartPlugin();
        }

        /// <summary>Plays the sample story's line that starts with the text, with its line number.</summary>
        protected void PlaySample(string start)
        {
            var index = Array.FindIndex(SampleStory, line => line.StartsWith(start, StringComparison.Ordinal));
            Player.Play(SampleStory[index], index + 1);
        }

        protected void RunSeconds(float seconds)
        {
            StandInLoop.RunFor(seconds, 0.05f);
        }

        protected int Count(string text)
        {
            var log = Log.ToString();
            var count = 0;
            // The search resumes one character past each match, so overlaps count: "aa" appears
            // twice in "aaa".
            for (var index = log.IndexOf(text, StringComparison.Ordinal); index >= 0; index = log.IndexOf(text, index + 1, StringComparison.Ordinal))
            {
                count++;
            }
            return count;
        }

        protected static object Call(object target, string method, params object[] arguments)
        {
            // A Type target means a static call, invoked with a null instance; GetMethod returns
            // null for an unknown name and throws on overloads.
            var type = target as Type ?? target.GetType();
            var found = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
            return found.Invoke(target is Type ? null : target, arguments);
        }

        protected static T Static<T>(string field)
        {
            return (T)typeof(ChineseFontPlugin).GetField(field, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }

        public virtual void Dispose()
        {
            StandInLoop.Reset();
            TextEvaluator.Variables.Clear();
            Console.SetOut(_console);
            Directory.SetCurrentDirectory(_directory);
        }
    }
}
