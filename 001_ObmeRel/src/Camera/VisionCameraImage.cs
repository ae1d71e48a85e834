using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text;
using ObmeRel;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Ralvenia.Common.Core.Util;
using ObmeRel.Camera.Extraction;
using ObmeRel.Camera.Generator;
using ObmeRel.System;
using ObmeRel.Tools;
using ObmeRel.Tools.Wrappers;
using ObmeRel.Utils;

namespace ObmeRel.Camera
{
	/// <summary>
	/// Abstract class that represents an image in Vision.
	/// </summary>
	public abstract partial class VisionCameraImage : IDisposable
	{
		/* Encapsulates */
		private CameraDevice cameraDevice;
		private readonly ImageGeneratorHelper imageGeneratorHelper;
		private ImageHelper imageHelper;

		/// <summary>
		/// The vision execution context associated with this image.
		/// </summary>
		private VisionExecutionManager ExecutionContext
		{
			get { return VisionSystem.ExecutionManager; }
		}

		/// <summary>
		/// The vision system object that owns this image.
		/// </summary>
		internal VisionSystem VisionSystem { get; private set; }

		/// <summary>
		/// Represents the current contents of the image buffers.
		/// </summary>
		public ImageBufferType ImageBufferContents { get; private set; }

		/// <summary>
		/// Indicates if the VIS 4 image data buffer has been populated.
		/// </summary>
		public bool IsVis4BufferPopulated
		{
			// ImageBufferContents is a flag set; this is true whenever the Vis4 bit is set,
			// whatever else is set alongside it.
			get { return ((ImageBufferContents & ImageBufferType.Vis4) == ImageBufferType.Vis4); }
		}

		/// <summary>
		/// Indicates if the Mat image data buffer has been populated.
		/// </summary>
		public bool IsMatBufferPopulated
		{
			get { return ((ImageBufferContents & ImageBufferType.Mat) == ImageBufferType.Mat); }
		}

		/// <summary>
		/// The main Vision image buffer. This may or may not be actual image data.
		/// </summary>
		public CamImage ImageHandle { get; protected set; }

		/// <summary>
		/// A Vision image buffer dedicated for use in threshold operations.
		/// </summary>
		public CamImage ThresholdBufferImage { get; protected set; }

		/// <summary>
		/// The EMGU CV Mat buffer is lazily populated and may or may not be valid. On GigE and other
		/// providers without direct access to the buffer, this will be left null. 
		/// </summary>
		public Mat ImageHandleMat { get; protected set; }

		/// <summary>
		/// The associated camera object.
		/// </summary>
		public CameraDevice Camera
		{
			get { return cameraDevice; }

			protected set
			{
				cameraDevice = value;
				imageHelper = new ImageHelper(cameraDevice);
			}
		}

		/// <summary>
		/// The threshold currently active image threshold.
		/// </summary>
		public int Threshold { get; protected set; }

		/// <summary>
		/// The constructor.
		/// </summary>
		/// <param name="visionSystem">The Vision system associated with this image.</param>
		protected VisionCameraImage(VisionSystem visionSystem)
		{
			this.VisionSystem = visionSystem;
			this.imageGeneratorHelper = new ImageGeneratorHelper(this);
		}

