namespace ObmeRel.Utils
{
    using global::System;

    /// <summary>Provides the utilities for processing vision tool.</summary>
    internal static class ToolUtils
    {
        // ------------------------------------------------------------------------------
        // Public Static Methods
        // ------------------------------------------------------------------------------

        /// <summary>Computes the percentage accuracy.</summary>
        /// <param name="Original">The original.</param>
        /// <param name="Current">The current.</param>
        /// <returns>A float.</returns>
        public static float ComputePercentageAccuracy(float Original, float Current)
        {
            // here we compute the amount the measured value is off, on away percentage
            float accu = 100.0F - (Math.Abs(Original - Current) / Original) * 100.0F;
            // Clamps to zero so a deviation above 100% of the original never gives a negative
            // accuracy, e.g. original 10, current 25 gives -50, then 0. An original of zero
            // divides by zero.
            if (accu < 0) accu = 0;

            return accu;
        }

        /// <summary>
        /// True when the template's window is not strictly inside the finder's training window,
        /// both taken as bounding pixel rectangles of the image.
        /// </summary>
        public static bool CheckChildBoundary(CamImage image, Tools.Wrappers.Finder finder, Tools.Wrappers.FinderTemplate template)
        {
            vbVsImRect window = ToPixels(image, finder.TrainingXPos, finder.TrainingYPos, finder.TrainingWidth, finder.TrainingHeight, finder.TrainingAngle);
            vbVsImRect child = ToPixels(image, template.XPos, template.YPos, template.Width, template.Height, template.Angle);
            return child.iX <= window.iX || child.iY <= window.iY
                || child.iX + child.iWidth >= window.iX + window.iWidth
                || child.iY + child.iHeight >= window.iY + window.iHeight;
        }

        /// <summary>
        /// Returns mask resized to rows + 1 by cols + 1 (rows and cols are the last indices), also
        /// stored back into mask; new cells repeat the nearest old edge cell.
        /// </summary>
        public static byte[,] ResizeByteArray(ref byte[,] mask, int rows, int cols)
        {
            var resized = new byte[rows + 1, cols + 1];
            int oldRows = mask?.GetLength(0) ?? 0, oldCols = mask?.GetLength(1) ?? 0;
            if (oldRows > 0 && oldCols > 0)
            {
                for (int row = 0; row <= rows; row++)
                {
                    for (int col = 0; col <= cols; col++)
                    {
                        resized[row, col] = mask[Math.Min(row, oldRows - 1), Math.Min(col, oldCols - 1)];
                    }
                }
            }

            mask = resized;
            return resized;
        }

        private static vbVsImRect ToPixels(CamImage image, double x, double y, double width, double height, double angle)
        {
            var rect = new vbVsToolRect { dCenter = new[] { x, y }, dWidth = width, dHeight = height, dAngle = angle };
            var pixels = new vbVsImRect();
            image.ConvertRect(CamImage.ConvType.vbWinToCam, ref rect, ref pixels);
            return pixels;
        }
    }
}
