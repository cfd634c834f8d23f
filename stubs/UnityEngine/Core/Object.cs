// Stand-in for Unity's Object base class (not the real engine): names, ids, fake null after Destroy, Instantiate, Find.
using System;
using System.Collections.Generic;
using System.Threading;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61
    }

    /// <summary>Identifies one engine object for its lifetime.</summary>
    public readonly struct EntityId : IEquatable<EntityId>
    {
        readonly int m_Value;
        internal EntityId(int value) { m_Value = value; }
        public bool Equals(EntityId other) => m_Value == other.m_Value;
        public override bool Equals(object obj) => obj is EntityId other && Equals(other);
        public override int GetHashCode() => m_Value;
        public override string ToString() => m_Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public class Object
    {
        static int s_NextId;
        internal readonly int m_InstanceId = Interlocked.Increment(ref s_NextId);
        internal string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;

        public string name
        {
            get { return this is Component c && !(c.m_GameObject is null) ? c.m_GameObject.m_Name : m_Name; }
            set
            {
                if (this is Component c && !(c.m_GameObject is null)) c.m_GameObject.m_Name = value ?? "";
                else m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public EntityId GetEntityId() => new EntityId(m_InstanceId);

        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => m_InstanceId;
        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            return other == null && m_Destroyed;
        }

        static bool IsAlive(Object o) => !(o is null) && !o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null, yNull = y is null;
            if (xNull && yNull) return true;
            if (yNull) return !IsAlive(x);
            if (xNull) return !IsAlive(y);
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => IsAlive(exists);

        // ---- Destroy ----
        public static void Destroy(Object obj)
        {
            if (!IsAlive(obj) || obj.m_DestroyQueued) return;
            obj.m_DestroyQueued = true;
            PlayerLoop.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (!IsAlive(obj)) return;
            PlayerLoop.DestroyNow(obj);
        }

        /// <summary>Engine hook: releases what the object holds once it is destroyed (media types override).</summary>
        internal virtual void OnEngineDestroy() { }

        /// <summary>No scene is ever unloaded in the stand-in, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate(original, parent, false);

        static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace)
        {
            if (!IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
                return ObjectCloner.CloneHierarchyObject(original, parent, instantiateInWorldSpace);
            Object copy = original.CloneObject();
            copy.m_Name = original.m_Name + "(Clone)";
            return copy;
        }

        /// <summary>Engine hook for Instantiate of a non-GameObject object: a field copy by default; media types (Mesh...) override.</summary>
        internal virtual Object CloneObject()
        {
            Object copy = (Object)ObjectCloner.CreateBlank(GetType());
            ObjectCloner.CopyFields(this, copy, null);
            return copy;
        }

        // ---- Find ----
        /// <summary>A live object of type T on an active GameObject (or a ScriptableObject), or null.</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            foreach (T found in ObjectRegistry.Enumerate<T>(false)) return found;
            return null;
        }
        /// <summary>Every live object of type T on active GameObjects (and ScriptableObjects), in creation order.</summary>
        public static T[] FindObjectsByType<T>() where T : Object => new List<T>(ObjectRegistry.Enumerate<T>(false)).ToArray();
    }
}
