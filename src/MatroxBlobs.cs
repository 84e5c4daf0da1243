/*
 * Finds connected blobs in an 8-bit image passed as a byte array, using the MIL blob module, and
 * returns them as MilBlob records. BlobDetection first copies the array into a MIL image through
 * PutArrayToMILBuffer. It then selects features, calculates them, and reads each feature into a
 * parallel array field of BlobsAnalyser. When asked, it also fetches each blob's pixel runs, then
 * calls FreeMIL to release the MIL objects. The MIL handles and result arrays are instance fields
 * shared by these methods, so the buffer must be filled before the calculation and freed after it.
 * Two overlapping calls on one analyser would overwrite each other's handles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Matrox.MatroxImagingLibrary;
using DataTypes;

namespace MILBlobs
{
    public partial class MilBlob : ISpatialData, IComparable<MilBlob>, IEquatable<MilBlob>
    {
         /// <summary>
         /// Holds the blob label read from MIL.M_LABEL_VALUE; this is also the label used to fetch
         /// the blob's runs.
         /// </summary>
         public uint Label { get; set; }
         public System.Drawing.Rectangle BoundingBox { get; set; }
         public PointF Centroid { get; set; }
         public int Area { get; set; }

        //levels of grayscale
         public int MaskValue { get; set; }
         public int MaxPixelLevel { get; set; }
         public int MinPixelLevel { get; set; }
         public double MeanPixelLevel { get; set; }

         public float Quality { get; set; }

         /// <summary>
         /// Built from the box corners in every constructor; it is the only value Equals compares.
         /// </summary>
         private DataTypes.Envelope _envelope;

        /// <summary>
        /// Run_X, Run_Y and RunLength are parallel, so entry i holds the start x, start y and
        /// length of run i. They stay null unless the blob was built with runs.
        /// </summary>
        public int[] Run_X { get; set; }
         public int[] Run_Y { get; set; }
         public int[] RunLength { get; set; }

        /// <summary>
        /// Takes raw MIL feature values as doubles and truncates them to ints when it fills the
        /// properties.
        /// </summary>
        public MilBlob(double lbl, double XMin, double YMin, double XMax, double YMax, double CogX,
            double CogY, double area, int MaxPixel, int MinPixel, double MeanPixel, int Mask,
            int[] run_X, int[] run_Y, int[] runLength)
         {
             //envelope
             _envelope = new Envelope(XMin, YMin, XMax, YMax);

             Label = (uint)lbl;

             // Width and height are max minus min, so XMin 10 and XMax 14 give a width of 4.
             BoundingBox = new Rectangle((int)XMin, (int)YMin, (int)(XMax - XMin), (int)(YMax - YMin));
             
             Centroid = new PointF((float)CogX, (float)CogY);

             Area = (int)area;

             Run_X = run_X;
             Run_Y = run_Y;
             RunLength = runLength;
             Quality = 0;

             MaxPixelLevel = MaxPixel;
             MinPixelLevel = MinPixel;
             MeanPixelLevel = MeanPixel;

             MaskValue = Mask;
         }

        /// <summary>
        /// Leaves the pixel levels at 0, MaskValue at 0 and the run arrays null.
        /// </summary>
        public MilBlob(uint lbl, System.Drawing.Rectangle br, PointF cnt, int a)
        {
            //envelope
            _envelope = new Envelope(br.X, br.Y, br.X + br.Width, br.Y + br.Height);

            Label = lbl;

            BoundingBox = br;

            Centroid = cnt;

            Area = a;

            Quality = 0;
        }

        /// <summary>
        /// Same as the previous constructor, but also sets MaskValue.
        /// </summary>
        public MilBlob(uint lbl, System.Drawing.Rectangle br, PointF cnt, int a, int mask)
        {
             //envelope
             _envelope = new Envelope(br.X, br.Y, br.X + br.Width, br.Y + br.Height);

             Label = lbl;

             BoundingBox = br;

             Centroid = cnt;

             Area = a;

             Quality = 0;

             MaskValue = mask;
         }

        /// <summary>
        /// Two blobs count as equal when their private envelopes compare equal with ==; label, area
        /// and the other properties are ignored.
        /// </summary>
        public bool Equals(MilBlob other)
        {
            if (_envelope == other._envelope)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }

    /////////////////////////////////////////////////////////////////////////

    public class BlobsAnalyser
    {
        //Local variabls ////////////////////////////////////////////////////////
        MIL_ID MilBinImage = MIL.M_NULL, MilBlobResult = MIL.M_NULL, MilBlobFeatureList = MIL.M_NULL; //MIL identifiers.
        /// <summary>
        /// n serves as the loop index over blobs in BlobDetection; TotalBlobs is refilled by
        /// MblobGetNumber on each call.
        /// </summary>
        MIL_INT TotalBlobs = 0, n = 0;
        /// <summary>
        /// Each array holds one feature per blob, so index n refers to the same blob in every
        /// array. The arrays are reallocated on each call and still hold the last results
        /// afterwards.
        /// </summary>
        double[] Label = null, CogX = null, CogY = null, Area = null, RunsAmount = null;
        double[] XMin = null, XMax = null, YMin = null, YMax = null;
        MIL_INT[] MaxPixels = null, MinPixels = null;
        double[] MeanPixels = null;

        //Constructor ///////////////////////////////////////////////////////////

        public BlobsAnalyser()
        { }

        /// <summary>
        /// findBlack makes zero pixels the foreground instead of nonzero ones. buildMask
        /// additionally extracts each blob's runs.
        /// </summary>
        public List<MilBlob> BlobDetection(MIL_ID MilSystem, byte[] scrArray, int width, int height, bool buildMask = false, bool findBlack = false)
        {
            //Put a source image into MIL buffer
            PutArrayToMILBuffer(MilSystem, scrArray, width, height);

            List<MilBlob> blobs = new List<MilBlob>();
            
            //Blobs Initialisation
            MIL.MblobAllocFeatureList(MilSystem, ref MilBlobFeatureList);

            //Blob's parameters
            MIL.MblobSelectFeature(MilBlobFeatureList, MIL.M_LABEL_VALUE);
            // Features must be selected before MblobCalculate, because only selected features can
            // be read back with MblobGetResult.
            MIL.MblobSelectFeature(MilBlobFeatureList, MIL.M_AREA);
            MIL.MblobSelectFeature(MilBlobFeatureList, MIL.M_CENTER_OF_GRAVITY);
            MIL.MblobSelectFeature(MilBlobFeatureList, MIL.M_BOX);
            MIL.MblobSelectFeature(MilBlobFeatureList, MIL.M_MAX_PIXEL);
            MIL.MblobSelectFeature(MilBlobFeatureList, MIL.M_MIN_PIXEL);
            MIL.MblobSelectFeature(MilBlobFeatureList, MIL.M_MEAN_PIXEL);

            // The run count is needed only to size the run arrays when a mask is built.
            if (buildMask)
            {
                MIL.MblobSelectFeature(MilBlobFeatureList, MIL.M_NUMBER_OF_RUNS);
            }

            //Blob analysis allocation
            MIL.MblobAllocResult(MilSystem, ref MilBlobResult);

            //Analysis of black regions
            if (!findBlack)
                MIL.MblobControl(MilBlobResult, MIL.M_FOREGROUND_VALUE, MIL.M_NONZERO);
            else
                MIL.MblobControl(MilBlobResult, MIL.M_FOREGROUND_VALUE, MIL.M_ZERO);

            //Calculating the blob features list
            MIL.MblobCalculate(MilBinImage, MilBinImage, MilBlobFeatureList, MilBlobResult);

            //Getting total blobs
            MIL.MblobGetNumber(MilBlobResult, ref TotalBlobs);

            //Array allocation (for each feature list)
            Label = new double[TotalBlobs];
            CogX = new double[TotalBlobs];
            CogY = new double[TotalBlobs];
            Area = new double[TotalBlobs];
            // These are MIL_INT arrays because the matching results are requested with
            // M_TYPE_MIL_INT.
            MaxPixels = new MIL_INT[TotalBlobs];
            MinPixels = new MIL_INT[TotalBlobs];
            MeanPixels = new double[TotalBlobs];
            // Allocated even without buildMask; in that case it is never filled and stays all
            // zeros.
            RunsAmount = new double[TotalBlobs];
            XMin = new double[TotalBlobs];
            XMax = new double[TotalBlobs];
            YMin = new double[TotalBlobs];
            YMax = new double[TotalBlobs];
            
            //Check if all the arrays were succesfully allocated
            if (Label != null && CogX != null && CogY != null && Area != null && XMin != null && XMax != null &&
                YMin != null && YMax != null && MaxPixels != null && MinPixels != null && MeanPixels != null)
            {
                //Getting the result of calculating the blob features list
                MIL.MblobGetResult(MilBlobResult, MIL.M_LABEL_VALUE, Label);
                MIL.MblobGetResult(MilBlobResult, MIL.M_CENTER_OF_GRAVITY_X, CogX);
                MIL.MblobGetResult(MilBlobResult, MIL.M_CENTER_OF_GRAVITY_Y, CogY);
                MIL.MblobGetResult(MilBlobResult, MIL.M_AREA, Area);

                MIL.MblobGetResult(MilBlobResult, MIL.M_BOX_X_MIN, XMin);
                MIL.MblobGetResult(MilBlobResult, MIL.M_BOX_X_MAX, XMax);
                MIL.MblobGetResult(MilBlobResult, MIL.M_BOX_Y_MIN, YMin);
                MIL.MblobGetResult(MilBlobResult, MIL.M_BOX_Y_MAX, YMax);
                // Adding M_TYPE_MIL_INT asks MIL to return these values as MIL_INT, matching the
                // array type.
                MIL.MblobGetResult(MilBlobResult, MIL.M_MAX_PIXEL + MIL.M_TYPE_MIL_INT, MaxPixels);
                MIL.MblobGetResult(MilBlobResult, MIL.M_MIN_PIXEL + MIL.M_TYPE_MIL_INT, MinPixels);
                MIL.MblobGetResult(MilBlobResult, MIL.M_MEAN_PIXEL, MeanPixels);

                if (buildMask)
                {
                    // Run counts come back as doubles and are cast to int to size the run buffers.
                    MIL.MblobGetResult(MilBlobResult, MIL.M_NUMBER_OF_RUNS, RunsAmount);
                }
            }
            else
            {
                // Only writes a message and goes on to build the blobs anyway.
                Console.Write("\nError: Not enough memory.\n");
            }
            

            if (buildMask)
            {
                //Blob runs as jagged array
                MIL_INT[][] blobsRuns_length = new MIL_INT[TotalBlobs][];
                // One row per blob, each sized to that blob's run count, so MblobGetRuns can fill
                // the row directly.
                MIL_INT[][] blobsRunsMIL_X = new MIL_INT[TotalBlobs][];
                MIL_INT[][] blobsRunsMIL_Y = new MIL_INT[TotalBlobs][];

                // RunsAmount.Length equals TotalBlobs, so every blob gets its own rows.
                for (int i = 0; i < RunsAmount.Length; i++)
                {
                    blobsRuns_length[i] = new MIL_INT[(int)RunsAmount[i]];
                    blobsRunsMIL_X[i] = new MIL_INT[(int)RunsAmount[i]];
                    blobsRunsMIL_Y[i] = new MIL_INT[(int)RunsAmount[i]];
                }
                

                /////////////////////////בדיקה אם הסטייה מהמקסימום גדולה מהסטייה מהמינימום? 
                for (n = 0; n < TotalBlobs; n++)
                {
                    // Picks the extreme pixel level that lies closer to the mean. For example,
                    // with min 0, max 255 and mean 200, |0-200| = 200 is greater than |255-200| =
                    // 55, so maskValue becomes 255. If both distances are equal, maskValue stays
                    // -1.
                    int maskValue = -1;
                    if (MaxPixels[n] == MinPixels[n])
                        maskValue = (int)MaxPixels[n];
                    else
                    {
                        if (Math.Abs((int)MinPixels[n] - MeanPixels[n]) < Math.Abs((int)MaxPixels[n] - MeanPixels[n]))
                            maskValue = (int)MinPixels[n];
                        if (Math.Abs((int)MinPixels[n] - MeanPixels[n]) > Math.Abs((int)MaxPixels[n] - MeanPixels[n]))
                            maskValue = (int)MaxPixels[n];
                    }


                    // Fetches the runs by the blob's label value into the rows sized for blob n,
                    // giving x, y and length per run.
                    MIL.MblobGetRuns(MilBlobResult, (MIL_INT)Label[n], MIL.M_TYPE_MIL_INT, blobsRunsMIL_X[n], blobsRunsMIL_Y[n], blobsRuns_length[n]);

                    //edit jagged array to single array and to int[]
                    int[] runs_X = new int[(int)RunsAmount[n]], runs_Y = new int[(int)RunsAmount[n]], runLength = new int[(int)RunsAmount[n]];
                    // Narrows each MIL_INT to int so MilBlob holds plain int arrays.
                    for (int i = 0; i < (int)RunsAmount[n]; i++)
                    {

                        runs_X[i] = (int)blobsRunsMIL_X[n][i];
                        runs_Y[i] = (int)blobsRunsMIL_Y[n][i];
                        runLength[i] = (int)blobsRuns_length[n][i];
                    }
                    // Uses the double-based constructor, which also builds the envelope and box
                    // from XMin through YMax.
                    blobs.Add(new MilBlob(Label[n], XMin[n], YMin[n], XMax[n], YMax[n],
                        CogX[n], CogY[n], Area[n], (int)MaxPixels[n], (int)MinPixels[n], MeanPixels[n], maskValue, runs_X, runs_Y, runLength));
                }
            }
            else
            {
                // Applies the same mask-value rule as the run path, but passes null run arrays.
                for (n = 0; n < TotalBlobs; n++)
                {
                    int maskValue = -1;
                    if (MaxPixels[n] == MinPixels[n])
                        maskValue = (int)MaxPixels[n];
                    else
                    {
                        if (Math.Abs((int)MinPixels[n] - MeanPixels[n]) < Math.Abs((int)MaxPixels[n] - MeanPixels[n]))
                            maskValue = (int)MinPixels[n];
                        if (Math.Abs((int)MinPixels[n] - MeanPixels[n]) > Math.Abs((int)MaxPixels[n] - MeanPixels[n]))
                            maskValue = (int)MaxPixels[n];
                    }
                    blobs.Add(new MilBlob(Label[n], XMin[n], YMin[n], XMax[n], YMax[n],
                        CogX[n], CogY[n], Area[n], (int)MaxPixels[n], (int)MinPixels[n], MeanPixels[n], maskValue, null, null, null));
                }
            }
            //Cleaning up the memory
            FreeMIL();

            // Blobs are listed in the order MIL returned the results, and the MIL objects have
            // already been released.
            return blobs;
        }

        //PutArrayToMILBuffer///////////////////////////////////////////////////////////
        public void PutArrayToMILBuffer(MIL_ID MilSystem, byte[] scrArray, int width, int height)
        {
            //Allocate a MIL buffer from the binarized images and copy the array to the buffer
            MIL.MbufAlloc2d(MilSystem, width, height, 8 + MIL.M_UNSIGNED, MIL.M_IMAGE + MIL.M_PROC, ref MilBinImage);
            // scrArray is read as width*height unsigned bytes, row by row, into the 8-bit image
            // buffer.
            MIL.MbufPut2d(MilBinImage, 0, 0, width, height, scrArray);
        }

        //FreeMIL///////////////////////////////////////////////////////////
        public void FreeMIL()
        {
            // Releases the result, the feature list and the image that BlobDetection and
            // PutArrayToMILBuffer allocated.
            MIL.MblobFree(MilBlobResult);
            MIL.MblobFree(MilBlobFeatureList);
            MIL.MbufFree(MilBinImage);
        }

    }
}
