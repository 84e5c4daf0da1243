/*
 * Strips # comments from the file, splits the rest on whitespace and parses the pixels into bytes.
 * It hands them to BlobsAnalyser.BlobDetection on the default host, then writes one line per blob
 * with its label, box, centroid, area, levels and mask value, plus its runs when mask is given.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Matrox.MatroxImagingLibrary;

namespace MILBlobs
{
    /// <summary>
    /// Prints the blobs of a plain (P2) PGM image: example image.pgm [mask] [black]
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            // Options are looked for only after the image path, in any order.
            bool mask = args.Skip(1).Contains("mask"), black = args.Skip(1).Contains("black");

            //P2, width, height, maximum gray level, then the pixels row by row; # starts a comment
            string[] tokens = Regex.Replace(File.ReadAllText(args[0]), "#.*", "")
                .Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Token 0 is P2, and token 3, the maximum level, is never read.
            int width = int.Parse(tokens[1]), height = int.Parse(tokens[2]);
            byte[] pixels = tokens.Skip(4).Take(width * height).Select(byte.Parse).ToArray();

            foreach (MilBlob blob in new BlobsAnalyser().BlobDetection(MIL.M_DEFAULT_HOST, pixels, width, height, mask, black))
            {
                Console.Write("label {0} box ({1}, {2}, {3}, {4}) centroid ({5}, {6}) area {7} min {8} max {9} mean {10} mask {11}",
                    blob.Label, blob.BoundingBox.X, blob.BoundingBox.Y, blob.BoundingBox.Width, blob.BoundingBox.Height,
                    blob.Centroid.X, blob.Centroid.Y, blob.Area, blob.MinPixelLevel, blob.MaxPixelLevel, blob.MeanPixelLevel, blob.MaskValue);
                // Run arrays are null without mask, so they are read only here.
                if (mask)
                {
                    Console.Write(" runs");
                    for (int i = 0; i < blob.RunLength.Length; i++)
                        Console.Write(" {0},{1},{2}", blob.Run_X[i], blob.Run_Y[i], blob.RunLength[i]);
                }
                Console.WriteLine();
            }
        }
    }
}
