// Stand-in for Unity's UnityEngine (the engine Valheim runs on), written for this mod's callers only:
// objects with a transform hierarchy, MonoBehaviour messages found by reflection, a frame call for the host,
// Instantiate as a deep copy, vector math and plain holders for materials, textures, sounds and particles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    /// <summary>
    /// The order is ignored: RunFrame calls behaviours in the order FindObjectsOfType lists them,
    /// while Unity uses this value to order script execution.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public DefaultExecutionOrder(int order) { } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute { public readonly Type m_Type0; public RequireComponent(Type type) => m_Type0 = type; }

    public static class Application
    {
        public static bool isBatchMode;

        /// <summary>The host's frame: Start for new behaviours, then every Update, then every LateUpdate.</summary>
        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            var behaviours = Object.FindObjectsOfType<MonoBehaviour>();
            foreach (var behaviour in behaviours)
                if (!behaviour.m_started && behaviour.isActiveAndEnabled) { behaviour.m_started = true; behaviour.Send("Start"); }
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var behaviour in behaviours) if (behaviour.m_started && behaviour.isActiveAndEnabled) behaviour.Send(message);
        }
    }

    public static class Time { public static float deltaTime; }

    public class Object
    {
        internal bool m_destroyed;
        private string m_name = "";
        public virtual string name { get => m_name; set => m_name = value; }

        public static bool operator ==(Object a, Object b) => a is null || a.m_destroyed ? b is null || b.m_destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>
        /// Destroys at once; Unity's Destroy waits until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject gameObject) gameObject.Kill();
            else if (obj is Component component) component.Kill();
            obj.m_destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(o => o.activeInHierarchy).SelectMany(o => o.m_components.OfType<T>()).ToArray();

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => Copy(original, null, (position, rotation));
        public static GameObject Instantiate(GameObject original, Transform parent = null) => Copy(original, parent, null);

        /// <summary>Copies the object's hierarchy, its components and their serialized fields; references inside it point at the copies.</summary>
        private static GameObject Copy(GameObject original, Transform parent, (Vector3, Quaternion)? pose)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            var copy = CopyTree(original, map);
            foreach (var pair in map) if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            copy.name = original.name + "(Clone)";
            copy.transform.SetParent(parent, false);
            if (pose != null) (copy.transform.position, copy.transform.rotation) = pose.Value;
            copy.Refresh();
            return copy;
        }

        private static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, m_active = source.m_active };
            map[source] = copy; map[source.transform] = copy.transform;
            foreach (var component in source.m_components.Where(c => c is not Transform))
            {
                var clone = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.m_gameObject = copy; copy.m_components.Add(clone); map[component] = clone;
            }
            foreach (var child in source.transform.m_children) CopyTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            for (var type = source.GetType(); type != null; type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsInitOnly || field.IsNotSerialized || !(field.IsPublic || field.IsDefined(typeof(SerializeField)))) continue;
                    var value = field.GetValue(source);
                    // A field holding a plain object is copied with the value's own runtime type,
                    // and a null stays null; Unity copies by the field's declared type and fills a
                    // null serializable class field with a new instance.
                    if (value is null or Object or ValueType || value.GetType().IsSerializable) field.SetValue(target, CopyValue(value, map));
                }
        }

        private static object CopyValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null or string or ValueType: return value;
                case Object reference: return map.TryGetValue(reference, out var copy) ? copy : reference;
                case Array array:
                    var items = (Array)array.Clone();
                    for (int i = 0; i < items.Length; i++) items.SetValue(CopyValue(array.GetValue(i), map), i);
                    return items;
                case IList list:
                    var copies = (IList)Activator.CreateInstance(list.GetType());
                    foreach (var item in list) copies.Add(CopyValue(item, map));
                    return copies;
            }
            var result = Activator.CreateInstance(value.GetType(), true);
            CopyFields(value, result, map);
            return result;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> m_components = new();
        internal bool m_active = true;
        public int layer;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { m_gameObject = this };
            m_components.Add(transform);
            All.Add(this);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => m_active && !m_destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) { m_active = value; Refresh(); }

        internal void Refresh() { foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>(true)) behaviour.Activate(); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_gameObject = this; m_components.Add(component);
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            (component as MonoBehaviour)?.Activate();
            return component;
        }

        public Component GetComponent(Type type) => m_components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(m_components.OfType<T>());
            foreach (var child in transform.m_children) child.gameObject.Collect(found, includeInactive);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var primitive = new GameObject(type.ToString());
            primitive.AddComponent<MeshFilter>(); primitive.AddComponent<MeshRenderer>(); primitive.AddComponent<Collider>();
            return primitive;
        }

        internal void Kill()
        {
            foreach (var child in transform.m_children.ToArray()) DestroyImmediate(child.gameObject);
            foreach (var component in m_components.ToArray()) DestroyImmediate(component);
            transform.m_parent?.m_children.Remove(transform);
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject.name; set => m_gameObject.name = value; }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        internal virtual void Kill() => m_gameObject.m_components.Remove(this);
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: changing it sends no OnEnable or OnDisable, and it does not stop a
        /// running Update until RunFrame checks it again, while setting Unity's enabled property
        /// sends those messages at once.
        /// </summary>
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && !m_destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool m_awoken, m_live, m_started;

        internal void Send(string message)
        {
            for (var type = GetType(); type != typeof(MonoBehaviour); type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null) { method.Invoke(this, BindingFlags.DoNotWrapExceptions, null, null, null); return; }
            }
        }

        /// <summary>Awake once the object is first active, then OnEnable or OnDisable as it turns on or off.</summary>
        internal void Activate()
        {
            bool active = isActiveAndEnabled;
            // Awake here waits until the behaviour itself is enabled, while Unity sends Awake as
            // soon as the object is active, even to a disabled behaviour.
            if (active && !m_awoken) { m_awoken = true; Send("Awake"); }
            if (active != m_live && !m_destroyed) { m_live = active; Send(active ? "OnEnable" : "OnDisable"); }
        }

        internal override void Kill()
        {
            if (m_live) { m_live = false; Send("OnDisable"); }
            if (m_awoken) Send("OnDestroy");
            base.Kill();
        }
    }

    public sealed class Transform : Component
    {
        internal Transform m_parent;
        internal readonly List<Transform> m_children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = new(1f, 1f, 1f);

        public Transform parent => m_parent;
        public Vector3 position
        {
            // Parent scale is left out, so localScale never affects world positions; Unity also
            // scales localPosition by each parent's scale.
            get => m_parent is null ? localPosition : m_parent.position + m_parent.rotation * localPosition;
            set => localPosition = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * (value - m_parent.position);
        }
        public Quaternion rotation
        {
            get => m_parent is null ? localRotation : m_parent.rotation * localRotation;
            set => localRotation = m_parent is null ? value : Quaternion.Inverse(m_parent.rotation) * value;
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            var (worldPosition, worldRotation) = (position, rotation);
            m_parent?.m_children.Remove(this);
            m_parent = parent;
            parent?.m_children.Add(this);
            if (worldPositionStays) { position = worldPosition; rotation = worldRotation; }
        }

        public bool IsChildOf(Transform other)
        {
            for (var transform = this; transform is not null; transform = transform.m_parent) if (transform == other) return true;
            return false;
        }

        /// <summary>
        /// Compares only the direct children's names; Unity's Find also follows a path such as
        /// "Arm/Hand" down the hierarchy.
        /// </summary>
        public Transform Find(string name) => m_children.FirstOrDefault(child => child.name == name);
    }

    public class Renderer : Component { public bool enabled = true; public Material sharedMaterial; }
    public sealed class MeshRenderer : Renderer { }
    public sealed class MeshFilter : Component { }
    public sealed class Collider : Component { }
    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class TrailRenderer : Renderer
    {
        public float time = 5f, startWidth = 1f, endWidth = 1f, minVertexDistance = .1f;
        public Color startColor, endColor;
        public int numCornerVertices, numCapVertices;
        public bool emitting = true;
        /// <summary>Drops the trail's points; the stand-in records none, as nothing moves here.</summary>
        public void Clear() { }
    }

    public sealed class Animator : Behaviour
    {
        /// <summary>False: the stand-in has no avatar, so bones are found by name.</summary>
        public bool isHuman;
        public Transform GetBoneTransform(HumanBodyBones bone) => null;
    }

    public enum HumanBodyBones { LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum AudioRolloffMode { Logarithmic, Linear }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere }

    public sealed class AudioClip : Object
    {
        public int samples, channels, frequency;
        private float[] m_data;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, m_data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int start = offsetSamples * channels;
            Array.Copy(data, 0, m_data, start, Math.Min(data.Length, m_data.Length - start));
            return true;
        }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f, spatialBlend, minDistance = 1f, maxDistance = 500f, dopplerLevel = 1f;
        public AudioRolloffMode rolloffMode;
        public bool isPlaying;
        /// <summary>
        /// isPlaying stays true once set, because no time passes for the clip here; in Unity it
        /// turns false when the clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public readonly MainModule main = new();
        public readonly EmissionModule emission = new();
        public readonly ShapeModule shape = new();
        public readonly ColorOverLifetimeModule colorOverLifetime = new();
        public bool isPlaying;
        public void Play() => isPlaying = true;
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;

        public sealed class MainModule
        {
            public float startLifetime, startSpeed, startSize;
            public int maxParticles;
            public ParticleSystemSimulationSpace simulationSpace;
            public Color startColor;
        }
        public sealed class EmissionModule { public float rateOverTime; }
        public sealed class ShapeModule { public ParticleSystemShapeType shapeType; public float radius; }
        public sealed class ColorOverLifetimeModule { public bool enabled; public Gradient color; }
    }

    public sealed class Gradient
    {
        public GradientColorKey[] colorKeys; public GradientAlphaKey[] alphaKeys;
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }
    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color color, float time) { this.color = color; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    /// <summary>
    /// Any name gives a new shader here, while Unity returns null for a shader it cannot find.
    /// </summary>
    public sealed class Shader : Object { public static Shader Find(string name) => new() { name = name }; }

    /// <summary>A property store: a copy keeps its source's properties, and HasProperty answers for those.</summary>
    public sealed class Material : Object
    {
        private readonly Dictionary<string, object> m_properties;
        /// <summary>
        /// Starts with no properties, so HasProperty stays false until a property is set; in Unity
        /// it is true for every property the shader declares.
        /// </summary>
        public Material(Shader shader) => m_properties = new();
        public Material(Material source) { m_properties = new(source.m_properties); name = source.name; }
        public Texture mainTexture { get => m_properties.GetValueOrDefault("_MainTex") as Texture; set => SetTexture("_MainTex", value); }
        public bool HasProperty(string name) => m_properties.ContainsKey(name);
        public void SetColor(string name, Color value) => m_properties[name] = value;
        public void SetFloat(string name, float value) => m_properties[name] = value;
        public void SetTexture(string name, Texture value) => m_properties[name] = value;
        /// <summary>Keywords only pick shader variants, and nothing is drawn here.</summary>
        public void EnableKeyword(string keyword) { }
    }

    public class Texture : Object { public int width, height; public TextureWrapMode wrapMode; public FilterMode filterMode; }

    public sealed class Texture2D : Texture
    {
        internal Color[] m_pixels;
        public static readonly Texture2D whiteTexture = new(4, 4);
        static Texture2D() => Array.Fill(whiteTexture.m_pixels, new Color(1f, 1f, 1f));
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true) => Resize(width, height);
        internal void Resize(int width, int height) { this.width = width; this.height = height; m_pixels = new Color[width * height]; }
        public void SetPixel(int x, int y, Color color) => m_pixels[y * width + x] = color;
        /// <summary>Uploads the pixels to the graphics card; there is none here.</summary>
        public void Apply() { }
    }

    public static class ImageConversion
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        /// <summary>Reads a PNG's size from its header into the texture; false for anything that is not a PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only the width and height are read and the pixels stay empty; Unity's LoadImage also
            // decodes the pixels and accepts JPG data as well.
            if (data.Length < 24 || !data.Take(8).SequenceEqual(PngSignature)) return false;
            static int BigEndian(byte[] bytes, int at) => bytes[at] << 24 | bytes[at + 1] << 16 | bytes[at + 2] << 8 | bytes[at + 3];
            tex.Resize(BigEndian(data, 16), BigEndian(data, 20));
            return true;
        }
    }

    public struct Rect { public Rect(float x, float y, float width, float height) { } }

    public sealed class Sprite : Object
    {
        public Texture2D texture;
        /// <summary>
        /// The rect and pivot are ignored, so the sprite always stands for the whole texture,
        /// unlike Unity, which cuts the sprite to the given rect.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new() { name = texture.name, texture = texture };
    }

    public static class Random
    {
        private static readonly System.Random Source = new();
        /// <summary>
        /// NextDouble is below 1, so the maximum itself never comes out, while Unity's float Range
        /// can return it.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)Source.NextDouble() * (maxInclusive - minInclusive);
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f, Rad2Deg = 180f / MathF.PI;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Abs(float value) => MathF.Abs(value);
        public static float Sqrt(float value) => MathF.Sqrt(value);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Pow(float value, float power) => MathF.Pow(value, power);
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color red => new(1f, 0f, 0f);
        public static Color yellow => new(1f, .92f, .016f);
        public static Color operator *(Color color, float factor) => new(color.r * factor, color.g * factor, color.b * factor, color.a * factor);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float magnitude => MathF.Sqrt(x * x + y * y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 up => new(0f, 1f, 0f);
        public static Vector3 right => new(1f, 0f, 0f);
        public static Vector3 forward => new(0f, 0f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public void Normalize() => this = normalized;

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Angle(Vector3 from, Vector3 to) => MathF.Acos(Mathf.Clamp(Dot(from.normalized, to.normalized), -1f, 1f)) * Mathf.Rad2Deg;
        public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) =>
            planeNormal.sqrMagnitude < 1e-12f ? vector : vector - planeNormal * (Dot(vector, planeNormal) / planeNormal.sqrMagnitude);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var axis = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(axis, v);
            return v + q.w * t + Vector3.Cross(axis, t);
        }

        public static Quaternion Inverse(Quaternion q) => new(-q.x, -q.y, -q.z, q.w);
        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized;
            float half = angle * Mathf.Deg2Rad / 2f, sin = MathF.Sin(half);
            return new(axis.x * sin, axis.y * sin, axis.z * sin, MathF.Cos(half));
        }
        /// <summary>Z, then X, then Y, about the fixed axes.</summary>
        public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
        {
            var (from, to) = (fromDirection.normalized, toDirection.normalized);
            float dot = Vector3.Dot(from, to);
            if (dot < -.99999f)
            {
                var axis = Vector3.Cross(Vector3.right, from);
                return AngleAxis(180f, axis.sqrMagnitude > 1e-6f ? axis : Vector3.Cross(Vector3.up, from));
            }
            var cross = Vector3.Cross(from, to);
            var q = new Quaternion(cross.x, cross.y, cross.z, 1f + dot);
            float length = MathF.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w);
            return new(q.x / length, q.y / length, q.z / length, q.w / length);
        }

        /// <summary>Turns +z onto forward, then rolls about it so that +y leans toward upwards.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var look = FromToRotation(Vector3.forward, forward);
            var (axis, up) = (forward.normalized, Vector3.ProjectOnPlane(upwards, forward));
            if (up.sqrMagnitude < 1e-10f) return look;
            var current = look * Vector3.up;
            float roll = MathF.Atan2(Vector3.Dot(Vector3.Cross(current, up), axis), Vector3.Dot(current, up)) * Mathf.Rad2Deg;
            return AngleAxis(roll, axis) * look;
        }
    }
}
