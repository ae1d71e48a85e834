namespace ObmeRel.Tools.Wrappers.Serialization
{
    /// <summary>
    /// A custom serialization helper class that allows serializing vision tools.
    /// </summary>
    internal interface ICustomSerialization
    {
        /// <summary>
        /// Custom handler for serialization.
        /// </summary>
        /// <param name="entry"></param>
        void Save(VisionToolSerializationEntry entry);
        /// <summary>
        /// Custom handler for deserialization.
        /// </summary>
        /// <param name="entry"></param>
        void Load(VisionToolSerializationEntry entry);
    }
}
