// Stand-in for the Matrox Imaging Library (MIL), a commercial SDK these machines lack. It holds only
// the members MILBlobs calls and does the blob analysis in software: foreground pixels are grouped
// into 8-connected blobs, labelled 1..N in raster order of each blob's first pixel. A build against
// the real MIL replaces this project.
using System;
using System.Collections.Generic;

namespace Matrox.MatroxImagingLibrary
{
    /// <summary>An integer as MIL hands it over.</summary>
    public readonly struct MIL_INT
    {
        private readonly long _value;

        private MIL_INT(long value)
        {
            _value = value;
        }

        public static implicit operator MIL_INT(long value) { return new MIL_INT(value); }
        public static implicit operator long(MIL_INT value) { return value._value; }
        public static MIL_INT operator ++(MIL_INT value) { return value._value + 1; }
    }

    /// <summary>A handle to an object MIL has allocated.</summary>
    public readonly struct MIL_ID
    {
        internal readonly long Value;

        internal MIL_ID(long value)
        {
            Value = value;
        }
    }

    public static class MIL
    {
        public static readonly MIL_ID M_NULL = new MIL_ID(0);
        public static readonly MIL_ID M_DEFAULT_HOST = new MIL_ID(-1);

        public const long M_UNSIGNED = 0x100;
        public const long M_IMAGE = 0x1000;
        public const long M_PROC = 0x2000;

        //Blob features; M_CENTER_OF_GRAVITY selects both of its coordinates
        public const long M_AREA = 2;
        public const long M_CENTER_OF_GRAVITY = 40;
        public const long M_CENTER_OF_GRAVITY_X = 41;
        public const long M_CENTER_OF_GRAVITY_Y = 42;
        public const long M_BOX_X_MIN = 258;
        public const long M_BOX_X_MAX = 259;
        public const long M_BOX_Y_MIN = 260;
        public const long M_BOX_Y_MAX = 261;
        public const long M_MIN_PIXEL = 30;
        public const long M_MAX_PIXEL = 31;
        public const long M_MEAN_PIXEL = 32;

        public const long M_LABEL_VALUE = 1;
        public const long M_NUMBER_OF_RUNS = 55;
        public const long M_BOX = 257;

        //Blob control and its values
        public const long M_FOREGROUND_VALUE = 4;
        public const long M_NONZERO = 128;
        public const long M_ZERO = 256;

        //Added to a feature or passed alone: the result array holds MIL_INTs
        public const long M_TYPE_MIL_INT = 0x8000000000;

        private class Buffer
        {
            public int Width, Height;
            public byte[] Pixels;
        }

        private class Blob
        {
            public long Area, SumX, SumY, SumLevel;
            public int XMin = int.MaxValue, YMin = int.MaxValue, XMax = -1, YMax = -1;
            public int MinLevel = int.MaxValue, MaxLevel = -1;
            public List<int[]> Runs = new List<int[]>(); //x, y, length
        }

        private class Result
        {
            public long Foreground = M_NONZERO;
            public HashSet<long> Features = new HashSet<long>();
            public List<Blob> Blobs = new List<Blob>();
        }

        private static readonly Dictionary<long, object> Objects = new Dictionary<long, object>();
        private static long _lastId;

        private static MIL_ID Alloc(object target)
        {
            Objects[++_lastId] = target;
            return new MIL_ID(_lastId);
        }

        private static T Get<T>(MIL_ID id)
        {
            if (Objects.TryGetValue(id.Value, out object target) && target is T found)
                return found;
            throw new ArgumentException("Invalid MIL identifier " + id.Value + " for " + typeof(T).Name + ".");
        }

        //Buffers ///////////////////////////////////////////////////////////////

        public static void MbufAlloc2d(MIL_ID systemId, long sizeX, long sizeY, long type, long attribute, ref MIL_ID bufferId)
        {
            // This stub ignores systemId, type and attribute and always allocates one byte per
            // pixel, whereas MIL allocates on the named system with the depth and sign that type
            // gives.
            bufferId = Alloc(new Buffer { Width = (int)sizeX, Height = (int)sizeY, Pixels = new byte[sizeX * sizeY] });
        }

        public static void MbufPut2d(MIL_ID bufferId, long offsetX, long offsetY, long sizeX, long sizeY, byte[] userArray)
        {
            Buffer buffer = Get<Buffer>(bufferId);
            for (long y = 0; y < sizeY; y++)
                Array.Copy(userArray, y * sizeX, buffer.Pixels, (offsetY + y) * buffer.Width + offsetX, sizeX);
        }

        public static void MbufFree(MIL_ID bufferId)
        {
            Objects.Remove(bufferId.Value);
        }

        //Blob analysis /////////////////////////////////////////////////////////

        public static void MblobAllocFeatureList(MIL_ID systemId, ref MIL_ID featureListId)
        {
            // Here, as in MblobAllocResult, systemId is ignored; MIL allocates the object on the
            // system it names.
            featureListId = Alloc(new HashSet<long>());
        }

        public static void MblobSelectFeature(MIL_ID featureListId, long feature)
        {
            Get<HashSet<long>>(featureListId).Add(feature);
        }

        public static void MblobAllocResult(MIL_ID systemId, ref MIL_ID resultId)
        {
            resultId = Alloc(new Result());
        }

        /// <summary>
        /// This stub ignores controlType and stores every value as the foreground setting, whereas
        /// MIL applies the value to the control that controlType names.
        /// </summary>
        public static void MblobControl(MIL_ID resultId, long controlType, long controlValue)
        {
            //The only control used: M_FOREGROUND_VALUE, M_NONZERO or M_ZERO
            Get<Result>(resultId).Foreground = controlValue;
        }

