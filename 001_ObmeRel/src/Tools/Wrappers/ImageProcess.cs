namespace ObmeRel.Tools.Wrappers;

using global::System;
using global::System.Collections;
using global::System.ComponentModel;
using global::System.Drawing;
using ObmeRel.Utils;
using ObmeRel.Camera;
using Ralvenia.Common.Core.Logging;
using ObmeRel.Tools;
using ObmeRel.System;
using ObmeRel;
using Ralvenia.Common.Core.Util;

/// <summary>
/// Image processing tool wrapper
/// </summary>
[Serializable]
public class ImageProcess : VisionToolBase, IVisionTool, IDisposable, IRelativeVisionTool
{
    #region Types

    /// <summary>
    /// Kernel radius values
    /// </summary>
    public enum KernelRadius
    {
        /// <summary>
        /// 3x3 kernel
        /// </summary>
        SIZE_3x3 = 1,

        /// <summary>
        /// 5x5 kernel
        /// </summary>
        SIZE_5X5 = 2
    }

    /// <summary>
    /// Operating modes of the tool
    /// </summary>
    public enum OperateMode
    {
        /// <summary>
        /// Erode the image to reduce overall brightness
        /// </summary>
        BINARY_ERODE = 12,

        /// <summary>
        /// Dilate the image to increase overall brightness
        /// </summary>
        BINARY_DILATE = 13,

        /// <summary>
        /// Used to turn an image into a black and white (binary) image by utilizing a brightness
        /// threshold value. Pixels below the threshold value are make dark (0) and pixels equal
        /// or above the threshold value are made bright (255).
        /// </summary>
        BINARY_THRESH = 11,

        /// <summary>
        /// The transforms the input image, g(x,y), to a new image, G(x,y), in which the
        /// grey values at each pixel are computed using only the diagonal left (lower triangular
        /// matrix) values. The new value is discovered using the corresponding 3x3 kernel
        /// resulting in an image which is the sum of the left diagonal gradients.
        /// </summary>
        CONV_FILTER_EDGE_DL = 1,

        /// <summary>
        /// The transforms the input image, g(x,y), to a new image, G(x,y), in which the
        /// grey values at each pixel are computed using only the diagonal right (upper triangular
        /// matrix) values. The new value is discovered using the corresponding 3x3 kernel
        /// resulting in an image which is the sum of the right diagonal gradients.
        /// </summary>
        CONV_FILTER_EDGE_DR = 2,

        /// <summary>
        /// The transforms the input image, g(x,y), to a new image, G(x,y), in which the
        /// grey values at each pixel are computed using only the horizontal (middle row) values.
        /// The new value is discovered using the corresponding 3x3 kernel resulting in an image
        /// which is the sum of the horizontal gradients.
        /// </summary>
        CONV_FILTER_EDGE_H = 3,

        /// <summary>
        /// The transforms the input image, g(x,y), to a new image, G(x,y), in which the
        /// grey values at each pixel are computed using only the vertical (middle column) values.
        /// The new value is discovered using the corresponding 3x3 kernel resulting in an image
        /// which is the sum of the vertical gradients.
        /// </summary>
        CONV_FILTER_EDGE_V = 4,

        /// <summary>
        /// The transforms the input image, g(x,y), to a new blurred image, G(x,y), in which the
        /// new pixel values are computed utilizing a gaussian matrix function of the
        /// corresponding kernel radius.
        /// </summary>
        CONV_FILTER_GAUSSIAN = 5,

        /// <summary>
        /// The transforms the input image, g(x,y), to a new image, G(x,y), in which the
        /// grey values at each pixel are computed utilizing a Laplacian, 3x3 matrix. The new
        /// value is discovered using the corresponding 3x3 kernel resulting in an image which
        /// is the sum of the pure gradients in both horizontal and vertical directions.
        /// </summary>
        CONV_FILTER_LAPLACIAN = 6,

        /// <summary>
        /// The transforms the input image, g(x,y), to a new image, G(x,y), in which the
        /// grey values at each pixel are computed utilizing a 2D Laplacian of Gaussian, 7x7
        /// matrix. The new value is discovered using the corresponding 7x7 kernel resulting
        /// in an image which is the sum of the Laplacian of Gaussian gradients.
        /// </summary>
        CONV_FILTER_LAPLACIAN_GAUSSIAN = 7,

        /// <summary>
        /// The transforms the input image, g(x,y), to a new blurred image, G(x,y), in which the
        /// new pixel values are computed as average of neighboring pixels that are located inside
        /// the kernel defined by the corresponding 3x3 kernel resulting in an image which is
        /// the sum of the convolution matrix elements.
        /// </summary>
        CONV_FILTER_LOWPASS = 8,

        /// <summary>
        /// The transforms the input image, g(x,y), to a new blurred image, G(x,y), in which the
        /// new pixel values are computed as average of neighboring pixels that are located inside
        /// the kernel defined by the corresponding 3x3 kernel resulting in an image which is
        /// the sum of the convolution matrix elements.
        /// </summary>
        CONV_FILTER_LOWPASS_H = 14,

        /// <summary>
        /// The transforms the input image, g(x,y), to a new blurred image, G(x,y), in which the
        /// new pixel values are computed as average of neighboring pixels that are located inside
        /// the kernel defined by the corresponding 3x3 kernel resulting in an image which is
        /// the sum of the convolution matrix elements.
        /// </summary>
        CONV_FILTER_LOWPASS_V = 15,

