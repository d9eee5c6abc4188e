// Stand-in for Unity's engine (UnityEngine, UnityEngine.Rendering) as the mod sees it through
// Il2CppInterop: an object model of GameObjects, components, materials and shaders, with no rendering.
// Transforms compose with their parents by translation and scale only: a parent's rotation turns
// neither the position nor the rotation of its children. Destroy takes effect at once.
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    using UnityEngine.Rendering;

    public enum HideFlags { None, HideAndDontSave }

    public enum PrimitiveType { Quad }

    public enum HumanBodyBones { Head }

    public class Object : Il2CppObjectBase
    {
        /// <summary>Every object not yet destroyed, for the lookups that search the live objects.</summary>
        private static readonly HashSet<Object> Live = new(ReferenceEqualityComparer.Instance);

        private bool _destroyed;
        private string _name = "";

        public Object() => Live.Add(this);

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        /// <summary>
        /// The flags are only stored in this stub; in Unity, HideAndDontSave also hides the object
        /// from the hierarchy and keeps it out of saving and unloading.
        /// </summary>
        public HideFlags hideFlags { get; set; }

        /// <summary>
        /// In Unity, Destroy waits until after the current frame's update loop, so a check later in
        /// the same frame still finds the object.
        /// </summary>
        public static void Destroy(Object? obj)
        {
            if (obj != null)
            {
                obj.OnDestroy();
            }
        }

        public static void DestroyImmediate(Object? obj) => Destroy(obj);

        /// <summary>The stand-in loads no scenes, so every object already outlives a level change.</summary>
        public static void DontDestroyOnLoad(Object obj)
        {
        }

        protected virtual void OnDestroy()
        {
            _destroyed = true;
            Live.Remove(this);
        }

        internal static T[] LiveOf<T>() => Live.OfType<T>().ToArray();

        private static bool IsNull(Object? obj) => obj is null || obj._destroyed;

        /// <summary>A destroyed object compares equal to null, as in the engine.</summary>
        public static bool operator ==(Object? a, Object? b)
            => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public override bool Equals(object? other) => other is Object obj && this == obj;

        public override int GetHashCode() => Pointer.GetHashCode();

        public override string ToString() => name;
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.LiveOf<T>();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>
        /// Unlike Unity, the stub's primitive gets a plain Collider rather than a MeshCollider, an
        /// empty mesh, and a renderer with no material, where Unity assigns its default one.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            go.AddComponent<Collider>();
            return go;
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            component.Attach(this);
            _components.Add(component);
            return component;
        }

        internal void RemoveComponent(Component component) => _components.Remove(component);

        public T? GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        /// <summary>This object's components, then its children's in order; inactive objects only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        public T? GetComponentInChildren<T>(bool includeInactive) where T : class
            => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found) where T : class
        {
            if (!includeInactive && !go.activeInHierarchy)
            {
                return;
            }
            found.AddRange(go._components.OfType<T>());
            foreach (var child in go.transform.Children)
            {
                Collect(child.gameObject, includeInactive, found);
            }
        }

        /// <summary>Takes its components and its child objects with it, and leaves its parent.</summary>
        protected override void OnDestroy()
        {
            foreach (var child in transform.Children.ToArray())
            {
                Destroy(child.gameObject);
            }
            transform.SetParent(null);
            foreach (var component in _components.ToArray())
            {
                Destroy(component);
            }
            base.OnDestroy();
        }
    }

    public class Component : Object
    {
        private GameObject? _gameObject;

        public GameObject gameObject => _gameObject!;

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        internal void Attach(GameObject go) => _gameObject = go;

        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
            => gameObject.GetComponentsInChildren<T>(includeInactive);

        public T? GetComponentInChildren<T>(bool includeInactive) where T : class
            => gameObject.GetComponentInChildren<T>(includeInactive);

        /// <summary>The first such component on this object or the nearest of its parents.</summary>
        public T? GetComponentInParent<T>() where T : class
        {
            // This stub also returns components on inactive objects, unlike Unity's
            // GetComponentInParent without arguments, which skips objects that are not active in
            // the hierarchy.
            for (var current = transform; current != null; current = current.parent)
            {
                var found = current.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        protected override void OnDestroy()
        {
            _gameObject?.RemoveComponent(this);
            base.OnDestroy();
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public sealed class Transform : Component
    {
        private Transform? _parent;

        internal readonly List<Transform> Children = new();

        public Transform? parent => _parent;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + Vector3.Scale(_parent.lossyScale, localPosition);
            set => localPosition = _parent == null ? value : Vector3.Unscale(value - _parent.position, _parent.lossyScale);
        }

        /// <summary>Parents do not turn their children here, so the world rotation is the local one.</summary>
        public Quaternion rotation
        {
            get => localRotation;
            set => localRotation = value;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>Keeps the world position, as the engine's SetParent does by default.</summary>
        public void SetParent(Transform? parent)
        {
            var world = position;
            _parent?.Children.Remove(this);
            _parent = parent;
            _parent?.Children.Add(this);
            position = world;
        }
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The camera the game tags as its main one; the host sets it.</summary>
        public static Camera? main { get; set; }

        public RenderTexture? targetTexture { get; set; }

        public float nearClipPlane { get; set; } = 0.3f;

        public int cullingMask { get; set; } = -1;
    }

    public sealed class RenderTexture : Object
    {
        /// <summary>
        /// The size and depth are ignored in this stub; Unity's render texture keeps them as its
        /// width, height and depth.
        /// </summary>
        public RenderTexture(int width, int height, int depth)
        {
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new();

        /// <summary>
        /// Unity offers no public constructor for a shader; in this stub a shader exists only once
        /// created, and Find matches the exact name among those not destroyed.
        /// </summary>
        public Shader(string name) => this.name = name;

        public static Shader? Find(string name) => LiveOf<Shader>().FirstOrDefault(s => s.name == name);

        /// <summary>
        /// This stub numbers names 1, 2, 3 in the order they are first asked for; Unity's ids are
        /// other numbers, though they also stay fixed for the run.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out var id))
            {
                Ids[name] = id = Ids.Count + 1;
            }
            return id;
        }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<int, float> _floats = new();
        private readonly Dictionary<string, Color> _colors = new();
        private readonly HashSet<string> _keywords = new();

        public Material(Shader shader) => this.shader = shader;

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _floats = new(source._floats);
            _colors = new(source._colors);
            _keywords = new(source._keywords);
        }

        public Shader shader { get; }

        /// <summary>Starts in the opaque geometry queue.</summary>
        public int renderQueue { get; set; } = 2000;

        public void SetFloat(int nameId, float value) => _floats[nameId] = value;

        public float GetFloat(int nameId) => _floats.TryGetValue(nameId, out var value) ? value : 0f;

        public void SetColor(string name, Color value) => _colors[name] = value;

        public Color GetColor(string name) => _colors.TryGetValue(name, out var value) ? value : default;

        /// <summary>
        /// Keywords are only recorded in this stub; in Unity they pick the shader variant the
        /// material draws with.
        /// </summary>
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);

        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);
    }

    public sealed class Mesh : Object
    {
        public int subMeshCount { get; set; } = 1;

        /// <summary>
        /// Settable in this stub, unlike Unity, where the blend shape count is read-only and
        /// follows the shapes added to the mesh.
        /// </summary>
        public int blendShapeCount { get; set; }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh? sharedMesh { get; set; }
    }

    public class Collider : Component
    {
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        /// <summary>Hands out a copy: only assigning an array changes the renderer.</summary>
        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => new(_materials);
            set => _materials = value.ToArray();
        }
    }

    public sealed class MeshRenderer : Renderer
    {
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> _weights = new();
        private Transform[] _bones = Array.Empty<Transform>();

        public Mesh? sharedMesh { get; set; }

        public Il2CppReferenceArray<Transform> bones
        {
            get => new(_bones);
            set => _bones = value.ToArray();
        }

        public Transform? rootBone { get; set; }

        public Bounds localBounds { get; set; }

        public float GetBlendShapeWeight(int index) => _weights.TryGetValue(index, out var weight) ? weight : 0f;

        public void SetBlendShapeWeight(int index, float value) => _weights[index] = value;
    }

    /// <summary>An animator with no humanoid avatar behind it: no body bone is mapped.</summary>
    public sealed class Animator : Behaviour
    {
        public Transform? GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }

    public static class Time
    {
        public static float timeScale { get; set; } = 1f;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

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

        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);

        /// <summary>Undoes Scale; an axis scaled to zero gives zero.</summary>
        internal static Vector3 Unscale(Vector3 a, Vector3 b)
            => new(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);

        public override string ToString() => FormattableString.Invariant($"({x:0.00}, {y:0.00}, {z:0.00})");
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public static Color white => new(1f, 1f, 1f, 1f);

        public override string ToString() => FormattableString.Invariant($"RGBA({r:0.000}, {g:0.000}, {b:0.000}, {a:0.000})");
    }

    public struct Bounds
    {
        public Vector3 center, size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }
    }
}
