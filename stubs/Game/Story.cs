// Stand-in for the game's story nodes (namespace HidingSpot.Story): each node shows its text
// through the game's display classes, as the plugin's hooks expect. No story engine: the host
// makes a node and calls its start. Every hooked method is NoInlining, so a patch always runs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

namespace HidingSpot.Story
{
    public class Story
    {
        /// <summary>The story's resource path, such as "Stories/opening".</summary>
        public string name { get; set; }
    }

    public abstract class Node
    {
        public Story story { get; set; }
        public int lineNumber { get; set; }

        protected static T Find<T>() where T : class
        {
            return Resources.FindObjectsOfTypeAll<T>().FirstOrDefault();
        }
    }

    public static class TextEvaluator
    {
        /// <summary>The story variables, set by the story (stand-in only: set by the host).</summary>
        public static readonly Dictionary<string, string> Variables = new Dictionary<string, string>();

        /// <summary>Fills {name} from the story variables; an unknown name stays as written.</summary>
        public static string FillVariables(string text, bool fillAll)
        {
            return Regex.Replace(text, @"\{([^{}]+)\}", match =>
            {
                string value;
                return Variables.TryGetValue(match.Groups[1].Value, out value) ? value : match.Value;
            });
        }
    }

    public class StatementNode : Node
    {
        public string text;
        public string actorName;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            Find<DialogBox>().SetText(TextEvaluator.FillVariables(text, true), actorName, "", false);
        }
    }

    public class SetBubbleTextNode : Node
    {
        public string text;
        public string actorName;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStart()
        {
            Find<TextBubble>().ShowText(TextEvaluator.FillVariables(text, true), false);
        }
    }

    public class AddToDoNode : Node
    {
        public string text;

        /// <summary>Shows the popup and saves the evaluated text, line breaks resolved, as a row.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            var evaluated = TextEvaluator.FillVariables(text, true);
            Find<ToDoPopup>().ShowAddToDo(evaluated);
            Find<ToDoList>().AddRow(evaluated.Replace("<line>", "\n"));
        }
    }

    public class BookTextNode : Node
    {
        public string text;
        public int page;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            UpdateWorldState();
            Find<Book>().SetText(page, text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateWorldState()
        {
            Find<World>().SetPageText(page, text);
        }
    }

    public class BookChoiceNode : Node
    {
        public string text;
        public string startText = string.Empty;
        public int page;
        /// <summary>The length AnimateWord last animated (stand-in only).</summary>
        public int animatedLength = -1;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start()
        {
            Find<Book>().SetText(page, startText + text);
        }

        /// <summary>Redraws with the choice in the ink font, then animates the word.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCardHighlighted(string choice, Action done)
        {
            Find<Book>().SetText(page, startText + text.Replace("___", "<font=ink_font>" + choice + "</font>"));
            AnimateWord(startText.Length + text.IndexOf("___", StringComparison.Ordinal), choice.Length, done);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AnimateWord(int start, int length, Action done)
        {
            animatedLength = length;
            if (done != null)
            {
                done();
            }
        }
    }
}
