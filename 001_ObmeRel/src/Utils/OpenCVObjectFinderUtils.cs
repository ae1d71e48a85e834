using Emgu.CV;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;

namespace ObmeRel.Utils
{
    internal static class OpenCVObjectFinderUtils
    {
        public static int MaskFineDilationKernelSize = 25;

        /// <summary>
        /// Retrieves the coordinates of non-zero pixels in a binary mask.
        /// </summary>
        /// <param name="binaryMask">The binary mask (Mat object with Depth.U8 and one channel).</param>
        /// <returns>An array of Point objects representing the coordinates of non-zero pixels.</returns>
        public static global::System.Drawing.PointF[] GetNonZeroCoordinates(Emgu.CV.Mat binaryMask)
        {
            // An empty mask gives an empty array. Callers that take Min or Max over the result
            // then throw InvalidOperationException.
            var coordinatesList = new List<global::System.Drawing.PointF>();

            using (var nonZeroCoords = new Emgu.CV.Mat())
            {
                Emgu.CV.CvInvoke.FindNonZero(binaryMask, nonZeroCoords);

                var rawCoords = nonZeroCoords.GetData(); // This returns System.Array

                for (int i = 0; i < nonZeroCoords.Rows; i++)
                {
                    // FindNonZero yields one (x, y) pair per point, but index 0 is read as y and
                    // index 1 as x, so every returned PointF has its coordinates swapped.
                    // CropImageToSquare relies on this and swaps them back when it builds its
                    // rectangle, so both places must change together.
                    int y = (int)rawCoords.GetValue(i, 0, 0);
                    int x = (int)rawCoords.GetValue(i, 0, 1);
                    coordinatesList.Add(new global::System.Drawing.PointF(x, y));
                }
            }

            return coordinatesList.ToArray();
        }

        /// <summary>
        /// Crops an image to a square shape that fits non-zero pixels of a mask and returns the crop with the top-left corner coordinates.
        /// </summary>
        public static void CropImageToSquare(Emgu.CV.Mat image, Emgu.CV.Mat mask, out Emgu.CV.Mat squaredImage, out global::System.Drawing.Point topLeft)
        {
            CropImageToSquare(image, mask, -1, 1000000000, out squaredImage, out topLeft);
        }

        /// <summary>
        /// Crops an image to a square shape that fits non-zero pixels of a mask and returns the crop with the top-left corner coordinates.
        /// </summary>
        public static void CropImageToSquare(Emgu.CV.Mat image, Emgu.CV.Mat mask, int minSize, out Emgu.CV.Mat squaredImage, out global::System.Drawing.Point topLeft)
        {
            CropImageToSquare(image, mask, minSize, 1000000000, out squaredImage, out topLeft);
        }

        /// <summary>
        /// Crops an image to a square shape that fits non-zero pixels of a mask, adjusts to a minimum and maximum size, and centers the cropped content in the resulting square image.
        /// </summary>
        public static void CropImageToSquare(Emgu.CV.Mat image, Emgu.CV.Mat mask, int minSize, int maxSize, out Emgu.CV.Mat squaredImage, out global::System.Drawing.Point topLeft)
        {
            // Apply mask to the image
            Emgu.CV.Mat maskedImage = new Emgu.CV.Mat();
            // Only pixels under the mask are copied. Everything else in maskedImage stays black,
            // so the square contains nothing but the object on a black background.
            Emgu.CV.CvInvoke.BitwiseAnd(image, image, maskedImage, mask);

            Emgu.CV.Mat cropped = null;
            Emgu.CV.Mat temp = null;
            Emgu.CV.Mat roiMat = null;

            try
            {
                // Get the non-zero coordinates from the mask
                global::System.Drawing.PointF[] nonZeroCoords = GetNonZeroCoordinates(mask);

                // Calculate the bounding box around non-zero pixels
                int minX = (int)nonZeroCoords.Min(point => point.X);
                int maxX = (int)nonZeroCoords.Max(point => point.X);
                int minY = (int)nonZeroCoords.Min(point => point.Y);
                int maxY = (int)nonZeroCoords.Max(point => point.Y);

                // Create a rectangle for cropping based on the bounding box
                Rectangle roi = new Rectangle(minY, minX, maxY - minY + 1, maxX - minX + 1); // Swap X and Y for ROI

                // Crop the image to the bounding box
                cropped = new Emgu.CV.Mat(maskedImage, roi);

                // Pad the cropped image to ensure it's a square and equal dimensions
                int croppedHeight = cropped.Height;
                int croppedWidth = cropped.Width;

                // The side length is the larger of the bounding box's sides, raised to minSize and
                // then capped at maxSize. For example, a 40x70 box with minSize 100 and maxSize 80
                // gives a side of 80. The overloads without a limit pass -1 and 1000000000, so
                // neither clamp applies.
                int squareSize = Math.Max(Math.Max(croppedHeight, croppedWidth), minSize); // Use the larger dimension and minimum size
                squareSize = Math.Min(squareSize, maxSize); // Use the larger dimension and maximum size
                // Integer division puts any odd leftover pixel on the bottom or right. With a side
                // of 80 and a height of 40, the top padding is 20. The Math.Max keeps the offset
                // at zero when the crop is larger than the square.
                int paddingTop = Math.Max(0, (squareSize - croppedHeight) / 2);
                int paddingLeft = Math.Max(0, (squareSize - croppedWidth) / 2);

                // Create a black square image with the desired dimensions
                squaredImage = new Emgu.CV.Mat(new Size(squareSize, squareSize), image.Depth, image.NumberOfChannels);
                squaredImage.SetTo(new Emgu.CV.Structure.MCvScalar(0, 0, 0));

                // Calculate the top-left corner for centering the cropped image
                int topOffset = paddingTop > 0 ? paddingTop : 0;
                int leftOffset = paddingLeft > 0 ? paddingLeft : 0;

                // If cropped image is larger than the max size, we need to resize it
                if (croppedHeight > squareSize || croppedWidth > squareSize)
                {
                    // If the cropped image is too large, we crop it to fit within the square size
                    int resizeHeight = Math.Min(croppedHeight, squareSize);
                    int resizeWidth = Math.Min(croppedWidth, squareSize);

                    // Crop the cropped image if necessary to match squareSize dimensions
                    cropped = new Emgu.CV.Mat(cropped, new Rectangle(0, 0, resizeWidth, resizeHeight));
                }

                // Create a Region of Interest (ROI) in the square image
                roiMat = new Emgu.CV.Mat(squaredImage, new Rectangle(leftOffset, topOffset, cropped.Width, cropped.Height));

                // Copy the cropped content into the center of the square image
                cropped.CopyTo(roiMat);

                // Return both the cropped image and the top-left coordinate of the bounding box
                topLeft = new global::System.Drawing.Point(minY- leftOffset, minX- topOffset); // Return the original bounding box coordinates
            }
            finally
            {
                // Only dispose the Mats if they are not null
                temp?.Dispose();
                cropped?.Dispose();
                roiMat?.Dispose();
            }
        }

        /// <summary>
        /// This scans candidate positions in steps of translationStep and scores each template
        /// angle in the allowed range against the candidate patch, using cosine similarity of HOG
        /// vectors. It returns false only if no angle was ever scored. bestX and bestY are the
        /// top-left corner of the winning patch.
        /// </summary>
        public static bool GetOrientationDeltaWithSlidingWindow(Emgu.CV.Mat templateImgColor, Emgu.CV.Mat candidateImgColor, ObjectFinderTemplate template, double angleStep, double angleMin, double angleMax, int translationStep, double translationXMin, double translationXMax, double translationYMin, double translationYMax, bool useColor, Action checkForCancelHelper, out double bestAngle, out double bestSimilarity, out int bestX, out int bestY)
        {            
            bestAngle = 0;
            bestSimilarity = -1;
            bestX = -1; bestY = -1;
            bool matchFound = false;
           
            int templateH = templateImgColor.Rows;
            int templateW = templateImgColor.Cols;

            HogDescriptorEx hog = template.HogStruct;
            double[] tplAngles = template.Angles;
            List<float[]> tplHOGs;
            if (useColor)
                tplHOGs = template.HogData;
            else
                tplHOGs = template.HogGrayData;
            // The loop bound keeps the template-sized patch inside the candidate image. Positions
            // outside the translation limits are skipped rather than left out of the loop, so they
            // still cost an iteration.
            for (int y = 0; y <= candidateImgColor.Rows - templateH; y += translationStep)
            {
                if (y < translationYMin || y > translationYMax)
                    continue;
               
                for (int x = 0; x <= candidateImgColor.Cols - templateW; x += translationStep)
                {
                    if ( (x < translationXMin) || (x > translationXMax))
                        continue;
                    if (checkForCancelHelper != null)
                        checkForCancelHelper();

                    // Crop candidate patch and compute HOG
                    Rectangle rect = new Rectangle(x, y, templateW, templateH);
                    Emgu.CV.Mat candidateHog = null;
                    // The sub-Mat is cloned because ComputeHogFeatures converts 3-channel input in
                    // place. Without the clone, that conversion would overwrite candidateImgColor.
                    using (Emgu.CV.Mat candidatePatch = new Emgu.CV.Mat(candidateImgColor, rect).Clone())
                    {
                        candidateHog = ConvertFloatArrayToMat(ComputeHogFeatures(candidatePatch, hog, useColor));
                    }
                    // Sweep rotations
                    double lastScoredAngle = 1e3;
                    foreach (double angle in tplAngles)
                    {
                        if (checkForCancelHelper != null)
                            checkForCancelHelper();
                        // check angular range
                        if (angleMin < 0)
                        {
                            if (angle > angleMax && angle < angleMin + 360)
                                continue;
                        }
                        else if (angleMax > 360)
                        {
                            if (angle > angleMax - 360 && angle < angleMin)
                                continue;
                        }
                        else
                        {
                            if (angle < angleMin || angle > angleMax)
                                continue;
                        }

                        // This thins the sweep. An angle within angleStep of the last angle that
                        // was scored is skipped, so with tplAngles in ascending order at most
                        // about one angle per angleStep is evaluated. lastScoredAngle starts at 1e3
                        // so that the first angle is never skipped.
                        if (Math.Abs(angle - lastScoredAngle) < angleStep)
                            continue;
                        // Array.IndexOf returns the first match. If tplAngles contains duplicates,
                        // they all map to the same HOG entry.
                        int idx = Array.IndexOf(tplAngles, angle);
                        Emgu.CV.Mat tempHog = ConvertFloatArrayToMat(tplHOGs[idx]);

                        // Cosine similarity
                        double denom = CvInvoke.Norm(tempHog) * CvInvoke.Norm(candidateHog);

                        // Both vectors are unit-normalised in ComputeHogFeatures, so a product of
                        // norms below 0.1 means at least one vector is almost all zeros, for
                        // example a flat patch. Skipping it avoids a near-division by zero.
                        if (denom < 0.1)
                            continue;
                        if (tempHog.Rows != candidateHog.Rows || tempHog.Cols != candidateHog.Cols)
                        {
                            // tempHog is disposed only after its Size has been read.
                            Console.WriteLine($"Shape mismatch: tempHog shape: {tempHog.Size}, candidateHog shape: {candidateHog.Size}");
                            tempHog.Dispose();
                            continue;
                        }
                        double sim = tempHog.Dot(candidateHog) / denom;
                        tempHog.Dispose();
                        // lastScoredAngle is only advanced after an angle has actually been scored.
                        // An angle skipped for a low norm or a shape mismatch therefore does not
                        // suppress its neighbours.
                        lastScoredAngle = angle;
                        if (sim > bestSimilarity)
                        {
                            bestSimilarity = sim;
                            bestAngle = angle;
                            bestX = x;
                            bestY = y;
                            matchFound = true;
                        }
                    }
                    candidateHog.Dispose();
                }
            }           

            return matchFound;
        }

