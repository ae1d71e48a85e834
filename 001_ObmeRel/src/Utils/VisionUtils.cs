namespace ObmeRel.Utils
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Linq;
    using global::System.Text;
    using ObmeRel.Tools.Wrappers;
    using ObmeRel.Tools;
    using global::System.Drawing;
    using global::System.Drawing.Drawing2D;
    using global::System.ComponentModel;
    using global::System.IO;
    using global::System.Xml.Linq;
    using Ralvenia.Common.Core.Util;
    using Ralvenia.Common.Core.Serialization;

    /// <summary>
    /// Provides utility methods related to coordinate.
    /// </summary>
    internal static class CoordinateUtils
    {
        /// <summary>
        /// Gets the world position.
        /// </summary>
        /// <param name="vsBaseTool">The vs base tool.</param>
        /// <param name="xOff">The x off.</param>
        /// <param name="yOff">The y off.</param>
        /// <returns>
        /// The world position.
        /// </returns>
        public static PointF vsGetWorldPosition(IVisionTool vsBaseTool, double xOff, double yOff)
        {
            // Maps an offset given in the base tool's frame to image coordinates using its
            // selected result's position and angle.
            Matrix vsMatrix;
            PointF[] vsTempPoints;

            // With no base tool the offset is taken as an absolute position.
            if (vsBaseTool == null)
                return new PointF((float)xOff, (float)yOff);
            try
            {
                // No usable result gives (0,0), not the offset; any exception reading the result
                // does the same.
                if (vsBaseTool.Result == null || vsBaseTool.Result.ResultCount <= 0)
                    return new PointF();     // return empty or zero point
            }
            catch
            {
                return new PointF();         // return empty or zero point
            }

            vsMatrix = new Matrix();
            try
            {
                // Only the rotation part matters because TransformVectors ignores translation, so
                // the pivot has no effect.
                vsMatrix.RotateAt((float)vsBaseTool.Result.ResultSelected.Theta,
                                   new PointF((float)vsBaseTool.Result.ResultSelected.Xpos,
                                   (float)vsBaseTool.Result.ResultSelected.Ypos), MatrixOrder.Append);
            }
            catch
            {
                return new PointF();         // return empty or zero point
            }

            vsTempPoints = new PointF[1];
            vsTempPoints[0].X = (float)xOff;
            vsTempPoints[0].Y = (float)yOff;

            // Example: theta 90 degrees, offset (10,0) rotates to (0,10); with the result at
            // (100,50) the world point is (100,60).
            vsMatrix.TransformVectors(vsTempPoints);

            return new PointF()
            {
                X = (float)(vsBaseTool.Result.ResultSelected.Xpos + vsTempPoints[0].X),
                Y = (float)(vsBaseTool.Result.ResultSelected.Ypos + vsTempPoints[0].Y)
            };
        }

        /// <summary>
        /// Gets the world position.
        /// </summary>
        /// <param name="RelToolRes">The rel tool result.</param>
        /// <param name="xOff">The x off.</param>
        /// <param name="yOff">The y off.</param>
        /// <returns>
        /// The world position.
        /// </returns>
        public static PointF vsGetWorldPosition(VisionResult RelToolRes, double xOff, double yOff)
        {
            // Same mapping as the tool overload, but from a result directly and without catching
            // exceptions.
            if (RelToolRes == null)
                return new PointF((float)xOff, (float)yOff);

            Matrix vsMatrix = new Matrix();

            vsMatrix.RotateAt((float)RelToolRes.Theta,
                               new PointF((float)RelToolRes.Xpos,
                               (float)RelToolRes.Ypos), MatrixOrder.Append);

            PointF[] vsTempPoints = new PointF[1];
            vsTempPoints[0].X = (float)xOff;
            vsTempPoints[0].Y = (float)yOff;

            vsMatrix.TransformVectors(vsTempPoints);

            return new PointF()
            {
                X = (float)(RelToolRes.Xpos + vsTempPoints[0].X),
                Y = (float)(RelToolRes.Ypos + vsTempPoints[0].Y)
            };
        }

        /// <summary>
        /// Gets the world position.
        /// </summary>
        /// <param name="RelToolRes">The rel tool result.</param>
        /// <param name="xOff">The x off.</param>
        /// <param name="yOff">The y off.</param>
        /// <param name="CoordOut">The coord out.</param>
        /// <returns>
        /// A PointF.
        /// </returns>
        public static PointF vsGetWorldPosition(VisionResult RelToolRes, double xOff, double yOff, ref double[] CoordOut)
        {
            // Also returns the position in double precision through CoordOut, computed from the
            // unrounded result position; CoordOut is left untouched when the result is null.
            if (RelToolRes == null)
                return new PointF((float)xOff, (float)yOff);

            Matrix vsMatrix = new Matrix();

            vsMatrix.RotateAt((float)RelToolRes.Theta,
                               new PointF((float)RelToolRes.Xpos,
                               (float)RelToolRes.Ypos), MatrixOrder.Append);

            PointF[] vsTempPoints = new PointF[1];
            vsTempPoints[0].X = (float)xOff;
            vsTempPoints[0].Y = (float)yOff;

            vsMatrix.TransformVectors(vsTempPoints);

            PointF vsOut = new PointF()
            {
                X = (float)(RelToolRes.Xpos + vsTempPoints[0].X),
                Y = (float)(RelToolRes.Ypos + vsTempPoints[0].Y)
            };

            CoordOut = new double[2];
            CoordOut[0] = RelToolRes.Xpos + vsTempPoints[0].X;
            CoordOut[1] = RelToolRes.Ypos + vsTempPoints[0].Y;

            return vsOut;
        }

        /// <summary>
        /// Gets the relative position.
        /// </summary>
        /// <param name="vsBaseTool">The vs base tool.</param>
        /// <param name="xOff">The x off.</param>
        /// <param name="yOff">The y off.</param>
        /// <returns>
        /// The relative position.
        /// </returns>
        public static PointF vsGetRelativePosition(IVisionTool vsBaseTool, float xOff, float yOff)
        {
            // Inverse of the world mapping: rotates by minus theta to express an image point in
            // the base tool's frame.
            Matrix vsMatrix;
            PointF[] vsTempPoints;

            if (vsBaseTool == null)
                return new PointF(xOff, yOff);
            try
            {
                if (vsBaseTool.Result == null || vsBaseTool.Result.ResultCount <= 0)
                    return new PointF();     // return empty or zero point
            }
            catch
            {
                // Unlike the world overloads, an exception here returns the input point, while an
                // empty result still returns (0,0).
                return new PointF(xOff, yOff);// error case, return relative pos back
            }

            // Forces selection of the first result, changing the tool's selected result as a side
            // effect for later callers.
            vsBaseTool.Result.ResultSelect = 1; // select first result

            vsMatrix = new Matrix();
            vsMatrix.RotateAt((float)-vsBaseTool.Result.ResultSelected.Theta,
                               new PointF((float)vsBaseTool.Result.ResultSelected.Xpos,
                               (float)vsBaseTool.Result.ResultSelected.Ypos), MatrixOrder.Append);
            vsTempPoints = new PointF[1];
            // Both differences are point minus result.
            vsTempPoints[0].X = (float)(xOff - vsBaseTool.Result.ResultSelected.Xpos);
            vsTempPoints[0].Y = (float)(yOff - vsBaseTool.Result.ResultSelected.Ypos);

            vsMatrix.TransformVectors(vsTempPoints);

            return vsTempPoints[0];
        }

        /// <summary>
        /// Gets the total angle.
        /// </summary>
        /// <param name="vsBaseTool">The vs base tool.</param>
        /// <param name="RelAngle">The rel angle.</param>
        /// <returns>
        /// The total angle.
        /// </returns>
        public static float vsGetTotalAngle(IVisionTool vsBaseTool, float RelAngle)
        {
            // Adds the first result's angle to a relative angle; no base tool gives the angle
            // unchanged, no result gives 0.
            if (vsBaseTool == null)
                return RelAngle;
            if (vsBaseTool.Result == null || vsBaseTool.Result.ResultCount <= 0)
                return 0;

            // Also resets the tool's selection to the first result.
            vsBaseTool.Result.ResultSelect = 1; // select the first result
            return (float)(vsBaseTool.Result.ResultSelected.Theta + RelAngle);
        }

        /// <summary>
        /// Gets the relative angle.
        /// </summary>
        /// <param name="vsBaseTool">The vs base tool.</param>
        /// <param name="TotalAngle">The total angle.</param>
        /// <returns>
        /// The relative angle.
        /// </returns>
        public static float vsGetRelativeAngle(IVisionTool vsBaseTool, float TotalAngle)
        {
            // Subtracts the first result's angle from a total angle; mirrors vsGetTotalAngle.
            if (vsBaseTool == null)
                return TotalAngle;
            if (vsBaseTool.Result == null || vsBaseTool.Result.ResultCount <= 0)
                return 0;

            vsBaseTool.Result.ResultSelect = 1; // select the first result
            return (float)(TotalAngle - vsBaseTool.Result.ResultSelected.Theta);
        }
    }
}

