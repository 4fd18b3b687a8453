/*
 * Builds flat string keys for reflected types, fields and methods and reports every contract entry
 * an assembly does not satisfy. Check splits each entry, resolves its type, then compares by the
 * kind letter; a failure adds a message and the loop continues.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Globalization;
using System.Linq;

namespace LocalEpicLootLuckyFinds
{
    internal static class Compatibility
    {
        /// <summary>
        /// These flags list members of every visibility and both static and instance kinds, so
        /// static and public are judged through the key instead of by filtering.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.IgnoreCase;

        /// <summary>
        /// Writes nested types with '/' instead of reflection's '+'. Generics use the definition
        /// name plus angle-bracketed arguments, such as List`1&lt;System.String&gt;. A by-ref type
        /// gets '&amp;', as in Vector3&amp;, and an array gets '[]'.
        /// </summary>
        internal static string TypeName(Type t)
        {
            if (t.IsGenericParameter) return "!" + t.GenericParameterPosition;
            if (t.IsByRef) return TypeName(t.GetElementType()) + "&";
            if (t.IsArray) return TypeName(t.GetElementType()) + "[]";
            if (!t.IsGenericType) return t.FullName.Replace('+', '/');
            return t.GetGenericTypeDefinition().FullName.Replace('+', '/') + "<" + string.Join(",", t.GetGenericArguments().Select(TypeName).ToArray()) + ">";
        }
        internal static string MethodKey(MethodBase m)
        {
            // Constructors are not MethodInfo, so their return type is written as System.Void,
            // which is what the .ctor entry expects.
            return "M|" + m.DeclaringType.FullName.Replace('+', '/') + "|" + m.Name + "|" + m.IsStatic + "|" + m.IsPublic + "|" + (m is MethodInfo info ? TypeName(info.ReturnType) : "System.Void") + "|" + string.Join(",", m.GetParameters().Select(p => TypeName(p.ParameterType)).ToArray());
        }
        internal static string FieldKey(FieldInfo f) { return "F|" + f.DeclaringType.FullName.Replace('+', '/') + "|" + f.Name + "|" + f.IsStatic + "|" + f.IsPublic + "|" + TypeName(f.FieldType); }

        internal static List<string> Check(Assembly assembly, IEnumerable<string> contract)
        {
            var issues = new List<string>();
            foreach (var entry in contract)
            {
                // Each entry is wrapped on its own, so an entry with too few parts or a reflection
                // error becomes a "Cannot inspect" message and the remaining entries are still
                // checked.
                try
                {
                    var parts = entry.Split('|');
                    // The '/' is turned back into '+' because Assembly.GetType expects
                    // reflection's nested separator; passing false makes a missing type return
                    // null.
                    var t = assembly.GetType(parts[1].Replace('/', '+'), false);
                    if (t == null) { issues.Add("Missing type: " + parts[1]); continue; }
                    bool ok = false;
                    // An unknown kind letter leaves ok false and is reported as changed. For E, a
                    // field that is not a constant makes GetRawConstantValue throw, which the
                    // catch reports.
                    if (parts[0] == "T") ok = true;
                    else if (parts[0] == "F") ok = t.GetFields(Flags).Any(f => FieldKey(f) == entry);
                    else if (parts[0] == "M") ok = t.GetMethods(Flags).Cast<MethodBase>().Concat(t.GetConstructors(Flags)).Where(m => m.Name == parts[2]).Any(m => MethodKey(m) == entry);
                    else if (parts[0] == "E") { var f = t.GetField(parts[2], Flags); ok = f != null && Convert.ToInt64(f.GetRawConstantValue()).ToString(CultureInfo.InvariantCulture) == parts[3]; }
                    else if (parts[0] == "P") ok = t.GetMethods(Flags).Any(m => m.Name == parts[2] && string.Join(",", m.GetParameters().Select(p => p.Name).ToArray()) == parts[3]);
                    if (!ok) issues.Add("API changed: " + entry);
                }
                catch (Exception e) { issues.Add("Cannot inspect " + entry + ": " + e.GetType().Name + ": " + e.Message); }
            }
            // Empty only when every entry matched.
            return issues;
        }
    }
}
