// Stand-in for Unity's ScriptableObject (not the real engine): plain data objects made by CreateInstance.
using System;

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public ScriptableObject() { }

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var instance = (ScriptableObject)ObjectCloner.CreateBlank(type);
            ObjectRegistry.Add(instance);
            Lifecycle.InvokeMagic(instance, "Awake");
            Lifecycle.InvokeMagic(instance, "OnEnable");
            return instance;
        }

        internal override Object CloneObject()
        {
            var copy = (ScriptableObject)ObjectCloner.CreateBlank(GetType());
            ObjectCloner.CopyFields(this, copy, null);
            ObjectRegistry.Add(copy);
            return copy;
        }
    }
}