        /// <summary>
        /// The transforms the input image, g(x,y), to a new image, G(x,y), in which the
        /// grey values at each pixel are computed utilizing a Sharpen, 3x3 matrix. The new
        /// value is discovered using the corresponding 3x3 kernel resulting in an image which
        /// is the sum of the sharpening kernel elements.
        /// </summary>
        CONV_FILTER_SHARP = 9,

        /// <summary>
        /// Operate on the edginess of the pixel values located inside the defined window utilizing
        /// built-in functions. If the window is not defined, this will operate on the entire image.
        /// There is no input from the operator.
        /// </summary>
        EDGE_THRESH = 10
    }

    /// <summary>
    /// Index values for the operation integer property values
    /// </summary>
    public enum iOperate
    {
        /// <summary>
        /// Window mode used when doing the operation
        /// </summary>
        oWindowMode = 1,

        /// <summary>
        /// Which bits to use
        /// </summary>
        oBitPlane = 2,

        /// <summary>
        /// Number of iterations
        /// </summary>
        oIterations = 3,

        /// <summary>
        /// Threshold value used for thresholding operations
        /// </summary>
        oThreshold = 4,

        /// <summary>
        /// Invert binary result setting
        /// </summary>
        oBinaryInvert = 5,

        /// <summary>
        /// Show result graphics flag
        /// </summary>
        oShowResults = 6,

        /// <summary>
        /// Max number of results flag
        /// </summary>
        oMaxResults = 7,

        /// <summary>
        /// Kernel radius size
        /// </summary>
        oKernelRadius = 8
    }

    /// <summary>
    /// Index values for the result integer property values
    /// </summary>
    public enum iInspect
    {
        /// <summary>
        /// Tool use inspection flag
        /// </summary>
        oInsType = 0,

        /// <summary>
        /// Inspect label type flag
        /// </summary>
        oInsLabelType = 1,

        /// <summary>
        /// Actual inspection result value
        /// </summary>
        oInsStt = 2
    }

    /// <summary>
    /// Index values for the result single (floating point) property values
    /// </summary>
    public enum sInspect
    {
        /// <summary>
        /// Inspection threshold minimum
        /// </summary>
        oInsMin = 0,

        /// <summary>
        /// Inspection threshold maximum
        /// </summary>
        oInsMax = 1,

        /// <summary>
        /// Actual inspection result value
        /// </summary>
        oInsActual = 2
    }

    /// <summary>
    /// Defined inter-relational tools
    /// </summary>
    public enum oVisionTools
    {
        /// <summary>
        /// Relational tool
        /// </summary>
        oRelTool = 0
    }
    #endregion

    #region Fields and Properties
    /// <summary>
    /// Result object for the vision tool
    /// </summary>
    private ResultObject oResult = new ResultObject();

    // ReSharper disable once MemberCanBeMadeStatic.Local
    // ReSharper disable once InconsistentNaming
    private ObmeRel.Convolve tWindow;

    /// <summary>
    /// Define vision tool for each of the relational tools - zones, edges , etc...
    /// </summary>
    // ReSharper disable once InconsistentNaming
    private IVisionTool[] oVt = new IVisionTool[1];

    /// <summary>
    /// Values used when doing some inspection
    /// </summary>
    // ReSharper disable once InconsistentNaming
    private float[] sIns = new float[21];

    /// <summary>
    /// Values used when doing some inspection
    /// </summary>
    // ReSharper disable once InconsistentNaming
    private int[] iIns = new int[21];

    /// <summary>
    /// Values used when doing some operation
    /// </summary>
    // ReSharper disable once InconsistentNaming
    private int[] iOpr = new int[21];

    // Boolean flag is complete tested
    private bool oIsComplete;

    // Last test for finding result
    private int oLastResult;

    /// <summary>
    /// Flag indicating if operation completed
    /// </summary>
    [Browsable(false)]
    [Description("Vision tool has been executed")]
    [Category("Status")]
    [DefaultValue(0)]
    public bool IsComplete
    {
        get => oIsComplete;
        set => oIsComplete = value;
    }

    [Browsable(false)]
    public ResultObject Result
    {
        get => oResult;
        set => oResult = value;
    }

    /// <summary>
    /// Width of tool
    /// </summary>
    [Description("Width of Tool")]
    [Category("2. Region Of Interest")]
    [DefaultValue(0)]
    public float Width { get; set; }

    /// <summary>
    /// Height of tool
    /// </summary>
    [Description("Height of Tool")]
    [Category("2. Region Of Interest")]
    [DefaultValue(0)]
    public float Height { get; set; }

    /// <summary>
    /// Used in conjunction with tool used for inspection
    /// </summary>
    // ReSharper disable once UnusedMember.Global
    [Description("Inspect Min Value")]
    [Category("4. Inspection Settings")]
    [Browsable(false)]
    [DefaultValue(0)]
    public float InspectMin
    {
        get => this.sIns[(int)sInspect.oInsMin];
        set => this.sIns[(int)sInspect.oInsMin] = value;
    }

    /// <summary>
    /// Used in conjunction with tool used for inspection
    /// </summary>
    // ReSharper disable once UnusedMember.Global
    [Description("Inspect Max Value")]
    [Category("4. Inspection Settings")]
    [Browsable(false)]
    [DefaultValue(0)]
    public float InspectMax
    {
        get => this.sIns[(int)sInspect.oInsMax];
        set => this.sIns[(int)sInspect.oInsMax] = value;
    }

    /// <summary>
    /// Display result graphics flag
    /// </summary>
    [Description("Show Result Graphics")]
    [Category("5. Results Settings")]
    [DefaultValue(0)]
    public VsResultType ShowResults
    {
        get => (VsResultType)this.iOpr[(int)iOperate.oShowResults];
        set => this.iOpr[(int)iOperate.oShowResults] = (int)value;
    }

