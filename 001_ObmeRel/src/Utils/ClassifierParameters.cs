/*
 * Holds the settings for cropping, scaling and HOG feature extraction, reads them from and writes
 * them to an XML file, and turns them into crop bounds and a HogDescriptorEx for a camera image.
 * SaveParameters writes the same element names that LoadParameters reads, so a saved file loads
 * back by name. GenerateDescriptor first calls CalculateSamplingParameters, which maps the ROI
 * through ConvertToPixel to pixels of the downscaled frame, and then sizes cells, blocks and the
 * window from that region. The two percent properties clamp on every set, including those made in
 * the constructor and while loading.
 */
using System;
using System.Linq;
using System.Xml.Linq;
using ObmeRel.Camera;

namespace ObmeRel.Utils
{
    class ClassifierParameters
    {
        public const string ModelFileExtension = ".xml";
        public const string ParameterFileIndicator = ".parameters";
        public const string PCAFileIndicator = ".pca";
        public const string PCAFileMeanNode = "mean";
        public const string PCAFileEigenvectorNode = "eigenvector";

        public int CameraNumber { get; set; }
        private int imageScalePercent;
        public int ImageScalePercent
        {
            get { return imageScalePercent; }
            // Clamps instead of throwing: 0 or a negative value becomes 1 and 250 becomes 100, so
            // the scale factor used later lies between 0.01 and 1.
            set
            {
                if (value < 1) value = 1;
                if (value > 100) value = 100;
                imageScalePercent = value;
            }
        }
        public double RoiX { get; set; }
        public double RoiY { get; set; }
        public double RoiHeight { get; set; }
        public double RoiWidth { get; set; }
        private int contextPercent;
        public int ContextPercent
        {
            get { return contextPercent; }
            set
            {
                // At 100 the context added on each side equals the whole resized dimension, which
                // the range clamp in CalculateSamplingParameters then cuts back to the frame
                // edges.
                if (value < 1) value = 1;
                if (value > 100) value = 100;
                contextPercent = value;
            }
        }
        public bool UsePCA { get; set; }
        public bool UseSift { get; set; }
        public bool UseColor { get; set; }
        
        public ClassifierParameters()
        {
            CameraNumber = 1;
            ImageScalePercent = 5;
            RoiX = 100.0;
            RoiY = 100.0;
            RoiWidth = 100.0;
            RoiHeight = 100.0;
            ContextPercent = 5;
            UseColor = false;
            UsePCA = false;
            UseSift = false;
        }

