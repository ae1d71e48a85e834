// Replacement for Emgu.CV's file storage, HOG, line sampling, SIFT, SVM and ArUco, written for this program over OpenCvSharp4.
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using Emgu.CV.Aruco;
using Emgu.CV.ML.MlEnum;
using Emgu.CV.Util;
using Emgu.Util;
using OpenCv = OpenCvSharp;

namespace Emgu.CV
{
    /// <summary>An OpenCV XML/YAML/JSON storage file.</summary>
    public class FileStorage : DisposableObject
    {
        private readonly OpenCv.FileStorage storage;

        public FileStorage(string source, Mode flags, string encoding = null)
        {
            storage = new OpenCv.FileStorage(source, (OpenCv.FileStorage.Modes)flags, encoding);
        }

        public enum Mode
        {
            Read = 0,
            Write = 1,
        }

        /// <summary>The top-level node named <paramref name="nodeName"/>.</summary>
        public FileNode GetNode(string nodeName) => new FileNode(storage[nodeName]);

        public void Write(Mat m, string nodeName) => storage.Write(nodeName, m.Inner);

        protected override void DisposeObject() => storage.Dispose();
    }

    /// <summary>A node of a FileStorage.</summary>
    public class FileNode : DisposableObject
    {
        private readonly OpenCv.FileNode node;

        internal FileNode(OpenCv.FileNode node)
        {
            this.node = node;
        }

        /// <summary>Reads the node's matrix into <paramref name="mat"/>; a missing node gives an empty Mat.</summary>
        public void ReadMat(Mat mat)
        {
            using (var read = node == null ? new OpenCv.Mat() : node.ReadMat())
                read.CopyTo(mat.Inner);
        }

        protected override void DisposeObject() => node?.Dispose();
    }

    /// <summary>Histogram-of-oriented-gradients descriptor.</summary>
    public class HOGDescriptor : DisposableObject
    {
        private readonly OpenCv.HOGDescriptor hog;

        public HOGDescriptor(Size winSize, Size blockSize, Size blockStride, Size cellSize, int nbins,
            int derivAperture, double winSigma, double L2HysThreshold, bool gammaCorrection)
        {
            hog = new OpenCv.HOGDescriptor(winSize.ToCv(), blockSize.ToCv(), blockStride.ToCv(), cellSize.ToCv(), nbins,
                derivAperture, winSigma, OpenCv.HistogramNormType.L2Hys, L2HysThreshold, gammaCorrection);
        }

        /// <summary>The descriptor of <paramref name="image"/>; an empty stride or padding takes OpenCV's default.</summary>
        public float[] Compute(IInputArray image, Size winStride = default, Size padding = default,
            Point[] locations = null) =>
            hog.Compute(image.CvMat, winStride.ToCv(), padding.ToCv(),
                locations == null ? null : System.Array.ConvertAll(locations, p => p.ToCv()));

        protected override void DisposeObject() => hog.Dispose();
    }

    /// <summary>Pixels along a line.</summary>
    public static class LineIterator
    {
        /// <summary>
        /// The pixels of <paramref name="img"/> on the 8-connected line from <paramref name="p1"/> to
        /// <paramref name="p2"/>, in order, as a count x 1 Mat of the image's type.
        /// </summary>
        public static Mat SampleLine(Mat img, Point p1, Point p2)
        {
            // OpenCvSharp's iterator only counts while it is enumerated, and disposes itself after.
            int size = (int)img.Inner.ElemSize();
            var values = new List<byte>();
            var pixel = new byte[size];
            foreach (var p in new OpenCv.LineIterator(img.Inner, p1.ToCv(), p2.ToCv()))
            {
                Marshal.Copy(p.Ptr, pixel, 0, size);
                values.AddRange(pixel);
            }
            var samples = new OpenCv.Mat(values.Count / size, 1, img.Inner.Type());
            if (values.Count > 0)
                Marshal.Copy(values.ToArray(), 0, samples.Data, values.Count);
            return new Mat(samples);
        }
    }
}

namespace Emgu.CV.Features2D
{
    /// <summary>SIFT key point detector and descriptor extractor.</summary>
    public class SIFT : DisposableObject
    {
        private readonly OpenCv.Features2D.SIFT sift;

        public SIFT(int nFeatures = 0, int nOctaveLayers = 3, double contrastThreshold = 0.04,
            double edgeThreshold = 10, double sigma = 1.6)
        {
            sift = OpenCv.Features2D.SIFT.Create(nFeatures, nOctaveLayers, contrastThreshold, edgeThreshold, sigma);
        }

        /// <summary>Finds key points in <paramref name="image"/> and their descriptors (one row of 128 per point).</summary>
        public void DetectAndCompute(IInputArray image, IInputArray mask, VectorOfKeyPoint keyPoints,
            IOutputArray descriptors, bool useProvidedKeyPoints)
        {
            sift.DetectAndCompute(image.CvMat, CvConvert.Optional(mask), out OpenCv.KeyPoint[] found, descriptors.CvMat,
                useProvidedKeyPoints);
            keyPoints.Items = found;
        }

        protected override void DisposeObject() => sift.Dispose();
    }
}