    /// <summary>
    /// Color of the result mark
    /// </summary>
    [Browsable(true)]
    [Description("The color to use when rendering the result markers")]
    [Category("5. Results Settings")]
    [DefaultValue(0)]
    public ResultColor ResultDisplayColor { get; set; }

    /// <summary>
    /// Size scale for the graphics results
    /// </summary>
    [Browsable(true)]
    [Description("The scale for the size of the result")]
    [Category("5. Results Settings")]
    [DefaultValue(0)]
    public double ResultDisplayScale { get; set; }

    /// <summary>
    /// X offset applied to the result
    /// </summary>
    [Description("X offset applied to result")]
    [Category("5. Results Settings")]
    [DefaultValue(0)]
    public float OffsetX { get; set; }

    /// <summary>
    /// Y offset applied to the result
    /// </summary>
    [Description("Y offset applied to result")]
    [Category("5. Results Settings")]
    [DefaultValue(0)]
    public float OffsetY { get; set; }

    /// <summary>
    /// Angle offset applied to the result
    /// </summary>
    [Description("Angle offset applied to result")]
    [Category("5. Results Settings")]
    [DefaultValue(0)]
    public float OffsetAngle { get; set; }

    /// <summary>
    /// Max results
    /// </summary>
    [Description("Maximum number of requested results")]
    [Category("5. Results Settings")]
    [Browsable(false)]
    [DefaultValue(0)]
    public int MaxResults
    {
        get => this.iOpr[(int)iOperate.oMaxResults];
        set => this.iOpr[(int)iOperate.oMaxResults] = value;
    }

    /// <summary>
    /// Enabled/Disable result if vision tool not found
    /// </summary>
    [Description("Output result if not found")]
    [Category("6. Results")]
    [Browsable(false)]
    [DefaultValue(0)]
    // ReSharper disable once UnusedMember.Global
    public bool ResultOnNotFound => false;

    /// <summary>
    /// List of vision tools that are related to this tool
    /// </summary>
    [Browsable(false)]
    public ArrayList RelativeToolList
    {
        get
        {
            ArrayList temp = new ArrayList();

            // The list has at most one entry, since only a single related tool is kept.
            if (this.oVt[(int)oVisionTools.oRelTool] != null)
            {
                temp.Add(this.oVt[(int)oVisionTools.oRelTool]);
            }

            return temp;
        }
    }

    /// <summary>
    /// Operating mode of the tool
    /// </summary>
    [Description("Operating Mode")]
    [Category("3. Operation")]
    [DefaultValue(0)]
    public OperateMode ProcessMode
    {
        get => (OperateMode)this.iOpr[(int)iOperate.oWindowMode];
        set => this.iOpr[(int)iOperate.oWindowMode] = (int)value;
    }

    /// <summary>
    /// Used binary value of pixel used in the threshold
    /// </summary>
    [Description("Tool operating mode")]
    [Category("3. Operation")]
    [DefaultValue(0)]
    public int Threshold
    {
        get
        {
            // A stored threshold of 0 or below, as in a new instance, is raised to 1 on read so
            // thresholding never runs at 0.
            if (this.iOpr[(int)iOperate.oThreshold] <= 0)
            {
                this.iOpr[(int)iOperate.oThreshold] = 1;
            }

            return this.iOpr[(int)iOperate.oThreshold];
        }

        set
        {
            // Values are clamped to 1..255; for example 0 becomes 1 and 300 becomes 255.
            if (value <= 0)
            {
                value = 1;
            }

            if (value >= 255)
            {
                value = 255;
            }

            this.iOpr[(int)iOperate.oThreshold] = value;
        }
    }

    /// <summary>
    /// Number of iterations the operation will be performed.
    /// </summary>
    [Description("Number of Iterations")]
    [Category("3. Operation")]
    [DefaultValue(0)]
    public int Iterations
    {
        get => this.iOpr[(int)iOperate.oIterations];
        set => this.iOpr[(int)iOperate.oIterations] = value;
    }

    /// <summary>
    /// Prior to doing a threshold operation invert the pixel product
    /// </summary>
    [Description("Invert Binary Threshold")]
    [Category("3. Operation")]
    [DefaultValue(0)]
    public bool InvertBinary

    {
        get => NumberUtils.ConvertToBoolean(this.iOpr[(int)iOperate.oBinaryInvert]);

        set => this.iOpr[(int)iOperate.oBinaryInvert] = NumberUtils.ConvertToInteger(value);
    }

    /// <summary>
    /// The name of the relative tool
    /// </summary>
    [Category("3. Operation")]
    [DefaultValue("")]
    [Description("Select a tool name from the defined vision tools.")]
    public string RelativeToolName
    {
        get
        {
            return GetRelativeToolName(this.oVt[(int)oVisionTools.oRelTool]);
        }

        set
        {
            // The link is dropped first, so a name that matches no tool leaves the tool standalone
            // rather than keeping the previous link.
            this.oVt[(int)oVisionTools.oRelTool] = null;

            IVisionTool temp = GetRelativeTool(value);

            if (temp != null)
            {
                // The position and angle are read before the link is stored and written back
                // after; the base properties may interpret them against the linked tool, and this
                // keeps the user's values once the link changes.
                double currXPos = this.XPos;
                double currYPos = this.YPos;
                double currAngle = this.Angle;

                this.oVt[(int)oVisionTools.oRelTool] = temp;

                this.XPos = (float)currXPos;
                this.YPos = (float)currYPos;
                this.Angle = (float)currAngle;
            }
        }
    }

