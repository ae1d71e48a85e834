// Replacement for Emgu.CV's vector types (Emgu.CV.Util), written for this program: managed lists for OpenCvSharp4.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Emgu.Util;
using OpenCv = OpenCvSharp;

namespace Emgu.CV.Util
{
    /// <summary>Base of the vectors: a list of <typeparamref name="T"/>.</summary>
    public abstract class VectorOf<T> : DisposableObject
    {
        internal readonly List<T> Items = new List<T>();

        public int Size => Items.Count;

        public T this[int index] => Items[index];

        public T[] ToArray() => Items.ToArray();
    }

    public class VectorOfByte : VectorOf<byte>
    {
    }

    public class VectorOfInt : VectorOf<int>
    {
    }

    /// <summary>Key points found by a feature detector.</summary>
    public class VectorOfKeyPoint : DisposableObject
    {
        internal OpenCv.KeyPoint[] Items = new OpenCv.KeyPoint[0];
    }

    /// <summary>Mats; disposing the vector leaves the Mats to their owners.</summary>
    public class VectorOfMat : VectorOf<Mat>
    {
        public VectorOfMat(params Mat[] mats)
        {
            Items.AddRange(mats);
        }

        public void Push(Mat mat) => Items.Add(mat);

        internal OpenCv.Mat[] Cv => Items.Select(m => m.Inner).ToArray();
    }

    public class VectorOfPoint : VectorOf<Point>
    {
        public VectorOfPoint()
        {
        }

        public VectorOfPoint(Point[] points)
        {
            Items.AddRange(points);
        }

        public void Push(Point[] points) => Items.AddRange(points);

        public void Push(VectorOfPoint points) => Items.AddRange(points.Items);

        internal IEnumerable<OpenCv.Point> Cv => Items.Select(p => p.ToCv());

        internal void Set(IEnumerable<OpenCv.Point> points)
        {
            Items.Clear();
            Items.AddRange(points.Select(p => p.ToEmgu()));
        }
    }

    public class VectorOfPointF : VectorOf<PointF>
    {
    }

    public class VectorOfVectorOfPoint : VectorOf<VectorOfPoint>
    {
        public VectorOfVectorOfPoint(params VectorOfPoint[] contours)
        {
            // The caller's VectorOfPoint objects are kept by reference, so later changes to them
            // show up here; Emgu.CV's constructor instead copies their points into a native
            // vector.
            Items.AddRange(contours);
        }

        internal IEnumerable<IEnumerable<OpenCv.Point>> Cv => Items.Select(v => v.Cv);
    }

    public class VectorOfVectorOfPointF : VectorOf<VectorOfPointF>
    {
        internal void Set(OpenCv.Point2f[][] polygons)
        {
            Items.Clear();
            foreach (var polygon in polygons)
            {
                var points = new VectorOfPointF();
                points.Items.AddRange(polygon.Select(p => p.ToEmgu()));
                Items.Add(points);
            }
        }
    }
}
