namespace Zendetec.Connectivitizer.Client.Platform;

/// <summary>
/// Waits before reconnecting after the signaling channel was lost: growing with every loss, with
/// jitter, and bounded separately after a CONFLICT close (another connection took this endpoint's
/// place, which settles slower than a network loss).
/// </summary>
internal sealed class ReconnectBackoff(Func<double>? random = null)
{
    private static readonly TimeSpan LostFirst = TimeSpan.FromSeconds(1);
    private static readonly TimeSpan LostMax = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ConflictFirst = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan ConflictMax = TimeSpan.FromMinutes(2);

    private readonly Func<double> _random = random ?? Random.Shared.NextDouble;
    private int _lost;
    private int _conflicts;

    public TimeSpan Lost() => Next(LostFirst, LostMax, ref _lost);

    public TimeSpan Conflict() => Next(ConflictFirst, ConflictMax, ref _conflicts);

    /// <summary>A connection that held: the next loss starts from the first wait again.</summary>
    public void Reset() => _lost = _conflicts = 0;

    private TimeSpan Next(TimeSpan first, TimeSpan max, ref int count)
    {
        var grown = first * Math.Pow(2, Math.Min(count++, 16));
        // Between 80% and 120% of the grown wait, so endpoints that lost the platform together do
        // not come back together.
        return (grown < max ? grown : max) * (0.8 + 0.4 * _random());
    }
}
