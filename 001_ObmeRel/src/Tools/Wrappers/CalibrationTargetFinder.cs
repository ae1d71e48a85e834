/*
 * Wraps a TargetCalibrate engine as a vision tool that searches a rectangular region of the camera
 * image for a grid of squares and calibrates from it. InitializeHandles must run before Doit,
 * because it creates the engine and the result list from the camera's image handle. Doit copies
 * the tool settings into the engine and runs SquaresCalibrate. It then records one result, holding
 * either the fit statistics or an error code, and on success may store the calibration to a file.
 * The grid geometry lives in sqSize, sqPitch and sqPixelArea alongside calType: choosing a preset
 * through TargetSize writes all three values, while setting any one of them directly marks the
 * type Custom.
 */
using System;
using System.ComponentModel;
using Ralvenia.Common.Core.Util;
using ObmeRel.Tools.Wrappers.Serialization;
using ObmeRel;

namespace ObmeRel.Tools.Wrappers
{
	[Browsable(false)]
	public class CalibrationTargetFinder : VisionToolBase, IVisionTool, IDisposable
	{
		[Browsable(false)]
		public ResultObject Result
		{
			get
			{
				return this.oResult;
			}
			set
			{
				this.oResult = value;
			}
		}

		[Browsable(false)]
		public VsResultType ShowResults { get; set; }

		[Browsable(false)]
		public int MaxResults { get; set; }

		[Browsable(false)]
		public global::System.Collections.ArrayList RelativeToolList
		{
			get
			{
				return new global::System.Collections.ArrayList();
			}
		}

		[Browsable(false)]
		public bool IsComplete
		{
			get
			{
				return this.oIsComplete;
			}
			set
			{
				this.oIsComplete = value;
			}
		}

		public float Width { get; set; }

		public float Height { get; set; }

		/// <summary>
		/// The angle is fixed at zero, and writes to it are discarded.
		/// </summary>
		[Browsable(false)]
		public override float Angle
		{
			get
			{
				return 0f;
			}
			set
			{
			}
		}

		[Browsable(true)]
		[Description("The color to use when rendering the result markers")]
		[Category("5. Results Settings")]
		[DefaultValue(ResultColor.Green)]
		public ResultColor ResultDisplayColor { get; set; }

		[Browsable(true)]
		[Description("The scale for the size of the result")]
		[Category("5. Results Settings")]
		[DefaultValue(0)]
		public double ResultDisplayScale { get; set; }

		/// <summary>
		/// Like Angle, the offsets, inspection limits and ResultOnNotFound below always read as
		/// zero or false and ignore writes.
		/// </summary>
		[Browsable(false)]
		public float OffsetX
		{
			get
			{
				return 0f;
			}
			set
			{
			}
		}

		[Browsable(false)]
		public float OffsetY
		{
			get
			{
				return 0f;
			}
			set
			{
			}
		}

		[Browsable(false)]
		public float OffsetAngle
		{
			get
			{
				return 0f;
			}
			set
			{
			}
		}

		[Browsable(false)]
		public float InspectMin
		{
			get
			{
				return 0f;
			}
			set
			{
			}
		}

		[Browsable(false)]
		public float InspectMax
		{
			get
			{
				return 0f;
			}
			set
			{
			}
		}

		[Browsable(false)]
		public bool ResultOnNotFound
		{
			get
			{
				return false;
			}
			set
			{
			}
		}

		public int Threshold { get; set; }

		public bool IsGridDark { get; set; }

		/// <summary>
		/// This setter and the two below switch calType to Custom on every write, even when the new
		/// value equals a preset's value; InitTool later maps matching values back to a preset.
		/// </summary>
		public int SquarePixelArea
		{
			get
			{
				return this.sqPixelArea;
			}
			set
			{
				this.sqPixelArea = value;
				this.calType = CalibrationTargetFinder.TargetType.Custom;
			}
		}

		public double SquarePitch
		{
			get
			{
				return this.sqPitch;
			}
			set
			{
				this.sqPitch = value;
				this.calType = CalibrationTargetFinder.TargetType.Custom;
			}
		}

		public double SquareSize
		{
			get
			{
				return this.sqSize;
			}
			set
			{
				this.sqSize = value;
				this.calType = CalibrationTargetFinder.TargetType.Custom;
			}
		}

		public float FilterDistFraction { get; set; }

		public string CalibrationOutputFile { get; set; }

		/// <summary>
		/// A write overwrites all three geometry fields, e.g. Medium gives size 10, pitch 15 and
		/// pixel area 50. The setter never assigns calType itself, and Custom leaves everything
		/// unchanged.
		/// </summary>
		[SerializationVisibility(false)]
		public CalibrationTargetFinder.TargetType TargetSize
		{
			get
			{
				return this.calType;
			}
			set
			{
				switch (value)
				{
				case CalibrationTargetFinder.TargetType.Small:
					this.sqSize = 5.0;
					this.sqPitch = 7.5;
					this.sqPixelArea = 50;
					return;
				case CalibrationTargetFinder.TargetType.Medium:
					this.sqSize = 10.0;
					this.sqPitch = 15.0;
					this.sqPixelArea = 50;
					return;
				case CalibrationTargetFinder.TargetType.Large:
					this.sqSize = 20.0;
					this.sqPitch = 30.0;
					this.sqPixelArea = 50;
					return;
				default:
					return;
				}
			}
		}

