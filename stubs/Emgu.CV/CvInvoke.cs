// Replacement for Emgu.CV's CvInvoke functions, written for this program: each hands on to OpenCvSharp4's Cv2.
using System.Drawing;
using System.Linq;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using OpenCv = OpenCvSharp;
using Cv2 = OpenCvSharp.Cv2;

namespace Emgu.CV
{
    /// <summary>The OpenCV functions, with OpenCV's argument order and meaning.</summary>
    public static class CvInvoke
    {
        public static void AbsDiff(IInputArray src1, IInputArray src2, IOutputArray dst) =>
            Cv2.Absdiff(src1.CvMat, src2.CvMat, dst.CvMat);

        public static void Add(IInputArray src1, IInputArray src2, IOutputArray dst) =>
            Cv2.Add(src1.CvMat, src2.CvMat, dst.CvMat);

        public static void Subtract(IInputArray src1, IInputArray src2, IOutputArray dst) =>
            Cv2.Subtract(src1.CvMat, src2.CvMat, dst.CvMat);

        public static void BilateralFilter(IInputArray src, IOutputArray dst, int d, double sigmaColor, double sigmaSpace) =>
            Cv2.BilateralFilter(src.CvMat, dst.CvMat, d, sigmaColor, sigmaSpace);

        public static void BitwiseAnd(IInputArray src1, IInputArray src2, IOutputArray dst, IInputArray mask = null) =>
            Cv2.BitwiseAnd(src1.CvMat, src2.CvMat, dst.CvMat, CvConvert.Optional(mask));

        public static void BitwiseOr(IInputArray src1, IInputArray src2, IOutputArray dst, IInputArray mask = null) =>
            Cv2.BitwiseOr(src1.CvMat, src2.CvMat, dst.CvMat, CvConvert.Optional(mask));

        /// <summary>Contrast-limited adaptive histogram equalisation.</summary>
        public static void CLAHE(IInputArray src, double clipLimit, Size tileGridSize, IOutputArray dst)
        {
            using (var clahe = Cv2.CreateCLAHE(clipLimit, tileGridSize.ToCv()))
                clahe.Apply(src.CvMat, dst.CvMat);
        }

        public static void Canny(IInputArray image, IOutputArray edges, double threshold1, double threshold2,
            int apertureSize = 3, bool l2Gradient = false) =>
            Cv2.Canny(image.CvMat, edges.CvMat, threshold1, threshold2, apertureSize, l2Gradient);

        public static void Circle(IOutputArray img, Point center, int radius, MCvScalar color, int thickness,
            LineType lineType, int shift) =>
            Cv2.Circle(img.CvMat, center.ToCv(), radius, color.ToCv(), thickness, (OpenCv.LineTypes)lineType, shift);

        public static void Compare(IInputArray src1, IInputArray src2, IOutputArray dst, CmpType cmpOp) =>
            Cv2.Compare(src1.CvMat, src2.CvMat, dst.CvMat, (OpenCv.CmpTypes)cmpOp);

        /// <summary>Labels the components; returns their number (background included).</summary>
        public static int ConnectedComponentsWithStats(IInputArray image, IOutputArray labels, IOutputArray stats,
            IOutputArray centroids, LineType connectivity, DepthType labelType) =>
            Cv2.ConnectedComponentsWithStats(image.CvMat, labels.CvMat, stats.CvMat, centroids.CvMat,
                (OpenCv.PixelConnectivity)connectivity, (int)labelType);

        public static double ContourArea(VectorOfPoint contour) => Cv2.ContourArea(contour.Cv);

        /// <summary>Fills <paramref name="hull"/> with the hull's points (the only form a VectorOfPoint holds).</summary>
        public static void ConvexHull(VectorOfPoint points, VectorOfPoint hull, bool clockwise, bool returnPoints)
        {
            // With returnPoints false this stub throws NotSupportedException itself, while
            // Emgu.CV's ConvexHull passes the call on to OpenCV's convexHull, which is then asked
            // for hull indices instead of points.
            if (!returnPoints)
                throw new System.NotSupportedException("Hull indices do not fit a VectorOfPoint.");
            hull.Set(Cv2.ConvexHull(points.Cv, clockwise));
        }

