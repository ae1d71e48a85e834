/*
 * Handles camera commands that work with a threshold. Set commands run an auto threshold over a
 * region or generate a threshold or edge-threshold image, and the get command reads back the
 * current threshold. Both entry points first strip the camera number with GetCamera and then parse
 * the rest of the text per command. The image commands accept an optional vision tool name,
 * matched against VisionSystem.VisionTools ignoring case, and pass null to the camera when nothing
 * matches.
 */
using System.Linq;
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using ObmeRel.Tools;

namespace ObmeRel.System.Commands.Calibration
{
    internal class ExecuteCalibrationCommand : PropertyQueryCommandBase
    {
        public ExecuteCalibrationCommand(ILogService logService, VisionSystem visionSystem) : base(logService, visionSystem)
        {
            CommandNames = new[] {"autothresh", "thresh", "threshimage", "edgethreshimage"};
        }

        public override string GetHelpDescription(string property)
        {
            string help = base.GetHelpDescription(property);

            switch (property)
            {
                case "autothresh":
                    help = "Run an auto threshold for the current camera: camcal.autothresh {camera-number} {x} {y} {angle} {width} {height}";
                    break;

                case "thresh":
                    help = "Gets the threshold for the current camera: camcal.thresh {camera-number}";
                    break;

                case "threshimage":
                    help = "Triggers the generation of a threshold image for the current camera: camcal.threshimage {camera-number} {threshold} {invert}";
                    break;

                case "edgethreshimage":
                    help = "Triggers the generation of an edge threshold image for the current camera: camcal.edgethreshimage {camera-number} {threshold}";
                    break;
            }

            return help;
        }

        protected override ErrorCodes OnProcessSet(string property, ref string value)
        {
            ErrorCodes result = GetCamera(ref value, out var cameraDevice);
            if (result != ErrorCodes.Success)
            {
                return result;
            }

            // "thresh" is get-only, so a set with that name falls through to
            // AttributeNotRecognized.
            result = ErrorCodes.AttributeNotRecognized;

            switch (property)
            {
                case "autothresh":
                    result = PerformAutoThreshold(cameraDevice, value);
                    break;

                case "threshimage":
                    result = PerformThresholdImage(cameraDevice, value);
                    break;

                case "edgethreshimage":
                    result = PerformEdgeThresholdImage(cameraDevice, value);
                    break;
            }

            return result;
        }

        protected override ErrorCodes OnProcessGet(string property, ref string value)
        {
            ErrorCodes result = GetCamera(ref value, out var cameraDevice);
            if (result != ErrorCodes.Success)
            {
                return result;
            }

            // The three set-only names also end up here as AttributeNotRecognized when sent as a
            // get.
            result = ErrorCodes.AttributeNotRecognized;

            if (property == "thresh")
            {
                value = StringUtils.ToString(cameraDevice.PrimaryImage.Threshold);
                result = ErrorCodes.Success;
            }

            return result;
        }

        private ErrorCodes PerformAutoThreshold(Camera.CameraDevice camera, string value)
        {
            // Five numbers are expected, in the order x, y, angle, width, height. Any missing or
            // unparsable value returns the decoder's error before the camera is touched.
            ErrorCodes result = DecodeCommandText(ref value, out double x, out double y, out double angle, out double width,
                                          out double height);
            if (result != ErrorCodes.Success)
            {
                return result;
            }

            camera.AutoThreshold(x, y, angle, width, height);

            return ErrorCodes.Success;
        }

        private ErrorCodes PerformThresholdImage(Camera.CameraDevice camera, string value)
        {
            // value is decoded by ref, so after the threshold and invert flag are read it holds
            // only the rest of the text, which the tool-name decode reads next.
            ErrorCodes result = DecodeCommandText(ref value, out int threshold, out bool invert);
            if (result != ErrorCodes.Success)
            {
                return result;
            }
            // This decode's result is not checked, so the command goes on whatever it returns.
            DecodeCommandText(ref value, out string toolName);

            // Compare with ignoreCase true matches names regardless of case, and the first match
            // wins. With no match, FirstOrDefault yields null and that is what ThresholdImage
            // receives.
            var  tool = VisionSystem.VisionTools.FirstOrDefault(vt=>string.Compare(vt.Name,toolName,true)==0);
            camera.ThresholdImage(threshold, invert,tool);

            return ErrorCodes.Success;
        }
        private ErrorCodes PerformEdgeThresholdImage(Camera.CameraDevice camera, string value)
        {
            // Only an integer threshold is required here; unlike the plain threshold image, no
            // invert flag is read.
            ErrorCodes result = DecodeCommandText(ref value, out int threshold);
            if (result != ErrorCodes.Success)
            {
                return result;
            }
            DecodeCommandText(ref value, out string toolName);

            // Same case-insensitive lookup as the threshold image; with no match, null is passed
            // to EdgeThresholdImage.
            var vt = VisionSystem.VisionTools.FirstOrDefault(v => string.Compare(v.Name, toolName, true) == 0);
            camera.EdgeThresholdImage(threshold, vt);

            return ErrorCodes.Success;
        }
    }
}
