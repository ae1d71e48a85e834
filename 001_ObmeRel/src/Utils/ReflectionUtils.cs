/*
 * Uses reflection to list the read-write properties of a vision tool that may be shown or
 * serialized. FindProperty looks one up by name, and FindProperties lists them after an optional
 * per-type filter; both apply the attribute rules in IsPropertyAvailable.
 */
namespace ObmeRel.Utils
{
    using ObmeRel.System;
    using ObmeRel.Tools;
    using ObmeRel.Tools.Wrappers.Serialization;
    using global::System;
    using global::System.Collections.Generic;
    using global::System.ComponentModel;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.Reflection;

    internal static class ReflectionUtils
    {
        /// <summary>
        /// Matches public properties that have both a getter and a setter, comparing names without
        /// regard to case under the invariant culture; the first match in reflection order wins. It
        /// returns null when nothing matches or the match is hidden.
        /// </summary>
        public static PropertyInfo FindProperty(IVisionTool visionTool, string name)
        {
            PropertyInfo property = visionTool.GetType().GetProperties()
                .Where(p => p.GetMethod != null && p.SetMethod != null)
                .FirstOrDefault(p => string.Compare(p.Name, name, ignoreCase: true, culture: CultureInfo.InvariantCulture) == 0);

            if (property == null)
            {
                return null;
            }

            if (!IsPropertyAvailable(property))
            {
                return null;
            }

            return property;
        }

        /// <summary>
        /// A SerializationVisibility attribute with IsVisible false always hides the property. A
        /// visible one overrides Browsable(false), which hides only when no visible attribute is
        /// present. Example: a property marked both Browsable(false) and visible is kept, while one
        /// marked only Browsable(false) is dropped.
        /// </summary>
        private static bool IsPropertyAvailable(PropertyInfo property)
        {
            if (property.GetCustomAttributes(typeof(SerializationVisibilityAttribute), inherit: true)
                .Cast<SerializationVisibilityAttribute>()
                .Any(attr => attr.IsVisible == false))
            {
                return false;
            }
            if (!property.GetCustomAttributes(typeof(SerializationVisibilityAttribute), inherit: true)
                .Cast<SerializationVisibilityAttribute>()
                .Any(attr => attr.IsVisible))
            {
                if (property.GetCustomAttributes(typeof(BrowsableAttribute), inherit: true)
                    .Cast<BrowsableAttribute>()
                    .Any(attr => attr.Browsable == false))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The tool's filter judges each property by name first, and the attribute rules are
        /// applied second; when there is no filter, only the attribute rules apply.
        /// </summary>
        public static PropertyInfo[] FindProperties(VisionSystem visionSystem, IVisionTool visionTool)
        {
            List<PropertyInfo> propertyList = new List<PropertyInfo>();
            var properties = visionTool.GetType().GetProperties()
                .Where(p => p.GetMethod != null && p.SetMethod != null);
            IPropertyFilter propertyFilter = GetFilter(visionTool);

            foreach (var property in properties)
            {
                if (propertyFilter == null || propertyFilter.IsVisible(visionSystem, visionTool, property.Name))
                {
                    if (IsPropertyAvailable(property))
                    {
                        propertyList.Add(property);
                    }
                }
            }

            return propertyList.ToArray();
        }

        /// <summary>
        /// Creates a new filter instance on each call from the type named by
        /// PropertyFilterAttribute on the tool's class or a base class. That type needs a public
        /// parameterless constructor, and a type that does not implement IPropertyFilter yields
        /// null, which turns filtering off.
        /// </summary>
        private static IPropertyFilter GetFilter(IVisionTool visionTool)
        {
            global::ObmeRel.Tools.PropertyFilterAttribute attribute = visionTool.GetType().GetCustomAttribute<global::ObmeRel.Tools.PropertyFilterAttribute>(inherit: true);
            if (attribute == null)
            {
                return null;
            }

            return Activator.CreateInstance(attribute.FilterType) as IPropertyFilter;
        }
    }
}