    /// <summary>
    /// Convolve kernel radius
    /// </summary>
    [Description("Convolution Size")]
    [Category("3A. Advanced Operation")]
    [DefaultValue(0)]
    public KernelRadius ConvolutionSize
    {
        get => (KernelRadius)this.iOpr[(int)iOperate.oKernelRadius];
        set => this.iOpr[(int)iOperate.oKernelRadius] = (int)value;
    }

    /// <summary>
    /// Mode to use for displaying the vision tool input
    /// </summary>

    [Description("InputDisplayMode")]
    [Category("3B. Super Advanced")]
    [Browsable(false)]
    [DefaultValue(128)]
    public ObmeRel.DisplayMode SA_DisplayMode
    {
        get => this.tWindow.eInDisplayMode;
        set => this.tWindow.eInDisplayMode = value;
    }

    /// <summary>
    /// Inspect label type
    /// </summary>
    [Description("Inspect Label Type")]
    [Category("4. Inspection Settings")]
    [Browsable(false)]
    [DefaultValue(0)]
    public InspectLabelType InspectLabel
    {
        get => (InspectLabelType)this.iIns[(int)iInspect.oInsLabelType];
        set => this.iIns[(int)iInspect.oInsLabelType] = (int)value;
    }
    #endregion

    /// <summary>
    /// Create a new image processing tool
    /// </summary>
    public ImageProcess()
    {
        ImageBufferAccessType = ImageBufferType.Vis4;
        ToolShape = Shape.Rectangle;
        ResultType = VsResultType.FRAME;
        ResultDisplayScale = 1.0;
    }