        /// <summary>
        /// Returns false instead of throwing when the file can't be read or parsed, or when a
        /// required element is missing. Properties assigned before the failing step keep their new
        /// values, so a false result can leave the object partly updated.
        /// </summary>
        public bool LoadParameters(string parameterFilePath)
        {
            bool success = true;
            try
            {
                global::System.Xml.Linq.XDocument document = global::System.Xml.Linq.XDocument.Load(parameterFilePath);
                global::System.Xml.Linq.XElement node;

                // The four HOG_Parameters entries are optional, and a missing one keeps the
                // current value. If one is present but Int32.Parse or Boolean.Parse rejects its
                // text, the whole load fails.
                node = document.Descendants("HOG_Parameters").Elements("context_percent").FirstOrDefault();
                if (node != null)
                {
                    this.ContextPercent = Int32.Parse(node.Value);
                }

                node = document.Descendants("HOG_Parameters").Elements("use_color").FirstOrDefault();
                if (node != null)
                {
                    UseColor = Boolean.Parse(node.Value);
                }

                node = document.Descendants("HOG_Parameters").Elements("use_pca").FirstOrDefault();
                if (node != null)
                {
                    UsePCA = Boolean.Parse(node.Value);
                }

                node = document.Descendants("HOG_Parameters").Elements("use_sift").FirstOrDefault();
                if (node != null)
                {
                    UseSift = Boolean.Parse(node.Value);
                }

                // These entries are required: First throws when one is missing, and the catch
                // turns that into a false result.
                this.CameraNumber = Int32.Parse((document.Descendants("Resize_and_Crop_Parameters").Elements("camera_number").First()).Value);
                this.ImageScalePercent = Int32.Parse((document.Descendants("Resize_and_Crop_Parameters").Elements("image_scale_percent").First()).Value);
                this.RoiX = Double.Parse((document.Descendants("Resize_and_Crop_Parameters").Elements("roi_x").First()).Value);
                this.RoiY = Double.Parse((document.Descendants("Resize_and_Crop_Parameters").Elements("roi_y").First()).Value);
                this.RoiWidth = Double.Parse((document.Descendants("Resize_and_Crop_Parameters").Elements("roi_width").First()).Value);
                this.RoiHeight = Double.Parse((document.Descendants("Resize_and_Crop_Parameters").Elements("roi_height").First()).Value);
            }
            catch
            {
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Overwrites any existing file at the path. The roi_height and roi_width order differs
        /// from the read order, which is harmless because each element is looked up by name.
        /// </summary>
        public void SaveParameters(string parameterFile)
        {
            // create XML document, insert parameters
            global::System.Xml.Linq.XDocument document = new global::System.Xml.Linq.XDocument
                (
                    new global::System.Xml.Linq.XElement("Parameters",
                        new global::System.Xml.Linq.XElement("HOG_Parameters",
                            new global::System.Xml.Linq.XElement("context_percent", Ralvenia.Common.Core.Util.StringUtils.ToString(ContextPercent)),
                            new global::System.Xml.Linq.XElement("use_color", Ralvenia.Common.Core.Util.StringUtils.ToString(UseColor)),
                            new global::System.Xml.Linq.XElement("use_pca", Ralvenia.Common.Core.Util.StringUtils.ToString(UsePCA)),
                            new global::System.Xml.Linq.XElement("use_sift", Ralvenia.Common.Core.Util.StringUtils.ToString(UseSift))),
                        new global::System.Xml.Linq.XElement("Resize_and_Crop_Parameters",
                            new global::System.Xml.Linq.XElement("camera_number", Ralvenia.Common.Core.Util.StringUtils.ToString(CameraNumber)),
                            new global::System.Xml.Linq.XElement("image_scale_percent", Ralvenia.Common.Core.Util.StringUtils.ToString(ImageScalePercent)),
                            new global::System.Xml.Linq.XElement("roi_x", Ralvenia.Common.Core.Util.StringUtils.ToString(RoiX)),
                            new global::System.Xml.Linq.XElement("roi_y", Ralvenia.Common.Core.Util.StringUtils.ToString(RoiY)),
                            new global::System.Xml.Linq.XElement("roi_height", Ralvenia.Common.Core.Util.StringUtils.ToString(RoiHeight)),
                            new global::System.Xml.Linq.XElement("roi_width", Ralvenia.Common.Core.Util.StringUtils.ToString(RoiWidth))
                        )));

            document.Save(parameterFile);
        }

        /// <summary>
        /// Blocks are 2 by 2 cells with 9 bins, and the block stride is half a block, which is one
        /// cell.
        /// </summary>
        public void GenerateDescriptor(VisionCameraImage image, out HogDescriptorEx hOGDescriptor)
        {
            // constants
            const int cellPerBlock = 2;
            const int numOfBins = 9;

            int yResize;
            int xResize;
            int effectiveHeight;
            int effectiveWidth;
            int rowCropStart;
            int rowCropEnd;
            int columnCropStart;
            int columnCropEnd;

            CalculateSamplingParameters(image, out yResize, out xResize, out effectiveHeight, out effectiveWidth, out rowCropStart, out rowCropEnd, out columnCropStart, out columnCropEnd);

            // winsize
            int minCellDimension = 4; // do not modify
            // Cells are an eighth of the smaller ROI side but never below 4 pixels. A 100 by 60
            // region gives 7, while a 20 by 20 region gives 2, which is raised to 4.
            int cellDimension = Math.Min(effectiveWidth, effectiveHeight) / 8;
            cellDimension = Math.Max(cellDimension, minCellDimension);
            var cellSize = new global::System.Drawing.Size(cellDimension, cellDimension);
            var blockSize = new global::System.Drawing.Size(cellPerBlock * cellDimension, cellPerBlock * cellDimension);
            int blockDimension = cellPerBlock * cellDimension;
            var blockStride = new global::System.Drawing.Size(blockDimension / 2, blockDimension / 2);
            var winSize = new global::System.Drawing.Size((int)(effectiveHeight), (int)(effectiveWidth));

            // Trims the window so that its size minus one block is a whole number of strides,
            // letting blocks tile it exactly. With cell 10 (block 20, stride 10), a width of 105
            // gives (105 - 20) % 10 = 5 and is trimmed to 100. Because C# % keeps the sign, a
            // width of 15 gives -5 and grows to 20.
            int trimWidth = (winSize.Width - blockSize.Width) % blockStride.Width;
            int trimHeight = (winSize.Height - blockSize.Height) % blockStride.Height;
            winSize.Width = winSize.Width - trimWidth;
            winSize.Height = winSize.Height - trimHeight;

            // Adds one more stride where it still fits in the resized frame; height 100 becomes
            // 110 only if yResize is at least 110. The tiling rule still holds after this.
            if (winSize.Height + blockStride.Height <= yResize) winSize.Height = winSize.Height + blockStride.Height;
            if (winSize.Width + blockStride.Width <= xResize) winSize.Width = winSize.Width + blockStride.Width;

            hOGDescriptor = new HogDescriptorEx(winSize, blockSize, blockStride, cellSize, numOfBins);
        }

        public void CalculateSamplingParameters
        (
            VisionCameraImage image,
            out int yResize,
            out int xResize,
            out int objectRowSize,
            out int objectColumnSize,
            out int rowCropStart,
            out int rowCropEnd,
            out int columnCropStart,
            out int columnCropEnd
        )
        {
            int frameHeight = image.Camera.Information.FrameHeight;
            int frameWidth = image.Camera.Information.FrameWidth;
            // At 5 percent, a 1280 by 960 frame gives xResize 64 and yResize 48, and the int casts
            // truncate.
            double scaleFactor = ImageScalePercent / 100.0;

            yResize = (int)(frameHeight * scaleFactor);
            xResize = (int)(frameWidth * scaleFactor);


            double roiCenterXPix;
            double roiCenterYPix;
            double roiX = RoiX;
            double roiY = RoiY;
            double roiWidth = RoiWidth;
            double roiHeight = RoiHeight;
            image.ConvertToPixel(roiX, roiY, out roiCenterXPix, out roiCenterYPix);
            // Pixel y counts up from the bottom row; crop rows count down from the top.
            roiCenterYPix = frameHeight - 1 - roiCenterYPix;

            // Only the distances between the two corners are used, and they are taken as absolute
            // values. So the corners need no Y flip, and either axis direction yields a positive
            // size.
            double topLeftX = roiX - (roiWidth / 2);
            double topLeftY = roiY + (roiHeight / 2);
            double pixTopLeftX;
            double pixTopLeftY;
            image.ConvertToPixel(topLeftX, topLeftY, out pixTopLeftX, out pixTopLeftY);

            double bottomRightX = roiX + (roiWidth / 2);
            double bottomRightY = roiY - (roiHeight / 2);
            double pixBottomRightX;
            double pixBottomRightY;
            image.ConvertToPixel(bottomRightX, bottomRightY, out pixBottomRightX, out pixBottomRightY);

            double pixWidth = Math.Abs(pixBottomRightX - pixTopLeftX);
            double pixHeight = Math.Abs(pixTopLeftY - pixBottomRightY);

            // Scaling comes after the Y flip because the flip subtracts from the unscaled frame
            // height.
            roiCenterXPix *= scaleFactor;
            roiCenterYPix *= scaleFactor;
            pixWidth *= scaleFactor;
            pixHeight *= scaleFactor;

            rowCropStart = (int)(roiCenterYPix - (pixHeight / 2));
            rowCropEnd = (int)(roiCenterYPix + (pixHeight / 2));

            columnCropStart = (int)(roiCenterXPix - (pixWidth / 2));
            columnCropEnd = (int)(roiCenterXPix + (pixWidth / 2));

            objectRowSize = (int)pixWidth;
            objectColumnSize = (int)pixHeight;

            // context is for object grabbing
            double contextScale = ContextPercent / 100.0;
            // Context per side is a fraction of the resized frame, not of the ROI. yResize 48 with
            // ContextPercent 5 gives (int)2.4 = 2 rows added above and below.
            var yHalfContext = (int)(yResize * contextScale);
            var xHalfContext = (int)(xResize * contextScale);

            rowCropStart = Offset(rowCropStart, -yHalfContext, 0, yResize - 1);
            rowCropEnd = Offset(rowCropEnd, yHalfContext, 0, yResize - 1);
            columnCropStart = Offset(columnCropStart, -xHalfContext, 0, xResize - 1);
            columnCropEnd = Offset(columnCropEnd, xHalfContext, 0, xResize - 1);
        }

        /// <summary>
        /// Adds amount and then clamps, checking min first, so when max is below min the result is
        /// max. With a resized size of 0, max is -1 and every bound comes out -1.
        /// </summary>
        private int Offset(int value, int amount, int min, int max)
        {
            value += amount;
            if (value < min) value = min;
            if (value > max) value = max;
            return value;
        }

    }
}
