/*
 * Checks the Harmony hooks on story nodes, the dialogue box, book pages, charm cards and the
 * story-tree title. While a story node runs, it sets a context made of story, line, speaker and
 * kind. Text shown under a context that matches a catalog record is replaced by that record's
 * translation. Text shown for another speaker or kind keeps its English, and a missing record logs
 * one warning. PlaySample and Player.Play drive the game's nodes, and the Dialogue and Page
 * properties read what ended up on screen.
 */
using System;
using HarmonyLib;
using HidingSpot.Story;
using UnityEngine;
using UnityEngine.TextCore.LowLevel;
using Xunit;

namespace BeaconPinesZH.Tests
{
    /// <summary>Story lines, book pages, charm cards and turning points.</summary>
    public class GameHookTests : PluginHost
    {
        /// <summary>
        /// This guard stops the postfix from recursing, since the SetText call inside it would
        /// trigger the postfix again. The test resets it before patching.
        /// </summary>
        private static bool _echoed;

        // Test-only postfix: the dialogue box shows a second line for another speaker while the
        // first speaker's node runs.
        private static void EchoForAnotherSpeaker(DialogBox __instance)
        {
            if (_echoed)
            {
                return;
            }
            _echoed = true;
            // The second line is shown under Gran's name while Luka's statement node is still
            // running.
            __instance.SetText("Morning, Gran!", "Gran", "", false);
        }

        private string Dialogue
        {
            get { return Screens.DialogBox.text.text; }
        }

        private string Page
        {
            get { return Screens.Book.GetComponent<TextAnimator>().textMesh.text; }
        }

        [Fact]
        public void StoryLinesShowTheirContextTranslation()
        {
            StartGame();
            PlaySample("say Luka: Morning");
            Assert.Equal("奶奶，早上好！", Dialogue);
            // The book variable is set first, so the translation of Gran's line includes that
            // book's title.
            PlaySample("set holding_book: The 5");
            PlaySample("say Gran: You're");
            Assert.Equal("你又在读《成功的五大支柱》？", Dialogue);
            PlaySample("bubble Rolo");
            Assert.Equal("嘘，这边！", Screens.Bubble.text.text);
            PlaySample("todo:");
            // The source <line> becomes a newline, the emphasised word gets a dot below after each
            // character, and the quotes are swapped for Chinese quotes.
            Assert.Equal("“找到旧\u0323棚\u0323屋\u0323\n后面的钥匙”", Screens.ToDoPopup.text.text);
        }

        [Fact]
        public void AnOverrideBeatsAnExpandedManualEntryWhileADefaultYieldsToIt()
        {
            StartGame();
            PlaySample("set holding_book: Natural");
            // The explicit line number 18 ties this expanded text to the catalog's override record
            // for Gran's line, which wins over the manual entry.
            Player.Play("say Gran: You're reading {holding_book} again?", 18);
            Assert.Equal("你又在翻那本《自然摄影》第五卷？", Dialogue);
            // The override's own {holding_book} is filled by the game's evaluator.
            PlaySample("say Luka: You're");
            Assert.Equal("又在看Natural Photography Volume 5啊？", Dialogue);
        }

        [Fact]
        public void AMissingEntryKeepsTheEnglishAndWarnsOnce()
        {
            StartGame();
            // Playing the same missing line twice still produces a single warning for that
            // context.
            PlaySample("say Luka: I never");
            PlaySample("say Luka: I never");
            // Same source, line and kind, but the catalog records another speaker.
            Player.Play("say Gran: Morning, Gran!", 14);

            Assert.Equal("Morning, Gran!", Dialogue);
            // The warning names the full context. A record for the same story, line and kind under
            // another speaker does not count as a match.
            Assert.Equal(1, Count("Missing exact story context translation; leaving source text unchanged: story=opening, line=22, speaker=Luka, kind=statement"));
            Assert.Equal(1, Count("line=14, speaker=Gran"));
        }

