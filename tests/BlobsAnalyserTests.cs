/*
 * Drives BlobsAnalyser.BlobDetection through the MIL stub on small hand-drawn images. The tests
 * check per-blob features, runs built on request, dark-region detection and the mask value rule,
 * along with the equality, area ordering and envelope of MilBlob.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using DataTypes;
using Matrox.MatroxImagingLibrary;
using Xunit;

namespace MILBlobs.Tests
{
    public class BlobsAnalyserTests
    {
        //Two bright blobs: a 2x2 square of mixed levels, and a diagonal line of three pixels
        const int Width = 7, Height = 4;
        /// <summary>
        /// The line's pixels touch only diagonally, yet the tests expect one blob, labelled 2
        /// because its first raster pixel, index 13, follows the square's, index 8.
        /// </summary>
        static readonly byte[] Image =
        {
            0,   0,   0, 0,  0,  0,  0,
            0, 100, 200, 0,  0,  0, 60,
            0, 100, 100, 0,  0, 90,  0,
            0,   0,   0, 0, 90,  0,  0,
        };

        static List<MilBlob> Detect(byte[] image, int width, int height, bool buildMask = false, bool findBlack = false)
        {
            return new BlobsAnalyser().BlobDetection(MIL.M_DEFAULT_HOST, image, width, height, buildMask, findBlack);
        }

        [Fact]
        public void BrightBlobsCarryAllTheirFeatures()
        {
            List<MilBlob> blobs = Detect(Image, Width, Height);

            Assert.Equal(2, blobs.Count);
            MilBlob square = blobs[0], line = blobs[1];
            Assert.Equal(1u, square.Label);
            // Box width and height are the max minus the min coordinate, so the 2x2 square gives 1
            // by 1.
            Assert.Equal(new Rectangle(1, 1, 1, 1), square.BoundingBox);
            Assert.Equal(new PointF(1.5f, 1.5f), square.Centroid);
            Assert.Equal(4, square.Area);
            // The mean (100+200+100+100)/4 = 125 is nearer the min 100, hence mask 100.
            Assert.Equal((100, 200, 125.0, 100), (square.MinPixelLevel, square.MaxPixelLevel, square.MeanPixelLevel, square.MaskValue));
            Assert.Equal(2u, line.Label);
            Assert.Equal(new Rectangle(4, 1, 2, 2), line.BoundingBox);
            Assert.Equal(new PointF(5, 2), line.Centroid);
            Assert.Equal(3, line.Area);
            // The mean 80 is 10 from 90 but 20 from 60, hence mask 90.
            Assert.Equal((60, 90, 80.0, 90), (line.MinPixelLevel, line.MaxPixelLevel, line.MeanPixelLevel, line.MaskValue));
            // Without buildMask the run arrays stay null.
            Assert.Null(square.Run_X);
            Assert.Null(square.Run_Y);
            Assert.Null(square.RunLength);
        }

        [Fact]
        public void BuildMaskGivesEachBlobItsOwnRuns()
        {
            List<MilBlob> blobs = Detect(Image, Width, Height, buildMask: true);

            Assert.Equal(new[] { 1, 1 }, blobs[0].Run_X);
            Assert.Equal(new[] { 1, 2 }, blobs[0].Run_Y);
            Assert.Equal(new[] { 2, 2 }, blobs[0].RunLength);
            // Each diagonal pixel is its own one-pixel run, listed top row first.
            Assert.Equal(new[] { 6, 5, 4 }, blobs[1].Run_X);
            Assert.Equal(new[] { 1, 2, 3 }, blobs[1].Run_Y);
            Assert.Equal(new[] { 1, 1, 1 }, blobs[1].RunLength);
        }

        [Fact]
        public void FindBlackDetectsTheDarkRegion()
        {
            MilBlob background = Assert.Single(Detect(Image, Width, Height, findBlack: true));

            // With findBlack, the 21 zero pixels (28 minus 7 bright) all touch, giving one blob
            // spanning x 0..6 and y 0..3.
            Assert.Equal(new Rectangle(0, 0, 6, 3), background.BoundingBox);
            Assert.Equal(21, background.Area);
            Assert.Equal((0, 0, 0), (background.MinPixelLevel, background.MaxPixelLevel, background.MaskValue));
        }

        [Fact]
        public void AnImageWithoutBlobsGivesNone()
        {
            Assert.Empty(Detect(new byte[6], 3, 2));
        }

        //Uniform blob; mean nearer the min; mean nearer the max; mean exactly halfway
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void MaskValueIsTheLevelTheMeanLiesNearer(bool buildMask)
        {
            byte[] image =
            {
                50, 0, 10,  10, 0,  10, 200, 0,  10,
                50, 0, 10, 200, 0, 200, 200, 0, 200,
            };

            // The means are 50; 57.5 from 10,10,10,200; 152.5 from 10,200,200,200; and 105,
            // exactly 95 from both 10 and 200, which gives -1.
            Assert.Equal(new[] { 50, 10, 200, -1 }, Detect(image, 9, 2, buildMask).Select(b => b.MaskValue));
        }

        [Fact]
        public void BlobBuiltFromARectangleEqualsTheDetectedOne()
        {
            List<MilBlob> blobs = Detect(Image, Width, Height);
            MilBlob byHand = new MilBlob(7, new Rectangle(4, 1, 2, 2), new PointF(5, 2), 3);
            MilBlob withMask = new MilBlob(8, new Rectangle(4, 1, 2, 2), new PointF(5, 2), 1, 90);

            // Equals must hold even though the labels 7 and 8 differ from the detected 2, and
            // withMask passes 1 where the line's area is 3.
            Assert.True(byHand.Equals(blobs[1]));
            Assert.True(withMask.Equals(blobs[1]));
            Assert.Equal(blobs[1].MaskValue, withMask.MaskValue);
            Assert.False(byHand.Equals(blobs[0]));
        }

        [Fact]
        public void SortingRanksBlobsByArea()
        {
            List<MilBlob> blobs = Detect(Image, Width, Height);
            blobs.Add(new MilBlob(3, new Rectangle(0, 0, 1, 1), new PointF(0, 0), 1));

            blobs.Sort();

            // Sort uses CompareTo by Area, so the added area 1 leads the line (3) and the square
            // (4).
            Assert.Equal(new[] { 1, 3, 4 }, blobs.Select(b => b.Area));
        }

        [Fact]
        public void ABlobIsSpatialDataWithItsEnvelope()
        {
            ISpatialData line = Detect(Image, Width, Height)[1];

            // The box (4,1,2,2) maps to MinX = X, MinY = Y, MaxX = X + Width and MaxY = Y +
            // Height.
            Assert.Equal(new Envelope(4, 1, 6, 3), line.Envelope);
        }
    }
}