        public static void CopyMakeBorder(IInputArray src, IOutputArray dst, int top, int bottom, int left, int right,
            BorderType bordertype, MCvScalar value) =>
            Cv2.CopyMakeBorder(src.CvMat, dst.CvMat, top, bottom, left, right, (OpenCv.BorderTypes)bordertype, value.ToCv());

        public static int CountNonZero(IInputArray arr) => Cv2.CountNonZero(arr.CvMat);

        public static void CvtColor(IInputArray src, IOutputArray dst, ColorConversion code) =>
            Cv2.CvtColor(src.CvMat, dst.CvMat, (OpenCv.ColorConversionCodes)code);

        /// <summary>Draws contour <paramref name="contourIdx"/>, or all when negative; a negative thickness fills.</summary>
        public static void DrawContours(IOutputArray image, VectorOfVectorOfPoint contours, int contourIdx,
            MCvScalar color, int thickness) =>
            Cv2.DrawContours(image.CvMat, contours.Cv, contourIdx, color.ToCv(), thickness);

        public static void Erode(IInputArray src, IOutputArray dst, IInputArray element, Point anchor, int iterations,
            BorderType borderType, MCvScalar borderValue) =>
            Cv2.Erode(src.CvMat, dst.CvMat, element.CvMat, anchor.ToCv(), iterations, (OpenCv.BorderTypes)borderType,
                borderValue.ToCv());

        public static void ExtractChannel(IInputArray src, IOutputArray dst, int coi) =>
            Cv2.ExtractChannel(src.CvMat, dst.CvMat, coi);

        public static void FillConvexPoly(IOutputArray img, VectorOfPoint points, MCvScalar color) =>
            Cv2.FillConvexPoly(img.CvMat, points.Cv, color.ToCv());

        public static void FillPoly(IOutputArray img, VectorOfVectorOfPoint points, MCvScalar color) =>
            Cv2.FillPoly(img.CvMat, points.Cv, color.ToCv());

        /// <summary>Finds the contours; <paramref name="hierarchy"/> (if given) gets OpenCV's 1xN CV_32SC4 tree.</summary>
        public static void FindContours(IInputArray image, VectorOfVectorOfPoint contours, IOutputArray hierarchy,
            RetrType mode, ChainApproxMethod method)
        {
            using (var scratch = new OpenCv.Mat())
            {
                Cv2.FindContours(image.CvMat, out OpenCv.Mat[] found, hierarchy?.CvMat ?? scratch,
                    (OpenCv.RetrievalModes)mode, (OpenCv.ContourApproximationModes)method);
                contours.Items.Clear();
                foreach (var contour in found)
                {
                    var points = new VectorOfPoint();
                    points.Set(Points(contour));
                    contours.Items.Add(points);
                    contour.Dispose();
                }
            }
        }

        /// <summary>The (x, y) of every non-zero pixel, as an N x 1 CV_32SC2 Mat.</summary>
        public static void FindNonZero(IInputArray src, IOutputArray idx) => Cv2.FindNonZero(src.CvMat, idx.CvMat);

        /// <summary>The (x, y) of every non-zero pixel.</summary>
        public static void FindNonZero(IInputArray src, VectorOfPoint idx)
        {
            using (var found = new OpenCv.Mat())
            {
                Cv2.FindNonZero(src.CvMat, found);
                idx.Set(Points(found));
            }
        }

        public static void Flip(IInputArray src, IOutputArray dst, FlipType flipType) =>
            Cv2.Flip(src.CvMat, dst.CvMat, (OpenCv.FlipMode)flipType);

        public static Mat GetPerspectiveTransform(PointF[] src, PointF[] dest) =>
            new Mat(Cv2.GetPerspectiveTransform(src.Select(p => p.ToCv()), dest.Select(p => p.ToCv())));