        [Fact]
        public void ADisplayForAnotherSpeakerOrKindIsLeftAlone()
        {
            StartGame();
            // A separate Harmony id lets UnpatchAll remove only the echo patch and leave the
            // plugin's hooks in place.
            var harmony = new Harmony("tests.echo");
            _echoed = false;
            harmony.Patch(AccessTools.Method(typeof(DialogBox), "SetText"), postfix: new HarmonyMethod(typeof(GameHookTests), nameof(EchoForAnotherSpeaker)));
            try
            {
                PlaySample("say Luka: Morning");
            }
            finally
            {
                // The echo patch is removed in finally so it cannot outlive this test even if Play
                // throws.
                harmony.UnpatchAll("tests.echo");
            }
            // The echoed line stays in English because the running node's context is for Luka.
            Assert.Equal("Morning, Gran!", Dialogue);

            // An English word animates, and its callback runs inside the book choice's context.
            PlaySample("choice:");
            // The handler is subscribed after the choice sample and before the pick, so it runs
            // inside the pick's book-choice context.
            Player.ChoiceDone += word =>
            {
                Screens.DialogBox.SetText("Morning, Gran!", "Luka", "", false);
                Screens.ToDoPopup.ShowAddToDo("\"Find the key<line>behind the old shed\"");
            };
            // "zzz" has no Chinese variant, so the word animates and the handler fires during the
            // choice.
            Player.Play("pick: zzz", 27);
            Assert.Equal("Morning, Gran!", Dialogue);
            // Under the book choice's context, the to-do text keeps its raw markup and quotes.
            Assert.Equal("\"Find the key<line>behind the old shed\"", Screens.ToDoPopup.text.text);
        }

        [Fact]
        public void ANodeThatThrowsStillRestoresTheOuterContext()
        {
            StartGame();
            // With the dialogue box gone, the say node throws partway through its run.
            UnityEngine.Object.Destroy(Screens.DialogBox);

            Assert.Throws<NullReferenceException>(() => PlaySample("say Luka: Morning"));
            Screens.Bubble.ShowText("Morning, Gran!", false);
            // The bubble text stays English, which shows that the throwing node's context did not
            // leak into the next display.
            Assert.Equal("Morning, Gran!", Screens.Bubble.text.text);
        }

        [Fact]
        public void BookPagesShowTranslatedTextChoicesAndTheIntroductionWrapped()
        {
            StartGame();
            PlaySample("book: Impressive");
            // Half a second of frames lets the page render before it is read.
            RunSeconds(0.5f);
            Assert.Equal("厉害。你成功度过了第一个<color=#68489F><b>转折点</b></color>，没闹出太大的乱子。", Page);
            Assert.True(Screens.Book.GetComponent<TextAnimator>().textMesh.enableWordWrapping);
            Assert.Equal(Color.black, Screens.Book.GetComponent<TextAnimator>().textMesh.color);
            // The game's stored page text matches what the mesh shows.
            Assert.Equal(Page, Resources.FindObjectsOfTypeAll<World>()[0].pages[0]);

            PlaySample("choice:");
            // The blank stays in place until a pick. "hum" is inserted in the ink font, and "weep"
            // swaps in a whole alias sentence.
            Assert.Equal("故事开始了。没有人知道结局。 你感到___。", Page);
            PlaySample("pick: hum");
            Assert.Equal("故事开始了。没有人知道结局。 你感到<font=ink_font>哼唱</font>。", Page);
            PlaySample("pick: weep");
            Assert.Equal("故事开始了。没有人知道结局。 你忍不住想哭。", Page);
        }

        [Fact]
        public void AChineseChoiceWordSkipsTheAnimationAndCompletesOnTheNextTick()
        {
            StartGame();
            var done = 0;
            Player.ChoiceDone += word => done++;
            var node = new BookChoiceNode { story = new Story { name = "opening" }, lineNumber = 26, text = "You feel ___." };
            node.Start();
            // A word with a Chinese variant sets the animated length to -1, and the counter does
            // not move until one frame has run.
            node.OnCardHighlighted("hum", () => done++);
            Assert.Equal(-1, node.animatedLength);
            Assert.Equal(0, done);
            StandInLoop.RunFrame(0.02f);
            Assert.Equal(1, done);

            node.OnCardHighlighted("zzz", () => done++);
            // An English word animates over its three letters, and the counter reaches 2 without
            // any frame being run.
            Assert.Equal(3, node.animatedLength);
            Assert.Equal(2, done);
        }

