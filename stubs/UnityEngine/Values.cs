// Stand-in for Unity's value types and small engine services (Time, Mathf, vectors, colours,
// Canvas, Camera, JsonUtility): plain data and arithmetic, no rendering.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace UnityEngine
{
    public static class Time
    {
        /// <summary>Advanced by StandInLoop.RunFrame.</summary>
        public static float unscaledTime { get; internal set; }
    }

    public enum HideFlags
    {
        None = 0,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : value > max ? max : value;
        }

        public static float Min(float a, float b)
        {
            return a < b ? a : b;
        }

        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }

        public static float Abs(float value)
        {
            return Math.Abs(value);
        }

        public static float Ceil(float value)
        {
            return (float)Math.Ceiling(value);
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public override string ToString()
        {
            // Components print in full; Unity rounds each to a fixed number of decimals.
            return "(" + x + ", " + y + ")";
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero
        {
            get { return new Vector3(0f, 0f, 0f); }
        }

        public static Vector3 one
        {
            get { return new Vector3(1f, 1f, 1f); }
        }

        public static Vector3 up
        {
            get { return new Vector3(0f, 1f, 0f); }
        }

        public static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    public struct Color : IEquatable<Color>
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color black
        {
            get { return new Color(0f, 0f, 0f, 1f); }
        }

        public static Color white
        {
            get { return new Color(1f, 1f, 1f, 1f); }
        }

        public static bool operator ==(Color left, Color right)
        {
            // Compares exactly, like Equals; Unity's == allows a small tolerance.
            return left.Equals(right);
        }

        public static bool operator !=(Color left, Color right)
        {
            return !left.Equals(right);
        }

        public bool Equals(Color other)
        {
            return r == other.r && g == other.g && b == other.b && a == other.a;
        }

        public override bool Equals(object other)
        {
            return other is Color && Equals((Color)other);
        }

        public override int GetHashCode()
        {
            return r.GetHashCode() ^ (g.GetHashCode() << 2) ^ (b.GetHashCode() >> 2) ^ (a.GetHashCode() >> 1);
        }

        public override string ToString()
        {
            return "RGBA(" + r.ToString("0.000") + ", " + g.ToString("0.000") + ", " + b.ToString("0.000") + ", " + a.ToString("0.000") + ")";
        }
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static implicit operator Color(Color32 value)
        {
            return new Color(value.r / 255f, value.g / 255f, value.b / 255f, value.a / 255f);
        }
    }

    public class Material : Object
    {
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first live camera, if any.</summary>
        public static Camera main
        {
            // Ignores tags and enabled state; Unity returns the first enabled camera tagged
            // MainCamera.
            get { return Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(); }
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }

        /// <summary>Called by StandInLoop at the end of every frame, before canvases would render.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SendWillRenderCanvases()
        {
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>No projection is simulated: screen space equals world x and y.</summary>
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 worldPoint)
        {
            return new Vector2(worldPoint.x, worldPoint.y);
        }
    }

    public static class JsonUtility
    {
        /// <summary>Hands on to Newtonsoft.Json; absent keys keep their defaults, malformed JSON throws.</summary>
        public static T FromJson<T>(string json)
        {
            // Newtonsoft fills properties and dictionaries too, whereas Unity's JsonUtility reads
            // only serializable fields.
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