        /// <summary>
        /// Computes HOG features for either color (all 3 channels in LAB image) or grayscale.
        /// </summary>
        public static float[] ComputeHogFeatures(Emgu.CV.Mat img, HogDescriptorEx hog, bool useColor)
        {
            double eps = 1e-8;
            List<float> featList = new List<float>();
            if (img.NumberOfChannels == 3)
            {
                // For color, we assume the image is in LAB space
                CvInvoke.CvtColor(img, img, Emgu.CV.CvEnum.ColorConversion.Bgr2Rgb);
                if (!useColor)
                {
                    using (Emgu.CV.Mat gray = new Emgu.CV.Mat())
                    {
                        // The grey conversion runs on data that has just been swapped to RGB.
                        // Because of that, the red and blue weights are effectively exchanged
                        // compared with a direct BGR-to-grey conversion.
                        CvInvoke.CvtColor(img, gray, Emgu.CV.CvEnum.ColorConversion.Bgr2Gray);

                        float[] hogFeat = NormalizeFeatures(hog.Descriptor.Compute(gray), eps);
                        featList.AddRange(hogFeat);                        
                    }                   
                }
                else
                {
                    // Process each channel separately.
                    for (int ch = 0; ch < 3; ch++)
                    {
                        // With a 3-channel image, useColor selects the per-channel descriptor and
                        // ignores grey. A 1-channel image always takes the grey path below,
                        // whatever useColor is set to.
                        using (Emgu.CV.Mat chanMat = new Emgu.CV.Mat(img.Size, Emgu.CV.CvEnum.DepthType.Cv8U, 1))
                        {
                            CvInvoke.ExtractChannel(img, chanMat, ch);                            
                            float[] hogFeat = NormalizeFeatures(hog.Descriptor.Compute(chanMat), eps);                            
                            featList.AddRange(hogFeat);
                        }
                    }
                }
            }
            else
            {
                // Assume grayscale input.
                float[] hogFeat = NormalizeFeatures(hog.Descriptor.Compute(img).ToArray(), eps);                
                featList.AddRange(hogFeat);
            }
            return featList.ToArray();
        }


        /// <summary>
        /// Finds the geometric center (centroid) of the non-zero areas in a binary mask.
        /// </summary>
        /// <param name="mask">A binary mask where non-zero areas represent the object.</param>
        /// <returns>The geometric center as a Point (X, Y).</returns>
        public static global::System.Drawing.Point FindGeometricCenter(Emgu.CV.Mat mask)
        {

            int centerX, centerY;
            // An all-zero mask gives M00 = 0. The division then yields NaN or Infinity, and the
            // int cast of that value is undefined.
            using (Emgu.CV.Moments moments = Emgu.CV.CvInvoke.Moments(mask))
            {
                centerX = (int)(moments.M10 / moments.M00); // X-coordinate
                centerY = (int)(moments.M01 / moments.M00); // Y-coordinate
            }

            // Calculate the center of mass from moments
            return new global::System.Drawing.Point(centerX, centerY);
        }

        // Function to fill the entire rectangle (minimum area around contour)
        public static Emgu.CV.Mat FillMinAreaRectangle(Emgu.CV.Mat binaryMask, byte fillValue = 255)
        {

            // Find non-zero points
            using (var contours = new Emgu.CV.Util.VectorOfPoint())
            {
                // Every non-zero pixel is used, not a contour. The rectangle therefore covers all
                // blobs in the mask together as a single rotated box.
                Emgu.CV.CvInvoke.FindNonZero(binaryMask, contours);
                // Get the minimum area rectangle
                Emgu.CV.Structure.RotatedRect rotatedRect = Emgu.CV.CvInvoke.MinAreaRect(contours);

                // Get the four corners of the minimum area rectangle
                PointF[] rectPointsF = rotatedRect.GetVertices();
                global::System.Drawing.Point[] rectPoints = Array.ConvertAll(rectPointsF, global::System.Drawing.Point.Round);

                // Create an output mask (initialized to 0)
                Emgu.CV.Mat filledMask = new Emgu.CV.Mat(binaryMask.Size, Emgu.CV.CvEnum.DepthType.Cv8U, 1);
                filledMask.SetTo(new Emgu.CV.Structure.MCvScalar(0));

                // Convert the rectangle points to Emgu.CV format
                using (var rectVector = new Emgu.CV.Util.VectorOfPoint(rectPoints))
                {
                    // Fill the rectangular area in the filled mask
                    Emgu.CV.CvInvoke.FillPoly(filledMask, new Emgu.CV.Util.VectorOfVectorOfPoint(rectVector), new Emgu.CV.Structure.MCvScalar(fillValue));
                }
                return filledMask;
            }
        }


        /// <summary>
        /// Returns individual object masks as numpy arrays.
        /// </summary>
        public static void GetObjectMasks(
             Emgu.CV.Mat image, int threshold1, int threshold2, int minSamples, double sizeM,
                bool breakUpLargeBlobs,
                List<ObjectFinderTemplate> templates, double areaSimilarityThreshold, bool useColor,
                Action checkForCancelHelper, Action<Emgu.CV.Mat, string> imageLoggerHelper,
                    out Emgu.CV.Mat[] individualMasksSorted, out double[] areasSorted, out double[] widthsSorted, out double[] heightsSorted,
                        out List<double[,]> hsvArraysSorted, out bool[] edgeOccludedArraySorted,
                        bool GenerateDebugImages)
        {            
            individualMasksSorted = new Emgu.CV.Mat[0];
            areasSorted = new double[0];
            widthsSorted = new double[0];
            heightsSorted = new double[0];
            hsvArraysSorted =  new List<double[,]>();
            edgeOccludedArraySorted = new bool[0];
            double smallestObjectSize = sizeM * sizeM;

            List<Emgu.CV.Mat> individualMasks = new List<Emgu.CV.Mat>();
            List<double> areas = new List<double>();
            List<double> widths = new List<double>();
            List<double> heights = new List<double>();
            List<int> nzeros = new List<int>();
            List<double[,]> hsvArrays = new List<double[,]>();
            List<bool> edgeOccludedArray = new List<bool>();
            Emgu.CV.Mat gmask = null;
            // sizeM is used as pixels per micron, so merge_eps is about 10 microns in pixels. With
            // sizeM = 2, for example, it is 20 px. Components whose centroids are closer than this
            // are treated as one object.
            int merge_eps = (int)Math.Round(10 * sizeM); // 10 microns

            try
            {
                Stopwatch totalTimer = Stopwatch.StartNew();
                Stopwatch imgenhstopwatch = Stopwatch.StartNew();
                var cimage = EnhanceImageColor(image, sizeM);
                imgenhstopwatch.Stop();
                imageLoggerHelper?.Invoke(image, "compressed_color");
                imageLoggerHelper?.Invoke(cimage, "compressed_color_enhanced");

                Stopwatch edgeMaskTimer = Stopwatch.StartNew();
                gmask = GetEdgeMask(image, cimage, sizeM, imageLoggerHelper, threshold1, threshold2);                
                edgeMaskTimer.Stop();

                Stopwatch splitTimer = Stopwatch.StartNew(); 
                List<Emgu.CV.Mat> equisegregatedMasks = new List<Emgu.CV.Mat>();
                // A split is only attempted when some grouped blob is outside 0.6 area similarity
                // of every template. mintemplatesize is passed in as the smallestObjectSize of the
                // split routines.
                if (breakUpLargeBlobs && templates.Count > 0)
                {
                    double mintemplatesize = templates.Select(t => t.Area).Min();
                    if (isSplitNeeded(gmask, templates, merge_eps, areaSimilarityThreshold, mintemplatesize))
                    {
                        SplitBinaryMask(gmask, image, templates, merge_eps, sizeM, areaSimilarityThreshold, mintemplatesize, out equisegregatedMasks);
                    }
                }
                // If the split produced nothing, or was not attempted, the plain distance-merged
                // components are used instead. Either way, every mask below comes from this list.
                if (equisegregatedMasks.Count == 0)
                {
                    DistanceMergedConnectedComponents(gmask, merge_eps, out equisegregatedMasks, out _);
                }
                splitTimer.Stop();

                int morphKernelSize = NearestOddNumber(5 * sizeM); // 5 microns
                for (int i = 0; i < equisegregatedMasks.Count; i++)
                {
                    Emgu.CV.Mat individualMask = equisegregatedMasks[i];
                    imageLoggerHelper?.Invoke(individualMask, "mask indices: " + (i + 1) + " of " + (equisegregatedMasks.Count + 1));
                    // Measure the dimensions of the mask
                    GetMaskDimensions(individualMask, out double width, out double height, out double area);
                    // The area threshold is 4000 * sizeM squared. At sizeM = 2 that is 16000 px²
                    // of rotated-box area. The masks dropped here are disposed straight away
                    // because they are never returned.
                    if (area < 4000 * smallestObjectSize)
                    {
                        individualMask.Dispose();
                        continue;
                    }

                    double objSize = Math.Sqrt(height * height + width * width);
                    // The closing kernel is the odd number nearest the diagonal of the rotated
                    // box. This lets it fill holes up to the size of the object itself.
                    int objectMorphKernelSize = NearestOddNumber(objSize); // neighborhood size for filling holes based on estimated object size
                    individualMask = MorphWithBorder(individualMask, Emgu.CV.CvEnum.MorphOp.Close, objectMorphKernelSize);

                    // The HSV percentiles are taken after the closing and before the dilation. The
                    // colour therefore comes from the object's own extent and not from the grown
                    // margin.
                    var hsvArray = GetHSVPercentiles(image, individualMask);                    
                    individualMask = MorphWithBorder(individualMask, Emgu.CV.CvEnum.MorphOp.Dilate, morphKernelSize);

                    // 100 / 10 is integer division equal to 10, so the threshold is 10 * sizeM.
                    double edgeOccludedThreshold = 100 / 10 * sizeM; // margin from the edge of the image to check for occlusion                    

                    int numEdgePix = NumEdgePixels(individualMask);
                    // Edge pixels are scaled by 100 / sqrt(area), which makes the test independent
                    // of object size. Example: 20 edge pixels with an area of 40000 give 100 * 20
                    // / 200 = 10, and at sizeM = 1 that is not above 10, so the object is not
                    // marked occluded.
                    bool edgeOccluded = 100 * numEdgePix / Math.Sqrt(area) > edgeOccludedThreshold;

                    imageLoggerHelper?.Invoke(individualMask, "final mask indices: " + (i + 1) + " of " + (equisegregatedMasks.Count + 1));
                    individualMasks.Add(individualMask);
                    widths.Add(width);
                    heights.Add(height);
                    areas.Add(area);
                    nzeros.Add(Emgu.CV.CvInvoke.CountNonZero(individualMask));
                    hsvArrays.Add(hsvArray);
                    edgeOccludedArray.Add(edgeOccluded);
                }
                // Sort the masks by size in descending order
                var sortedItems = nzeros
                                    .Select((value, index) => new { Index = index, Value = value })
                                    .OrderByDescending(item => item.Value) // Sort by pixel count in descending order
                                    .ToList();

                areasSorted = sortedItems.Select(item => (double)areas[item.Index]).ToArray();
                individualMasksSorted = sortedItems.Select(item => individualMasks[item.Index]).ToArray();
                widthsSorted = sortedItems.Select(item => widths[item.Index]).ToArray();
                heightsSorted = sortedItems
                                    .Select(item => heights[item.Index])
                                    .ToArray(); // Reorder heights accordingly
                // Update hsvArraysSorted
                hsvArraysSorted = sortedItems.Select(item => hsvArrays[item.Index]).ToList();
                // Update edgeOccludedArraySorted
                edgeOccludedArraySorted = sortedItems.Select(item => edgeOccludedArray[item.Index]).ToArray();

                totalTimer.Stop();
                if (GenerateDebugImages)
                {
                    Console.WriteLine($"Image Enhancement Time: {imgenhstopwatch.ElapsedMilliseconds}");
                    Console.WriteLine($"Edge Detection Time: {edgeMaskTimer.ElapsedMilliseconds}");
                    Console.WriteLine($"Mask split Time: {splitTimer.ElapsedMilliseconds}");
                    Console.WriteLine($"Total Mask Generation Time: {totalTimer.ElapsedMilliseconds}");
                }
            }
            finally
            {
                // gmask belongs only to this method. The masks that are returned are separate
                // Mats, and the caller owns them.
                gmask?.Dispose();  // Must be disposed here to avoid a memory leak
            }
        }

