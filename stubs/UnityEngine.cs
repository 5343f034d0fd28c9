// Stand-in for the Unity engine (UnityEngine), which no registry serves: objects, components,
// transforms, math and the player loop, with the members the plug-in calls and the few its host
// needs to drive them. It renders nothing. The math is handed on to System.Numerics.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        private static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;

        // A destroyed object compares equal to null and is false, as in Unity.
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => base.Equals(o);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Copies the object's whole hierarchy under parent, components included; references
        /// inside it point to the copies. Copied behaviours get Awake and OnEnable.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = Copy(original, parent, map);
            copy.name = original.name + "(Clone)";
            foreach (Component c in map.Values.OfType<Component>().Where(c => !(c is Transform)).ToList())
            {
                // Only fields holding one Object or an Object array are pointed at the copies; a
                // List of objects keeps the originals, whereas Unity also remaps serialized lists.
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object v = f.GetValue(c);
                        if (v is Object o && map.TryGetValue(o, out Object to)) f.SetValue(c, to);
                        else if (v is Object[] a)
                        {
                            var copied = (Object[])a.Clone();
                            for (int i = 0; i < a.Length; i++)
                                if (a[i] is Object e && map.TryGetValue(e, out Object et)) copied[i] = et;
                            f.SetValue(c, copied);
                        }
                    }
                if (c is MonoBehaviour b) b.Begin();
            }
            return copy;
        }

        private static GameObject Copy(GameObject g, Transform parent, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(g.name);
            copy.transform.Attach(parent);
            copy.transform.localPosition = g.transform.localPosition;
            copy.transform.localRotation = g.transform.localRotation;
            copy.transform.localScale = g.transform.localScale;
            map[g] = copy;
            map[g.transform] = copy.transform;
            foreach (Component c in g.components.Skip(1))
            {
                // Every field is copied, private and non-serialized ones too, unlike Unity, which
                // copies only serialized fields and leaves the rest at their initial values.
                var k = (Component)c.MemberwiseClone();
                k.gameObject = copy;
                copy.components.Add(k);
                map[c] = k;
            }
            foreach (Transform child in g.transform) Copy(child.gameObject, copy.transform, map);
            return copy;
        }

        /// <summary>Destroys at once: a GameObject with its children and components, or one
        /// component. Behaviours get OnDestroy.</summary>
        public static void Destroy(Object o)
        {
            // Unity waits until the end of the current frame before destroying (only
            // DestroyImmediate acts at once), so an object destroyed here is already null on the
            // very next line.
            if (!o) return;
            if (o is GameObject g)
            {
                foreach (Transform child in g.transform) Destroy(child.gameObject);
                foreach (Component c in g.components.Skip(1).ToList()) Destroy(c);
                g.transform.Attach(null);
                g.transform.destroyed = true;
            }
            else if (o is Component c)
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour b)
                {
                    // Only OnDestroy is sent; Unity sends OnDisable first to an enabled behaviour
                    // that is destroyed.
                    MonoBehaviour.live.Remove(b);
                    b.Send("OnDestroy");
                }
            }
            o.destroyed = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            components.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)components[0];

        /// <summary>Awake and then, when enabled, OnEnable run inside AddComponent.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) b.Begin();
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        // Nothing is ever inactive here, so includeInactive changes nothing.
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Walk().SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool on = true;

        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                // Turning a behaviour off sends no OnDisable here, unlike Unity.
                if (value && this is MonoBehaviour b) b.Send("OnEnable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        /// <summary>
        /// Start is never sent in this stub, unlike Unity, which calls it once before a behaviour's
        /// first Update.
        /// </summary>
        internal void Begin()
        {
            live.Add(this);
            Send("Awake");
            if (enabled) Send("OnEnable");
        }

        // Messages are found by name, private ones included, as Unity does.
        internal void Send(string message)
        {
            for (Type t = GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    ((Action)Delegate.CreateDelegate(typeof(Action), this, m))();
                    return;
                }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform up;
        private readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>Setting the parent keeps the world position and rotation, as in Unity.</summary>
        public Transform parent
        {
            get => up;
            set
            {
                Vector3 p = position;
                Quaternion r = rotation;
                Attach(value);
                SetPositionAndRotation(p, r);
            }
        }

        internal void Attach(Transform to)
        {
            up?.children.Remove(this);
            up = to;
            to?.children.Add(this);
        }

        public Vector3 lossyScale => up == null ? localScale : Vector3.Scale(up.lossyScale, localScale);

        public Vector3 position
        {
            get => up == null ? localPosition : up.position + up.rotation * Vector3.Scale(up.lossyScale, localPosition);
            set => localPosition = up == null ? value : up.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => up == null ? localRotation : up.rotation * localRotation;
            set => localRotation = up == null ? value : Quaternion.Inverse(up.rotation) * value;
        }

        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(v.x / s.x, v.y / s.y, v.z / s.z);
        }

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public Matrix4x4 localToWorldMatrix => Matrix4x4.TRS(position, rotation, lossyScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        /// <summary>A direct child by name.</summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal IEnumerable<Transform> Walk() => new[] { this }.Concat(children.SelectMany(c => c.Walk()));
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        internal N.Vector3 n => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 right => new Vector3(1, 0, 0);

        public float magnitude => n.Length();
        public float sqrMagnitude => n.LengthSquared();
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 operator +(Vector3 a, Vector3 b) => From(a.n + b.n);
        public static Vector3 operator -(Vector3 a, Vector3 b) => From(a.n - b.n);
        public static Vector3 operator *(Vector3 a, float f) => From(a.n * f);
        public static Vector3 operator /(Vector3 a, float f) => From(a.n / f);
        public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);

        public static float Dot(Vector3 a, Vector3 b) => N.Vector3.Dot(a.n, b.n);
        public static Vector3 Cross(Vector3 a, Vector3 b) => From(N.Vector3.Cross(a.n, b.n));
        public static Vector3 Scale(Vector3 a, Vector3 b) => From(a.n * b.n);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);

        /// <summary>The angle in degrees, 0 to 180.</summary>
        public static float Angle(Vector3 a, Vector3 b)
        {
            float d = Mathf.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
            return d < 1e-15f ? 0f : (float)Math.Acos(Mathf.Clamp(Dot(a, b) / d, -1f, 1f)) * Mathf.Rad2Deg;
        }

        public static Vector3 Project(Vector3 v, Vector3 onNormal)
        {
            float s = onNormal.sqrMagnitude;
            return s < 1e-15f ? zero : onNormal * (Dot(v, onNormal) / s);
        }

        public static Vector3 ProjectOnPlane(Vector3 v, Vector3 planeNormal) => v - Project(v, planeNormal);

        /// <summary>Turns the direction and blends the length.</summary>
        public static Vector3 Slerp(Vector3 a, Vector3 b, float t)
        {
            t = Mathf.Clamp01(t);
            Vector3 axis = Cross(a, b);
            if (axis.sqrMagnitude < 1e-12f) return Lerp(a, b, t);
            return Quaternion.AngleAxis(Angle(a, b) * t, axis) * a.normalized * Mathf.Lerp(a.magnitude, b.magnitude, t);
        }

        public override string ToString() => $"({x:F3}, {y:F3}, {z:F3})";
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    /// <summary>Products and rotations follow Unity: a * b turns by b, then by a.</summary>
    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        internal N.Quaternion n => new N.Quaternion(x, y, z, w);
        internal static Quaternion From(N.Quaternion q) => new Quaternion(q.X, q.Y, q.Z, q.W);

        public static Quaternion identity => new Quaternion(0, 0, 0, 1);

        public static Quaternion operator *(Quaternion a, Quaternion b) => From(a.n * b.n);
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(N.Vector3.Transform(v.n, q.n));

        /// <summary>Turns about Z, then X, then Y, as Unity does.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            From(N.Quaternion.CreateFromYawPitchRoll(y * Mathf.Deg2Rad, x * Mathf.Deg2Rad, z * Mathf.Deg2Rad));

        public static Quaternion Euler(Vector3 e) => Euler(e.x, e.y, e.z);

        /// <summary>The angles that Euler turns back into this rotation, each 0 to 360.</summary>
        public Vector3 eulerAngles
        {
            get
            {
                // Rows of the rotation matrix that Euler's Y * X * Z order gives.
                float r12 = 2 * (y * z - w * x), r02 = 2 * (x * z + w * y), r22 = 1 - 2 * (x * x + y * y);
                float r10 = 2 * (x * y + w * z), r11 = 1 - 2 * (x * x + z * z);
                float ex = (float)Math.Asin(Mathf.Clamp(-r12, -1f, 1f)), ey, ez;
                if (Math.Abs(r12) < 0.9999f)
                {
                    ey = (float)Math.Atan2(r02, r22);
                    ez = (float)Math.Atan2(r10, r11);
                }
                else
                {
                    ey = (float)Math.Atan2(-2 * (x * z - w * y), 1 - 2 * (y * y + z * z));
                    ez = 0f;
                }
                return new Vector3(Mathf.Repeat(ex * Mathf.Rad2Deg, 360f), Mathf.Repeat(ey * Mathf.Rad2Deg, 360f), Mathf.Repeat(ez * Mathf.Rad2Deg, 360f));
            }
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            axis.sqrMagnitude < 1e-12f ? identity : From(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.n), angle * Mathf.Deg2Rad));

        public static Quaternion FromToRotation(Vector3 from, Vector3 to)
        {
            Vector3 axis = Vector3.Cross(from, to);
            if (axis.sqrMagnitude < 1e-12f)
            {
                if (Vector3.Dot(from, to) >= 0f) return identity;
                axis = Vector3.Cross(from, Math.Abs(from.x) < 0.9f * from.magnitude ? Vector3.right : Vector3.up);
            }
            return AngleAxis(Vector3.Angle(from, to), axis);
        }

        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => From(N.Quaternion.Slerp(a.n, b.n, Mathf.Clamp01(t)));
        public static Quaternion Inverse(Quaternion q) => From(N.Quaternion.Inverse(q.n));

        public static float Angle(Quaternion a, Quaternion b) =>
            2f * (float)Math.Acos(Mathf.Min(Math.Abs(N.Quaternion.Dot(a.n, b.n)), 1f)) * Mathf.Rad2Deg;
    }

    /// <summary>Unity's column-vector matrix, kept transposed as System.Numerics' row-vector one.</summary>
    public struct Matrix4x4
    {
        private N.Matrix4x4 m;

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4
        {
            m = N.Matrix4x4.CreateScale(s.n) * N.Matrix4x4.CreateFromQuaternion(q.n) * N.Matrix4x4.CreateTranslation(pos.n)
        };

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4 { m = b.m * a.m };

        public Matrix4x4 inverse
        {
            get
            {
                N.Matrix4x4.Invert(m, out N.Matrix4x4 r);
                return new Matrix4x4 { m = r };
            }
        }

        public Quaternion rotation
        {
            get
            {
                N.Matrix4x4.Decompose(m, out _, out N.Quaternion q, out _);
                return Quaternion.From(q);
            }
        }

        public Vector4 GetColumn(int i) => i switch
        {
            0 => new Vector4(m.M11, m.M12, m.M13, m.M14),
            1 => new Vector4(m.M21, m.M22, m.M23, m.M24),
            2 => new Vector4(m.M31, m.M32, m.M33, m.M34),
            _ => new Vector4(m.M41, m.M42, m.M43, m.M44),
        };
    }

    public static class Mathf
    {
        public const float PI = (float)Math.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;

        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
        public static float Exp(float v) => (float)Math.Exp(v);
        public static float Pow(float v, float p) => (float)Math.Pow(v, p);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
        public static float MoveTowards(float v, float target, float step) => Math.Abs(target - v) <= step ? target : v + Math.Sign(target - v) * step;
        public static float Repeat(float v, float length) => Clamp(v - (float)Math.Floor(v / length) * length, 0f, length);
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }

        /// <summary>Stand-in only, the engine's player loop: one frame of deltaTime seconds. Update,
        /// then LateUpdate, of every enabled behaviour in DefaultExecutionOrder order, then
        /// Application.onBeforeRender; the frame's key presses are cleared at its end.</summary>
        public static void RunFrame(float seconds)
        {
            deltaTime = seconds;
            var order = MonoBehaviour.live.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
            foreach (string message in new[] { "Update", "LateUpdate" })
                foreach (MonoBehaviour b in order)
                    if (b && b.enabled) b.Send(message);
            Application.RaiseBeforeRender();
            Keyboard.current.jKey.wasPressedThisFrame = Keyboard.current.kKey.wasPressedThisFrame = false;
        }
    }

    public static class Physics
    {
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
    }

    public static class Application
    {
        public static event Action onBeforeRender;

        internal static void RaiseBeforeRender() => onBeforeRender?.Invoke();
    }

    public class Camera : Behaviour { }

    public class CharacterController : Component
    {
        /// <summary>
        /// Settable here and true from the start; in Unity it is read-only and reflects the
        /// controller's last Move.
        /// </summary>
        public bool isGrounded { get; set; } = true;
    }

    public class Texture2D : Object { }

    public class Material : Object
    {
        private readonly Dictionary<string, Texture2D> textures;

        public Material(Material source) : this(source.name, source.textures) { }

        internal Material(string name, Dictionary<string, Texture2D> textures)
        {
            this.name = name;
            this.textures = new Dictionary<string, Texture2D>(textures);
        }

        /// <summary>
        /// Only texture properties named for the material count here; Unity answers by the
        /// properties of the material's shader.
        /// </summary>
        public bool HasProperty(string property) => textures.ContainsKey(property);
        public void SetTexture(string property, Texture2D texture) => textures[property] = texture;
        public Texture2D GetTexture(string property) => textures.TryGetValue(property, out Texture2D t) ? t : null;
    }

    public class Mesh : Object
    {
        public Matrix4x4[] bindposes { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] own;

        public Material[] sharedMaterials { get; set; } = new Material[0];

        /// <summary>The renderer's own copies of its shared materials, made on first use.</summary>
        public Material[] materials => own ??= sharedMaterials.Select(m => new Material(m) { name = m.name + " (Instance)" }).ToArray();
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones { get; set; }
        public Mesh sharedMesh { get; set; }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Json.NET fills public properties as well as fields here; Unity's JsonUtility fills only
        /// serializable fields.
        /// </summary>
        public static T FromJson<T>(string json) => Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
    }
}