		/// <summary>
		/// Executes the hardware acquistion callback specific to the associated provider.
		/// </summary>
		/// <param name="fillBuffers">Optional argument indicating that the ImageHandle and ImageHandleMat should be filled during this call.</param>
		public void AcquireImage(bool fillBuffers = true)
		{
			// Providers whose devices set CanAcquire to false, such as the emulation and empty
			// cameras, return here without touching either buffer or ImageBufferContents.
			if (!Camera.CanAcquire)
			{
				return;
			}
			
			// The flags are cleared before acquiring, so a failure partway through leaves both
			// buffers marked stale rather than falsely populated.
			Func<IImageExtractor> action = delegate
			{
				// clear existing image buffers
				ImageBufferContents = ImageBufferType.None;

				// acquire the image
				AcquireImageInternal();

				// optionally fill the buffer directly during this call by converting the Vis4 buffer to the Mat buffer
				/* This is important for providers where the actual buffer is being dereferenced
				 * as opposed referenced, or there is a lot of operation being done on the buffers
				 * before usage. If we were to fill it on-the-fly in the picture operations like circle fit 
				 * then everytime the buffers are being edited it would trigger another image conversion. */
				if (fillBuffers)
				{
					// Vis4 is converted before Mat because the Mat buffer is built from the
					// freshly acquired data; both flags are set only after both conversions
					// finish.
					UpdateVis4BufferInternal();
					UpdateMatBufferInternal();
					ImageBufferContents = ImageBufferType.Vis4 | ImageBufferType.Mat;
				}

				// mark the image as being modified
				return new ImageExtractorDefault(this, false);
			};

			// RunAction either queues this on the execution context or, when already inside it,
			// runs it inline on the current thread.
			RunAction(action);
		}

		/// <summary>
		/// Ensures that the image buffer data is converted into Vis4 image buffer.
		/// </summary>
		/// <remarks>Note: this call is lazy and will only convert the data once per image acquistion.</remarks>
		public void UpdateVis4Buffer()
		{
			// The check runs outside the execution context, so the conversion happens at most once
			// until the next AcquireImage clears the flags.
			if (IsVis4BufferPopulated)
			{
				return;
			}

			Action action = delegate
			{
				UpdateVis4BufferInternal();
				// The Vis4 bit is OR-ed in so that an existing Mat bit survives.
				ImageBufferContents |= ImageBufferType.Vis4;
			};

			RunAction(action);
		}

		/// <summary>
		/// Ensures that the image buffer data is converted into the Mat image buffer.
		/// </summary>
		/// <remarks>Note: this call is lazy and will only convert the data once per image acquistion.</remarks>
		public void UpdateMatBuffer()
		{
			if (IsMatBufferPopulated)
			{
				return;
			}

			Action action = delegate
			{
				UpdateMatBufferInternal();
				ImageBufferContents |= ImageBufferType.Mat;
			};

			RunAction(action);
		}

		/// <summary>
		/// Clears the image buffers with zeros.
		/// </summary>
		public void ClearImage()
		{
			Func<IImageExtractor> action = delegate
			{
				// Colour images keep separate composite, green, red and blue planes, and each one
				// has to be zeroed or stale colour data shows through.
				if (Camera.IsColor)
				{
					ImageHandle.FillColor(ImageHandle.oCamImage, 0);
					ImageHandle.FillColor(ImageHandle.oGreenImage, 0);
					ImageHandle.FillColor(ImageHandle.oRedImage, 0);
					ImageHandle.FillColor(ImageHandle.oBlueImage, 0);
				}
				else
				{
					ImageHandle.Fill(0);
				}

				// we dont bother invaliding anything on this path
				UpdateMatFromVis4();

				// After the explicit copy in UpdateMatFromVis4 both buffers hold the same zeroed
				// image, so both flags can be set together.
				ImageBufferContents = ImageBufferType.Vis4 | ImageBufferType.Mat;

				return new ImageExtractorDefault(this, false);
			};

			RunAction(action);
		}

		/// <summary>
		/// Saves the image to file. 
		/// </summary>
		/// <param name="fileName">The file name.</param>
		public void SaveToFile(string fileName)
		{
			Func<IImageExtractor> action = delegate
			{
				// The Vis4 buffer is refreshed without setting its flag, so a later
				// UpdateVis4Buffer will convert again.
				if (!IsVis4BufferPopulated)
				{
					UpdateVis4BufferInternal();
				}
				
				var ls = CreateImageSaver(fileName);
				ls.SaveImageData(ImageHandle.oCamImage);

				// Saving changes no image data, so no extractor is handed back to the execution
				// context.
				return null;
			};

			RunAction(action);
		}

