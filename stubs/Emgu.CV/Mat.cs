// Replacement for Emgu.CV's Mat and array interfaces, written for this program over OpenCvSharp4.
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using Emgu.Util;
using OpenCv = OpenCvSharp;

namespace Emgu.Util
{
    /// <summary>Base of the wrappers; Dispose frees what the wrapper holds.</summary>
    public abstract class DisposableObject : IDisposable
    {
        public void Dispose() => DisposeObject();

        /// <summary>Frees the wrapped objects; safe to call more than once.</summary>
        protected virtual void DisposeObject()
        {
        }
    }
}

namespace Emgu.CV
{
    /// <summary>An array OpenCV reads: hands on the OpenCvSharp matrix that holds its values.</summary>
    public interface IInputArray
    {
        OpenCv.Mat CvMat { get; }
    }

    /// <summary>An array OpenCV may write (and reallocate).</summary>
    public interface IOutputArray : IInputArray
    {
    }

    /// <summary>An image or matrix, wrapping an OpenCvSharp Mat (same pixels, same data pointer).</summary>
    public class Mat : DisposableObject, IOutputArray
    {
        internal readonly OpenCv.Mat Inner;

        internal Mat(OpenCv.Mat mat)
        {
            Inner = mat;
        }

        public Mat() : this(new OpenCv.Mat())
        {
        }

        /// <summary>A region of <paramref name="mat"/>, sharing its pixels.</summary>
        public Mat(Mat mat, Rectangle roi) : this(new OpenCv.Mat(mat.Inner, roi.ToCv()))
        {
        }

        public Mat(int rows, int cols, DepthType type, int channels)
            : this(new OpenCv.Mat(rows, cols, OpenCv.MatType.MakeType((int)type, channels)))
        {
        }

        public Mat(Size size, DepthType type, int channels) : this(size.Height, size.Width, type, channels)
        {
        }

        OpenCv.Mat IInputArray.CvMat => Inner;

        public int Rows => Inner.Rows;

        public int Cols => Inner.Cols;

        public int Width => Inner.Cols;

        public int Height => Inner.Rows;

        public Size Size => new Size(Inner.Cols, Inner.Rows);

        public DepthType Depth => (DepthType)Inner.Depth();

        public int NumberOfChannels => Inner.Channels();

        public bool IsEmpty => Inner.Empty();

        /// <summary>Number of elements (pixels).</summary>
        public IntPtr Total => new IntPtr(Inner.Total());

        /// <summary>Address of the first pixel; rows follow each other when the Mat is continuous.</summary>
        public IntPtr DataPointer => Inner.Data;

        public Mat Clone() => new Mat(Inner.Clone());

        /// <summary>Row <paramref name="y"/>, sharing the pixels.</summary>
        public Mat Row(int y) => new Mat(Inner.Row(y));

        /// <summary>Column <paramref name="x"/>, sharing the pixels.</summary>
        public Mat Col(int x) => new Mat(Inner.Col(x));

        public double Dot(IInputArray m) => Inner.Dot(m.CvMat);

        /// <summary>One single-channel Mat per channel.</summary>
        public Mat[] Split() => Inner.Split().Select(m => new Mat(m)).ToArray();

        /// <summary>Writes the image file; the extension picks the format.</summary>
        public void Save(string fileName) => Inner.SaveImage(fileName);

        public void SetTo(MCvScalar value, IInputArray mask = null) => Inner.SetTo(value.ToCv(), mask?.CvMat);

        /// <summary>Copies <paramref name="data"/> (row by row, channels interleaved) into the pixels.</summary>
        public void SetTo<T>(T[] data) where T : struct => CvConvert.Copy(Inner, data, false);

        public void CopyTo(IOutputArray m, IInputArray mask = null) => Inner.CopyTo(m.CvMat, CvConvert.Optional(mask));

        /// <summary>Copies the pixels into <paramref name="data"/>, which must have the same byte size.</summary>
        public void CopyTo<T>(T[] data) where T : struct => CvConvert.Copy(Inner, data, true);

        /// <summary>
        /// A copy of the values as an array [rows, cols] (one channel) or
        /// [rows, cols, channels]; the element type follows the depth.
        /// </summary>
        public Array GetData(bool jagged = true)
        {
            int cn = Inner.Channels();
            int[] lengths = cn == 1 ? new[] { Inner.Rows, Inner.Cols } : new[] { Inner.Rows, Inner.Cols, cn };
            Array data = Array.CreateInstance(CvConvert.ElementTypes[Inner.Depth()], lengths);
            CvConvert.Copy(Inner, data, true);
            return data;
        }