        // Function to fill the entire rectangle (minimum area around contour)
        public static Emgu.CV.Mat MinAreaBoundingBoxMask(Emgu.CV.Mat binaryMask, bool largestContourOnly = true)
        {
            // Initialize the filled mask        
            Emgu.CV.Mat filledMask = new Emgu.CV.Mat(binaryMask.Size, Emgu.CV.CvEnum.DepthType.Cv8U, 1);
            filledMask.SetTo(new Emgu.CV.Structure.MCvScalar(0));

            using (var contours = new Emgu.CV.Util.VectorOfVectorOfPoint())
            {
                using (var hierarchy = new Emgu.CV.Mat())
                {
                    try
                    {
                        // Find contours
                        CvInvoke.FindContours(binaryMask, contours, hierarchy,
                            Emgu.CV.CvEnum.RetrType.External,
                            Emgu.CV.CvEnum.ChainApproxMethod.ChainApproxSimple);
                        if (contours.Size > 0)
                        {
                            // Determine contours to process
                            Emgu.CV.Util.VectorOfPoint filteredContours = new Emgu.CV.Util.VectorOfPoint();

                            // If largestContourOnly, find and use only the largest contour
                            if (largestContourOnly)
                            {
                                // maxArea starts at 0, so contours with zero area, such as lines
                                // or single points, are never chosen. If every contour has zero
                                // area, the output stays blank.
                                double maxArea = 0;
                                int maxContourIndex = -1;

                                for (int i = 0; i < contours.Size; i++)
                                {
                                    double area = Emgu.CV.CvInvoke.ContourArea(contours[i]);
                                    if (area > maxArea)
                                    {
                                        maxArea = area;
                                        maxContourIndex = i;
                                    }
                                }

                                if (maxContourIndex >= 0)
                                {
                                    filteredContours.Push(contours[maxContourIndex]);
                                }
                            }
                            else
                            {
                                // Use all contours
                                for (int i = 0; i < contours.Size; i++)
                                {
                                    filteredContours.Push(contours[i]);
                                }
                            }

                            // Process the contour(s) to create min area rectangles
                            if (filteredContours.Size > 0)
                            {
                                // Get the minimum area rectangle
                                Emgu.CV.Structure.RotatedRect rotatedRect = Emgu.CV.CvInvoke.MinAreaRect(filteredContours);

                                // Get the four corners of the minimum area rectangle
                                global::System.Drawing.PointF[] rectPointsF = rotatedRect.GetVertices();
                                global::System.Drawing.Point[] rectPoints = Array.ConvertAll(rectPointsF, global::System.Drawing.Point.Round);

                                // Convert the rectangle points to Emgu.CV format
                                using (var rectVector = new Emgu.CV.Util.VectorOfPoint(rectPoints))
                                {
                                    // Fill the rectangular area in the filled mask
                                    Emgu.CV.CvInvoke.FillConvexPoly(filledMask, rectVector, new Emgu.CV.Structure.MCvScalar(255));
                                }
                            }
                        }
                    }
                    catch (global::System.Exception ex)
                    {
                        Console.WriteLine("Error processing mask: " + ex.Message);
                    }
                }
            }

            return filledMask;
        }

        /// <summary>
        /// Resizes a binary mask (with values 0 and 255) using linear interpolation.
        /// </summary>
        /// <param name="source">The input binary mask, expected to be single-channel with values 0 and 255.</param>
        /// <param name="xFactor">The scaling factor to apply to the both X and Y dimensions of the mask.</param>
        /// <returns>A new binary mask resized by the given factor, retaining binary integrity with values 0 and 255.</returns>
        public static Emgu.CV.Mat resizeWrapper(Emgu.CV.Mat source, double xFactor, bool binaryMask = true)

        {
            // The new size is truncated, so a factor below 1 can reach 0 on very small inputs.
            // Resize then fails.
            int newWidth = (int)(source.Width * xFactor);
            int newHeight = (int)(source.Height * xFactor);
            return resizeWrapper(source, newWidth, newHeight, binaryMask);
        }

        /// <summary>
        /// Resizes a binary mask (with values 0 and 255) using linear interpolation.
        /// </summary>
        /// <param name="source">The input binary mask, expected to be single-channel with values 0 and 255.</param>
        /// <param name="newWidth">The width of the resized mask.</param>
        /// <param name="newHeight">The height of the resized mask.</param>
        /// <returns>A new binary mask of the given size, retaining binary integrity with values 0 and 255.</returns>
        public static Emgu.CV.Mat resizeWrapper(Emgu.CV.Mat source, int newWidth, int newHeight, bool binaryMask = true)
        {
            // Initialize the destination mask with the desired size and the same type as source.      
            Emgu.CV.Mat destination = new Emgu.CV.Mat();

            // Resize using linear interpolation
            Emgu.CV.CvInvoke.Resize(source, destination, new global::System.Drawing.Size(newWidth, newHeight), 0, 0, Emgu.CV.CvEnum.Inter.Linear);

            // Binarize to ensure values are either 0 or 255
            if (binaryMask)
                Emgu.CV.CvInvoke.Threshold(destination, destination, 50, 255, Emgu.CV.CvEnum.ThresholdType.Binary);

            return destination;
        }

        /// <summary>
        /// Calculates the percentiles of the HSV values of the pixels in the RGB image.
        /// </summary>
        /// <returns>A 2D array of the percentiles of the HSV values.</returns>
        public static double[,] GetHSVPercentiles(Emgu.CV.Mat colorImage0, Emgu.CV.Mat mask, double[] percentiles = null)
        {
            if (percentiles == null)
                percentiles = new double[] { 10.0, 20.0, 30.0, 40.0, 50.0, 60.0, 70.0, 80.0, 90.0 };

            // Copy the pixels inside the mask
            Emgu.CV.Mat colorImage = new Emgu.CV.Mat();
            // Pixels outside the mask are left at zero in the copy. The non-zero filter below
            // tells object from background this way, so pure black pixels inside the object are
            // dropped as well.
            colorImage0.CopyTo(colorImage, mask);
            // Resize to a smaller image
            Mat resizedImage = resizeWrapper(colorImage, xFactor: 0.3, binaryMask: false);
            // Access pixel data directly
            byte[] bgrPixels = resizedImage.GetData(true).Cast<byte>().ToArray();

            int totalPixels = resizedImage.Rows * resizedImage.Cols;
            // Filter pixels in the mask (non-zero pixels)
            var validIndices = Enumerable.Range(0, totalPixels).Where(i => bgrPixels[i * 3] > 0 || bgrPixels[i * 3 + 1] > 0 || bgrPixels[i * 3 + 2] > 0).ToArray();

            // Small output percentiles
            double[,] valuePercentiles = new double[3, percentiles.Length];

            // When the mask covers nothing, all percentiles are 0. HsvHistogramSimilarity then
            // compares this against real values as if it were a black, unsaturated colour.
            if (validIndices.Length == 0)
                return valuePercentiles;

            // Convert BGR to HSV and extract HSV data
            Mat hsv = new Mat();
            CvInvoke.CvtColor(resizedImage, hsv, Emgu.CV.CvEnum.ColorConversion.Bgr2Hsv);
            // Access pixel data directly
            byte[] hsvPixels = hsv.GetData(true).Cast<byte>().ToArray();
            // Extract HSV values for valid pixels
            var hValues = validIndices.Select(i => (double)hsvPixels[i * 3]).ToArray();
            var sValues = validIndices.Select(i => (double)hsvPixels[i * 3 + 1]).ToArray();
            var vValues = validIndices.Select(i => (double)hsvPixels[i * 3 + 2]).ToArray();
            // Calculate percentiles for each channel
            var hPercentiles = CalculatePercentiles(hValues, percentiles);
            var sPercentiles = CalculatePercentiles(sValues, percentiles);
            var vPercentiles = CalculatePercentiles(vValues, percentiles);

            for (int i = 0; i < percentiles.Length; i++)
            {
                valuePercentiles[0, i] = hPercentiles[i];
                valuePercentiles[1, i] = sPercentiles[i];
                valuePercentiles[2, i] = vPercentiles[i];
            }            
            return valuePercentiles;
        }

        // Helper method to calculate percentiles
        private static double[] CalculatePercentiles(double[] data, double[] percentiles)
        {
            // This sorts the caller's array in place.
            Array.Sort(data);
            int n = data.Length;
            return percentiles.Select(p =>
            {
                // This interpolates on the 0-based rank p/100*(n-1). Example: with n = 5 and p =
                // 30, the index is 1.2, so the result is 0.8 * data[1] + 0.2 * data[2].
                double index = (p / 100.0) * (n - 1);
                int lowerIndex = (int)Math.Floor(index);
                int upperIndex = (int)Math.Ceiling(index);

                // Linear interpolation
                if (lowerIndex == upperIndex)
                    return data[lowerIndex];
                else
                {
                    double weight = index - lowerIndex;
                    return data[lowerIndex] * (1 - weight) + data[upperIndex] * weight;
                }
            }).ToArray();
        }

