/*
 * Holds a template made of three images, several points, two reduction ratios, a 2-D table of
 * doubles, size measures, angles and two lists of HOG float vectors, and reads and writes all of
 * it as one binary file. Save and Load walk the fields in one fixed order. Each field goes through
 * a matching Write/Read helper, and most helpers wrap the value in a length-prefixed byte block.
 * Changing the order in one method without the other makes files unreadable. Images are stored
 * PNG-encoded, and Load rebuilds the HOG descriptor from its stored sizes and bin count. The
 * template owns its three Mats and releases them in Dispose.
 */
using Emgu.CV;
using Emgu.CV.Structure;
using Emgu.CV.Util;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace ObmeRel.Utils
{
    /// <summary>
    /// Only the constructors and Load set most properties. The two reduction ratios stay publicly
    /// settable, and Save writes whatever values they hold at that moment.
    /// </summary>
    public class ObjectFinderTemplate : IDisposable
    {
        public const string DefaultFileExtension = ".template";

        /// <summary>
        /// Reads the fields strictly in the order Save wrote them, so a truncated file ends in an
        /// exception rather than a partial template. The using blocks still close the file in that
        /// case.
        /// </summary>
        public static ObjectFinderTemplate Load(string parameterFilePath)
        {
            ObjectFinderTemplate template = new ObjectFinderTemplate();

            // The name is not stored in the file but taken from the path, e.g. models/cup.template
            // gives cup, so renaming the file renames the template.
            template.Name = Path.GetFileNameWithoutExtension(parameterFilePath);
            using (FileStream file = new FileStream(parameterFilePath, FileMode.Open, FileAccess.Read))
            {
                using (BinaryReader reader = new BinaryReader(file))
                {

                    // The format number is written with a bare BinaryWriter call rather than
                    // through Pack, so it has no length prefix. Any value other than CurrentFormat
                    // is rejected before any other field is read.
                    int format = reader.ReadInt32();
                    if (format != CurrentFormat)
                        throw new InvalidOperationException();

                    template.HogImage = ReadMat(reader);
                    template.TemplateImageFine = ReadMat(reader);

                    template.Tlc = ReadPoint(reader);
                    template.TopLeftFine = ReadPoint(reader);

                    template.Center = ReadPoint(reader);
                    template.CenterFine = ReadPoint(reader);

                    template.Mask = ReadMat(reader, Emgu.CV.CvEnum.ImreadModes.Unchanged);

                    template.CoarseImageReductionRatio = ReadDouble(reader);
                    template.FineImageReductionRatio = ReadDouble(reader);

                    template.CameraNumber = ReadInt32(reader);

                    template.HsvArray = Read2dDoubleArray(reader);

                    template.Area = ReadDouble(reader);
                    template.Width = ReadDouble(reader);
                    template.Height = ReadDouble(reader);

                    template.Angles = ReadDoubleArray(reader);

                    // Each list is stored as a packed count followed by that many packed float
                    // arrays. The arrays may differ in length because each block carries its own
                    // byte count.
                    int length = ReadInt32(reader);
                    template.HogData = new List<float[]>();
                    for (int i = 0; i < length; i++)
                    {
                        float[] floats = ReadFloatArray(reader);
                        template.HogData.Add(floats);
                    }

                    length = ReadInt32(reader);
                    template.HogGrayData = new List<float[]>();
                    for (int i = 0; i < length; i++)
                    {
                        float[] floats = ReadFloatArray(reader);
                        template.HogGrayData.Add(floats);
                    }

                    // Sizes are read in the order block, window, stride, cell to match Save's
                    // write order, which differs from the HogDescriptorEx constructor's parameter
                    // order. Swapping these lines would silently mix up the window and block
                    // sizes.
                    Size blockSize = ReadSize(reader);
                    Size windowSize = ReadSize(reader);
                    Size blockStride = ReadSize(reader);
                    Size cellSize = ReadSize(reader);
                    int numberOfBins = ReadInt32(reader);

                    // Only the four sizes and the bin count are stored, so the descriptor's
                    // remaining settings come from HogDescriptorEx each time a file is loaded.
                    template.HogStruct = new HogDescriptorEx(windowSize, blockSize, blockStride, cellSize, numberOfBins);
                }
            }

            return template;
        }

        /// <summary>
        /// Writes every field in Load's order, and FileMode.Create truncates any existing file. A
        /// null array, list or HogStruct throws a NullReferenceException part-way through, after
        /// the earlier fields are already in the file.
        /// </summary>
        public static void Save(ObjectFinderTemplate template, string parameterFile)
        {
            using (FileStream file = new FileStream(parameterFile, FileMode.Create))
            {
                using (BinaryWriter writer = new BinaryWriter(file))
                {
                    writer.Write(CurrentFormat);

                    WriteMat(writer, template.HogImage);
                    WriteMat(writer, template.TemplateImageFine);

                    WritePoint(writer, template.Tlc);
                    WritePoint(writer, template.TopLeftFine);

                    WritePoint(writer, template.Center);
                    WritePoint(writer, template.CenterFine);

                    WriteMat(writer, template.Mask);

                    WriteDouble(writer, template.CoarseImageReductionRatio);
                    WriteDouble(writer, template.FineImageReductionRatio);

                    WriteInt32(writer, template.CameraNumber);

                    Write2dDoubleArray(writer, template.HsvArray);

                    WriteDouble(writer, template.Area);
                    WriteDouble(writer, template.Width);
                    WriteDouble(writer, template.Height);

                    WriteDoubleArray(writer, template.Angles);

                    // The count is written as its own packed int32 so Load knows how many float
                    // arrays follow.
                    WriteInt32(writer, template.HogData.Count);
                    for (int i = 0; i < template.HogData.Count; i++)
                    {
                        WriteFloatArray(writer, template.HogData[i]);
                    }

                    WriteInt32(writer, template.HogGrayData.Count);
                    for (int i = 0; i < template.HogGrayData.Count; i++)
                    {
                        WriteFloatArray(writer, template.HogGrayData[i]);
                    }

                    // This order must match the ReadSize calls in Load.
                    WriteSize(writer, template.HogStruct.BlockSize);
                    WriteSize(writer, template.HogStruct.WindowSize);
                    WriteSize(writer, template.HogStruct.BlockStride);
                    WriteSize(writer, template.HogStruct.CellSize);
                    WriteInt32(writer, template.HogStruct.NumberOfBins);
                }
            }
        }

        /// <summary>
        /// Used by Load, which sets every property itself.
        /// </summary>
        private ObjectFinderTemplate()
        {
        }

        /// <summary>
        /// Stores the given references directly, and Dispose later releases the three Mats, so they
        /// belong to the template from here on.
        /// </summary>
        public ObjectFinderTemplate(string name, int cameraNumber, Mat hogImage, Mat templateImageFine, Point tlc, Point topLeftFine,
                                    Point center, Point centerFine, Mat mask, double[,] hsvArray, double area, double width, double height, double[] angles,
                                    HogDescriptorEx hogStruct, List<float[]> hogData, List<float[]> hogGrayData, double coarseImageReductionRatio, double fineImageReductionRatio)
        {
            Name = name;
            CameraNumber = cameraNumber;
            HogImage = hogImage;
            TemplateImageFine = templateImageFine;

            Tlc = tlc;
            TopLeftFine = topLeftFine;

            Center = center;
            CenterFine = centerFine;

            Mask = mask;

            HsvArray = hsvArray;
            Area = area;
            Width = width;
            Height = height;
            Angles = angles;
            HogStruct = hogStruct;
            HogData = hogData;
            HogGrayData = hogGrayData;

            CoarseImageReductionRatio = coarseImageReductionRatio;
            FineImageReductionRatio = fineImageReductionRatio;
        }

        public string Name { get; private set; }
        public int CameraNumber { get; private set; }
        public Mat HogImage { get; private set; }
        public Mat TemplateImageFine { get; private set; }
        public Point Tlc { get; private set; }
        public Point TopLeftFine { get; private set; }
        public Point Center { get; private set; }
        public Point CenterFine { get; private set; }
        public Mat Mask { get; private set; }
        public double[,] HsvArray { get; private set; }
        public double Area { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
        public double[] Angles { get; private set; }
        public HogDescriptorEx HogStruct { get; private set; }
        public List<float[]> HogData { get; private set; }
        public List<float[]> HogGrayData { get; private set; }
        public double CoarseImageReductionRatio { get; set; }
        public double FineImageReductionRatio { get; set; }

        /// <summary>
        /// Divides the coarse ratio by 0.2, e.g. a ratio of 0.4 gives 2.0 and CoarseSizeM2 then
        /// gives 4.0. Both are recomputed on every read, so they follow later changes to the
        /// settable ratio.
        /// </summary>
        public double CoarseSizeM => CoarseImageReductionRatio / 0.2;

        public double CoarseSizeM2 => CoarseSizeM * CoarseSizeM;

        /// <summary>
        /// Returns the largest single dimension of the HOG window and HogImage, e.g. a 64x128
        /// window and a 100x80 image give 128. A square of that side covers both.
        /// </summary>
        public int CalculateMinSquareSize()
        {
            int templateWindowSizeMax = Math.Max(HogStruct.WindowSize.Width, HogStruct.WindowSize.Height);
            int hogImageMax = Math.Max(HogImage.Width, HogImage.Height);
            return Math.Max(templateWindowSizeMax, hogImageMax);
        }

        // IDisposable
        public void Dispose()
        {
            // The null-conditional calls let a template whose images were never set still be
            // disposed without throwing.
            HogImage?.Dispose();
            TemplateImageFine?.Dispose();
            Mask?.Dispose();
        }

        /// <summary>
        /// Save writes this value first and Load checks it first, so changing it makes every
        /// earlier file fail to load with InvalidOperationException.
        /// </summary>
        private static int CurrentFormat = 1;

        /// <summary>
        /// Every Write helper except Write2dDoubleArray ends here: a four-byte count, then the
        /// bytes themselves.
        /// </summary>
        private static void Pack(BinaryWriter writer, byte[] data)
        {
            writer.Write(data.Length);
            writer.Write(data);
        }

        /// <summary>
        /// Reads back one Pack block. If the stream ends early, ReadBytes returns fewer bytes than
        /// the prefix claims, so the caller gets a short array rather than an immediate error.
        /// </summary>
        private static byte[] Unpack(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            return reader.ReadBytes(length);
        }

        private static void WriteMat(BinaryWriter writer, Mat mat)
        {
            using (VectorOfByte imageBuf = new VectorOfByte())
            {
                // PNG is lossless, so pixel values survive the round trip through the file
                // unchanged.
                CvInvoke.Imencode(".png", mat, imageBuf);
                byte[] bytes = imageBuf.ToArray();

                Pack(writer, bytes);
            }
        }

        /// <summary>
        /// Decodes as three-channel colour no matter what was saved; the Mask is read with the
        /// overload below so it keeps its saved channel count.
        /// </summary>
        private static Mat ReadMat(BinaryReader reader)
        {
            return ReadMat(reader, Emgu.CV.CvEnum.ImreadModes.Color);
        }

        /// <summary>
        /// Decodes the packed image bytes into a new Mat that the caller then owns.
        /// </summary>
        private static Mat ReadMat(BinaryReader reader, Emgu.CV.CvEnum.ImreadModes mode)
        {
            byte[] bytes = Unpack(reader);

            Mat mat = new Mat();
            CvInvoke.Imdecode(bytes, mode, mat);
            return mat;
        }

        /// <summary>
        /// Packs the four doubles as one 32-byte block with V0 first, the layout ReadMCvScalar
        /// reads back at offsets 0, 8, 16 and 24.
        /// </summary>
        private static void WriteMCvScalar(BinaryWriter writer, MCvScalar scalar)
        {
            byte[] fold0 = BitConverter.GetBytes(scalar.V0);
            byte[] fold1 = BitConverter.GetBytes(scalar.V1);
            byte[] fold2 = BitConverter.GetBytes(scalar.V2);
            byte[] fold3 = BitConverter.GetBytes(scalar.V3);

            byte[] combined = new byte[fold0.Length + fold1.Length + fold2.Length + fold3.Length];

            Buffer.BlockCopy(fold0, 0, combined, 0, fold0.Length);
            Buffer.BlockCopy(fold1, 0, combined, fold0.Length, fold1.Length);
            Buffer.BlockCopy(fold2, 0, combined, fold0.Length + fold1.Length, fold2.Length);
            Buffer.BlockCopy(fold3, 0, combined, fold0.Length + fold1.Length + fold2.Length, fold3.Length);

            Pack(writer, combined);
        }

        private static MCvScalar ReadMCvScalar(BinaryReader reader)
        {
            byte[] bytes = Unpack(reader);

            double fold0 = BitConverter.ToDouble(bytes, 0);
            double fold1 = BitConverter.ToDouble(bytes, 8);
            double fold2 = BitConverter.ToDouble(bytes, 16);
            double fold3 = BitConverter.ToDouble(bytes, 24);

            return new MCvScalar(fold0, fold1, fold2, fold3);
        }

        /// <summary>
        /// Unlike the other helpers, this writes straight to the stream with no Pack prefix: rows,
        /// then columns, then the values row by row. For example, a 2x3 array takes 8 + 48 = 56
        /// bytes.
        /// </summary>
        private static void Write2dDoubleArray(BinaryWriter writer, double[,] array)
        {
            int rows = array.GetLength(0);
            int columns = array.GetLength(1);

            writer.Write(rows);
            writer.Write(columns);

            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    writer.Write(array[i, j]);
                }
            }
        }

        /// <summary>
        /// Reads the same layout. A header with 0 rows or 0 columns gives an empty array and reads
        /// no values.
        /// </summary>
        private static double[,] Read2dDoubleArray(BinaryReader reader)
        {
            int rows = reader.ReadInt32();
            int columns = reader.ReadInt32();

            double[,] array = new double[rows, columns];

            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < columns; j++)
                {
                    array[i, j] = reader.ReadDouble();
                }
            }

            return array;
        }

        /// <summary>
        /// Writes an 8-byte block with X at offset 0 and Y at offset 4, as ReadPoint expects.
        /// WriteSize uses the same layout for width and height.
        /// </summary>
        private static void WritePoint(BinaryWriter writer, Point point)
        {
            byte[] foldx = BitConverter.GetBytes(point.X);
            byte[] foldy = BitConverter.GetBytes(point.Y);

            byte[] combined = new byte[foldx.Length + foldy.Length];

            Buffer.BlockCopy(foldx, 0, combined, 0, foldx.Length);
            Buffer.BlockCopy(foldy, 0, combined, foldx.Length, foldy.Length);

            Pack(writer, combined);
        }

        private static Point ReadPoint(BinaryReader reader)
        {
            byte[] bytes = Unpack(reader);

            int x = BitConverter.ToInt32(bytes, 0);
            int y = BitConverter.ToInt32(bytes, 4);

            return new Point(x, y);
        }

        /// <summary>
        /// Single int32 and double values also go through Pack, so each costs four extra bytes for
        /// its length prefix.
        /// </summary>
        private static void WriteInt32(BinaryWriter writer, int value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            Pack(writer, bytes);
        }

        private static int ReadInt32(BinaryReader reader)
        {
            byte[] bytes = Unpack(reader);
            return BitConverter.ToInt32(bytes, 0);
        }

        private static void WriteDouble(BinaryWriter writer, double value)
        {
            byte[] bytes = BitConverter.GetBytes(value);
            Pack(writer, bytes);
        }

        private static Double ReadDouble(BinaryReader reader)
        {
            byte[] bytes = Unpack(reader);
            return BitConverter.ToDouble(bytes, 0);
        }

        private static void WriteSize(BinaryWriter writer, Size size)
        {
            byte[] foldWidth = BitConverter.GetBytes(size.Width);
            byte[] foldHeight = BitConverter.GetBytes(size.Height);

            byte[] combined = new byte[foldWidth.Length + foldHeight.Length];
            Buffer.BlockCopy(foldWidth, 0, combined, 0, foldWidth.Length);
            Buffer.BlockCopy(foldHeight, 0, combined, foldWidth.Length, foldHeight.Length);

            Pack(writer, combined);
        }

        private static Size ReadSize(BinaryReader reader)
        {
            byte[] bytes = Unpack(reader);

            int width = BitConverter.ToInt32(bytes, 0);
            int height = BitConverter.ToInt32(bytes, 4);

            return new Size(width, height);
        }

        /// <summary>
        /// The doubles are written back to back with no element count, because the block's byte
        /// length carries it, e.g. 3 angles give a 24-byte block.
        /// </summary>
        private static void WriteDoubleArray(BinaryWriter writer, double[] numbers)
        {
            byte[] bytes = new byte[numbers.Length * 8]; // Each double is 8 bytes

            for (int i = 0; i < numbers.Length; i++)
            {
                byte[] numberBytes = BitConverter.GetBytes(numbers[i]);
                Buffer.BlockCopy(numberBytes, 0, bytes, i * 8, 8); // 8 bytes per double
            }

            Pack(writer, bytes);
        }

        private static double[] ReadDoubleArray(BinaryReader reader)
        {
            byte[] bytes = Unpack(reader);
            // Integer division recovers the count: 24 bytes give 3 doubles, and an empty block
            // gives an empty array.
            int length = bytes.Length / 8; // Each Double is 8 bytes
            double[] doubles = new double[length];

            for (int i = 0; i < length; i++)
            {
                doubles[i] = BitConverter.ToDouble(bytes, i * 8);
            }

            return doubles;
        }

        /// <summary>
        /// Uses the same scheme with 4-byte floats, so a 36-value vector becomes a 144-byte block.
        /// </summary>
        private static void WriteFloatArray(BinaryWriter writer, float[] numbers)
        {
            byte[] bytes = new byte[numbers.Length * 4]; // Each float is 4 bytes

            for (int i = 0; i < numbers.Length; i++)
            {
                byte[] numberBytes = BitConverter.GetBytes(numbers[i]);
                Buffer.BlockCopy(numberBytes, 0, bytes, i * 4, 4); // 4 bytes per float
            }

            Pack(writer, bytes);
        }

        private static float[] ReadFloatArray(BinaryReader reader)
        {
            byte[] bytes = Unpack(reader);
            // An empty block gives an empty array, so zero-length vectors round-trip.
            int length = bytes.Length / 4; // Each Float is 4 bytes
            float[] floats = new float[length];

            for (int i = 0; i < length; i++)
            {
                floats[i] = BitConverter.ToSingle(bytes, i * 4);
            }

            return floats;
        }
    }

    /// <summary>
    /// Keeps the sizes and bin count used to build the OpenCV HOGDescriptor, because Save reads
    /// them back from here to write the file.
    /// </summary>
    public class HogDescriptorEx
    {
        public Size WindowSize { get; private set; }
        public Size BlockSize { get; private set; }
        public Size BlockStride { get; private set; }
        public Size CellSize { get; private set; }
        public int NumberOfBins { get; private set; }
        public HOGDescriptor Descriptor { get; private set; }

        public HogDescriptorEx(Size windowSize, Size blockSize, Size blockStride, Size cellSize, int numberOfBins)
        {
            WindowSize = windowSize;
            BlockSize = blockSize;
            BlockStride = blockStride;
            CellSize = cellSize;
            NumberOfBins = numberOfBins;

            // The settings after the bin count are fixed here, so two descriptors with equal
            // stored values are built the same way.
            Descriptor = new HOGDescriptor(windowSize, blockSize, blockStride, cellSize, numberOfBins, 1, -1, 0.2, true);
        }
    }
}
