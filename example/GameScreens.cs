/*
 * Builds the scene the example runs against. It makes one Canvas with a child object for each game
 * display, gives each display a TextMeshPro label, and keeps references for StoryPlayer and
 * Program. Every label is created through AddText, so each starts with the same English TMP font
 * asset. Later lines add menu labels through AddLabel under the "menu" child.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UIText = UnityEngine.UI.Text;

namespace BeaconPinesZH.Example
{
    /// <summary>
    /// The game's part of the start: its screens, built from the game stand-in with the object
    /// names the plugin reads, each text in the game's own English fonts.
    /// </summary>
    public sealed class GameScreens
    {
        public readonly TMP_FontAsset EnglishFont = new TMP_FontAsset { name = "LiberationSans SDF" };
        public readonly Transform Canvas;
        public readonly TMP_Text HomeHint;
        public readonly UIText Legacy;
        public readonly DialogBox DialogBox;
        public readonly TextBubble Bubble;
        public readonly ToDoPopup ToDoPopup;
        public readonly ToDoList ToDoList;
        public readonly Book Book;
        public readonly StoryTree StoryTree;
        public readonly Card Card;
        private readonly Transform _menu;

        public GameScreens()
        {
            var canvas = new GameObject("Canvas").AddComponent<Canvas>();
            Canvas = canvas.transform;
            // This label sits at Canvas/home/hint and, unlike the other labels, starts with text,
            // so it is already on screen before any story line is played.
            HomeHint = AddText(Child(Child(Canvas, "home"), "hint"), "text - or", "or");
            _menu = Child(Canvas, "menu");
            Legacy = Child(Canvas, "legacy label").gameObject.AddComponent<UIText>();
            Legacy.font = new Font { name = "Arial" };
            DialogBox = Child(Canvas, "dialog box").gameObject.AddComponent<DialogBox>();
            DialogBox.text = AddText(DialogBox.transform, "text", string.Empty);
            Bubble = Child(Canvas, "bubble").gameObject.AddComponent<TextBubble>();
            Bubble.text = AddText(Bubble.transform, "text", string.Empty);
            ToDoPopup = Child(Canvas, "todo popup").gameObject.AddComponent<ToDoPopup>();
            ToDoPopup.text = AddText(ToDoPopup.transform, "text", string.Empty);
            var list = Child(Canvas, "todo list").gameObject;
            list.AddComponent<VerticalLayoutGroup>();
            ToDoList = list.AddComponent<ToDoList>();
            ToDoList.font = EnglishFont;
            Book = Child(Canvas, "book").gameObject.AddComponent<Book>();
            // The animator has to sit on the Book's own object, because Book finds it with
            // GetComponent there. The label it drives lives on a "camera text" child.
            Book.gameObject.AddComponent<TextAnimator>().textMesh = AddText(Child(Book.transform, "camera text"), "page", string.Empty);
            // World sits outside the canvas and has no reference kept here. Story nodes locate it
            // by type when they need it.
            new GameObject("world").AddComponent<World>();
            StoryTree = Child(Canvas, "story tree").gameObject.AddComponent<StoryTree>();
            StoryTree.turningPointTitle = AddText(StoryTree.transform, "title", string.Empty);
            Card = Child(Canvas, "card").gameObject.AddComponent<Card>();
            Card.text = AddText(Card.transform, "label", string.Empty);
        }

        /// <summary>A new menu label showing the text.</summary>
        public TMP_Text AddLabel(string text)
        {
            // childCount is read before the new child is parented. With two labels already
            // present, the new one is named "label 3".
            return AddText(_menu, "label " + (_menu.childCount + 1), text);
        }

        private static Transform Child(Transform parent, string name)
        {
            var child = new GameObject(name).transform;
            // Passing false keeps the child's local position, rotation and scale as they were,
            // instead of adjusting them to preserve the world transform.
            child.SetParent(parent, false);
            return child;
        }

        private TMP_Text AddText(Transform parent, string name, string text)
        {
            var label = Child(parent, name).gameObject.AddComponent<TextMeshProUGUI>();
            label.font = EnglishFont;
            label.text = text;
            return label;
        }
    }
}
