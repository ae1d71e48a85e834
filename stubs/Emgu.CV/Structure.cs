// Replacement for Emgu.CV's value types (scalar, colours, rotated box, moments), written for this program over OpenCvSharp4.
using System.Drawing;
using System.Linq;
using Emgu.CV.Structure;
using Emgu.Util;
using OpenCv = OpenCvSharp;

namespace Emgu.CV.Structure
{
    /// <summary>Up to four doubles: a colour or a per-channel value.</summary>
    public struct MCvScalar
    {
        public double V0;
        public double V1;
        public double V2;
        public double V3;

        public MCvScalar(double v0, double v1 = 0, double v2 = 0, double v3 = 0)
        {
            V0 = v0;
            V1 = v1;
            V2 = v2;
            V3 = v3;
        }
    }

    /// <summary>A grey level.</summary>
    public struct Gray : IColor
    {
        public Gray(double intensity)
        {
            MCvScalar = new MCvScalar(intensity);
        }

        public int Dimension => 1;

        public MCvScalar MCvScalar { get; }
    }

    /// <summary>A colour in blue, green, red order.</summary>
    public struct Bgr : IColor
    {
        public Bgr(double blue, double green, double red)
        {
            MCvScalar = new MCvScalar(blue, green, red);
        }

        public int Dimension => 3;

        public MCvScalar MCvScalar { get; }
    }

    /// <summary>A rectangle rotated about its centre.</summary>
    public struct RotatedRect
    {
        internal OpenCv.RotatedRect Box;

        public SizeF Size => new SizeF(Box.Size.Width, Box.Size.Height);

        /// <summary>The four corners, in order around the box.</summary>
        public PointF[] GetVertices() => Box.Points().Select(p => p.ToEmgu()).ToArray();
    }
}

namespace Emgu.CV
{
    /// <summary>A colour type: its channel count and value.</summary>
    public interface IColor
    {
        int Dimension { get; }

        MCvScalar MCvScalar { get; }
    }

    /// <summary>Spatial moments of a shape (sums of x^i * y^j * pixel value).</summary>
    public class Moments : DisposableObject
    {
        internal Moments(OpenCv.Moments m)
        {
            M00 = m.M00;
            M10 = m.M10;
            M01 = m.M01;
        }

        public double M00 { get; }

        public double M10 { get; }

        public double M01 { get; }
    }
}
