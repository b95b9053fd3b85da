using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Timers;
using GSF;
using GSF.Configuration;
using GSF.Data;
using GSF.Data.Model;
using GSF.Diagnostics;
using GSF.NumericalAnalysis;
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;
using GSF.Units.EE;

namespace WADCAdapter;

/// <summary>
/// Selects the primary frequency signal or the first usable backup, runs each signal through its
/// filter chain, and publishes the command together with per-signal diagnostics every
/// PublishInterval frames.
/// </summary>
[Description("WADC: Wide Area Damping Controller")]
public class WADCAdapter : ActionAdapterBase
{
    /// <summary>
    /// Defines the default value for <see cref="NominalFrequency"/>.
    /// </summary>
    public const double DefaultNominalFrequency = 50.0;

    /// <summary>
    /// Defines the default value for <see cref="MaximumFrequencyDeviation"/>.
    /// </summary>
    public const double DefaultMaximumFrequencyDeviation = 0.5;

    /// <summary>
    /// Defines the default value for <see cref="ExtendedOutputFlag"/>.
    /// </summary>
    public const bool DefaultExtendedOutputFlag = false;

    /// <summary>
    /// Defines the default value for <see cref="MaximumPositiveDelay"/>.
    /// </summary>
    public const double DefaultMaximumPositiveDelay = 0.5;

    /// <summary>
    /// Defines the default value for <see cref="MaximumNegativeDelay"/>.
    /// </summary>
    public const double DefaultMaximumNegativeDelay = -0.3;

    /// <summary>
    /// Defines the default value for <see cref="BufferDelay"/>.
    /// </summary>
    public const double DefaultBufferDelay = 0.2;

    /// <summary>
    /// Defines the default value for <see cref="PublishInterval"/>.
    /// </summary>
    public const int DefaultPublishInterval = 5;

    /// <summary>
    /// Defines the default value for <see cref="DetectionThreshold"/>.
    /// </summary>
    public const double DefaultDetectionThreshold = 0.0012;

    /// <summary>
    /// Defines the default value for <see cref="MaximumCommandThreshold"/>.
    /// </summary>
    public const double DefaultMaximumCommandThreshold = 0.04;

    /// <summary>
    /// Defines the default value for <see cref="ControlGain"/>.
    /// </summary>
    public const double DefaultControlGain = 497.0;

    /// <summary>
    /// Defines the default value for <see cref="FilterParameter1"/>.
    /// </summary>
    public const double DefaultFilterParameter1 = 0.0859;

    /// <summary>
    /// Defines the default value for <see cref="FilterParameter2"/>.
    /// </summary>
    public const double DefaultFilterParameter2 = 0.0045;

    /// <summary>
    /// Defines the default value for <see cref="FilterParameter3"/>.
    /// </summary>
    public const double DefaultFilterParameter3 = -0.0814;

    /// <summary>
    /// Defines the default value for <see cref="FilterParameter4"/>.
    /// </summary>
    public const double DefaultFilterParameter4 = 1.8019;

    /// <summary>
    /// Defines the default value for <see cref="FilterParameter5"/>.
    /// </summary>
    public const double DefaultFilterParameter5 = -0.8327;

    /// <summary>
    /// Defines the default value for <see cref="WashOutParameter1"/>.
    /// </summary>
    public const double DefaultWashOutParameter1 = 0.995;

    /// <summary>
    /// Defines the default value for <see cref="WashOutParameter2"/>.
    /// </summary>
    public const double DefaultWashOutParameter2 = -0.995;

    /// <summary>
    /// Defines the default value for <see cref="WashOutParameter3"/>.
    /// </summary>
    public const double DefaultWashOutParameter3 = 0.99;

    /// <summary>
    /// Defines the default value for <see cref="LeadLagParameter1"/>.
    /// </summary>
    public const double DefaultLeadLagParameter1 = 1.0;

    /// <summary>
    /// Defines the default value for <see cref="LeadLagParameter2"/>.
    /// </summary>
    public const double DefaultLeadLagParameter2 = -0.7183;

    /// <summary>
    /// Defines the default value for <see cref="LeadLagParameter3"/>.
    /// </summary>
    public const double DefaultLeadLagParameter3 = 0.7183;

    /// <summary>
    /// Defines the default value for <see cref="DelayGain"/>.
    /// </summary>
    public const double DefaultDelayGain = 0.3924;

    /// <summary>
    /// Defines the default value for <see cref="DelayCompensationParameter1"/>.
    /// </summary>
    public const double DefaultDelayCompensationParameter1 = 1.7688;

    /// <summary>
    /// Defines the default value for <see cref="DelayCompensationParameter2"/>.
    /// </summary>
    public const double DefaultDelayCompensationParameter2 = -1.5455;

    /// <summary>
    /// Defines the default value for <see cref="DelayCompensationParameter3"/>.
    /// </summary>
    public const double DefaultDelayCompensationParameter3 = 0.7766;

    /// <summary>
    /// Defines the default value for <see cref="DuplicateStatusInterval"/>.
    /// </summary>
    public const double DefaultDuplicateStatusInterval = 60.0;