        private static Emgu.CV.Mat EnhanceImageColor(Emgu.CV.Mat image, double sizeM)
        {
            // Enhance the contrast of the BGR image

            double scale_factor = (Math.Pow((5 / sizeM) / 10, -0.5));   // this is to give larger window for larger objects          
            scale_factor = Math.Min(scale_factor, 1.2);
            // Apply bilateral filter
            Emgu.CV.Mat bilateralFiltered = new Emgu.CV.Mat();
            CvInvoke.BilateralFilter(image, bilateralFiltered, (int)(9 * scale_factor), (int)(100 * scale_factor), (int)(100 * scale_factor));

            // Convert BGR to LAB
            Emgu.CV.Mat lab = new Emgu.CV.Mat();
            CvInvoke.CvtColor(bilateralFiltered, lab, Emgu.CV.CvEnum.ColorConversion.Bgr2Lab);

            // Split LAB channels
            Emgu.CV.Mat[] labChannels = lab.Split();

            // Apply CLAHE on the L channel           
            int tileWidth = Math.Max(4, (int)(labChannels[0].Width * 0.03 * scale_factor));
            int tileHeight = Math.Max(4, (int)(labChannels[0].Height * 0.03 * scale_factor));
            Size tileGridSize = new Size(tileWidth, tileHeight);
            double clipLimit = 2.0 * scale_factor; // Contrast limit for CLAHE
            Emgu.CV.Mat l_clahe = new Emgu.CV.Mat();
            CvInvoke.CLAHE(labChannels[0], clipLimit, tileGridSize, l_clahe);

            labChannels[0] = l_clahe;

            // Merge the channels back
            Emgu.CV.Mat mergedLab = new Emgu.CV.Mat();
            using (Emgu.CV.Util.VectorOfMat vectorOfMat = new Emgu.CV.Util.VectorOfMat())
            {
                vectorOfMat.Push(labChannels[0]);
                vectorOfMat.Push(labChannels[1]);
                vectorOfMat.Push(labChannels[2]);
                CvInvoke.Merge(vectorOfMat, mergedLab);
            }

            // Convert back to BGR
            Emgu.CV.Mat enhancedRgb = new Emgu.CV.Mat();
            CvInvoke.CvtColor(mergedLab, enhancedRgb, Emgu.CV.CvEnum.ColorConversion.Lab2Bgr);
            return enhancedRgb;
        }

        /// <summary>
        /// Calculates the given percentile of a given sequence.
        /// </summary>
        /// <param name="sequence">Array of bytes to be evaluated</param>
        /// <param name="percentile">Percentile to be retrieved from sequence</param>
        /// <returns>Percentile value from sequence</returns>
        private static double Percentile(byte[] sequence, double percentile)
        {
            // This sorts the caller's array in place. getDistrHSV passes a fresh ToArray copy on
            // each call for this reason.
            Array.Sort(sequence);
            int N = sequence.Length;
            // This is a 1-based rank. n runs from 1 at the 0th percentile to N at the 100th, and
            // element k - 1 is interpolated towards element k. Example: with N = 5 at the 40th
            // percentile, n = 2.6, giving s[1] + 0.6 * (s[2] - s[1]).
            double n = (N - 1) * percentile / 100.0 + 1.0;

            if (n == 1d)
                return sequence[0];
            else if (n == N)
                return sequence[N - 1];
            else
            {
                int k = (int)n;
                if (k <= 0 || k >= N)
                    throw new IndexOutOfRangeException("Calculated index is out of bounds.");

                double d = n - k;
                return sequence[k - 1] + d * (sequence[k] - sequence[k - 1]);
            }
        }


        /// <summary>
        /// Retrieves the 40th and 60th percentiles of H, S, and V values from the masked region of an HSV image.
        /// </summary>
        public static bool getDistrHSV(Emgu.CV.Mat hsvImage, Emgu.CV.Mat mask, 
            out double hLow, out double hHigh, out double sLow, out double sHigh, out double vLow, out double vHigh)
        {      
            // Apply mask to the HSV image
            Emgu.CV.Mat maskedImage = new Emgu.CV.Mat();
            CvInvoke.BitwiseAnd(hsvImage, hsvImage, maskedImage, mask);

            // Resize masked HSV image to reduce processing load
            Emgu.CV.Mat resizedMaskedImage = new Emgu.CV.Mat();
            CvInvoke.Resize(maskedImage, resizedMaskedImage, new Size(), 0.25, 0.25, Emgu.CV.CvEnum.Inter.Linear);

            // Extract H, S, and V channels correctly
            Emgu.CV.Util.VectorOfMat channels = new Emgu.CV.Util.VectorOfMat();
            CvInvoke.Split(resizedMaskedImage, channels);

            Emgu.CV.Mat hChannelMat = channels[0];
            Emgu.CV.Mat sChannelMat = channels[1];
            Emgu.CV.Mat vChannelMat = channels[2];

            // Convert to byte arrays
            byte[] hChannel = new byte[hChannelMat.Total.ToInt32()];
            byte[] sChannel = new byte[sChannelMat.Total.ToInt32()];
            byte[] vChannel = new byte[vChannelMat.Total.ToInt32()];

            hChannelMat.CopyTo(hChannel);
            sChannelMat.CopyTo(sChannel);
            vChannelMat.CopyTo(vChannel);

            // Extract non-zero masked pixels
            List<byte> maskedHValues = new List<byte>();
            List<byte> maskedSValues = new List<byte>();
            List<byte> maskedVValues = new List<byte>();

            for (int i = 0; i < hChannel.Length; i++)
            {
                // A pixel counts as inside the mask only if one of its HSV channels is non-zero.
                // Genuine pixels with zero hue, zero saturation and zero value are excluded along
                // with the masked-out area.
                if (hChannel[i] > 0 || sChannel[i] > 0 || vChannel[i] > 0)
                {
                    maskedHValues.Add(hChannel[i]);
                    maskedSValues.Add(sChannel[i]);
                    maskedVValues.Add(vChannel[i]);
                }
            }

            // If masked region is not empty, calculate percentiles
            if (maskedHValues.Count > 0)
            {
                double lowPercentile = 40.0;
                double highPercentile = 60.0;

                // Calculate percentiles for H, S, and V
                hLow = Percentile(maskedHValues.ToArray(), lowPercentile);
                hHigh = Percentile(maskedHValues.ToArray(), highPercentile);

                sLow = Percentile(maskedSValues.ToArray(), lowPercentile);
                sHigh = Percentile(maskedSValues.ToArray(), highPercentile);

                vLow = Percentile(maskedVValues.ToArray(), lowPercentile);
                vHigh = Percentile(maskedVValues.ToArray(), highPercentile);
            }
            else
            {
                // If no valid pixels, stop the code
                hLow = hHigh = sLow = sHigh = vLow = vHigh = 0;
                return false;
            }            
            return true;
        }

        /// <summary>
        /// Retrieves the background mask, by exclusing the given mask from input image. 
        /// </summary>
        public static void getBkgrnd(Emgu.CV.Mat inputImage0, Emgu.CV.Mat mask0, out Emgu.CV.Mat backgroundMask, double sizeM)
        {
            Emgu.CV.Mat hsvImage = new Emgu.CV.Mat();

            double resizeFactor = 1;
            Emgu.CV.Mat inputImage = resizeWrapper(inputImage0, xFactor: resizeFactor, binaryMask: false);
            Emgu.CV.Mat mask = resizeWrapper(mask0, xFactor: resizeFactor);

            CvInvoke.CvtColor(inputImage, hsvImage, Emgu.CV.CvEnum.ColorConversion.Bgr2Hsv);

            Emgu.CV.Mat rectMask = MinAreaBoundingBoxMask(mask, largestContourOnly: false);

            backgroundMask = new Emgu.CV.Mat(inputImage.Rows, inputImage.Cols, Emgu.CV.CvEnum.DepthType.Cv8U, 1);
            backgroundMask.SetTo(new Emgu.CV.Structure.MCvScalar(0));
            Emgu.CV.Mat tentativeMask = backgroundMask.Clone();

            // ~rectMask selects everything outside the rotated boxes, so the colour reference
            // comes from the area around the objects.
            if (!getDistrHSV(hsvImage, ~rectMask, 
                out double hLow, out double hHigh, out double sLow, out double sHigh, out double vLow, out double vHigh))
            {
                backgroundMask = resizeWrapper(backgroundMask, inputImage0.Width, inputImage0.Height);
                return;
            }

            int radius = Math.Max(3, NearestOddNumber(11 * resizeFactor * sizeM));
            Emgu.CV.Mat maskOpened = MorphWithBorder(mask, Emgu.CV.CvEnum.MorphOp.Open, radius);
            // Opening removes structures thinner than the radius. Subtracting the opened mask
            // leaves those thin parts near the outline, and they are kept out of the background.
            Emgu.CV.Mat outerBorderOfObject = mask & ~maskOpened;

            var hsvData = hsvImage.GetData(true) as byte[,,];
            var backgroundMaskData = backgroundMask.GetData(true) as byte[,];
            var tentativeMaskData = tentativeMask.GetData(true) as byte[,];

            double tentativeMaskThreshold = 20;
            double backgroundMaskThreshold = 30;

            // Weighting factors
            double wH = 0.7; // Higher weight for Hue
            double wS = 0.2; // Medium-low weight for Saturation
            double wV = 0.1; // Lowest weight for Value

            for (int row = 0; row < hsvImage.Rows; row++)
            {
                for (int col = 0; col < hsvImage.Cols; col++)
                {
                    // Extract the hue channel value                              
                    byte h = hsvData[row, col, 0];
                    byte s = hsvData[row, col, 1];
                    byte v = hsvData[row, col, 2];

                    // Calculate the absolute difference between the pixel value and the average (hLow + hHigh) / 2                
                    double hDiff = Math.Abs(h - ((hLow + hHigh) / 2));
                    double sDiff = Math.Abs(s - ((sLow + sHigh) / 2));
                    double vDiff = Math.Abs(v - ((vLow + vHigh) / 2));

                    // Compute the weighted diff (HSV distance)
                    double diff = Math.Sqrt(wH * hDiff * hDiff + wS * sDiff * sDiff + wV * vDiff * vDiff);

                    // backgroundMaskThreshold (30) is larger than tentativeMaskThreshold (20), so
                    // every diff below 20 already matches the first branch. The middle branch is
                    // never reached, and both masks come out the same.
                    if (diff < backgroundMaskThreshold)
                    {
                        tentativeMaskData[row, col] = 255;
                        backgroundMaskData[row, col] = 255;
                    }
                    else if (diff < tentativeMaskThreshold)
                    {
                        backgroundMaskData[row, col] = 255;
                        tentativeMaskData[row, col] = 0;
                    }
                    else
                    {
                        backgroundMaskData[row, col] = 0;
                        tentativeMaskData[row, col] = 0;
                    }
                }
            }

            // Update the original mat with modified data
            backgroundMask.SetTo<byte>(backgroundMaskData.Cast<byte>().ToArray());
            tentativeMask.SetTo<byte>(tentativeMaskData.Cast<byte>().ToArray());

            // Exclude the outermost border of workpiece 
            backgroundMask = backgroundMask & ~outerBorderOfObject;
            tentativeMask = tentativeMask & ~outerBorderOfObject;

            // Expand background beyond
            backgroundMask = MorphWithBorder(backgroundMask, Emgu.CV.CvEnum.MorphOp.Dilate, (4 * radius) + 1);
            backgroundMask = backgroundMask & tentativeMask;

            // Fill small holes by eroding foreground and dilating background
            Emgu.CV.Mat erodMask = MorphWithBorder(~backgroundMask, Emgu.CV.CvEnum.MorphOp.Close, radius);
            backgroundMask = ~MorphWithBorder(erodMask, Emgu.CV.CvEnum.MorphOp.Open, radius);
            backgroundMask = resizeWrapper(backgroundMask, inputImage0.Width, inputImage0.Height);
        }

