/*
 * Measures the average red, green and blue of a rectangular or circular window in a color camera
 * image, at one or more locations, and grades those means against nominal colors. Doit gets the
 * locations to run at, which may come from a linked relative tool, and calls DoItInternal once per
 * location. DoItInternal cuts out the window, averages each channel, adds hue, saturation, value
 * and intensity from Rgb2Hsv, applies the result offsets and stores a VisionResult. InspectionTest
 * then scores each channel as a percentage of its nominal and sets a pass or fail status. Settings
 * live in flat float and int arrays indexed by the nested enums, and IsComplete keeps Doit from
 * running again until ClearLinks resets it.
 */
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Ralvenia.Common.Communication.Protocols.PVComm;
using Ralvenia.Common.Core.Util;
using ObmeRel.Camera;
using ObmeRel.System;
using System;
using System.Collections;
using System.ComponentModel;
using System.Drawing;

namespace ObmeRel.Tools.Wrappers
{
	[Serializable]
	public class PixelWindowColor : VisionToolBase, IVisionTool, IDisposable, IRelativeVisionTool
	{
		/// <summary>
		/// Set by Doit after every location has run and cleared by ClearLinks; while it is true,
		/// Doit returns at once and leaves the results as they are.
		/// </summary>
		private bool oIsComplete;
		/// <summary>
		/// Null when no link is set; ClearRelTool sets it back to null when it is passed this same
		/// instance.
		/// </summary>
		private IVisionTool relativeVisionTool;
		/// <summary>
		/// Each setting array is indexed by one of the nested enums, and every index they use fits:
		/// the largest eAsize value, 10, fits in 16 slots, and the largest sInspect value, 11, fits
		/// in 21.
		/// </summary>
		private float[] sSize = new float[16];
		private float[] sIns = new float[21];
		private int[] iIns = new int[21];
		private float[] sOpr = new float[11];
		private int[] iOpr = new int[11];

		[Browsable(false)]
		[Description("Vision tool has been executed")]
		[Category("Status")]
		[DefaultValue(0)]
		public bool IsComplete
		{
			get
			{
				return oIsComplete;
			}
			set
			{
				oIsComplete = value;
			}
		}

		[Browsable(false)]
		public ResultObject Result { get; set; } = new ResultObject();

		[Description("Width of Tool")]
		[Category("2. Region Of Interest")]
		[DefaultValue(0)]
		public float Width
		{
			get
			{
				return sSize[(int)eAsize.oWidth];
			}
			set
			{
				// For SQUARE and ROUND the window must stay equal on both sides, so the new width
				// is copied into the height; RECTANGULAR leaves the height alone.
				sSize[(int)eAsize.oWidth] = value;
				switch (ToolShapeType)
				{
					case iShape.SQUARE:
					case iShape.ROUND:
						sSize[(int)eAsize.oHeight] = value;
						break;
				}
			}
		}

		[Description("Height of Tool")]
		[Category("2. Region Of Interest")]
		[DefaultValue(0)]
		public float Height
		{
			get
			{
				return sSize[(int)eAsize.oHeight];
			}
			set
			{
				// Mirrors the Width setter, so a square or round window stays equal whichever side
				// is edited.
				sSize[(int)eAsize.oHeight] = value;
				switch (ToolShapeType)
				{
					case iShape.SQUARE:
					case iShape.ROUND:
						sSize[(int)eAsize.oWidth] = value;
						break;
				}
			}
		}

		[Description("Tool Shape")]
		[Category("3. Operation")]
		[DefaultValue(0)]
		public iShape ToolShapeType
		{
			get
			{
				return (iShape)iOpr[(int)iOperate.oShape];
			}
			set
			{
				iOpr[(int)iOperate.oShape] = (int)value;
				// Switching to SQUARE or ROUND copies the height into the width, so a 40 by 20
				// rectangle becomes 20 by 20.
				switch (value)
				{
					case iShape.SQUARE:
					case iShape.ROUND:
						sSize[(int)eAsize.oWidth] = sSize[(int)eAsize.oHeight];
						break;
				}
			}
		}