namespace Emgu.CV.ML.MlEnum
{
    public enum DataLayoutType
    {
        RowSample = 0,
    }
}

namespace Emgu.CV.ML
{
    /// <summary>Support vector machine.</summary>
    public class SVM : DisposableObject
    {
        private OpenCv.ML.SVM svm = OpenCv.ML.SVM.Create();

        public enum SvmType
        {
            CSvc = 100,
        }

        public enum SvmKernelType
        {
            Linear = 0,
        }

        public SvmType Type
        {
            set => svm.Type = (OpenCv.ML.SVM.Types)value;
        }

        public void SetKernel(SvmKernelType kernelType) => svm.KernelType = (OpenCv.ML.SVM.KernelTypes)kernelType;

        /// <summary>Trains on <paramref name="samples"/> (CV_32F rows) with CV_32S class labels.</summary>
        public bool Train(IInputArray samples, DataLayoutType layoutType, IInputArray responses) =>
            svm.Train(samples.CvMat, (OpenCv.ML.SampleTypes)layoutType, responses.CvMat);

        /// <summary>
        /// Predicts the first sample; <paramref name="results"/> (if given) gets one row per sample:
        /// the class label, or with flags 1 (raw output) the signed distance to the margin.
        /// </summary>
        public float Predict(IInputArray samples, IOutputArray results = null, int flags = 0) =>
            svm.Predict(samples.CvMat, CvConvert.Optional(results), (OpenCv.ML.StatModel.Flags)flags);

        public void Save(string fileName) => svm.Save(fileName);

        /// <summary>Replaces this machine with the one stored in <paramref name="fileName"/>.</summary>
        public void Load(string fileName)
        {
            var loaded = OpenCv.ML.SVM.Load(fileName);
            svm.Dispose();
            svm = loaded;
        }

        protected override void DisposeObject() => svm.Dispose();
    }
}

namespace Emgu.CV.Aruco
{
    /// <summary>A predefined ArUco marker dictionary.</summary>
    public class Dictionary : DisposableObject
    {
        internal readonly OpenCv.Aruco.Dictionary Inner;

        public Dictionary(PredefinedDictionaryName name)
        {
            Inner = OpenCv.Aruco.CvAruco.GetPredefinedDictionary((OpenCv.Aruco.PredefinedDictionaryType)name);
        }

        public enum PredefinedDictionaryName
        {
            Dict4X4_250 = 2,
            Dict5X5_250 = 6,
            Dict6X6_250 = 10,
            Dict7X7_250 = 14,
            Dict7X7_1000 = 15,
        }

        protected override void DisposeObject() => Inner.Dispose();
    }

    /// <summary>The marker detection settings the code sets; the others keep OpenCV's defaults.</summary>
    public struct DetectorParameters
    {
        public double AdaptiveThreshConstant;
        public RefinementMethod CornerRefinementMethod;
        public int CornerRefinementWinSize;
        public int CornerRefinementMaxIterations;
        public double CornerRefinementMinAccuracy;

        public enum RefinementMethod
        {
            None = 0,
            Subpix = 1,
            Contour = 2,
        }

        /// <summary>OpenCV's defaults.</summary>
        public static DetectorParameters GetDefault()
        {
            var d = new OpenCv.Aruco.DetectorParameters();
            return new DetectorParameters
            {
                AdaptiveThreshConstant = d.AdaptiveThreshConstant,
                CornerRefinementMethod = (RefinementMethod)d.CornerRefinementMethod,
                CornerRefinementWinSize = d.CornerRefinementWinSize,
                CornerRefinementMaxIterations = d.CornerRefinementMaxIterations,
                CornerRefinementMinAccuracy = d.CornerRefinementMinAccuracy,
            };
        }

        internal OpenCv.Aruco.DetectorParameters ToCv()
        {
            var d = new OpenCv.Aruco.DetectorParameters();
            d.AdaptiveThreshConstant = AdaptiveThreshConstant;
            d.CornerRefinementMethod = (OpenCv.Aruco.CornerRefineMethod)CornerRefinementMethod;
            d.CornerRefinementWinSize = CornerRefinementWinSize;
            d.CornerRefinementMaxIterations = CornerRefinementMaxIterations;
            d.CornerRefinementMinAccuracy = CornerRefinementMinAccuracy;
            return d;
        }
    }

    public static class ArucoInvoke
    {
        /// <summary>Finds the markers of <paramref name="dict"/>: four corners and the id of each.</summary>
        public static void DetectMarkers(IInputArray image, Dictionary dict, VectorOfVectorOfPointF corners,
            VectorOfInt ids, DetectorParameters parameters, VectorOfVectorOfPointF rejectedImgPoints)
        {
            using (var detector = new OpenCv.Aruco.ArucoDetector(dict.Inner, parameters.ToCv(),
                new OpenCv.Aruco.RefineParameters()))
            {
                detector.DetectMarkers(image.CvMat, out var found, out var foundIds, out var rejected);
                corners.Set(found);
                ids.Items.Clear();
                ids.Items.AddRange(foundIds);
                rejectedImgPoints?.Set(rejected);
            }
        }
    }
}