		/// <summary>
		/// The field initializers already give the Large geometry (20, 30, 50); the constructor
		/// only adds the detection and display defaults.
		/// </summary>
		public CalibrationTargetFinder()
		{
			this.Threshold = 50;
			this.IsGridDark = true;
			this.FilterDistFraction = 20f;
			this.CalibrationOutputFile = string.Empty;
			this.ResultDisplayScale = 1.0;
		}

		/// <summary>
		/// Binds the engine to this camera's image. Until this runs, targetCalibrate is null and
		/// Doit cannot work.
		/// </summary>
		public override void InitializeHandles(ObmeRel.System.VisionSystem visionSystem, Ralvenia.Common.Core.Logging.ILogService logService, int cameraNumber)
		{
			base.InitializeHandles(visionSystem, logService, cameraNumber);
			this.CameraNumber = cameraNumber;
			this.oResult.Results = new global::System.Collections.ArrayList();
			ObmeRel.CamImage imageHandle = this.CameraImage.ImageHandle;
			this.targetCalibrate = new ObmeRel.TargetCalibrate(imageHandle.oCamImage);
		}

		/// <summary>
		/// Tries the presets in the order Large, Medium, Small, applying each one through
		/// TargetSize and comparing it with the saved values. For example, a saved 10/15/50 fails
		/// Large but matches Medium, so calType becomes Medium. If no preset matches, the saved
		/// values are restored through the setters, which leaves calType as Custom. The method
		/// always returns 0.
		/// </summary>
		public int InitTool()
		{
			double savedSize = this.sqSize;
			double savedPitch = this.sqPitch;
			int savedPixelArea = this.sqPixelArea;
			bool presetMatched = false;
			foreach (CalibrationTargetFinder.TargetType targetType in new CalibrationTargetFinder.TargetType[]
			{
				CalibrationTargetFinder.TargetType.Large,
				CalibrationTargetFinder.TargetType.Medium,
				CalibrationTargetFinder.TargetType.Small
			})
			{
				this.TargetSize = targetType;
				// An exact floating-point comparison is enough here, because the preset values are
				// exact literals assigned unchanged.
				if (savedSize == this.SquareSize && savedPitch == this.SquarePitch && savedPixelArea == this.SquarePixelArea)
				{
					this.calType = targetType;
					presetMatched = true;
					break;
				}
			}
			if (!presetMatched)
			{
				this.SquareSize = savedSize;
				this.SquarePitch = savedPitch;
				this.SquarePixelArea = savedPixelArea;
			}
			return 0;
		}

		public void InitToolProperties()
		{
			VisionToolUtils.InitializeRectangularRoi(this, this.HardwareCamera);
			this.ShowResults = VsResultType.POINT;
			this.ResultDisplayColor = ResultColor.Gold;
			this.ResultDisplayScale = 1.0;
		}

		/// <summary>
		/// Clearing IsComplete makes the next Doit run the calibration again instead of returning
		/// the cached code.
		/// </summary>
		public int ClearLinks(OperationMode Mode)
		{
			this.IsComplete = false;
			return 0;
		}

		public int ClearRelTool(IVisionTool vsTool)
		{
			return 0;
		}

