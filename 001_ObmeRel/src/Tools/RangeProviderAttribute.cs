/*
 * Attaches a provider type to a class; the type is stored exactly as given, with no checks.
 */
namespace ObmeRel.Tools
{
    using global::System;

    [AttributeUsage(AttributeTargets.Class)]
    internal class RangeProviderAttribute : Attribute
    {
        public Type ProviderType { get; private set; }

        public RangeProviderAttribute(Type providerType)
        {
            this.ProviderType = providerType;
        }
    }
}
