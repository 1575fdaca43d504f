/*
 * Reads an attribute from the property that a lambda selects, without ever reading the receiver
 * object, which only fixes the type. The general method gets the PropertyInfo from the lambda
 * body, looks the attribute up with inherited ones included, and applies the selector. The other
 * overloads fix the attribute or the config type and forward to it.
 */
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Reflection;
using Galviren.Devices.FiskalPRO;
using Galviren.Devices.PayTerm;

namespace Tools.ConvertObjects
{
    /// <summary>
    /// Reads an attribute of a property named by a lambda (p => p.IpAddress): the editors take each
    /// row's label and help text from the DisplayName and Description of the config's property.
    /// </summary>
    public static class PropertyAttributeExtensions
    {
        public static TResult GetPropertyAttributeValue<TAttr, TResult, TObj, TProp>(this TObj obj, Expression<Func<TObj, TProp>> property, Func<TAttr, TResult> select)
            where TAttr : Attribute
        {
            // A body that is not a property access, such as a field or a method call, gives null
            // here.
            var attribute = Property(property.Body)?.GetCustomAttribute<TAttr>(true);
            // With no attribute, select is never called and the result is default: null for a
            // string, 0 for an int.
            return attribute == null ? default : select(attribute);
        }

        public static string GetPropertyAttributeValue<TObj, TProp>(this TObj obj, Expression<Func<TObj, TProp>> property, Func<DisplayNameAttribute, string> select)
            => obj.GetPropertyAttributeValue<DisplayNameAttribute, string, TObj, TProp>(property, select);

        public static string GetPropertyAttributeValue<TObj, TProp>(this TObj obj, Expression<Func<TObj, TProp>> property, Func<DescriptionAttribute, string> select)
            => obj.GetPropertyAttributeValue<DescriptionAttribute, string, TObj, TProp>(property, select);

        // The editor's two-type-argument form names the config type by its receiver.
        public static TResult GetPropertyAttributeValue<TAttr, TResult>(this ConfigPayTermNexo obj, Expression<Func<ConfigPayTermNexo, object>> property, Func<TAttr, TResult> select)
            where TAttr : Attribute
            => obj.GetPropertyAttributeValue<TAttr, TResult, ConfigPayTermNexo, object>(property, select);

        public static TResult GetPropertyAttributeValue<TAttr, TResult>(this ConfigFiskalPRO obj, Expression<Func<ConfigFiskalPRO, object>> property, Func<TAttr, TResult> select)
            where TAttr : Attribute
            => obj.GetPropertyAttributeValue<TAttr, TResult, ConfigFiskalPRO, object>(property, select);

        private static PropertyInfo Property(Expression body)
        {
            // An object-typed lambda wraps a value-type property such as an int in a Convert node,
            // so unwrapping is needed to reach the member access.
            while (body is UnaryExpression unary)
                body = unary.Operand;
            return (body as MemberExpression)?.Member as PropertyInfo;
        }
    }
}
