// Stand-in for Unity (not the engine): Object, GameObject, Component, Transform and MonoBehaviour,
// with Unity's null rules, Destroy at the end of the frame and Instantiate of whole hierarchies.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Object
    {
        internal bool mDestroyed;
        public virtual string name { get; set; }

        /// <summary>
        /// A destroyed object equals null, as in Unity.
        /// </summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.mDestroyed, bNull = (object)b == null || b.mDestroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object exists) => exists != null;
        public override bool Equals(object other) => other == null ? this == null : ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => $"{name} ({GetType().Name})";

        public static void Destroy(Object obj) => Host.Destroy(obj);

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        /// <summary>
        /// Copies the GameObject (or the component's GameObject) with its children and components;
        /// serialized fields that point inside the copied hierarchy point at the copies.
        /// </summary>
        public static Object Instantiate(Object original)
        {
            var source = original is Component c ? c.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            var copies = new List<KeyValuePair<Component, Component>>();
            var root = GameObject.Clone(source, map, copies);
            root.name = source.name + "(Clone)";
            foreach (var pair in copies) Host.CopySerializedFields(pair.Key, pair.Value, map);
            foreach (var pair in copies) Host.Wake(pair.Value);
            return map[original];
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> mComponents = new List<Component>();
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; private set; }
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)Attach(typeof(Transform));
        }

        /// <summary>
        /// Activating wakes the components of this object and its children that were added while
        /// they were inactive in the hierarchy.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
            // Deactivating calls nothing on the behaviours in this stub, unlike Unity, which runs
            // OnDisable on the enabled behaviours of the object and its children.
            if (value) foreach (var mono in GetComponentsInChildren<MonoBehaviour>()) Host.Wake(mono);
        }

        /// <summary>
        /// Adds without Awake; a RectTransform replaces the Transform and keeps its parent and
        /// children.
        /// </summary>
        internal Component Attach(Type t)
        {
            var comp = (Component)Activator.CreateInstance(t, true);
            comp.gameObject = this;
            if (comp is Transform newTransf)
            {
                if (transform is RectTransform) return transform;
                if (transform != null)
                {
                    var old = transform;
                    mComponents.Remove(old);
                    newTransf.mChildren = old.mChildren;
                    newTransf.mChildren.ForEach(child => child.mParent = newTransf);
                    if (old.mParent != null) old.mParent.mChildren[old.mParent.mChildren.IndexOf(old)] = newTransf;
                    newTransf.mParent = old.mParent;
                }
                transform = newTransf;
                mComponents.Insert(0, comp);
            }
            else mComponents.Add(comp);
            if (comp is MonoBehaviour mono) Host.Behaviours.Add(mono);
            return comp;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Awake runs at once only when the object is active in the hierarchy, else when it
        /// becomes so.
        /// </summary>
        public Component AddComponent(Type t)
        {
            var comp = Attach(t);
            Host.Wake(comp);
            return comp;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type t) => mComponents.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.mDestroyed);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            CollectChildren(list, includeInactive);
            return list.ToArray();
        }

        void CollectChildren<T>(List<T> list, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            list.AddRange(mComponents.OfType<T>());
            foreach (var child in transform.mChildren) child.gameObject.CollectChildren(list, includeInactive);
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.mComponents.OfType<T>());
            return list.ToArray();
        }

        internal static GameObject Clone(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> copies)
        {
            var go = new GameObject(source.name) { layer = source.layer, activeSelf = source.activeSelf };
            map[source] = go;
            foreach (var comp in source.mComponents)
            {
                var copy = comp.GetType() == typeof(Transform) ? go.transform : go.Attach(comp.GetType());
                map[comp] = copy;
                copies.Add(new KeyValuePair<Component, Component>(comp, copy));
            }
            foreach (var child in source.transform.mChildren)
                Clone(child.gameObject, map, copies).transform.SetParent(go.transform, false);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Transform : Component
    {
        internal Transform mParent;
        internal List<Transform> mChildren = new List<Transform>();
        [SerializeField] private Vector3 mEulerAngles;

        /// <summary>
        /// The angles come back exactly as set in this stub, unlike Unity, which derives them from
        /// a rotation and so returns them in 0 to 360 (set -90, get 270).
        /// </summary>
        public Vector3 eulerAngles { get => mEulerAngles; set => mEulerAngles = value; }
        public Transform parent { get => mParent; set => SetParent(value, true); }
        public int childCount => mChildren.Count;
        public Transform GetChild(int index) => mChildren[index];

        /// <summary>
        /// World positions are not modelled, so worldPositionStays changes nothing.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            mParent?.mChildren.Remove(this);
            mParent = parent;
            parent?.mChildren.Add(this);
        }

        public void SetSiblingIndex(int index)
        {
            if (mParent == null) return;
            mParent.mChildren.Remove(this);
            mParent.mChildren.Insert(Math.Min(index, mParent.mChildren.Count), this);
        }

        /// <summary>
        /// Finds a descendant by a path of child names joined by '/'; an empty path gives this.
        /// </summary>
        public Transform Find(string path)
        {
            Transform cur = this;
            if (string.IsNullOrEmpty(path)) return cur;
            foreach (var part in path.Split('/'))
            {
                cur = cur.mChildren.FirstOrDefault(c => c.name == part && !c.mDestroyed);
                if (cur == null) return null;
            }
            return cur;
        }
    }

    public sealed class RectTransform : Transform
    {
        [SerializeField] private Vector2 mSizeDelta, mAnchorMin, mAnchorMax, mPivot = new Vector2(.5f, .5f), mAnchoredPosition;

        public Vector2 sizeDelta { get => mSizeDelta; set => mSizeDelta = value; }
        public Vector2 anchorMin { get => mAnchorMin; set => mAnchorMin = value; }
        public Vector2 anchorMax { get => mAnchorMax; set => mAnchorMax = value; }
        public Vector2 pivot { get => mPivot; set => mPivot = value; }
        public Vector2 anchoredPosition { get => mAnchoredPosition; set => mAnchoredPosition = value; }

        /// <summary>
        /// Layout is not modelled: the rect's size is sizeDelta.
        /// </summary>
        public Rect rect => new Rect(-mSizeDelta.x * mPivot.x, -mSizeDelta.y * mPivot.y, mSizeDelta.x, mSizeDelta.y);
    }

    public class Behaviour : Component { }

    public class Coroutine
    {
        internal MonoBehaviour Owner;
        internal Stack<IEnumerator> Routines = new Stack<IEnumerator>();
        internal object Waiting;
        internal float ResumeTime;
        internal bool Done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool mStarted, mAwoken;

        /// <summary>
        /// Runs the routine up to its first yield at once; the rest runs in later frames.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The routine starts whether or not the GameObject is active in this stub, unlike
            // Unity, which refuses to start a coroutine on an inactive GameObject.
            var co = new Coroutine { Owner = this };
            co.Routines.Push(routine);
            Host.Step(co);
            if (!co.Done) Host.Coroutines.Add(co);
            return co;
        }

        public void StopAllCoroutines()
        {
            foreach (var co in Host.Coroutines.Where(c => c.Owner == this)) co.Done = true;
        }
    }
}
