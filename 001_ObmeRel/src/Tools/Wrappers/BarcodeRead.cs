/*
 * Reads barcodes from a rectangular grayscale patch of the camera image with the ZXing reader and
 * turns each decoded code into a vision result that carries its text, format and position. Doit
 * runs once per cycle: it clears old results, asks the base class for the locations to search,
 * passing the linked relative tool, and calls DoItInternal for each location. DoItInternal appends
 * its results to the shared Result list. IsComplete blocks repeat runs until ClearLinks resets it.
 * The formats searched come from the boolean settings, and the constructor turns all of them on.
 */
using Emgu.CV;
using Ralvenia.Common.Core.Logging;
using ObmeRel.Camera;
using ObmeRel.System;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using ZXing;

namespace ObmeRel.Tools.Wrappers
{
	public class BarcodeRead : VisionToolBase, IVisionTool, IDisposable
	{
		/// <summary>
		/// Slot 0 of a result's sData array is where DoItInternal stores the decoded barcode format
		/// as a number.
		/// </summary>
		private const int specialData_BarcodeFormat = 0;

		/// <summary>
		/// Linked tool passed to the location lookup in Doit; it is kept as a reference, exposed by
		/// name through RelativeToolName, and stays null when no link is set.
		/// </summary>
		private IVisionTool relativeVisionTool;

		/// <summary>
		/// Width and Height give the size of the search rectangle at each location; DoItInternal
		/// copies them before the bounds check takes them by reference, so the stored values are
		/// not changed by it.
		/// </summary>
		[Description("Width of Tool")]
		[Category("2. Region Of Interest")]
		[DefaultValue(0)]
		public float Width
		{
			get;
			set;
		}

		[Description("Height of Tool")]
		[Category("2. Region Of Interest")]
		[DefaultValue(0)]
		public float Height
		{
			get;
			set;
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
				relativeVisionTool = GetRelativeTool(value);
			}
		}

		/// <summary>
		/// Doit sets this after a full pass and ClearLinks clears it; while it is true, Doit
		/// returns at once without reading again.
		/// </summary>
		[Browsable(false)]
		public bool IsComplete
		{
			get;
			set;
		}

		[Browsable(false)]
		public ResultObject Result
		{
			get
			{
				return oResult;
			}
			set
			{
				oResult = value;
			}
		}

		/// <summary>
		/// Like the angle, offsets and maximum result count below, the inspection limits always
		/// read zero and any assigned value is discarded.
		/// </summary>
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

		/// <summary>
		/// Built fresh on each read; it holds zero tools, or one tool when a relative tool is
		/// linked.
		/// </summary>
		[Browsable(false)]
		public ArrayList RelativeToolList
		{
			get
			{
				ArrayList arrayList = new ArrayList();
				if (relativeVisionTool != null)
				{
					arrayList.Add(relativeVisionTool);
				}
				return arrayList;
			}
		}

		[Description("Show Result Graphics")]
		[Category("5. Results Settings")]
		public VsResultType ShowResults { get; set; }

		[Browsable(true)]
		[Description("The color to use when rendering the result markers")]
		[Category("5. Results Settings")]
		[DefaultValue(0)]
		public ResultColor ResultDisplayColor { get; set; }

		[Browsable(true)]
		[Description("Show the barcode text as a result in the image")]
		[Category("5. Results Settings")]
		public bool ShowBarcodeText { get; set; }

		[Browsable(true)]
		[Description("The font size of the barcode displayed in the image")]
		[Category("5. Results Settings")]
		public int ResultFontSize { get; set; }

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
		public int MaxResults
		{
			get
			{
				return 0;
			}
			set
			{
			}
		}

		/// <summary>
		/// There is no setter, and the value is always false.
		/// </summary>
		[Browsable(false)]
		public bool ResultOnNotFound
		{
			get
			{
				return false;
			}
		}

		[Browsable(false)]
		public override VsResultType ResultType
		{
			get;
			protected set;
		}

