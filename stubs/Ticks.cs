// Stand-in for the host framework's GSF library: only the members that this project calls.
namespace GSF;

/// <summary>
/// A point or span of time in 100-nanosecond ticks, interchangeable with <see cref="long"/>.
/// </summary>
public readonly struct Ticks(long value)
{
    /// <summary>
    /// Number of ticks in one second.
    /// </summary>
    public const long PerSecond = TimeSpan.TicksPerSecond;

    private readonly long m_value = value;

    /// <summary>
    /// Gets this span in milliseconds.
    /// </summary>
    public double ToMilliseconds() => m_value / (double)TimeSpan.TicksPerMillisecond;

    public static implicit operator long(Ticks ticks) => ticks.m_value;

    public static implicit operator Ticks(long value) => new(value);
}
