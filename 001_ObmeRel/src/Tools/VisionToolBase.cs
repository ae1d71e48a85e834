using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Logging;
using ObmeRel.Camera;
using ObmeRel.System;
using ObmeRel.Tools.Wrappers;
using ObmeRel.Utils;

namespace ObmeRel.Tools
{
    /// <summary>
    /// Shared part of every vision tool: the handles it runs against, its name, camera and position,
    /// text access to its properties, relative-tool links and logging. Each tool implements
    /// IVisionTool itself.
    /// </summary>
    public abstract class VisionToolBase : IDisposable
    {
        protected const float fZERO = 0f;
        protected const int iZERO = 0;
        protected const double ZeroAngle = 0;

        private ILogSource logSource;

        /// <summary>The tool's name, unique within a project.</summary>
        public string Name { get; set; }

        /// <summary>The camera the tool works on; set by InitializeHandles.</summary>
        public int CameraNumber { get; set; }

        /// <summary>Duration of the last run in milliseconds.</summary>
        [Browsable(false)]
        public long LastExecutionTime { get; set; }

        public virtual float XPos { get; set; }

        public virtual float YPos { get; set; }

        public virtual float Angle { get; set; }

        [Browsable(false)]
        public virtual VsResultType ResultType { get; protected set; }

        /// <summary>One-shot setting of the tool from what it finds; does nothing unless overridden.</summary>
        [Browsable(false)]
        public virtual bool AutoSetTool { get; set; }

        /// <summary>The camera buffer that must be up to date before the tool runs.</summary>
        [Browsable(false)]
        public ImageBufferType ImageBufferAccessType { get; protected set; }

        [Browsable(false)]
        public Shape ToolShape { get; protected set; }

        /// <summary>The camera's primary image, or null before InitializeHandles.</summary>
        public VisionCameraImage CameraImage => HardwareCamera?.PrimaryImage;

        protected VisionSystem VisionSystem { get; private set; }

        protected ILogService LogService { get; private set; }

        /// <summary>The tool's camera, or null before InitializeHandles.</summary>
        protected CameraDevice HardwareCamera => VisionSystem?.CameraManager.GetCamera(CameraNumber);

        /// <summary>Bit mask of the result fields to display (see VisionToolUtils.ToBitValue).</summary>
        protected int ToolDisplayResults { get; set; }

        protected int DefaultDisplayResults { get; set; }

        /// <summary>
        /// Stores the handles and sets up the result display; overrides call this first.
        /// </summary>
        public virtual void InitializeHandles(VisionSystem visionSystem, ILogService logService, int cameraNumber)
        {
            VisionSystem = visionSystem;
            LogService = logService;
            CameraNumber = cameraNumber;
            logSource = logService.GetLogSource(GetType().Name);
            InitializeToolResultsDisplay();
            InitializeDefaultResultsDisplay();
        }

        protected virtual void InitializeToolResultsDisplay()
        {
        }

        protected virtual void InitializeDefaultResultsDisplay()
        {
        }

        /// <summary>
        /// Gets or sets a property by case-insensitive name as invariant text; names that are not
        /// settable, visible properties answer UnknownCommandOrProperty, text that does not convert
        /// InvalidParameter.
        /// </summary>
        public virtual ErrorCodes PropertyQuery(PropertyAccess mode, string propertyName, ref string value)
        {
            var property = ReflectionUtils.FindProperty((IVisionTool)this, propertyName);
            if (property == null)
            {
                return ErrorCodes.UnknownCommandOrProperty;
            }

            if (mode == PropertyAccess.GET)
            {
                value = VisionToolUtils.ToText(property.GetValue(this));
                return ErrorCodes.Success;
            }

            object newValue;
            try
            {
                newValue = VisionToolUtils.FromText(value, property.PropertyType);
            }
            catch (Exception)
            {
                return ErrorCodes.InvalidParameter;
            }

            property.SetValue(this, newValue);
            return ErrorCodes.Success;
        }

        public virtual ErrorCodes PreProcessExecutionCheck()
        {
            return ErrorCodes.Success;
        }

        /// <summary>Persists tool data kept outside its properties; nothing by default.</summary>
        public virtual int SaveTool(string savePath)
        {
            return 0;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }

        protected void Log(Exception ex)
        {
            logSource?.Log(ex, "");
        }

        protected void Log(string message, bool isDebug = false)
        {
            if (isDebug)
            {
                logSource?.DebugLog(message);
            }
            else
            {
                logSource?.Log(LogLevel.Info, message, "");
            }
        }