        public static void MblobFree(MIL_ID blobId)
        {
            Objects.Remove(blobId.Value);
        }

        /// <summary>
        /// Labels the 8-connected foreground regions of identImage and measures each on grayImage.
        /// </summary>
        public static void MblobCalculate(MIL_ID identImageId, MIL_ID grayImageId, MIL_ID featureListId, MIL_ID resultId)
        {
            Buffer ident = Get<Buffer>(identImageId), gray = Get<Buffer>(grayImageId);
            Result result = Get<Result>(resultId);
            result.Features = new HashSet<long>(Get<HashSet<long>>(featureListId));
            int width = ident.Width, height = ident.Height;
            bool zero = result.Foreground == M_ZERO;
            int[] labels = new int[width * height];
            result.Blobs.Clear();
            bool IsForeground(int i) { return (ident.Pixels[i] == 0) == zero; }

            //Flood fill each unlabelled foreground pixel, in raster order
            Stack<int> pending = new Stack<int>();
            for (int start = 0; start < labels.Length; start++)
            {
                if (labels[start] != 0 || !IsForeground(start))
                    continue;
                result.Blobs.Add(new Blob());
                labels[start] = result.Blobs.Count;
                pending.Push(start);
                while (pending.Count > 0)
                {
                    int p = pending.Pop(), px = p % width, py = p / width;
                    for (int y = Math.Max(py - 1, 0); y <= Math.Min(py + 1, height - 1); y++)
                        for (int x = Math.Max(px - 1, 0); x <= Math.Min(px + 1, width - 1); x++)
                        {
                            int q = y * width + x;
                            if (labels[q] == 0 && IsForeground(q))
                            {
                                labels[q] = labels[start];
                                pending.Push(q);
                            }
                        }
                }
            }

            //Measure the blobs and cut them into horizontal runs
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int label = labels[y * width + x];
                    if (label == 0)
                        continue;
                    Blob blob = result.Blobs[label - 1];
                    int level = gray.Pixels[y * gray.Width + x];
                    blob.Area++;
                    blob.SumX += x;
                    blob.SumY += y;
                    blob.SumLevel += level;
                    blob.XMin = Math.Min(blob.XMin, x);
                    blob.XMax = Math.Max(blob.XMax, x);
                    blob.YMin = Math.Min(blob.YMin, y);
                    blob.YMax = Math.Max(blob.YMax, y);
                    blob.MinLevel = Math.Min(blob.MinLevel, level);
                    blob.MaxLevel = Math.Max(blob.MaxLevel, level);
                    if (x > 0 && labels[y * width + x - 1] == label)
                        blob.Runs[blob.Runs.Count - 1][2]++;
                    else
                        blob.Runs.Add(new int[] { x, y, 1 });
                }
        }

        public static void MblobGetNumber(MIL_ID resultId, ref MIL_INT count)
        {
            count = Get<Result>(resultId).Blobs.Count;
        }

        public static void MblobGetResult(MIL_ID resultId, long feature, double[] values)
        {
            //The type flag tells the array's type, not the feature
            feature &= ~M_TYPE_MIL_INT;
            List<Blob> blobs = SelectedBlobs(resultId, feature);
            for (int i = 0; i < blobs.Count; i++)
                values[i] = Feature(blobs[i], i + 1, feature);
        }

        public static void MblobGetResult(MIL_ID resultId, long feature, MIL_INT[] values)
        {
            double[] read = new double[values.Length];
            MblobGetResult(resultId, feature, read);
            for (int i = 0; i < read.Length; i++)
                values[i] = (long)read[i];
        }

        //A feature is read only when it, or the group it belongs to, was selected
        private static List<Blob> SelectedBlobs(MIL_ID resultId, long feature)
        {
            Result result = Get<Result>(resultId);
            long selectedBy = feature == M_CENTER_OF_GRAVITY_X || feature == M_CENTER_OF_GRAVITY_Y ? M_CENTER_OF_GRAVITY
                : feature >= M_BOX_X_MIN && feature <= M_BOX_Y_MAX ? M_BOX : feature;
            if (!result.Features.Contains(selectedBy))
                throw new InvalidOperationException("Blob feature " + feature + " was not selected.");
            return result.Blobs;
        }

        private static double Feature(Blob blob, int label, long feature)
        {
            switch (feature)
            {
                case M_LABEL_VALUE: return label;
                case M_AREA: return blob.Area;
                case M_CENTER_OF_GRAVITY_X: return (double)blob.SumX / blob.Area;
                case M_CENTER_OF_GRAVITY_Y: return (double)blob.SumY / blob.Area;
                case M_BOX_X_MIN: return blob.XMin;
                case M_BOX_X_MAX: return blob.XMax;
                case M_BOX_Y_MIN: return blob.YMin;
                case M_BOX_Y_MAX: return blob.YMax;
                case M_MIN_PIXEL: return blob.MinLevel;
                case M_MAX_PIXEL: return blob.MaxLevel;
                case M_MEAN_PIXEL: return (double)blob.SumLevel / blob.Area;
                case M_NUMBER_OF_RUNS: return blob.Runs.Count;
                default: throw new ArgumentException("Unknown blob feature " + feature + ".");
            }
        }

        /// <summary>
        /// Fills the start x, the y and the length of each run of the blob with that label.
        /// </summary>
        public static void MblobGetRuns(MIL_ID resultId, long label, long arrayType, MIL_INT[] runsX, MIL_INT[] runsY, MIL_INT[] runsLength)
        {
            List<int[]> runs = Get<Result>(resultId).Blobs[(int)label - 1].Runs;
            for (int i = 0; i < runs.Count; i++)
            {
                runsX[i] = runs[i][0];
                runsY[i] = runs[i][1];
                runsLength[i] = runs[i][2];
            }
        }
    }
}
