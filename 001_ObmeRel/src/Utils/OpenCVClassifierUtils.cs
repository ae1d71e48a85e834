/*
 * Helpers that move data between float arrays and Emgu Matrix<float> rows, scale and average
 * descriptor rows, and convert Mats and MCvScalars to and from strings. The matrix helpers treat
 * each row as one vector. The Mat conversions go through a temporary image file on disk.
 */
using Ralvenia.Common.Core.Util;
using Emgu.CV;
using Emgu.CV.CvEnum;
using Emgu.CV.Structure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObmeRel.Utils
{
    /// <summary>
    /// A place for utility methods that aren't really appropriate anyplace else, so
    /// I'm collecting these in one place and everything can reference them.
    /// </summary>
    internal static class OpenCVClassifierUtils
    {
        public static Matrix<float> ToMatrix(this float[] listing)
        {
            Matrix<float> matrix = new Matrix<float>(1, listing.Length);

            for (int i = 0; i < listing.Length; i++)
            {
                matrix[0, i] = listing[i];
            }

            return matrix;
        }

        /// <summary>
        /// The column count comes from the first row. An empty list therefore throws at listing[0],
        /// a shorter later row throws IndexOutOfRangeException, and extra values in a longer row
        /// are dropped.
        /// </summary>
        public static Matrix<float> ToMatrix(List<float[]> listing)
        {
            int rows = listing.Count;
            int columns = listing[0].Length;

            float[,] data = new float[rows, columns];
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    data[i, j] = listing[i][j];
                }
            }

            return new Matrix<float>(data);
        }

        /// <summary>
        /// Reads only row 0, the inverse of ToMatrix(float[]).
        /// </summary>
        public static float[] To1DArray(this Matrix<float> matrix)
        {
            float[] array = new float[matrix.Cols];

            for (int i = 0; i < matrix.Cols; i++)
            {
                array[i] = matrix.Data[0, i];
            }

            return array;
        }

        /// <summary>
        /// Divides by the L2 norm, e.g. [3, 4] becomes [0.6, 0.8]. An all-zero matrix is returned
        /// as the same instance instead of dividing by zero.
        /// </summary>
        public static Matrix<float> Normalize(this Matrix<float> matrix)
        {
            double additionScaleFactor = CvInvoke.Norm(matrix, NormType.L2);
            if (additionScaleFactor != 0.0)
                matrix = matrix.Mul(1.0 / additionScaleFactor);

            return matrix;
        }

        /// <summary>
        /// Averages each column, e.g. rows [1, 2] and [3, 6] give [2, 4]. A matrix with no rows
        /// would give NaN in every position.
        /// </summary>
        public static float[] ComputeMeanDescriptor(this Matrix<float> descriptors)
        {
            int numOfDescriptors = descriptors.Rows;
            int descriptorSize = descriptors.Cols;
            float[] meanDescriptor = new float[descriptorSize];

            // Sum up all the descriptors for each position
            for (int j = 0; j < descriptorSize; j++)
            {
                float sum = 0;
                for (int i = 0; i < numOfDescriptors; i++)
                {
                    sum += descriptors[i, j];
                }

                meanDescriptor[j] = sum / numOfDescriptors;
            }

            return meanDescriptor;
        }

        public static string MatToBase64String(Mat mat)
        {
            string tempFile = FileUtils.GetTempFile(".png");
            CvInvoke.Imwrite(tempFile, mat);

            string base64String = Convert.ToBase64String(File.ReadAllBytes(tempFile));

            FileUtils.DeleteFile(tempFile);

            return base64String;
        }

        public static Mat Base64StringToMat(string base64String)
        {
            byte[] imageBytes = Convert.FromBase64String(base64String);

            string tempFile = Path.GetTempFileName();
            File.WriteAllBytes(tempFile, imageBytes);

            // Unchanged keeps the stored image's channel count and depth rather than forcing
            // colour.
            Mat mat = CvInvoke.Imread(tempFile, ImreadModes.Unchanged);

            FileUtils.DeleteFile(tempFile);

            return mat;
        }

        public static string MCvScalarToString(MCvScalar scalar)
        {
            return StringUtils.ToString(scalar.V0) + ", " +
                   StringUtils.ToString(scalar.V1) + ", " +
                   StringUtils.ToString(scalar.V2) + ", " +
                   StringUtils.ToString(scalar.V3);
        }

        public static MCvScalar StringToMCvScalar(string text)
        {
            // Expects at least four comma-separated numbers: fewer throws
            // IndexOutOfRangeException, and any extra values are ignored.
            double[] doubles = text.Split(',').Select(i => double.Parse(i)).ToArray();

            return new MCvScalar(doubles[0], doubles[1], doubles[2], doubles[3]);
        }
    }
}
