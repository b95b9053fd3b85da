// Stand-in for the host framework's GSF library: only the members that this project calls.
using System.Collections.Concurrent;

namespace GSF.TimeSeries;

/// <summary>
/// A value of one signal at one time.
/// </summary>
public interface IMeasurement
{
    /// <summary>
    /// Gets the signal's key and point tag.
    /// </summary>
    MeasurementMetadata Metadata { get; }

    /// <summary>
    /// Gets the value.
    /// </summary>
    double Value { get; }

    /// <summary>
    /// Gets the time of the value.
    /// </summary>
    Ticks Timestamp { get; }
}

/// <inheritdoc cref="IMeasurement"/>
public class Measurement : IMeasurement
{
    public MeasurementMetadata Metadata { get; set; } = null!;

    public double Value { get; set; }

    public Ticks Timestamp { get; set; }

    /// <summary>
    /// Creates a measurement of the same signal with another value and time.
    /// </summary>
    public static Measurement Clone(IMeasurement measurement, double value, Ticks timestamp) =>
        new() { Metadata = measurement.Metadata, Value = value, Timestamp = timestamp };
}

/// <summary>
/// What the configuration says of a signal.
/// </summary>
public sealed record MeasurementMetadata(MeasurementKey Key, string? TagName);

/// <summary>
/// Identifies a signal; there is one instance per signal ID, so keys compare by reference.
/// </summary>
public sealed class MeasurementKey
{
    private static readonly ConcurrentDictionary<Guid, MeasurementKey> s_keys = new();

    private MeasurementKey() => Metadata = new MeasurementMetadata(this, null);

    /// <summary>
    /// Gets the signal's metadata, with no point tag until the host has loaded it.
    /// </summary>
    public MeasurementMetadata Metadata { get; private set; }

    /// <summary>
    /// Gets the key of the signal ID.
    /// </summary>
    public static MeasurementKey LookUpBySignalID(Guid signalID) =>
        s_keys.GetOrAdd(signalID, _ => new MeasurementKey());

    /// <summary>
    /// Gets the key of the signal ID and sets its point tag; the host calls it as it loads the configuration.
    /// </summary>
    public static MeasurementKey CreateOrUpdate(Guid signalID, string pointTag)
    {
        MeasurementKey key = LookUpBySignalID(signalID);
        key.Metadata = new MeasurementMetadata(key, pointTag);
        return key;
    }
}

/// <summary>
/// The measurements that the host sorted into one time.
/// </summary>
public interface IFrame
{
    /// <summary>
    /// Gets the time of the frame.
    /// </summary>
    Ticks Timestamp { get; }

    /// <summary>
    /// Gets the frame's measurements by signal.
    /// </summary>
    IDictionary<MeasurementKey, IMeasurement> Measurements { get; }
}

/// <summary>
/// Kind of signal that a signal reference names.
/// </summary>
public enum SignalKind
{
    Calculation
}

/// <summary>
/// Builds signal references.
/// </summary>
public static class SignalReference
{
    /// <summary>
    /// Gives the reference of the index-th signal of the kind under the acronym, as "ACRONYM-Kind1".
    /// </summary>
    public static string ToString(string acronym, SignalKind kind, int index) =>
        $"{acronym}-{kind}{index}";
}
