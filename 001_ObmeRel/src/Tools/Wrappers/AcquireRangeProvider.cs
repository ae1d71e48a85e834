/*
 * Reports the numeric range and auto-set ability of a tool's acquisition properties to callers of
 * the range provider interface. JpegQuality is answered with fixed bounds of 0 and 100 without
 * touching the camera. Every other name is looked up as an integer property on the camera found
 * for the tool. Each method returns false, leaving its out value at zero or false, when no camera
 * or no such property is found.
 */
using ObmeRel.Camera;
using ObmeRel.System;

namespace ObmeRel.Tools.Wrappers
{
	public class AcquireRangeProvider : IRangeProvider
	{
		public bool GetMin(ObmeRel.System.VisionSystem visionSystem, IVisionTool visionTool, string propertyName, out double min)
		{
			min = 0.0;
			bool result = false;
			if (propertyName == "JpegQuality")
			{
				min = 0.0;
				result = true;
				return result;
			}
			ObmeRel.Camera.CameraDevice camera = VisionToolUtils.GetCamera(visionSystem, visionTool);
			if (camera != null)
			{
				CameraProperty<int> property = VisionToolUtils.GetProperty(propertyName, camera);
				if (property != null)
				{
					min = property.Minimum;
					result = true;
				}
			}
			return result;
		}
		public bool GetMax(ObmeRel.System.VisionSystem visionSystem, IVisionTool visionTool, string propertyName, out double max)
		{
			max = 0.0;
			bool result = false;
			if (propertyName == "JpegQuality")
			{
				max = 100.0;
				result = true;
				return result;
			}
			ObmeRel.Camera.CameraDevice camera = VisionToolUtils.GetCamera(visionSystem, visionTool);
			if (camera != null)
			{
				CameraProperty<int> property = VisionToolUtils.GetProperty(propertyName, camera);
				if (property != null)
				{
					max = property.Maximum;
					result = true;
				}
			}
			return result;
		}
		/// <summary>
		/// There is no JpegQuality shortcut here, so that name goes through the camera lookup like
		/// any other.
		/// </summary>
		public bool GetAutoSet(ObmeRel.System.VisionSystem visionSystem, IVisionTool visionTool, string propertyName, out bool canAutoSet)
		{
			canAutoSet = false;
			bool result = false;
			ObmeRel.Camera.CameraDevice camera = VisionToolUtils.GetCamera(visionSystem, visionTool);
			if (camera != null)
			{
				CameraProperty<int> property = VisionToolUtils.GetProperty(propertyName, camera);
				if (property != null)
				{
					canAutoSet = property.CanAuto;
					result = true;
				}
			}
			return result;
		}
	}
}