        [Fact]
        public void FragmentsAndChoiceVariantsSpliceLongestFirstKeepingUnmatchedCharacters()
        {
            StartGame();
            var animator = Screens.Book.GetComponent<TextAnimator>();
            // Traced: "The end." and "Or is it?" are translated with the newline between them
            // kept. "The end!" has no fragment and stays English. The two longer sentences are
            // spliced together with their separating space kept.
            animator.SetText("The end.\nOr is it? The end! The story begins. Nobody knows how it ends.");

            Assert.Equal("结束了。\n真的吗？ The end! 故事开始了。没有人知道结局。", animator.textMesh.text);
            // Book-choice variants: the word in the ink font, and the alias's whole sentence.
            animator.SetText("You feel <font=ink_font>hum</font>.");
            Assert.Equal("你感到<font=ink_font>哼唱</font>。", animator.textMesh.text);
            // Appended text is translated as it is added, and the already translated text stays as
            // it was.
            animator.AddText(" You feel tickles.", false);
            Assert.Equal("你感到<font=ink_font>哼唱</font>。 你觉得浑身发痒。", animator.textMesh.text);
        }

        [Fact]
        public void RenderingThePageTranslatesItInTheConfiguredColour()
        {
            // #336699 is (51, 102, 153), which is the blue checked below.
            WriteConfigFile("[Book]\nTextColor = #336699\n");
            // With no families installed, the Chinese font cannot load at start.
            FontEngine.InstalledFamilies.Clear();
            StartGame();
            var page = Screens.Book.GetComponent<TextAnimator>().textMesh;
            var blue = new Color(51 / 255f, 102 / 255f, 153 / 255f, 1f);
            page.text = "Chapter One";

            // Before the Chinese font loads, the page is translated and coloured in its own font.
            Screens.Book.RenderPage(0);
            Assert.Equal("第一章", page.text);
            Assert.Equal(blue, page.color);
            Assert.Same(Screens.EnglishFont, page.font);

            FontEngine.InstalledFamilies.Add("Noto Sans SC");
            // The retry at one second finds the newly installed family.
            RunSeconds(1.1f);
            // The font and text are reset to English, so the second render is checked from the
            // same starting state.
            page.font = Screens.EnglishFont;
            page.text = "Chapter One";
            Screens.Book.RenderPage(0);
            Assert.Equal("第一章", page.text);
            Assert.Equal(blue, page.color);
            Assert.Equal("BeaconPinesZH TMP Noto Sans SC", page.font.name);
        }

        [Fact]
        public void CharmCardLabelsAreTranslatedInAnyCase()
        {
            StartGame();
            PlaySample("card: Weep");
            Assert.Equal("哭泣", Screens.Card.text.text);
            // The uppercase label matches the same entry, so card lookup ignores case.
            Player.Play("card: HUM", 1);
            Assert.Equal("哼唱", Screens.Card.text.text);
            Assert.Equal("BeaconPinesZH TMP Noto Sans SC", Screens.Card.text.font.name);
        }

        [Fact]
        public void TheTurningPointTitleIsTranslated()
        {
            FontEngine.InstalledFamilies.Clear();
            StartGame();
            var title = Screens.StoryTree.turningPointTitle;
            PlaySample("title:");
            Assert.Equal("岔路口", title.text);
            // Before the Chinese font loads, only the text changes.
            Assert.Same(Screens.EnglishFont, title.font);

            FontEngine.InstalledFamilies.Add("Noto Sans SC");
            RunSeconds(1.1f);
            PlaySample("title:");
            Assert.Equal("岔路口", title.text);
            Assert.Equal("BeaconPinesZH TMP Noto Sans SC", title.font.name);
        }
    }
}
