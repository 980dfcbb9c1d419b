namespace DalneTec.Downloads;

/// <summary>
/// A progress snapshot of a file transfer.
/// </summary>
/// <param name="Completed">Bytes done.</param>
/// <param name="Total">Bytes total (0 when unknown).</param>
/// <param name="BytesPerSecond">Average speed.</param>
public sealed record TransferProgress(long Completed, long Total, double BytesPerSecond)
{
    /// <summary>
    /// Percent done (100 when the total is unknown).
    /// </summary>
    public double Percent => Total == 0L ? 100d : 100d * Completed / Total;

    /// <summary>
    /// Estimated time left (null before speed is known).
    /// </summary>
    public TimeSpan? Remaining => !(BytesPerSecond > 0d)
        ? null
        : TimeSpan.FromSeconds(Math.Max(0L, Total - Completed) / BytesPerSecond);
}
