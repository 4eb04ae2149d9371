/*
 * Asks the IL2CPP runtime whether a named field on T's native class is static and not a literal. A
 * missing class pointer, a missing field or any exception gives false.
 */
using System;
using System.Reflection;
using Il2CppInterop.Runtime;

namespace ZenroLix
{
    public static class Statics
    {
        /// <summary>True if the class has a static, non-constant field by that name.</summary>
        public static bool Writable<T>(string field)
        {
            try
            {
                IntPtr klass = Il2CppClassPointerStore<T>.NativeClassPtr;
                if (klass == IntPtr.Zero) return false;
                IntPtr fi = IL2CPP.GetIl2CppField(klass, field);
                if (fi == IntPtr.Zero) return false;
                int attrs = IL2CPP.il2cpp_field_get_flags(fi);
                return (attrs & (int)FieldAttributes.Static) != 0
                    && (attrs & (int)FieldAttributes.Literal) == 0;
            }
            catch { return false; }
        }
    }
}