    /// <summary>
    /// Perform the operation using the predefined operating parameters.
    /// </summary>
    /// <param name="oMode">Tool run mode</param>
    /// <param name="rMode">Return one or return all flag</param>
    /// <param name="isRemote">True indicates operation is part of remote operation</param>
    /// <returns>0 for success, or an error code if there was an error.</returns>
    public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
    {
        // Result is complete
        if (this.IsComplete)
        {
            return this.oLastResult;
        }

        PointF worldPos = new PointF();
        // ReSharper disable once JoinDeclarationAndInitializer
        float currAngle;

        SetToolProperties();

        if (this.oVt[(int)oVisionTools.oRelTool] != null)
        {
            // A tool linked to itself would recurse without end through Doit, so the link is
            // refused and 0 is returned with no results built.
            if (ReferenceEquals(this.oVt[(int)oVisionTools.oRelTool], this))
            {
                Log("Circular Link Detected", false);
                return 0;
            }

            // Test mode asks the linked tool for a single result while run mode asks for all, so
            // in test mode this loop runs only over what the linked tool returned for one request.
            if (oMode == OperationMode.VsTestMode)
            {
                this.oVt[(int)oVisionTools.oRelTool].Doit(oMode, ReturnMode.VsReturnOne, isRemote);
            }
            else
            {
                this.oVt[(int)oVisionTools.oRelTool].Doit(oMode, ReturnMode.VsReturnAll, isRemote);
            }

            var relToolResult = this.oVt[(int)oVisionTools.oRelTool].Result;

            if (relToolResult.ResultCount > 0)
            {
                Result.Results.Clear();

                // ResultSelect is 1-based, so the loop runs from 1 to ResultCount inclusive; each
                // pass selects one found position on the linked tool before reading
                // ResultSelected.
                for (int x = 1; x <= relToolResult.ResultCount; x++)
                {
                    relToolResult.ResultSelect = x;
                    // The tool angle is added to the angle of the linked result, so with Theta 30
                    // and Angle 5 the window is turned to 35.
                    currAngle = (float)(relToolResult.ResultSelected.Theta + Angle);

                    // Only the low 16 bits of the error code mark a failure; an object whose low
                    // 16 bits are zero counts as found even if higher bits are set. Positions that
                    // fail this test add no result at all.
                    if ((relToolResult.ResultSelected.ObjectErrorCode & 0xFFFF) == 0) // Object found
                    {
                        // XPos and YPos are read here as offsets relative to the linked tool's
                        // selected position, not as image coordinates, and the window is moved to
                        // the world point they map to.
                        worldPos = CoordinateUtils.vsGetWorldPosition(
                            this.oVt[(int)oVisionTools.oRelTool],
                            XPos,
                            YPos);

                        this.tWindow.tToolRect.dCenter[0] = worldPos.X;
                        this.tWindow.tToolRect.dCenter[1] = worldPos.Y;
                        this.tWindow.dOutCenter[0] = worldPos.X;
                        this.tWindow.dOutCenter[1] = worldPos.Y;

                        this.tWindow.tToolRect.dAngle = currAngle;
                        this.tWindow.tToolRect.dWidth = Width;
                        this.tWindow.tToolRect.dHeight = Height;

                        SetToolGraphics(oMode, x);

                        PerformOperation(false);

                        // In linked mode the stored result is the window's flags after this pass,
                        // so after the loop it reflects the last processed position only.
                        this.oLastResult = (int)this.tWindow.iResultFlags;

                        // Do some inspection
                        this.iIns[(int)iInspect.oInsStt] = 0;
                        InspectionTest(ref this.iIns[(int)iInspect.oInsStt]);

                        VisionResult tempResult;

                        // No issues with the result
                        if ((this.oLastResult & 0xFFFF) == 0)
                        {
                            tempResult = new VisionResult();

                            // apply results offset if defined.
                            if (OffsetX != 0.0F || OffsetY != 0.0F || OffsetAngle != 0.0F)
                            {
                                VisionResult tempResult1 = new VisionResult();
                                tempResult1.Xpos = this.tWindow.tToolRect.dCenter[0];
                                tempResult1.Ypos = this.tWindow.tToolRect.dCenter[1];
                                tempResult1.Theta = this.tWindow.tToolRect.dAngle;
                                PointF currpos =
                                    CoordinateUtils.vsGetWorldPosition(tempResult1, OffsetX, OffsetY);
                                tempResult.Xpos = currpos.X;
                                tempResult.Ypos = currpos.Y;
                                tempResult.Theta = this.tWindow.tToolRect.dAngle + OffsetAngle;
                            }
                            else
                            {
                                tempResult.Xpos = this.tWindow.tToolRect.dCenter[0];
                                tempResult.Ypos = this.tWindow.tToolRect.dCenter[1];
                                tempResult.Theta = this.tWindow.tToolRect.dAngle;
                            }

                            tempResult.sData = new float[7];
                            tempResult.InspectStatus = this.iIns[(int)iInspect.oInsStt];

                            if (this.oVt[(int)oVisionTools.oRelTool] != null)
                            {
                                // This copies the identifiers from the linked result object as a
                                // whole, while the failure branch below copies them from the
                                // selected entry, so the two branches can record different IDs.
                                tempResult.ObjectID = relToolResult.ObjectID;
                                tempResult.ObjectIndex = relToolResult.ObjectIndex;
                            }

                            tempResult.ObjectErrorCode = (int)this.tWindow.iResultFlags;
                            tempResult.vsToolX = worldPos.X;
                            tempResult.vsToolY = worldPos.Y;
                            tempResult.vsToolWidth = Width;
                            tempResult.vsToolHeight = Height;
                            tempResult.vsToolAngle = currAngle;
                            Result.Results.Add(tempResult);
                            // In return-one mode the loop stops at the first good result, but
                            // failed results before it have already been added.
                            if (rMode == ReturnMode.VsReturnOne)
                            {
                                break;
                            }
                        }

                        else // An error occurred no object found.
                        {
                            tempResult = new VisionResult();
                            tempResult.Xpos = this.tWindow.tToolRect.dCenter[0];
                            tempResult.Ypos = this.tWindow.tToolRect.dCenter[1];
                            tempResult.Theta = this.tWindow.tToolRect.dAngle;

                            if (this.oVt[(int)oVisionTools.oRelTool] != null)
                            {
                                tempResult.ObjectID = relToolResult.ResultSelected.ObjectID;
                                tempResult.ObjectIndex = relToolResult.ResultSelected.ObjectIndex;
                            }

                            tempResult.sData = new float[7];
                            tempResult.iData = new int[5];
                            tempResult.InspectStatus = this.iIns[(int)iInspect.oInsStt];
                            tempResult.ObjectErrorCode = (int)this.tWindow.iResultFlags;
                            tempResult.vsToolX = worldPos.X;
                            tempResult.vsToolY = worldPos.Y;
                            tempResult.vsToolWidth = Width;
                            tempResult.vsToolHeight = Height;
                            tempResult.vsToolAngle = currAngle;
                            Result.Results.Add(tempResult);
                        }
                    }
                }
            }
            else
            {
                // no result
                currAngle = 0.0F;
                // When the linked tool found nothing, no result is produced here, yet IsComplete
                // is still set below and the last result code is kept.
                Result.Results.Clear();
            }
        }
        else
        {
            worldPos = new PointF(XPos, YPos);
            currAngle = Angle;

            this.tWindow.tToolRect.dCenter[0] = worldPos.X;
            this.tWindow.tToolRect.dCenter[1] = worldPos.Y;
            this.tWindow.dOutCenter[0] = worldPos.X;
            this.tWindow.dOutCenter[1] = worldPos.Y;

            this.tWindow.tToolRect.dAngle = currAngle;
            this.tWindow.tToolRect.dWidth = Width;
            this.tWindow.tToolRect.dHeight = Height;

            SetToolGraphics(oMode, 0);

            // Without a linked tool the image is only processed in run mode; in other modes
            // oLastResult keeps the value from an earlier run, and the result below is built from
            // it.
            if (oMode == OperationMode.VsRunMode)
            {
                this.oLastResult = PerformOperation(false);
            }

            // Do some inspection
            this.iIns[(int)iInspect.oInsStt] = 0;
            InspectionTest(ref this.iIns[(int)iInspect.oInsStt]);

            Result.Results.Clear();

            // A result is added only when the low 16 bits of the last code are zero; a failed
            // standalone run leaves the result list empty.
            if ((this.oLastResult == 0) || ((this.oLastResult & 0xFFFF) == 0))
            {
                // apply results offset if defined.
                VisionResult tempResult = new VisionResult();
                if (OffsetX != 0.0F || OffsetY != 0.0F || OffsetAngle != 0.0F)
                {
                    VisionResult tempResult1 = new VisionResult();
                    tempResult1.Xpos = this.tWindow.tToolRect.dCenter[0];
                    tempResult1.Ypos = this.tWindow.tToolRect.dCenter[1];
                    tempResult1.Theta = this.tWindow.tToolRect.dAngle;
                    PointF currpos =
                        CoordinateUtils.vsGetWorldPosition(tempResult1, OffsetX, OffsetY);
                    tempResult.Xpos = currpos.X;
                    tempResult.Ypos = currpos.Y;
                    tempResult.Theta = this.tWindow.tToolRect.dAngle + OffsetAngle;
                }
                else
                {
                    tempResult.Xpos = this.tWindow.tToolRect.dCenter[0];
                    tempResult.Ypos = this.tWindow.tToolRect.dCenter[1];
                    tempResult.Theta = this.tWindow.tToolRect.dAngle;
                }

                tempResult.sData = new float[7];
                tempResult.iData = new int[5];
                tempResult.InspectStatus = this.iIns[(int)iInspect.oInsStt];
                tempResult.ObjectErrorCode = (int)this.tWindow.iResultFlags;
                tempResult.vsToolX = worldPos.X;
                tempResult.vsToolY = worldPos.Y;
                tempResult.vsToolWidth = Width;
                tempResult.vsToolHeight = Height;
                tempResult.vsToolAngle = currAngle;
                Result.Results.Add(tempResult);
            }
        }

        // Once set, later calls return oLastResult at once until ClearLinks resets the flag, so a
        // tool shared by several others runs only once per cycle.
        IsComplete = true;

        return this.oLastResult;
    }

