// Plain stand-in for the Unity engine and its UI module, which run src/Plugin.cs in the game: only
// the members that the plugin, example/ and tests/ call. Nothing is drawn.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode { A, D, R, S, W, Alpha9, UpArrow, DownArrow, LeftArrow, RightArrow, LeftAlt }
    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextAnchor { MiddleCenter }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector2Int
    {
        public int x, y;
        public Vector2Int(int x, int y) { this.x = x; this.y = y; }
        public static Vector2Int up => new Vector2Int(0, 1);
        public static Vector2Int down => new Vector2Int(0, -1);
        public static Vector2Int left => new Vector2Int(-1, 0);
        public static Vector2Int right => new Vector2Int(1, 0);
        public static Vector2Int operator +(Vector2Int a, Vector2Int b) => new Vector2Int(a.x + b.x, a.y + b.y);
        public static bool operator ==(Vector2Int a, Vector2Int b) => a.x == b.x && a.y == b.y;
        public static bool operator !=(Vector2Int a, Vector2Int b) => !(a == b);
        public override bool Equals(object other) => other is Vector2Int v && v == this;
        public override int GetHashCode() => x * 31 + y;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1, 1);
        public static Color green => new Color(0, 1, 0, 1);
        public static Color red => new Color(1, 0, 0, 1);
        public static Color blue => new Color(0, 0, 1, 1);
        public static Color yellow => new Color(1, 1, 0, 1);
    }

    public struct Rect
    {
        /// <summary>
        /// The arguments are dropped, unlike Unity's Rect, which keeps its position and size.
        /// </summary>
        public Rect(float x, float y, float width, float height) { }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => System.Math.Max(a, b);
    }

    public static class Random
    {
        static System.Random random = new System.Random();
        public static void InitState(int seed) => random = new System.Random(seed);
        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
    }

    public static class Input
    {
        internal static HashSet<KeyCode> keys = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => keys.Contains(key);
        /// <summary>
        /// True for every key in this frame's set, the same as GetKey. Unity's GetKeyDown is true
        /// only in the frame the key went down, but Host.Play presses keys for a single frame, so
        /// the two agree there.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => keys.Contains(key);
    }

    public class Object
    {
        public string name;
        internal bool destroyed;
        public static implicit operator bool(Object obj) => obj != null && !obj.destroyed;
        /// <summary>
        /// Takes only a GameObject, so a component fails the cast, and removes it at once. Unity's
        /// Destroy also accepts components and destroys after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj) => ((GameObject)obj).Remove();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            // Every object is a UI object here, so its transform is a RectTransform.
            transform = new RectTransform { gameObject = this };
            components.Add(transform);
            scene.Add(this);
        }

        public T AddComponent<T>() where T : Component, new()
        {
            if (transform is T existing) return existing;
            var component = new T { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour behaviour) Frame.Add(behaviour);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();
        public void SetActive(bool value) => activeSelf = value;
        public static GameObject Find(string name) => scene.FirstOrDefault(g => g.name == name && g.activeSelf);

        internal void Remove()
        {
            destroyed = true;
            scene.Remove(this);
            transform.parent?.children.Remove(transform);
            foreach (var child in transform.children.ToArray()) child.gameObject.Remove();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();
        /// <summary>
        /// The object is not taken out of its old parent's children, a null parent throws, and
        /// worldPositionStays is ignored. Unity's SetParent moves the object and takes null to
        /// unparent it.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays) { parent = newParent; newParent.children.Add(this); }
        public Transform Find(string childName) => children.FirstOrDefault(c => c.gameObject.name == childName);
        public IEnumerator GetEnumerator() => children.GetEnumerator();
    }

    public class RectTransform : Transform
    {
        public Vector2 sizeDelta, anchoredPosition;
    }

    public class Canvas : Component
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
        public void StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Frame.Routine { owner = this, body = routine };
            Frame.routines.Add(coroutine);
            Frame.Resume(coroutine);
        }
        public void StopAllCoroutines() => Frame.routines.RemoveAll(r => r.owner == this);
    }

    // The engine's frame loop. Each frame, every active MonoBehaviour gets Start before its first
    // Update, then Update (one made during the frame too), then the coroutines whose wait is over run on.
    public static class Frame
    {
        internal class Routine { public MonoBehaviour owner; public IEnumerator body; public float wake; }
        internal static readonly List<Routine> routines = new List<Routine>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static float now;

        // Runs one frame of deltaTime seconds in which the given keys are pressed (and held).
        public static void Run(float deltaTime, params KeyCode[] keys)
        {
            Time.deltaTime = deltaTime;
            now += deltaTime;
            Input.keys = new HashSet<KeyCode>(keys);
            for (int i = 0; i < behaviours.Count; i++)
            {
                var behaviour = behaviours[i];
                if (!behaviour.gameObject.activeSelf) continue;
                if (!behaviour.started) { behaviour.started = true; Call(behaviour, "Start"); }
                Call(behaviour, "Update");
            }
            foreach (var routine in routines.ToArray())
                if (routine.wake <= now) Resume(routine);
        }

        // Empties the scene, as a new start of the game does.
        public static void Reset()
        {
            GameObject.scene.Clear(); behaviours.Clear(); routines.Clear();
            now = 0;
        }

        internal static void Add(MonoBehaviour behaviour) { behaviours.Add(behaviour); Call(behaviour, "Awake"); }

        internal static void Resume(Routine routine)
        {
            // Each yielded value must be a WaitForSeconds, or the cast throws. Unity also takes a
            // yielded null and resumes that coroutine on the next frame.
            if (routine.body.MoveNext()) routine.wake = now + ((WaitForSeconds)routine.body.Current).seconds;
            else routines.Remove(routine);
        }

        static void Call(MonoBehaviour behaviour, string method) =>
            behaviour.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null);
    }

    public class Texture2D : Object
    {
        public int width, height;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        // Takes the size from the PNG header (the signature, then the IHDR chunk); pixels are not decoded.
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Only PNG data passes here; Unity's LoadImage also reads JPG.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.width = BigEndian(data, 16);
            tex.height = BigEndian(data, 20);
            return true;
        }

        static int BigEndian(byte[] data, int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
    }

    public class Sprite : Object
    {
        /// <summary>
        /// Returns a new empty sprite and ignores all three arguments.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public class Font : Object { }

    public static class Resources
    {
        public static T GetBuiltinResource<T>(string path) where T : Object, new() => new T { name = path };
    }
}

namespace UnityEngine.UI
{
    public class Image : Component
    {
        public Sprite sprite;
        public Color color = Color.white;
    }

    public class Text : Component
    {
        public string text;
        public Font font;
        public int fontSize;
        public Color color;
        public TextAnchor alignment;
    }

    public class CanvasScaler : Component { }

    public class GraphicRaycaster : Component { }
}