		/// <summary>
		/// Loads the image from file.
		/// </summary>
		/// <param name="fileName">The file name.</param>
		public void LoadFromFile(string fileName)
		{
			Func<IImageExtractor> action = delegate
			{
				var compatibleImageFile = String.Empty;
				var wasCreated = false;

				try
				{
					// For a .jpg this writes a temporary .bmp; the finally block deletes it even
					// when loading throws.
					CheckVis4ImageCompatibility(fileName, out compatibleImageFile, out wasCreated);
					
					var imageSaver = CreateImageSaver(compatibleImageFile);
					imageSaver.LoadImageData(ImageHandle.oCamImage);

					// The file is loaded into Vis4 only, so the Mat buffer is rebuilt from it here
					// to keep the two in step.
					UpdateMatFromVis4();
					ImageBufferContents = ImageBufferType.Vis4 | ImageBufferType.Mat;
				}
				finally
				{
					if (wasCreated)
					{
						FileUtils.DeleteFile(compatibleImageFile);
					}
				}

				// We dont specifically know which image buffer is going to be used, so we assume all of them
				// but we also know that the acquisition source is going to be a file, so this buffer is not eligble
				// for GPU acceleration
				return new ImageExtractorDefault(this, false);
			};

			RunAction(action);
		}

		/// <summary>
		/// Vis4 cannot load in certain JPEG format, so convert it into a BMP instead.
		/// </summary>
		/// <param name="imageFile"></param>
		/// <param name="compatibleImageFile"></param>
		/// <param name="wasCreated"></param>
		private void CheckVis4ImageCompatibility(string imageFile, out string compatibleImageFile, out bool wasCreated)
		{
			// Only a lowercase-insensitive ".jpg" ending is converted; ".jpeg" and other names are
			// passed through unchanged.
			if (!imageFile.ToLower().EndsWith(".jpg"))
			{
				compatibleImageFile = imageFile;
				wasCreated = false;
				return;
			}

			var bitmapFile = FileUtils.GetTempFile(".bmp");

			// OpenCV decodes the JPEG here: under Mono, System.Drawing's JPEG codec fails once
			// OpenCV's native library (with its own libjpeg) is loaded.
			using (var mat = CvInvoke.Imread(imageFile, ImreadModes.Color))
			{
				CvInvoke.Imwrite(bitmapFile, mat);
			}

			compatibleImageFile = bitmapFile;
			wasCreated = true;
		}

		/// <summary>
		/// Extracts a portrait of the internal Vis4 image buffer as a grayscale bitmap.
		/// </summary>
		/// <param name="centerX">The left portion of the area of interest.</param>
		/// <param name="centerY">The top portion of the area of interest.</param>
		/// <param name="width">The width of the feature.</param>
		/// <param name="height">The height of the feature.</param>
		/// <param name="imageOriginX"></param>
		/// <param name="imageOriginY"></param>
		/// <returns></returns>
		public Bitmap ExtractGrayscaleImage(double centerX, double centerY, double width, double height, out double imageOriginX, out double imageOriginY)
		{
			// The Mat buffer is preferred when populated; otherwise the Vis4 buffer is read, which
			// is slower but always present.
			if (IsMatBufferPopulated)
			{
				return imageHelper.MatToGrayscaleBitmap(ImageHandleMat, centerX, centerY, width, height, out imageOriginX, out imageOriginY);
			}

			// Cannot use the Mat buffer due the image not being loaded in as a color image.
			return imageHelper.Vis4ToGrayscaleBitmap(ImageHandle, centerX, centerY, width, height, out imageOriginX, out imageOriginY);
		}

		/// <summary>
		/// Extracts a portrait of the threshold image as a grayscale bitmap.
		/// </summary>
		/// <param name="centerX">The left portion of the area of interest.</param>
		/// <param name="centerY">The top portion of the area of interest.</param>
		/// <param name="width">The width of the feature.</param>
		/// <param name="height">The height of the feature.</param>
		/// <param name="imageOriginX"></param>
		/// <param name="imageOriginY"></param>
		/// <returns></returns>
		public Bitmap ExtractGrayscaleThresholdImage(double centerX, double centerY, double width, double height, out double imageOriginX, out double imageOriginY)
		{
			// The threshold image is never loaded as a color image, so always use Vis4 path.
			return imageHelper.Vis4ToGrayscaleBitmap(ThresholdBufferImage, centerX, centerY, width, height, out imageOriginX, out imageOriginY);
		}

