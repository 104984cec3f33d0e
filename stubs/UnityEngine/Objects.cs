// Stand-in for Unity: the object model (objects, game objects, components, transforms), layers,
// and a real ray test against box colliders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;
        private string _name;
        public virtual string name { get => _name; set => _name = value; }

        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        /// <summary>
        /// This compares references only, unlike Unity, whose Equals follows the overloaded ==, so
        /// a destroyed object's Equals(null) gives false here but true in Unity.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroyed at the end of the frame.</summary>
        public static void Destroy(Object obj) { if (!IsNull(obj)) Engine.s_doomed.Add(obj); }

        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            // A Transform passed here is removed like any other component, unlike Unity, which
            // refuses to destroy a Transform and leaves it in place.
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c) c.Remove();
            else obj.m_destroyed = true;
        }

        /// <summary>
        /// This does nothing in this stub, while Unity moves the object into its own scene so that
        /// it outlives scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { }

        public static GameObject Instantiate(GameObject original) =>
            Instantiate(original, original.transform.position, original.transform.rotation);

        /// <summary>Copies the tree with its components' fields; references into the tree point at the copies.</summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = Copy(original.transform, null, map);
            copy.name = original.name + "(Clone)";
            copy.transform.SetPositionAndRotation(position, rotation);
            foreach (Component c in map.Values.OfType<Component>())
                foreach (FieldInfo f in Engine.ObjectFields(c.GetType()))
                    if (f.GetValue(c) is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(c, mapped);
            Engine.Wake(copy);
            return copy;
        }

        private static GameObject Copy(Transform from, Transform parent, Dictionary<Object, Object> map)
        {
            var go = new GameObject(from.gameObject.name) { tag = from.gameObject.tag, layer = from.gameObject.layer };
            go.m_active = from.gameObject.activeSelf;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = from.localPosition;
            go.transform.localRotation = from.localRotation;
            go.transform.localScale = from.localScale;
            map[from.gameObject] = go;
            map[from] = go.transform;
            foreach (Component c in from.gameObject.m_components.Where(c => !(c is Transform)))
            {
                // MemberwiseClone copies every field, private and non-serialized ones included,
                // unlike Unity, whose Instantiate copies serialized fields only and leaves the
                // others at their initial values.
                var clone = (Component)c.MemberwiseClone();
                clone.gameObject = go;
                clone.m_awake = false;
                go.m_components.Add(clone);
                map[c] = clone;
            }
            foreach (Transform child in from.m_children.ToList()) Copy(child, go.transform, map);
            return go;
        }

        /// <summary>Live components of active objects.</summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.s_all.Where(g => !g.m_destroyed && g.activeInHierarchy).SelectMany(g => g.m_components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
            s_all.Add(this);
        }

        public Transform transform { get; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any string can be set as the tag here, unlike Unity, which throws when the tag is not
        /// defined in the project's tag list.
        /// </summary>
        public string tag = "Untagged";
        public int layer;
        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            m_active = value;
            if (value) Engine.Wake(this);
        }

        public bool CompareTag(string t) => tag == t;

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            m_components.Add(c);
            if (activeInHierarchy) Engine.Wake(this);
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.m_components.OfType<T>()).ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            // Inactive ancestors are searched too, unlike Unity, whose GetComponentInParent by
            // default skips components on inactive objects.
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        internal IEnumerable<GameObject> Tree(bool includeInactive = true)
        {
            if (!includeInactive && !activeInHierarchy) yield break;
            yield return this;
            foreach (Transform child in transform.m_children.ToList())
                foreach (GameObject g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.DestroyTree();
            foreach (Component c in m_components.ToList()) c.Remove();
            transform.SetParent(null, false);
            m_destroyed = true;
            s_all.Remove(this);
        }
    }

    public class Component : Object
    {
        internal bool m_awake;
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public bool CompareTag(string tag) => gameObject.CompareTag(tag);

        internal void Remove()
        {
            if (m_destroyed) return;
            if (m_awake) Engine.Call(this, "OnDestroy");
            m_destroyed = true;
            gameObject.m_components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field here, so changing it calls no OnEnable or OnDisable, unlike Unity's
        /// enabled property.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Transform : Component
    {
        private Transform _parent;
        internal readonly List<Transform> m_children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => _parent;
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.m_children.Remove(this);
            _parent = p;
            p?.m_children.Add(this);
            // Only position and rotation are kept: localScale is left unchanged, unlike Unity,
            // which also adjusts the scale to keep the world scale when worldPositionStays is
            // true.
            if (worldPositionStays) SetPositionAndRotation(pos, rot);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = _parent == null ? value : _parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetPositionAndRotation(Vector3 p, Quaternion r)
        {
            position = p;
            rotation = r;
        }

        public void LookAt(Vector3 target) => rotation = Quaternion.LookRotation(target - position);
    }

    public struct LayerMask
    {
        /// <summary>
        /// Layer names come from this fixed table rather than from the project's layer settings as
        /// in Unity.
        /// </summary>
        private static readonly string[] Names =
            { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "", "terrain", "piece", "piece_nonsolid", "ghost", "character", "item" };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
        public static string LayerToName(int layer) => layer < Names.Length ? Names[layer] : "";
        public static int GetMask(params string[] layerNames) => layerNames.Select(NameToLayer).Where(l => l >= 0).Aggregate(0, (m, l) => m | 1 << l);
    }

    public class Collider : Component
    {
        public bool enabled = true;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        /// <summary>Slab test in the collider's own space; t is the distance along the (unit) ray.</summary>
        internal bool Hit(Vector3 origin, Vector3 dir, out float t)
        {
            Matrix4x4 toLocal = transform.worldToLocalMatrix;
            Vector3 o = toLocal.MultiplyPoint3x4(origin), d = toLocal.MultiplyPoint3x4(origin + dir) - o;
            float near = 0f, far = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float lo = center[i] - size[i] / 2f, hi = center[i] + size[i] / 2f;
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < lo || o[i] > hi) { t = 0f; return false; }
                    continue;
                }
                float a = (lo - o[i]) / d[i], b = (hi - o[i]) / d[i];
                near = Math.Max(near, Math.Min(a, b));
                far = Math.Min(far, Math.Max(a, b));
            }
            // When the origin lies inside the box, near stays 0 and this reports a hit at distance
            // 0, unlike Unity's Physics.Raycast, which does not detect colliders the ray starts
            // inside.
            t = near;
            return near <= far;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
    }

    public static class Physics
    {
        /// <summary>The nearest box collider of an active object on the mask's layers.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            Vector3 dir = direction.normalized;
            bool found = false;
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>())
            {
                if (!box.enabled || (layerMask & 1 << box.gameObject.layer) == 0) continue;
                if (!box.Hit(origin, dir, out float t) || t > maxDistance || found && t >= hitInfo.distance) continue;
                hitInfo = new RaycastHit { point = origin + dir * t, distance = t, collider = box };
                found = true;
            }
            return found;
        }
    }
}
