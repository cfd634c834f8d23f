// Stand-in for Unity's script lifecycle (not the real engine): Awake/OnEnable/Start/OnDisable/OnDestroy found by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>The most-derived method of that name with no parameters (argCount 0) or one (argCount 1), private or not.</summary>
        internal static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            lock (s_Methods)
            {
                if (s_Methods.TryGetValue(key, out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; found == null && t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                     && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                    foreach (MethodInfo m in t.GetMethods(Declared))
                        if (m.Name == name && m.GetParameters().Length == argCount && !m.IsGenericMethodDefinition) { found = m; break; }
                return s_Methods[key] = found;
            }
        }

        /// <summary>Calls a magic method if the object's class has one; exceptions are logged as in Unity.</summary>
        internal static object InvokeMagic(Object target, string name)
        {
            MethodInfo m = FindMethod(target.GetType(), name, 0);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            return null;
        }

        internal static bool InvokeMessage(MonoBehaviour target, string name, object value)
        {
            MethodInfo m = FindMethod(target.GetType(), name, 1);
            object[] args = null;
            if (m != null && (value == null ? !m.GetParameters()[0].ParameterType.IsValueType : m.GetParameters()[0].ParameterType.IsInstanceOfType(value))) args = new[] { value };
            else m = FindMethod(target.GetType(), name, 0);
            if (m == null) return false;
            try { m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            return true;
        }

        internal static void OnComponentAdded(Component c)
        {
            // Only the DefaultExecutionOrder attribute sets the order here, and 0 without it;
            // Unity also applies orders set in its project settings' script execution order list,
            // and this stub has no counterpart for that list.
            c.m_ExecutionOrder = (c.GetType().GetCustomAttribute<DefaultExecutionOrder>(true))?.order ?? 0;
            if (c is Behaviour b) PlayerLoop.Register(b);
            if (c.m_GameObject.m_ActiveInHierarchy) Activate(c);
        }

        /// <summary>Brings the object and its children in line with activeSelf and the parents: Awake and OnEnable for components
        /// that became active, OnDisable (and stopping coroutines) for those that became inactive.</summary>
        internal static void RefreshActivation(GameObject go)
        {
            if (go is null || go.m_Destroyed) return;
            Transform p = go.m_Transform.m_Parent;
            bool active = go.m_ActiveSelf && (p is null || p.m_GameObject.m_ActiveInHierarchy);
            go.m_ActiveInHierarchy = active;
            foreach (Component c in go.m_Components.ToArray())
            {
                if (go.m_ActiveInHierarchy != active) return; // a callback changed it; that call has done the rest
                if (active) Activate(c); else Deactivate(c);
            }
            foreach (Transform child in go.m_Transform.m_Children.ToArray())
                if (go.m_ActiveInHierarchy == active && ReferenceEquals(child.m_Parent, go.m_Transform)) RefreshActivation(child.m_GameObject);
        }

        internal static void RefreshEnabled(Behaviour b)
        {
            if (b.m_Destroyed || b.m_GameObject is null || !b.m_GameObject.m_ActiveInHierarchy) return;
            if (b.m_Enabled) Activate(b);
            else Disable(b);
        }

        static void Activate(Component c)
        {
            if (c.m_Destroyed || c is Transform) return;
            GameObject go = c.m_GameObject;
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                InvokeMagic(c, "Awake");
                if (c.m_Destroyed || !go.m_ActiveInHierarchy) return;
            }
            if (c is Behaviour b && b.m_Enabled && !b.m_EnabledCalled)
            {
                b.m_EnabledCalled = true;
                InvokeMagic(b, "OnEnable");
                if (!b.m_Started && !b.m_StartQueued) { b.m_StartQueued = true; PlayerLoop.QueueStart(b); }
            }
        }

        static void Deactivate(Component c)
        {
            if (c is Behaviour b) Disable(b);
            if (c is MonoBehaviour mb) CoroutineRunner.StopAll(mb);
        }

        static void Disable(Behaviour b)
        {
            if (!b.m_EnabledCalled) return;
            b.m_EnabledCalled = false;
            InvokeMagic(b, "OnDisable");
        }

        /// <summary>Runs Start (a coroutine when it returns IEnumerator) if the behaviour is still enabled; else it waits for OnEnable.</summary>
        internal static void RunStart(Behaviour b)
        {
            b.m_StartQueued = false;
            if (b.m_Started || b.m_Destroyed || !b.m_EnabledCalled) return;
            b.m_Started = true;
            object result = InvokeMagic(b, "Start");
            if (result is IEnumerator routine && b is MonoBehaviour mb && !mb.m_Destroyed && mb.m_GameObject.m_ActiveInHierarchy)
                mb.StartCoroutine(routine);
        }

        // ---- destruction ----
        internal static void Destroy(Object obj)
        {
            if (obj.m_Destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    go.m_Transform.m_Parent?.m_Children.Remove(go.m_Transform);
                    var all = new List<GameObject>();
                    Collect(go, all);
                    foreach (GameObject g in all) foreach (Component c in g.m_Components.ToArray()) Deactivate(c);
                    foreach (GameObject g in all)
                    {
                        foreach (Component c in g.m_Components.ToArray()) DestroyComponent(c);
                        g.m_Destroyed = true;
                        g.m_ActiveInHierarchy = false;
                        ObjectRegistry.Remove(g);
                    }
                    go.m_Transform.m_Parent = null;
                    break;
                case Transform _:
                    Debug.LogError("Destroying the transform component is not permitted. Destroy the game object instead.");
                    break;
                case Component c:
                    Deactivate(c);
                    DestroyComponent(c);
                    c.m_GameObject.m_Components.Remove(c);
                    break;
                default:
                    InvokeMagic(obj, "OnDisable");
                    InvokeMagic(obj, "OnDestroy");
                    obj.m_Destroyed = true;
                    ObjectRegistry.Remove(obj);
                    obj.OnEngineDestroy();
                    break;
            }
        }

        static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform child in go.m_Transform.m_Children.ToArray()) Collect(child.m_GameObject, all);
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c.m_Awoken) InvokeMagic(c, "OnDestroy");
            if (c is MonoBehaviour mb) CoroutineRunner.StopAll(mb);
            c.m_Destroyed = true;
            c.OnEngineDestroy();
        }
    }
}
