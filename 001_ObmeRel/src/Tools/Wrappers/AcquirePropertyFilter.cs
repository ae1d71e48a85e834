using ObmeRel.Camera;
using ObmeRel.System;

namespace ObmeRel.Tools.Wrappers
{
    /// <summary>
    /// Tool which implements the visiblity of properties based upon the camera. This should not be implemented by the VisionTool.
    /// </summary>
    public class AcquirePropertyFilter : IPropertyFilter
    {
        /// <summary>
        /// A property stays visible when no camera or no matching camera property is found.
        /// </summary>
        public bool IsVisible(VisionSystem visionSystem, IVisionTool visionTool, string propertyName)
        {
            var visible = true;
            var camera = VisionToolUtils.GetCamera(visionSystem, visionTool);
            if (camera != null)
            {
                var gain = VisionToolUtils.GetProperty(propertyName, camera);
                if (gain != null)
                {
                    // Hidden when the camera reports it unsupported or has no adjustable range.
                    visible = gain.IsSupported && gain.Minimum != gain.Maximum;
                }
            }
            return visible;
        }
    }
}