		public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
		{
			// Once complete, Doit returns the stored code without touching the results or the
			// image.
			if (this.IsComplete)
			{
				return this.oLastResult;
			}
			// Clearing the list keeps exactly one result per run.
			this.oResult.Results.Clear();
			ObmeRel.CamImage imageHandle = this.CameraImage.ImageHandle;
			// This runs on the same camera image before the grid search.
			new Calibrate(imageHandle.oCamImage, 0).DoIt();
			// The search rectangle is centred on XPos/YPos and sized by Width and Height.
			vbVsToolRect tToolRect = default(vbVsToolRect);
			tToolRect.dCenter = new double[2];
			tToolRect.dCenter[0] = this.XPos;
			tToolRect.dCenter[1] = this.YPos;
			tToolRect.dWidth = this.Width;
			tToolRect.dHeight = this.Height;
			this.targetCalibrate.iThreshold = this.Threshold;
			this.targetCalibrate.yDarkSquares = NumberUtils.ConvertToInteger(this.IsGridDark);
			// SquarePixelArea becomes the engine's minimum blob area.
			this.targetCalibrate.iMinBlobArea = this.SquarePixelArea;
			this.targetCalibrate.tToolRect = tToolRect;
			this.targetCalibrate.dSquareSize = this.SquareSize;
			this.targetCalibrate.dSquareSpacing = this.SquarePitch;
			this.targetCalibrate.dFilterDistFraction = this.FilterDistFraction;
			this.targetCalibrate.yDrawGraphics = NumberUtils.ConvertToInteger(true);
			// A return of zero from SquaresCalibrate is treated as success.
			if (this.targetCalibrate.SquaresCalibrate() == 0)
			{
				this.Log("RMS = " + this.targetCalibrate.RMS.ToString(global::System.Globalization.CultureInfo.InvariantCulture), false);
				this.Log("MaxError = " + this.targetCalibrate.MaxError.ToString(global::System.Globalization.CultureInfo.InvariantCulture), false);
				this.Log("Number Corners Found = " + this.targetCalibrate.NumCornersFound.ToString(global::System.Globalization.CultureInfo.InvariantCulture), false);
				this.Log("Number Corners Used = " + this.targetCalibrate.NumCornersUsed.ToString(global::System.Globalization.CultureInfo.InvariantCulture), false);
				VisionResult visionResult = new VisionResult();
				visionResult.InspectStatus = NumberUtils.ConvertToInteger(true);
				visionResult.ObjectErrorCode = 0;
				// sData holds, in order: RMS, MaxError, corners found and corners used.
				visionResult.sData = new float[4];
				visionResult.sData[0] = (float)this.targetCalibrate.RMS;
				visionResult.sData[1] = (float)this.targetCalibrate.MaxError;
				visionResult.sData[2] = (float)this.targetCalibrate.NumCornersFound;
				visionResult.sData[3] = (float)this.targetCalibrate.NumCornersUsed;
				this.Result.Results.Add(visionResult);
				// The file is written only after a successful calibration.
				this.SaveCalibrationResults(imageHandle);
			}
			else
			{
				VisionResult visionResult2 = new VisionResult();
				visionResult2.InspectStatus = NumberUtils.ConvertToInteger(true);
				// A failure still adds one result, with error code -4024 and no sData.
				visionResult2.ObjectErrorCode = -4024;
				this.Result.Results.Add(visionResult2);
				this.Log("Calibration Failed: " + visionResult2.ObjectErrorCodeString, false);
			}
			// The return code comes from the ResultObject and is kept for the IsComplete shortcut;
			// Doit does not set IsComplete itself.
			this.oLastResult = this.oResult.ResultErrorCode;
			return this.oLastResult;
		}

		/// <summary>
		/// A null or empty output path skips saving.
		/// </summary>
		private void SaveCalibrationResults(ObmeRel.CamImage camImage)
		{
			string calibrationOutputFile = this.CalibrationOutputFile;
			if (string.IsNullOrEmpty(calibrationOutputFile))
			{
				return;
			}
			new CalibLoadStore().SaveCalib(camImage.oCamImage, calibrationOutputFile);
		}

		/// <summary>
		/// The clone gets fresh handles on the same vision system and camera. TargetSize is copied
		/// first and the three explicit square values after it, so the clone's geometry equals the
		/// source's even when the source used custom values.
		/// </summary>
		public IVisionTool Clone()
		{
			CalibrationTargetFinder calibrationTargetFinder = new CalibrationTargetFinder();
			calibrationTargetFinder.InitializeHandles(this.VisionSystem, this.LogService, this.CameraNumber);
			calibrationTargetFinder.InitTool();
			calibrationTargetFinder.TargetSize = this.TargetSize;
			calibrationTargetFinder.SquarePixelArea = this.SquarePixelArea;
			calibrationTargetFinder.SquarePitch = this.SquarePitch;
			calibrationTargetFinder.SquareSize = this.SquareSize;
			calibrationTargetFinder.Threshold = this.Threshold;
			calibrationTargetFinder.IsGridDark = this.IsGridDark;
			calibrationTargetFinder.FilterDistFraction = this.FilterDistFraction;
			calibrationTargetFinder.CalibrationOutputFile = this.CalibrationOutputFile;
			calibrationTargetFinder.Width = this.Width;
			calibrationTargetFinder.Height = this.Height;
			calibrationTargetFinder.XPos = this.XPos;
			calibrationTargetFinder.YPos = this.YPos;
			calibrationTargetFinder.ResultDisplayColor = this.ResultDisplayColor;
			calibrationTargetFinder.ResultDisplayScale = this.ResultDisplayScale;
			return calibrationTargetFinder;
		}

		/// <summary>
		/// The engine is created in InitializeHandles and reused by every Doit.
		/// </summary>
		private ObmeRel.TargetCalibrate targetCalibrate;

		/// <summary>
		/// The Results list inside this object is replaced in InitializeHandles and cleared at the
		/// start of each run.
		/// </summary>
		private ResultObject oResult = new ResultObject();

		private bool oIsComplete;

		/// <summary>
		/// This is the last code returned by Doit, replayed while IsComplete is true.
		/// </summary>
		private int oLastResult;

		/// <summary>
		/// The default type matches the default geometry below.
		/// </summary>
		private CalibrationTargetFinder.TargetType calType = CalibrationTargetFinder.TargetType.Large;

		private double sqSize = 20.0;

		private double sqPitch = 30.0;

		private int sqPixelArea = 50;

		/// <summary>
		/// Custom is set only by the square setters or by InitTool finding no matching preset.
		/// </summary>
		public enum TargetType
		{
			Small,
			Medium,
			Large,
			Custom
		}
	}
}