    /// <summary>
    /// Clear the links associated with this vision tool
    /// </summary>
    /// <param name="Mode">Tool Mode</param>
    /// <returns>0 for success, or an error code if there was an error.</returns>
    public int ClearLinks(OperationMode Mode)
    {
        // Clearing this tool's flag lets the next Doit run again; the linked tool is also reset so
        // the chain reruns from the start.
        IsComplete = false;

        if (this.oVt[(int)oVisionTools.oRelTool] != null)
        {
            // In test mode only the linked tool's flag is cleared, leaving results and the last
            // code in place; run mode clears both and passes the clear down the chain.
            if (Mode == OperationMode.VsTestMode)
            {
                this.oVt[(int)oVisionTools.oRelTool].IsComplete = false;
            }
            else if (Mode == OperationMode.VsRunMode)
            {
                // clear results
                Result.Results.Clear();
                this.oLastResult = 0;
                this.oVt[(int)oVisionTools.oRelTool].ClearLinks(Mode);
            }
        }

        return 0;
    }

    /// <summary>
    /// Clear the vision tool from the arrays
    /// </summary>
    /// <param name="vsTool">The vision tool to be cleared</param>
    /// <returns>0 for success, or an error code if there was an error.</returns>
    public int ClearRelTool(IVisionTool vsTool)
    {
        // The link is removed only if the given tool is the one linked here, so clearing another
        // tool leaves this link alone.
        if (ReferenceEquals(vsTool, this.oVt[(int)oVisionTools.oRelTool]))
        {
            this.oVt[(int)oVisionTools.oRelTool] = null;
        }

        return 0;
    }

    /// <summary>
    /// Initialize access handles should be called by VisionSystem.
    /// </summary>
    /// <param name="visionSystem">The vision system.</param>
    /// <param name="logService">The logging system.</param>
    /// <param name="cameraNumber">The camera number.</param>
    public override void InitializeHandles(
        VisionSystem visionSystem,
        ILogService logService,
        int cameraNumber)
    {
        base.InitializeHandles(
            visionSystem,
            logService,
            cameraNumber);

        Result.Results = new ArrayList();
    }

    /// <summary>
    /// Initialize the vision tool based on camera being used
    /// </summary>
    public int InitTool()
    {
        ObmeRel.CamImage canvasImage = CameraImage.ImageHandle;

        vbVsToolRect currentRect = new vbVsToolRect();

        currentRect.dCenter = new double[2];
        currentRect.dCenter[0] = 100.0F;
        currentRect.dCenter[1] = 100.0F;
        currentRect.dWidth = 100.0F;
        currentRect.dHeight = 100.0F;

        // The window starts at a 100 by 100 rectangle centred at 100,100 and is then moved to the
        // tool's stored position and size.
        this.tWindow = new Convolve(canvasImage.oCamImage, 7, currentRect, canvasImage.oCamImage);

        // Ensure we update the positional values of the convolve object
        this.tWindow.tToolRect.dCenter[0] = XPos;
        this.tWindow.tToolRect.dCenter[1] = YPos;
        this.tWindow.tToolRect.dWidth = Width;
        this.tWindow.tToolRect.dHeight = Height;
        this.tWindow.tToolRect.dAngle = Angle;

        this.tWindow.vbFilterType = (Convolve.FilterType)ProcessMode;
        this.tWindow.eInDisplayMode = ObmeRel.DisplayMode.SHOW_ORIGINAL_IMAGE;
        this.tWindow.eOutDisplayMode = ObmeRel.DisplayMode.SHOW_ORIGINAL_IMAGE;

        // A kernel size of 0 is not a KernelRadius value, so a tool with no size set falls back to
        // 3x3.
        if ((int)ConvolutionSize == 0)
        {
            ConvolutionSize = KernelRadius.SIZE_3x3;
        }

        Result.Results = new ArrayList();

        return 0;
    }

    /// <summary>
    /// Initialize all tool properties
    /// </summary>
    public void InitToolProperties()
    {
        ObmeRel.CamImage canvasImage = CameraImage.ImageHandle;

        ResultDisplayColor = ResultColor.Gold;

        ResultDisplayScale = VisionToolUtils.InitializeResultScale(HardwareCamera);

        // Display Results
        this.iOpr[(int)iOperate.oShowResults] = (int)VsResultType.NONE;

        vbVsToolRect currentRect = new vbVsToolRect();

        // The centre array is given three entries here, where the other places that build this
        // rectangle give two.
        currentRect.dCenter = new double[3];

        ProcessMode = OperateMode.CONV_FILTER_LOWPASS;
        Threshold = 128;
        InvertBinary = false;
        Iterations = 1;

        currentRect.dCenter[0] = 100.0F;
        currentRect.dCenter[1] = 100.0F;
        currentRect.dAngle = 0.0F;
        currentRect.dHeight = 100.0F;
        currentRect.dWidth = 100.0F;

        this.tWindow = new Convolve(canvasImage.oCamImage, 7, currentRect, canvasImage.oCamImage);
        this.tWindow.eInDisplayMode = ObmeRel.DisplayMode.SHOW_ORIGINAL_IMAGE;
        this.tWindow.eOutDisplayMode = ObmeRel.DisplayMode.SHOW_ORIGINAL_IMAGE;
        this.tWindow.vbFilterType = (Convolve.FilterType)ProcessMode;

        ConvolutionSize = KernelRadius.SIZE_3x3;

        InspectLabel = InspectLabelType.NONE;

        VisionToolUtils.InitializeRectangularRoi(this, HardwareCamera);
    }