		/// <summary>
		/// Extracts a portrait of the internal Mat image buffer as a grayscale mat.
		/// </summary>
		public Mat ExtractGrayscaleMatImage(double centerX, double centerY, double width, double height, out double imageOriginX, out double imageOriginY)
		{
			if (IsMatBufferPopulated)
			{
				return imageHelper.MatToGrayscaleMat(ImageHandleMat, centerX, centerY, width, height, out imageOriginX, out imageOriginY);
			}

			// Cannot use the Mat buffer due the image not being loaded in as a color image.
			return imageHelper.Vis4ToGrayscaleMat(ImageHandle, centerX, centerY, width, height, out imageOriginX, out imageOriginY);
		}

		/// <summary>
		/// Extracts a portrait of the internal Mat image buffer as a grayscale mat.
		/// </summary>
		public Mat ExtractRotatedGrayscaleMatImage(double centerX, double centerY, double width, double height, double angle, out double actualCenterX, out double actualCenterY)
		{
			// There is no Vis4 fallback for rotated extraction, so callers must call
			// UpdateMatBuffer first or this throws.
			if (!IsMatBufferPopulated)
			{
				throw new InvalidOperationException();
			}

			return imageHelper.MatToRotatedGrayscaleMat(ImageHandleMat, centerX, centerY, width, height, angle, out actualCenterX, out actualCenterY);
		}

		/// <summary>
		/// Extracts a portrait of the internal Mat image buffer as a color mat.
		/// </summary>
		public Mat ExtractColorMatImage(double centerX, double centerY, double width, double height, out double imageOriginX, out double imageOriginY)
		{
			if (IsMatBufferPopulated)
			{
				return imageHelper.MatToColorMat(ImageHandleMat, centerX, centerY, width, height, out imageOriginX, out imageOriginY);
			}

			// Cannot use the Mat buffer due the image not being loaded in as a color image.
			return imageHelper.Vis4ToColorMat(ImageHandle, centerX, centerY, width, height, out imageOriginX, out imageOriginY);
		}

		/// <summary>
		/// Extracts a portrait of the internal Mat image buffer as a color mat.
		/// </summary>
		public Mat ExtractRotatedColorMatImage(double centerX, double centerY, double width, double height, double angle, out double actualCenterX, out double actualCenterY)
		{
			// Like the grayscale variant, this requires a populated Mat buffer and has no Vis4
			// fallback.
			if (!IsMatBufferPopulated)
			{
				throw new InvalidOperationException();
			}

			return imageHelper.MatToRotatedColorMat(ImageHandleMat, centerX, centerY, width, height, angle, out actualCenterX, out actualCenterY);
		}

		/// <summary>
		/// Extracts a portrait of the IsMatBufferPopulated image buffer as a color bitmap.
		/// </summary>
		/// <param name="centerX">The left portion of the area of interest.</param>
		/// <param name="centerY">The top portion of the area of interest.</param>
		/// <param name="width">The width of the feature.</param>
		/// <param name="height">The height of the feature.</param>
		/// <param name="imageOriginX"></param>
		/// <param name="imageOriginY"></param>
		/// <returns></returns>
		public Bitmap ExtractColorImage(double centerX, double centerY, double width, double height, out double imageOriginX, out double imageOriginY)
		{
			if (IsMatBufferPopulated)
			{
				return imageHelper.MatToColorBitmap(ImageHandleMat, centerX, centerY, width, height, out imageOriginX, out imageOriginY);
			}

			// Cannot use the Mat buffer due the image not being loaded in as a color image.
			return imageHelper.Vis4ToColorBitmap(ImageHandle, centerX, centerY, width, height, out imageOriginX, out imageOriginY);
		}

