/*
 * Marks a tool class with the filter type that ReflectionUtils.GetFilter creates to choose which
 * properties are listed.
 */
namespace ObmeRel.Tools
{
    using global::System;

    [AttributeUsage(AttributeTargets.Class)]
    internal class PropertyFilterAttribute : Attribute
    {
        public Type FilterType { get; private set; }

        public PropertyFilterAttribute(Type filterType)
        {
            this.FilterType = filterType;
        }
    }
}
