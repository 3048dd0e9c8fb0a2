/*
 * Turns story-file lines into the calls the game would make. Each line is split into an action, an
 * optional name and a text. Most actions build a story node on one shared Story and start it, so
 * the plugin's hooks see a node with the line's number. The rest act directly on GameScreens or on
 * the story variables.
 */
using System;
using HidingSpot.Story;

namespace BeaconPinesZH.Example
{
    /// <summary>
    /// Plays story-file lines as the game's story engine would: each line starts a node of the
    /// game stand-in or acts on a screen. The node's line number is the file's.
    /// </summary>
    public sealed class StoryPlayer
    {
        private readonly GameScreens _screens;
        private readonly Story _story;
        /// <summary>
        /// Used by a later "pick" line, so a pick needs an earlier choice line or it ends in a
        /// NullReferenceException.
        /// </summary>
        private BookChoiceNode _lastChoice;

        public StoryPlayer(GameScreens screens, string storyName)
        {
            _screens = screens;
            _story = new Story { name = storyName };
        }

        /// <summary>Called when a picked choice's animation completes.</summary>
        public event Action<string> ChoiceDone;

        public void Play(string line, int lineNumber)
        {
            // "render" is matched as the whole line and is the only action that takes no colon.
            if (line == "render")
            {
                _screens.Book.RenderPage(0);
                return;
            }
            var colon = line.IndexOf(':');
            if (colon < 0)
            {
                throw new FormatException("Line " + lineNumber + " has no ':': " + line);
            }
            // One space after the colon separates; the rest of the text is kept as written.
            var text = line.Substring(Math.Min(line.Length, colon + 2));
            // Splits the part before the colon at its first space. For "say Ana: Hi", head is
            // ["say", "Ana"], name is "Ana" and text is "Hi".
            var head = line.Substring(0, colon).Split(new[] { ' ' }, 2);
            var name = head.Length > 1 ? head[1] : null;
            switch (head[0])
            {
                case "say":
                    new StatementNode { story = _story, lineNumber = lineNumber, text = text, actorName = name }.Start();
                    break;
                case "bubble":
                    // A bubble node is started through OnStart, not Start.
                    new SetBubbleTextNode { story = _story, lineNumber = lineNumber, text = text, actorName = name }.OnStart();
                    break;
                case "todo":
                    new AddToDoNode { story = _story, lineNumber = lineNumber, text = text }.Start();
                    break;
                case "book":
                    new BookTextNode { story = _story, lineNumber = lineNumber, text = text }.Start();
                    break;
                case "choice":
                    var bar = text.IndexOf('|');
                    // Text before the first '|' is the fixed start and text after it is the
                    // sentence with its "___" blank. Without a '|', IndexOf gives -1 and Substring
                    // throws.
                    _lastChoice = new BookChoiceNode { story = _story, lineNumber = lineNumber, startText = text.Substring(0, bar), text = text.Substring(bar + 1) };
                    _lastChoice.Start();
                    break;
                case "pick":
                    // The picked word fills the blank, and ChoiceDone fires with it once
                    // AnimateWord calls back.
                    _lastChoice.OnCardHighlighted(text, () => ChoiceDone?.Invoke(text));
                    break;
                case "set":
                    // "set hero: Kai" stores "Kai" under "hero" for {hero} in later lines. Without
                    // a name the key is null and the dictionary throws.
                    TextEvaluator.Variables[name] = text;
                    break;
                case "label":
                    _screens.AddLabel(text);
                    break;
                case "legacy":
                    _screens.Legacy.text = text;
                    break;
                case "card":
                    // Cards are always shown with the Hand display type.
                    _screens.Card.Initialize(new CardInfo { charmName = text }, Card.DisplayType.Hand);
                    break;
                case "title":
                    _screens.StoryTree.Highlight(new TurningPoint { title = text }, false, false);
                    break;
                default:
                    throw new FormatException("Unknown story action at line " + lineNumber + ": " + line);
            }
        }
    }
}