        /// <summary>
        /// image0 is the raw image and is used only to find near-black (≤1) and saturated (≥255)
        /// areas to exclude. Canny runs on the enhanced image.
        /// </summary>
        private static Emgu.CV.Mat GetEdgeMask(Emgu.CV.Mat image0, Emgu.CV.Mat image, double sizeM, Action<Emgu.CV.Mat, string> imageLoggerHelper,
             double threshold1 = 25, double threshold2 = 50)
        {
            double smallestObjectSize = sizeM * sizeM;

            // Returns an edge image.
            Emgu.CV.Mat gmask = null, gmaskClean = null, extensions = null;
            int LargishNNsize = NearestOddNumber(11 * sizeM);
            Emgu.CV.Mat gray0 = new Emgu.CV.Mat();
            try
            {
                // Convert the original image to grayscale
                CvInvoke.CvtColor(image0, gray0, Emgu.CV.CvEnum.ColorConversion.Bgr2Gray);

                // Define the initial kernel size based on sizeM
                int MergeOutKernelSize = Math.Max(3, NearestOddNumber(9 * sizeM));

                // First attempt to detect black and saturated regions in the grayscale image
                Emgu.CV.Mat lower = new Emgu.CV.Mat();
                Emgu.CV.Mat upper = new Emgu.CV.Mat();
                Emgu.CV.Mat mask = new Emgu.CV.Mat();

                // Use thresholds to detect near-black regions and highlight spots
                CvInvoke.Threshold(gray0, lower, 1, 255, Emgu.CV.CvEnum.ThresholdType.BinaryInv);
                CvInvoke.Threshold(gray0, upper, 254, 255, Emgu.CV.CvEnum.ThresholdType.Binary);
                mask = lower | upper;

                // Morphological operations to remove small spots and grow larger areas
                mask = MorphWithBorder(mask, Emgu.CV.CvEnum.MorphOp.Open, MergeOutKernelSize); // Erosion + Dilation to remove small spots
                mask = MorphWithBorder(mask, Emgu.CV.CvEnum.MorphOp.Dilate, MergeOutKernelSize); // Dilation to grow the remaining areas

                CvInvoke.CvtColor(image, gray0, Emgu.CV.CvEnum.ColorConversion.Bgr2Gray);
                imageLoggerHelper?.Invoke(gray0, "grayscale");

                // Apply the mask to remove white spots from the grayscale image                
                gmask = new Emgu.CV.Mat();
                // The Canny thresholds are always replaced by values computed from the image, so
                // threshold1 and threshold2 as passed in, including those given to GetObjectMasks,
                // have no effect.
                getCannyThresholds(gray0, out threshold1, out threshold2, sizeM);
               
                CvInvoke.Canny(gray0, gmask, threshold1, threshold2);
                imageLoggerHelper?.Invoke(gmask, "edge_mask");

                gmask = gmask & ~mask;

                Emgu.CV.Mat gmaskClosed = MorphWithBorder(gmask, Emgu.CV.CvEnum.MorphOp.Close, LargishNNsize);

                // Closed edge blobs smaller than 400 * sizeM squared are dropped. At sizeM = 2
                // that means under 1600 pixels.
                gmaskClean = RemoveSmallBlobs(gmaskClosed, smallestObjectSize * 400);
                Emgu.CV.Mat gmaskExpanded = MorphWithBorder(gmaskClean, Emgu.CV.CvEnum.MorphOp.Close, (LargishNNsize * 2) + 1);
                // These are the pixels a closing with a kernel twice as large would add. Wide
                // parts of them are opened away, and only thin bridges are kept. The effect is to
                // join nearby edge blobs without filling large areas.
                extensions = gmaskExpanded & ~gmaskClean;
                Emgu.CV.Mat extensionsClean = MorphWithBorder(extensions, Emgu.CV.CvEnum.MorphOp.Open, LargishNNsize);
                extensions = extensions & ~extensionsClean;
                gmaskClean = gmaskClean | extensions;

                imageLoggerHelper?.Invoke(gmaskClean, "edge_mask_cleanedup");
                return gmaskClean;

            }
            finally
            {
                gmask?.Dispose();
                extensions?.Dispose();
            }
        }

        private static void getCannyThresholds(Emgu.CV.Mat gray, out double threshold1, out double threshold2, double sizeM)
        {
            // scale_factor is 1 / (2 * sizeM).
            double scale_factor = (5 / sizeM) / 10;
            
            Emgu.CV.Structure.MCvScalar meanScalar = new Emgu.CV.Structure.MCvScalar();
            Emgu.CV.Structure.MCvScalar stdScalar = new Emgu.CV.Structure.MCvScalar();
            // Calculate the mean and standard deviation
            CvInvoke.MeanStdDev(gray, ref meanScalar, ref stdScalar);
            double sigma = stdScalar.V0 / 90;
                       
            double v = ComputeMedian(gray);
            // The thresholds come from median * (std / 90) * scale. threshold1 is at least 25, and
            // threshold2 is at least 2.5 times threshold1. Example: median 120, std 45 and sizeM
            // 0.5 give 30 and 90. The cap of 220 can be exceeded when threshold1 is above 88.
            threshold1 = (Math.Max(25, v * sigma * 0.5 * scale_factor));
            threshold2 = Math.Max(threshold1 * 2.5, Math.Min(220, v * sigma * 1.5 * scale_factor));
        }

        private static double ComputeMedian(Emgu.CV.Mat gray)
        {

            // Create a byte array to copy the data
            byte[] tempData = new byte[gray.Rows * gray.Cols];
            gray.CopyTo(tempData);

            // Sort the byte array to calculate median
            Array.Sort(tempData);

            // Return the median value
            return tempData[tempData.Length / 2];
        }

        public static Emgu.CV.Mat MorphWithBorder(Emgu.CV.Mat mask, Emgu.CV.CvEnum.MorphOp operation, int kernelSize, Emgu.CV.CvEnum.ElementShape shape = Emgu.CV.CvEnum.ElementShape.Rectangle)
        {
            // The padding is larger than the kernel, and the morphology's own constant border is 0
            // as well. Objects touching the image edge are therefore treated as having background
            // beyond the edge, and dilation or closing does not bleed in from outside.
            int border_margin = kernelSize + 10;  // Fixed border size, will be 0 padded before morph
            // Declare Mat variables
            Emgu.CV.Mat bordered = null, kernel = null, processed = null, result = null;
            try
            {
                // Add border to the input mask, initialised with 0 as before nmorphing
                bordered = new Emgu.CV.Mat();
                CvInvoke.CopyMakeBorder(mask, bordered, border_margin, border_margin, border_margin, border_margin, Emgu.CV.CvEnum.BorderType.Constant, new Emgu.CV.Structure.MCvScalar(0));

                // Apply the morphological operation with a kernel of the given shape
                kernel = CvInvoke.GetStructuringElement(shape, new Size(kernelSize, kernelSize), new global::System.Drawing.Point(-1, -1));
                processed = new Emgu.CV.Mat();

                CvInvoke.MorphologyEx(bordered, processed, operation, kernel, new global::System.Drawing.Point(-1, -1), 1, Emgu.CV.CvEnum.BorderType.Constant, new Emgu.CV.Structure.MCvScalar(0));

                Rectangle roi = new Rectangle(border_margin, border_margin, mask.Cols, mask.Rows); // x, y, width, height
                // result is a view into processed, and processed is disposed below. The returned
                // Mat still depends on its managed reference keeping the data alive.
                result = new Emgu.CV.Mat(processed, roi);
            }
            finally
            {

                bordered?.Dispose();
                kernel?.Dispose();
                processed?.Dispose(); // this should remainn outside as result is constructed from this    

            }
            return result;
        }

        public static Emgu.CV.Mat BinaryMaskResizeWrapper(Emgu.CV.Mat mask, Size outSize)
        {
            // Initialize the destination mask with the desired size and the same type as source.      
            Emgu.CV.Mat destination = new Emgu.CV.Mat();

            // Resize using linear interpolation
            Emgu.CV.CvInvoke.Resize(mask, destination, outSize, 0, 0, Emgu.CV.CvEnum.Inter.Linear);

            Emgu.CV.CvInvoke.Threshold(destination, destination, 50, 255, Emgu.CV.CvEnum.ThresholdType.Binary);
            return destination;
        }

        public static Emgu.CV.Mat RotateImage(Emgu.CV.Mat image, double angle, global::System.Drawing.Point rotationCenter, Emgu.CV.CvEnum.Inter interpolation, Emgu.CV.CvEnum.BorderType borderMode, Emgu.CV.Structure.MCvScalar borderValue)
        {
           
            int rows = image.Rows;
            int cols = image.Cols;
            Emgu.CV.Mat rotationMatrix = null, output = null;
            try
            {
                // Get the rotation matrix                
                rotationMatrix = new Emgu.CV.Mat();
                CvInvoke.GetRotationMatrix2D(rotationCenter, angle, 1.0, rotationMatrix);

                // Rotate the image                
                output = new Emgu.CV.Mat();
                CvInvoke.WarpAffine(image, output, rotationMatrix, new Size(cols, rows), interpolation, Emgu.CV.CvEnum.Warp.Default, borderMode, borderValue);
            }
            finally
            {
                rotationMatrix?.Dispose();
            }
            return output;
        }