        /// <summary>
        /// The pixels as an image of <typeparamref name="TColor"/>: converted between grey and BGR when the
        /// channel counts differ.
        /// </summary>
        public Image<TColor, TDepth> ToImage<TColor, TDepth>(bool tryShareData = false)
            where TColor : struct, IColor where TDepth : struct
        {
            int cn = default(TColor).Dimension;
            int depth = CvConvert.DepthOf(typeof(TDepth));
            var result = new OpenCv.Mat();
            if (cn == Inner.Channels())
                Inner.ConvertTo(result, depth);
            else
            {
                OpenCv.Cv2.CvtColor(Inner, result,
                    cn == 1 ? OpenCv.ColorConversionCodes.BGR2GRAY : OpenCv.ColorConversionCodes.GRAY2BGR);
                result.ConvertTo(result, depth);
            }
            return new Image<TColor, TDepth>(new Mat(result));
        }

        public static Mat operator ~(Mat mat) => Apply(r => OpenCv.Cv2.BitwiseNot(mat.Inner, r));

        public static Mat operator &(Mat a, Mat b) => Apply(r => OpenCv.Cv2.BitwiseAnd(a.Inner, b.Inner, r));

        public static Mat operator |(Mat a, Mat b) => Apply(r => OpenCv.Cv2.BitwiseOr(a.Inner, b.Inner, r));

        /// <summary>Every element (all channels) times <paramref name="scale"/>, saturated.</summary>
        public static Mat operator *(double scale, Mat mat) => Apply(r => mat.Inner.ConvertTo(r, -1, scale));

        private static Mat Apply(Action<OpenCv.Mat> compute)
        {
            var result = new OpenCv.Mat();
            compute(result);
            return new Mat(result);
        }

        protected override void DisposeObject() => Inner.Dispose();
    }

    /// <summary>A scalar given where OpenCV takes an array (1x1, double).</summary>
    public class ScalarArray : DisposableObject, IInputArray
    {
        private readonly OpenCv.Mat value;

        public ScalarArray(double scalar)
        {
            value = new OpenCv.Mat(1, 1, OpenCv.MatType.CV_64F, new OpenCv.Scalar(scalar));
        }

        OpenCv.Mat IInputArray.CvMat => value;

        protected override void DisposeObject() => value.Dispose();
    }

    /// <summary>Conversions between the Emgu surface (System.Drawing, MCvScalar) and OpenCvSharp.</summary>
    internal static class CvConvert
    {
        /// <summary>Element type of each OpenCV depth (CV_8U .. CV_64F).</summary>
        internal static readonly Type[] ElementTypes =
            { typeof(byte), typeof(sbyte), typeof(ushort), typeof(short), typeof(int), typeof(float), typeof(double) };

        internal static int DepthOf(Type type)
        {
            int depth = Array.IndexOf(ElementTypes, type);
            if (depth < 0)
                throw new NotSupportedException("No OpenCV depth holds " + type.Name + ".");
            return depth;
        }

        /// <summary>
        /// Copies between <paramref name="mat"/> and a managed array of the same byte size, through a Mat
        /// header over the pinned array (so non-continuous Mats copy correctly too).
        /// </summary>
        internal static void Copy(OpenCv.Mat mat, Array data, bool toArray)
        {
            if (Buffer.ByteLength(data) != mat.Total() * mat.ElemSize())
                throw new ArgumentException("The array does not match the size of the Mat.", nameof(data));
            if (data.Length == 0)
                return;
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                using (var header = OpenCv.Mat.FromPixelData(mat.Rows, mat.Cols, mat.Type(), handle.AddrOfPinnedObject()))
                {
                    if (toArray)
                        mat.CopyTo(header);
                    else
                        header.CopyTo(mat);
                }
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>An optional argument: null stays null.</summary>
        internal static OpenCv.InputArray Optional(IInputArray array) => array == null ? null : (OpenCv.InputArray)array.CvMat;

        internal static OpenCv.OutputArray Optional(IOutputArray array) => array == null ? null : (OpenCv.OutputArray)array.CvMat;

        internal static OpenCv.Point ToCv(this Point p) => new OpenCv.Point(p.X, p.Y);

        internal static OpenCv.Point2f ToCv(this PointF p) => new OpenCv.Point2f(p.X, p.Y);

        internal static OpenCv.Size ToCv(this Size s) => new OpenCv.Size(s.Width, s.Height);

        internal static OpenCv.Rect ToCv(this Rectangle r) => new OpenCv.Rect(r.X, r.Y, r.Width, r.Height);

        internal static OpenCv.Scalar ToCv(this MCvScalar s) => new OpenCv.Scalar(s.V0, s.V1, s.V2, s.V3);

        internal static MCvScalar ToEmgu(this OpenCv.Scalar s) => new MCvScalar(s.Val0, s.Val1, s.Val2, s.Val3);

        internal static Point ToEmgu(this OpenCv.Point p) => new Point(p.X, p.Y);

        internal static PointF ToEmgu(this OpenCv.Point2f p) => new PointF(p.X, p.Y);
    }
}
