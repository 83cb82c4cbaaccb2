// Stand-in for Unity's player loop: the host calls Frames.Step or Frames.Run to advance time. Awake
// runs when a component becomes active, Start before its first update, then FixedUpdate, Update and
// LateUpdate each frame; destroyed objects go at the end of a frame, after OnDestroy. Cloning copies
// a hierarchy the way Instantiate does. Not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Frames
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<KeyValuePair<Object, float>> s_pendingDestroy = new List<KeyValuePair<Object, float>>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Register(GameObject go) => s_objects.Add(go);
        internal static IEnumerable<GameObject> SceneObjects() => s_objects.ToArray();

        /// <summary>Advances one frame of dt seconds.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            // FixedUpdate runs exactly once per Step here, with fixedDeltaTime tied to dt. Unity
            // keeps its own fixed step, which scripts can set, and may run FixedUpdate zero or
            // several times in one frame.
            Time.fixedDeltaTime = dt;
            Time.time += dt;
            List<MonoBehaviour> live = LiveBehaviours();
            foreach (MonoBehaviour mb in live)
                if (!mb.m_started && IsLive(mb)) { mb.m_started = true; Call(mb, "Start"); }
            foreach (string phase in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (MonoBehaviour mb in live)
                    if (mb.m_started && IsLive(mb)) Call(mb, phase);
            foreach (var pending in s_pendingDestroy.ToArray())
                if (pending.Value <= Time.time) { s_pendingDestroy.Remove(pending); DestroyNow(pending.Key); }
        }

        /// <summary>Advances the given number of seconds in frames of dt.</summary>
        public static void Run(float seconds, float dt = 0.02f)
        {
            for (int i = 0, n = (int)Math.Ceiling(seconds / dt - 1e-4); i < n; i++) Step(dt);
        }

        private static bool IsLive(MonoBehaviour mb) => !mb.m_destroyed && mb.enabled && mb.gameObject.activeInHierarchy;

        private static List<MonoBehaviour> LiveBehaviours()
        {
            s_objects.RemoveAll(g => g.m_destroyed);
            return s_objects.Where(g => g.activeInHierarchy).SelectMany(g => g.m_components).OfType<MonoBehaviour>().Where(IsLive).ToList();
        }

        internal static void Awaken(Component c)
        {
            // No OnEnable or OnDisable is ever sent in this stub. Unity calls OnEnable after Awake
            // and on each enabling, and OnDisable on each disabling.
            if (c is MonoBehaviour mb && !mb.m_awoken && !mb.m_destroyed) { mb.m_awoken = true; Call(mb, "Awake"); }
        }

        /// <summary>Awakes every component of an active hierarchy that has not woken yet.</summary>
        internal static void Wake(GameObject go)
        {
            if (Cloning.s_active > 0 || !go.activeInHierarchy) return;
            foreach (Component c in go.m_components.ToArray()) Awaken(c);
            foreach (Transform child in go.transform.m_children.ToArray()) Wake(child.gameObject);
        }

        internal static void ScheduleDestroy(Object obj, float delay) => s_pendingDestroy.Add(new KeyValuePair<Object, float>(obj, Time.time + Math.Max(0f, delay)));

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_destroyed) return;
            // Passing a Transform skips both branches below and only sets its destroyed flag,
            // leaving its GameObject in place. Unity refuses to destroy a Transform and logs an
            // error instead.
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.m_components.ToArray()) DestroyComponent(c);
                go.m_destroyed = true;
                go.transform.m_destroyed = true;
                go.transform.parent?.m_children.Remove(go.transform);
            }
            else if (obj is Component c && !(c is Transform))
            {
                DestroyComponent(c);
                c.gameObject.m_components.Remove(c);
            }
            else obj.m_destroyed = true;
        }

        private static void DestroyComponent(Component c)
        {
            if (c is Transform) return;
            if (c is MonoBehaviour mb && mb.m_awoken) Call(mb, "OnDestroy");
            c.m_destroyed = true;
        }

        /// <summary>Calls a parameterless method by name, private ones of base classes included; an
        /// exception is logged and the frame goes on, as in Unity.</summary>
        private static void Call(MonoBehaviour mb, string method)
        {
            Type type = mb.GetType();
            if (!s_methods.TryGetValue((type, method), out MethodInfo mi))
            {
                for (Type t = type; t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[(type, method)] = mi;
            }
            if (mi == null) return;
            // A Start declared as IEnumerator is invoked and its returned enumerator dropped here,
            // whereas Unity runs it as a coroutine.
            try { mi.Invoke(mb, null); }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }
    }

    /// <summary>Copies a hierarchy as Instantiate does: references into the copied hierarchy point
    /// at the copies, others stay shared, and only public or [SerializeField] fields carry over.</summary>
    internal static class Cloning
    {
        /// <summary>While above zero, nothing wakes: the copy is finished first.</summary>
        internal static int s_active;

        internal static GameObject Clone(GameObject source, Transform parent)
        {
            s_active++;
            try
            {
                var map = new Dictionary<Object, Object>();
                GameObject root = CopyObjects(source, map);
                foreach (var pair in map.ToArray())
                    if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, from.GetType(), map, 0);
                if (parent != null) root.transform.SetParent(parent, false);
                return root;
            }
            finally { s_active--; }
        }

        private static GameObject CopyObjects(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name);
            go.m_activeSelf = source.m_activeSelf;
            map[source] = go;
            map[source.transform] = go.transform;
            go.transform.localPosition = source.transform.localPosition;
            go.transform.localRotation = source.transform.localRotation;
            go.transform.localScale = source.transform.localScale;
            foreach (Component c in source.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.m_gameObject = go;
                go.m_components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.m_children)
            {
                if (child.m_destroyed) continue;
                GameObject childCopy = CopyObjects(child.gameObject, map);
                childCopy.transform.SetParent(go.transform, false);
            }
            return go;
        }

        private static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = f.IsPublic || f.IsDefined(typeof(SerializeField), false);
                    if (!serialized || f.IsInitOnly || f.IsNotSerialized) continue;
                    if (TryCopy(f.GetValue(from), f.FieldType, map, depth, out object value)) f.SetValue(to, value);
                }
        }

        private static bool TryCopy(object value, Type declared, Dictionary<Object, Object> map, int depth, out object copy)
        {
            copy = value;
            if (value == null || declared.IsPrimitive || declared.IsEnum || value is string) return true;
            if (value is Object o) { if (map.TryGetValue(o, out Object mapped)) copy = mapped; return true; }
            if (depth > 8) return false;
            Type type = value.GetType();
            if (type.IsArray)
            {
                var src = (Array)value;
                var arr = Array.CreateInstance(type.GetElementType(), src.Length);
                for (int i = 0; i < src.Length; i++) { TryCopy(src.GetValue(i), type.GetElementType(), map, depth + 1, out object e); arr.SetValue(e, i); }
                copy = arr;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (object item in (IList)value) { TryCopy(item, type.GetGenericArguments()[0], map, depth + 1, out object e); list.Add(e); }
                copy = list;
                return true;
            }
            if (type.IsValueType) return true;
            if (!type.IsSerializable) return false;
            copy = Activator.CreateInstance(type, true);
            CopyFields(value, copy, type, map, depth + 1);
            return true;
        }
    }
}