        /// <summary>
        /// This returns the top-left corner of the best match, despite the output's name.
        /// offsetRange bounds the allowed positions of that corner and is clamped so the template
        /// stays inside the image. It returns false if the clamped range is empty or the best
        /// normalised score is below scoreThreshold.
        /// </summary>
        public static bool FindTemplateOffset(Emgu.CV.Mat largeImageColor, Emgu.CV.Mat templateColor, double scoreThreshold, Rectangle offsetRange, out global::System.Drawing.Point center)
        {
            center = global::System.Drawing.Point.Empty;
            Emgu.CV.Mat largeImage = new Emgu.CV.Mat();
            Emgu.CV.Mat template = new Emgu.CV.Mat();
            Emgu.CV.Mat roiBox = null;
            try
            {
                // Convert images to grayscale if necessary
                CvInvoke.CvtColor(largeImageColor, largeImage, Emgu.CV.CvEnum.ColorConversion.Bgr2Gray);
                CvInvoke.CvtColor(templateColor, template, Emgu.CV.CvEnum.ColorConversion.Bgr2Gray);

                if (largeImage.IsEmpty || template.IsEmpty)
                {
                    throw new global::System.IO.FileNotFoundException("One or both images not found.");
                }

                int templateWidth = template.Width;
                int templateHeight = template.Height;

                // Define the search region with template matching taking place in the range provided                
                Rectangle validOffsetRange = offsetRange;

                // Clamp the search region within image boundaries
                // For this, make sure the min and max search limits are bounded by the image size and template size to avoid exceeding the image bounds
                int minX = Math.Max(0, validOffsetRange.X);
                int minY = Math.Max(0, validOffsetRange.Y);
                int maxX = Math.Min(largeImage.Width - templateWidth, validOffsetRange.Right);
                int maxY = Math.Min(largeImage.Height - templateHeight, validOffsetRange.Bottom);

                if (minX > maxX || minY > maxY)
                {
                    return false;
                }

                // Define the region of interest (ROI) to include the extra template size
                roiBox = new Emgu.CV.Mat(largeImage, new Rectangle(minX, minY, maxX - minX + templateWidth, maxY - minY + templateHeight));
                
                // Perform template matching
                Emgu.CV.Mat result = new Emgu.CV.Mat();
                CvInvoke.MatchTemplate(roiBox, template, result, Emgu.CV.CvEnum.TemplateMatchingType.CcoeffNormed);               


                // Find maximum and minimum values and their locations
                double minVal = 0.0, maxVal = 0.0;
                global::System.Drawing.Point minLoc = global::System.Drawing.Point.Empty, maxLoc = global::System.Drawing.Point.Empty;
                CvInvoke.MinMaxLoc(result, ref minVal, ref maxVal, ref minLoc, ref maxLoc);

                if (maxVal < scoreThreshold)
                {
                    return false;
                }

                // Translate maxLoc back to coordinates in the uncropped image
                global::System.Drawing.Point bestMatchTopLeftInFullImage = new global::System.Drawing.Point(maxLoc.X + minX, maxLoc.Y + minY);
                center = bestMatchTopLeftInFullImage;

                return true;
            }
            finally
            {
                largeImage?.Dispose();
                template?.Dispose();
                roiBox?.Dispose();
            }
        }

        /// <summary>
        /// smallSide and largeSide are the sides of one rotated box around all external contours
        /// together. minArea is that box's area, not the pixel count. With an empty mask all three
        /// stay 0.
        /// </summary>
        private static void GetMaskDimensions(Emgu.CV.Mat mask, out double smallSide, out double largeSide, out double minArea)
        {
            // Initialize 
            smallSide = 0; largeSide = 0; minArea = 0;  

            using (var contours = new Emgu.CV.Util.VectorOfVectorOfPoint())
            {
                // Find the contours of the object in the mask
                CvInvoke.FindContours(mask, contours, null, Emgu.CV.CvEnum.RetrType.External, Emgu.CV.CvEnum.ChainApproxMethod.ChainApproxSimple);
                if (contours.Size > 0)
                {
                    // Collect the points of all contours
                    Emgu.CV.Util.VectorOfPoint allContourPoints = new Emgu.CV.Util.VectorOfPoint();
                    for (int i = 0; i < contours.Size; i++)
                    {
                        allContourPoints.Push(contours[i].ToArray()); // Add all contour points
                    }

                    // Compute the rotated bounding box using all contour points
                    Emgu.CV.Structure.RotatedRect rotatedRect = Emgu.CV.CvInvoke.MinAreaRect(allContourPoints);

                    // Get the width and height of the rotated rectangle
                    float width = rotatedRect.Size.Width;
                    float height = rotatedRect.Size.Height;

                    // Ensure width is always smaller (in case of rotation), so we calculate the actual dimensions
                    smallSide = Math.Min(width, height);
                    largeSide = Math.Max(width, height);
                    minArea = width * height;
                }
            }
        }

        private static Emgu.CV.Mat RemoveSmallBlobs(Emgu.CV.Mat binaryMask, double areaThreshold)
        {
            // Find connected components and stats
            Emgu.CV.Mat labels = null;
            Emgu.CV.Mat stats = null;
            Emgu.CV.Mat centroids = null;
            Emgu.CV.Mat cleanedMask = null;
            try
            {
                labels = new Emgu.CV.Mat();
                stats = new Emgu.CV.Mat();
                centroids = new Emgu.CV.Mat();

                // Label 0 is the background.
                int numLabels = CvInvoke.ConnectedComponentsWithStats(binaryMask, labels, stats, centroids, Emgu.CV.CvEnum.LineType.EightConnected, Emgu.CV.CvEnum.DepthType.Cv32S);

                // Create an empty mask to store the cleaned mask
                cleanedMask = new Emgu.CV.Mat(binaryMask.Size, Emgu.CV.CvEnum.DepthType.Cv8U, 1);
                cleanedMask.SetTo(new Emgu.CV.Structure.MCvScalar(0));
                var stats_data = stats.GetData(true);
                for (int label = 1; label < numLabels; label++)  // Start from 1 to skip background
                {
                    // Access the area of each component
                    var area = (int)stats_data.GetValue(label, (int)Emgu.CV.CvEnum.ConnectedComponentsTypes.Area);

                    // Only keep components with area larger than the threshold
                    if (area >= areaThreshold)
                    {
                        using (var componentMask = new Emgu.CV.Mat())
                        {
                            // Create a mask for the current component
                            CvInvoke.Compare(labels, new ScalarArray(label), componentMask, Emgu.CV.CvEnum.CmpType.Equal);                        

                            // Add the component to the cleaned mask
                            CvInvoke.BitwiseOr(cleanedMask, componentMask, cleanedMask);
                        }
                    }
                }
            }
            finally
            {
                labels?.Dispose();
                stats?.Dispose();
                centroids?.Dispose();
            }
            return cleanedMask;
        }

        private static bool isSplitNeeded(Emgu.CV.Mat mask, List<ObjectFinderTemplate> templates, double eps, double areaSimilarityThreshold, double smallestObjectSize)
        {
            bool isSplitNeeded = false;
            DistanceMergedConnectedComponents(mask, eps, out List<Emgu.CV.Mat> objectMasks, out List<double> areas);

            for (int i = 0; i < objectMasks.Count; i++)
            {
                if (CheckBlobSplitNeeded(areas[i], templates, 0.6, smallestObjectSize))
                {
                    isSplitNeeded = true;
                    break;
                }
            }
            return isSplitNeeded;
        }

        /// <summary>
        /// This splits in up to three passes: an erosion kernel of about 50 * sizeM, then one twice
        /// as large on whatever is still unsplit, and finally the same large kernel after
        /// background-coloured pixels are removed. Masks that remain and are larger than half the
        /// smallest template area are added as they are.
        /// </summary>
        private static void SplitBinaryMask(Emgu.CV.Mat mask, Emgu.CV.Mat image, List<ObjectFinderTemplate> templates, double eps, double sizeM, double areaSimilarityThreshold, double smallestObjectSize, out List<Emgu.CV.Mat> finalSplitMasks)
        {
            finalSplitMasks = new List<Emgu.CV.Mat>();
            int erodeKernelSize = NearestOddNumber(50 * sizeM);

            // First round splitting using border mask
            SplitBinaryMaskFn(image, mask, templates, eps, erodeKernelSize, areaSimilarityThreshold, smallestObjectSize, out List<Emgu.CV.Mat> allSplittedMasks, out Emgu.CV.Mat remainingMask);
            finalSplitMasks.AddRange(allSplittedMasks);

            // Second round splitting using border mask with larger kernel for bigger blobs stuck together
            SplitBinaryMaskFn(image, remainingMask, templates, eps, (2 * erodeKernelSize) + 1, areaSimilarityThreshold, smallestObjectSize, out allSplittedMasks, out Emgu.CV.Mat remainingMask2);
            finalSplitMasks.AddRange(allSplittedMasks);            
            // Final splitting attempt for large touching blobs            
            Emgu.CV.Mat finalRemMask = new Emgu.CV.Mat();

            if (isSplitNeeded(remainingMask2, templates, eps, areaSimilarityThreshold, smallestObjectSize))
            {
                getBkgrnd(image, mask, out Emgu.CV.Mat backgroundMask, sizeM);
                remainingMask2 = remainingMask2 & ~backgroundMask;
                SplitBinaryMaskFn(image, remainingMask2, templates, eps, (2 * erodeKernelSize) + 1, areaSimilarityThreshold, smallestObjectSize, out List<Emgu.CV.Mat> splitDoneMasks3, out finalRemMask);
                finalSplitMasks.AddRange(splitDoneMasks3);
            }
            else
                finalRemMask = remainingMask2.Clone();

            DistanceMergedConnectedComponents(finalRemMask, eps, out List<Emgu.CV.Mat> halfsplitMasks, out List<double> areas);
            for (int i = 0; i < halfsplitMasks.Count; i++)
            {
                if (areas[i] > smallestObjectSize / 2)
                {
                    finalSplitMasks.Add(halfsplitMasks[i]);
                }
            }
        }
        /// <summary>
        /// Components are grouped by centroid distance, not by the gap between their edges. Large
        /// components close to each other can stay apart, and the grouping is transitive. areas[i]
        /// is the rotated-box area of objectMasks[i].
        /// </summary>
        private static void DistanceMergedConnectedComponents(Emgu.CV.Mat mask, double eps, out List<Emgu.CV.Mat> objectMasks, out List<double> areas)
        {            
            
            Emgu.CV.Mat labels = null, stats = null, centroids = null;
            // Get connected components
            labels = new Emgu.CV.Mat();
            stats = new Emgu.CV.Mat();
            centroids = new Emgu.CV.Mat();
            int numLabels = Emgu.CV.CvInvoke.ConnectedComponentsWithStats(mask, labels, stats, centroids, Emgu.CV.CvEnum.LineType.EightConnected, Emgu.CV.CvEnum.DepthType.Cv32S);

            // Merge nearby connected components
            double[,] distMatrix = new double[numLabels, numLabels];
            var centroids_data = centroids.GetData(true);
            for (int i = 1; i < numLabels; i++) // Starting from 1 to skip background
            {
                for (int j = i + 1; j < numLabels; j++)
                {

                    double x1 = (double)centroids_data.GetValue(i, 0);
                    double y1 = (double)centroids_data.GetValue(i, 1);
                    double x2 = (double)centroids_data.GetValue(j, 0);
                    double y2 = (double)centroids_data.GetValue(j, 1);

                    double dist = Math.Sqrt(Math.Pow(x1 - x2, 2) + Math.Pow(y1 - y2, 2));
                    distMatrix[i, j] = dist;
                    distMatrix[j, i] = dist;
                }
            }

            int[] labelMapping = Enumerable.Range(0, numLabels).ToArray();

            for (int i = 1; i < numLabels; i++)
            {
                for (int j = i + 1; j < numLabels; j++)
                {
                    // Each merge relabels every member of j's group to i's group label. Later merges can move a
                    // group again, so transitive chains end up under a single label.
                    if (distMatrix[i, j] < eps)
                    {
                        int oldLabel = labelMapping[j];
                        for (int k = 0; k < numLabels; k++)
                        {
                            if (labelMapping[k] == oldLabel)
                            {
                                labelMapping[k] = labelMapping[i];
                            }
                        }
                    }
                }
            }

            // Process merged objects
            objectMasks = new List<Emgu.CV.Mat>();
            areas = new List<double>();

            var uniqueLabels = labelMapping.Distinct().ToArray();

            foreach (var label in uniqueLabels)
            {
                if (label == 0) continue; // Skip background

                // Create mask for this label
                Emgu.CV.Mat objectMask = new Emgu.CV.Mat(mask.Size, Emgu.CV.CvEnum.DepthType.Cv8U, 1);
                objectMask.SetTo(new Emgu.CV.Structure.MCvScalar(0), null);   // to initialise all as zero
                Emgu.CV.Image<Emgu.CV.Structure.Gray, byte> convertedMask = objectMask.ToImage<Emgu.CV.Structure.Gray, byte>();


                var labels_data = labels.GetData(true);
                for (int x = 0; x < mask.Rows; x++)
                {
                    for (int y = 0; y < mask.Cols; y++)
                    {

                        // The boxed label value is an Int32, which matches the Cv32S depth
                        // requested; it is mapped to its merged group before comparison.
                        if (labelMapping[(int)labels_data.GetValue(x, y)] == label)
                        {
                            convertedMask[x, y] = new Emgu.CV.Structure.Gray(255);
                        }
                    }
                }

                // Dispose of the old object mask and assign the new one
                objectMask.Dispose();
                objectMask = convertedMask.Mat;


                // Measure the dimensions of the mask
                GetMaskDimensions(objectMask, out _, out _, out double area);

                areas.Add(area);
                objectMasks.Add(objectMask);
            }
        }


