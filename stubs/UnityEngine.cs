// Stand-in for the Unity engine (UnityEngine) and URP's DecalProjector. Not the engine: it draws nothing.
// It keeps the object hierarchy, components and their messages (Awake, OnEnable, OnDisable, Update),
// materials as property tables, and reads only a PNG's size. Time.Advance is the host's frame step.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// The copy keeps the original's name, unlike Unity, which appends (Clone) to an
        /// instantiated object's name.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var copy = Instantiate(original);
            copy.transform.SetParent(parent, false);
            return copy;
        }

        protected virtual Object Copy() => (Object)MemberwiseClone();
    }

    public enum PrimitiveType { Cube }

    public sealed class GameObject : Object
    {
        private readonly List<Component> components = new();

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)components[0];

        private void Attach(Component component)
        {
            component.gameObject = this;
            if (component is Transform && components.Count > 0) components[0] = component;
            else components.Add(component);
        }

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), true);
            Attach(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.live.Add(behaviour);
                behaviour.Send("Awake");
                behaviour.Send("OnEnable");
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            components.OfType<T>().Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>())).ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>().FirstOrDefault();

        /// <summary>A deep copy: every component and every child, as Unity instantiates a prefab.</summary>
        protected override Object Copy()
        {
            // No Awake or OnEnable is sent to the copied behaviours and they are not added to the
            // Update list, unlike Unity, which wakes the behaviours of an instantiated object.
            var copy = new GameObject(name);
            foreach (var component in components)
            {
                // Fields pointing to other objects in the copied hierarchy still point to the
                // originals, unlike Unity, which redirects such references to the matching clones.
                var clone = component.Clone();
                if (clone is Transform t) t.Detach();
                copy.Attach(clone);
            }
            foreach (var child in transform.children) Instantiate(child.gameObject, copy.transform);
            return copy;
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var cube = new GameObject(type.ToString());
            cube.AddComponent<MeshRenderer>();
            cube.AddComponent<BoxCollider>();
            return cube;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);

        internal Component Clone() => (Component)MemberwiseClone();

        /// <summary>Calls a message method such as Update; like Unity, an exception in it is logged, not thrown.</summary>
        internal void Send(string message)
        {
            try
            {
                GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine($"Exception in {GetType().Name}.{message}: {e.InnerException}");
            }
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new();
        private Transform _parent;
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Quaternion rotation;

        public Transform parent { get => _parent; set => SetParent(value); }

        public Vector3 position
        {
            // Only the parents' positions are added; their rotation and scale are ignored, unlike
            // Unity, which applies the full parent transform.
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            var world = position;
            _parent?.children.Remove(this);
            _parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        internal void Detach()
        {
            children = new List<Transform>();
            _parent = null;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition, anchorMax, anchorMin, sizeDelta, offsetMax, offsetMin;
        public Vector3 anchoredPosition3D;
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                Send(value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new();
    }

    public class Camera : Behaviour
    {
        /// <summary>
        /// One fixed camera made once, unlike Unity, which looks up an enabled camera tagged
        /// MainCamera and can give null.
        /// </summary>
        public static Camera main { get; } = new GameObject("Main Camera").AddComponent<Camera>();
    }

    public class CanvasGroup : Behaviour { }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// Gives and sets the shared material itself, unlike Unity, which gives the renderer its
        /// own copy on first access.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
    }

    public class MeshRenderer : Renderer { }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider { }

    public class Shader : Object
    {
        public Shader(string name) { this.name = name; }
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        private readonly SortedDictionary<string, object> properties = new(StringComparer.Ordinal);

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            mainTexture = source.mainTexture;
            properties = new SortedDictionary<string, object>(source.properties, StringComparer.Ordinal);
        }

        protected override Object Copy() => new Material(this);

        public void SetColor(string property, Color value) => properties[property] = value;
        public void SetFloat(string property, float value) => properties[property] = value;
        public void SetInteger(string property, int value) => properties[property] = value;

        public override string ToString() =>
            $"{name} [{shader.name}]" + string.Concat(properties.Select(p => FormattableString.Invariant($" {p.Key}={p.Value}")))
            + (mainTexture != null ? $" texture={mainTexture}" : "");
    }

    public class Texture : Object
    {
        public int width, height;

        public override string ToString() => $"{width}x{height}";
    }

    public enum TextureFormat { RGBA32 }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>Takes the size from the PNG header; the pixels are not kept.</summary>
        public bool LoadImage(byte[] data)
        {
            // Only a PNG header is accepted; Unity also decodes JPG data.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Font : Object
    {
        public Font(string path) { name = Path.GetFileName(path); }
    }

    /// <summary>
    /// Reads the placeholder bundle: one asset a line, "name material shader name" or "name prefab";
    /// lines starting with # are comments.
    /// </summary>
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, string[]> assets = new();

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            foreach (var line in File.ReadAllLines(path).Where(l => l.Trim().Length > 0 && !l.StartsWith("#")))
            {
                var parts = line.Split(new[] { ' ' }, 3);
                bundle.assets[parts[0]] = parts;
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assets.TryGetValue(name, out var asset)) return null;
            Object loaded = asset[1] == "material" ? new Material(new Shader(asset[2])) { name = name } : new GameObject(name);
            return loaded as T;
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new(1f, 1f, 1f);
        public static Color gray => new(0.5f, 0.5f, 0.5f);
        public static Color magenta => new(1f, 0f, 1f);

        public override string ToString() => FormattableString.Invariant($"RGBA({r:0.###}, {g:0.###}, {b:0.###}, {a:0.###})");
    }

    public struct Vector2 { }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);

        public static float Distance(Vector3 a, Vector3 b)
        {
            var d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
    }

    public struct Quaternion { }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float InverseLerp(float a, float b, float value) => a == b ? 0f : Math.Min(1f, Math.Max(0f, (value - a) / (b - a)));
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }

        /// <summary>One frame of the given length: Update on every enabled behaviour.</summary>
        public static void Advance(float seconds)
        {
            deltaTime = seconds;
            // Start is never sent, unlike Unity, which calls it once before a behaviour's first
            // Update.
            foreach (var behaviour in MonoBehaviour.live.ToArray())
            {
                if (behaviour.enabled) behaviour.Send("Update");
            }
        }
    }

    public static class Random
    {
        private static readonly System.Random random = new();

        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    /// <summary>Records what is drawn; a toggle whose label is in Clicks flips once, as a click would.</summary>
    public static class GUILayout
    {
        public static readonly List<string> Drawn = new();
        public static readonly HashSet<string> Clicks = new();

        public static void Label(string text) => Drawn.Add(text);

        public static bool Toggle(bool value, string text)
        {
            if (Clicks.Remove(text)) value = !value;
            Drawn.Add($"[{(value ? "x" : " ")}] {text}");
            return value;
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class DecalProjector : Behaviour
    {
        public Vector3 size, pivot;
        public float drawDistance;
        public Material material;
    }
}
