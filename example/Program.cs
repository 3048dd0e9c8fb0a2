/*
 * Drives a scripted run of the plugin and prints what ends up on screen. It builds GameScreens,
 * loads the plugin component, then hands each story line to StoryPlayer. After the start and after
 * every line, it runs the frame loop and prints each TMP or legacy UI text whose content, font or
 * colour differs from its last print. The Shown dictionary carries that comparison state between
 * passes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UIText = UnityEngine.UI.Text;

namespace BeaconPinesZH.Example
{
    /// <summary>
    /// The start: builds the game's screens, adds the plugin as the mod loader does, plays a story
    /// file line by line and prints each text that changed on screen, then unloads the plugin.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Length of one frame step in seconds, used in every loop run.
        /// </summary>
        private const float FrameSeconds = 0.05f;
        // Past the longest scan interval the plugin allows.
        private const float SecondsAfterLine = 5.1f;
        /// <summary>
        /// Maps a text component's instance ID to the string it was last printed with, combining
        /// value, font and colour.
        /// </summary>
        private static readonly Dictionary<int, string> Shown = new Dictionary<int, string>();

        public static int Main(string[] args)
        {
            var storyPath = args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "opening.story");
            var screens = new GameScreens();
            // Removing the extension gives the story its name. For example, "data/opening.story"
            // becomes "data/opening".
            var player = new StoryPlayer(screens, Path.ChangeExtension(storyPath, null));
            player.ChoiceDone += word => Console.WriteLine("  choice '" + word + "' animation done");
            // The plugin is added after the screens exist, and the loop runs once before the first
            // line. This lets the starting texts be printed as the plugin leaves them.
            var plugin = new GameObject("BepInEx_Manager").AddComponent<ChineseFontPlugin>();
            StandInLoop.RunFor(SecondsAfterLine, FrameSeconds);
            PrintChanges();

            var lines = File.ReadAllLines(storyPath);
            for (var index = 0; index < lines.Length; index++)
            {
                // Blank and "#" lines are skipped, but index still advances, so index + 1 stays
                // the line number in the file. The "#" test runs on the untrimmed line, so an
                // indented "#" line is played.
                if (lines[index].Trim().Length == 0 || lines[index].StartsWith("#"))
                {
                    continue;
                }
                Console.WriteLine("> " + lines[index]);
                player.Play(lines[index], index + 1);
                StandInLoop.RunFor(SecondsAfterLine, FrameSeconds);
                PrintChanges();
            }
            // Destroying the plugin's GameObject ends the run with the plugin unloaded.
            UnityEngine.Object.Destroy(plugin.gameObject);
            return 0;
        }

        private static void PrintChanges()
        {
            // FindObjectsOfTypeAll also returns inactive objects, so hidden labels are compared as
            // well.
            foreach (var text in Resources.FindObjectsOfTypeAll<TMP_Text>())
            {
                if (Print(text, text.text, text.font == null ? "-" : text.font.name, text.color))
                {
                    PrintEmphasisMark(text);
                    var row = text.transform.parent.GetComponent<LayoutElement>();
                    if (row != null)
                    {
                        Console.WriteLine("    row height " + row.preferredHeight + ", line spacing " + text.lineSpacing);
                    }
                }
            }
            foreach (var text in Resources.FindObjectsOfTypeAll<UIText>())
            {
                Print(text, text.text, text.font == null ? "-" : text.font.name, text.color);
            }
        }

        /// <summary>Prints the text with its path and font when it changed since last printed.</summary>
        private static bool Print(Component text, string value, string font, Color color)
        {
            var shown = value + " [" + font + "] " + color;
            string before;
            // Empty texts are neither printed nor recorded. A text that goes back to empty and
            // then returns to its earlier value therefore prints nothing.
            if (value.Length == 0 || (Shown.TryGetValue(text.GetInstanceID(), out before) && before == shown))
            {
                return false;
            }
            Shown[text.GetInstanceID()] = shown;
            var path = text.name;
            for (var parent = text.transform.parent; parent != null; parent = parent.parent)
            {
                path = parent.name + "/" + path;
            }
            // Line breaks are shown escaped so that each text stays on one output line. The colour
            // appears only when it is not white.
            Console.WriteLine("  " + path + ": " + value.Replace("\n", "\\n") + "  [" + font + (color != Color.white ? ", " + color : string.Empty) + "]");
            return true;
        }

        /// <summary>Where the first emphasis mark sits against the character it marks.</summary>
        private static void PrintEmphasisMark(TMP_Text text)
        {
            var info = text.textInfo;
            var marks = info.characterInfo.Take(info.characterCount).ToList();
            // U+0323 is the combining dot below. Index -1 means no visible mark was found, and
            // index 0 means there is no character before it to compare with.
            var index = marks.FindIndex(character => character.character == '\u0323' && character.isVisible);
            if (index < 1)
            {
                return;
            }
            // In a TMP character quad, vertex 0 is bottom-left and vertex 2 is top-right, so their
            // midpoint is the mark's centre. Only the first mesh (the first material) is read.
            var vertices = info.meshInfo[0].vertices;
            var mark = marks[index];
            var marked = marks[index - 1];
            Console.WriteLine("    emphasis mark under '" + marked.character + "': centre (" +
                (vertices[mark.vertexIndex].x + vertices[mark.vertexIndex + 2].x) / 2 + ", " +
                (vertices[mark.vertexIndex].y + vertices[mark.vertexIndex + 2].y) / 2 + "), character centre x " +
                (marked.origin + marked.xAdvance) / 2 + ", baseline " + marked.baseLine);
        }
    }
}