		[Category("3. Operation")]
		[DefaultValue("")]
		[Description("Select a tool name from the defined vision tools.")]
		public string RelativeToolName
		{
			get
			{
				return GetRelativeToolName(relativeVisionTool);
			}
			set
			{
				// The name is resolved to a tool object right away, so the link is kept as an
				// object and RelativeToolName is read back from it.
				relativeVisionTool = GetRelativeTool(value);
			}
		}

		[Description("Red Tolerance (.1-100)%")]
		[Category("3. Operation")]
		[DefaultValue(95)]
		public float ToleranceRed
		{
			get
			{
				// Lowest percentage score the red channel may reach in InspectionTest; a score
				// below it fails the result.
				return sIns[(int)sInspect.oInsTolRed];
			}
			set
			{
				sIns[(int)sInspect.oInsTolRed] = value;
			}
		}

		[Description("Green Tolerance (.1-100)%")]
		[Category("3. Operation")]
		[DefaultValue(95)]
		public float ToleranceGreen
		{
			get
			{
				return sIns[(int)sInspect.oInsTolGreen];
			}
			set
			{
				sIns[(int)sInspect.oInsTolGreen] = value;
			}
		}

		[Description("Blue Tolerance (.1-100)%")]
		[Category("3. Operation")]
		[DefaultValue(95)]
		public float ToleranceBlue
		{
			get
			{
				return sIns[(int)sInspect.oInsTolblue];
			}
			set
			{
				sIns[(int)sInspect.oInsTolblue] = value;
			}
		}

		[Description("Hue Offset (0-360) (allows offset to be added into Hue to prevent 0/360 crossing for application)")]
		[Category("3A. Advanced Operation")]
		[DefaultValue(0)]
		public float HueOffset
		{
			get
			{
				return sOpr[(int)sOperate.oHueOffset];
			}
			set
			{
				// Clamped to 0..360, so 400 is stored as 360 and -5 as 0; Rgb2Hsv adds it to the
				// hue and wraps the sum back once.
				if (value > 360f)
				{
					value = 360f;
				}
				if (value < 0f)
				{
					value = 0f;
				}
				sOpr[(int)sOperate.oHueOffset] = value;
			}
		}

		[Description("Inspect Min Value")]
		[Category("4. Inspection Settings")]
		[Browsable(false)]
		[DefaultValue(0)]
		public float InspectMin
		{
			get
			{
				return sIns[(int)sInspect.oInsMin];
			}
			set
			{
				sIns[(int)sInspect.oInsMin] = value;
			}
		}

		[Description("Inspect Max Value")]
		[Category("4. Inspection Settings")]
		[Browsable(false)]
		[DefaultValue(0)]
		public float InspectMax
		{
			get
			{
				return sIns[(int)sInspect.oInsMax];
			}
			set
			{
				sIns[(int)sInspect.oInsMax] = value;
			}
		}

