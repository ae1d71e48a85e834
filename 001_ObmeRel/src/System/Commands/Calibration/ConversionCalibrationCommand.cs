/*
 * Answers query commands that convert a point between millimetre and pixel coordinates for a
 * camera, or report its 3x3 transform matrix in either direction. All four commands go through
 * OnProcessGet. It first calls GetCamera, which takes the camera number from the argument text by
 * ref, so only the remaining coordinates reach the per-command helpers. It then dispatches on the
 * property name, and each helper overwrites value with its reply text.
 */
using System.Text;
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Util;
using ObmeRel.Camera;

namespace ObmeRel.System.Commands.Calibration
{
    internal class ConversionCalibrationCommand : PropertyQueryCommandBase
    {
        public ConversionCalibrationCommand(ILogService logService, VisionSystem visionSystem) : base(logService, visionSystem)
        {
            // OnProcessGet and GetHelpDescription switch on these same strings, so a new name must
            // be added in all three places.
            CommandNames = new[] {"mmtopixel", "pixeltomm", "mmtopixeltrans", "pixeltommtrans"};
        }

        public override string GetHelpDescription(string property)
        {
            // The base text is returned unchanged for any property that matches none of the cases
            // below.
            string help = base.GetHelpDescription(property);

            switch (property)
            {
                case "mmtopixel":
                    help = "Perform a mm to pixel conversion for the specified camera: camcal.mmtopixel {camera-number} {x} {y}";
                    break;

                case "pixeltomm":
                    help = "Perform a mm to pixel conversion for the specified camera: camcal.mmtopixel {camera-number} {x} {y}";
                    break;

                case "mmtopixeltrans":
                    help = "Gets the mm to pixel matrix for the specified camera: camcal.mmtopixel {camera-number} {x} {y}";
                    break;

                case "pixeltommtrans":
                    help = "Gets the pixel to mm matrix for the specified camera: camcal.mmtopixel {camera-number} {x} {y}";
                    break;
            }

            return help;
        }

        protected override ErrorCodes OnProcessGet(string property, ref string value)
        {
            // Consumes the camera number from value; on failure its error code is returned
            // unchanged and no conversion is attempted.
            ErrorCodes result = GetCamera(ref value, out var cameraDevice);
            if (result != ErrorCodes.Success)
            {
                return result;
            }

            // Remains AttributeNotRecognized when the property matches none of the cases.
            result = ErrorCodes.AttributeNotRecognized;

            switch (property)
            {
                case "mmtopixel":
                    result = ProcessMMToPix(cameraDevice, ref value);
                    break;

                case "pixeltomm":
                    result = ProcessPixToMM(cameraDevice, ref value);
                    break;

                case "mmtopixeltrans":
                    result = ProcessMMToPixTrans(cameraDevice, ref value);
                    break;

                case "pixeltommtrans":
                    result = ProcessPixToMMTrans(cameraDevice, ref value);
                    break;
            }

            return result;
        }

        private ErrorCodes ProcessMMToPix(CameraDevice camera, ref string value)
        {
            // The text left after the camera number must hold two numbers, x then y in
            // millimetres; a decode error is passed straight back.
            ErrorCodes result = DecodeCommandText(ref value, out double xMM, out double yMM);
            if (result != ErrorCodes.Success)
            {
                return result;
            }

            camera.PrimaryImage.ConvertToPixel(xMM, yMM, out double px, out double py);

            // The reply is the pixel x and y separated by a single space.
            value = StringUtils.ToString(px) + " " + StringUtils.ToString(py);

            return ErrorCodes.Success;
        }

        private ErrorCodes ProcessPixToMM(CameraDevice camera, ref string value)
        {
            ErrorCodes result = DecodeCommandText(ref value, out double px, out double py);
            if (result != ErrorCodes.Success)
            {
                return result;
            }

            camera.PrimaryImage.ConvertToMM(px, py, out double xMM, out double yMM);

            // Same reply shape as the pixel conversion: x then y in millimetres, one space apart.
            value = StringUtils.ToString(xMM) + " " + StringUtils.ToString(yMM);

            return ErrorCodes.Success;
        }

        private ErrorCodes ProcessPixToMMTrans(CameraDevice camera, ref string value)
        {
            // The matrix commands read no further arguments, so any text after the camera number
            // is ignored.
            var matrix = camera.PrimaryImage.GetPixToMMTrans();

            value = BuildMatrixString(matrix);

            return ErrorCodes.Success;
        }

        private ErrorCodes ProcessMMToPixTrans(CameraDevice camera, ref string value)
        {
            var matrix = camera.PrimaryImage.GetMMToPixTrans();

            value = BuildMatrixString(matrix);

            return ErrorCodes.Success;
        }

        /// <summary>
        /// Flattens the matrix row by row into nine comma-separated values: rows (a,b,c), (d,e,f),
        /// (g,h,i) give "a, b, c, d, e, f, g, h, i". Only indices 0 to 2 are read, so a smaller
        /// array throws IndexOutOfRangeException and a larger one is truncated.
        /// </summary>
        private string BuildMatrixString(double[,] matrix)
        {
            StringBuilder result = new StringBuilder();

            for (int j = 0; j < 3; ++j)
            {
                result.Append(StringUtils.ToString(matrix[j, 0]));
                result.Append(", ");
                result.Append(StringUtils.ToString(matrix[j, 1]));
                result.Append(", ");
                result.Append(StringUtils.ToString(matrix[j, 2]));

                // The separator goes only between rows, so no comma trails the ninth value.
                if (j < 2)
                {
                    result.Append(", ");
                }
            }

            return result.ToString();
        }
    }
}