    /// <summary>
    /// Clean up images in the tool
    /// </summary>
    /// <param name="disposing">Dispose of managed resources</param>
    protected override void Dispose(bool disposing)
    {
        this.tWindow?.Dispose();
    }

    /// <summary>
    /// Create a copy of this instance
    /// </summary>
    /// <returns>A copy of this instance with the same property values.</returns>
    public IVisionTool Clone()
    {
        ImageProcess clone = new ImageProcess();

        clone.InitializeHandles(
            VisionSystem,
            LogService,
            CameraNumber);
        // InitTool must run before the property copies, since ProcessMode and the display mode act
        // on the convolution window it creates.
        clone.InitTool();

        clone.MaxResults = MaxResults;
        clone.Iterations = Iterations;
        clone.Name = Name;
        clone.Angle = Angle;
        clone.CameraNumber = CameraNumber;
        clone.Height = Height;
        clone.InspectLabel = InspectLabel;
        clone.InspectMax = InspectMax;
        clone.InspectMin = InspectMin;
        clone.OffsetAngle = OffsetAngle;
        clone.OffsetX = OffsetX;
        clone.OffsetY = OffsetY;
        // The link is copied by name and looked up again, so the clone points at whichever tool
        // has that name when it is set.
        clone.RelativeToolName = RelativeToolName;
        clone.ShowResults = ShowResults;
        clone.ToolShape = ToolShape;
        clone.Width = Width;
        clone.XPos = XPos;
        clone.YPos = YPos;
        clone.ProcessMode = ProcessMode;
        clone.Threshold = Threshold;
        clone.InvertBinary = InvertBinary;
        clone.ConvolutionSize = ConvolutionSize;
        clone.ResultDisplayColor = ResultDisplayColor;
        clone.ResultDisplayScale = ResultDisplayScale;

        return clone;
    }

    /// <summary>
    /// The inspect test routine
    /// </summary>
    /// <param name="InspectionResult">Returns the inspection results</param>
    private void InspectionTest(ref int InspectionResult)
    {
        try
        {
            this.sIns[(int)sInspect.oInsActual] = 0.0F;

            // Only a nonzero flag value changes the caller's status; with zero flags the status
            // keeps what the caller set.
            if (this.tWindow.iResultFlags != 0)
            {
                this.sIns[(int)sInspect.oInsActual] = 0.0F;

                InspectionResult = (int)this.tWindow.iResultFlags;
            }
        }
        catch (Exception e)
        {
            Log(e);
        }
    }

    /// <summary>
    /// Set the tool graphics
    /// </summary>
    /// <param name="oMode">Tool Operating Mode</param>
    /// <param name="Index">Index into the collection of tools if more than one defined</param>
    private void SetToolGraphics(OperationMode oMode, int Index)
    {
        this.tWindow.eInDisplayMode = default(ObmeRel.DisplayMode);
        this.tWindow.eOutDisplayMode = default(ObmeRel.DisplayMode);
    }

    /// <summary>
    /// Set the relative tool properties
    /// </summary>
    private void SetToolProperties()
    {
        // The threshold, edge and morphology modes set nothing on the window because
        // PerformOperation does not run the convolution for them.
        switch (ProcessMode)
        {
            case OperateMode.EDGE_THRESH:
            case OperateMode.BINARY_THRESH:
            case OperateMode.BINARY_ERODE:
            case OperateMode.BINARY_DILATE:
                break;

            case OperateMode.CONV_FILTER_EDGE_H:
                this.tWindow.vbFilterType = Convolve.FilterType.CONV_FILTER_EDGE_H;
                this.tWindow.iKernelRadius = (int)ConvolutionSize;
                break;

            case OperateMode.CONV_FILTER_EDGE_V:
                this.tWindow.vbFilterType = Convolve.FilterType.CONV_FILTER_EDGE_V;
                this.tWindow.iKernelRadius = (int)ConvolutionSize;
                break;

            case OperateMode.CONV_FILTER_LOWPASS:
                this.tWindow.vbFilterType = Convolve.FilterType.CONV_FILTER_LOWPASS;
                this.tWindow.iKernelRadius = (int)ConvolutionSize;
                break;

            case OperateMode.CONV_FILTER_SHARP:
                this.tWindow.vbFilterType = Convolve.FilterType.CONV_FILTER_SHARPEN;
                this.tWindow.iKernelRadius = (int)ConvolutionSize;
                break;

            case OperateMode.CONV_FILTER_LAPLACIAN:
                this.tWindow.vbFilterType = Convolve.FilterType.CONV_FILTER_LAPLACIAN;
                this.tWindow.iKernelRadius = (int)ConvolutionSize;
                break;

            case OperateMode.CONV_FILTER_EDGE_DL:
                this.tWindow.vbFilterType = Convolve.FilterType.CONV_FILTER_EDGE_DL;
                this.tWindow.iKernelRadius = (int)ConvolutionSize;
                break;

            case OperateMode.CONV_FILTER_EDGE_DR:
                this.tWindow.vbFilterType = Convolve.FilterType.CONV_FILTER_EDGE_DR;
                this.tWindow.iKernelRadius = (int)ConvolutionSize;
                break;

            case OperateMode.CONV_FILTER_GAUSSIAN:
                this.tWindow.vbFilterType = Convolve.FilterType.CONV_FILTER_GAUSSIAN;
                this.tWindow.iKernelRadius = (int)ConvolutionSize;
                break;

            case OperateMode.CONV_FILTER_LAPLACIAN_GAUSSIAN:
                this.tWindow.vbFilterType = Convolve.FilterType.CONV_FILTER_LAPLACIAN_GAUSSIAN;
                this.tWindow.iKernelRadius = (int)ConvolutionSize;
                break;

            case OperateMode.CONV_FILTER_LOWPASS_H:
                this.tWindow.vbFilterType = Convolve.FilterType.CONV_FILTER_LOWPASS_H;
                this.tWindow.iKernelRadius = (int)ConvolutionSize;
                break;
            case OperateMode.CONV_FILTER_LOWPASS_V:
                this.tWindow.vbFilterType = Convolve.FilterType.CONV_FILTER_LOWPASS_V;
                this.tWindow.iKernelRadius = (int)ConvolutionSize;
                break;
        }
    }

