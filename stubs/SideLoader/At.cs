// Stand-in for SideLoader so the plug-in can run here: At, real reflection on private fields.
using System;
using System.Reflection;

namespace SideLoader
{
    public static class At
    {
        private const BindingFlags Flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        public static object GetField<T>(T instance, string fieldName)
        {
            try
            {
                FieldInfo field = FindField(typeof(T), instance, fieldName);
                return field.GetValue(field.IsStatic ? null : instance);
            }
            catch (MissingFieldException)
            {
                SL.LogWarning("At.GetField: no field '" + fieldName + "' on " + typeof(T).Name);
                return null;
            }
        }

        public static void SetField<T>(T instance, string fieldName, object value)
        {
            FieldInfo field = FindField(typeof(T), instance, fieldName);
            field.SetValue(field.IsStatic ? null : instance, value);
        }

        public static void SetField<T>(string fieldName, object value)
        {
            FindField(typeof(T), null, fieldName).SetValue(null, value);
        }

        public static object GetFieldStatic(Type type, string fieldName)
        {
            try
            {
                return FindField(type, null, fieldName).GetValue(null);
            }
            catch (MissingFieldException)
            {
                SL.LogWarning("At.GetFieldStatic: no field '" + fieldName + "' on " + type.Name);
                return null;
            }
        }

        private static FieldInfo FindField(Type declared, object instance, string name)
        {
            for (Type t = declared; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, Flags);
                if (f != null)
                {
                    return f;
                }
            }
            if (instance != null && instance.GetType() != declared)
            {
                return FindField(instance.GetType(), null, name);
            }
            throw new MissingFieldException(declared?.FullName, name);
        }
    }
}