		/// <summary>
		/// When the Mat buffer is disposed and re-created, it makes sense to also update it from the Vis4 buffer, since
		/// we're already doing all those conversions.
		/// </summary>
		private void UpdateMatFromVis4()
		{
			// create a rect that has the size of the image
			var roi = CalculateFullROI(this);
			// The ROI is in millimetres and centred on the frame, taken from CalculateFullROI with
			// no margin.
			var originX = roi.dCenter[0];
			var originY = roi.dCenter[1];
			var width = roi.dWidth;
			var height = roi.dHeight;

			// dispose logically empty mat buffer
	        var oldMat = ImageHandleMat;

			// convert vis4 to mat and store the origin into the original image
			double temp1, temp2;
			ImageHandleMat = imageHelper.Vis4ToColorMat(ImageHandle, originX, originY, width, height, out temp1, out temp2);

			// The old Mat is disposed only after the replacement exists, so ImageHandleMat never
			// refers to a disposed object during the conversion. It is null when the provider
			// never made one.
			oldMat?.Dispose();
		}

		/// <summary>
		/// Copies the layer layer from the specified layer in the image to the monochrome channel.
		/// </summary>
		/// <param name="layer"></param>
		/// <returns></returns>
		public int CopyLayerToMonochrome(LayerType Layer)
		{
			// The result is captured from inside the delegate, since RunAction runs it
			// synchronously before returning.
			int retval = 0;

			Func<IImageExtractor> action = delegate
			{
				retval = CopyLayerToMonochromeInternal(Layer);
				return new ImageExtractorDefault(this, false);
			};

			RunAction(action);

			return retval;
		}

		public double[,] GetPixToMMTrans()
		{
			// The transform is read from Vis4 on every call, so it reflects the current
			// calibration rather than a cached copy.
			var info = new CamImage.CamImageInfo(this.ImageHandle.oCamImage);
			info.Inq();
			return info.dPixelToMM;
		}

		public double[,] GetMMToPixTrans()
		{
			var info = new CamImage.CamImageInfo(this.ImageHandle.oCamImage);
			info.Inq();
			return info.dMMToPixel;
		}

