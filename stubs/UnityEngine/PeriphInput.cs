// Stand-in for UnityEngine's Input and KeyCode: no device is read; the host presses, holds and releases keys, and sets the mouse and axes.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
/// <summary>
/// Simulates Unity's keyboard input from a queue the host fills: Press, Hold and Release stage
/// keys. The first key query of each new Time.frameCount moves the staged keys into the held, down
/// and up sets, so every read in that frame agrees.
/// </summary>
public enum KeyCode
{
    None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32, Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38,
    Quote = 39, LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
    Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9, Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
    LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
    A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
    Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9, KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268,
    KeypadMinus = 269, KeypadPlus = 270, KeypadEnter = 271, KeypadEquals = 272, UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276, Insert = 277, Home = 278,
    End = 279, PageUp = 280, PageDown = 281, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15, Numlock = 300, CapsLock = 301, ScrollLock = 302,
    RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308, RightCommand = 309, RightApple = 309, LeftCommand = 310,
    LeftApple = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313, Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
    Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    JoystickButton0 = 330, JoystickButton1, JoystickButton2, JoystickButton3, JoystickButton4, JoystickButton5, JoystickButton6, JoystickButton7, JoystickButton8, JoystickButton9,
    JoystickButton10, JoystickButton11, JoystickButton12, JoystickButton13, JoystickButton14, JoystickButton15, JoystickButton16, JoystickButton17, JoystickButton18, JoystickButton19
}
public static class Input
{
    static readonly object gate = new object();
    static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
    static readonly HashSet<KeyCode> pressNext = new HashSet<KeyCode>(), holdNext = new HashSet<KeyCode>(), releaseNext = new HashSet<KeyCode>();
    static readonly Dictionary<string, float> axes = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
    static int frame = -1;
    // Queued presses take effect on the next frame (Time.frameCount), which is when the key reads as down.
    static void Sync()
    {
        int now = Time.frameCount; if (now == frame) return; frame = now;
        down.Clear(); up.Clear();
        foreach (var k in releaseNext) if (held.Remove(k)) up.Add(k);
        releaseNext.Clear();
        foreach (var k in holdNext) if (held.Add(k)) down.Add(k);
        foreach (var k in pressNext) { if (held.Add(k)) down.Add(k); releaseNext.Add(k); }
        holdNext.Clear(); pressNext.Clear();
    }
    // Host controls: Press holds a key for one frame; Hold keeps it down until Release.
    public static void Press(KeyCode key) { lock (gate) pressNext.Add(key); }
    public static void Hold(KeyCode key) { lock (gate) { holdNext.Add(key); releaseNext.Remove(key); } }
    public static void Release(KeyCode key) { lock (gate) releaseNext.Add(key); }
    /// <summary>
    /// This property can be set so the host can place the pointer, whereas Unity's
    /// Input.mousePosition is read-only and follows the device.
    /// </summary>
    public static Vector3 mousePosition { get; set; }
    public static bool GetKey(KeyCode key) { lock (gate) { Sync(); return held.Contains(key); } }
    public static bool GetKeyDown(KeyCode key) { lock (gate) { Sync(); return down.Contains(key); } }
    public static bool GetKeyUp(KeyCode key) { lock (gate) { Sync(); return up.Contains(key); } }
    public static bool GetKey(string name) => GetKey(KeyFromName(name));
    public static bool GetKeyDown(string name) => GetKeyDown(KeyFromName(name));
    public static bool GetKeyUp(string name) => GetKeyUp(KeyFromName(name));
    // Unity's key names: "a", "1", "[1]", "left shift", "return", "f1", "mouse 0", "joystick button 0" ...
    public static KeyCode KeyFromName(string name)
    {
        string n = (name ?? "").Trim().ToLowerInvariant();
        if (n.Length == 1 && char.IsDigit(n[0])) return KeyCode.Alpha0 + (n[0] - '0');
        if (n.Length == 3 && n[0] == '[' && n[2] == ']' && char.IsDigit(n[1])) return KeyCode.Keypad0 + (n[1] - '0');
        if (n.StartsWith("mouse ") && int.TryParse(n.Substring(6), out int m)) return KeyCode.Mouse0 + m;
        if (n.StartsWith("joystick button ") && int.TryParse(n.Substring(16), out int j)) return KeyCode.JoystickButton0 + j;
        if (n == "enter") return KeyCode.KeypadEnter;
        if (n == "up" || n == "down" || n == "left" || n == "right") n += "arrow";
        // Enum.TryParse also accepts numeric strings here, so "300" gives Numlock, while Unity
        // throws for such names.
        if (Enum.TryParse(n.Replace(" ", ""), true, out KeyCode k)) return k;
        throw new ArgumentException($"Input Key named: {name} is unknown");
    }
}
}