        private static void SplitBinaryMaskFn(Emgu.CV.Mat image, Emgu.CV.Mat mask, List<ObjectFinderTemplate> templates, double eps, int kern, double areaSimilarityThreshold, double smallestObjectSize, out List<Emgu.CV.Mat> splitDoneMasks, out Emgu.CV.Mat remMask)
        {
            // Initialize output variables to ensure they are not null even if the function returns early
            remMask = mask.Clone();
            splitDoneMasks = new List<Emgu.CV.Mat>();
            // The re-dilation uses a kernel 1.25 times the erosion kernel, so the pieces grow back
            // past their original extent. The AND with remMask then limits them to unclaimed
            // pixels.
            int larg = (int)(kern * 1.25); // adjusted for fusion of stages
                                           // Perform merging of nearby connected components
            DistanceMergedConnectedComponents(mask, eps, out List<Emgu.CV.Mat> objectMasks, out List<double> areas);
            for (int i = 0; i < objectMasks.Count; i++)
            {
                var objectMask = objectMasks[i];  // Retrieve the mask for each object
                double area = areas[i];
                // Blobs smaller than half the smallest template area are left in remMask. They are
                // neither split nor accepted.
                if (area < smallestObjectSize / 2)
                    continue;

                if (CheckBlobSplitNeeded(area, templates, 0.6, smallestObjectSize))
                {

                    // Split larger cluster by eroding it
                    DistanceMergedConnectedComponents(MorphWithBorder(FillHoles(CreateBorderMask(objectMask, 5, new Size(50, 50))), Emgu.CV.CvEnum.MorphOp.Erode, kern, Emgu.CV.CvEnum.ElementShape.Ellipse), eps, out List<Emgu.CV.Mat> splitMasks, out _);



                    // Combine split masks and dilate
                    for (int j = 0; j < splitMasks.Count; j++)
                    {
                        var splitMaskDilated = MorphWithBorder(splitMasks[j], Emgu.CV.CvEnum.MorphOp.Dilate, larg, Emgu.CV.CvEnum.ElementShape.Ellipse);

                        // Take care of any clean up
                        Emgu.CV.Mat finalReducedMask = new Emgu.CV.Mat();
                        CvInvoke.BitwiseAnd(splitMaskDilated, remMask, finalReducedMask);

                        GetMaskDimensions(finalReducedMask, out _, out _, out double size);
                        bool finalSplitNeeded = CheckBlobSplitNeeded(size, templates, 0.6, smallestObjectSize);
                        bool nonEmpty = (size > smallestObjectSize / 2);
                        if (!finalSplitNeeded && nonEmpty)
                        {
                            splitDoneMasks.Add(finalReducedMask);
                            // Each accepted piece is taken out of remMask. Later pieces from the
                            // same blob cannot claim pixels that an earlier piece already took.
                            remMask = Subtract(remMask, finalReducedMask);
                        }
                    }
                }
                else if (areas[i] > smallestObjectSize / 2)
                {
                    remMask = Subtract(remMask, objectMask);
                    splitDoneMasks.Add(objectMask);
                }
            }
        }

        /// <summary>
        /// Saturating subtraction leaves 0 wherever b covers a.
        /// </summary>
        private static Emgu.CV.Mat Subtract(Emgu.CV.Mat a, Emgu.CV.Mat b)
        {
            // Create an output matrix of the same size and type as the input
            Emgu.CV.Mat d = new Emgu.CV.Mat();

            // Perform subtraction
            CvInvoke.Subtract(a, b, d);
            return d;
        }

        private static Emgu.CV.Mat FillHoles(Emgu.CV.Mat mask)
        {
            // Create a copy of the input image
            Emgu.CV.Mat outputImage = mask.Clone();

            using (Emgu.CV.Util.VectorOfVectorOfPoint contours = new Emgu.CV.Util.VectorOfVectorOfPoint())
            {
                Emgu.CV.Mat hierarchy = new Emgu.CV.Mat();
                CvInvoke.FindContours(mask, contours, hierarchy, Emgu.CV.CvEnum.RetrType.Ccomp, Emgu.CV.CvEnum.ChainApproxMethod.ChainApproxSimple);

                for (int i = 0; i < contours.Size; i++)
                {
                    // Calculate the contour area and the convex hull area                    
                    double contourArea = CvInvoke.ContourArea(contours[i]);

                    Emgu.CV.Util.VectorOfPoint convexHull = new Emgu.CV.Util.VectorOfPoint();
                    CvInvoke.ConvexHull(contours[i], convexHull, false, true);
                    double convexHullArea = CvInvoke.ContourArea(convexHull);

                    // If the convex hull area is larger, fill the contour
                    if (contourArea < convexHullArea)
                    {
                        CvInvoke.DrawContours(outputImage, contours, i, new Emgu.CV.Structure.MCvScalar(255), -1);
                    }
                }
            }
            return outputImage;
        }

        /// <summary>
        /// Object pixels within borderWidth of the image edge are closed with kernelSize, and the
        /// result is OR'd back into the mask. This seals gaps where an object meets the edge.
        /// </summary>
        private static Emgu.CV.Mat CreateBorderMask(Emgu.CV.Mat mask0, int borderWidth, Size kernelSize)
        {
            // Create an empty mask to thicken the border
            Emgu.CV.Mat borderMask = new Emgu.CV.Mat(mask0.Size, Emgu.CV.CvEnum.DepthType.Cv8U, 1);
            borderMask.SetTo(new Emgu.CV.Structure.MCvScalar(0));

            // Draw the image border into the mask
            CvInvoke.Rectangle(borderMask, new Rectangle(0, 0, mask0.Cols, borderWidth), new Emgu.CV.Structure.MCvScalar(255), -1);
            CvInvoke.Rectangle(borderMask, new Rectangle(0, mask0.Rows - borderWidth, mask0.Cols, borderWidth), new Emgu.CV.Structure.MCvScalar(255), -1);
            CvInvoke.Rectangle(borderMask, new Rectangle(0, 0, borderWidth, mask0.Rows), new Emgu.CV.Structure.MCvScalar(255), -1);
            CvInvoke.Rectangle(borderMask, new Rectangle(mask0.Cols - borderWidth, 0, borderWidth, mask0.Rows), new Emgu.CV.Structure.MCvScalar(255), -1);



            // Apply the borderMask to the thresholded mask
            Emgu.CV.Mat intersection = new Emgu.CV.Mat();
            CvInvoke.BitwiseAnd(mask0, borderMask, intersection);



            Emgu.CV.Mat structuringElement = CvInvoke.GetStructuringElement(Emgu.CV.CvEnum.ElementShape.Rectangle, kernelSize, new global::System.Drawing.Point(-1, -1));
            Emgu.CV.Mat dilatedBorder = new Emgu.CV.Mat();
            CvInvoke.MorphologyEx(intersection, dilatedBorder, Emgu.CV.CvEnum.MorphOp.Close, structuringElement, new global::System.Drawing.Point(-1, -1), 1, Emgu.CV.CvEnum.BorderType.Reflect101, new Emgu.CV.Structure.MCvScalar(0));
            Emgu.CV.Mat maskOfImage = new Emgu.CV.Mat();
            CvInvoke.BitwiseOr(mask0, dilatedBorder, maskOfImage);
            return maskOfImage;
        }

        private static bool CheckBlobSplitNeeded(double area, List<ObjectFinderTemplate> templates, double areaSimilarityThreshold, double smallestObjectSize)
        {
            // A blob under 1.25 times the smallest template area never needs splitting. Above
            // that, it needs a split unless its min/max area ratio with some template is above the
            // threshold. Example: an area of 180 against a template of 100 gives 0.56, which is
            // not above 0.6, so it is split.
            if (area < 1.25 * smallestObjectSize)
                return false;
            bool needsSplit = true;
            int templateCount = templates.Count;

            for (int i = 0; i < templateCount; i++)
            {
                ObjectFinderTemplate template = templates[i];

                if (Math.Min(area, template.Area) / Math.Max(area, template.Area) > areaSimilarityThreshold)
                {
                    needsSplit = false;
                    break;
                }
            }
            return needsSplit;
        }

        /// <summary>
        /// Values that round to an even number go up by one. For example, 4.4 becomes 5 and 0.2
        /// becomes 1. Math.Round uses banker's rounding, so 2.5 rounds to 2 and then becomes 3.
        /// </summary>
        public static int NearestOddNumber(double number)
        {
            // Round the input to the nearest integer
            number = Math.Round(number);

            // Check if the rounded number is odd or even
            if (number % 2 == 0)
            {
                // If even, add 1 to make it odd
                return (int)number + 1;
            }

            // If already odd, return as is
            return (int)number;
        }

        private static float[] NormalizeFeatures(float[] features, double eps)
        {
            // eps keeps an all-zero vector at zero rather than dividing by zero.
            double norm = Math.Sqrt(features.Sum(x => x * x)) + eps;
            return features.Select(x => (float)(x / norm)).ToArray();
        }

        private static Emgu.CV.Mat ConvertFloatArrayToMat(float[] floatArray)
        {
            Emgu.CV.Mat mat = new Emgu.CV.Mat(floatArray.Length, 1, Emgu.CV.CvEnum.DepthType.Cv32F, 1);
            mat.SetTo(floatArray);
            return mat;
        }

