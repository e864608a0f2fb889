// Stand-in for the Unity engine's Input Manager, immediate-mode GUI (IMGUI: GUI, GUISkin, GUIStyle), Cursor, Screen,
// PlayerPrefs and JsonUtility. Keys, axes, clicks and typed text come from commands read one a line from stdin
// (DESIGN.md §4) and apply frame by frame; IMGUI draws nothing but records what each OnGUI pass drew (labels, buttons,
// text fields), which the `screen` command prints. PlayerPrefs is a JSON file in Application.persistentDataPath;
// JsonUtility writes and reads Unity's JSON over serialized fields with System.Text.Json.
using System;
using System.Buffers;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace UnityEngine
{
    // Unity's numbering (ASCII for printable keys), so KeyCode.Alpha1 + i reaches Alpha2..Alpha9.
    public enum KeyCode
    {
        Tab = 9, Return = 13, Escape = 27,
        Alpha1 = 49, Alpha2 = 50, Alpha3 = 51, Alpha4 = 52, Alpha5 = 53, Alpha6 = 54, Alpha7 = 55, Alpha8 = 56, Alpha9 = 57,
        B = 98, C = 99, E = 101, F = 102, G = 103, H = 104, M = 109, N = 110, Q = 113, R = 114, T = 116, V = 118,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        F2 = 283, F3 = 284, F4 = 285, F5 = 286, F6 = 287,
        LeftShift = 304, RightControl = 305, LeftControl = 306,
    }

    public static class Input
    {
        // A key that is down: `down` only in the frame it went down; `until` < 0 releases it at the next frame.
        sealed class Held { internal bool down; internal double until; }
        static readonly Dictionary<string, Held> keys = new Dictionary<string, Held>(StringComparer.Ordinal);
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        static readonly string[] keyNames = BuildKeyNames();
        static double waitUntil = double.NegativeInfinity;
        static float mouseX, mouseY, horizontal, vertical, smoothHorizontal, smoothVertical;

        public static float GetAxisRaw(string axisName) => Axis(axisName, true);
        public static float GetAxis(string axisName) => Axis(axisName, false);
        public static bool GetKey(KeyCode key) => keys.ContainsKey(key.ToString());
        public static bool GetKeyDown(KeyCode key) => keys.TryGetValue(key.ToString(), out Held held) && held.down;

        static float Axis(string name, bool raw)
        {
            switch (name)
            {
                case "Horizontal": return raw ? horizontal : smoothHorizontal;
                case "Vertical": return raw ? vertical : smoothVertical;
                // Mouse X and Mouse Y come from the DX and DY of the last look command rather than
                // from a mouse, unlike Unity, and they last only one frame, since BeginFrame sets
                // both back to 0.
                case "Mouse X": return mouseX;
                case "Mouse Y": return mouseY;
            }
            throw new ArgumentException("Input Axis " + name + " is not setup.\n To change the input settings use: Edit -> Settings -> Input");
        }

        // Reads stdin commands on a background thread; at the end of the input it stops and the game goes on.
        internal static void StartReading(TextReader reader)
        {
            var thread = new Thread(() =>
            {
                try { string line; while ((line = reader.ReadLine()) != null) lines.Enqueue(line); }
                catch (Exception e) { Console.Error.WriteLine("input: stopped reading commands: " + e.Message); }
            }) { IsBackground = true, Name = "stdin commands" };
            thread.Start();
        }

        // Frame start, main thread: releases keys whose time is up, runs the next due command, updates the axes.
        internal static void BeginFrame()
        {
            double now = Time.unscaledTime;
            List<string> released = null;
            foreach (var pair in keys)
            {
                if (pair.Value.until < 0 || now >= pair.Value.until) (released ??= new List<string>()).Add(pair.Key);
                else pair.Value.down = false;
            }
            if (released != null) foreach (string key in released) keys.Remove(key);
            mouseX = mouseY = 0;

            if (now >= waitUntil && !GUI.CommandPending)
                while (lines.TryDequeue(out string line))
                {
                    line = line.Trim();
                    if (line.Length == 0 || line[0] == '#') continue;
                    try { Run(line, now); }
                    catch (Exception e) { Console.Error.WriteLine("input: " + line + ": " + e.Message); }
                    break;
                }

            horizontal = Pressed("D", "RightArrow") - Pressed("A", "LeftArrow");
            vertical = Pressed("W", "UpArrow") - Pressed("S", "DownArrow");
            float dt = Time.unscaledDeltaTime;
            smoothHorizontal = Smooth(smoothHorizontal, horizontal, dt);
            smoothVertical = Smooth(smoothVertical, vertical, dt);
        }

        static float Pressed(string a, string b) => keys.ContainsKey(a) || keys.ContainsKey(b) ? 1 : 0;

        // Unity's default keyboard axis: sensitivity and gravity 3 units/s, snapping to 0 when the direction reverses.
        static float Smooth(float value, float target, float dt)
        {
            if (target != 0 && value != 0 && Math.Sign(target) != Math.Sign(value)) value = 0;
            float step = 3 * dt;
            return Math.Abs(target - value) <= step ? target : value + Math.Sign(target - value) * step;
        }

        static void Run(string line, double now)
        {
            string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            switch (parts[0].ToLowerInvariant())
            {
                case "press":
                    if (parts.Length < 2) throw new ArgumentException("usage: press KEY...");
                    var pressed = new List<string>();
                    for (int i = 1; i < parts.Length; i++) pressed.Add(KeyName(parts[i]));
                    foreach (string key in pressed) Down(key, -1);
                    break;
                case "hold":
                    if (parts.Length < 3) throw new ArgumentException("usage: hold KEY SECONDS");
                    float seconds = Number(parts[parts.Length - 1]);
                    var held = new List<string>();
                    for (int i = 1; i < parts.Length - 1; i++) held.Add(KeyName(parts[i]));
                    foreach (string key in held) Down(key, seconds > 0 ? now + seconds : -1);
                    break;
                case "look":
                    if (parts.Length != 3) throw new ArgumentException("usage: look DX DY");
                    mouseX = Number(parts[1]); mouseY = Number(parts[2]);
                    break;
                case "click":
                    string text = Rest(line, 1);
                    int nth = 1, mark = text.LastIndexOf(" #", StringComparison.Ordinal);
                    if (mark > 0 && int.TryParse(text.Substring(mark + 2), NumberStyles.None, CultureInfo.InvariantCulture, out int n)) { nth = n; text = Unquote(text.Substring(0, mark).TrimEnd()); }
                    if (text.Length == 0 || nth < 1) throw new ArgumentException("usage: click TEXT [#N] (N from 1)");
                    GUI.ArmClick(text, nth);
                    break;
                case "field":
                    if (parts.Length < 2 || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) || number < 1)
                        throw new ArgumentException("usage: field N TEXT (N from 1)");
                    GUI.ArmField(number, Rest(line, 2));
                    break;
                case "screen": GUI.PrintScreen(); break;
                case "wait":
                    if (parts.Length != 2) throw new ArgumentException("usage: wait SECONDS");
                    waitUntil = now + Number(parts[1]);
                    break;
                case "quit": Application.Quit(); break;
                default: throw new ArgumentException("unknown command (press, hold, look, click, field, screen, wait, quit)");
            }
        }

        static void Down(string key, double until)
        {
            if (keys.TryGetValue(key, out Held held)) { held.down = true; if (held.until >= 0 && (until < 0 || until < held.until)) until = held.until; held.until = until; }
            else keys[key] = new Held { down = true, until = until };
        }

        static float Number(string s)
        {
            if (!float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float value) || float.IsNaN(value) || float.IsInfinity(value))
                throw new ArgumentException("not a number: " + s);
            return value;
        }

        // The text after the first `skip` words, with surrounding quotes removed.
        static string Rest(string line, int skip)
        {
            int i = 0;
            for (int word = 0; word < skip; word++)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
            }
            return Unquote(line.Substring(i).Trim());
        }

        static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

        // Unity KeyCode names, any case; a lone digit means AlphaN.
        static string KeyName(string s)
        {
            if (s.Length == 1 && s[0] >= '0' && s[0] <= '9') return "Alpha" + s;
            foreach (string name in keyNames) if (string.Equals(name, s, StringComparison.OrdinalIgnoreCase)) return name;
            throw new ArgumentException("unknown key '" + s + "' (Unity KeyCode names such as E, Alpha1 or 1, Escape, Tab, LeftShift, F2, UpArrow)");
        }

        static string[] BuildKeyNames()
        {
            var names = new List<string> { "Backspace", "Tab", "Return", "Escape", "Space", "Delete", "Insert", "Home", "End", "PageUp", "PageDown",
                "UpArrow", "DownArrow", "RightArrow", "LeftArrow", "LeftShift", "RightShift", "LeftControl", "RightControl", "LeftAlt", "RightAlt",
                "KeypadEnter", "Comma", "Period", "Slash", "Minus", "Equals", "BackQuote" };
            for (char c = 'A'; c <= 'Z'; c++) names.Add(c.ToString());
            for (int i = 0; i <= 9; i++) { names.Add("Alpha" + i); names.Add("Keypad" + i); }
            for (int i = 1; i <= 15; i++) names.Add("F" + i);
            return names.ToArray();
        }
    }

    public static class GUI
    {
        enum Kind { Label, Button, Field }
        struct Item { internal Kind kind; internal string text; internal bool enabled; internal int number; }
        static List<Item> drawing = new List<Item>(), shown = new List<Item>();
        static bool inPass, hadPass;
        static int fieldCount, scrollDepth;
        // A click/field command waits (armed) for the next pass, is live during it, and is reported at its end.
        static bool armed, live, done;
        static string clickText, fieldText;
        static int fieldNumber, clickNumber, clickMatches;
        static GUISkin defaultSkin;

        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static GUISkin skin => defaultSkin ??= new GUISkin();

        public static void Label(Rect position, string text, GUIStyle style) => Record(Kind.Label, text, 0);

        /// <summary>
        /// Position and style are ignored and no mouse is read, unlike Unity, where a button
        /// returns true when a click is released inside position. Here it returns true only while a
        /// click command is live, and only for the Nth enabled button whose text contains the
        /// command's text, ignoring case; done then stops any later button in that pass from
        /// matching.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style)
        {
            Record(Kind.Button, text, 0);
            if (!live || done || clickText == null || !enabled || (text ?? "").IndexOf(clickText, StringComparison.OrdinalIgnoreCase) < 0) return false;
            if (++clickMatches < clickNumber) return false;
            done = true;
            return true;
        }

        public static string TextField(Rect position, string text, int maxLength) => TextField(position, text, maxLength, skin.textField);

        /// <summary>
        /// Keyboard focus and typing are not modelled, unlike Unity. A field command replaces the
        /// whole text of the Nth text field drawn in the pass, counting from 1, cut to maxLength
        /// when that is above 0. Every other call returns text unchanged.
        /// </summary>
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int number = ++fieldCount;
            if (live && !done && fieldText != null && number == fieldNumber && enabled)
            {
                text = maxLength > 0 && fieldText.Length > maxLength ? fieldText.Substring(0, maxLength) : fieldText;
                done = true;
            }
            Record(Kind.Field, text, number);
            return text;
        }

        /// <summary>
        /// Draws and records nothing, unlike Unity, which draws image in position; only the check
        /// that it runs inside OnGUI is kept.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) => InPass();

        // Nothing scrolls here (no wheel or drag input), so the position only stays inside the content, as in Unity.
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            InPass(); scrollDepth++;
            scrollPosition.x = Math.Max(0, Math.Min(scrollPosition.x, viewRect.width - position.width));
            scrollPosition.y = Math.Max(0, Math.Min(scrollPosition.y, viewRect.height - position.height));
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            InPass();
            if (scrollDepth == 0) Console.Error.WriteLine("GUI Error: EndScrollView without a matching BeginScrollView");
            else scrollDepth--;
        }

        static void InPass() { if (!inPass) throw new ArgumentException("You can only call GUI functions from inside OnGUI."); }

        static void Record(Kind kind, string text, int number)
        {
            InPass();
            drawing.Add(new Item { kind = kind, text = text ?? "", enabled = enabled, number = number });
        }

        internal static bool CommandPending => armed || live;
        internal static void ArmClick(string text, int number) { clickText = text; clickNumber = number; fieldText = null; armed = true; }
        internal static void ArmField(int number, string text) { fieldNumber = number; fieldText = text; clickText = null; armed = true; }

        internal static void BeginPass()
        {
            drawing.Clear(); fieldCount = 0; scrollDepth = 0; inPass = true;
            enabled = true; color = Color.white; matrix = Matrix4x4.identity;
            if (armed) { armed = false; live = true; done = false; clickMatches = 0; }
        }

        internal static void EndPass()
        {
            inPass = false; hadPass = true;
            (shown, drawing) = (drawing, shown);
            if (scrollDepth != 0) Console.Error.WriteLine("GUI Error: BeginScrollView without a matching EndScrollView");
            if (live && !done)
            {
                if (clickText != null) Console.Error.WriteLine("input: click \"" + clickText + "\"" + (clickNumber > 1 ? " #" + clickNumber : "")
                    + (clickMatches == 0 ? ": no enabled button's text contains it" : ": only " + clickMatches + " enabled button(s) contain it"));
                else if (fieldNumber > fieldCount) Console.Error.WriteLine("input: field " + fieldNumber + ": only " + fieldCount + " text field(s) drawn");
                else Console.Error.WriteLine("input: field " + fieldNumber + ": that text field is disabled");
            }
            live = done = false; clickText = fieldText = null;
        }

        // What the last complete OnGUI pass drew, one item a line between delimiter lines.
        internal static void PrintScreen()
        {
            var text = new StringBuilder("=== screen ===\n");
            if (!hadPass) text.Append("(no OnGUI pass yet)\n");
            foreach (Item item in shown)
            {
                string t = item.text.Replace("\r\n", "\n").Replace("\n", "\\n");
                if (item.kind == Kind.Label) { if (t.Length > 0) text.Append(t).Append('\n'); }
                else if (item.kind == Kind.Button) text.Append(item.enabled ? "[" + t + "]" : "[-" + t + "-]").Append('\n');
                else text.Append(item.number).Append('{').Append(t).Append("}\n");
            }
            text.Append("=== end screen ===\n");
            Console.Out.Write(text.ToString());
            Console.Out.Flush();
        }
    }

    public sealed class GUISkin
    {
        internal GUISkin() { }
        public GUIStyle button { get; } = new GUIStyle { alignment = TextAnchor.MiddleCenter };
        public GUIStyle label { get; } = new GUIStyle { wordWrap = true };
        public GUIStyle textField { get; } = new GUIStyle();
    }

    public sealed class GUIStyle
    {
        internal GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy();
            alignment = other.alignment; border = other.border?.Copy(); padding = other.padding?.Copy();
            fontSize = other.fontSize; fontStyle = other.fontStyle; wordWrap = other.wordWrap;
        }
        public GUIStyleState normal { get; } = new GUIStyleState();
        public GUIStyleState hover { get; } = new GUIStyleState();
        public GUIStyleState active { get; } = new GUIStyleState();
        public TextAnchor alignment { get; set; }
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = new Color(0, 0, 0, 1);
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public static class GUIUtility
    {
        // The clipboard of this stand-in machine: kept in the process.
        public static string systemCopyBuffer { get; set; } = "";
    }

    public sealed class RectOffset
    {
        internal int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }
    public enum TextAlignment { Center = 1 }
    public enum FontStyle { Normal = 0, Bold = 1 }
    public enum CursorLockMode { None = 0, Locked = 1 }
    public enum FullScreenMode { FullScreenWindow = 1, Windowed = 3 }

    public static class Cursor
    {
        /// <summary>
        /// Both values are only stored: no cursor is locked or hidden, unlike Unity.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.None;
        public static bool visible { get; set; } = true;
    }

    // One window on a 1920x1080 desktop; it opens at 1280x800, windowed.
    public static class Screen
    {
        static readonly Resolution desktop = new Resolution(1920, 1080);
        public static int width { get; private set; } = 1280;
        public static int height { get; private set; } = 800;
        public static FullScreenMode fullScreenMode { get; private set; } = FullScreenMode.Windowed;
        public static Resolution currentResolution => desktop;

        /// <summary>
        /// The new size shows in width and height at once, whereas Unity applies a resolution
        /// change when the current frame ends; a width or height of 0 or less leaves everything as
        /// it was.
        /// </summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            if (width <= 0 || height <= 0) return;
            Screen.width = width; Screen.height = height; fullScreenMode = fullscreenMode;
        }
    }

    // Kept in PlayerPrefs.json under Application.persistentDataPath: read at first use, written on every change and on Save.
    public static class PlayerPrefs
    {
        static readonly object gate = new object();
        static Dictionary<string, int> ints;
        static Dictionary<string, float> floats;
        static string path;

        public static int GetInt(string key, int defaultValue) { lock (gate) { Load(); return ints.TryGetValue(key, out int v) ? v : defaultValue; } }
        public static float GetFloat(string key, float defaultValue) { lock (gate) { Load(); return floats.TryGetValue(key, out float v) ? v : defaultValue; } }
        public static void SetInt(string key, int value) { lock (gate) { Load(); floats.Remove(key); ints[key] = value; Write(); } }
        public static void SetFloat(string key, float value) { lock (gate) { Load(); ints.Remove(key); floats[key] = value; Write(); } }
        public static void Save() { lock (gate) { Load(); Write(); } }

        static void Load()
        {
            if (ints != null) return;
            ints = new Dictionary<string, int>(); floats = new Dictionary<string, float>();
            path = Path.Combine(Application.persistentDataPath, "PlayerPrefs.json");
            if (!File.Exists(path)) return;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                if (doc.RootElement.TryGetProperty("int", out JsonElement i))
                    foreach (var p in i.EnumerateObject()) if (p.Value.TryGetInt32(out int v)) ints[p.Name] = v;
                if (doc.RootElement.TryGetProperty("float", out JsonElement f))
                    foreach (var p in f.EnumerateObject()) if (p.Value.ValueKind == JsonValueKind.Number) floats[p.Name] = p.Value.GetSingle();
            }
            catch (Exception e) { Console.Error.WriteLine("PlayerPrefs: could not read " + path + ": " + e.Message); }
        }

        static void Write()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var buffer = new ArrayBufferWriter<byte>();
                using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }))
                {
                    w.WriteStartObject();
                    w.WriteStartObject("int"); foreach (var p in ints) w.WriteNumber(p.Key, p.Value); w.WriteEndObject();
                    w.WriteStartObject("float"); foreach (var p in floats) if (float.IsFinite(p.Value)) w.WriteNumber(p.Key, p.Value); w.WriteEndObject();
                    w.WriteEndObject();
                }
                string temp = path + "." + Environment.ProcessId + ".tmp";
                File.WriteAllBytes(temp, buffer.WrittenSpan.ToArray());
                File.Move(temp, path, true);
            }
            catch (Exception e) { Console.Error.WriteLine("PlayerPrefs: could not write " + path + ": " + e.Message); }
        }
    }

    // Unity's serialization rules: public or [SerializeField] instance fields, not [NonSerialized], readonly, static or const;
    // nested types must be [Serializable] (or Unity's own structs: Vector3 as {"x":..,"y":..,"z":..}); arrays and List<T>;
    // a null nested object is written as a default one, a null string as "", a null array as []; at most 10 levels deep.
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> fieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();
        static readonly ConcurrentDictionary<Type, Dictionary<string, FieldInfo>> nameCache = new ConcurrentDictionary<Type, Dictionary<string, FieldInfo>>();
        static readonly Assembly engine = typeof(JsonUtility).Assembly;

        public static string ToJson(object obj)
        {
            if (obj == null) return "";
            var buffer = new ArrayBufferWriter<byte>();
            using (var w = new Utf8JsonWriter(buffer, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping, SkipValidation = true }))
                WriteObject(w, obj, obj.GetType(), 0);
            return Encoding.UTF8.GetString(buffer.WrittenSpan);
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return default;
            JsonDocument doc;
            try { doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
            using (doc)
            {
                if (doc.RootElement.ValueKind != JsonValueKind.Object) throw new ArgumentException("JSON must represent an object type.");
                return (T)Fill(Create(typeof(T)), typeof(T), doc.RootElement, 0);
            }
        }

        static bool IsUnityStruct(Type t) => t.IsValueType && !t.IsPrimitive && !t.IsEnum && t.Assembly == engine;
        static bool IsScalar(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string);
        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        static bool IsComposite(Type t) =>
            IsUnityStruct(t) || (!t.IsAbstract && !t.IsGenericTypeDefinition && t != typeof(string) && !t.IsPrimitive && !t.IsEnum && !t.IsArray
                && t.IsDefined(typeof(SerializableAttribute), false) && t.Assembly != engine && !typeof(Delegate).IsAssignableFrom(t));

        static Type ElementType(Type t) => t.IsArray ? (t.GetArrayRank() == 1 ? t.GetElementType() : null) : IsList(t) ? t.GetGenericArguments()[0] : null;

        static bool Supported(Type t)
        {
            if (IsScalar(t)) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            Type element = ElementType(t);
            if (element != null) return ElementType(element) == null && (IsScalar(element) || IsComposite(element));
            return IsComposite(t);
        }

        static FieldInfo[] Fields(Type type) => fieldCache.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (Type c = t; c != null && c != typeof(object) && c != typeof(ValueType); c = c.BaseType)
                if (c.Assembly != engine || IsUnityStruct(c)) chain.Insert(0, c);
            var list = new List<FieldInfo>();
            foreach (Type c in chain)
                foreach (FieldInfo f in c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    if (!f.IsPublic && (IsUnityStruct(c) || !HasSerializeField(f))) continue;
                    if (Supported(f.FieldType)) list.Add(f);
                }
            return list.ToArray();
        });

        static bool HasSerializeField(FieldInfo f)
        {
            foreach (object a in f.GetCustomAttributes(true)) if (a.GetType().FullName == "UnityEngine.SerializeField") return true;
            return false;
        }

        static bool Deep(Type t)
        {
            Type element = ElementType(t);
            return !IsUnityStruct(element ?? t) && IsComposite(element ?? t);
        }

        static object Create(Type t)
        {
            if (t == typeof(string)) return "";
            if (t.IsValueType) return Activator.CreateInstance(t);
            if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        static void WriteObject(Utf8JsonWriter w, object obj, Type t, int depth)
        {
            w.WriteStartObject();
            foreach (FieldInfo f in Fields(t))
            {
                if (depth >= MaxDepth && Deep(f.FieldType)) continue;
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(obj), f.FieldType, depth);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object value, Type t, int depth)
        {
            if (t == typeof(string)) { w.WriteStringValue((string)value ?? ""); return; }
            if (t.IsEnum) { t = Enum.GetUnderlyingType(t); value = Convert.ChangeType(value, t, CultureInfo.InvariantCulture); }
            if (t == typeof(bool)) { w.WriteBooleanValue((bool)value); return; }
            if (t == typeof(float) || t == typeof(double))
            {
                double d = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                if (double.IsNaN(d)) w.WriteStringValue("NaN");
                else if (double.IsInfinity(d)) w.WriteStringValue(d > 0 ? "Infinity" : "-Infinity");
                else if (t == typeof(float)) w.WriteNumberValue((float)value);
                else w.WriteNumberValue(d);
                return;
            }
            if (t == typeof(ulong)) { w.WriteNumberValue((ulong)value); return; }
            if (t.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(value, CultureInfo.InvariantCulture)); return; }
            Type element = ElementType(t);
            if (element != null)
            {
                w.WriteStartArray();
                if (value != null) foreach (object item in (IEnumerable)value) WriteValue(w, item, element, depth + 1);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, value ?? Create(t), t, depth + 1);
        }

        static object Fill(object target, Type t, JsonElement json, int depth)
        {
            var names = nameCache.GetOrAdd(t, type =>
            {
                var map = new Dictionary<string, FieldInfo>(StringComparer.Ordinal);
                foreach (FieldInfo f in Fields(type)) map[f.Name] = f;
                return map;
            });
            foreach (JsonProperty p in json.EnumerateObject())
            {
                if (!names.TryGetValue(p.Name, out FieldInfo f) || (depth >= MaxDepth && Deep(f.FieldType))) continue;
                f.SetValue(target, Read(p.Value, f.FieldType, f.GetValue(target), depth));
            }
            return target;
        }

        // A value of type t from JSON; what does not fit the field's type leaves the field as it was.
        static object Read(JsonElement e, Type t, object existing, int depth)
        {
            if (e.ValueKind == JsonValueKind.Null) return existing;
            if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : existing;
            if (t == typeof(bool)) return e.ValueKind == JsonValueKind.True ? true : e.ValueKind == JsonValueKind.False ? false : existing;
            if (t.IsEnum)
            {
                Type underlying = Enum.GetUnderlyingType(t);
                object n = Read(e, underlying, null, depth);
                return n != null ? Enum.ToObject(t, n) : existing;
            }
            if (t.IsPrimitive)
            {
                double d;
                if (e.ValueKind == JsonValueKind.Number) d = e.GetDouble();
                else if (e.ValueKind == JsonValueKind.String && (t == typeof(float) || t == typeof(double))
                    && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)) d = parsed;
                else return existing;
                if (t == typeof(float)) return (float)d;
                if (t == typeof(double)) return d;
                if (t == typeof(long) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out long l)) return l;
                if (t == typeof(ulong) && e.ValueKind == JsonValueKind.Number && e.TryGetUInt64(out ulong u)) return u;
                if (t == typeof(char)) return (char)(long)d;
                return Convert.ChangeType(Math.Truncate(d), t, CultureInfo.InvariantCulture);
            }
            Type element = ElementType(t);
            if (element != null)
            {
                if (e.ValueKind != JsonValueKind.Array) return existing;
                var items = new List<object>();
                foreach (JsonElement item in e.EnumerateArray())
                    items.Add(Read(item, element, IsComposite(element) ? Create(element) : element == typeof(string) ? "" : Activator.CreateInstance(element), depth + 1));
                if (t.IsArray)
                {
                    Array array = Array.CreateInstance(element, items.Count);
                    for (int i = 0; i < items.Count; i++) array.SetValue(items[i], i);
                    return array;
                }
                var list = (IList)Activator.CreateInstance(t);
                foreach (object item in items) list.Add(item);
                return list;
            }
            if (e.ValueKind != JsonValueKind.Object) return existing;
            return Fill(existing ?? Create(t), t, e, depth + 1);
        }
    }
}
