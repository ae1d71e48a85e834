using ObmeRel.System;

namespace ObmeRel.Tools
{
    /// <summary>
    /// A range provider used for our property grids.
    /// </summary>
    public interface IRangeProvider
    {
        /// <summary>
        /// Gets the minimum value.
        /// </summary>
        /// <param name="visionSystem"></param>
        /// <param name="visionTool"></param>
        /// <param name="propertyName"></param>
        /// <param name="min"></param>
        /// <returns></returns>
        bool GetMin(VisionSystem visionSystem, IVisionTool visionTool, string propertyName, out double min);

        /// <summary>
        /// Gets the maximum value.
        /// </summary>
        /// <param name="visionSystem"></param>
        /// <param name="visionTool"></param>
        /// <param name="propertyName"></param>
        /// <param name="max"></param>
        /// <returns></returns>
        bool GetMax(VisionSystem visionSystem, IVisionTool visionTool, string propertyName, out double max);

        /// <summary>
        /// Gets the auto set offset of the value.
        /// </summary>
        /// <param name="visionSystem"></param>
        /// <param name="visionTool"></param>
        /// <param name="propertyName"></param>
        /// <param name="canAutoSet"></param>
        /// <returns></returns>
        bool GetAutoSet(VisionSystem visionSystem, IVisionTool visionTool, string propertyName, out bool canAutoSet);
    }
}