        /// <summary>Writes the 2x3 matrix rotating by <paramref name="angle"/> degrees (counter-clockwise).</summary>
        public static void GetRotationMatrix2D(PointF center, double angle, double scale, IOutputArray mapMatrix)
        {
            using (var m = Cv2.GetRotationMatrix2D(center.ToCv(), angle, scale))
                m.CopyTo(mapMatrix.CvMat);
        }

        public static Mat GetStructuringElement(ElementShape shape, Size ksize, Point anchor) =>
            new Mat(Cv2.GetStructuringElement((OpenCv.MorphShapes)shape, ksize.ToCv(), anchor.ToCv()));

        /// <summary>Decodes an image file held in <paramref name="buf"/> into <paramref name="dst"/>.</summary>
        public static void Imdecode(byte[] buf, ImreadModes loadType, Mat dst)
        {
            using (var m = Cv2.ImDecode(buf, (OpenCv.ImreadModes)loadType))
                m.CopyTo(dst.Inner);
        }

        /// <summary>Encodes <paramref name="image"/> in the format of <paramref name="ext"/> (e.g. ".png").</summary>
        public static bool Imencode(string ext, IInputArray image, VectorOfByte buf)
        {
            bool done = Cv2.ImEncode(ext, image.CvMat, out byte[] bytes);
            buf.Items.Clear();
            buf.Items.AddRange(bytes);
            return done;
        }

        /// <summary>Reads an image file; an unreadable file gives an empty Mat.</summary>
        public static Mat Imread(string filename, ImreadModes loadType) =>
            new Mat(Cv2.ImRead(filename, (OpenCv.ImreadModes)loadType));

        public static bool Imwrite(string filename, IInputArray image) => Cv2.ImWrite(filename, image.CvMat);

        /// <summary>Shows an image in a window (needs a display).</summary>
        public static void Imshow(string name, IInputArray image) => Cv2.ImShow(name, image.CvMat);

        public static int WaitKey(int delay) => Cv2.WaitKey(delay);

        public static void DestroyWindow(string name) => Cv2.DestroyWindow(name);

        public static void Inpaint(IInputArray src, IInputArray mask, IOutputArray dst, double inpaintRadius,
            InpaintType flags) =>
            Cv2.Inpaint(src.CvMat, mask.CvMat, dst.CvMat, inpaintRadius, (OpenCv.InpaintTypes)flags);

        public static void MatchTemplate(IInputArray image, IInputArray templ, IOutputArray result,
            TemplateMatchingType method) =>
            Cv2.MatchTemplate(image.CvMat, templ.CvMat, result.CvMat, (OpenCv.TemplateMatchModes)method);

        public static MCvScalar Mean(IInputArray src, IInputArray mask = null) =>
            Cv2.Mean(src.CvMat, CvConvert.Optional(mask)).ToEmgu();

        public static void MeanStdDev(IInputArray arr, ref MCvScalar mean, ref MCvScalar stdDev, IInputArray mask = null)
        {
            Cv2.MeanStdDev(arr.CvMat, out OpenCv.Scalar m, out OpenCv.Scalar s, CvConvert.Optional(mask));
            mean = m.ToEmgu();
            stdDev = s.ToEmgu();
        }

        public static void Merge(VectorOfMat mv, IOutputArray dst) => Cv2.Merge(mv.Cv, dst.CvMat);

        public static void Split(IInputArray src, VectorOfMat mv)
        {
            mv.Items.Clear();
            mv.Items.AddRange(Cv2.Split(src.CvMat).Select(m => new Mat(m)));
        }

        public static RotatedRect MinAreaRect(VectorOfPoint points) =>
            new RotatedRect { Box = Cv2.MinAreaRect(points.Cv) };