		[Description("Inspect Type")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public LFInspectType InspectType
		{
			get
			{
				// Chooses the scoring in InspectionTest; NONE computes no percentages and leaves
				// the status at 0.
				return (LFInspectType)iIns[(int)iInspect.oInsType];
			}
			set
			{
				iIns[(int)iInspect.oInsType] = (int)value;
			}
		}

		[Description("Inspect Label Type")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public InspectLabelType InspectLabel
		{
			get
			{
				return (InspectLabelType)iIns[(int)iInspect.oInsLabelType];
			}
			set
			{
				iIns[(int)iInspect.oInsLabelType] = (int)value;
			}
		}

		[Description("Inspect Red Nominal Value")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public float InspectNominalRed
		{
			get
			{
				// Compared with the mean of an 8-bit channel, so it sits on the same 0..255 scale;
				// all three nominals at 0 fail both inspection types.
				return sIns[(int)sInspect.oInsNomRed];
			}
			set
			{
				sIns[(int)sInspect.oInsNomRed] = value;
			}
		}

		[Description("Inspect Green Nominal Value")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public float InspectNominalGreen
		{
			get
			{
				return sIns[(int)sInspect.oInsNomGreen];
			}
			set
			{
				sIns[(int)sInspect.oInsNomGreen] = value;
			}
		}

		[Description("Inspect Blue Nominal Value")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public float InspectNominalBlue
		{
			get
			{
				return sIns[(int)sInspect.oInsNomBlue];
			}
			set
			{
				sIns[(int)sInspect.oInsNomBlue] = value;
			}
		}

		[Description("Show Result Graphics")]
		[Category("5. Results Settings")]
		[DefaultValue(0)]
		public VsResultType ShowResults
		{
			get
			{
				return (VsResultType)iOpr[(int)iOperate.oShowResults];
			}
			set
			{
				iOpr[(int)iOperate.oShowResults] = (int)value;
			}
		}

		[Browsable(true)]
		[Description("The color to use when rendering the result markers")]
		[Category("5. Results Settings")]
		[DefaultValue(0)]
		public ResultColor ResultDisplayColor { get; set; }

		[Browsable(true)]
		[Description("The scale for the size of the result")]
		[Category("5. Results Settings")]
		[DefaultValue(0)]
		public double ResultDisplayScale { get; set; }

		[Description("X offset applied to result")]
		[Category("5. Results Settings")]
		[DefaultValue(0)]
		public float OffsetX
		{
			get
			{
				return sSize[(int)eAsize.oXoffset];
			}
			set
			{
				sSize[(int)eAsize.oXoffset] = value;
			}
		}

		[Description("Y offset applied to result")]
		[Category("5. Results Settings")]
		[DefaultValue(0)]
		public float OffsetY
		{
			get
			{
				return sSize[(int)eAsize.oYoffset];
			}
			set
			{
				sSize[(int)eAsize.oYoffset] = value;
			}
		}

		[Description("Angle offset applied to result")]
		[Category("5. Results Settings")]
		[DefaultValue(0)]
		public float OffsetAngle
		{
			get
			{
				return sSize[(int)eAsize.oAngleOffset];
			}
			set
			{
				sSize[(int)eAsize.oAngleOffset] = value;
			}
		}

		[Description("Maximum number of requested results")]
		[Category("5. Results Settings")]
		[DefaultValue(0)]
		[Browsable(false)]
		public int MaxResults
		{
			get
			{
				return iOpr[(int)iOperate.oMaxResults];
			}
			set
			{
				iOpr[(int)iOperate.oMaxResults] = value;
			}
		}

		[Description("Output result if not found")]
		[Category("6. Results")]
		[DefaultValue(0)]
		[Browsable(false)]
		public bool ResultOnNotFound
		{
			get
			{
				// This tool always reports false here.
				return false;
			}
		}

		[Description("Red Mean Value (Color only)")]
		[Category("6. Results")]
		[DefaultValue(0)]
		public float ResultMeanRed
		{
			get
			{
				// Reads from Result.ResultsData, not from a VisionResult in Result.Results.
				return Result.ResultsData[(int)ResultIndex.iMeanRed];
			}
		}

		[Description("Green Mean Value (Color only)")]
		[Category("6. Results")]
		[DefaultValue(0)]
		public float ResultMeanGreen
		{
			get
			{
				return Result.ResultsData[(int)ResultIndex.iMeanGreen];
			}
		}

		[Description("Blue Mean Value (Color only)")]
		[Category("6. Results")]
		[DefaultValue(0)]
		public float ResultMeanBlue
		{
			get
			{
				return Result.ResultsData[(int)ResultIndex.iMeanBlue];
			}
		}

		[Browsable(false)]
		public ArrayList RelativeToolList
		{
			get
			{
				// A new list is built on every read and holds either the linked tool or nothing.
				ArrayList arrayList = new ArrayList();
				if (relativeVisionTool != null)
				{
					arrayList.Add(relativeVisionTool);
				}
				return arrayList;
			}
		}

		public PixelWindowColor() : base()
		{
			// Defaults to Mat buffer access, a rectangular shape, frame result graphics and a
			// display scale of 1.
			ImageBufferAccessType = ImageBufferType.Mat;
			ToolShape = Shape.Rectangle;
			ResultType = VsResultType.FRAME;
			ResultDisplayScale = 1f;
		}

		public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
		{
			// Runs once per cycle: after a full run, further calls do nothing until ClearLinks
			// clears IsComplete.
			if (IsComplete)
			{
				return 0;
			}

			// Results are cleared before the self-link check, so a tool linked to itself ends with
			// an empty list.
			Result.Results.Clear();

			// A tool linked to itself produces no results and returns without setting IsComplete.
			if (relativeVisionTool == this)
			{
				return 0;
			}

			double[] angles;
			double[] x;
			double[] y;
			int[] objectIndices;
			int[] objectIDs;
			bool isRelative;

			// The location arrays are parallel; the loop runs over angles.Length, so x, y,
			// objectIDs and objectIndices must be at least that long.
			GetLocationsToExecute(oMode, isRemote, relativeVisionTool, out x, out y, out angles, out objectIDs, out objectIndices, out isRelative);

			for (int i = 0; i < angles.Length; i++)
			{
				double locatedX = x[i];
				double locatedY = y[i];
				double locatedAngle = angles[i];
				int objectIndex = objectIndices[i];
				int objectID = objectIDs[i];

				// Each location adds at most one VisionResult.
				DoItInternal(objectID, objectIndex, isRelative, locatedX, locatedY, locatedAngle);
			}

			IsComplete = true;

			return 0;
		}

		/// <summary>
		/// Measures the window at one location and, when the window passes the bounds check, adds a
		/// VisionResult that carries the channel means and HSV values, is shifted by the result
		/// offsets and is graded by InspectionTest.
		/// </summary>
		private void DoItInternal(int objectID, int resultIndex, bool isRelative, double x, double y, double angle)
		{
			VisionResult visionResult = null;
			Mat mat = null, matMask = null;
			Image<Bgr, byte> image = null;
			Image<Gray, byte> red = null, green = null, blue = null;

			try
			{
				double centerX = x;
				double centerY = y;
				double width = Width;
				double height = Height;

				double outputXOffset;
				double outputYOffset;

				// Center and size are passed by ref and may be changed; when the check returns
				// false, no result is made for this location.
				if (VisionToolUtils.CheckRectangularRoiBounds(HardwareCamera, ref centerX, ref centerY, angle, ref width, ref height))
				{
					MCvScalar mean_red; 
					MCvScalar mean_green; 
					MCvScalar mean_blue;
					MCvScalar std_dev;

					// An angle of exactly 0 uses the plain extraction and any other angle uses the
					// rotated one; neither output offset is read afterwards.
					if (angle == 0)
					{
						mat = CameraImage.ExtractColorMatImage(centerX, centerY, width, height, out outputXOffset, out outputYOffset);
					}
					else
					{
						mat = CameraImage.ExtractRotatedColorMatImage(centerX, centerY, width, height, angle, out outputYOffset, out outputXOffset);
					}

					// For ROUND, the mask is a single-channel 8-bit image set to 0 with a filled
					// circle of 255 at its center (thickness -1 fills it), radius half of Width,
					// so only pixels inside the circle are averaged. Other shapes leave matMask
					// null, and MeanStdDev averages the whole window.
					if (ToolShapeType == iShape.ROUND)
					{
						matMask = new Mat(mat.Size, DepthType.Cv8U, 1);

						matMask.SetTo(new MCvScalar(0));

						int xloc = mat.Width / 2;
						int yloc = mat.Height / 2;
						int radius = (int)(Width / 2.0);

						CvInvoke.Circle(matMask, new Point(xloc, yloc), radius, new MCvScalar(255), -1, Emgu.CV.CvEnum.LineType.EightConnected, 0);
					}

					image = mat.ToImage<Bgr, byte>(false);

					// A Bgr image splits into blue, green, red order, so the variable named red
					// holds blue pixels and the one named blue holds red pixels.
					Image<Gray, byte>[] splitImg = image.Split();

					red = splitImg[0];
					green = splitImg[1];
					blue = splitImg[2];

					std_dev = new MCvScalar();
					mean_red = new MCvScalar();
					mean_green = new MCvScalar();
					mean_blue = new MCvScalar();

					// std_dev is shared and overwritten by each call; only the means are used.
					CvInvoke.MeanStdDev(red, ref mean_red, ref std_dev, matMask);
					CvInvoke.MeanStdDev(green, ref mean_green, ref std_dev, matMask);
					CvInvoke.MeanStdDev(blue, ref mean_blue, ref std_dev, matMask);

					visionResult = new VisionResult();

					visionResult.Xpos = x;
					visionResult.Ypos = y;
					visionResult.Theta = angle;
					// Ten slots, one per ResultIndex value; the percent slots are filled later by
					// InspectionTest.
					visionResult.sData = new float[10];
					// Because the channel variables are swapped, mean_blue holds the true red
					// mean, so each stored value matches its index.
					visionResult.sData[(int)ResultIndex.iMeanRed] = (float)mean_blue.V0;
					visionResult.sData[(int)ResultIndex.iMeanGreen] = (float)mean_green.V0;
					visionResult.sData[(int)ResultIndex.iMeanBlue] = (float)mean_red.V0;
					
					// Passes the means in true red, green, blue order.
					ColorHSVI color = Rgb2Hsv((float)mean_blue.V0, (float)mean_green.V0, (float)mean_red.V0);

					visionResult.sData[(int)ResultIndex.iHue] = color.Hue;
					visionResult.sData[(int)ResultIndex.iSaturation] = color.Saturation;
					visionResult.sData[(int)ResultIndex.iValue] = color.Value;
					visionResult.sData[(int)ResultIndex.iIntensity] = color.Intensity;

				}
			}
			finally
			{
				// Runs even if extraction or statistics throw, so the native image buffers are
				// always released.
				mat?.Dispose();
				matMask?.Dispose();
				image?.Dispose();
				red?.Dispose();
				green?.Dispose();
				blue?.Dispose();
			}
			// When the bounds check failed, visionResult is still null and nothing is added.
			if (visionResult != null)
			{
				visionResult.ObjectIndex = resultIndex;
				visionResult.ObjectID = objectID;

				// Offsets are added to the location passed in, not to the center the bounds check
				// may have moved.
				visionResult.Xpos += OffsetX;
				visionResult.Ypos += OffsetY;
				visionResult.Theta += OffsetAngle;

				Result.Results.Add(visionResult);
				// The result is added before grading; it is the same object, so the status and
				// percentages set by InspectionTest show up in the list.
				InspectionTest(visionResult);
			}
		}

		public int ClearLinks(OperationMode Mode)
		{
			// Only IsComplete is reset, so the next Doit runs again; the old results stay until
			// then.
			IsComplete = false;

			return 0;
		}

		public int ClearRelTool(IVisionTool vsTool)
		{
			// Compared by reference, so only the exact linked instance breaks the link.
			if (vsTool == relativeVisionTool)
			{
				relativeVisionTool = null;
			}

			return 0;
		}

		public override void InitializeHandles(VisionSystem visionSystem, Ralvenia.Common.Core.Logging.ILogService logService, int cameraNumber)
		{
			base.InitializeHandles(visionSystem, logService, cameraNumber);

			// Results gets a fresh list after the base class has set up its handles.
			Result.Results = new ArrayList();
		}

		public int InitTool()
		{
			Result.Results = new ArrayList();

			return 0;
		}

		public void InitToolProperties()
		{
			_ = CameraImage.ImageHandle;

			// Sets 95% tolerances, a rectangular shape, normalized inspection and no label, and
			// leaves the nominals at their current values, which are 0 on a new tool, so
			// inspection fails until they are set.
			ResultDisplayColor = (ResultColor.Gold);
			ResultDisplayScale = VisionToolUtils.InitializeResultScale(HardwareCamera);
			iOpr[(int)iOperate.oShowResults] = 0;

			ToleranceRed = (95.0f);
			ToleranceGreen = (95.0f);
			ToleranceBlue = (95.0f);

			ToolShapeType = (iShape.RECTANGULAR);

			InspectType = (LFInspectType.RESULT_NORMALIZED);
			InspectLabel = (InspectLabelType.NONE);

			VisionToolUtils.InitializeRectangularRoi(this, HardwareCamera);
		}

		protected override void InitializeToolResultsDisplay()
		{
			// Sums the ToBitValue of the three mean and three percent indexes; hue, saturation,
			// value and intensity are left out of the display set.
			ToolDisplayResults = VisionToolUtils.ToBitValue(ResultIndex.iMeanRed) +
								 VisionToolUtils.ToBitValue(ResultIndex.iMeanGreen) +
								 VisionToolUtils.ToBitValue(ResultIndex.iMeanBlue) +
								 VisionToolUtils.ToBitValue(ResultIndex.iPercentRed) +
								 VisionToolUtils.ToBitValue(ResultIndex.iPercentGreen) +
								 VisionToolUtils.ToBitValue(ResultIndex.iPercentBlue);
		}

		public IVisionTool Clone()
		{
			PixelWindowColor clone = new PixelWindowColor();
			// Handles and an empty result list are set up first; ToolShapeType is set before
			// Height and Width so a square or round tool keeps equal sides. The link is copied by
			// name and resolved again, while results and IsComplete are not copied.
			clone.InitializeHandles(VisionSystem, LogService, CameraNumber);
			clone.InitTool();
			clone.Name = Name;
			clone.Angle = Angle;
			clone.CameraNumber = CameraNumber;
			clone.ToolShapeType = ToolShapeType;
			clone.Height = Height;
			clone.InspectLabel = InspectLabel;
			clone.InspectType = InspectType;
			clone.InspectMax = InspectMax;
			clone.InspectMin = InspectMin;
			clone.OffsetAngle = OffsetAngle;
			clone.OffsetX = OffsetX;
			clone.OffsetY = OffsetY;
			clone.RelativeToolName = RelativeToolName;
			clone.ShowResults = ShowResults;
			clone.ToolShape = ToolShape;
			clone.Width = Width;
			clone.XPos = XPos;
			clone.YPos = YPos;
			clone.ResultDisplayColor = ResultDisplayColor;
			clone.ResultDisplayScale = ResultDisplayScale;
			clone.InspectNominalBlue = InspectNominalBlue;
			clone.InspectNominalGreen = InspectNominalGreen;
			clone.InspectNominalRed = InspectNominalRed;
			clone.ToleranceBlue = ToleranceBlue;
			clone.ToleranceGreen = ToleranceGreen;
			clone.ToleranceRed = ToleranceRed;
			clone.ToolShapeType = ToolShapeType;
			clone.HueOffset = HueOffset;
			return clone;
		}

		private void InspectionTest(VisionResult visionResult)
		{
			// Status starts at 0 (pass); any channel below its tolerance sets -1, but all three
			// percentages are still computed.
			float red = visionResult.sData[(int)ResultIndex.iMeanRed];
			float green = visionResult.sData[(int)ResultIndex.iMeanGreen];
			float blue = visionResult.sData[(int)ResultIndex.iMeanBlue];

			visionResult.InspectStatus = 0;

			switch (InspectType)
			{
				case LFInspectType.RESULT_NORMALIZED:
					// Normalized mode scales the nominals by the brightness of the window, so a
					// uniformly darker or brighter sample of the right hue can still pass.
					if (InspectNominalGreen == 0 && InspectNominalBlue == 0 && InspectNominalRed == 0)
					{
						visionResult.InspectStatus = -1; // FAIL
						break;
					}
					else
					{
						// Picks the brightest measured channel and its nominal; the strict
						// comparison gives ties to the earlier of red, green and blue.
						float target = 0f, expected = 0f;
						if (red > target)
						{
							target = red;
							expected = InspectNominalRed;
						}
						if (green > target)
						{
							target = green;
							expected = InspectNominalGreen;
						}
						if (blue > target)
						{
							target = blue;
							expected = InspectNominalBlue;
						}
						visionResult.InspectActual = target;
						// All three means at 0, a black window, fail.
						if (target == 0)
						{
							visionResult.InspectStatus = -1; // FAIL
							break;
						}

						// This works out to target / expected. Example: means 100, 50, 20 and
						// nominals 200, 100, 40 give target 100, expected 200, shiftError 0.5,
						// scaled nominals 100, 50, 20, and 100% for every channel.
						float shiftError = 1f - ((expected - target) / expected);

						sIns[(int)sInspect.oInsActualRed] = red;
						visionResult.sData[(int)ResultIndex.iPercentRed] = ComputePercentageAccuracy(InspectNominalRed * shiftError, red);
						if (visionResult.sData[(int)ResultIndex.iPercentRed] < ToleranceRed)
							visionResult.InspectStatus = -1; // FAIL

						sIns[(int)sInspect.oInsActualGreen] = green;
						visionResult.sData[(int)ResultIndex.iPercentGreen] = ComputePercentageAccuracy(InspectNominalGreen * shiftError, green);
						if (visionResult.sData[(int)ResultIndex.iPercentGreen] < ToleranceGreen)
							visionResult.InspectStatus = -1; // FAIL

						sIns[(int)sInspect.oInsActualBlue] = blue;
						visionResult.sData[(int)ResultIndex.iPercentBlue] = ComputePercentageAccuracy(InspectNominalBlue * shiftError, blue);
						if (visionResult.sData[(int)ResultIndex.iPercentBlue] < ToleranceBlue)
							visionResult.InspectStatus = -1; // FAIL
						break;
					}
				case LFInspectType.RESULT_FIXED:
					// Fixed mode compares each mean directly with its unscaled nominal.
					if (InspectNominalGreen == 0 && InspectNominalBlue == 0 && InspectNominalRed == 0)
					{
						visionResult.InspectStatus = -1; // FAIL
					}
					else
					{
						sIns[(int)sInspect.oInsActualRed] = red;
						visionResult.sData[(int)ResultIndex.iPercentRed] = ComputePercentageAccuracy(InspectNominalRed, red);
						if (visionResult.sData[(int)ResultIndex.iPercentRed] < ToleranceRed)
							visionResult.InspectStatus = -1; // FAIL
						
						sIns[(int)sInspect.oInsActualGreen] = green;
						visionResult.sData[(int)ResultIndex.iPercentGreen] = ComputePercentageAccuracy(InspectNominalGreen, green);
						if (visionResult.sData[(int)ResultIndex.iPercentGreen] < ToleranceGreen)
							visionResult.InspectStatus = -1; // FAIL
						
						sIns[(int)sInspect.oInsActualBlue] = blue;
						visionResult.sData[(int)ResultIndex.iPercentBlue] = ComputePercentageAccuracy(InspectNominalBlue, blue);
						if (visionResult.sData[(int)ResultIndex.iPercentBlue] < ToleranceBlue)
							visionResult.InspectStatus = -1; // FAIL
					}
					break;
			}
		}

		/// <summary>
		/// Builds hue, saturation and value from channel means on a 0..255 scale, plus intensity as
		/// their plain average.
		/// </summary>
		private ColorHSVI Rgb2Hsv(float red, float green, float blue)
		{
			float min, max, delta, value;

			ColorHSVI result = new ColorHSVI();
			result.Hue = 0f;
			result.Saturation = 0f;
			result.Value = 0f;
			result.Intensity = 0f;

			// Intensity is set before either early return, so a black or gray window still reports
			// it.
			result.Intensity = (red + green + blue) / 3;

			try
			{
				min = Math.Min(red, Math.Min(green, blue));
				max = Math.Max(red, Math.Max(green, blue));
				value = max;
				// Dividing by the largest channel scales it to 1; an all-zero input returns with
				// every field except intensity at 0.
				delta = max;

				if (delta == 0)
					return result;

				red /= delta;
				green /= delta;
				blue /= delta;

				min = Math.Min(red, Math.Min(green, blue));
				max = Math.Max(red, Math.Max(green, blue));
				// After scaling, delta is 1 - min/max; equal channels (gray) return with hue,
				// saturation and value all 0.
				delta = max - min;

				if (delta == 0)
					return result;

				// Stretches the channels so the smallest is 0 and the largest 1. Example: 200,
				// 100, 50 scale to 1, 0.5, 0.25 and stretch to 1, 0.333, 0; red is largest, so hue
				// = 60 * 0.333 = 20.
				red = (red - min) / (max - min);
				green = (green - min) / (max - min);
				blue = (blue - min) / (max - min);

				min = Math.Min(red, Math.Min(green, blue));
				max = Math.Max(red, Math.Max(green, blue));

				float H;
				if (max == red)
				{
					H = (float)(0 + 60 * (green - blue));
					if (H < 0)
						H = (float)(H + 360);
				}
				else if (max == green)
				{
					H = (float)(120 + 60 * (blue - red));
				}
				else
				{
					H = (float)(240 + 60 * (red - green));
				}
				// The offset is added, then 360 is taken off once: a hue of 350 with an offset of
				// 20 gives 10.
				result.Hue = H + HueOffset;
				if (result.Hue > 360f)
					result.Hue -= 360f;
				// Saturation is (max - min) / max as a percentage, 75 in the example above; value
				// is the raw largest mean, 200 there.
				result.Saturation = delta * 100;
				result.Value = value;

				return result;
			}
			catch (Exception exc1)
			{
				// On an exception the error is logged and an all-zero color is returned.
				Log(exc1);
				return new ColorHSVI();
			}
		}

		private static float ComputePercentageAccuracy(float Original, float Current)
		{
			// Example: nominal 200 and measured 180 give 100 - 10 = 90; measured 420 gives -10,
			// which is clamped to 0. A nominal of 0 with a different measurement also gives 0.
			float Value = 100 - Math.Abs(Original - Current) / Original * 100;
			if (Value < 0) Value = 0;
			return Value;
		}

		public class ColorHSVI
		{
			public float Hue;
			public float Saturation;
			public float Value;
			public float Intensity;
		}

		#region Enumerations

		/// <summary>
		/// Stored as its integer value in iOpr at the oShape index.
		/// </summary>
		public enum iShape
		{
			SQUARE = 0,
			ROUND = 1,
			RECTANGULAR = 2
		};

		public enum LFInspectType
		{
			NONE, RESULT_NORMALIZED, RESULT_FIXED
		};

		public enum iInspect
		{
			oInsType = 0,		// int
			oInsLabelType = 1,	// int
			oInsStt = 2,		// int
			oInsSttRed = 3,
			oInsSttGreen = 4,
			oInsSttBlue = 5,
			oInsLabelDisplay = 6,
		};

		public enum iOperate
		{
			oWindowMode = 1,	// int
			oBitPlane = 2,		// int
			oCountWhitePixels = 3,//int
			oThreshold = 4,	// int
			oShape = 5,//int
			oShowResults = 6,
			oMaxResults = 7
		};

		public enum eAsize
		{
			oWidth = 2,		// float
			oHeight = 3,		// float
			oXoffset = 8,		// float
			oYoffset = 9, //float
			oAngleOffset = 10, //float
		};

		public enum sInspect
		{
			oInsMin = 0,		// float
			oInsMax = 1,		// float
			oInsActual = 2,	// float
			oInsNomRed = 3,
			oInsTolRed = 4,
			oInsActualRed = 5,
			oInsNomGreen = 6,
			oInsTolGreen = 7,
			oInsActualGreen = 8,
			oInsNomBlue = 9,
			oInsTolblue = 10,
			oInsActualBlue = 11
		};

		public enum sOperate
		{
			oHueOffset = 0
		};

		/// <summary>
		/// Slot order of VisionResult.sData; ten values to match the float[10] made in
		/// DoItInternal.
		/// </summary>
		public enum ResultIndex
		{
			iMeanRed = 0,
			iMeanGreen = 1,
			iMeanBlue = 2,
			iPercentRed = 3,
			iPercentGreen = 4,
			iPercentBlue = 5,
			iHue = 6,
			iSaturation = 7,
			iValue = 8,
			iIntensity = 9,
		};


		#endregion

		#region Methods

		/// <summary>
		/// Answers the three mean-color queries by exact lowercase name and passes every other name
		/// to the base class.
		/// </summary>
		public override Ralvenia.Common.Communication.Protocols.PVComm.ErrorCodes PropertyQuery(Ralvenia.Common.Communication.Protocols.PVComm.PropertyAccess Mode, string PropertyName, ref string Value)
		{
			ErrorCodes retvalue = ErrorCodes.Success;
			switch (PropertyName)
			{
				case "resultmeanred":
					Value = StringUtils.ToString(ResultMeanRed);
					break;
				case "resultmeangreen":
					Value = StringUtils.ToString(ResultMeanGreen);
					break;
				case "resultmeanblue":
					Value = StringUtils.ToString(ResultMeanBlue);
					break;
				default:
					retvalue = base.PropertyQuery(Mode, PropertyName, ref Value);
					break;
			}
			return retvalue;
		}

		#endregion
	}
}
