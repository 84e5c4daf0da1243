/*
 * Exposes the stored envelope for spatial indexing and supplies the CompareTo that List.Sort uses.
 */
using DataTypes;

namespace MILBlobs
{
    public partial class MilBlob
    {
        public Envelope Envelope
        {
            get { return _envelope; }
        }

        //Orders blobs by area, smaller first
        public int CompareTo(MilBlob other)
        {
            return Area.CompareTo(other.Area);
        }
    }
}
