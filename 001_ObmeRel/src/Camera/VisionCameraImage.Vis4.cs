using System;
using System.Runtime.InteropServices;
using Emgu.CV;
using Emgu.CV.CvEnum;

namespace ObmeRel.Camera
{
	/// <summary>
	/// The imaging-library side of the camera image: buffer refresh hooks and plane copies.
	/// </summary>
	public abstract partial class VisionCameraImage
	{
		/// <summary>
		/// Brings the imaging-library buffer up to date; by default it already holds the pixels.
		/// </summary>
		protected virtual void UpdateVis4BufferInternal()
		{
		}

		/// <summary>
		/// Rebuilds the OpenCV Mat from the imaging-library buffer as the B, G, R image the Mat
		/// readers expect; a mono camera's grey plane fills all three channels.
		/// </summary>
		protected virtual void UpdateMatBufferInternal()
		{
			if (Camera.IsColor)
			{
				UpdateMatFromVis4();
				return;
			}

			var roi = CalculateFullROI(this);
			var oldMat = ImageHandleMat;
			using (var gray = imageHelper.Vis4ToGrayscaleMat(ImageHandle, roi.dCenter[0], roi.dCenter[1], roi.dWidth, roi.dHeight, out _, out _))
			{
				ImageHandleMat = new Mat();
				CvInvoke.CvtColor(gray, ImageHandleMat, ColorConversion.Gray2Bgr);
			}

			oldMat?.Dispose();
		}

		/// <summary>
		/// Copies one imaging-library plane (by handle) over another of the same size; returns the
		/// library's status, 0 when done.
		/// </summary>
		private int CopyImage(long sourcePlane, long targetPlane)
		{
			var area = PixelArea(null);
			var buffer = new byte[(int)area.dWidth * (int)area.dHeight + 1];
			int status = ImageHandle.ReadColorRect(sourcePlane, area, 1, ref buffer);
			if (status == 0)
			{
				ImageHandle.WriteColorRect(targetPlane, area, buffer);
			}

			return status;
		}

		/// <summary>
		/// Runs an 8-bit single-channel operation on part of one plane and writes its result back in
		/// place: the pixels under a world rectangle, clipped to the image, or the whole image when
		/// the rectangle is null.
		/// </summary>
		internal void ProcessPlane(long plane, vbVsToolRect? worldRect, Func<Mat, Mat> operation)
		{
			var area = PixelArea(worldRect);
			int width = (int)area.dWidth, height = (int)area.dHeight;
			if (width <= 0 || height <= 0)
			{
				return;
			}

			var buffer = new byte[width * height + 1];
			ImageHandle.ReadColorRect(plane, area, 1, ref buffer);
			using (var source = new Mat(height, width, DepthType.Cv8U, 1))
			{
				Marshal.Copy(buffer, 0, source.DataPointer, width * height);
				using (var result = operation(source))
				{
					Marshal.Copy(result.DataPointer, buffer, 0, width * height);
				}
			}

			ImageHandle.WriteColorRect(plane, area, buffer);
		}

		/// <summary>
		/// The pixel rectangle (centre on a pixel centre, angle 0) covering a world rectangle within
		/// the image, or the whole image.
		/// </summary>
		private vbVsToolRect PixelArea(vbVsToolRect? worldRect)
		{
			int frameWidth = Camera.Information.FrameWidth, frameHeight = Camera.Information.FrameHeight;
			var pixels = new vbVsImRect { iWidth = frameWidth, iHeight = frameHeight };
			if (worldRect.HasValue)
			{
				var rect = worldRect.Value;
				ImageHandle.ConvertRect(CamImage.ConvType.vbWinToCam, ref rect, ref pixels);
			}

			int left = Math.Max(0, pixels.iX), bottom = Math.Max(0, pixels.iY);
			int width = Math.Min(frameWidth, pixels.iX + pixels.iWidth) - left;
			int height = Math.Min(frameHeight, pixels.iY + pixels.iHeight) - bottom;
			return new vbVsToolRect
			{
				dCenter = new[] { left + width / 2.0 - 0.5, bottom + height / 2.0 - 0.5 },
				dWidth = Math.Max(0, width),
				dHeight = Math.Max(0, height)
			};
		}
	}
}
