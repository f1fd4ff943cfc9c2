// Stand-in for Unity (not the engine): the host's frame driver. Real Unity has no such call; here the
// example and the tests play the engine's loop with Host.Frame, and register what Resources and
// asset bundles hand out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Host
    {
        internal static List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal static List<Coroutine> Coroutines = new List<Coroutine>();
        internal static Dictionary<string, Object> ResourceObjs = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);
        internal static Dictionary<string, Object> BundleAssets = new Dictionary<string, Object>();
        static List<Object> mDestroyQueue = new List<Object>();
        internal static bool MouseDown, MouseUp;
        internal static string TypedText, ClickedButton;

        /// <summary>
        /// Registers an object that Resources.LoadAsync finds under path (case is ignored).
        /// </summary>
        public static void AddResource(string path, Object obj) => ResourceObjs[path] = obj;

        /// <summary>
        /// Registers an object that an asset bundle listing assetName hands out.
        /// </summary>
        public static void AddBundleAsset(string assetName, Object obj) => BundleAssets[assetName] = obj;

        /// <summary>
        /// Presses (down) or releases the mouse at position during the next frame.
        /// </summary>
        public static void Mouse(Vector3 position, bool down)
        {
            Input.mousePosition = position;
            if (down) MouseDown = true; else MouseUp = true;
        }

        /// <summary>
        /// The next GUILayout.TextField gives text, as if typed.
        /// </summary>
        public static void TypeText(string text) => TypedText = text;

        /// <summary>
        /// The next GUILayout.Button with this label reports a click.
        /// </summary>
        public static void ClickButton(string label) => ClickedButton = label;

        /// <summary>
        /// Advances the clocks by deltaTime seconds and runs one frame: Start for components not
        /// started yet, Update, coroutines, LateUpdate, OnGUI, then the objects destroyed this
        /// frame.
        /// </summary>
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime * Time.timeScale;
            Time.realtimeSinceStartup += deltaTime;

            foreach (var mono in Live())
            {
                if (mono.mStarted) continue;
                mono.mStarted = true;
                SendMessage(mono, "Start");
            }
            foreach (var mono in Live()) SendMessage(mono, "Update");
            foreach (var co in Coroutines.ToList())
            {
                if (co.Owner == null || !co.Owner.gameObject.activeInHierarchy) co.Done = true;
                if (!co.Done && IsReady(co)) Step(co);
            }
            Coroutines.RemoveAll(co => co.Done);
            foreach (var mono in Live()) SendMessage(mono, "LateUpdate");
            foreach (var mono in Live()) SendMessage(mono, "OnGUI");
            MouseDown = MouseUp = false;
            TypedText = ClickedButton = null;

            while (mDestroyQueue.Count > 0)
            {
                var obj = mDestroyQueue[0];
                mDestroyQueue.RemoveAt(0);
                DestroyNow(obj);
            }
        }

        /// <summary>
        /// Destroys every object now and clears what the host registered, for a fresh scene.
        /// </summary>
        public static void Clear()
        {
            foreach (var go in Behaviours.Select(b => b.gameObject).Distinct().ToList()) DestroyNow(go);
            Behaviours.Clear();
            Coroutines.Clear();
            mDestroyQueue.Clear();
            ResourceObjs.Clear();
            BundleAssets.Clear();
        }

        static List<MonoBehaviour> Live() => Behaviours.Where(b => !b.mDestroyed && b.gameObject.activeInHierarchy).ToList();

        internal static void Destroy(Object obj)
        {
            if (obj != null && !mDestroyQueue.Contains(obj)) mDestroyQueue.Add(obj);
        }

        static void DestroyNow(Object obj)
        {
            if (obj.mDestroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.mChildren.ToList()) DestroyNow(child.gameObject);
                foreach (var comp in go.mComponents.ToList()) DestroyNow(comp);
                go.transform.SetParent(null, false);
            }
            else if (obj is Component comp)
            {
                if (comp is MonoBehaviour mono)
                {
                    SendMessage(mono, "OnDestroy");
                    Behaviours.Remove(mono);
                }
                comp.gameObject.mComponents.Remove(comp);
            }
            obj.mDestroyed = true;
        }

        /// <summary>
        /// Unity's rule: a behaviour wakes once, when its object is active in the hierarchy.
        /// </summary>
        internal static void Wake(Component comp)
        {
            if (!(comp is MonoBehaviour mono) || mono.mAwoken || !mono.gameObject.activeInHierarchy) return;
            mono.mAwoken = true;
            SendMessage(mono, "Awake");
        }

        /// <summary>
        /// Calls a message method found by name whatever its access, as Unity does; an exception
        /// is logged, not thrown.
        /// </summary>
        internal static void SendMessage(Component comp, string message)
        {
            if (comp.mDestroyed) return;
            for (var t = comp.GetType(); t != typeof(MonoBehaviour) && t != null; t = t.BaseType)
            {
                var method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try
                {
                    method.Invoke(comp, null);
                }
                catch (TargetInvocationException e)
                {
                    Debug.Log(e.InnerException, LogType.Exception);
                }
                return;
            }
        }

        static bool IsReady(Coroutine co)
        {
            switch (co.Waiting)
            {
                case WaitForSeconds _: return Time.time >= co.ResumeTime;
                case WaitForSecondsRealtime _: return Time.realtimeSinceStartup >= co.ResumeTime;
                case AsyncOperation op: return op.isDone;
                case Coroutine inner: return inner.Done;
                default: return true;
            }
        }

        /// <summary>
        /// Runs the coroutine to its next yield; a yielded IEnumerator runs nested.
        /// </summary>
        internal static void Step(Coroutine co)
        {
            while (co.Routines.Count > 0)
            {
                var routine = co.Routines.Peek();
                bool moved;
                try
                {
                    moved = routine.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.Log(e, LogType.Exception);
                    break;
                }
                if (!moved)
                {
                    co.Routines.Pop();
                    continue;
                }
                co.Waiting = routine.Current;
                if (co.Waiting is IEnumerator nested)
                {
                    co.Routines.Push(nested);
                    continue;
                }
                if (co.Waiting is WaitForSeconds wait) co.ResumeTime = Time.time + wait.Seconds;
                if (co.Waiting is WaitForSecondsRealtime waitReal) co.ResumeTime = Time.realtimeSinceStartup + waitReal.Seconds;
                return;
            }
            co.Done = true;
        }

        /// <summary>
        /// Unity's serialization rule: public or [SerializeField] fields, no delegates; references
        /// into the copied hierarchy are pointed at the copies.
        /// </summary>
        internal static void CopySerializedFields(Component source, Component dest, Dictionary<Object, Object> map)
        {
            for (var t = source.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!f.IsPublic && !f.IsDefined(typeof(SerializeField))) continue;
                    object value = f.GetValue(source);
                    if (value is Object o && map.TryGetValue(o, out var copy)) value = copy;
                    else if (value is Object[] array)
                    {
                        var newArray = (Object[])array.Clone();
                        for (int i = 0; i < newArray.Length; i++)
                            if (newArray[i] != null && map.TryGetValue(newArray[i], out var item)) newArray[i] = item;
                        value = newArray;
                    }
                    f.SetValue(dest, value);
                }
            }
        }
    }
}
