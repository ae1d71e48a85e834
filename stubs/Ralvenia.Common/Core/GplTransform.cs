// Replacement for the maker's 3-D pose types GplVector and GplTransform (Ralvenia.Common.Core.Util), written for this program.
using System;

namespace Ralvenia.Common.Core.Util
{
    /// <summary>A point or direction in space.</summary>
    public class GplVector
    {
        internal readonly double[] V;

        public GplVector(double x, double y, double z)
        {
            V = new[] { x, y, z };
        }
    }

    /// <summary>
    /// A 6-axis pose or frame: position X, Y, Z and angles Yaw (about X), Pitch (about Y) and Roll (about Z)
    /// in degrees, applied as Rz(Roll)·Ry(Pitch)·Rx(Yaw); with Yaw = Pitch = 0, Roll is the in-plane angle.
    /// </summary>
    public class GplTransform
    {
        public GplTransform()
        {
        }

        public GplTransform(double x, double y, double z)
            : this(x, y, z, 0, 0, 0)
        {
        }

        public GplTransform(double x, double y, double z, double yaw, double pitch, double roll)
        {
            X = x; Y = y; Z = z; Yaw = yaw; Pitch = pitch; Roll = roll;
        }

        /// <summary>The frame at <paramref name="origin"/> whose X axis points at <paramref name="xAxisPoint"/> and whose XY plane holds <paramref name="xyPlanePoint"/>.</summary>
        public GplTransform(GplVector origin, GplVector xAxisPoint, GplVector xyPlanePoint)
            : this(origin.V[0], origin.V[1], origin.V[2])
        {
            double[] x = Unit(Sub(xAxisPoint.V, origin.V)), z = Unit(Cross(x, Sub(xyPlanePoint.V, origin.V))), y = Cross(z, x);
            SetAngles(new[] { x[0], y[0], z[0], x[1], y[1], z[1], x[2], y[2], z[2] });
        }

        public double X { get; set; }

        public double Y { get; set; }

        public double Z { get; set; }

        public double Yaw { get; set; }

        public double Pitch { get; set; }

        public double Roll { get; set; }

        public static double DistanceBetween(GplTransform a, GplTransform b)
        {
            double dx = a.X - b.X, dy = a.Y - b.Y, dz = a.Z - b.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        /// <summary>Composition: <paramref name="b"/> expressed in the frame <paramref name="a"/>.</summary>
        public static GplTransform operator *(GplTransform a, GplTransform b)
        {
            double[] ra = a.Rotation(), rb = b.Rotation(), r = new double[9];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    r[i * 3 + j] = ra[i * 3] * rb[j] + ra[i * 3 + 1] * rb[3 + j] + ra[i * 3 + 2] * rb[6 + j];
            var result = new GplTransform(
                a.X + ra[0] * b.X + ra[1] * b.Y + ra[2] * b.Z,
                a.Y + ra[3] * b.X + ra[4] * b.Y + ra[5] * b.Z,
                a.Z + ra[6] * b.X + ra[7] * b.Y + ra[8] * b.Z);
            result.SetAngles(r);
            return result;
        }

        /// <summary>Row-major rotation matrix Rz(Roll)·Ry(Pitch)·Rx(Yaw).</summary>
        private double[] Rotation()
        {
            double k = Math.PI / 180, cw = Math.Cos(Yaw * k), sw = Math.Sin(Yaw * k), cp = Math.Cos(Pitch * k),
                sp = Math.Sin(Pitch * k), cr = Math.Cos(Roll * k), sr = Math.Sin(Roll * k);
            return new[]
            {
                cr * cp, cr * sp * sw - sr * cw, cr * sp * cw + sr * sw,
                sr * cp, sr * sp * sw + cr * cw, sr * sp * cw - cr * sw,
                -sp, cp * sw, cp * cw,
            };
        }

        private void SetAngles(double[] r)
        {
            double k = 180 / Math.PI;
            Pitch = Math.Asin(Math.Max(-1, Math.Min(1, -r[6]))) * k;
            Roll = Math.Atan2(r[3], r[0]) * k;
            Yaw = Math.Atan2(r[7], r[8]) * k;
        }

        private static double[] Sub(double[] a, double[] b) => new[] { a[0] - b[0], a[1] - b[1], a[2] - b[2] };

        private static double[] Cross(double[] a, double[] b) =>
            new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };

        private static double[] Unit(double[] a)
        {
            double length = Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]);
            return new[] { a[0] / length, a[1] / length, a[2] / length };
        }
    }
}
