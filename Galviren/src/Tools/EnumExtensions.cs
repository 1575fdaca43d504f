using System;
using System.Reflection;

namespace Tools
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The attribute T on the enum value's member, or defaultValue when it has none.
        /// </summary>
        public static T GetAttribute<T>(this Enum value, T defaultValue) where T : Attribute
        {
            var member = value.GetType().GetField(value.ToString());
            return member?.GetCustomAttribute<T>() ?? defaultValue;
        }
    }
}