    /// <summary>
    /// The values of UsePrimary through Command are positions in OutputMeasurements. The per-signal
    /// blocks that follow are located by a running offset in PublishFrame.
    /// </summary>
    private enum Output
    {
        UsePrimary = 0,
        PMUInUse = 1,
        ChangedPMU = 2,
        OscDetected = 3,
        Command = 4,
        FrequencyDifference = 5,
        NonLimitedCommand = 6,
        OscillationDetected = 7
    }

    private enum ExtendedOutput
    {
        SmoothedFrequency = 8,
        FilteredFrequency = 9,
        LeadLagFrequency = 10,
        BufferDelay = 11,
        ActiveFrequency = 12,
        TotalDelay = 13
    }

    private Dictionary<MeasurementKey, WADCSignal>? m_signalProcessors;
    private MeasurementKey? m_primarySignal;
    private MeasurementKey[]? m_backupSignals;
    private ManualResetEventSlim? m_configurationReloaded;
    private MeasurementKey? m_lastSignal;
    private bool m_disposed;
    private double m_lastCommand;
    private Ticks m_lastBufferDelay;
    /// <summary>
    /// Maps each published (level, text) pair to the time it was last published, and is used to
    /// suppress repeats within DuplicateStatusInterval.
    /// </summary>
    private readonly ConcurrentDictionary<(MessageLevel, string), DateTime> m_uniqueMessageQueue;
    private readonly System.Timers.Timer m_messageQueueExpirationTimer;

    /// <summary>
    /// Creates a new <see cref="WADCAdapter"/>.
    /// </summary>
    public WADCAdapter()
    {
        m_uniqueMessageQueue = new ConcurrentDictionary<(MessageLevel, string), DateTime>();
        m_messageQueueExpirationTimer = new System.Timers.Timer { AutoReset = true, Enabled = false };
        m_messageQueueExpirationTimer.Elapsed += MessageQueueExpirationTimerElapsed;
    }

    /// <summary>
    /// Gets or sets reloaded configuration signal indicator.
    /// </summary>
    public override DataSet? DataSource
    {
        get => base.DataSource;
        set
        {
            base.DataSource = value;
            // This wakes Initialize when it is blocked waiting for newly created output
            // measurements to appear in the reloaded configuration.
            m_configurationReloaded?.Set();
        }
    }

    /// <summary>
    /// Gets or sets value of nominal frequency.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the nominal frequency of the system, in Hz.")]
    [DefaultValue(DefaultNominalFrequency)]
    public double NominalFrequency { get; set; }

    /// <summary>
    /// Gets or sets value of maximum deviation of measured frequency from the nominal.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the maximum allowed deviation from nominal, in Hz.")]
    [DefaultValue(DefaultMaximumFrequencyDeviation)]
    public double MaximumFrequencyDeviation { get; set; }

    /// <summary>
    /// Gets or sets value of flag indicating whether an extended output should be provided.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines flag that indicates if extended outputs should be provided.")]
    [DefaultValue(DefaultExtendedOutputFlag)]
    public bool ExtendedOutputFlag { get; set; }

    /// <summary>
    /// Gets or sets value of maximum positive delay.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the maximum allowed positive delay, in seconds; used for stability check.")]
    [DefaultValue(DefaultMaximumPositiveDelay)]
    public double MaximumPositiveDelay { get; set; }

    /// <summary>
    /// Gets or sets value of maximum negative delay.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the maximum allowed negative delay, in seconds; used for stability check.")]
    [DefaultValue(DefaultMaximumNegativeDelay)]
    public double MaximumNegativeDelay { get; set; }

    /// <summary>
    /// Gets or sets value of buffer delay.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the buffer delay, in seconds.")]
    [DefaultValue(DefaultBufferDelay)]
    public double BufferDelay { get; set; }

    /// <summary>
    /// Gets or sets value of the publication interval.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the publication interval, e.g., every five frames. Target should be 10 Hz.")]
    [DefaultValue(DefaultPublishInterval)]
    public int PublishInterval { get; set; }

    /// <summary>
    /// Gets or sets value for the detection threshold.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the oscillation detection threshold.")]
    [DefaultValue(DefaultDetectionThreshold)]
    public double DetectionThreshold { get; set; }

    /// <summary>
    /// Gets or sets value of maximum command threshold.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the maximum command threshold.")]
    [DefaultValue(DefaultMaximumCommandThreshold)]
    public double MaximumCommandThreshold { get; set; }

    /// <summary>
    /// Gets or sets value of control gain.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the control gain.")]
    [DefaultValue(DefaultControlGain)]
    public double ControlGain { get; set; }

    /// <summary>
    /// Gets or sets value of filter parameter 1.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the first filter parameter.")]
    [DefaultValue(DefaultFilterParameter1)]
    public double FilterParameter1 { get; set; }

    /// <summary>
    /// Gets or sets value of filter parameter 2.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the second filter parameter.")]
    [DefaultValue(DefaultFilterParameter2)]
    public double FilterParameter2 { get; set; }

    /// <summary>
    /// Gets or sets value of filter parameter 3.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the third filter parameter.")]
    [DefaultValue(DefaultFilterParameter3)]
    public double FilterParameter3 { get; set; }