        /// <summary>
        /// The project's tool of that name; null for an empty or unknown name, or when linking to it
        /// would close a circle back to this tool.
        /// </summary>
        protected IVisionTool GetRelativeTool(string name)
        {
            var tool = string.IsNullOrEmpty(name) ? null : VisionSystem?.VisionTools.FirstOrDefault(t => t.Name == name);
            var linked = tool;
            if (tool == null || ReferenceUtils.vsCheckCircularLink(ref linked, Name, GetType()))
            {
                return null;
            }

            return tool;
        }

        protected string GetRelativeToolName(IVisionTool tool)
        {
            return tool?.Name ?? string.Empty;
        }

        /// <summary>
        /// Without a relative tool, one location at the tool's own position (object ID and result
        /// index 0). Otherwise the relative tool is run and every found result gives a location: the
        /// tool's position as an offset in the result's frame, in world coordinates, the result's
        /// angle plus the tool's, the result's ObjectID and its 0-based index.
        /// </summary>
        protected void GetLocationsToExecute(OperationMode mode, bool isRemote, IVisionTool relativeTool,
            out double[] x, out double[] y, out double[] angle, out int[] objectIds, out int[] resultIndices, out bool isRelative)
        {
            var locations = new List<Tuple<double, double, double, int, int>>();
            isRelative = relativeTool != null;
            if (!isRelative)
            {
                locations.Add(Tuple.Create((double)XPos, (double)YPos, (double)Angle, 0, 0));
            }
            else
            {
                // Edit mode asks for the best match only, as the tools do for their own links.
                relativeTool.Doit(mode, mode == OperationMode.VsEditMode ? ReturnMode.VsReturnOne : ReturnMode.VsReturnAll, isRemote);
                for (int index = 0; index < relativeTool.Result.ResultCount; index++)
                {
                    var result = (VisionResult)relativeTool.Result.Results[index];
                    if ((result.ObjectErrorCode & ResultCode.ErrorDetection) == ResultCode.Found)
                    {
                        PointF world = CoordinateUtils.vsGetWorldPosition(result, XPos, YPos);
                        locations.Add(Tuple.Create((double)world.X, (double)world.Y, result.Theta + Angle, result.ObjectID, index));
                    }
                }
            }

            x = locations.Select(l => l.Item1).ToArray();
            y = locations.Select(l => l.Item2).ToArray();
            angle = locations.Select(l => l.Item3).ToArray();
            objectIds = locations.Select(l => l.Item4).ToArray();
            resultIndices = locations.Select(l => l.Item5).ToArray();
        }

        /// <summary>
        /// Sets the pixels of the world rectangle on the camera image's mono plane to 255 where they
        /// lie in low..high and to 0 elsewhere.
        /// </summary>
        protected void ThresholdImage(vbVsToolRect rect, int low, int high)
        {
            CameraImage.ProcessPlane(CameraImage.ImageHandle.oCamImage, rect, source =>
            {
                using (var atLeastLow = new Mat())
                using (var atMostHigh = new Mat())
                {
                    var output = new Mat();
                    CvInvoke.Threshold(source, atLeastLow, low - 1, 255, ThresholdType.Binary);
                    CvInvoke.Threshold(source, atMostHigh, high, 255, ThresholdType.BinaryInv);
                    CvInvoke.BitwiseAnd(atLeastLow, atMostHigh, output);
                    return output;
                }
            });
        }

        /// <summary>Replaces the rectangle with its edges (Canny, both thresholds at threshold).</summary>
        protected void EdgeThresholdImage(vbVsToolRect rect, int threshold)
        {
            CameraImage.ProcessPlane(CameraImage.ImageHandle.oCamImage, rect, source =>
            {
                var output = new Mat();
                CvInvoke.Canny(source, output, threshold, threshold);
                return output;
            });
        }

        /// <summary>One 3x3 binary erosion of the rectangle.</summary>
        protected void BMorphErode(vbVsToolRect rect)
        {
            Morph(rect, MorphOp.Erode);
        }

        /// <summary>One 3x3 binary dilation of the rectangle.</summary>
        protected void BMorphDilate(vbVsToolRect rect)
        {
            Morph(rect, MorphOp.Dilate);
        }

        private void Morph(vbVsToolRect rect, MorphOp operation)
        {
            CameraImage.ProcessPlane(CameraImage.ImageHandle.oCamImage, rect, source =>
            {
                using (var kernel = CvInvoke.GetStructuringElement(ElementShape.Rectangle, new Size(3, 3), new Point(-1, -1)))
                {
                    var output = new Mat();
                    CvInvoke.MorphologyEx(source, output, operation, kernel, new Point(-1, -1), 1, BorderType.Replicate, new MCvScalar(0));
                    return output;
                }
            });
        }
    }
}
