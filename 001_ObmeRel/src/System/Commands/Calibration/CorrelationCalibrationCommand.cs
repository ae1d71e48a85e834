/*
 * Collects vision/robot point pairs per camera, fits an affine vision-to-robot transform to them
 * by least squares, saves it and answers queries against the saved file. The set commands
 * (addpoint, clearpoints, calibrate) work on an in-memory pair list per camera number, created on
 * first use and kept only by this instance. The get commands (transform, visiontorobot) reload the
 * camera's calibration file on every call. They therefore fail until calibrate has written a file
 * and pointed the camera at it, or the camera already names an existing file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Logging;
using Ralvenia.Common.Core.Serialization;
using Ralvenia.Common.Core.Util;
using ObmeRel.Camera;

namespace ObmeRel.System.Commands.Calibration
{
    /// <summary>
    /// Vision-to-robot ("correlation") calibration of a camera: vision points are paired with the
    /// robot points they were touched at, and a least-squares affine transform is computed from
    /// the pairs, saved under the calibrations directory and used to map vision points.
    /// </summary>
    internal class CorrelationCalibrationCommand : PropertyQueryCommandBase
    {
        /// <summary>
        /// Root name of the container Calibrate writes; LoadTransform reads only the M00..M22
        /// entries inside it.
        /// </summary>
        private const string CalibrationContainerName = "VisionToRobotCalibration";

        // Point pairs per camera number: vision x, vision y, robot x, robot y.
        private readonly Dictionary<int, List<double[]>> pointPairs = new Dictionary<int, List<double[]>>();

        public CorrelationCalibrationCommand(ILogService logService, VisionSystem visionSystem) : base(logService, visionSystem)
        {
            // The names are split by handler: addpoint, clearpoints and calibrate are served by
            // OnProcessSet, and transform and visiontorobot by OnProcessGet.
            CommandNames = new[] { "addpoint", "clearpoints", "calibrate", "transform", "visiontorobot" };
        }

        public override string GetHelpDescription(string property)
        {
            string help = base.GetHelpDescription(property);

            switch (property)
            {
                case "addpoint":
                    help = "Adds a vision point and the robot point it corresponds to: correlation.addpoint {camera-number} {vision-x} {vision-y} {robot-x} {robot-y}";
                    break;

                case "clearpoints":
                    help = "Removes the point pairs of the camera: correlation.clearpoints {camera-number}";
                    break;

                case "calibrate":
                    help = "Computes the vision to robot transform from at least three point pairs and saves it: correlation.calibrate {camera-number}";
                    break;

                case "transform":
                    help = "Gets the vision to robot matrix of the camera: correlation.transform {camera-number}";
                    break;

                case "visiontorobot":
                    help = "Converts a vision point into a robot point: correlation.visiontorobot {camera-number} {x} {y}";
                    break;
            }

            return help;
        }

        protected override ErrorCodes OnProcessSet(string property, ref string value)
        {
            ErrorCodes result = GetCamera(ref value, out var camera, out int cameraNumber);
            if (result != ErrorCodes.Success)
            {
                return result;
            }

            // Any set command creates the camera's list, clearpoints included, so later addpoint
            // calls always find one.
            if (!pointPairs.TryGetValue(cameraNumber, out var pairs))
            {
                pairs = new List<double[]>();
                pointPairs[cameraNumber] = pairs;
            }

            switch (property)
            {
                case "addpoint":
                    result = DecodeCommandText(ref value, out double visionX, out double visionY, out double robotX, out double robotY);
                    if (result == ErrorCodes.Success)
                    {
                        pairs.Add(new[] { visionX, visionY, robotX, robotY });
                        // The reply is the new pair count, e.g. "3" after the third addpoint, so
                        // the caller can tell when calibrate becomes possible.
                        value = StringUtils.ToString(pairs.Count);
                    }
                    return result;

                case "clearpoints":
                    // Only the in-memory pairs go; a transform already saved for the camera stays
                    // on disk and in use.
                    pairs.Clear();
                    return ErrorCodes.Success;

                case "calibrate":
                    return Calibrate(camera, cameraNumber, pairs, ref value);
            }

            return ErrorCodes.AttributeNotRecognized;
        }

        protected override ErrorCodes OnProcessGet(string property, ref string value)
        {
            ErrorCodes result = GetCamera(ref value, out var camera);
            if (result != ErrorCodes.Success)
            {
                return result;
            }

            // The property is checked after the camera so that an invalid camera is reported
            // first.
            if (property != "transform" && property != "visiontorobot")
            {
                return ErrorCodes.AttributeNotRecognized;
            }

            var file = camera.DefaultVisionToRobotCalibrationFile;
            // No calibration file yet, or one that was removed, gives FileNotFound rather than an
            // identity transform.
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
            {
                return ErrorCodes.Internal_FileNotFound;
            }

            var matrix = LoadTransform(file);

            if (property == "transform")
            {
                value = BuildMatrixString(matrix);
                return ErrorCodes.Success;
            }

            result = DecodeCommandText(ref value, out double x, out double y);
            if (result == ErrorCodes.Success)
            {
                // Only the first two rows are applied to (x, y, 1). With rows {2, 0, 10} and {0,
                // 2, 5}, the point (3, 4) gives "16 13".
                value = StringUtils.ToString(matrix[0, 0] * x + matrix[0, 1] * y + matrix[0, 2]) + " "
                      + StringUtils.ToString(matrix[1, 0] * x + matrix[1, 1] * y + matrix[1, 2]);
            }

            return result;
        }

        /// <summary>
        /// Solves the normal equations of robot = M * (vision x, vision y, 1) for both rows of M.
        /// Fewer than three pairs, or pairs on one line, cannot fix an affine transform.
        /// </summary>
        private ErrorCodes Calibrate(CameraDevice camera, int cameraNumber, List<double[]> pairs, ref string value)
        {
            // Three points are the minimum that fix the six unknowns of two affine rows; nothing
            // is written when there are fewer.
            if (pairs.Count < 3)
            {
                return ErrorCodes.CommandParameterError;
            }

            var normal = new double[3, 3];
            var rightX = new double[3];
            var rightY = new double[3];
            // Builds the normal equations AᵀA and Aᵀb, with one row (vx, vy, 1) per pair;
            // normal[2,2] ends up as the pair count. The pairs (0,0)->(10,5), (1,0)->(12,5) and
            // (0,1)->(10,7) solve to rowX (2, 0, 10) and rowY (0, 2, 5).
            foreach (var pair in pairs)
            {
                var row = new[] { pair[0], pair[1], 1.0 };
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++)
                    {
                        normal[i, j] += row[i] * row[j];
                    }

                    rightX[i] += row[i] * pair[2];
                    rightY[i] += row[i] * pair[3];
                }
            }

            // Both rows share the same normal matrix; Solve works on a copy, so normal is still
            // intact for the second call.
            var rowX = Solve(normal, rightX);
            var rowY = Solve(normal, rightY);
            // Vision points that lie on one line make the normal matrix singular, and this is
            // reported as a parameter error.
            if (rowX == null || rowY == null)
            {
                return ErrorCodes.CommandParameterError;
            }

            // The third row is fixed at 0 0 1, so the matrix is stored and shown in the same 3x3
            // form as other calibrations.
            var matrix = new double[,] { { rowX[0], rowX[1], rowX[2] }, { rowY[0], rowY[1], rowY[2] }, { 0, 0, 1 } };

            var file = GetCalibrationFile(VisionSystem, cameraNumber);
            // The directory is created first so the write also succeeds on a fresh installation.
            Directory.CreateDirectory(VisionSystem.CalibrationsDirectory);
            var container = new SerializationContainer(CalibrationContainerName);
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    // Entries are named by row then column (M00 to M22), each with a Value
                    // attribute, matching what LoadTransform reads back.
                    container.Add("M" + StringUtils.ToString(i) + StringUtils.ToString(j)).Add("Value", StringUtils.ToString(matrix[i, j]));
                }
            }

            // This overwrites any earlier transform of the same camera number.
            FileUtils.WriteAllText(file, Serializer.ToString(container));
            // The camera is pointed at the new file so the get commands use it straight away.
            camera.DefaultVisionToRobotCalibrationFile = file;

            value = BuildMatrixString(matrix);
            return ErrorCodes.Success;
        }

        /// <summary>The file the camera number's transform is saved in; a camera in that slot takes it up again at start.</summary>
        internal static string GetCalibrationFile(VisionSystem visionSystem, int cameraNumber)
        {
            // For camera 2 this gives Camera2VisionToRobot.cal in the calibrations directory.
            return Path.Combine(visionSystem.CalibrationsDirectory, "Camera" + StringUtils.ToString(cameraNumber) + "VisionToRobot.cal");
        }

        internal static double[,] LoadTransform(string file)
        {
            var container = Serializer.FromString(File.ReadAllText(file));
            var matrix = new double[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    matrix[i, j] = container.GetProperty("M" + StringUtils.ToString(i) + StringUtils.ToString(j)).GetAttribute<double>("Value");
                }
            }

            return matrix;
        }

        /// <summary>Gaussian elimination with partial pivoting; null when the system is singular.</summary>
        private static double[] Solve(double[,] matrix, double[] right)
        {
            // Both arguments are cloned because elimination rewrites them in place.
            var a = (double[,])matrix.Clone();
            var b = (double[])right.Clone();
            for (int col = 0; col < 3; col++)
            {
                int pivot = col;
                // Partial pivoting takes the row with the largest absolute value in this column,
                // at or below the diagonal, to limit rounding error.
                for (int row = col + 1; row < 3; row++)
                {
                    if (Math.Abs(a[row, col]) > Math.Abs(a[pivot, col])) pivot = row;
                }

                // The 1e-9 limit is absolute, so very small but valid coordinates can also be
                // rejected as singular.
                if (Math.Abs(a[pivot, col]) < 1e-9)
                {
                    return null;
                }

                for (int k = 0; k < 3; k++)
                {
                    var swap = a[col, k];
                    a[col, k] = a[pivot, k];
                    a[pivot, k] = swap;
                }

                var swapRight = b[col];
                b[col] = b[pivot];
                b[pivot] = swapRight;

                // This is Gauss-Jordan elimination: rows above the pivot are cleared as well as
                // those below, so `a` ends up diagonal and no back substitution is needed.
                for (int row = 0; row < 3; row++)
                {
                    if (row == col) continue;
                    var factor = a[row, col] / a[col, col];
                    // k starts at col because the pivot row is already zero in the earlier
                    // columns.
                    for (int k = col; k < 3; k++)
                    {
                        a[row, k] -= factor * a[col, k];
                    }

                    b[row] -= factor * b[col];
                }
            }

            // Each unknown is its right-hand side divided by the remaining diagonal entry.
            return new[] { b[0] / a[0, 0], b[1] / a[1, 1], b[2] / a[2, 2] };
        }

        /// <summary>Nine comma-separated values, row by row, as the camcal matrices are written.</summary>
        private static string BuildMatrixString(double[,] matrix)
        {
            var result = new StringBuilder();
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    // A separator goes only between values, so the identity matrix gives "1, 0, 0,
                    // 0, 1, 0, 0, 0, 1".
                    if (result.Length > 0) result.Append(", ");
                    result.Append(StringUtils.ToString(matrix[i, j]));
                }
            }

            return result.ToString();
        }
    }
}