    /// <summary>
    /// Gets or sets value of filter parameter 4.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the fourth filter parameter.")]
    [DefaultValue(DefaultFilterParameter4)]
    public double FilterParameter4 { get; set; }

    /// <summary>
    /// Gets or sets value of filter parameter 5.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the fifth filter parameter.")]
    [DefaultValue(DefaultFilterParameter5)]
    public double FilterParameter5 { get; set; }

    /// <summary>
    /// Gets or sets value of washout parameter 1.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the first washout parameter.")]
    [DefaultValue(DefaultWashOutParameter1)]
    public double WashOutParameter1 { get; set; }

    /// <summary>
    /// Gets or sets value of washout parameter 2.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the second washout parameter.")]
    [DefaultValue(DefaultWashOutParameter2)]
    public double WashOutParameter2 { get; set; }

    /// <summary>
    /// Gets or sets value of washout parameter 3.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the third washout parameter.")]
    [DefaultValue(DefaultWashOutParameter3)]
    public double WashOutParameter3 { get; set; }

    /// <summary>
    /// Gets or sets value of lead-lag parameter 1.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the first lead-lag parameter.")]
    [DefaultValue(DefaultLeadLagParameter1)]
    public double LeadLagParameter1 { get; set; }

    /// <summary>
    /// Gets or sets value of lead-lag parameter 2.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the second lead-lag parameter.")]
    [DefaultValue(DefaultLeadLagParameter2)]
    public double LeadLagParameter2 { get; set; }

    /// <summary>
    /// Gets or sets value of lead-lag parameter 3.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the third lead-lag parameter.")]
    [DefaultValue(DefaultLeadLagParameter3)]
    public double LeadLagParameter3 { get; set; }

    /// <summary>
    /// Gets or sets value of delay gain.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the delay gain.")]
    [DefaultValue(DefaultDelayGain)]
    public double DelayGain { get; set; }

    /// <summary>
    /// Gets or sets value of delay compensation parameter 1.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the first delay compensation parameter.")]
    [DefaultValue(DefaultDelayCompensationParameter1)]
    public double DelayCompensationParameter1 { get; set; }

    /// <summary>
    /// Gets or sets value of delay compensation parameter 2.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the second delay compensation parameter.")]
    [DefaultValue(DefaultDelayCompensationParameter2)]
    public double DelayCompensationParameter2 { get; set; }

    /// <summary>
    /// Gets or sets value of delay compensation parameter 3.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the third delay compensation parameter.")]
    [DefaultValue(DefaultDelayCompensationParameter3)]
    public double DelayCompensationParameter3 { get; set; }

    /// <summary>
    /// Gets or sets the allowed interval for duplicate status messages, in seconds.
    /// </summary>
    [ConnectionStringParameter]
    [Description("Defines the allowed interval for publication of duplicate status messages, in seconds.")]
    [DefaultValue(DefaultDuplicateStatusInterval)]
    public double DuplicateStatusInterval { get; set; }

    /// <summary>
    /// Gets flag indicating if this adapter supports temporal processing.
    /// </summary>
    public override bool SupportsTemporalProcessing => false;

