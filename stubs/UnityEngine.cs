// Stand-in for the Unity engine: the MonoBehaviour messages, keys pressed this frame, unscaled time
// and an on-screen label printed to the console. The host's part (tests, example) drives it.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class MonoBehaviour
    {
        // Calls the named method on this object, private ones too, as the engine calls Awake,
        // Update, OnGUI and OnDestroy.
        public void SendMessage(string methodName)
        {
            GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);
        }
    }

    public enum KeyCode
    {
        None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12
    }

    public static class Input
    {
        // The keys pressed in this frame; the host fills it before a frame and clears it after.
        public static readonly HashSet<KeyCode> KeysDown = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
    }

    public static class Time
    {
        // Seconds since the start; the host moves it on.
        public static float unscaledTime { get; set; }
    }

    // Where a label goes on screen; the console stand-in of GUI has no use for it.
    public readonly struct Rect
    {
        public Rect(float x, float y, float width, float height)
        {
        }
    }

    public static class GUI
    {
        public static void Label(Rect position, string text)
        {
            Console.WriteLine("[screen] " + text);
        }
    }
}