        /// <summary>
        /// Calculates the similarity of two HSV histograms, using a weighted approach based on their percentiles.
        /// </summary>
        /// <param name="percentiles1">The HSV percentiles of the first image, represented as a 2D array with percentile values for H, S, and V channels.</param>
        /// <param name="percentiles2">The HSV percentiles of the second image, represented as a 2D array with percentile values for H, S, and V channels.</param>
        /// <param name="weights">Optional weights for H, S, and V channels. If not provided, defaults to {0.7, 0.2, 0.1}.</param>
        /// <returns>A similarity score (0 to 1), where 1 indicates identical HSV distributions and 0 indicates completely different distributions.</returns>
        public static double HsvHistogramSimilarity(double[,] percentiles1, double[,] percentiles2, double[] weights = null)
        {           
            if (weights == null)
                weights = new double[] { 0.7, 0.2, 0.1 };             

            double totalDistance = 0.0;
            double totalWeight= 0.0;

            // Define max increment for wrapping `H` (circular range is [0, 179])
            double hueRange = 179.0; // while Cv's range is [0,179], wiki says it actually goes from [0-360] degrees, so 179 is taken as half                                
            // Define max distance for S and V channels
            double maxDistanceS = 255.0;
            double maxDistanceV = 255.0;

            for (int channel = 0; channel < 3; channel++)
            {
                double weight = weights[channel];
                var values1 = Enumerable.Range(0, percentiles1.GetLength(1)).Select(i => percentiles1[channel, i]).ToArray();
                var values2 = Enumerable.Range(0, percentiles2.GetLength(1)).Select(i => percentiles2[channel, i]).ToArray();
                // Calculate the difference between corresponding numbers in the arrays
                var diffs = values1.Zip(values2, (v1, v2) => Math.Abs(v1 - v2)).ToArray();
                if (channel == 0)
                {
                    // Handle circular distance for `H` channel
                    var maxDiff = hueRange; // Max diff for circular range
                    diffs = diffs.Select(diff => Math.Min(diff, maxDiff - diff) / maxDiff).ToArray(); // normalise between 0 and 1
                    totalWeight += weight * diffs.Length;
                }
                else
                {
                    var maxDiff = channel == 1? maxDistanceS : maxDistanceV; // Max diff for S or V
                    totalWeight += weight * diffs.Length;
                    diffs = diffs.Select(diff => diff / maxDiff).ToArray(); // normalise between 0 and 1                         
                }
                totalDistance += weight * diffs.Sum();                
            }

            // Normalize similarity to [0, 1]
            var similarity = 1 - (totalDistance / totalWeight);
            similarity = Math.Max(0, Math.Min(1, similarity));
            return similarity;
        }

        public static int NumEdgePixels(Mat binaryMask)
        {
            if (binaryMask.Depth != Emgu.CV.CvEnum.DepthType.Cv8U || binaryMask.NumberOfChannels != 1)
            {
                throw new ArgumentException("The binary mask must be a single-channel 8-bit image (CV_8UC1).");
            }

            Emgu.CV.Mat rectangularEdges = null, borderMask = null;
            rectangularEdges = new Emgu.CV.Mat();
            int reductionFactor = 2;
            // Counting is done at half resolution and the count is doubled to estimate edge pixels
            // at full resolution. The four border lines of the downsized mask share their corner
            // pixels.
            Emgu.CV.Mat downSizedMat = BinaryMaskResizeWrapper(binaryMask, new Size(binaryMask.Width / reductionFactor, binaryMask.Height / reductionFactor));
            // Define the size of the Region of Interest (ROI) for edges
            int rows = downSizedMat.Rows;
            int cols = downSizedMat.Cols;

            borderMask = new Emgu.CV.Mat(rows, cols, Emgu.CV.CvEnum.DepthType.Cv8U, 1);
            borderMask.SetTo(new Emgu.CV.Structure.MCvScalar(0));
            // Pixels in any borders are set to 255.
            Emgu.CV.Mat topRow = borderMask.Row(0); topRow.SetTo(new Emgu.CV.Structure.MCvScalar(255));
            Emgu.CV.Mat bottomRow = borderMask.Row(rows - 1); bottomRow.SetTo(new Emgu.CV.Structure.MCvScalar(255));
            Emgu.CV.Mat leftColumn = borderMask.Col(0); leftColumn.SetTo(new Emgu.CV.Structure.MCvScalar(255));
            Emgu.CV.Mat rightColumn = borderMask.Col(cols - 1); rightColumn.SetTo(new Emgu.CV.Structure.MCvScalar(255));            

            CvInvoke.BitwiseAnd(downSizedMat, borderMask, rectangularEdges);
            
            return CvInvoke.CountNonZero(rectangularEdges) * reductionFactor;
        }

        public static bool CheckEnoughClearance(Emgu.CV.Mat maskFine, Emgu.CV.Mat unionMaskFine, int clearancePixFine = -1)
        {
            if (clearancePixFine <= 0 || unionMaskFine == null || maskFine == null)
                return true;
            // A clearance of c pixels becomes a kernel of about 2c + 1. The test is whether the
            // dilated mask reaches more than 200 pixels of unionMaskFine beyond the mask's own
            // pixel count. This assumes the union already contains maskFine.
            int dilationKernelSize = NearestOddNumber(2 * clearancePixFine + 1);
            Emgu.CV.Mat prevMaskDilated = maskFine.Clone();
            if (dilationKernelSize >= 3)
                prevMaskDilated = MorphWithBorder(maskFine, Emgu.CV.CvEnum.MorphOp.Dilate, dilationKernelSize);
            Emgu.CV.Mat overlap = new Emgu.CV.Mat();
            
            CvInvoke.BitwiseAnd(prevMaskDilated, unionMaskFine, overlap);
            double maskSize = CvInvoke.CountNonZero(maskFine);
            if (CvInvoke.CountNonZero(overlap) - maskSize > 200)
            {                
                return false;
            }
            return true;
        }

        /// <summary>
        /// Inpaints an image based on a threshold mask. 
        /// Engineered for an effective reconstruction of the complementary parts of the HSV histogram.
        /// In achieving that specific objective, takes inputs as 8-bit image as well as it's binary mask.
        /// </summary>
        /// <param name="inputImage"> 8-bit grayscale image OR 3D image of 8*8*3. </param>
        /// <returns> Returns the inpainted image. </returns>
        public static Emgu.CV.Mat InpaintImage(Emgu.CV.Mat inputImage)
        {
            // Convert to 3D if not provided that way
            Emgu.CV.Mat BGRimage = new Emgu.CV.Mat();
            if (inputImage.NumberOfChannels == 1)
            {
                CvInvoke.CvtColor(inputImage, BGRimage, Emgu.CV.CvEnum.ColorConversion.Gray2Bgr);
            }
            else if (inputImage.NumberOfChannels == 3)
            {
                BGRimage = inputImage.Clone();
            }
            else
            {
                throw new ArgumentException("Input image must be either grayscale or BGR.");
            }
            // Transform to a mask
            Emgu.CV.Mat gray = new Emgu.CV.Mat();
            CvInvoke.CvtColor(BGRimage, gray, Emgu.CV.CvEnum.ColorConversion.Bgr2Gray);
            Emgu.CV.Mat mask = new Emgu.CV.Mat();
            // Only pixels with a grey value of 0 or 1 are inpainted. Anything brighter is kept as
            // it is.
            CvInvoke.Threshold(gray, mask, 1, 255, Emgu.CV.CvEnum.ThresholdType.BinaryInv);
            

            // Inpaint the masked area with the lower threshold
            Emgu.CV.Mat inpaintedImage = new Emgu.CV.Mat(); 
            CvInvoke.Inpaint(BGRimage, mask, inpaintedImage, 3, Emgu.CV.CvEnum.InpaintType.Telea);
            
            // Return the final result            
            return inpaintedImage;
        }

        /// <summary>
        /// Displays a Mat image in a window and waits for the specified duration.
        /// </summary>
        /// <param name="mat0">The Mat image to display. No actual modifications are made to this image.</param>
        /// <param name="windowName">The name of the display window.</param>
        /// <param name="waitTime">The time to wait in milliseconds before closing the window.</param>
        /// <param name="scaleFactor">The factor by which to scale the displayed image. Default is 1.</param>
        public static void DebugDisplay(Emgu.CV.Mat mat0, string windowName = "Debug Display", int waitTime = 0, double scaleFactor = 1.0)
        {
            Emgu.CV.Mat mat = mat0.Clone(); // stop potential side effects via imresize
            if (mat == null)
            {
                Console.WriteLine($"Cannot display '{windowName}': The Mat is null.");
                return;
            }

            // Resize the Mat
            int newWidth = (int)(mat.Width * scaleFactor * 2);
            int newHeight = (int)(mat.Height * scaleFactor * 2);
            CvInvoke.Resize(mat, mat, new Size(newWidth, newHeight), 0, 0, Emgu.CV.CvEnum.Inter.Linear);

            try
            {
                CvInvoke.Imshow(windowName, mat);
                CvInvoke.WaitKey(waitTime);
                CvInvoke.DestroyWindow(windowName);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Error displaying '{windowName}': {ex.Message}");
            }
            finally
            {
                mat.Dispose(); // now safe dispose the testing clone
            }
        }

        /// <summary>
        /// Draws an overlay of the binary mask onto the color image and displays the result.
        /// </summary>
        /// <param name="colorImage">Colored image.</param>
        /// <param name="binaryMask">The binary mask to overlay</param>
        /// <param name="outlineColor">Color for the mask outline.</param>
        /// <param name="thickness">Thickness of the mask outline.</param>
        public static void DebugDisplayOverlay(
            Emgu.CV.Mat colorImage,
            Emgu.CV.Mat binaryMask,
            Emgu.CV.Structure.Bgr outlineColor = default,
            int thickness = 1)
        {

            // Set default color if not provided
            if (outlineColor.Equals(default(Emgu.CV.Structure.Bgr)))
            {
                outlineColor = new Emgu.CV.Structure.Bgr(0, 0, 255);
            }

            // Validate input images
            if (colorImage == null || binaryMask == null)
            {
                throw new ArgumentException("Input images cannot be null.");
            }

            if (colorImage.IsEmpty || binaryMask.IsEmpty)
            {
                throw new ArgumentException("Input images cannot be empty.");
            }

            // Clone the color image to avoid modifying the original
            Emgu.CV.Mat outputImage = colorImage.Clone();

            using (var contours = new Emgu.CV.Util.VectorOfVectorOfPoint())
            {
                Emgu.CV.Mat hier = new Emgu.CV.Mat();
                // Find contours from the binary mask
                CvInvoke.FindContours(
                    binaryMask,
                    contours,
                    hier,
                    Emgu.CV.CvEnum.RetrType.External,
                    Emgu.CV.CvEnum.ChainApproxMethod.ChainApproxSimple
                );                

                // Draw the contours on the image
                for (int i = 0; i < contours.Size; i++)
                {
                    CvInvoke.DrawContours(
                        outputImage,
                        contours,
                        i,
                        outlineColor.MCvScalar,
                        thickness
                    );
                }
            }            
            DebugDisplay(outputImage);
        }
    }
}
