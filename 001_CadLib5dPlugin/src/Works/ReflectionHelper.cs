/*
 * Reads fields, properties and methods of objects whose types are known only at run time,
 * returning null instead of throwing whenever a member is missing, unreadable or fails. Member and
 * method lookups are cached per runtime type and name; a miss is cached as a sentinel, so a failed
 * search runs once per key. UnwrapOptionLike builds on these lookups to peel a value out of an
 * option-like wrapper. AsEnumerable, ToInt, IsWorkProject and IsSimpleType give null-tolerant
 * conversions and type tests for the read values.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Serilog;
using CadLib5dPlugin.Settings;





namespace CadLib5dPlugin.Works
{
    internal static class ReflectionHelper
    {
        private static readonly BindingFlags InstanceMembers = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Keyed by the exact name asked for, so "Name" and "name" get separate entries even when
        /// both resolve to the same member.
        /// </summary>
        private static readonly ConcurrentDictionary<(Type Type, string Name), MemberInfo> MemberCache = new();
        /// <summary>
        /// This private method is never called; it only marks a cached miss, so a later lookup can
        /// tell "searched, nothing found" apart from "not yet searched".
        /// </summary>
        private static readonly MemberInfo NotFoundMember = typeof(ReflectionHelper).GetMethod(nameof(NotFoundSentinel), BindingFlags.Static | BindingFlags.NonPublic)!;
        private static readonly ConcurrentDictionary<(Type Type, string Name, int ArgCount), MethodInfo> MethodCache = new();
        /// <summary>
        /// The same sentinel object reused for the method cache; the cast succeeds because the
        /// sentinel is itself a method.
        /// </summary>
        private static readonly MethodInfo NotFoundMethod = (MethodInfo)NotFoundMember;

        private static void NotFoundSentinel() { }

        public static object? GetMemberValue(object? source, string memberName)
        {
            if (source == null || string.IsNullOrEmpty(memberName))
            {
                return null;
            }

            Type type = source.GetType();
            // On a first miss, member stays null rather than the sentinel, so the check below
            // tests both.
            if (!MemberCache.TryGetValue((type, memberName), out MemberInfo? member))
            {
                // Exact-case lookup first, then a case-insensitive scan; properties win over
                // fields at each stage. Of several properties of the name (overloaded indexers, a
                // shadowed property) the first is taken.
                member = type.GetProperties(InstanceMembers).FirstOrDefault(p => p.Name == memberName)
                    ?? type.GetField(memberName, InstanceMembers)
                    ?? (MemberInfo?)type.GetProperties(InstanceMembers).FirstOrDefault(p => string.Equals(p.Name, memberName, StringComparison.OrdinalIgnoreCase))
                    ?? type.GetFields(InstanceMembers).FirstOrDefault(f => string.Equals(f.Name, memberName, StringComparison.OrdinalIgnoreCase));
                MemberCache[(type, memberName)] = member ?? NotFoundMember;
            }

            if (member == null || member == NotFoundMember)
            {
                return null;
            }

            try
            {
                // A property that takes index parameters is skipped and yields null, since it
                // cannot be read without arguments.
                if (member is PropertyInfo propertyInfo && propertyInfo.GetIndexParameters().Length == 0)
                {
                    return propertyInfo.GetValue(source);
                }

                if (member is FieldInfo fieldInfo)
                {
                    return fieldInfo.GetValue(source);
                }
            }
            catch (Exception ex)
            {
                // Getter and field failures are swallowed; they are logged only when diagnostic
                // logging is on, otherwise null is returned silently.
                if (XmlSettings.IsDiagnosticLoggingEnabled)
                {
                    Log.Debug(ex, "Failed to get member value: {Member} from {Type}", memberName, type.FullName);
                }
            }

            return null;
        }

        /// <summary>
        /// Tries each name in turn and returns the first non-null value, so a member that exists
        /// but holds null falls through to the next name.
        /// </summary>
        public static object? GetMemberValue(object? source, params string[] memberNames)
        {
            foreach (string memberName in memberNames)
            {
                object? result = GetMemberValue(source, memberName);
                if (result != null)
                {
                    return result;
                }
            }

            return null;
        }

        public static object? TryInvoke(MethodInfo method, object? target, object?[]? arguments)
        {
            if (method == null)
            {
                return null;
            }

            try
            {
                // Failures inside the method, wrong argument types or a null target for an
                // instance method all land in the catch and give null.
                return method.Invoke(target, arguments);
            }
            catch (Exception ex)
            {
                if (XmlSettings.IsDiagnosticLoggingEnabled)
                {
                    Log.Debug(ex, "CADLib reflection method invocation failed: {Method} on {Type}", method.Name, target?.GetType().FullName);
                }

                return null;
            }
        }

        public static object? TryInvoke(object? target, string methodName, params object?[] arguments)
        {
            if (target == null)
            {
                return null;
            }

            Type type = target.GetType();
            int argCount = arguments.Length;
            if (!MethodCache.TryGetValue((type, methodName, argCount), out MethodInfo? method))
            {
                // Matches by case-insensitive name and parameter count only; among overloads with
                // the same count, the first one found is used whatever its parameter types.
                method = type.GetMethods(InstanceMembers)
                    .FirstOrDefault(m => string.Equals(m.Name, methodName, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == argCount);
                MethodCache[(type, methodName, argCount)] = method ?? NotFoundMethod;
            }

            if (method == null || method == NotFoundMethod)
            {
                return null;
            }

            return TryInvoke(method, target, arguments);
        }

        public static string? GetStringMember(object? source, params string[] memberNames)
        {
            foreach (string memberName in memberNames)
            {
                object? value = GetMemberValue(source, memberName);
                // Values whose text is empty or whitespace are treated as absent, so 0 or false
                // still count but "" and "  " move on to the next name.
                if (value != null && !string.IsNullOrWhiteSpace(value.ToString()))
                {
                    return value.ToString();
                }
            }

            return null;
        }

        public static object? UnwrapOptionLike(object? source)
        {
            if (source == null)
            {
                return null;
            }

            // A work project is returned as-is so its own members are not mistaken for option
            // members; so is a form or control, whose Left and Right are positions.
            if (IsWorkProject(source) || source is System.Windows.Forms.Control)
            {
                return source;
            }

            object? hasValue = GetMemberValue(source, "HasValue");
            // Only an explicit false empties the result; a missing or non-bool HasValue lets the
            // search continue.
            if (hasValue is bool hasValueBool && !hasValueBool)
            {
                return null;
            }

            object? valueOrError = TryInvoke(source, "ValueOrError");
            if (valueOrError != null)
            {
                return valueOrError;
            }

            foreach (string alias in ReflectionConstants.OptionValueAliases)
            {
                object? aliased = GetMemberValue(source, alias);
                // An alias that returns the wrapper itself is ignored, which would otherwise stop
                // the unwrapping at the same object.
                if (aliased != null && !ReferenceEquals(aliased, source))
                {
                    return aliased;
                }
            }

            // With no value member found, the original object comes back, so callers always get
            // either null or something usable.
            return source;
        }

        public static IEnumerable<object> AsEnumerable(object? source)
        {
            // Strings are excluded even though they are enumerable, so a text value is not split
            // into characters.
            if (source == null || source is string)
            {
                yield break;
            }

            if (source is IDictionary dictionary)
            {
                // For a dictionary only the values are yielded, not the keys or key/value entries;
                // null values pass through despite the non-null element type.
                foreach (object? value in dictionary.Values)
                {
                    yield return value!;
                }

                yield break;
            }

            if (source is not IEnumerable enumerable)
            {
                yield break;
            }

            foreach (object item in enumerable)
            {
                yield return item;
            }
        }

        public static int ToInt(object? value)
        {
            if (value == null)
            {
                return 0;
            }

            try
            {
                // Convert rounds fractional numbers to the nearest even integer: 3.7 gives 4 and
                // 2.5 gives 2, while the string "12" gives 12.
                return Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch
            {
                // Unparsable text, an out-of-range value such as 3e9, or an unconvertible type all
                // give 0, the same as a genuine zero.
                return 0;
            }
        }

        public static bool IsWorkProject(object? value)
        {
            // Compares the full type name as text, so no reference to that type's assembly is
            // needed; null gives false.
            return value?.GetType().FullName == "CADLibWorkMgmt.Project";
        }

        public static bool IsSimpleType(Type type)
        {
            // Nullable wrappers such as int? are not primitive and so count as not simple here.
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(TimeSpan) || type == typeof(Guid);
        }
    }
}
