/*
 * Finds fields and methods by name at runtime and reads or invokes them. It returns null instead
 * of throwing when a member is absent or a call fails. Each distinct problem is logged once
 * through WarnOnce, so repeated calls from a loop do not flood the log.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace Fylgja
{
    /// <summary>
    /// Reflection probes that warn once instead of throwing when a member is missing.
    /// </summary>
    internal static class Refl
    {
        private const BindingFlags AllDeclared = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public |
                                                 BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        /// <summary>Looks a method up along the class chain, null beats a thrown exception at startup.</summary>
        internal static MethodInfo FindMethod(Type type, string name)
        {
            // Walks from the given type up through its base classes, so a same-named method on the
            // more derived type wins. Parameters are not compared, so among overloads whichever
            // method reflection lists first is taken.
            for (Type current = type; current != null; current = current.BaseType)
            {
                foreach (MethodInfo method in current.GetMethods(AllDeclared))
                {
                    if (method.Name == name)
                    {
                        return method;
                    }
                }
            }

            return null;
        }

        internal static object Get(object obj, string field)
        {
            if (obj == null)
            {
                return null;
            }

            FieldInfo info = AccessTools.Field(obj.GetType(), field);
            if (info == null)
            {
                WarnOnce(obj.GetType().Name + "." + field);
                return null;
            }

            return info.GetValue(info.IsStatic ? null : obj);
        }

        internal static object Call(object obj, string method, params object[] args)
        {
            if (obj == null)
            {
                return null;
            }

            MethodInfo info = FindMethod(obj.GetType(), method);
            if (info == null)
            {
                WarnOnce(obj.GetType().Name + "." + method + "()");
                return null;
            }

            try
            {
                return info.Invoke(info.IsStatic ? null : obj, args);
            }
            catch (Exception ex)
            {
                WarnOnce(obj.GetType().Name + "." + method + "() failed: " + ex.Message);
                return null;
            }
        }

        private static readonly HashSet<string> s_warned = new HashSet<string>();

        internal static void WarnOnce(string what)
        {
            // HashSet.Add returns false for a text already seen, which limits each warning to one
            // log line.
            if (s_warned.Add(what))
            {
                FylgjaPlugin.Log.LogWarning(what + " not available in this game version");
            }
        }
    }
}
