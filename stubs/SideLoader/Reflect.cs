// Stand-in for SideLoader so the plug-in can run here: applies template values onto game objects by member name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace SideLoader
{
    internal static class Reflect
    {
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

        // Sets the first member found under any of the names (field, property, m_ field or auto-property
        // backing field), converting the value to the member's type. False when none fits.
        internal static bool Set(object target, object value, params string[] names)
        {
            if (target == null)
            {
                return false;
            }
            foreach (string name in names)
            {
                string lower = char.ToLowerInvariant(name[0]) + name.Substring(1);
                foreach (string candidate in new[] { name, "m_" + lower, "m_" + name, "<" + name + ">k__BackingField", "_" + lower })
                {
                    for (Type t = target.GetType(); t != null && t != typeof(object); t = t.BaseType)
                    {
                        FieldInfo f = t.GetField(candidate, Flags | BindingFlags.DeclaredOnly);
                        if (f != null && !f.IsInitOnly && TryConvert(value, f.FieldType, out object fv))
                        {
                            f.SetValue(target, fv);
                            return true;
                        }
                        PropertyInfo p = t.GetProperty(candidate, Flags | BindingFlags.DeclaredOnly);
                        if (p != null && p.CanWrite && p.GetIndexParameters().Length == 0 && TryConvert(value, p.PropertyType, out object pv))
                        {
                            p.SetValue(target, pv);
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        // Copies every set public field of a template onto the same-named members of the target.
        internal static void CopyFields(object template, object target, Type stopAt, params string[] skip)
        {
            for (Type t = template.GetType(); t != null && t != stopAt && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(template);
                    if (value != null && Array.IndexOf(skip, f.Name) < 0)
                    {
                        Set(target, value, f.Name);
                    }
                }
            }
        }

        internal static bool TryConvert(object value, Type to, out object result)
        {
            result = value;
            if (value == null)
            {
                return !to.IsValueType || Nullable.GetUnderlyingType(to) != null;
            }
            Type under = Nullable.GetUnderlyingType(to) ?? to;
            Type from = value.GetType();
            if (under.IsAssignableFrom(from))
            {
                return true;
            }
            try
            {
                if (under.IsEnum)
                {
                    result = from.IsEnum || value is string
                        ? Enum.Parse(under, value.ToString(), true)
                        : Enum.ToObject(under, value);
                    return true;
                }
                if (typeof(Component).IsAssignableFrom(under))
                {
                    GameObject go = value as GameObject ?? (value as Component)?.gameObject;
                    result = go != null ? go.GetComponent(under) : null;
                    return result != null;
                }
                if (under == typeof(GameObject) && value is Component c)
                {
                    result = c.gameObject;
                    return true;
                }
                if (under.IsPrimitive && value is IConvertible && !(value is string) && !from.IsEnum)
                {
                    result = Convert.ChangeType(value, under);
                    return true;
                }
                if (under.IsArray && value is IList list && !(value is string))
                {
                    Array arr = Array.CreateInstance(under.GetElementType(), list.Count);
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (!TryConvert(list[i], under.GetElementType(), out object e))
                        {
                            return false;
                        }
                        arr.SetValue(e, i);
                    }
                    result = arr;
                    return true;
                }
                if (under.IsGenericType && under.GetGenericTypeDefinition() == typeof(List<>) && value is IList src && !(value is string))
                {
                    Type elem = under.GetGenericArguments()[0];
                    IList dst = (IList)Activator.CreateInstance(under);
                    foreach (object o in src)
                    {
                        if (!TryConvert(o, elem, out object e))
                        {
                            return false;
                        }
                        dst.Add(e);
                    }
                    result = dst;
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
    }
}
