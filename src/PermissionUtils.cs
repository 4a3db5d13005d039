/*
 * Converts PermissionFlags values to and from string names, where each member's name is its
 * EnumMember attribute value or, failing that, its enum identifier. Every method walks all defined
 * members except None and tests each with HasFlag, so the output follows enum declaration order.
 * Consolidate summarises many flag sets into a name-to-status map, and FromArray reverses the name
 * conversion. All naming goes through GetEnumMemberValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using Dalrazo.Box.AccessControl;

namespace Dalrazo.Box
{
    public static class PermissionUtils
    {
        /// <summary>
        /// A defined member counts as present only when all of its bits are set, so a combined
        /// member would be listed alongside its parts.
        /// </summary>
        public static string[] Names(this PermissionFlags permissions)
        {
            var permissionValues = Enum.GetValues(typeof(PermissionFlags))
                                      .Cast<PermissionFlags>()
                                      .Where(f => f != PermissionFlags.None);

            // Create a list of enum member values from permissions
            var names = new List<string>(permissionValues.Count());

            foreach (var flag in permissionValues)
            {
                // Check if permissions has this flag
                if (permissions.HasFlag(flag))
                {
                    // Get the EnumMember value from attribute or fallback to enum name
                    string enumMemberValue = GetEnumMemberValue(flag);
                    names.Add(enumMemberValue);
                }
            }

            return names.ToArray();
        }


        /// <summary>
        /// Each flag held by every element maps to "all" and each flag held by at least one maps to
        /// "some"; flags held by none are left out. Example: elements A|B and A give A "all" and B
        /// "some".
        /// </summary>
        public static IReadOnlyDictionary<string, string> Consolidate(this PermissionFlags[] permissionsArray)
        {
            var results = new Dictionary<string, string>();

            if (permissionsArray == null || permissionsArray.Length == 0)
                return results;

            var allPermissions = Enum.GetValues(typeof(PermissionFlags))
                                     .Cast<PermissionFlags>()
                                     .Where(f => f != PermissionFlags.None); // exclude None flag if any

            foreach (var flag in allPermissions)
            {
                bool hasAll = permissionsArray.All(p => p.HasFlag(flag));
                bool hasAny = permissionsArray.Any(p => p.HasFlag(flag));

                string? status = hasAll ? "all" : hasAny ? "some" : null;
                if (status != null)
                {
                    string key = GetEnumMemberValue(flag);
                    results[key] = status;
                }
            }

            return results;
        }
        /// <summary>
        /// Null elements are skipped before testing.
        /// </summary>
        public static IReadOnlyDictionary<string, string> Consolidate(this PermissionFlags?[] permissionsArray)
        {
            var results = new Dictionary<string, string>();

            if (permissionsArray == null || permissionsArray.Length == 0)
                return results;

            var allPermissions = Enum.GetValues(typeof(PermissionFlags))
                                     .Cast<PermissionFlags>()
                                     .Where(f => f != PermissionFlags.None); // exclude None flag if any

            foreach (var flag in allPermissions)
            {
                // All over an empty sequence is true, so when every element is null, hasAll is
                // true for every flag.
                bool hasAll = permissionsArray.Where(p => p.HasValue).All(p => p.Value.HasFlag(flag));
                bool hasAny = permissionsArray.Where(p => p.HasValue).Any(p => p.Value.HasFlag(flag));

                // Requiring hasAny keeps an all-null array from marking every flag "all"; [null,
                // null] yields an empty map, and [A, null] yields A "all".
                string? status = hasAll && hasAny ? "all" : hasAny ? "some" : null;
                if (status != null)
                {
                    string key = GetEnumMemberValue(flag);
                    results[key] = status;
                }
            }

            return results;
        }

        /// <summary>
        /// Gives the same names as Names, but returns early for None.
        /// </summary>
        public static string[] ToArray(this PermissionFlags flags)
        {
            if (flags == PermissionFlags.None)
            {
                return [];
            }

            var permissionValues = Enum.GetValues(typeof(PermissionFlags))
                                      .Cast<PermissionFlags>()
                                      .Where(f => f != PermissionFlags.None); // exclude None flag

            var names = new List<string>();

            foreach (var flag in permissionValues)
            {
                if (flags.HasFlag(flag))
                {
                    string name = GetEnumMemberValue(flag);
                    names.Add(name);
                }
            }

            return names.ToArray();
        }

        private static string GetEnumMemberValue(this PermissionFlags flag)
        {
            // Callers pass single defined members, so ToString yields that member's identifier and
            // GetField finds it; a value with no matching field leaves fieldInfo null and falls
            // through to ToString.
            var fieldInfo = typeof(PermissionFlags).GetField(flag.ToString());

            var attribute = fieldInfo?
                .GetCustomAttributes(typeof(EnumMemberAttribute), false)
                .FirstOrDefault() as EnumMemberAttribute;

            // An attribute with an empty Value is treated as absent.
            if (attribute != null && !string.IsNullOrEmpty(attribute.Value))
                return attribute.Value;

            // Fallback: use enum name (with original casing, no underscore conversion)
            return flag.ToString();
        }

        /// <summary>
        /// Matching is exact and case-sensitive against GetEnumMemberValue, so a member carrying an
        /// EnumMember value is not matched by its identifier. Unknown names are ignored, and
        /// repeated names add nothing more because bits are ORed.
        /// </summary>
        public static PermissionFlags FromArray(string[] permissionNames)
        {
            if (permissionNames == null) return PermissionFlags.None;

            PermissionFlags result = PermissionFlags.None;

            var enumValues = Enum.GetValues(typeof(PermissionFlags))
                                .Cast<PermissionFlags>()
                                .Where(f => f != PermissionFlags.None);

            foreach (var name in permissionNames)
            {
                var match = enumValues.FirstOrDefault(f =>
                    GetEnumMemberValue(f) == name);

                // FirstOrDefault yields default(PermissionFlags) when no name matches, and this
                // check skips any result equal to None.
                if (match != PermissionFlags.None)
                {
                    result |= match;
                }
            }

            return result;
        }
    }
}
