// Stand-in for the Unity engine: only the members that the plug-in, the host and the tests call. Objects, the
// transform tree, components and their messages, box ray casts and frames are done for real; rendering is not
// rebuilt (materials, meshes, textures and sprites only keep what is set on them).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Num = System.Numerics;

namespace UnityEngine
{
    public struct Vector2 { public float x, y; public Vector2(float x, float y) { this.x = x; this.y = y; } }
    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 back => new Vector3(0, 0, -1);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        internal Num.Vector3 N => new Num.Vector3(x, y, z);
        internal static Vector3 From(Num.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }
    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0, 0, 0, 1);
        Num.Quaternion N => new Num.Quaternion(x, y, z, w);
        static Quaternion From(Num.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);
        const float Deg = (float)(Math.PI / 180);
        // Unity turns about z, then x, then y: the same order as yaw-pitch-roll.
        public static Quaternion Euler(float x, float y, float z) => From(Num.Quaternion.CreateFromYawPitchRoll(y * Deg, x * Deg, z * Deg));
        public Vector3 eulerAngles
        {
            get
            {
                float Wrap(double a) => (float)((a / Deg % 360 + 360) % 360);
                return new Vector3(Wrap(Math.Asin(Math.Max(-1, Math.Min(1, 2 * (w * x - y * z))))),
                    Wrap(Math.Atan2(2 * (w * y + x * z), 1 - 2 * (x * x + y * y))), Wrap(Math.Atan2(2 * (w * z + x * y), 1 - 2 * (x * x + z * z))));
            }
        }
        public static Quaternion Inverse(Quaternion q) => From(Num.Quaternion.Inverse(q.N));
        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Num.Vector3 a = Num.Vector3.Normalize(from.N), b = Num.Vector3.Normalize(to.N); float d = Num.Vector3.Dot(a, b);
            if (d < -0.9999f) return From(Num.Quaternion.CreateFromAxisAngle(Num.Vector3.Normalize(Num.Vector3.Cross(a, Math.Abs(a.X) < .9f ? Num.Vector3.UnitX : Num.Vector3.UnitY)), (float)Math.PI));
            Num.Vector3 c = Num.Vector3.Cross(a, b); return From(Num.Quaternion.Normalize(new Num.Quaternion(c, 1 + d)));
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.N * b.N);
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(Num.Vector3.Transform(v.N, q.N));
    }
    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public static float Sin(float a) => (float)Math.Sin(a);
        public static float Cos(float a) => (float)Math.Cos(a);
        public static float Abs(float a) => Math.Abs(a);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Max(0, Math.Min(1, t));
    }
    public struct Color { public float r, g, b, a; public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; } }
    public struct Rect { public float x, y, width, height; public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; } }
    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
        public float SqrDistance(Vector3 p)
        {
            float Out(float v, float c, float s) => Math.Max(0, Math.Abs(v - c) - s / 2);
            return new Vector3(Out(p.x, center.x, size.x), Out(p.y, center.y, size.y), Out(p.z, center.z, size.z)).sqrMagnitude;
        }
    }
    public struct Ray { public Vector3 origin, direction; public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction.normalized; } }
    public struct RaycastHit { public Collider collider; public float distance; public Vector3 point; }

    public class Object
    {
        public string name;
        internal bool destroyed;
        public static implicit operator bool(Object o) => o != null && !o.destroyed;
        internal static readonly List<Component> live = new List<Component>();
        /// <summary>
        /// Destruction happens at once in this stub, children, components and OnDestroy included;
        /// Unity's Destroy waits until the end of the current frame, and only DestroyImmediate acts
        /// at once.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (!o) return;
            if (o is Component c) { c.gameObject.components.Remove(c); c.Gone(); return; }
            var go = (GameObject)o;
            foreach (Transform child in go.transform.children.ToArray()) Destroy(child.gameObject);
            foreach (Component part in go.components.ToArray()) part.Gone();
            go.destroyed = true; go.transform.parent?.children.Remove(go.transform);
        }
        public static void DestroyImmediate(Object o) => Destroy(o);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = Copy(original, null);
            copy.transform.position = position; copy.transform.rotation = rotation;
            copy.Wake(); return copy;
        }
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject copy = Copy(original, parent); copy.Wake(); return copy;
        }
        static GameObject Copy(GameObject original, Transform parent)
        {
            // A copy placed under a parent keeps the original's name here, while Unity appends
            // (Clone) to the root of every instantiated object.
            var copy = new GameObject(parent == null ? original.name + "(Clone)" : original.name) { activeSelf = original.activeSelf };
            Transform from = original.transform, to = copy.transform;
            to.SetParent(parent, false);
            to.localPosition = from.localPosition; to.localRotation = from.localRotation; to.localScale = from.localScale;
            foreach (Component part in original.components) if (!(part is Transform)) copy.Attach(part.Clone());
            foreach (Transform child in from.children) Copy(child.gameObject, to);
            return copy;
        }
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            live.OfType<T>().Where(c => (c as Component).gameObject.activeInHierarchy).ToArray();
    }
    public enum FindObjectsSortMode { None }
    public enum PrimitiveType { Cylinder, Cube }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;
        public bool activeSelf = true;
        public GameObject(string name = "New Game Object") { this.name = name; transform = new Transform(); Attach(transform); }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) { activeSelf = value; Wake(); }
        internal void Attach(Component part) { part.gameObject = this; part.destroyed = part.awoken = false; components.Add(part); live.Add(part); }
        // Awake runs once, when the object is first active in the hierarchy, as the engine does.
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component part in components.ToArray()) if (!part.awoken && part) { part.awoken = true; part.Send("Awake"); }
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Wake();
        }
        public T AddComponent<T>() where T : Component, new() { var part = new T(); Attach(part); if (activeInHierarchy) { part.awoken = true; part.Send("Awake"); } return part; }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            components.OfType<T>().Concat(transform.children.Where(c => includeInactive || c.gameObject.activeSelf).SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => GetComponent<T>() is T found ? found : transform.parent == null ? default : transform.parent.gameObject.GetComponentInParent<T>();
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh(); go.AddComponent<MeshRenderer>();
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>(); else go.AddComponent<CapsuleCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject;
        internal bool awoken;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        // Awake, Update and OnDestroy are found by name on the class or its bases, private or not.
        internal void Send(string message)
        {
            if (!messages.TryGetValue((GetType(), message), out MethodInfo method))
            {
                for (Type t = GetType(); method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(GetType(), message)] = method;
            }
            method?.Invoke(this, null);
        }
        internal void Gone() { if (destroyed) return; destroyed = true; live.Remove(this); if (awoken) Send("OnDestroy"); }
        internal Component Clone() { var copy = (Component)MemberwiseClone(); copy.Cloned(); return copy; }
        internal virtual void Cloned() { }
    }
    public class Behaviour : Component { public bool enabled = true; }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        public Transform parent { get; private set; }
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;
        Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 s = lossyScale, q = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(q.x / s.x, q.y / s.y, q.z / s.z);
        }
        public void SetParent(Transform value, bool worldPositionStays = true)
        {
            Vector3 at = position; Quaternion turn = rotation;
            parent?.children.Remove(this); parent = value; value?.children.Add(this);
            if (worldPositionStays) { position = at; rotation = turn; }
            gameObject.Wake();
        }
    }

    public class Collider : Component
    {
        public bool enabled = true, isTrigger;
        public virtual bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) { hit = default; return false; }
    }
    public class CapsuleCollider : Collider { }
    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;
        // The ray is taken into the box's own frame, where the box is axis aligned (slab test).
        public override bool Raycast(Ray ray, out RaycastHit hit, float maxDistance)
        {
            hit = default;
            // The ray is clamped to start at its origin (near begins at 0), so a ray that starts
            // inside the box hits it at distance zero; Unity's ray casts do not report colliders
            // that contain the ray's origin.
            Vector3 o = transform.InverseTransformPoint(ray.origin), d = transform.InverseTransformPoint(ray.origin + ray.direction) - o;
            float near = 0, far = float.MaxValue;
            float[] os = { o.x - center.x, o.y - center.y, o.z - center.z }, ds = { d.x, d.y, d.z }, half = { size.x / 2, size.y / 2, size.z / 2 };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-9f) { if (Math.Abs(os[i]) > half[i]) return false; continue; }
                float a = (-half[i] - os[i]) / ds[i], b = (half[i] - os[i]) / ds[i];
                near = Math.Max(near, Math.Min(a, b)); far = Math.Min(far, Math.Max(a, b));
            }
            if (near > far) return false;
            Vector3 point = transform.TransformPoint(o + d * near); float distance = Vector3.Distance(ray.origin, point);
            if (distance > maxDistance) return false;
            hit = new RaycastHit { collider = this, distance = distance, point = point }; return true;
        }
    }
    public static class Physics
    {
        // The nearest enabled solid collider on the ray; layers are not modelled.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask = ~0)
        {
            hitInfo = default; bool found = false;
            foreach (Collider c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
                if (c.enabled && !c.isTrigger && c.Raycast(ray, out RaycastHit hit, found ? hitInfo.distance : maxDistance)) { hitInfo = hit; found = true; }
            return found;
        }
        public static void SyncTransforms() { } // colliders read their transforms directly
    }
    public class Rigidbody : Component { public Vector3 position, linearVelocity; }

    public class Renderer : Component { public bool enabled = true; public Material sharedMaterial; }
    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class Mesh : Object
    {
        public List<Vector3> vertices = new List<Vector3>(); public List<int> triangles = new List<int>();
        public void SetVertices(List<Vector3> v) => vertices = new List<Vector3>(v);
        public void SetTriangles(List<int> t, int submesh) => triangles = new List<int>(t);
        public void RecalculateNormals() { }
        public void RecalculateBounds() { }
    }
    public class Material : Object
    {
        public Texture mainTexture; public Color color;
        readonly Dictionary<string, object> properties;
        readonly HashSet<string> keywords;
        public Material(Material source = null)
        {
            mainTexture = source?.mainTexture; color = source?.color ?? new Color(1, 1, 1);
            properties = new Dictionary<string, object>(source?.properties ?? new Dictionary<string, object> { ["_BumpMap"] = null, ["_Glossiness"] = .5f });
            keywords = new HashSet<string>(source?.keywords ?? new HashSet<string> { "_NORMALMAP" });
        }
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public void SetFloat(string name, float value) => properties[name] = value;
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
    }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public class Texture : Object { public int width, height; public TextureWrapMode wrapMode; }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "white" };
    }
    public class Sprite : Object
    {
        public Texture2D texture;
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite { texture = texture, name = texture.name };
    }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear }
    public class ParticleSystem : Component
    {
        public bool isPlaying;
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
    }
    public class AudioClip : Object { }
    public class AudioSource : Behaviour { public float volume; }

    public static class Time
    {
        public const float Frame = .1f;
        public static float unscaledTime, deltaTime = Frame;
        // Runs frames for the given seconds (one at least): time moves on and every live behaviour gets Update.
        public static void Run(float seconds)
        {
            for (int i = 0; i < Math.Max(1, (int)Math.Round(seconds / Frame)); i++)
            {
                unscaledTime += Frame;
                // Only Update is sent; Unity also calls Start before a behaviour's first Update,
                // and LateUpdate after it, which this stub never does.
                foreach (Behaviour b in Object.FindObjectsByType<Behaviour>(FindObjectsSortMode.None)) if (b && b.enabled && b.gameObject.activeInHierarchy) b.Send("Update");
            }
        }
    }
    public static class Debug
    {
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
    }
}
