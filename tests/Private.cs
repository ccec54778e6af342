using System;
using System.Reflection;

namespace Tests
{
    /// <summary>
    /// Reaches the program's own private fields and handlers, as its controls and events reach them.
    /// </summary>
    static class Private
    {
        const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance;

        /// <summary>The field of that name, declared by the owner's type or one of its bases.</summary>
        public static object Field(object owner, string name)
        {
            for (Type type = owner.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, Members);
                if (field != null)
                    return field.GetValue(owner);
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        /// <summary>Calls the method; out arguments come back in the array passed.</summary>
        public static object Call(object owner, string name, params object[] arguments)
        {
            return owner.GetType().GetMethod(name, Members).Invoke(owner, arguments);
        }
    }
}