namespace ObmeRel.Processes
{
    using global::System.Collections.Generic;
    using global::System.IO;
    using global::System.Linq;
    using Ralvenia.Common.Core.Serialization;
    using Ralvenia.Common.Core.Util;
    using ObmeRel.System;
    using ObmeRel.Tools;

    /// <summary>A named sequence of vision tools.</summary>
    public class VisionProcess
    {
        /// <summary>
        /// Extension for saved process files; static and writable, so changing it affects every
        /// caller.
        /// </summary>
        public static string ProcessFileExtension = ".process";

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets the vision tools.
        /// </summary>
        /// <value>
        /// The vision tools.
        /// </value>
        public List<IVisionTool> VisionTools { get; private set; }

        /// <summary>
        /// Initializes a new instance of the VisionProcess class.
        /// </summary>
        public VisionProcess()
        {
            this.Name = string.Empty;
            this.VisionTools = new List<IVisionTool>();
        }

        /// <summary>
        /// Serializes the name and the tool names only; tool settings are not stored.
        /// </summary>
        public override string ToString()
        {
            IVisionTool[] vsTools = this.VisionTools.ToArray();
            SerializationContainer container = new SerializationContainer("VisionProcess");
            container.Add("Name").Add("Value", Name);
            container.Add("ToolCount").Add("Value", StringUtils.ToString(vsTools.Length));

            for (int i = 0; i < vsTools.Length; i++)
            {
                // Tool entries are keyed ToolName0, ToolName1, ... matching ToolCount; Load relies
                // on this scheme.
                string vsKey = "ToolName" + StringUtils.ToString(i);
                SerializationProperty property = container.Add(vsKey);
                property.Add("Value", vsTools[i].Name);
            }

            return Serializer.ToString(container);
        }

