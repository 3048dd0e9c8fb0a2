// Stand-in for the game's display classes that the plugin hooks by name (dialogue box, bubble,
// to-do popup and list, book, world, story tree, charm card): each puts its text on a TMP text the
// host wires up. Every hooked method is NoInlining, so a patch always runs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DialogBox : MonoBehaviour
{
    public TMP_Text text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string value, string actorName, string portrait, bool instant)
    {
        text.text = value;
    }
}

public class TextBubble : MonoBehaviour
{
    public TMP_Text text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowText(string value, bool instant)
    {
        text.text = value;
    }
}

public class ToDoPopup : MonoBehaviour
{
    public TMP_Text text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowAddToDo(string value)
    {
        text.text = value;
    }
}

/// <summary>The saved to-do list: a row named "todo" with a LayoutElement a to-do.</summary>
public class ToDoList : MonoBehaviour
{
    public float rowHeight = 60f;
    public float rowWidth = 400f;
    public TMP_FontAsset font;

    public TMP_Text AddRow(string value)
    {
        var row = new GameObject("todo");
        row.transform.SetParent(transform, false);
        row.AddComponent<LayoutElement>().preferredHeight = rowHeight;
        var label = new GameObject("label").AddComponent<TextMeshProUGUI>();
        label.transform.SetParent(row.transform, false);
        label.rectTransform.sizeDelta = new Vector2(rowWidth, rowHeight);
        label.font = font;
        label.text = value;
        return label;
    }
}

/// <summary>The book's text on its pages, drawn through the TextAnimator beside it.</summary>
public class Book : MonoBehaviour
{
    public readonly Dictionary<int, string> pages = new Dictionary<int, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(int page, string value)
    {
        pages[page] = value;
        GetComponent<TextAnimator>().SetText(value);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddText(int page, string value)
    {
        string current;
        pages[page] = (pages.TryGetValue(page, out current) ? current : string.Empty) + value;
        GetComponent<TextAnimator>().AddText(value, false);
    }

    /// <summary>Draws the page's text mesh again as it stands.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RenderPage(int page)
    {
        GetComponent<TextAnimator>().textMesh.ForceMeshUpdate(false, false);
    }
}

/// <summary>The world state's copy of the book pages.</summary>
public class World : MonoBehaviour
{
    public readonly Dictionary<int, string> pages = new Dictionary<int, string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPageText(int page, string value)
    {
        pages[page] = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddPageText(int page, string value)
    {
        string current;
        pages[page] = (pages.TryGetValue(page, out current) ? current : string.Empty) + value;
    }
}

public class TextAnimator : MonoBehaviour
{
    public TMP_Text textMesh;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetText(string value)
    {
        textMesh.text = value;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddText(string value, bool instant)
    {
        textMesh.text += value;
    }
}

public class TurningPoint
{
    public string title;
}

public class StoryTree : MonoBehaviour
{
    public TMP_Text turningPointTitle;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Highlight(TurningPoint turningPoint, bool instant, bool playSound)
    {
        turningPointTitle.text = turningPoint.title;
    }
}

public class CardInfo
{
    public string charmName;
}

public class Card : MonoBehaviour
{
    public enum DisplayType
    {
        Hand,
        Preview
    }

    public TMP_Text text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(CardInfo info, DisplayType displayType)
    {
        text.text = info.charmName;
    }
}
