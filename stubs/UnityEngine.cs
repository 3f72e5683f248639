// Stand-in for the Unity engine: just the members that src/ calls, plus a frame runner and key
// presses for a host (Engine.RunFrame, Engine.Reset, Input.Press). Nothing is rendered or heard:
// what a source plays, a voice says or the screen shows is printed with the simulated time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<(MonoBehaviour owner, Stack<IEnumerator> stack)> coroutines = new List<(MonoBehaviour, Stack<IEnumerator>)>();
        private static string screen = "";

        internal static void Print(string text) => Console.WriteLine($"[{Time.time,7:0.00} s] {text}");

        // One frame: time moves on, then Start (once) and Update, the coroutines, OnGUI, and what
        // started playing this frame.
        public static void RunFrame(float seconds)
        {
            Time.deltaTime = seconds;
            Time.time += seconds;
            AudioSettings.dspTime += seconds;
            Input.down = new HashSet<KeyCode>(Input.pressed);
            Input.pressed.Clear();
            foreach (MonoBehaviour behaviour in Running())
            {
                if (!behaviour.started) { behaviour.started = true; behaviour.Call("Start"); }
                if (behaviour.isAlive) behaviour.Call("Update");
            }
            foreach (var coroutine in coroutines.ToList())
                if (coroutine.owner.isAlive) Step(coroutine.stack);
            GUI.labels.Clear();
            foreach (MonoBehaviour behaviour in Running()) behaviour.Call("OnGUI");
            string labels = string.Join("\n          ", GUI.labels);
            if (labels != screen) Print("screen: " + (labels == "" ? "(clear)" : labels));
            screen = labels;
            foreach (AudioSource source in AudioSource.starting)
                Print($"{source.gameObject.path} plays {source.clip.name} from {source.time:0.0} s{(source.mute ? " (muted)" : "")}");
            AudioSource.starting.Clear();
        }

        public static void Reset()
        {
            foreach (Object o in Object.live.ToList()) Object.Destroy(o);
            coroutines.Clear();
            Time.time = Time.deltaTime = 0;
            AudioSettings.dspTime = 0;
            Input.pressed.Clear();
            Input.down.Clear();
            screen = "";
        }

        private static List<MonoBehaviour> Running() =>
            Object.live.OfType<MonoBehaviour>().Where(b => b.gameObject.activeSelf).ToList();

        internal static void Start(MonoBehaviour owner, IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            coroutines.Add((owner, stack));
            Step(stack);
        }

        // Runs a coroutine to its next yield: a yielded IEnumerator runs nested, a web request (done
        // at once) goes straight on, anything else waits for the next frame.
        private static void Step(Stack<IEnumerator> stack)
        {
            while (stack.Count > 0)
            {
                if (!stack.Peek().MoveNext()) { stack.Pop(); continue; }
                if (stack.Peek().Current is IEnumerator nested) stack.Push(nested);
                else if (!(stack.Peek().Current is AsyncOperation)) return;
            }
        }
    }

    public class Object
    {
        internal static readonly List<Object> live = new List<Object>();
        internal bool isAlive => live.Contains(this);

        public string name { get; set; }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            live.OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeSelf).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();

        // A GameObject goes with its components and children.
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
                foreach (Object part in live.Where(o => o is Component c && ReferenceEquals(c.gameObject, go)
                                                        || o is GameObject child && child.transform.parent == go.transform).ToList())
                    Destroy(part);
            if (obj is MonoBehaviour behaviour && behaviour.isAlive) behaviour.Call("OnDestroy");
            // Removal is immediate here, unlike Unity, which destroys objects after the current
            // frame's update loop, so within a frame a destroyed object already equals null.
            live.Remove(obj);
            obj.destroyed = true;
        }

        private bool destroyed;

        // As in Unity, a destroyed object equals null.
        public static bool operator ==(Object a, Object b) =>
            ReferenceEquals(a, b) || (a is null || a.destroyed) && (b is null || b.destroyed);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class GameObject : Object
    {
        public readonly Transform transform = new Transform();
        internal bool activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform.gameObject = this;
            live.Add(this);
        }

        internal string path => transform.parent == null ? name : transform.parent.gameObject.path + "/" + name;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this, name = name };
            live.Add(component);
            if (activeSelf && component is MonoBehaviour behaviour) behaviour.Call("Awake");
            return component;
        }

        // Components added while inactive wake when the object is activated.
        public void SetActive(bool value)
        {
            bool waking = value && !activeSelf;
            activeSelf = value;
            if (waking)
                foreach (MonoBehaviour behaviour in live.OfType<MonoBehaviour>().Where(b => ReferenceEquals(b.gameObject, this)).ToList())
                    behaviour.Call("Awake");
        }
    }

    public class Transform
    {
        internal GameObject gameObject;
        internal Transform parent;

        public void SetParent(Transform parent, bool worldPositionStays) { this.parent = parent; }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component
    {
        internal bool started, awake;

        public void StartCoroutine(IEnumerator routine) => Engine.Start(this, routine);

        // Awake runs once; the other messages every time.
        internal void Call(string message)
        {
            if (message == "Awake")
            {
                if (awake) return;
                awake = true;
            }
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class AudioClip : Object
    {
        private readonly float[] data;

        // Interleaved samples, as the web request decodes them.
        public AudioClip(string name, float[] data, int channels, int frequency)
        {
            this.name = name;
            this.data = data;
            this.channels = channels;
            this.frequency = frequency;
        }

        public int samples => data.Length / channels;
        public int channels { get; }
        public int frequency { get; }
        public float length => (float)samples / frequency;

        public bool GetData(float[] buffer, int offsetSamples)
        {
            // A read past the end leaves the rest of the buffer untouched, unlike Unity, which
            // wraps around to the clip's start.
            Array.Copy(data, offsetSamples * channels, buffer, 0, Math.Min(buffer.Length, data.Length - offsetSamples * channels));
            return true;
        }
    }

    public enum AudioType { UNKNOWN, WAV, OGGVORBIS, MPEG }
    public enum AudioRolloffMode { Linear }

    public class AudioSource : Component
    {
        internal static readonly List<AudioSource> starting = new List<AudioSource>();

        public bool playOnAwake, mute;
        public float spatialBlend, minDistance, maxDistance, dopplerLevel, volume = 1, time;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        public AudioClip clip;

        // Printed at the end of the frame, from the time set after Play.
        public void Play() { if (!starting.Contains(this)) starting.Add(this); }

        // As in Unity, a destroyed source can't be used.
        public void Stop()
        {
            // This stub throws InvalidOperationException, where Unity throws
            // MissingReferenceException.
            if (this == null) throw new InvalidOperationException($"{name} was destroyed.");
            starting.Remove(this);
            Engine.Print($"{gameObject.path} stops");
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1)
        {
            if (this == null) throw new InvalidOperationException($"{name} was destroyed.");
            Engine.Print($"{gameObject.path} plays {clip.name} once at volume {volume * volumeScale:0.00}{(mute ? " (muted)" : "")}");
        }
    }

    public static class AudioSettings
    {
        public static double dspTime { get; internal set; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public enum KeyCode { None, Minus, Equals, LeftBracket, RightBracket, O, P, Y }

    public static class Input
    {
        internal static HashSet<KeyCode> pressed = new HashSet<KeyCode>(), down = new HashSet<KeyCode>();

        // Pressed now, down during the next frame.
        public static void Press(KeyCode key) => pressed.Add(key);

        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
        public static float Round(float f) => MathF.Round(f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        /// <summary>
        /// NextDouble never returns 1, unlike Unity's Random.value, which can.
        /// </summary>
        public static float value => (float)random.NextDouble();
        public static int Range(int min, int max) => random.Next(min, max);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { }
    }

    public struct Color
    {
        /// <summary>
        /// The channels are dropped here, so GUI.color holds nothing, unlike Unity, which keeps r,
        /// g and b and sets alpha to 1.
        /// </summary>
        public Color(float r, float g, float b) { }
        public static Color white => new Color(1, 1, 1);
    }

    public enum FontStyle { Normal, Bold }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        internal static readonly List<string> labels = new List<string>();

        public static GUISkin skin { get; } = new GUISkin();
        public static Color color { get; set; }

        /// <summary>
        /// Only the text is kept and position and style are ignored, where Unity draws the label
        /// with them.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) => labels.Add(text);
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup { }
}
