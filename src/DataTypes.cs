namespace DataTypes
{
    /// <summary>
    /// A bounding envelope for spatial indexing. Being a record, == compares the four values.
    /// </summary>
    public record Envelope(double MinX, double MinY, double MaxX, double MaxY);

    /// <summary>
    /// What a spatial index takes: anything that exposes its envelope.
    /// </summary>
    public interface ISpatialData
    {
        Envelope Envelope { get; }
    }
}