    /// <summary>
    /// Gets a detailed status of this <see cref="WADCAdapter"/>.
    /// </summary>
    public override string Status
    {
        get
        {
            StringBuilder status = new();

            status.AppendLine("---- Configuration ----");
            status.AppendLine();
            status.AppendLine($"         Nominal Frequency: {NominalFrequency:N3} Hz");
            status.AppendLine($"  Max. Frequency Deviation: {MaximumFrequencyDeviation:N3} Hz");
            status.AppendLine($"      Extended Output Flag: {ExtendedOutputFlag}");
            status.AppendLine($"    Maximum Positive Delay: {MaximumPositiveDelay:N3} seconds");
            status.AppendLine($"    Maximum Negative Delay: {MaximumNegativeDelay:N3} seconds");
            status.AppendLine($"              Buffer Delay: {BufferDelay:N3} s");
            status.AppendLine($"          Publish Interval: every {PublishInterval:N0} frames");
            status.AppendLine($"  Osc. Detection Threshold: {DetectionThreshold:N3}");
            status.AppendLine($"    Max. Command Threshold: {MaximumCommandThreshold:N3}");
            status.AppendLine($"              Control Gain: {ControlGain:N3}");
            status.AppendLine($"        Filter Parameter 1: {FilterParameter1:N3}");
            status.AppendLine($"        Filter Parameter 2: {FilterParameter2:N3}");
            status.AppendLine($"        Filter Parameter 3: {FilterParameter3:N3}");
            status.AppendLine($"        Filter Parameter 4: {FilterParameter4:N3}");
            status.AppendLine($"        Filter Parameter 5: {FilterParameter5:N3}");
            status.AppendLine($"       WashOut Parameter 1: {WashOutParameter1:N3}");
            status.AppendLine($"       WashOut Parameter 2: {WashOutParameter2:N3}");
            status.AppendLine($"       WashOut Parameter 3: {WashOutParameter3:N3}");
            status.AppendLine($"      Lead-Lag Parameter 1: {LeadLagParameter1:N3}");
            status.AppendLine($"      Lead-Lag Parameter 2: {LeadLagParameter2:N3}");
            status.AppendLine($"      Lead-Lag Parameter 3: {LeadLagParameter3:N3}");
            status.AppendLine($"                Delay Gain: {DelayGain:N3}");
            status.AppendLine($"   Delay Comp. Parameter 1: {DelayCompensationParameter1:N3}");
            status.AppendLine($"   Delay Comp. Parameter 2: {DelayCompensationParameter2:N3}");
            status.AppendLine($"   Delay Comp. Parameter 3: {DelayCompensationParameter3:N3}");
            status.AppendLine($" Duplicate Status Interval: {DuplicateStatusInterval:N3} seconds");
            status.AppendLine();
            status.AppendLine("---- Current State ----");
            status.AppendLine();
            status.AppendLine($"            Primary Signal: {m_primarySignal?.Metadata?.TagName ?? "N/A"}");
            status.AppendLine($"       Backup Signal Count: {m_backupSignals?.Length ?? 0:N0}");
            status.AppendLine($"           Currently Using: {m_lastSignal?.Metadata?.TagName ?? "N/A"}");
            status.AppendLine($"              Last Command: {m_lastCommand}");

            if (m_lastSignal is not null && m_signalProcessors.TryGetValue(m_lastSignal, out WADCSignal? signal))
            {
                status.AppendLine($" Current Unlimited Command: {signal.NonLimitedCommand:N3}");
                status.AppendLine($"    Current Frequency Diff: {signal.FrequencyDifference:N3}");
            }

            status.AppendLine($"      Current Buffer Delay: {m_lastBufferDelay.ToMilliseconds()} ms");
            status.AppendLine();
            status.AppendLine("---- Adapter Status ----");
            status.AppendLine();

            status.Append(base.Status);

            return status.ToString();
        }
    }

    /// <summary>
    /// Command to set gain.
    /// </summary>
    /// <param name="gain">New gain.</param>
    /// <param name="persist">Indicates whether the gain should persisted</param>
    [AdapterCommand("Sets control gain.", "Administrator")]
    public void SetControlGain(double gain, bool persist)
    {
        // The in-memory value changes even when persisting fails, so runtime and database can
        // disagree until the next restart.
        ControlGain = gain;

        if (persist)
            UpdateSettings(nameof(ControlGain), gain);
    }

    /// <summary>
    /// Command to get gain.
    /// </summary>
    [AdapterCommand("Gets control gain.", "Administrator, Editor, Viewer")]
    public double GetControlGain() =>
        ControlGain;

    /// <summary>
    /// Command to set frequency deviation.
    /// </summary>
    /// <param name="deviation">New frequency deviation.</param>
    /// <param name="persist">Indicates whether the deviation should persisted</param>
    [AdapterCommand("Sets maximum frequency deviation.", "Administrator")]
    public void SetMaximumFrequencyDeviation(double deviation, bool persist)
    {
        MaximumFrequencyDeviation = deviation;

        if (persist)
            UpdateSettings(nameof(MaximumFrequencyDeviation), deviation);
    }

    /// <summary>
    /// Command to get frequency deviation.
    /// </summary>
    [AdapterCommand("Gets maximum frequency deviation.", "Administrator, Editor, Viewer")]
    public double GetMaximumFrequencyDeviation() =>
        MaximumFrequencyDeviation;

    /// <summary>
    /// Command to set threshold.
    /// </summary>
    /// <param name="threshold">New threshold.</param>
    /// <param name="persist">Indicates whether the threshold should persisted</param>
    [AdapterCommand("Sets maximum command threshold.", "Administrator")]
    public void SetMaximumCommandThreshold(double threshold, bool persist)
    {
        MaximumCommandThreshold = threshold;

        if (persist)
            UpdateSettings(nameof(MaximumCommandThreshold), threshold);
    }

    /// <summary>
    /// Command to get threshold.
    /// </summary>
    [AdapterCommand("Gets maximum command threshold.", "Administrator, Editor, Viewer")]
    public double GetMaximumCommandThreshold() =>
        MaximumCommandThreshold;

    /// <summary>
    /// Command to set buffer delay.
    /// </summary>
    /// <param name="delay">New buffer delay.</param>
    /// <param name="persist">Indicates whether the delay should persisted</param>
    [AdapterCommand("Sets buffer delay, in seconds.", "Administrator")]
    public void SetBufferDelay(double delay, bool persist)
    {
        BufferDelay = delay;

        if (persist)
            UpdateSettings(nameof(BufferDelay), delay);
    }

    /// <summary>
    /// Command to get buffer delay.
    /// </summary>
    [AdapterCommand("Gets buffer delay, in seconds.", "Administrator, Editor, Viewer")]
    public double GetBufferDelay() =>
        BufferDelay;

