// Stand-in for Unity's native object bookkeeping (not the real engine): the live-object registry and Instantiate's copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    /// <summary>Every live GameObject (in creation order) and ScriptableObject, for Find* and root ordering.</summary>
    internal static class ObjectRegistry
    {
        static readonly List<GameObject> s_GameObjects = new List<GameObject>();
        static readonly List<ScriptableObject> s_Assets = new List<ScriptableObject>();

        internal static void Add(GameObject go) => s_GameObjects.Add(go);
        internal static void Add(ScriptableObject so) => s_Assets.Add(so);
        internal static void Remove(Object o)
        {
            if (o is GameObject go) s_GameObjects.Remove(go);
            else if (o is ScriptableObject so) s_Assets.Remove(so);
        }
        internal static GameObject[] AllGameObjects() => s_GameObjects.ToArray();

        internal static IEnumerable<T> Enumerate<T>(bool includeInactive)
        {
            if (typeof(T).IsAssignableFrom(typeof(GameObject)) || typeof(Component).IsAssignableFrom(typeof(T)) || typeof(T) == typeof(Object))
            {
                foreach (GameObject go in s_GameObjects.ToArray())
                {
                    if (go.m_Destroyed || (!includeInactive && !go.m_ActiveInHierarchy)) continue;
                    if (go is T g) yield return g;
                    foreach (Component c in go.m_Components.ToArray()) if (c is T t && !c.m_Destroyed) yield return t;
                }
            }
            foreach (ScriptableObject so in s_Assets.ToArray()) if (so is T t && !so.m_Destroyed) yield return t;
        }

        internal static int RootIndex(Transform t)
        {
            int index = 0;
            foreach (GameObject go in s_GameObjects)
            {
                if (ReferenceEquals(go.m_Transform, t)) return index;
                if (go.m_Transform.m_Parent is null && !go.m_Destroyed) index++;
            }
            return -1;
        }
    }

    /// <summary>Instantiate's copy: new objects of the same types with their data copied. Engine (UnityEngine) types copy every
    /// instance field, project types only public or [SerializeField] fields (Unity's serialization rule). Fields marked
    /// [NonSerialized] and delegates keep the clone's own values (lists of delegates come out empty); references into the
    /// copied hierarchy point at the copies, other engine objects (meshes, textures...) are shared; arrays, lists,
    /// [Serializable] classes and engine classes are copied; other classes keep the clone's own value.</summary>
    internal static class ObjectCloner
    {
        static readonly Assembly s_Engine = typeof(Object).Assembly;
        static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();

        internal static object CreateBlank(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(type); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }

        internal static Object CloneHierarchyObject(Object original, Transform parent, bool worldPositionStays)
        {
            GameObject source = original as GameObject ?? ((Component)original).m_GameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject copy = CreateCopies(source, map);
            CopyHierarchyFields(source, map);
            Transform st = source.m_Transform, ct = copy.m_Transform;
            if (parent is null)
            {
                ct.m_LocalPosition = st.position; ct.m_LocalRotation = st.rotation; ct.m_LocalScale = st.lossyScale;
                ct.OnTransformChanged();
                Lifecycle.RefreshActivation(copy);
            }
            else if (!worldPositionStays)
            {
                ct.SetParent(parent, false);
            }
            else
            {
                ct.m_LocalPosition = st.position; ct.m_LocalRotation = st.rotation; ct.m_LocalScale = st.lossyScale;
                ct.SetParent(parent, true);
            }
            return (Object)map[original];
        }

        static GameObject CreateCopies(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.m_Name + (map.Count == 0 ? "(Clone)" : ""));
            map[source] = go;
            go.layer = source.layer;
            go.tag = source.tag;
            go.m_ActiveSelf = source.m_ActiveSelf;
            if (source.m_Transform.GetType() != typeof(Transform)) Transform.Replace(go, source.m_Transform.GetType());
            map[source.m_Transform] = go.m_Transform;
            foreach (Component c in source.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)CreateBlank(c.GetType());
                nc.m_GameObject = go;
                go.m_Components.Add(nc);
                map[c] = nc;
            }
            foreach (Transform child in source.m_Transform.m_Children)
            {
                if (child.m_GameObject.m_Destroyed) continue;
                GameObject cc = CreateCopies(child.m_GameObject, map);
                cc.m_Transform.m_Parent = go.m_Transform;
                go.m_Transform.m_Children.Add(cc.m_Transform);
            }
            return go;
        }

        static void CopyHierarchyFields(GameObject source, Dictionary<object, object> map)
        {
            foreach (Component c in source.m_Components)
            {
                if (c.m_Destroyed || !map.TryGetValue(c, out object nc)) continue;
                CopyFields(c, nc, map);
                if (c is Behaviour b) ((Behaviour)nc).m_Enabled = b.m_Enabled;
                if (c is Transform t)
                {
                    var n = (Transform)nc;
                    n.m_LocalPosition = t.m_LocalPosition; n.m_LocalRotation = t.m_LocalRotation; n.m_LocalScale = t.m_LocalScale;
                }
            }
            foreach (Transform child in source.m_Transform.m_Children) if (!child.m_GameObject.m_Destroyed) CopyHierarchyFields(child.m_GameObject, map);
        }

        /// <summary>Copies the data fields of <paramref name="source"/> (below the engine base classes) onto <paramref name="target"/>.</summary>
        internal static void CopyFields(object source, object target, Dictionary<object, object> map)
        {
            map ??= new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            foreach (FieldInfo f in FieldsOf(source.GetType()))
            {
                object value = f.GetValue(source);
                if (TryCopyValue(value, map, 0, out object copy)) f.SetValue(target, copy);
            }
        }

        static FieldInfo[] FieldsOf(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out FieldInfo[] cached)) return cached;
                var list = new List<FieldInfo>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour)
                     && t != typeof(MonoBehaviour) && t != typeof(Transform) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    bool engine = t.Assembly == s_Engine;
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsNotSerialized || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                        if (!engine && (f.IsInitOnly || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)))) continue;
                        list.Add(f);
                    }
                }
                return s_Fields[type] = list.ToArray();
            }
        }

        static bool TryCopyValue(object value, Dictionary<object, object> map, int depth, out object copy)
        {
            copy = value;
            // Any struct is copied whole, even one without [Serializable], and a null class field
            // stays null; Unity leaves a non-serializable custom struct field at its default and
            // gives a null field of a [Serializable] class type a new instance.
            if (value is null || value is string || value.GetType().IsValueType) return true;
            if (value is Delegate) return false;
            if (value is Object o) { if (map.TryGetValue(o, out object mapped)) copy = mapped; return true; }
            if (depth > 10) return false;
            // Two fields that held the same plain object end up sharing one copy through the map;
            // Unity serializes such objects inline unless they are marked [SerializeReference], so
            // each field would get its own copy.
            if (map.TryGetValue(value, out object done)) { copy = done; return true; }
            Type type = value.GetType();
            if (value is Array array)
            {
                Type element = type.GetElementType();
                var a = Array.CreateInstance(element, typeof(Delegate).IsAssignableFrom(element) ? 0 : array.Length);
                for (int i = 0; i < a.Length; i++) if (TryCopyValue(array.GetValue(i), map, depth + 1, out object e)) a.SetValue(e, i);
                copy = a;
                return true;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                if (!typeof(Delegate).IsAssignableFrom(type.GetGenericArguments()[0]))
                    foreach (object item in (IList)value) list.Add(TryCopyValue(item, map, depth + 1, out object e) ? e : null);
                copy = list;
                return true;
            }
            if (type.IsSerializable || type.Assembly == s_Engine)
            {
                object nested = CreateBlank(type);
                map[value] = nested;
                foreach (FieldInfo f in FieldsOf(type))
                    if (TryCopyValue(f.GetValue(value), map, depth + 1, out object e)) f.SetValue(nested, e);
                copy = nested;
                return true;
            }
            return false; // what Unity would not serialize keeps the clone's own value
        }
    }
}
