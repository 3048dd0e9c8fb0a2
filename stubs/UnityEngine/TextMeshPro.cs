// Stand-in for TextMesh Pro (namespace TMPro): font assets that fill from the stand-in FontEngine,
// and text components whose mesh update lays the visible characters out on a baseline and fills
// textInfo. No rendering and no word-wrapped mesh; GetPreferredValues wraps to measure height.
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace TMPro
{
    public enum AtlasPopulationMode
    {
        Static,
        Dynamic
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis,
        Masking,
        Truncate
    }

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Left = 513,
        Center = 514
    }

    public enum TMP_VertexDataUpdateFlags
    {
        None = 0,
        Vertices = 1,
        Uv0 = 2,
        All = 255
    }

    public class TMP_Character
    {
        public TMP_Character(uint unicode, TMP_FontAsset fontAsset, Glyph glyph)
        {
            this.unicode = unicode;
            this.fontAsset = fontAsset;
            this.glyph = glyph;
        }

        public uint unicode { get; set; }
        public TMP_FontAsset fontAsset { get; set; }
        public Glyph glyph { get; set; }
    }

    public class TMP_FontAsset : Object
    {
        private Font _sourceFont;

        public FaceInfo faceInfo { get; set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; }
        public bool isMultiAtlasTexturesEnabled { get; set; }
        public Material material { get; set; }
        public List<Glyph> glyphTable { get; } = new List<Glyph>();
        public List<TMP_Character> characterTable { get; } = new List<TMP_Character>();
        public Dictionary<uint, TMP_Character> characterLookupTable { get; } = new Dictionary<uint, TMP_Character>();
        public List<TMP_FontAsset> fallbackFontAssetTable { get; set; }

        /// <summary>Loads the face through FontEngine.LoadFontFace(font, size); null when that fails.</summary>
        public static TMP_FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode atlasPopulationMode, bool enableMultiAtlasSupport)
        {
            // atlasPadding, renderMode, atlasWidth and atlasHeight are ignored and no atlas
            // texture is made, whereas TextMesh Pro builds the atlas from them.
            if (FontEngine.LoadFontFace(font, samplingPointSize) != FontEngineError.Success)
            {
                return null;
            }
            return new TMP_FontAsset
            {
                _sourceFont = font,
                name = font.name + " SDF",
                faceInfo = new FaceInfo { pointSize = samplingPointSize, lineHeight = samplingPointSize * 1.2f },
                atlasPopulationMode = atlasPopulationMode,
                isMultiAtlasTexturesEnabled = enableMultiAtlasSupport,
                material = new Material { name = font.name + " Material" }
            };
        }

        /// <summary>
        /// Loads the face again, then adds a glyph and a character for each character the face has;
        /// the others come back in missingCharacters.
        /// </summary>
        public bool TryAddCharacters(string characters, out string missingCharacters, bool includeFontFeatures)
        {
            // Static assets are not refused here; TextMesh Pro declines to add characters to a
            // font asset whose population mode is Static.
            if (_sourceFont == null || FontEngine.LoadFontFace(_sourceFont, faceInfo.pointSize) != FontEngineError.Success)
            {
                missingCharacters = characters;
                return false;
            }
            var missing = new StringBuilder();
            foreach (var character in characters)
            {
                GlyphMetrics metrics;
                if (characterLookupTable.ContainsKey(character))
                {
                    continue;
                }
                if (!FontEngine.TryGetGlyphMetrics(character, out metrics))
                {
                    missing.Append(character);
                    continue;
                }
                // The glyph rect always starts at 0,0 because nothing is packed into an atlas, and
                // includeFontFeatures is ignored.
                var glyph = new Glyph((uint)glyphTable.Count + 1, metrics, new GlyphRect(0, 0, (int)metrics.width, (int)metrics.height), 1f, 0);
                glyphTable.Add(glyph);
                var added = new TMP_Character(character, this, glyph);
                characterTable.Add(added);
                characterLookupTable[character] = added;
            }
            missingCharacters = missing.ToString();
            return missing.Length == 0;
        }

        public bool HasCharacter(int character)
        {
            return characterLookupTable.ContainsKey((uint)character);
        }

        public bool HasCharacter(char character, bool searchFallbacks, bool tryAddCharacter)
        {
            string missing;
            if (characterLookupTable.ContainsKey(character) ||
                (tryAddCharacter && atlasPopulationMode == AtlasPopulationMode.Dynamic && TryAddCharacters(character.ToString(), out missing, false)))
            {
                return true;
            }
            if (searchFallbacks && fallbackFontAssetTable != null)
            {
                foreach (var fallback in fallbackFontAssetTable)
                {
                    if (fallback != this && fallback.HasCharacter(character, true, tryAddCharacter))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>Rebuilds the lookup table from characterTable.</summary>
        public void ReadFontAssetDefinition()
        {
            characterLookupTable.Clear();
            foreach (var character in characterTable)
            {
                characterLookupTable[character.unicode] = character;
            }
        }
    }

    public static class TMP_Settings
    {
        public static List<TMP_FontAsset> fallbackFontAssets { get; } = new List<TMP_FontAsset>();
    }

    public struct TMP_CharacterInfo
    {
        public char character;
        public bool isVisible;
        public int vertexIndex;
        public int materialReferenceIndex;
        public float origin;
        public float xAdvance;
        public float baseLine;
        public Vector3 bottomLeft;
        public Vector3 topRight;
    }

    public struct TMP_MeshInfo
    {
        public Vector3[] vertices;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public TMP_MeshInfo[] meshInfo = { new TMP_MeshInfo { vertices = new Vector3[0] } };
    }

    public abstract class TMP_Text : MonoBehaviour
    {
        private string _text = string.Empty;

        public string text
        {
            get { return _text; }
            set
            {
                _text = value;
                havePropertiesChanged = true;
            }
        }

        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public bool havePropertiesChanged { get; set; }
        public bool enableWordWrapping { get; set; }
        public bool enableAutoSizing { get; set; }
        public float fontSize { get; set; } = 36f;
        public float lineSpacing { get; set; }
        public TextOverflowModes overflowMode { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public TMP_TextInfo textInfo { get; private set; } = new TMP_TextInfo();

        public RectTransform rectTransform
        {
            get { return (RectTransform)transform; }
        }

        /// <summary>The nearest Canvas above the text.</summary>
        public Canvas canvas
        {
            get { return GetComponentInParent<Canvas>(); }
        }

        /// <summary>
        /// Lays the visible characters (rich-text tags skipped) out on a baseline from x = 0, each
        /// advancing by its glyph's advance at fontSize; a line break starts the next line below.
        /// Each visible character gets four vertices: bottom-left, top-left, top-right, bottom-right.
        /// </summary>
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing)
        {
            // Both arguments, the rect size, alignment, word wrapping, auto-sizing and overflow
            // mode are ignored; TextMesh Pro skips inactive objects unless ignoreActiveState is
            // true and places lines inside the rect by alignment.
            var characters = new List<TMP_CharacterInfo>();
            var vertices = new List<Vector3>();
            var x = 0f;
            var baseline = 0f;
            foreach (var character in VisibleCharacters(_text))
            {
                var info = new TMP_CharacterInfo { character = character, origin = x, baseLine = baseline };
                TMP_Character found;
                if (character == '\n')
                {
                    characters.Add(info);
                    x = 0f;
                    baseline -= LineHeight;
                    continue;
                }
                var advance = Advance(character, out found);
                if (found != null)
                {
                    var scale = fontSize / found.fontAsset.faceInfo.pointSize;
                    var metrics = found.glyph.metrics;
                    info.bottomLeft = new Vector3(x + metrics.horizontalBearingX * scale, baseline + (metrics.horizontalBearingY - metrics.height) * scale, 0f);
                    info.topRight = new Vector3(info.bottomLeft.x + metrics.width * scale, baseline + metrics.horizontalBearingY * scale, 0f);
                    info.isVisible = metrics.width > 0f && metrics.height > 0f;
                }
                info.xAdvance = x + advance;
                if (info.isVisible)
                {
                    info.vertexIndex = vertices.Count;
                    vertices.Add(info.bottomLeft);
                    vertices.Add(new Vector3(info.bottomLeft.x, info.topRight.y, 0f));
                    vertices.Add(info.topRight);
                    vertices.Add(new Vector3(info.topRight.x, info.bottomLeft.y, 0f));
                }
                characters.Add(info);
                x += advance;
            }
            textInfo = new TMP_TextInfo
            {
                characterCount = characters.Count,
                characterInfo = characters.ToArray(),
                meshInfo = new[] { new TMP_MeshInfo { vertices = vertices.ToArray() } }
            };
            havePropertiesChanged = false;
        }

        /// <summary>Keeps the vertices as they are; nothing is uploaded.</summary>
        public void UpdateVertexData(TMP_VertexDataUpdateFlags flags)
        {
        }

        /// <summary>
        /// The widest line and the height of the lines the text wraps to at that width; each line is
        /// 1.2 × fontSize and lineSpacing is added between lines.
        /// </summary>
        public Vector2 GetPreferredValues(string value, float width, float height)
        {
            // The height argument is ignored, and any width above zero wraps character by
            // character whatever enableWordWrapping says, whereas TextMesh Pro breaks at word
            // boundaries when wrapping is on.
            var lines = 1;
            var lineWidth = 0f;
            var widest = 0f;
            foreach (var character in VisibleCharacters(value))
            {
                TMP_Character found;
                if (character == '\n')
                {
                    lines++;
                    lineWidth = 0f;
                    continue;
                }
                var advance = Advance(character, out found);
                if (width > 0f && lineWidth > 0f && lineWidth + advance > width)
                {
                    lines++;
                    lineWidth = 0f;
                }
                lineWidth += advance;
                widest = Mathf.Max(widest, lineWidth);
            }
            return new Vector2(widest, lines * fontSize * 1.2f + (lines - 1) * lineSpacing);
        }

        private float LineHeight
        {
            // A fixed 1.2 × fontSize here; TextMesh Pro takes the line height from the font's face
            // info.
            get { return fontSize * 1.2f + lineSpacing; }
        }

        private static IEnumerable<char> VisibleCharacters(string value)
        {
            var inTag = false;
            foreach (var character in value ?? string.Empty)
            {
                // Every '<' opens a tag up to the next '>', even where it starts no valid tag;
                // TextMesh Pro shows such text as written.
                if (character == '<' || inTag)
                {
                    inTag = character != '>';
                    continue;
                }
                if (character != '\r')
                {
                    yield return character;
                }
            }
        }

        /// <summary>The character's advance at fontSize; half an em where no font asset has it.</summary>
        private float Advance(char character, out TMP_Character found)
        {
            return TryFindCharacter(character, out found)
                ? found.glyph.metrics.horizontalAdvance * fontSize / found.fontAsset.faceInfo.pointSize
                : fontSize * 0.5f;
        }

        /// <summary>The text's font, its fallbacks, then the global fallbacks.</summary>
        private bool TryFindCharacter(char character, out TMP_Character found)
        {
            var assets = new List<TMP_FontAsset>();
            if (font != null)
            {
                assets.Add(font);
                if (font.fallbackFontAssetTable != null)
                {
                    assets.AddRange(font.fallbackFontAssetTable);
                }
            }
            assets.AddRange(TMP_Settings.fallbackFontAssets);
            foreach (var asset in assets)
            {
                // Only characters already in a lookup table count; a dynamic TextMesh Pro font
                // asset would try to add a missing character at this point.
                if (asset.characterLookupTable.TryGetValue(character, out found) && asset.faceInfo.pointSize > 0)
                {
                    return true;
                }
            }
            found = null;
            return false;
        }
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