    private void UpdateSettings(string setting, object value)
    {
        try
        {
            using (AdoDataConnection connection = new("systemSettings"))
            {
                TableOperations<Model.CustomActionAdapter> adapterTable = new(connection);
                // A missing adapter row throws into the catch below and is reported rather than
                // propagated.
                Model.CustomActionAdapter record = adapterTable.QueryRecordWhere("AdapterName = {0}", Name) ?? throw new InvalidOperationException($"CustomActionAdapter \"{Name}\" not found in the database.");
                Dictionary<string, string> settings = record.ConnectionString.ParseKeyValuePairs();

                // The setting replaces any existing key of the same name in the connection string,
                // or is added if absent.
                settings[setting] = value.ToString();
                record.ConnectionString = settings.JoinKeyValuePairs();
                adapterTable.UpdateRecord(record);
                OnStatusMessage(MessageLevel.Warning, $"Updated \"{setting}\" to \"{value}\" for \"{Name}\" - value persisted to database.");
            }
        }
        catch (Exception ex)
        {
            OnProcessException(MessageLevel.Error, new InvalidOperationException($"Failed to persist \"{setting}\" to \"{value}\" for \"{Name}\" to database: {ex.Message}", ex));
        }
    }

    /// <summary>
    /// Releases the unmanaged resources used by the <see cref="ActionAdapterBase"/> object and optionally releases the managed resources.
    /// </summary>
    /// <param name="disposing">true to release both managed and unmanaged resources; false to release only unmanaged resources.</param>
    protected override void Dispose(bool disposing)
    {
        if (m_disposed)
            return;

        try
        {
            if (!disposing)
                return;

            if (m_configurationReloaded is not null)
            {
                // The event is set before disposal so that a thread still waiting in Initialize is
                // released and does not block on a disposed handle.
                m_configurationReloaded.Set();
                m_configurationReloaded.Dispose();
            }

            m_configurationReloaded = null;
            m_messageQueueExpirationTimer.Elapsed -= MessageQueueExpirationTimerElapsed;
            m_messageQueueExpirationTimer.Stop();
            m_messageQueueExpirationTimer.Dispose();
        }
        finally
        {
            m_disposed = true; // Prevent duplicate dispose.
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Initializes the adapter and ensures all required database records exist.
    /// </summary>
    public override void Initialize()
    {
        // Initialize connection string parameters.
        ConnectionStringParser<ConnectionStringParameterAttribute> parser = new();
        parser.ParseConnectionString(ConnectionString, this);

        base.Initialize();

        // The purge interval is never shorter than 5 seconds. For example, a
        // DuplicateStatusInterval of 60 gives 60,000 ms, and a value of 2 gives 5,000 ms.
        m_messageQueueExpirationTimer.Interval = (DuplicateStatusInterval < 5.0D ? 5.0D : DuplicateStatusInterval) * 1000.0D;
        m_messageQueueExpirationTimer.Start();

        // Instantiate list of WADC Signals.
        m_signalProcessors = [];
        m_primarySignal = null;
        // The first input key becomes the primary signal and every later key a backup, so the
        // backup array holds one fewer slot than there are inputs. With no inputs configured, the
        // length is -1 and the array allocation throws.
        m_backupSignals = new MeasurementKey[InputMeasurementKeys.Length - 1];
        m_configurationReloaded = new ManualResetEventSlim();

        int currentBackup = 0;

        foreach (MeasurementKey signal in InputMeasurementKeys)
        {
            // Each processor copies NominalFrequency, MaximumFrequencyDeviation, the delay limits
            // and both thresholds, and folds ControlGain into the Filter numerator. Changing these
            // properties later, including through SetControlGain or SetMaximumFrequencyDeviation,
            // does not affect processors that already exist. The new values take effect only when
            // Initialize runs again.
            m_signalProcessors[signal] = new WADCSignal(NominalFrequency, MaximumFrequencyDeviation, MaximumPositiveDelay, MaximumNegativeDelay, DetectionThreshold, MaximumCommandThreshold)
            {
                WashOut1 = new DigitalFilter([DefaultWashOutParameter1, DefaultWashOutParameter2], [1.0, -DefaultWashOutParameter3]),
                DetectionSmoothing = new DigitalFilter([0.09091, 0.09091], [1.0, -0.8182]),
                Filter = new DigitalFilter([ControlGain * FilterParameter1, ControlGain * FilterParameter2, ControlGain * FilterParameter3], [1.0, -FilterParameter4, -FilterParameter5]),
                WashOut2 = new DigitalFilter([WashOutParameter1, WashOutParameter2], [1.0, -WashOutParameter3]),
                LeadLag1 = new DigitalFilter([LeadLagParameter1, LeadLagParameter2], [1.0, -LeadLagParameter3]),
                LeadLag2 = new DigitalFilter([LeadLagParameter1, LeadLagParameter2], [1.0, -LeadLagParameter3]),
                Delay1 = new DigitalFilter([DelayGain * DelayCompensationParameter1, DelayGain * DelayCompensationParameter2], [1.0, -DelayCompensationParameter3]),
                Delay2 = new DigitalFilter([DelayCompensationParameter1, DelayCompensationParameter2], [1.0, -DelayCompensationParameter3]),
                Delay3 = new DigitalFilter([DelayCompensationParameter1, DelayCompensationParameter2], [1.0, -DelayCompensationParameter3]),
                CommandSmoothing = new DigitalFilter([0.8046, 0.0], [1.0, -0.1353])
            };

            // Filters are assigned in the object initializer above, so InitializeFilters must run
            // after construction and not inside it.
            m_signalProcessors[signal].InitializeFilters();

            if (m_primarySignal is null)
                m_primarySignal = signal;
            else
            {
                m_backupSignals[currentBackup] = signal;
                currentBackup++;
            }
        }

        m_lastSignal = null;

        // Add output measurements

        List<Guid> signalIDs = [];
        int measurementIndex = 1;
        bool recordsAdded = false;
        int? currentDeviceID = null;

        // This builds the point-tag suffix and description for one output and appends its signal
        // ID to signalIDs. An index of -1 means a single shared output, 0 means the primary, and n
        // means backup n. For example, Name "WADC1" with FrequencyDifference at index 2 gives
        // "WADC1!FREQUENCYDIFFERENCE!BACKUP2".
        void createMeasurementRecordAndMapSignalID(string type, int index = -1)
        {
            string suffix = (Name + "!" + type + index switch
            {
                0 => "!PRIMARY",
                > 0 => $"!BACKUP{index}",
                _ => ""
            }).ToUpperInvariant();

            string description = $"{Name} {type.ToLowerInvariant()}" + index switch
            {
                0 => " primary",
                > 0 => $" backup #{index}",
                _ => ""
            } + " result measurement";

            Guid signalID;

            // Create output measurement record if needed.
            if (!MetadataHelpers.PointTagExists(this, suffix, out signalID))
            {
                // measurementIndex advances only when a record is actually created, so tag
                // numbering counts only newly created points.
                string pointTag = SignalReference.ToString(suffix, SignalKind.Calculation, measurementIndex++);

                OnStatusMessage(MessageLevel.Info, $"Creating output measurement \"{pointTag}\"...");
                // The parent device is looked up once, on the first record that needs creating,
                // and then reused.
                signalID = MetadataHelpers.GetMeasurementRecord(this, currentDeviceID ??= MetadataHelpers.GetParentDevice(this, "{0}!RESULTS"), suffix, null, pointTag, description, SignalType.STAT, "PPA").SignalID;
                recordsAdded = true;
            }

            signalIDs.Add(signalID);
        }

        // These five calls must stay in the order of the Output values 0 to 4, because
        // PublishFrame indexes OutputMeasurements by those values.
        createMeasurementRecordAndMapSignalID(nameof(Output.UsePrimary));
        createMeasurementRecordAndMapSignalID(nameof(Output.PMUInUse));
        createMeasurementRecordAndMapSignalID(nameof(Output.ChangedPMU));
        createMeasurementRecordAndMapSignalID(nameof(Output.OscDetected));
        createMeasurementRecordAndMapSignalID(nameof(Output.Command));

        void createMeasurementPerSignal(string type)
        {
            // One output per input, with index 0 for the primary and 1 and up for the backups, in
            // the same order as InputMeasurementKeys.
            for (int i = 0; i < InputMeasurementKeys.Length; i++)
                createMeasurementRecordAndMapSignalID(type, i);
        }

        createMeasurementPerSignal(nameof(WADCSignal.FrequencyDifference));
        createMeasurementPerSignal(nameof(WADCSignal.NonLimitedCommand));
        createMeasurementPerSignal(nameof(WADCSignal.OscillationDetected));

        if (ExtendedOutputFlag)
        {
            createMeasurementPerSignal(nameof(WADCSignal.SmoothedFrequency));
            createMeasurementPerSignal(nameof(WADCSignal.FilteredFrequency));
            createMeasurementPerSignal(nameof(WADCSignal.LeadLagFrequency));
            createMeasurementPerSignal(nameof(WADCSignal.BufferDelay));
            createMeasurementPerSignal(nameof(WADCSignal.ActiveFrequency));
            createMeasurementPerSignal(nameof(ExtendedOutput.TotalDelay));
        }

        // Block thread until the new measurements are available in metadata for this subscriber connection.
        if (recordsAdded)
        {
            // This requests a configuration reload. The resulting DataSource assignment sets
            // m_configurationReloaded, which ends the wait below early, and the wait gives up
            // after 5,000 ms.
            OnConfigurationChanged();
            OnStatusMessage(MessageLevel.Info, "Waiting for the newly created output result measurements to be loaded into active configuration...");

            if (!MetadataHelpers.WaitForSignalsToLoad(this, m_configurationReloaded, signalIDs, 5000))
                OnStatusMessage(MessageLevel.Warning, $"Output measurements not found in active configuration after waiting {MetadataHelpers.ElapsedWaitTimeString(5000)} - adapter may not initialize.");
        }

        // Share the output measurements with consumers (e.g., calculated measurement adapter) through the existing "OutputMeasurements" property
        // so they can use the signal IDs of these output measurements as their input signal reference.
        // Create Output Measurements - they have to be in the same order as in the signalIDs list.
        OutputMeasurements = signalIDs.Select(signalID => new Measurement
        {
            Metadata = MeasurementKey.LookUpBySignalID(signalID).Metadata
        }).ToArray();
    }

    /// <summary>
    /// This method is called for each <see cref="IFrame"/> of measurements that arrives at this <see cref="ActionAdapterBase"/>.
    /// Each available signal measurement is added to its processor. Every X frames (depending on the publish interval), the
    /// signals are computed, the primary signal is used when it is usable and otherwise the first usable backup signal, and
    /// the resulting command together with the per-signal metrics is published.
    /// </summary>
    /// <param name="frame">Primary <see cref="IFrame"/> of signal data that has arrived.</param>
    /// <param name="index">Index of the <see cref="IFrame"/> within the one second sample that triggered the publication. Useful for consistent timing.</param>
    protected override void PublishFrame(IFrame frame, int index)
    {
        bool primaryUnavailable = true;
        int currentBackup = 0;
        bool anyBackUp = false;

        if (m_primarySignal is not null && frame.Measurements.TryGetValue(m_primarySignal, out IMeasurement primary))
        {
            // Add current measurement to the processor.
            m_signalProcessors[m_primarySignal].AddMeasurement(primary);

            // Compute runs only on publish frames, that is, when the frame index within the second
            // is a multiple of PublishInterval. For example, at 50 frames per second with an
            // interval of 5, it runs at indexes 0, 5, 10 and so on, giving 10 Hz. A
            // PublishInterval of zero throws DivideByZeroException here.
            if (index % PublishInterval == 0)
                m_signalProcessors[m_primarySignal].Compute();
        }

        foreach (MeasurementKey backup in m_backupSignals)
        {
            if (frame.Measurements.ContainsKey(backup))
            {
                // Add current measurement to the processor.
                m_signalProcessors[backup].AddMeasurement(frame.Measurements[backup]);

                // Every X frames (4 or 5 frames), compute output.
                if (index % PublishInterval == 0)
                {
                    // Determine if it is ok to use current signal.
                    bool backUpOk = CanUse(false, m_signalProcessors[backup]);
                    // currentBackup counts the unusable or absent backups seen in this frame before
                    // the first usable one. It becomes the index into m_backupSignals when the primary
                    // cannot be used.
                    if (!anyBackUp && !backUpOk)
                    {
                        currentBackup++;
                    }

                    if (backUpOk)
                    {
                        anyBackUp = true;
                    }

                    // Compute output.
                    m_signalProcessors[backup].Compute();
                }
            }
            else if (!anyBackUp)
            {
                currentBackup++;
            }
        }

        if (index % PublishInterval != 0)
            return;

        // primaryUnavailable starts as true, so a primary that is absent from this frame is treated the
        // same as an unusable one.
        if (m_primarySignal is not null && frame.Measurements.ContainsKey(m_primarySignal))
            primaryUnavailable = !CanUse(true, m_signalProcessors[m_primarySignal]);

        if (primaryUnavailable)
            OnStatusMessage(MessageLevel.Warning, "Primary signal is not available. Using backup signal...");

        // If the primary is usable, it is selected. Otherwise the counted backup is selected if
        // any backup was usable, and null is selected if none was.
        MeasurementKey? signal = primaryUnavailable ? anyBackUp ? m_backupSignals[currentBackup] : null : m_primarySignal;
        IMeasurement[] outputMeasurements = OutputMeasurements;
        List<IMeasurement> results = [];

        // With no usable signal, UsePrimary is published as 0 and the previous signal is reused.
        // If there has never been a previous signal, only UsePrimary and PMUInUse go out on this
        // frame.
        if (signal is null)
        {
            // Add stand-in measurement.
            results.Add(Measurement.Clone(outputMeasurements[(int)Output.UsePrimary], 0.0D, frame.Timestamp));
            OnStatusMessage(MessageLevel.Error, "No signal is available. Reusing previous signal until at least one signal is available...");
            signal = m_lastSignal;
        }
        else
        {
            results.Add(Measurement.Clone(outputMeasurements[(int)Output.UsePrimary], primaryUnavailable ? 0.0D : 1.0D, frame.Timestamp));
        }

        // 0 means the primary is in use, and n means backup slot n-1. For example, 1 is the first
        // backup.
        results.Add(Measurement.Clone(outputMeasurements[(int)Output.PMUInUse], primaryUnavailable ? currentBackup + 1 : 0.0D, frame.Timestamp));

        // This compares instance identity, not key value. ChangedPMU is published only on a
        // switch, never on the first publish after Initialize.
        if (m_lastSignal is not null && !ReferenceEquals(signal, m_lastSignal))
            results.Add(Measurement.Clone(outputMeasurements[(int)Output.ChangedPMU], 1.0D, frame.Timestamp));

        if (signal is not null)
        {
            if (m_signalProcessors[signal].OscillationDetected)
                results.Add(Measurement.Clone(outputMeasurements[(int)Output.OscDetected], 1.0D, frame.Timestamp));

            results.Add(Measurement.Clone(outputMeasurements[(int)Output.Command], m_signalProcessors[signal].Command, frame.Timestamp));

            // Cache for status reporting
            m_lastCommand = m_signalProcessors[signal].Command;
            m_lastBufferDelay = m_signalProcessors[signal].BufferDelay;

            // Each call writes one block of InputMeasurementKeys.Length outputs, in input-key
            // order, starting at offset. The offset is a copy, so the caller advances outputIndex
            // separately.
            void addMetricsFromEachSignalToResults(Func<WADCSignal, double> getValue, int offset)
            {
                results.AddRange(InputMeasurementKeys.Select(key => Measurement.Clone(outputMeasurements[offset++], getValue(m_signalProcessors[key]), frame.Timestamp)));
            }

            // Per-signal blocks start right after Command and follow the creation order in
            // Initialize. For example, with 3 inputs, FrequencyDifference uses 5 to 7,
            // NonLimitedCommand 8 to 10, OscillationDetected 11 to 13, and the extended blocks
            // begin at 14.
            int outputIndex = (int)Output.FrequencyDifference;

            addMetricsFromEachSignalToResults(signal => signal.FrequencyDifference, outputIndex);

            outputIndex += InputMeasurementKeys.Length;

            addMetricsFromEachSignalToResults(signal => signal.NonLimitedCommand, outputIndex);

            outputIndex += InputMeasurementKeys.Length;

            addMetricsFromEachSignalToResults(signal => signal.OscillationDetected ? 1.0D : 0.0D, outputIndex);

            outputIndex += InputMeasurementKeys.Length;

            if (ExtendedOutputFlag)
            {
                addMetricsFromEachSignalToResults(signal => signal.SmoothedFrequency, outputIndex);

                outputIndex += InputMeasurementKeys.Length;

                addMetricsFromEachSignalToResults(signal => signal.FilteredFrequency, outputIndex);

                outputIndex += InputMeasurementKeys.Length;

                addMetricsFromEachSignalToResults(signal => signal.LeadLagFrequency, outputIndex);

                outputIndex += InputMeasurementKeys.Length;

                // BufferDelay is in ticks, and dividing by 10,000 gives milliseconds. For example,
                // 2,000,000 ticks gives 200 ms.
                addMetricsFromEachSignalToResults(signal => (long)((long)signal.BufferDelay / 10000.0D), outputIndex);

                outputIndex += InputMeasurementKeys.Length;

                addMetricsFromEachSignalToResults(signal => signal.ActiveFrequency, outputIndex);

                outputIndex += InputMeasurementKeys.Length;

                // Total delay adds the configured BufferDelay in seconds, converted to ticks. For
                // example, 1,500,000 ticks plus 0.2 s (2,000,000 ticks) gives 3,500,000 ticks,
                // which is 350 ms.
                addMetricsFromEachSignalToResults(signal => (long)(((long)signal.BufferDelay + (BufferDelay * Ticks.PerSecond)) / 10000.0D), outputIndex);
            }
        }

        OnNewMeasurements(results);

        // m_lastSignal is updated only with a real signal, so the no-signal fallback keeps reusing
        // the last one that was actually selected.
        if (signal is not null)
            m_lastSignal = signal;
    }

    private bool CanUse(bool isPrimary, WADCSignal signal)
    {
        // Delay is judged against the current wall-clock UTC time. The allowed buffer is
        // BufferDelay seconds in ticks, so 0.2 s is 2,000,000 ticks.
        bool result = signal.DelayAcceptable(DateTime.UtcNow.Ticks, (long)(BufferDelay * Ticks.PerSecond));
        result &= signal.HasEnoughData;

        if (!isPrimary)
            return result;

        // Only the primary must also pass IsStable. Backups need only acceptable delay and enough
        // data.
        return result && signal.IsStable();
    }

    protected override void OnStatusMessage(MessageLevel level, string status, string? eventName = null, MessageFlags flags = MessageFlags.None)
    {
        // Messages are de-duplicated by the pair of level and text. The same text at another level
        // is published separately.
        if (m_uniqueMessageQueue.TryGetValue((level, status), out DateTime lastMessageTime))
        {
            // Allowed period has not passed since last status message - viewing as duplicate, skipping publication
            if ((DateTime.UtcNow - lastMessageTime).TotalSeconds < DuplicateStatusInterval)
                return;
        }

        // The timestamp is refreshed only when a message is actually published. A message repeated
        // continuously therefore goes out once per DuplicateStatusInterval.
        m_uniqueMessageQueue[(level, status)] = DateTime.UtcNow;

        base.OnStatusMessage(level, status, eventName, flags);
    }

    private void MessageQueueExpirationTimerElapsed(object? sender, ElapsedEventArgs elapsedEventArgs)
    {
        DateTime now = DateTime.UtcNow;

        // The keys are snapshotted so that entries can be removed during the loop. TryRemove
        // tolerates an entry already removed by another thread.
        foreach ((MessageLevel, string) key in m_uniqueMessageQueue.Keys.ToArray())
        {
            // If period has passed since publication, remove the queued status message
            if ((now - m_uniqueMessageQueue[key]).TotalSeconds > DuplicateStatusInterval)
                m_uniqueMessageQueue.TryRemove(key, out _);
        }
    }
}