		public string GetImageInformation()
		{
			var camImageInfo = new CamImage.CamImageInfo(this.ImageHandle.oCamImage);
			camImageInfo.Inq();

			// format the properties into a string and return it
			var sb = new StringBuilder();
			sb.Append($"Image Size: {camImageInfo.iBufWidth} x {camImageInfo.iBufHeight};");
			sb.Append($"PixelToMM transform:;");

			// Both transforms are 3x3 homogeneous matrices, so three rows of three values are
			// written out.
			for (var index = 0; index < 3; index++)
			{
				sb.Append($"{camImageInfo.dPixelToMM[index, 0]}, {camImageInfo.dPixelToMM[index, 1]}, {camImageInfo.dPixelToMM[index, 2]};");
			}

			sb.Append("MMToPixel transform:;");

			for (var index = 0; index < 3; index++)
			{
				sb.Append($"{camImageInfo.dMMToPixel[index, 0]}, {camImageInfo.dMMToPixel[index, 1]}, {camImageInfo.dMMToPixel[index, 2]};");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Converts a given pixel (u,v) pair into a corresponding x, y point in the current machine space.
		/// </summary>
		/// <param name="pixelX"></param>
		/// <param name="pixelY"></param>
		/// <param name="x"></param>
		/// <param name="y"></param>
		public void ConvertToMM(double pixelX, double pixelY, out double x, out double y)
		{
			var source = new[] { pixelX, pixelY };
			var target = new double[2];

			// Converts using the Vis4 calibration; this needs ImageHandle to have been created
			// first.
			ImageHandle.PixelToMM(source, ref target);

			x = target[0];
			y = target[1];
		}

		/// <summary>
		/// Converts a given x, y point in the current machine space into a corresponding pixel (u,v) pair.
		/// </summary>
		/// <param name="x"></param>
		/// <param name="y"></param>
		/// <param name="pixelX"></param>
		/// <param name="pixelY"></param>
		public void ConvertToPixel(double x, double y, out double pixelX, out double pixelY)
		{
			var source = new[] { x, y };
			var target = new double[2];

			ImageHandle.MMToPixel(source, ref target);

			pixelX = target[0];
			pixelY = target[1];
		}

		public void AutoThreshold(double x, double y, double angle, double width, double height)
		{
			Func<IImageExtractor> action = delegate
			{
				OnAutoThreshold(x, y, angle, width, height);
				return null;
			};

			RunAction(action);
		}

		public void ThresholdImage(int threshold, bool invert, IVisionTool visionTool)
		{
			Func<IImageExtractor> action = delegate
			{
				return OnThresholdImage(threshold, invert, visionTool);
			};

			RunAction(action);
		}

		public void EdgeThresholdImage(int threshold, IVisionTool visionTool)
		{
			Func<IImageExtractor> action = delegate
			{
				return OnEdgeThresholdImage(threshold, visionTool);
			};

			RunAction(action);
		}

		/// <summary>
		/// Calculates a rectangle that encompasses the entire image area with a defined margin.
		/// </summary>
		public static vbVsToolRect CalculateFullROI(VisionCameraImage image, int margin = 0)
		{
			double centerX, centerY, minX, minY, maxX, maxY;

			// Frame centre in pixels, for example (320, 240) for a 640x480 frame, is mapped to
			// millimetres.
			image.ConvertToMM(image.Camera.Information.FrameWidth / 2d, image.Camera.Information.FrameHeight / 2d,
				out centerX, out centerY);

			image.ConvertToMM(0, 0, out minX, out minY);
			image.ConvertToMM(image.Camera.Information.FrameWidth, image.Camera.Information.FrameHeight, out maxX, out maxY);

			// Abs keeps the size positive when an axis is flipped in machine space. The margin is
			// subtracted once from the full width, not once per side; for example, 50 mm with a
			// margin of 2 gives 48 mm.
			var width = Math.Abs(maxX - minX) - margin;
			var height = Math.Abs(maxY - minY) - margin;

			var result = new vbVsToolRect
			{
				dCenter = new[] { centerX, centerY },
				dWidth = width,
				dHeight = height,
			};

			return result;
		}

		protected virtual void Dispose(bool disposing)
		{
			// Only the Vis4 buffers are released here; ImageHandleMat is not disposed in this
			// method.
			ImageHandle.Dispose();
			ThresholdBufferImage.Dispose();
		}

		/// <summary>
		/// Override in subclass to implement acquistion logic specific to the provider.
		/// </summary>
		protected virtual void AcquireImageInternal()
		{
			// The default fills with mid-grey 128 so that providers without hardware still produce
			// a uniform, non-empty frame.
			ImageHandle.Fill(128);
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// This method is used to hook actions that are executed synchronous.
		/// </summary>
		/// <remarks>
		/// If the action is being executed by the top-most method then it will be hooked up with
		/// the vision execution context. Sub-actions - those children vision actions, will be executed
		/// directly because the thread already belongs to the parent vision execution context.
		/// </remarks>
		/// <param name="action"></param>
		private void RunAction(Func<IImageExtractor> action)
		{
			// Already-running context operations execute inline, because queueing from inside the
			// context would wait on itself. Int32.MaxValue effectively means no timeout.
			if (!ExecutionContext.IsRunningInContext)
			{
				ExecutionContext.ExecuteImageOperation(action, Int32.MaxValue);
			}
			else
			{
				action();	
			}
		}

		/// <summary>
		/// This method is used to hook actions that are executed synchronous.
		/// </summary>
		/// <remarks>
		/// If the action is being executed by the top-most method then it will be hooked up with
		/// the vision execution context. Sub-actions - those children vision actions, will be executed
		/// directly because the thread already belongs to the parent vision execution context.
		/// </remarks>
		/// <param name="action"></param>
		private void RunAction(Action action)
		{
			if (!ExecutionContext.IsRunningInContext)
			{
				ExecutionContext.Invoke(action, Int32.MaxValue);
			}
			else
			{
				action();
			}
		}

		/// <summary>
		/// Creates an instance of a class that can be used to dump and read data to and from the Vis4 buffer.
		/// </summary>
		private LoadStoreImage CreateImageSaver(string fileName)
		{
			var imageSaver = new LoadStoreImage();

			// figure out image format
			switch (Path.GetExtension(fileName))
			{
				case ".png":
					imageSaver.eFileType = LoadStoreImage.FileType.cFILE_PNG;
					break;
				case ".jpg":
					imageSaver.eFileType = LoadStoreImage.FileType.cFILE_JPG;
					break;
				case ".bmp":
					imageSaver.eFileType = LoadStoreImage.FileType.cFILE_BMP;
					break;
				case ".gif":
					imageSaver.eFileType = LoadStoreImage.FileType.cFILE_GIF;
					break;
			}

			// The quality setting only matters for JPG output; the same value is set for every
			// format.
			imageSaver.quality = 90;
			imageSaver.pcFileName = fileName;

			return imageSaver;
		}

		/// <summary>
		/// Copies the layer layer from the specified layer in the image to the monochrome channel.
		/// </summary>
		/// <param name="layer"></param>
		/// <returns></returns>
		private int CopyLayerToMonochromeInternal(LayerType Layer)
		{
			int retval = 0;

			switch (Layer)
			{
				case LayerType.Blue : retval = CopyImage(ImageHandle.oBlueImage, ImageHandle.oCamImage); break;
				case LayerType.Green : retval = CopyImage(ImageHandle.oGreenImage, ImageHandle.oCamImage); break;
				case LayerType.Red : retval = CopyImage(ImageHandle.oRedImage, ImageHandle.oCamImage); break;
				// Monochrome and unknown layers copy nothing and return 0.
				case LayerType.Monochrome : break;
				default: break;
			}

			return retval;
		}

		/// <summary>
		/// Leverages Vis4 image processing algorithm to perform an automatic threshold operation
		/// based on a region of interest.
		/// </summary>
		private void OnAutoThreshold(double x, double y, double angle, double width, double height)
		{
			UpdateVis4BufferInternal();

			var autoThreshold = new CamImage.AutoThreshold();
		    var roi = new vbVsToolRect
		    {
		        dCenter = new double[] { x, y },
		        dWidth = width,
		        dHeight = height,
		        dAngle = angle
		    };

			autoThreshold.oCamImage = ImageHandle.oCamImage;
			autoThreshold.tToolRect = roi;

			// Scan image.
			int status = autoThreshold.DoIt();
			// A negative status means the scan failed; Threshold is then reset to 0 instead of
			// keeping the old value.
			if (status >= 0)
			{
				Threshold = autoThreshold.iThresholds[0];
			}
			else
			{
				Threshold = 0;	
			}
		}

		private IImageExtractor OnThresholdImage(int threshold, bool invert, IVisionTool visionTool)
		{
			// The frame is re-acquired before every threshold pass so each operation works on
			// current data; a camera that cannot acquire keeps its loaded image.
			if (Camera.CanAcquire)
				AcquireImageInternal();
			
			PrepareBufferForThreshold(visionTool);

			return imageGeneratorHelper.ThresholdImage(threshold, invert, visionTool);
		}

		private IImageExtractor OnEdgeThresholdImage(int threshold, IVisionTool visionTool)
		{
			if (Camera.CanAcquire)
				AcquireImageInternal();

			PrepareBufferForThreshold(visionTool);

			return imageGeneratorHelper.EdgeThresholdImage(threshold, visionTool);
		}

		private void PrepareBufferForThreshold(IVisionTool visionTool)
		{
			var buffer = imageGeneratorHelper.GetRequiredBuffer(visionTool);

			switch (buffer)
			{
				case ImageBufferType.Vis4:
					UpdateVis4BufferInternal();

					// When reloading the image, it will also trigger a threshold operation, and it'll 
					// update the threshold buffer to contain the threshold image, which we dont want
					// So we relcopy the original data to the threshold buffer
					CopyImage(ImageHandle.oCamImage, ThresholdBufferImage.oCamImage);
					break;
				case ImageBufferType.Mat:
					// This calls the public, lazy method, which runs inline here because we are
					// already in the context; it converts only when the Mat flag is unset.
					UpdateMatBuffer();// Done in running thread.
					break;
			}
		}
	}
}
