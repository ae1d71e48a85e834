
/*
 * Reports a fixed range for light control settings: Brightness runs from 0 to 100, and any other
 * name returns false with a zero bound. The system and tool arguments are not read.
 */
namespace ObmeRel.Tools.Wrappers
{
	public class LightControlRangeProvider : IRangeProvider
	{
		public bool GetMin(ObmeRel.System.VisionSystem visionSystem, IVisionTool visionTool, string propertyName, out double min)
		{
			min = 0.0;
			bool result = false;
			if (propertyName == "Brightness")
			{
				min = 0.0;
				result = true;
			}
			return result;
		}
		public bool GetMax(ObmeRel.System.VisionSystem visionSystem, IVisionTool visionTool, string propertyName, out double max)
		{
			max = 0.0;
			bool result = false;
			if (propertyName == "Brightness")
			{
				max = 100.0;
				result = true;
			}
			return result;
		}
		/// <summary>
		/// No setting here can be set automatically, whatever the name.
		/// </summary>
		public bool GetAutoSet(ObmeRel.System.VisionSystem visionSystem, IVisionTool visionTool, string propertyName, out bool canAutoSet)
		{
			canAutoSet = false;
			return false;
		}
	}
}
