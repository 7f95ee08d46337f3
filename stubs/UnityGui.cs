// Stand-in for UnityEngine's IMGUI (GUI, GUILayout, GUIStyle, GUISkin), Screen and Cursor. Nothing is drawn: each
// frame records the texts it shows (window titles, labels, buttons) in GUI.texts, and GUILayout.Button returns
// true once for the button whose text starts with GUI.click, set by the host's part or a test.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum CursorLockMode { None, Locked, Confined }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState;
        public static bool visible = true;
    }

    public class GUIStyle
    {
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool richText;
        public int fontSize;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment;
            fontStyle = other.fontStyle;
            richText = other.richText;
            fontSize = other.fontSize;
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public sealed class GUILayoutOption { }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;
        /// Les textes montres dans l'image en cours, et le debut du texte du bouton clique.
        public static readonly List<string> texts = new List<string>();
        public static string click;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Show(text);
            func(id);
            return clientRect;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Show(text);
        public static void DrawTexture(Rect position, Texture image) { }

        internal static void Show(string text)
        {
            if (!string.IsNullOrEmpty(text) && !texts.Contains(text)) texts.Add(text);
        }
    }

    public static class GUILayout
    {
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void Label(string text, params GUILayoutOption[] options) => GUI.Show(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Show(text);
            if (GUI.click == null || !text.StartsWith(GUI.click)) return false;
            GUI.click = null;
            return true;
        }
    }
}
