// Stand-in del motor Unity (UnityEngine.dll), que aquí no se puede tener: sólo los tipos y
// miembros que usa el plug-in, más EngineLoop, la parte del anfitrión que corre los frames.
// El renderer no pinta píxeles: GUI anota lo que se dibuja en cada frame para que el anfitrión
// lo lea.
using System;
using System.Collections.Generic;
using System.Reflection;
using StbImageSharp;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;

        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                EngineLoop.objects.Remove(go);
                foreach (var c in go.components.ToArray()) Destroy(c);
            }
            (obj as MonoBehaviour)?.SendMessage("OnDestroy");
        }

        public static void DontDestroyOnLoad(Object target) { ((GameObject)target).keepOnLoad = true; }

        // Como en Unity, un objeto destruido se compara igual a null.
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = ReferenceEquals(x, null) || x.destroyed, yNull = ReferenceEquals(y, null) || y.destroyed;
            return xNull || yNull ? xNull && yNull : ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public override bool Equals(object other) { return this == other as Object; }
        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keepOnLoad;
        public string name;

        public GameObject(string name) { this.name = name; EngineLoop.objects.Add(this); }

        // Crear el componente llama a su Awake, como hace Unity.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            (c as MonoBehaviour)?.SendMessage("Awake");
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        // Los mensajes se buscan por nombre, también los privados, como hace Unity.
        internal void SendMessage(string message)
        {
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
        }
    }

    /// <summary>Lado del anfitrión: corre los frames y envía los mensajes del motor.</summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();

        static IEnumerable<MonoBehaviour> Behaviours()
        {
            var all = new List<MonoBehaviour>();
            foreach (var go in objects) foreach (var c in go.components) if (c is MonoBehaviour b) all.Add(b);
            return all;
        }

        static void Send(string message)
        {
            foreach (var b in Behaviours()) if (b != null) b.SendMessage(message);
        }

        /// <summary>Un frame: avanza el reloj, Update en cada behaviour vivo y OnGUI para Layout y Repaint.</summary>
        public static void Frame(float step)
        {
            Time.unscaledDeltaTime = step;
            Time.realtimeSinceStartup += step;
            GUI.drawn.Clear();
            Send("Update");
            Event.current.type = EventType.Layout;
            Send("OnGUI");
            Event.current.type = EventType.Repaint;
            Send("OnGUI");
        }

        /// <summary>Al cargar otra escena se destruye todo lo que no pidió DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (var go in objects.ToArray()) if (!go.keepOnLoad) Object.Destroy(go);
        }

        public static void Quit() { Send("OnApplicationQuit"); }
    }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[LOG] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[WRN] " + message); }
        public static void LogError(object message) { Console.WriteLine("[ERR] " + message); }
    }

    public enum RuntimePlatform { WindowsPlayer }

    public static class Application
    {
        // El stand-in hace de juego de Windows; su dispositivo de sonido es stubs/winmm.
        public static RuntimePlatform platform { get { return RuntimePlatform.WindowsPlayer; } }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
        public static int Max(int a, int b) { return Math.Max(a, b); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color black { get { return new Color(0f, 0f, 0f); } }
        public static Color white { get { return new Color(1f, 1f, 1f); } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Clamp }
    public enum FilterMode { Bilinear }

    public class Texture2D : Object
    {
        public int width, height;
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;

        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }

        // Sin píxeles en el renderer de stand-in: sólo cuenta el tamaño.
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }

        /// <summary>Decodifica PNG o JPEG y toma su tamaño; false si los bytes no son una imagen.</summary>
        public bool LoadImage(byte[] data)
        {
            try
            {
                ImageResult image = ImageResult.FromMemory(data);
                width = image.Width;
                height = image.Height;
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    public enum EventType { Layout, Repaint }

    public class Event
    {
        public static Event current = new Event();
        public EventType type;
    }

    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { LowerLeft, LowerRight }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public int fontSize = 13;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; wordWrap = other.wordWrap;
            normal.textColor = other.normal.textColor;
        }

        // Estimación llana: un carácter ocupa media fuente de ancho y una línea 1,25 fuentes de alto.
        public float CalcHeight(GUIContent content, float width)
        {
            int perLine = Math.Max(1, (int)(width / (fontSize * 0.5f)));
            int lines = wordWrap ? Math.Max(1, (content.text.Length + perLine - 1) / perLine) : 1;
            return lines * fontSize * 1.25f;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>Lo que se dibujó en el frame: rectángulo, textura o texto, modo de escala y alfa.</summary>
    public class Drawing
    {
        public Rect rect;
        public Texture2D texture;
        public ScaleMode scaleMode;
        public float alpha;
        public string text;
    }

    public static class GUI
    {
        internal static readonly List<Drawing> drawn = new List<Drawing>();
        public static IReadOnlyList<Drawing> Drawn { get { return drawn; } }

        public static int depth;
        public static Color color = Color.white;
        public static GUISkin skin = new GUISkin();

        public static void DrawTexture(Rect position, Texture2D image, ScaleMode scaleMode = ScaleMode.StretchToFill, bool alphaBlend = true)
        {
            drawn.Add(new Drawing { rect = position, texture = image, scaleMode = scaleMode, alpha = color.a });
        }

        public static void Label(Rect position, string text, GUIStyle style)
        {
            drawn.Add(new Drawing { rect = position, text = text, alpha = color.a });
        }
    }
}