        public void Save(string fileName)
        {
            string vsData = this.ToString();
            FileUtils.WriteAllText(fileName, vsData);
        }

        /// <summary>
        /// Returns false only when the root container is not VisionProcess; missing properties or
        /// unreadable files are not caught here.
        /// </summary>
        public static bool Load(VisionSystem visionSystem, string fileName, out VisionProcess process)
        {
            string vsString = File.ReadAllText(fileName);
            SerializationContainer container = Serializer.FromString(vsString);

            if (container.Name != "VisionProcess")
            {
                process = null;
                return false;
            }

            process = new VisionProcess();
            SerializationProperty property = container.GetProperty("Name");
            process.Name = property.GetAttribute<string>("Value");
            int toolCount = container.GetProperty("ToolCount").GetAttribute<int>("Value");

            for (int i = 0; i < toolCount; i++)
            {
                string vsKey = "ToolName" + StringUtils.ToString(i);
                property = container.GetProperty(vsKey);
                string visionToolName = property.GetAttribute<string>("Value");
                // Tools are matched by exact name against the system's current tools; names not
                // found are silently dropped, so the loaded list can be shorter than ToolCount.
                IVisionTool visionTool = visionSystem.VisionTools.FirstOrDefault(t => t.Name == visionToolName);
                if (visionTool != null)
                {
                    process.VisionTools.Add(visionTool);
                }
            }

            return true;
        }
    }
}
