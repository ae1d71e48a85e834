using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using ObmeRel;
using ObmeRel.Camera;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace ObmeRel.Utils
{
    /// <summary>
    /// Cuts regions out of camera images into Mats and Bitmaps. The read buffers are kept and
    /// reused between calls, so one instance must not serve calls on several threads.
    /// </summary>
    public class ImageHelper
    {
        private readonly CameraDevice cameraDevice;

        /// <summary>
        /// Reused between calls and reallocated only when the region size changes; it holds one
        /// spare byte beyond width*height.
        /// </summary>
        private byte[] bGrayscaleBuffer;
        private int bGrayscaleWidth;
        private int bGrayscaleHeight;

        private byte[] bColorBuffer;
        private int bColorWidth;
        private int bColorHeight;

        public ImageHelper(CameraDevice cameraDevice)
        {
            this.cameraDevice = cameraDevice;
        }

        #region Vision Express 4 Image Helper Methods

        /// <summary>
        /// If the camera is a grayscale camera, this method returns a Mat object representing a grayscale
        /// image from a portion of the source image, sampled from the given center coordinates, and limited
        /// by the width and height limits.  The camera of the given image is ignored.
        /// 
        /// If the camera is a color camera, the grayscale component of the image will be returned.
        /// </summary>
        public Mat Vis4ToGrayscaleMat
        (
            CamImage vsCamI,
            double centerX,
            double centerY,
            double width,
            double height,
            out double imageOriginX,
            out double imageOriginY
        )
        {
            vbVsToolRect vsReadRect;
            int tmpWidth;
            int tmpHeight;
            GetWorkingRegionOfInterest(vsCamI, centerX, centerY, width, height, false, out vsReadRect, out tmpWidth, out tmpHeight);

            // read the region of interest
            if (cameraDevice.IsColor)
            {
                // A color camera is read through its composite image, which gives the grayscale
                // component.
                if (vsCamI.ReadColorRect(vsCamI.oCamImage, vsReadRect, 1, ref bGrayscaleBuffer) != 0)
                {
                    throw new InvalidOperationException("ReadRect failed");
                }
            }
            else
            {
                if (vsCamI.ReadRect(vsReadRect, 1, ref bGrayscaleBuffer) != 0)
                {
                    throw new InvalidOperationException("ReadRect failed");
                }
            }
            var grayscaleMat = new Mat(bGrayscaleHeight, bGrayscaleWidth, DepthType.Cv8U, 1);
            // The copy leaves out the spare trailing byte, so the count equals exactly
            // width*height.
            Marshal.Copy(bGrayscaleBuffer, 0, grayscaleMat.DataPointer, bGrayscaleBuffer.Length-1);

            imageOriginX = vsReadRect.dCenter[0] - (vsReadRect.dWidth / 2.0);
            // Only the y origin is clamped at zero, while x can be negative.
            imageOriginY = Math.Max(0.0, vsReadRect.dCenter[1] - (vsReadRect.dHeight / 2.0));

            return grayscaleMat;
        }

        /// <summary>
        /// If the camera is a color camera, this method returns a Mat object representing a color
        /// image from a portion of the source image, sampled from the given center coordinates, and limited
        /// by the width and height limits.  The camera of the given image is ignored.
        /// 
        /// If the camera is a grayscale camera, an exception is thrown.
        /// </summary>
        public Mat Vis4ToColorMat
        (
            CamImage vsCamI,
            double centerX,
            double centerY,
            double width,
            double height,
            out double imageOriginX,
            out double imageOriginY
        )
        {
            if (!cameraDevice.IsColor)
            {
                // Color output needs the separate blue, green and red planes, which exist only on
                // a color camera.
                throw new InvalidOperationException();
            }

            // read the blue, green, and red components
            long[] colorImages =
            {
                vsCamI.oBlueImage,
                vsCamI.oGreenImage,
                vsCamI.oRedImage
            };

            vbVsToolRect vsReadRect;
            int tmpWidth;
            int tmpHeight;
            // The three planes are read one after another into the same shared buffer, so each
            // must be copied out before the next read.
            GetWorkingRegionOfInterest(vsCamI, centerX, centerY, width, height, true, out vsReadRect, out tmpWidth, out tmpHeight);

            var colors = new Mat[3];
            for (int i = 0; i < 3; i++)
            {
                if (vsCamI.ReadColorRect(colorImages[i], vsReadRect, 1, ref bColorBuffer) != 0)
                {
                    throw new InvalidOperationException("ReadRect failed");
                }
                var colorMat = new Mat(bColorHeight, bColorWidth, DepthType.Cv8U, 1);
                Marshal.Copy(bColorBuffer, 0, colorMat.DataPointer, bColorBuffer.Length-1);
                colors[i] = colorMat;
            }

            var mergedMat = new Mat();
            // The merge is in B, G, R order, which matches OpenCV's default channel order.
            CvInvoke.Merge(new VectorOfMat(colors[0], colors[1], colors[2]), mergedMat);
            for (int i = 0; i < 3; i++)
            {
                colors[i].Dispose();
            }

            imageOriginX = vsReadRect.dCenter[0] - (vsReadRect.dWidth / 2.0);
            imageOriginY = Math.Max(0.0, vsReadRect.dCenter[1] - (vsReadRect.dHeight / 2.0));

            return mergedMat;
        }

        /// <summary>
        /// If the camera is a grayscale camera, this method returns a Bitmap object representing a grayscale
        /// image from a portion of the source image, sampled from the given center coordinates, and limited
        /// by the width and height limits.  The returned Bitmap is Format8bppIndexed.  The camera of the
        /// given image is ignored.
        /// 
        /// If the camera is a color camera, the grayscale component of the image will be returned.
        /// </summary>
        public Bitmap Vis4ToGrayscaleBitmap
        (
            CamImage vsCamI,
            double centerX,
            double centerY,
            double width,
            double height,
            out double imageOriginX,
            out double imageOriginY
        )
        {
            vbVsToolRect vsReadRect;
            int tmpWidth;
            int tmpHeight;
            GetWorkingRegionOfInterest(vsCamI, centerX, centerY, width, height, false, out vsReadRect, out tmpWidth, out tmpHeight);

            // read the region of interest
            if (cameraDevice.IsColor)
            {
                if (vsCamI.ReadColorRect(vsCamI.oCamImage, vsReadRect, 1, ref bGrayscaleBuffer) != 0)
                {
                    throw new InvalidOperationException("ReadRect failed");
                }
            }
            else
            {
                if (vsCamI.ReadRect(vsReadRect, 1, ref bGrayscaleBuffer) != 0)
                {
                    throw new InvalidOperationException("ReadRect failed");
                }
            }

            // create bitmap
            var bitmap = new Bitmap(bGrayscaleWidth + 1, bGrayscaleHeight + 1, PixelFormat.Format8bppIndexed);
            BitmapData bmd = bitmap.LockBits(new Rectangle(0, 0, bGrayscaleWidth + 1, bGrayscaleHeight + 1),
                ImageLockMode.ReadWrite, PixelFormat.Format8bppIndexed);

            // fill in bitmap
            for (int sourceY = 0; sourceY < tmpHeight; sourceY++)
            {
                // Bitmap rows are padded to Stride bytes, while the source buffer rows are packed
                // tmpWidth bytes wide.
                int destY = bmd.Stride * sourceY;
                for (int sourceX = 0; sourceX < tmpWidth; sourceX++)
                {
                    byte gg = bGrayscaleBuffer[sourceY * tmpWidth + sourceX];
                    Marshal.WriteByte(bmd.Scan0, destY + sourceX, gg);
                }
            }

            // cleanup
            bitmap.UnlockBits(bmd);
            // An 8bpp indexed bitmap shows its bytes through the palette, so without a gray ramp
            // the pixels would come out in system colors.
            SetGrayPallet(bitmap);

            imageOriginX = vsReadRect.dCenter[0] - (vsReadRect.dWidth / 2.0);
            imageOriginY = Math.Max(0.0, vsReadRect.dCenter[1] - (vsReadRect.dHeight / 2.0));

            return bitmap;
        }

        /// <summary>
        /// If the camera is a color camera, this method returns a Bitmap object representing a color
        /// image from a portion of the source image, sampled from the given center coordinates, and limited
        /// by the width and height limits.  The returned Bitmap is Format24bppRgb.  The camera of the
        /// given image is ignored.
        /// 
        /// If the camera is a grayscale camera, an exception is thrown.
        /// </summary>
        public Bitmap Vis4ToColorBitmap
        (
            CamImage vsCamI,
            double centerX,
            double centerY,
            double width,
            double height,
            out double imageOriginX,
            out double imageOriginY
        )
        {
            if (!cameraDevice.IsColor)
            {
                throw new InvalidOperationException();
            }

            vbVsToolRect vsReadRect;
            int tmpWidth;
            int tmpHeight;
            GetWorkingRegionOfInterest(vsCamI, centerX, centerY, width, height, true, out vsReadRect, out tmpWidth, out tmpHeight);

            // create bitmap
            var bitmap = new Bitmap(bColorWidth + 1, bColorHeight + 1, PixelFormat.Format24bppRgb);
            BitmapData bmd = bitmap.LockBits(new Rectangle(0, 0, bColorWidth + 1, bColorHeight + 1),
                ImageLockMode.ReadWrite, PixelFormat.Format24bppRgb);

            // read the blue, green, and red components
            long[] colorImages =
            {
                vsCamI.oBlueImage,
                vsCamI.oGreenImage,
                vsCamI.oRedImage
            };
            for (int i = 0; i < 3; i++)
            {
                if (vsCamI.ReadColorRect(colorImages[i], vsReadRect, 1, ref bColorBuffer) != 0)
                {
                    throw new InvalidOperationException("ReadRect failed");
                }

                // fill in the current color component of the bitmap
                int tmpCameraBufferIndex = 0;
                for (int sourceY = 0; sourceY < tmpHeight; sourceY += 1)
                {
                    int destY = bmd.Stride * sourceY;
                    for (int sourceX = 0; sourceX < tmpWidth; sourceX++)
                    {
                        // The planes are interleaved into the 24bpp layout: plane i goes to byte i
                        // of each 3-byte pixel, in blue, green, red order.
                        int destX = sourceX * 3 + i;
                        byte mm = bColorBuffer[tmpCameraBufferIndex];
                        Marshal.WriteByte(bmd.Scan0, destY + destX, mm);
                        ++tmpCameraBufferIndex;
                    }
                }

            }

            bitmap.UnlockBits(bmd);

            imageOriginX = vsReadRect.dCenter[0] - (vsReadRect.dWidth / 2.0);
            imageOriginY = Math.Max(0.0, vsReadRect.dCenter[1] - (vsReadRect.dHeight / 2.0));

            return bitmap;
        }

        #endregion

        #region OpenCV Image Helper Methods

        /// <summary>
        /// Creates a grayscale representation of the given Mat via an ROI focused at (centerX, centerY), and
        /// with a maximum width and height.
        /// </summary>
        public Mat MatToGrayscaleMat
        (
            Mat mat,
            double centerX,
            double centerY,
            double width,
            double height,
            out double imageOriginX,
            out double imageOriginY
        )
        {
            double x;
            double y;
            // The ROI is clipped to the Mat, and width and height come back reduced, so the
            // cropped size can be smaller than asked for.
            GetWorkingRegionOfInterest(mat, centerX, centerY, ref width, ref height, out x, out y);

            Mat mat1 = null;
            var grayMat = new Mat();
            try
            {
                // Truncating to int can drop up to one pixel from each dimension.
                var rect = new Rectangle((int)x, (int)y, (int)width, (int)height);
                mat1 = new Mat(mat, rect);
                CvInvoke.CvtColor(mat1, grayMat, ColorConversion.Bgr2Gray);
            }
            finally
            {
                mat1?.Dispose();
            }

            imageOriginX = x;
            imageOriginY = y;
            return grayMat;
        }

        /// <summary>
        /// Rotates the whole Mat about the requested center and then cuts an axis-aligned region,
        /// which gives a crop aligned to the object. The angle is negated for OpenCV's
        /// counter-clockwise convention.
        /// </summary>
        public Mat MatToRotatedGrayscaleMat
        (
            Mat mat,
            double centerX,
            double centerY,
            double width,
            double height,
            double angle,
            out double actualCenterX,
            out double actualCenterY
        )
        {
            Mat rotationMatrix = null;
            Mat rotatedMat = null;
            Mat croppedMat = null;
            var ret = new Mat();
            double x;
            double y;
            try
            {
                double ssX;
                double ssY;
                PixelToMatCoordinate(centerX, centerY, out ssX, out ssY);

                var center = new PointF((float)ssX, (float)ssY);
                rotationMatrix = new Mat();
                // The rotation center uses Mat coordinates with y flipped from the bottom to the
                // top.
                CvInvoke.GetRotationMatrix2D(center, -angle, 1, rotationMatrix);

                rotatedMat = new Mat();
                // Pixels that rotate in from outside the image are filled with 0.
                CvInvoke.WarpAffine(mat, rotatedMat, rotationMatrix, mat.Size, Inter.Linear, Warp.Default, BorderType.Default, new MCvScalar(0));

                // The crop is taken from the rotated Mat, so the bounds are clipped against its
                // size, which equals the source size.
                GetWorkingRegionOfInterest(rotatedMat, centerX, centerY, ref width, ref height, out x, out y);

                var rect = new Rectangle((int)x, (int)y, (int)width, (int)height);
                croppedMat = new Mat(rotatedMat, rect);

                CvInvoke.CvtColor(croppedMat, ret, ColorConversion.Bgr2Gray);
            }
            finally
            {
                rotationMatrix?.Dispose();
                croppedMat?.Dispose();
                rotatedMat?.Dispose();
            }

            // These are the top-left corner of the crop, not its center.
            actualCenterX = x;
            actualCenterY = y;
            return ret;
        }

        /// <summary>
        /// Creates a color representation of the given Mat via an ROI focused at (centerX, centerY), and
        /// with a maximum width and height.
        /// </summary>
        public Mat MatToColorMat
        (
            Mat mat,
            double centerX,
            double centerY,
            double width,
            double height,
            out double imageOriginX,
            out double imageOriginY
        )
        {
            double x;
            double y;
            GetWorkingRegionOfInterest(mat, centerX, centerY, ref width, ref height, out x, out y);

            var rect = new Rectangle((int)x, (int)y, (int)width, (int)height);
            // This Mat shares memory with the source, so the source has to outlive it.
            var userImage = new Mat(mat, rect);

            imageOriginX = x;
            imageOriginY = y;
            return userImage;
        }

        public Mat MatToRotatedColorMat
        (
            Mat mat,
            double centerX,
            double centerY,
            double width,
            double height,
            double angle,
            out double actualCenterX,
            out double actualCenterY
        )
        {
            Mat rotationMatrix = null;
            Mat rotatedMat;
            Mat croppedMat = null;
            double x;
            double y;
            try
            {
                double ssX;
                double ssY;
                PixelToMatCoordinate(centerX, centerY, out ssX, out ssY);
                var center = new PointF((float)ssX, (float)ssY);
                rotationMatrix = new Mat();
                CvInvoke.GetRotationMatrix2D(center, -angle, 1, rotationMatrix);

                rotatedMat = new Mat();
                CvInvoke.WarpAffine(mat, rotatedMat, rotationMatrix, mat.Size, Inter.Linear, Warp.Default, BorderType.Default, new MCvScalar(0));
                GetWorkingRegionOfInterest(rotatedMat, centerX, centerY, ref width, ref height, out x, out y);

                var rect = new Rectangle((int)x, (int)y, (int)width, (int)height);
                croppedMat = new Mat(rotatedMat, rect);
            }
            finally
            {
                // The cropped Mat shares memory with the rotated Mat, so the rotated Mat is not
                // disposed here.
                rotationMatrix?.Dispose();
            }
            actualCenterX = x;
            actualCenterY = y;
            return croppedMat;
        }

        /// <summary>
        /// Creates a grayscale Bitmap representing the given Mat via an ROI focused at (centerX, centerY), and
        /// with a maximum width and height. The Bitmap returned is Format8bppIndexed.
        /// </summary>
        public Bitmap MatToGrayscaleBitmap
        (
            Mat mat,
            double centerX,
            double centerY,
            double width,
            double height,
            out double imageOriginX,
            out double imageOriginY
        )
        {
            double x;
            double y;
            GetWorkingRegionOfInterest(mat, centerX, centerY, ref width, ref height, out x, out y);

            Mat mat1 = null;
            var grayMat = new Mat();
            try
            {
                var rect = new Rectangle((int)x, (int)y, (int)width, (int)height);
                mat1 = new Mat(mat, rect);
                CvInvoke.CvtColor(mat1, grayMat, ColorConversion.Bgr2Gray);
            }
            finally
            {
                mat1?.Dispose();
            }

            imageOriginX = x;
            imageOriginY = y;

            var bitmap = new Bitmap(grayMat.Width, grayMat.Height, PixelFormat.Format8bppIndexed);
            BitmapData bmd = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.WriteOnly, bitmap.PixelFormat);

            IntPtr origin = bmd.Scan0;
            int pStride = bmd.Stride;
            // A continuous copy is taken first because the gray Mat is read as packed width*height
            // bytes, and the rows are then spread to the bitmap's padded stride.
            var packedGrayBytes = new byte[grayMat.Width * grayMat.Height];
            Marshal.Copy(grayMat.DataPointer, packedGrayBytes, 0, packedGrayBytes.Length);
            for (int y1 = 0; y1 < grayMat.Height; y1++)
            {
                Marshal.Copy(packedGrayBytes, y1 * grayMat.Width, origin + y1 * pStride, grayMat.Width);
            }
            grayMat.Dispose();

            bitmap.UnlockBits(bmd);
            SetGrayPallet(bitmap);

            return bitmap;
        }

        /// <summary>
        /// Creates a color Bitmap representing the given Mat via an ROI focused at (centerX, centerY), and
        /// with a maximum width and height. The Bitmap returned is Format24bppRgb.
        /// </summary>
        public Bitmap MatToColorBitmap
        (
            Mat mat,
            double centerX,
            double centerY,
            double width,
            double height,
            out double imageOriginX,
            out double imageOriginY
        )
        {
            double x;
            double y;
            GetWorkingRegionOfInterest(mat, centerX, centerY, ref width, ref height, out x, out y);

            var rect = new Rectangle((int)x, (int)y, (int)width, (int)height);
            var colorMat = new Mat();
            // Copying out of the region gives a continuous buffer, so each row is exactly
            // width*channels bytes.
            using (var roiMat = new Mat(mat, rect))
            {
                roiMat.CopyTo(colorMat);
            }

            imageOriginX = x;
            imageOriginY = y;

            var bitmap = new Bitmap(colorMat.Width, colorMat.Height, PixelFormat.Format24bppRgb);
            BitmapData bmd = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.WriteOnly, bitmap.PixelFormat);

            int rowLength = colorMat.Width * colorMat.NumberOfChannels;
            var array = new byte[rowLength * colorMat.Height];
            Marshal.Copy(colorMat.DataPointer, array, 0, array.Length);
            for (int row = 0; row < colorMat.Height; row++)
            {
                Marshal.Copy(array, row * rowLength, bmd.Scan0 + row * bmd.Stride, rowLength);
            }

            bitmap.UnlockBits(bmd);
            colorMat.Dispose();

            return bitmap;
        }
        #endregion

        /// <summary>
        /// Converts a bottom-origin center into a top-left Mat corner. For a 480-pixel frame with
        /// center (100, 400) and a 40x20 region, the corner is x = 80, y = 480-400-10 = 70.
        /// </summary>
        private void GetWorkingRegionOfInterest(Mat mat, double centerX, double centerY, ref double width,
            ref double height, out double x, out double y)
        {
            x = centerX - width / 2.0;
            double yy = cameraDevice.Information.FrameHeight - centerY;
            y = yy - height / 2.0;

            // make sure IO are in range
            if (x < 0) x = 0;
            if (y < 0) y = 0;
            if (x + width > mat.Width)
                width = mat.Width - x;
            if (y + height > mat.Height)
                height = mat.Height - y;
        }

        private void GetWorkingRegionOfInterest
        (
            CamImage vsCamI,
            double centerX,
            double centerY,
            double width,
            double height,
            bool isColor,
            out vbVsToolRect vsReadRect,
            out int tmpWidth,
            out int tmpHeight
        )
        {
            // select a portion of the image
            var vsToolRect = new vbVsToolRect();
            vsToolRect.dCenter = new double[2];
            vsToolRect.dWidth = width;
            vsToolRect.dHeight = height;
            vsToolRect.dCenter[0] = centerX;
            vsToolRect.dCenter[1] = centerY;
            var vsROI = new vbVsImRect();
            // Converts the region from window coordinates to camera pixel coordinates.
            vsCamI.ConvertRect(CamImage.ConvType.vbWinToCam, ref vsToolRect, ref vsROI);

            // sanitize buffer values
            tmpWidth = vsROI.iWidth;
            tmpHeight = vsROI.iHeight;
            // Only the width is clipped to the frame; the height and a negative iY are passed
            // through unchanged.
            if ((tmpWidth + vsROI.iX) > cameraDevice.Information.FrameWidth)
                tmpWidth = cameraDevice.Information.FrameWidth - vsROI.iX;
            if (vsROI.iX < 0)
            {
                tmpWidth = tmpWidth + vsROI.iX;
                vsROI.iX = 0;
            }

            // make read buffer is large enough
            if (isColor)
            {
                if ((tmpWidth != bColorWidth) || (tmpHeight != bColorHeight))
                {
                    // The spare byte makes the buffer one larger than the pixel count; the Mat
                    // copies leave it out.
                    bColorBuffer = new byte[((tmpWidth * tmpHeight) + 1)];
                    bColorWidth = tmpWidth;
                    bColorHeight = tmpHeight;
                }
            }
            else
            {
                if ((tmpWidth != bGrayscaleWidth) || (tmpHeight != bGrayscaleHeight))
                {
                    bGrayscaleBuffer = new byte[((tmpWidth * tmpHeight) + 1)];
                    bGrayscaleWidth = tmpWidth;
                    bGrayscaleHeight = tmpHeight;
                }
            }

            // build the read rectangle
            vsReadRect = new vbVsToolRect();
            vsReadRect.dCenter = new double[2];
            // The center sits half a pixel in, so it lands on the middle of a pixel span; a width
            // of 10 starting at 0 gives 4.5.
            vsReadRect.dCenter[0] = vsROI.iX + tmpWidth / 2.0 - 0.5;
            vsReadRect.dCenter[1] = vsROI.iY + tmpHeight / 2.0 - 0.5;
            vsReadRect.dAngle = 0;
            vsReadRect.dWidth = tmpWidth;
            vsReadRect.dHeight = tmpHeight;
        }

        private void PixelToMatCoordinate
        (
            double x,
            double y,
            out double matX,
            out double matY
        )
        {
            matX = x;
            // Flips y between the bottom-origin pixel convention and the top-origin Mat rows.
            matY = cameraDevice.Information.FrameHeight - y;
        }

        private void SetGrayPallet(Bitmap bitmap)
        {
            ColorPalette palette = bitmap.Palette;
            for (int i = 0; i < 256; i++)
            {
                palette.Entries[i] = Color.FromArgb(i, i, i);
            }
            bitmap.Palette = palette;
        }
    }
}
