// Stand-in for Unity's Font, TextCore glyph data and the TextCore FontEngine. Fonts are system
// families from a stand-in-only installed list; a face has every character except a stand-in-only
// set of lacking ones, with metrics that scale with the point size. No rasterizing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine
{
    public enum FontStyle
    {
        Normal,
        Bold,
        Italic,
        BoldAndItalic
    }

    public sealed class Font : Object
    {
        private string _family;

        /// <summary>Fills a new Font from an installed family name, as the engine's private entry does.</summary>
        private static void Internal_CreateFont(Font font, string family)
        {
            font._family = family;
            font.name = family;
        }

        public bool dynamic
        {
            get { return _family != null && FontEngine.InstalledFamilies.Contains(_family); }
        }

        public void RequestCharactersInTexture(string characters, int size, FontStyle style)
        {
        }

        public bool HasCharacter(char character)
        {
            return dynamic && !FontEngine.LackingCharacters.Contains(character);
        }
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public int pointSize { get; set; }
        public float lineHeight { get; set; }
        public float underlineThickness { get; set; }
        public float strikethroughThickness { get; set; }
    }

    public struct GlyphMetrics
    {
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance)
        {
            this.width = width;
            this.height = height;
            horizontalBearingX = bearingX;
            horizontalBearingY = bearingY;
            horizontalAdvance = advance;
        }

        public float width { get; set; }
        public float height { get; set; }
        public float horizontalBearingX { get; set; }
        public float horizontalBearingY { get; set; }
        public float horizontalAdvance { get; set; }
    }

    public struct GlyphRect
    {
        public GlyphRect(int x, int y, int width, int height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    public class Glyph
    {
        public Glyph(uint index, GlyphMetrics metrics, GlyphRect glyphRect, float scale, int atlasIndex)
        {
            this.index = index;
            this.metrics = metrics;
            this.glyphRect = glyphRect;
            this.scale = scale;
            this.atlasIndex = atlasIndex;
        }

        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public float scale { get; set; }
        public int atlasIndex { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum FontEngineError
    {
        Success = 0,
        Invalid_File_Path = 1,
        Invalid_Face = 35
    }

    public enum GlyphRenderMode
    {
        SMOOTH = 4121,
        SDFAA = 4169
    }

    public static class FontEngine
    {
        /// <summary>System font families installed on this machine (stand-in only).</summary>
        public static readonly List<string> InstalledFamilies = new List<string>();
        /// <summary>Characters that the installed faces lack (stand-in only).</summary>
        public static readonly HashSet<char> LackingCharacters = new HashSet<char>();
        private static int _currentPointSize;

        static FontEngine()
        {
            Reset();
        }

        /// <summary>The family of the current face, or null (stand-in only).</summary>
        public static string CurrentFamily { get; private set; }

        /// <summary>Succeeds for an installed family in style Regular, which becomes the current face.</summary>
        public static FontEngineError LoadFontFace(string familyName, string styleName, int pointSize)
        {
            if (!InstalledFamilies.Contains(familyName) || styleName != "Regular")
            {
                return FontEngineError.Invalid_Face;
            }
            CurrentFamily = familyName;
            _currentPointSize = pointSize;
            return FontEngineError.Success;
        }

        /// <summary>
        /// Needs the font's file, and a Font made from a family name has none, so this fails.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static FontEngineError LoadFontFace(Font font, int pointSize)
        {
            return FontEngineError.Invalid_File_Path;
        }

        /// <summary>
        /// Metrics of a character in the current face: CJK and full-width characters are one em
        /// wide, others half; whitespace has no ink.
        /// </summary>
        internal static bool TryGetGlyphMetrics(char character, out GlyphMetrics metrics)
        {
            metrics = default(GlyphMetrics);
            if (CurrentFamily == null || LackingCharacters.Contains(character))
            {
                return false;
            }
            var size = (float)_currentPointSize;
            var advance = character >= '\u2E80' ? size : size * 0.5f;
            var ink = char.IsWhiteSpace(character) ? 0f : 1f;
            metrics = new GlyphMetrics(advance * 0.8f * ink, size * 0.7f * ink, advance * 0.1f, size * 0.7f, advance);
            return true;
        }

        /// <summary>Reset for tests: "Noto Sans SC" installed, nothing lacking, no current face.</summary>
        public static void Reset()
        {
            InstalledFamilies.Clear();
            InstalledFamilies.Add("Noto Sans SC");
            LackingCharacters.Clear();
            CurrentFamily = null;
        }
    }
}
