using System;
using System.Globalization;
using Emgu.CV;
using Ralvenia.Common.Core.Util;
using ObmeRel.Camera;
using ObmeRel.System;

namespace ObmeRel.Tools
{
    /// <summary>
    /// Helpers the tools share: default regions and marker scale, region checks, coordinate
    /// mapping of extracted images, display bits, camera properties and the text form of property
    /// values.
    /// </summary>
    internal static class VisionToolUtils
    {
        /// <summary>Marker scale for the camera's frame: 1 for 640 pixels across, more for larger frames.</summary>
        public static double InitializeResultScale(CameraDevice camera)
        {
            return camera == null ? 1 : Math.Max(1, Math.Max(camera.Information.FrameWidth, camera.Information.FrameHeight) / 640.0);
        }

        /// <summary>Centres the tool in the image with a quarter of its width and height.</summary>
        public static void InitializeRectangularRoi(IVisionTool tool, CameraDevice camera)
        {
            if (camera?.PrimaryImage == null)
            {
                return;
            }

            var frame = VisionCameraImage.CalculateFullROI(camera.PrimaryImage);
            tool.XPos = (float)frame.dCenter[0];
            tool.YPos = (float)frame.dCenter[1];
            tool.Width = (float)(frame.dWidth / 4);
            tool.Height = (float)(frame.dHeight / 4);
        }

        /// <summary>Centres the arc in the image with a diameter of a quarter of the smaller side.</summary>
        public static void InitializeArcRoi(Wrappers.ArcFitter tool, CameraDevice camera)
        {
            if (camera?.PrimaryImage == null)
            {
                return;
            }

            var frame = VisionCameraImage.CalculateFullROI(camera.PrimaryImage);
            tool.XPos = (float)frame.dCenter[0];
            tool.YPos = (float)frame.dCenter[1];
            tool.Radius = (float)(Math.Min(frame.dWidth, frame.dHeight) / 8);
        }

        /// <summary>
        /// Clips a region (pixel centre and size, y up) to the camera frame; an unrotated region is
        /// cut to the frame, a rotated one must have its centre inside. False when nothing is left.
        /// </summary>
        public static bool CheckRectangularRoiBounds(CameraDevice camera, ref double x, ref double y, double angle, ref double width, ref double height)
        {
            if (camera == null || width <= 0 || height <= 0)
            {
                return false;
            }

            int frameWidth = camera.Information.FrameWidth, frameHeight = camera.Information.FrameHeight;
            if (angle != 0)
            {
                return x >= 0 && y >= 0 && x < frameWidth && y < frameHeight;
            }

            double left = Math.Max(0, x - width / 2), right = Math.Min(frameWidth, x + width / 2);
            double bottom = Math.Max(0, y - height / 2), top = Math.Min(frameHeight, y + height / 2);
            if (right - left < 1 || top - bottom < 1)
            {
                return false;
            }

            x = (left + right) / 2;
            y = (bottom + top) / 2;
            width = right - left;
            height = top - bottom;
            return true;
        }

        /// <summary>
        /// Maps a point of an image extracted from the Mat buffer (origin = the extract's top-left
        /// corner in the rotated frame, rows down) back to image pixels (y up), turning it back by
        /// angle about the extract's centre.
        /// </summary>
        public static void TransformMatToImageCoordinates(VisionCameraImage image, double originX, double originY, double angle, Mat mat, double px, double py, out double x, out double y)
        {
            double centerX = originX + mat.Width / 2.0, centerY = originY + mat.Height / 2.0;
            double dx = originX + px - centerX, dy = originY + py - centerY;
            double radians = angle * Math.PI / 180, cos = Math.Cos(radians), sin = Math.Sin(radians);
            x = centerX + cos * dx + sin * dy;
            y = image.Camera.Information.FrameHeight - (centerY - sin * dx + cos * dy);
        }

        public static int ToBitValue(int bit)
        {
            return 1 << bit;
        }

        public static int ToBitValue(Enum bit)
        {
            return ToBitValue(Convert.ToInt32(bit, CultureInfo.InvariantCulture));
        }

        public static CameraDevice GetCamera(VisionSystem visionSystem, IVisionTool visionTool)
        {
            return visionSystem?.CameraManager.GetCamera(visionTool.CameraNumber);
        }

        /// <summary>
        /// The camera property with an Acquire property's name ("Ds" prefix dropped); null when the
        /// camera has none.
        /// </summary>
        public static CameraProperty<int> GetProperty(string propertyName, CameraDevice camera)
        {
            var name = propertyName.StartsWith("Ds", StringComparison.Ordinal) ? propertyName.Substring(2) : propertyName;
            return typeof(CameraDevice).GetProperty(name)?.GetValue(camera) as CameraProperty<int>;
        }

        /// <summary>True for the property types that have a text form (strings, enums, numbers, bool).</summary>
        public static bool HasText(Type type)
        {
            return typeof(IConvertible).IsAssignableFrom(type);
        }

        /// <summary>Invariant text of a property value; enums by name.</summary>
        public static string ToText(object value)
        {
            switch (value)
            {
                case null: return string.Empty;
                case bool b: return StringUtils.ToString(b);
                case int i: return StringUtils.ToString(i);
                case float f: return StringUtils.ToString(f);
                case double d: return StringUtils.ToString(d);
                default: return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        /// <summary>Parses ToText's form (enums also by number, names in any case); throws for numbers and bools given text that is no number.</summary>
        public static object FromText(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type.IsEnum) return Enum.Parse(type, text.Trim(), true);
            if ((type == typeof(int) || type == typeof(float) || type == typeof(double) || (type == typeof(bool) && !bool.TryParse(text.Trim(), out _)))
                && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out _)) throw new FormatException(text);
            if (type == typeof(bool)) return text.ConvertToBoolean();
            if (type == typeof(int)) return text.ConvertToInteger();
            if (type == typeof(float)) return text.ConvertToSingle();
            if (type == typeof(double)) return text.ConvertToDouble();
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