        public static void MinMaxLoc(IInputArray arr, ref double minVal, ref double maxVal, ref Point minLoc,
            ref Point maxLoc)
        {
            Cv2.MinMaxLoc(arr.CvMat, out minVal, out maxVal, out OpenCv.Point min, out OpenCv.Point max);
            minLoc = min.ToEmgu();
            maxLoc = max.ToEmgu();
        }

        public static Moments Moments(IInputArray arr) => new Moments(Cv2.Moments(arr.CvMat));

        public static void MorphologyEx(IInputArray src, IOutputArray dst, MorphOp operation, IInputArray kernel,
            Point anchor, int iterations, BorderType borderType, MCvScalar borderValue) =>
            Cv2.MorphologyEx(src.CvMat, dst.CvMat, (OpenCv.MorphTypes)operation, kernel.CvMat, anchor.ToCv(), iterations,
                (OpenCv.BorderTypes)borderType, borderValue.ToCv());

        public static double Norm(IInputArray arr, NormType normType = NormType.L2) =>
            Cv2.Norm(arr.CvMat, (OpenCv.NormTypes)normType);

        /// <summary>PCA of the rows, keeping the components that explain <paramref name="retainedVariance"/>.</summary>
        public static void PCACompute(IInputArray data, IOutputArray mean, IOutputArray eigenvectors,
            double retainedVariance) =>
            Cv2.PCAComputeVar(data.CvMat, mean.CvMat, eigenvectors.CvMat, retainedVariance);

        public static void PCAProject(IInputArray data, IInputArray mean, IInputArray eigenvectors, IOutputArray result) =>
            Cv2.PCAProject(data.CvMat, mean.CvMat, eigenvectors.CvMat, result.CvMat);

        /// <summary>Draws a rectangle; a negative thickness fills it.</summary>
        public static void Rectangle(IOutputArray img, Rectangle rect, MCvScalar color, int thickness) =>
            Cv2.Rectangle(img.CvMat, rect.ToCv(), color.ToCv(), thickness);

        /// <summary>Resizes to <paramref name="dsize"/>, or by <paramref name="fx"/>, <paramref name="fy"/> when empty.</summary>
        public static void Resize(IInputArray src, IOutputArray dst, Size dsize, double fx, double fy,
            Inter interpolation) =>
            Cv2.Resize(src.CvMat, dst.CvMat, dsize.ToCv(), fx, fy, (OpenCv.InterpolationFlags)interpolation);

        public static double Threshold(IInputArray src, IOutputArray dst, double threshold, double maxValue,
            ThresholdType thresholdType) =>
            Cv2.Threshold(src.CvMat, dst.CvMat, threshold, maxValue, (OpenCv.ThresholdTypes)thresholdType);

        public static void VConcat(IInputArray src1, IInputArray src2, IOutputArray dst) =>
            Cv2.VConcat(src1.CvMat, src2.CvMat, dst.CvMat);

        public static void WarpAffine(IInputArray src, IOutputArray dst, IInputArray mapMatrix, Size dsize,
            Inter interpMethod, Warp warpMethod = Warp.Default, BorderType borderMode = BorderType.Constant,
            MCvScalar borderValue = default) =>
            Cv2.WarpAffine(src.CvMat, dst.CvMat, mapMatrix.CvMat, dsize.ToCv(),
                (OpenCv.InterpolationFlags)((int)interpMethod | (int)warpMethod), (OpenCv.BorderTypes)borderMode,
                borderValue.ToCv());

        /// <summary>Linear interpolation, constant black border.</summary>
        public static void WarpPerspective(IInputArray src, IOutputArray dst, IInputArray mapMatrix, Size dsize) =>
            Cv2.WarpPerspective(src.CvMat, dst.CvMat, mapMatrix.CvMat, dsize.ToCv());

        /// <summary>The points of an N x 1 CV_32SC2 Mat.</summary>
        private static OpenCv.Point[] Points(OpenCv.Mat mat)
        {
            if (mat.Empty())
                return new OpenCv.Point[0];
            mat.GetArray(out OpenCv.Point[] points);
            return points;
        }
    }
}
