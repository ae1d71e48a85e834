using ObmeRel.System;

namespace ObmeRel.Tools
{
    /// <summary>
    /// Interface that allows for complex filtering of a tools properties.
    /// </summary>
    public interface IPropertyFilter
    {
        /// <summary>
        /// Returns true if the property is visible.
        /// </summary>
        /// <param name="visionSystem"></param>
        /// <param name="visionTool"></param>
        /// <param name="propertyName"></param>
        /// <returns></returns>
        bool IsVisible(VisionSystem visionSystem, IVisionTool visionTool, string propertyName);
    }
}