    /// <summary>
    /// Perform the operation
    /// </summary>
    /// <param name="Prompt">Indicates to prompt the user for an input</param>
    private int PerformOperation(bool Prompt)
    {
        int retResult = 0;

        switch (ProcessMode)
        {
            case OperateMode.CONV_FILTER_EDGE_DL:
            case OperateMode.CONV_FILTER_EDGE_DR:
            case OperateMode.CONV_FILTER_EDGE_H:
            case OperateMode.CONV_FILTER_EDGE_V:
            case OperateMode.CONV_FILTER_GAUSSIAN:
            case OperateMode.CONV_FILTER_LAPLACIAN:
            case OperateMode.CONV_FILTER_LAPLACIAN_GAUSSIAN:
            case OperateMode.CONV_FILTER_LOWPASS:
            case OperateMode.CONV_FILTER_LOWPASS_H:
            case OperateMode.CONV_FILTER_LOWPASS_V:
            case OperateMode.CONV_FILTER_SHARP:
            {
                // The convolution runs Iterations times and only the last return value is kept;
                // with Iterations 0 or less it never runs and 0 is returned.
                for (int i = 1; i <= Iterations; i++)
                {
                    retResult = this.tWindow.DoIt();
                }
            }
                break;

            case OperateMode.BINARY_THRESH:
            {
                vbVsToolRect currentRect = new vbVsToolRect();

                currentRect.dCenter = new double[2];

                // The threshold, edge and morphology paths use XPos, YPos with angle 0 rather than
                // the window position, so a link or tool angle does not move or rotate this
                // region.
                currentRect.dCenter[0] = XPos;
                currentRect.dCenter[1] = YPos;
                currentRect.dAngle = 0.0F;
                currentRect.dHeight = Height;
                currentRect.dWidth = Width;

                // Normally pixels from Threshold to 255 are kept bright; inverted, the band 0 to
                // Threshold is used instead. With Threshold 128 the bands are 128..255 and 0..128.
                if (InvertBinary == false)
                {
                    ThresholdImage(currentRect, (int)Threshold, 255);
                }
                else
                {
                    ThresholdImage(currentRect, 0, (int)Threshold);
                }
            }
                break;

            case OperateMode.EDGE_THRESH:
            {
                vbVsToolRect currentRect = new vbVsToolRect();

                currentRect.dCenter = new double[2];

                currentRect.dCenter[0] = XPos;
                currentRect.dCenter[1] = YPos;
                currentRect.dAngle = 0.0F;
                currentRect.dHeight = Height;
                currentRect.dWidth = Width;
                EdgeThresholdImage(currentRect, (int)Threshold);
            }
                break;

            case OperateMode.BINARY_ERODE:
            {
                vbVsToolRect currentRect = new vbVsToolRect();

                currentRect.dCenter = new double[2];

                currentRect.dCenter[0] = XPos;
                currentRect.dCenter[1] = YPos;
                currentRect.dAngle = 0.0F;
                currentRect.dHeight = Height;
                currentRect.dWidth = Width;

                // Erosion and dilation first turn the region into a binary image with the same
                // threshold rule, then apply the morphology step Iterations times.
                if (InvertBinary == false)
                {
                    ThresholdImage(currentRect, (int)Threshold, 255);
                }
                else
                {
                    ThresholdImage(currentRect, 0, (int)Threshold);
                }

                for (int i = 1; i <= Iterations; i++)
                {
                    BMorphErode(currentRect);
                }
            }
                break;

            case OperateMode.BINARY_DILATE:
            {
                vbVsToolRect currentRect = new vbVsToolRect();

                currentRect.dCenter = new double[2];

                currentRect.dCenter[0] = XPos;
                currentRect.dCenter[1] = YPos;
                currentRect.dAngle = 0.0F;
                currentRect.dHeight = Height;
                currentRect.dWidth = Width;

                if (InvertBinary == false)
                {
                    ThresholdImage(currentRect, (int)Threshold, 255);
                }
                else
                {
                    ThresholdImage(currentRect, 0, (int)Threshold);
                }

                for (int i = 1; i <= Iterations; i++)
                {
                    BMorphDilate(currentRect);
                }
            }

                break;
        }

        // Only the convolution modes set a return value; the other modes always return 0 here.
        return retResult;
    }
}
