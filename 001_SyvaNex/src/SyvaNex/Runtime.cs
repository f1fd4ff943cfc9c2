/*
 * Finds types by name, searching the registered assemblies in order before Type.GetType, and
 * creates instances through Activator.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace SyvaNex
{
    public static class Runtime
    {
        public static List<Assembly> AssemblyList = new List<Assembly>();

        public static T Instance<T>()
        {
            return Activator.CreateInstance<T>();
        }

        public static object Instance(Type t, params object[] args)
        {
            return Activator.CreateInstance(t, args);
        }

        public static object Instance(string name, bool ignoreCase = false, params object[] args)
        {
            // If the name resolves to no type, Activator throws ArgumentNullException.
            return Activator.CreateInstance(Runtime.GetType(name: name, ignoreCase: ignoreCase), args);
        }

        public static Type GetType(string name, bool  ignoreCase = false)
        {
            // A null or empty name gives null without searching.
            if (name.IsNullOrEmpty()) return null;
            for (int i = 0; i < Runtime.AssemblyList.Count; i++)
            {
                // The first registered assembly that knows the name wins; missing names return
                // null instead of throwing.
                Type t = Runtime.AssemblyList[i].GetType(name, false, ignoreCase);
                if (t != null) return t;
            }
            // Falls back to the standard lookup when no registered assembly has the type.
            return Type.GetType(name, false, ignoreCase);
        }

        public static void Add(Assembly asm)
        {
            Runtime.AssemblyList.Add(asm);
        }

        public static void Remove(Assembly asm)
        {
            Runtime.AssemblyList.Remove(asm);
        }
    }
}
