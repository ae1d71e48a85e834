using System;

namespace ObmeRel.Tools.Wrappers.Serialization
{
    /// <summary>
    /// Shows or hides a tool property for serialization and property queries, whatever its
    /// Browsable attribute says (see ReflectionUtils).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class SerializationVisibilityAttribute : Attribute
    {
        public SerializationVisibilityAttribute(bool isVisible)
        {
            IsVisible = isVisible;
        }

        public bool IsVisible { get; }
    }
}