		[Description("Find All")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool FindAll
		{
			get;
			set;
		}

		[Description("Inspect for Codabar")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool Codabar
		{
			get;
			set;
		}

		[Description("Inspect for Code39")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool Code39
		{
			get;
			set;
		}

		[Description("Inspect for Code93")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool Code93
		{
			get;
			set;
		}

		[Description("Inspect for Code128")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool Code128
		{
			get;
			set;
		}

		[Description("Inspect for DataMatrix")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool DataMatrix
		{
			get;
			set;
		}

		[Description("Inspect for PDF-417")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool Pdf417
		{
			get;
			set;
		}

		[Description("Inspect for EAN-8")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool EAN8
		{
			get;
			set;
		}

		[Description("Inspect for EAN-13")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool EAN13
		{
			get;
			set;
		}

		[Description("Inspect for ITF")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool ITF
		{
			get;
			set;
		}

		[Description("Inspect for MaxiCode")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool MaxiCode
		{
			get;
			set;
		}

		[Description("Inspect for AZTEC")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool Aztec
		{
			get;
			set;
		}

		[Description("Inspect for QRCode")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool QRCode
		{
			get;
			set;
		}

		[Description("Inspect for RSS-14")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool RSS14
		{
			get;
			set;
		}

		[Description("Inspect for UPC-A")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool UPCA
		{
			get;
			set;
		}

		[Description("Inspect for UPC-E")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool UPCE
		{
			get;
			set;
		}

		[Description("Inspect for UPC EAN Extensions")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool UPCEANExtensions
		{
			get;
			set;
		}

		[Description("Inspect for IMB")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool IMB
		{
			get;
			set;
		}

		[Description("Inspect for PharmaCode")]
		[Category("4. Inspection Settings")]
		[DefaultValue(0)]
		public bool PharmaCode
		{
			get;
			set;
		}

		/// <summary>
		/// The modes and the remote flag are only passed to the location lookup; every path returns
		/// 0.
		/// </summary>
		public int Doit(OperationMode oMode, ReturnMode rMode, bool isRemote)
		{
			if (IsComplete)
			{
				return 0;
			}
			// Results are cleared before the self-link check, so a tool linked to itself ends with
			// an empty list and stays not complete.
			Result.Results.Clear();
			if (relativeVisionTool == this)
			{
				return 0;
			}
			// Fills parallel arrays with one entry per location to search: position, angle, object
			// ID and result index. The last output is not needed here.
			GetLocationsToExecute(oMode, isRemote, relativeVisionTool, out var xPositions, out var yPositions, out var angles, out var objectIds, out var resultIndices, out var _);
			for (int i = 0; i < xPositions.Length; i++)
			{
				double x = xPositions[i];
				double y = yPositions[i];
				double angle = angles[i];
				int objectID = objectIds[i];
				int resultIndex = resultIndices[i];
				DoItInternal(objectID, resultIndex, x, y, angle);
			}
			IsComplete = true;
			return 0;
		}

		/// <summary>
		/// Reads codes in one rectangle placed at (x, y) and appends the results for that location.
		/// Nothing is added when the rectangle fails the bounds check, no format is enabled, or
		/// nothing decodes.
		/// </summary>
		private void DoItInternal(int objectID, int resultIndex, double x, double y, double angle)
		{
			Bitmap image = null;
			Mat mat = null;
			try
			{
				double roiX = x;
				double roiY = y;
				double width = Width;
				double height = Height;
				// The bounds check may adjust the copied position and size by reference against
				// the camera; a false result skips the read.
				if (VisionToolUtils.CheckRectangularRoiBounds(HardwareCamera, ref roiX, ref roiY, angle, ref width, ref height))
				{
					// x2 and y2 give where the extracted patch starts in the full image, and later
					// map decoded points back to image pixels.
					image = CameraImage.ExtractGrayscaleImage(roiX, roiY, width, height, out var x2, out var y2);
					BarcodeReader barcodeReader = new BarcodeReader();
					// AutoRotate and TryHarder make the reader try more orientations and spend
					// more effort, while light-on-dark inverted codes are not tried and Code 39 is
					// read in full ASCII mode.
					barcodeReader.AutoRotate = true;
					barcodeReader.Options.TryInverted = false;
					barcodeReader.Options.TryHarder = true;
					barcodeReader.Options.PureBarcode = false;
					barcodeReader.Options.UseCode39ExtendedMode = true;
					barcodeReader.Options.PossibleFormats = GetFormats();
					Result[] decoded = new Result[0];
					// With no format enabled the reader is never called, and decoded stays empty.
					if (barcodeReader.Options.PossibleFormats.Any())
					{
						if (FindAll)
						{
							// DecodeMultiple can return null when nothing is found, so null
							// becomes an empty array.
							decoded = barcodeReader.DecodeMultiple(image);
							if (decoded == null)
							{
								decoded = new Result[0];
							}
						}
						else
						{
							// Single mode yields at most one code.
							Result result = barcodeReader.Decode(image);
							if (result != null)
							{
								decoded = new Result[1]
								{
									result
								};
							}
							else
							{
								decoded = new Result[0];
							}
						}
					}
					List<VisionResult> list = new List<VisionResult>();
					foreach (Result barcode in decoded)
					{
						VisionResult visionResult = new VisionResult();
						visionResult.sData = new float[1];
						visionResult.iData = new int[1];
						// The format enum is stored as its integer value in the float slot.
						visionResult.sData[0] = (int)barcode.BarcodeFormat;
						// Every decoded code counts as a pass with no error code, and its text
						// goes into both the error string and the string data.
						visionResult.InspectStatus = 0;
						visionResult.ObjectErrorCode = 0;
						visionResult.ObjectErrorCodeString = barcode.Text;
						visionResult.vsStringData = barcode.Text;
						visionResult.ObjectIndex = resultIndex;
						visionResult.ObjectID = objectID;
						// Two result points come from one-dimensional codes at both ends of a scan
						// line; their midpoint is the code centre. For example, points at 10 and
						// 50 in x give 30, and a patch origin of 200 gives pixel 230 before
						// conversion to millimetres. The patch rows run down from its top row y2,
						// so the row is turned into the image's y, which runs up.
						if (barcode.ResultPoints.Length == 2)
						{
							float midX = (barcode.ResultPoints[0].X + barcode.ResultPoints[1].X) / 2f;
							float midY = (barcode.ResultPoints[0].Y + barcode.ResultPoints[1].Y) / 2f;
							double[] pixelCentre = new double[2]
							{
								midX + x2,
								HardwareCamera.Information.FrameHeight - 1 - (midY + y2)
							};
							double[] mmCentre = new double[2];
							// The centre pixel is converted to millimetres through the camera
							// image handle.
							CameraImage.ImageHandle.PixelToMM(pixelCentre, ref mmCentre);
							visionResult.Xpos = mmCentre[0];
							visionResult.Ypos = mmCentre[1];
							visionResult.Theta = 0.0;
						}
						else
						{
							// Codes that report other than two points, such as QR codes with three
							// or more, take the search location itself as their position instead
							// of a measured centre.
							visionResult.Xpos = x;
							visionResult.Ypos = y;
							visionResult.Theta = 0.0;
						}
						list.Add(visionResult);
					}
					if (list.Any())
					{
						// Ordered by Ypos with the largest first: codes at Ypos 12.5, 3.0 and 8.0
						// are added as 12.5, 8.0, 3.0. The sort is per location, so results from
						// different locations stay in location order.
						VisionResult[] sortedResults = list.OrderByDescending((VisionResult r) => r.Ypos).ToArray();
						Result.Results.AddRange(sortedResults);
					}
				}
			}
			finally
			{
				mat?.Dispose();
				// The extracted patch is released even when decoding throws.
				image?.Dispose();
			}
		}

		/// <summary>
		/// Builds the reader's format list from the enabled flags in a fixed order; an empty array
		/// means nothing is searched.
		/// </summary>
		private BarcodeFormat[] GetFormats()
		{
			List<BarcodeFormat> list = new List<BarcodeFormat>();
			if (Codabar)
			{
				list.Add(BarcodeFormat.CODABAR);
			}
			if (Code39)
			{
				list.Add(BarcodeFormat.CODE_39);
			}
			if (Code93)
			{
				list.Add(BarcodeFormat.CODE_93);
			}
			if (Code128)
			{
				list.Add(BarcodeFormat.CODE_128);
			}
			if (DataMatrix)
			{
				list.Add(BarcodeFormat.DATA_MATRIX);
			}
			if (Pdf417)
			{
				list.Add(BarcodeFormat.PDF_417);
			}
			if (EAN8)
			{
				list.Add(BarcodeFormat.EAN_8);
			}
			if (EAN13)
			{
				list.Add(BarcodeFormat.EAN_13);
			}
			if (ITF)
			{
				list.Add(BarcodeFormat.ITF);
			}
			if (MaxiCode)
			{
				list.Add(BarcodeFormat.MAXICODE);
			}
			if (Aztec)
			{
				list.Add(BarcodeFormat.AZTEC);
			}
			if (QRCode)
			{
				list.Add(BarcodeFormat.QR_CODE);
			}
			if (RSS14)
			{
				list.Add(BarcodeFormat.RSS_14);
			}
			if (UPCA)
			{
				list.Add(BarcodeFormat.UPC_A);
			}
			if (UPCE)
			{
				list.Add(BarcodeFormat.UPC_E);
			}
			if (UPCEANExtensions)
			{
				list.Add(BarcodeFormat.UPC_EAN_EXTENSION);
			}
			if (IMB)
			{
				list.Add(BarcodeFormat.IMB);
			}
			if (PharmaCode)
			{
				list.Add(BarcodeFormat.PHARMA_CODE);
			}
			return list.ToArray();
		}

		/// <summary>
		/// Resets IsComplete so that the next Doit reads again; the mode is ignored.
		/// </summary>
		public int ClearLinks(OperationMode Mode)
		{
			IsComplete = false;
			return 0;
		}

		public int ClearRelTool(IVisionTool vsTool)
		{
			return 0;
		}

		/// <summary>
		/// The result list is replaced after the base setup, which drops any results held from
		/// before.
		/// </summary>
		public override void InitializeHandles(VisionSystem visionSystem, ILogService logService, int cameraNumber)
		{
			base.InitializeHandles(visionSystem, logService, cameraNumber);
			Result.Results = new ArrayList();
		}

		public int InitTool()
		{
			return 0;
		}

		/// <summary>
		/// Sets gold point markers as the display defaults and has the shared helper set up the
		/// search rectangle from the camera.
		/// </summary>
		public void InitToolProperties()
		{
			ResultDisplayColor = ResultColor.Gold;
			ShowResults = VsResultType.POINT;
			VisionToolUtils.InitializeRectangularRoi(this, HardwareCamera);
		}

		protected override void InitializeToolResultsDisplay()
		{
			ToolDisplayResults = VisionToolUtils.ToBitValue(0);
		}

		protected override void Dispose(bool disposing)
		{
		}

		/// <summary>
		/// The new tool is set up on the same vision system, log and camera before settings are
		/// copied. The link is copied by name, so the setter looks the tool up again. Results and
		/// IsComplete are not copied, so the clone starts fresh.
		/// </summary>
		public IVisionTool Clone()
		{
			BarcodeRead barcodeRead = new BarcodeRead();
			barcodeRead.InitializeHandles(VisionSystem, LogService, CameraNumber);
			barcodeRead.InitTool();
			barcodeRead.Name = Name;
			barcodeRead.Height = Height;
			barcodeRead.Width = Width;
			barcodeRead.XPos = XPos;
			barcodeRead.YPos = YPos;
			barcodeRead.Angle = Angle;
			barcodeRead.RelativeToolName = RelativeToolName;
			barcodeRead.Codabar = Codabar;
			barcodeRead.Code39 = Code39;
			barcodeRead.Code93 = Code93;
			barcodeRead.Code128 = Code128;
			barcodeRead.DataMatrix = DataMatrix;
			barcodeRead.Pdf417 = Pdf417;
			barcodeRead.EAN8 = EAN8;
			barcodeRead.EAN13 = EAN13;
			barcodeRead.ITF = ITF;
			barcodeRead.MaxiCode = MaxiCode;
			barcodeRead.QRCode = QRCode;
			barcodeRead.Aztec = Aztec;
			barcodeRead.RSS14 = RSS14;
			barcodeRead.UPCA = UPCA;
			barcodeRead.UPCE = UPCE;
			barcodeRead.UPCEANExtensions = UPCEANExtensions;
			barcodeRead.IMB = IMB;
			barcodeRead.PharmaCode = PharmaCode;
			barcodeRead.FindAll = FindAll;
			barcodeRead.Aztec = Aztec;
			barcodeRead.ResultDisplayColor = ResultDisplayColor;
			barcodeRead.ResultFontSize = ResultFontSize;
			barcodeRead.ShowBarcodeText = ShowBarcodeText;
			barcodeRead.ShowResults = ShowResults;
			return barcodeRead;
		}

		/// <summary>
		/// Backing store for Result, created with the object so that Result can be used in the
		/// constructor.
		/// </summary>
		private ResultObject oResult = new ResultObject();

		/// <summary>
		/// Uses a Mat image buffer, draws no tool shape and starts with every barcode format
		/// enabled, so GetFormats returns all eighteen formats until some are switched off.
		/// </summary>
		public BarcodeRead()
		{
			base.ImageBufferAccessType = Camera.ImageBufferType.Mat;
			ToolShape = Shape.None;
			ResultType = VsResultType.NONE;
			Result.Results = new ArrayList();
			Codabar = true;
			Code39 = true;
			Code93 = true;
			Code128 = true;
			DataMatrix = true;
			Pdf417 = true;
			EAN8 = true;
			EAN13 = true;
			ITF = true;
			MaxiCode = true;
			QRCode = true;
			Aztec = true;
			RSS14 = true;
			UPCA = true;
			UPCE = true;
			UPCEANExtensions = true;
			IMB = true;
			PharmaCode = true;
			ShowBarcodeText = true;
			ResultFontSize = 20;
		}
	}
}
