// Replacement for Emgu.CV's typed arrays (Image, Matrix), written for this program over OpenCvSharp4.
using System.Linq;
using Emgu.CV.Structure;
using Emgu.Util;
using OpenCv = OpenCvSharp;

namespace Emgu.CV
{
    /// <summary>An image of <typeparamref name="TColor"/> pixels of <typeparamref name="TDepth"/> channels, over a Mat.</summary>
    public class Image<TColor, TDepth> : DisposableObject, IOutputArray
        where TColor : struct, IColor where TDepth : struct
    {
        internal Image(Mat mat)
        {
            Mat = mat;
        }

        /// <summary>The Mat holding the pixels (the same object, not a copy).</summary>
        public Mat Mat { get; }

        OpenCv.Mat IInputArray.CvMat => Mat.Inner;

        /// <summary>Sets the pixel at <paramref name="row"/>, <paramref name="col"/>.</summary>
        public TColor this[int row, int col]
        {
            set
            {
                using (var pixel = new OpenCv.Mat(Mat.Inner, new OpenCv.Rect(col, row, 1, 1)))
                    pixel.SetTo(value.MCvScalar.ToCv());
            }
        }

        /// <summary>One grey image per channel.</summary>
        public Image<Gray, TDepth>[] Split() => Mat.Split().Select(m => new Image<Gray, TDepth>(m)).ToArray();

        protected override void DisposeObject() => Mat.Dispose();
    }

    /// <summary>A single-channel matrix of <typeparamref name="TDepth"/> values, over a Mat.</summary>
    public class Matrix<TDepth> : DisposableObject, IOutputArray where TDepth : unmanaged
    {
        private readonly OpenCv.Mat mat;

        private Matrix(OpenCv.Mat mat)
        {
            this.mat = mat;
        }

        /// <summary>A matrix with undefined values.</summary>
        public Matrix(int rows, int cols)
            : this(new OpenCv.Mat(rows, cols, CvConvert.DepthOf(typeof(TDepth))))
        {
        }

        /// <summary>A matrix holding a copy of <paramref name="data"/>.</summary>
        public Matrix(TDepth[,] data) : this(data.GetLength(0), data.GetLength(1))
        {
            CvConvert.Copy(mat, data, false);
        }

        OpenCv.Mat IInputArray.CvMat => mat;

        public int Rows => mat.Rows;

        public int Cols => mat.Cols;

        /// <summary>A copy of the values.</summary>
        public TDepth[,] Data
        {
            get
            {
                var data = new TDepth[mat.Rows, mat.Cols];
                CvConvert.Copy(mat, data, true);
                return data;
            }
        }

        public TDepth this[int row, int col]
        {
            get => mat.At<TDepth>(row, col);
            set => mat.Set(row, col, value);
        }

        /// <summary>A new matrix: every value times <paramref name="scale"/>.</summary>
        public Matrix<TDepth> Mul(double scale)
        {
            var result = new OpenCv.Mat();
            mat.ConvertTo(result, -1, scale);
            return new Matrix<TDepth>(result);
        }

        public void SetZero() => mat.SetTo(OpenCv.Scalar.All(0));

        protected override void DisposeObject() => mat.Dispose();
    }
}
