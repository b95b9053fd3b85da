// Stand-in for the host framework's GSF library: only the members that this project calls. The
// host creates the adapter, sets Name, ConnectionString and DataSource, handles the events, calls
// Initialize and hands each frame to ProcessFrame.
using System.Data;
using GSF.Diagnostics;

namespace GSF.TimeSeries.Adapters;

/// <summary>
/// Base of an adapter that takes frames of measurements and publishes new ones.
/// </summary>
public abstract class ActionAdapterBase : IDisposable
{
    private long m_processedFrames;

    /// <summary>
    /// Gets or sets the adapter's name.
    /// </summary>
    public string Name { get; set; } = "";

    /// <summary>
    /// Gets or sets the adapter's settings.
    /// </summary>
    public string ConnectionString { get; set; } = "";

    /// <summary>
    /// Gets or sets the active configuration; its table ActiveMeasurements holds SignalID and PointTag.
    /// </summary>
    public virtual DataSet? DataSource { get; set; }

    /// <summary>
    /// Gets the input signals, in the order of the setting inputMeasurementKeys.
    /// </summary>
    public MeasurementKey[] InputMeasurementKeys { get; private set; } = [];

    /// <summary>
    /// Gets or sets the signals that the adapter publishes.
    /// </summary>
    public IMeasurement[] OutputMeasurements { get; set; } = [];

    /// <summary>
    /// Gets the frame rate, from the setting framesPerSecond.
    /// </summary>
    public int FramesPerSecond { get; private set; }

    /// <summary>
    /// Gets flag indicating if this adapter supports temporal processing.
    /// </summary>
    public abstract bool SupportsTemporalProcessing { get; }

    /// <summary>
    /// Gets the status of the adapter.
    /// </summary>
    public virtual string Status =>
        $"                      Name: {Name}\n" +
        $"        Input Measurements: {InputMeasurementKeys.Length:N0}\n" +
        $"       Output Measurements: {OutputMeasurements.Length:N0}\n" +
        $"         Frames Per Second: {FramesPerSecond:N0}\n" +
        $"          Processed Frames: {Interlocked.Read(ref m_processedFrames):N0}\n";

    /// <summary>
    /// Raised with each status message.
    /// </summary>
    public event Action<MessageLevel, string>? StatusMessage;

    /// <summary>
    /// Raised with each exception that the adapter reports.
    /// </summary>
    public event Action<MessageLevel, Exception>? ProcessException;

    /// <summary>
    /// Raised when the adapter asks the host to reload the configuration and set DataSource again.
    /// </summary>
    public event Action? ConfigurationChanged;

    /// <summary>
    /// Raised with each batch of measurements that the adapter publishes.
    /// </summary>
    public event Action<ICollection<IMeasurement>>? NewMeasurements;

    /// <summary>
    /// Reads inputMeasurementKeys (point tags of ActiveMeasurements or signal IDs, separated by ';')
    /// and framesPerSecond from the connection string.
    /// </summary>
    public virtual void Initialize()
    {
        Dictionary<string, string> settings = ConnectionString.ParseKeyValuePairs();

        InputMeasurementKeys = settings["inputMeasurementKeys"]
            .Split(';', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(entry => MeasurementKey.LookUpBySignalID(Guid.TryParse(entry, out Guid signalID) ? signalID : MetadataHelpers.FindSignalID(this, entry)!.Value))
            .ToArray();

        FramesPerSecond = int.Parse(settings["framesPerSecond"]);
    }

    /// <summary>
    /// Publishes one frame: calls <see cref="PublishFrame"/> with the frame's index within its second
    /// at <see cref="FramesPerSecond"/>.
    /// </summary>
    public void ProcessFrame(Ticks timestamp, IEnumerable<IMeasurement> measurements)
    {
        int index = (int)(timestamp % Ticks.PerSecond * FramesPerSecond / Ticks.PerSecond);

        PublishFrame(new Frame(timestamp, measurements.ToDictionary(measurement => measurement.Metadata.Key)), index);
        Interlocked.Increment(ref m_processedFrames);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
    }

    protected abstract void PublishFrame(IFrame frame, int index);

    protected virtual void OnStatusMessage(MessageLevel level, string status, string? eventName = null, MessageFlags flags = MessageFlags.None) =>
        StatusMessage?.Invoke(level, status);

    protected void OnProcessException(MessageLevel level, Exception exception) =>
        ProcessException?.Invoke(level, exception);

    protected void OnConfigurationChanged() =>
        ConfigurationChanged?.Invoke();

    protected void OnNewMeasurements(ICollection<IMeasurement> measurements) =>
        NewMeasurements?.Invoke(measurements);

    private sealed record Frame(Ticks Timestamp, IDictionary<MeasurementKey, IMeasurement> Measurements) : IFrame;
}

/// <summary>
/// Marks a property that is set from the adapter's connection string.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ConnectionStringParameterAttribute : Attribute;

/// <summary>
/// Marks a method that an operator may invoke through the host.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public sealed class AdapterCommandAttribute : Attribute
{
    /// <param name="description">What the command does.</param>
    /// <param name="allowedRoles">The roles that may invoke it; the example host checks none.</param>
    public AdapterCommandAttribute(string description, string allowedRoles)
    {
    }
}
