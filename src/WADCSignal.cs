using System;
using System.Collections.Generic;
using System.Linq;
using GSF;
using GSF.NumericalAnalysis;
using GSF.TimeSeries;

namespace WADCAdapter;

/// <summary>
/// Holds the last second of one frequency signal and runs its newest value through the chain of
/// digital filters that yields the damping command and its diagnostics. The filters are tuned for
/// one <see cref="Compute"/> per publish, at 10 Hz.
/// </summary>
public class WADCSignal
{
    /// <summary>
    /// The number of samples that <see cref="Compute"/> must have fed the chain before no output
    /// still rests on the start-up zeros: as many as the longest filter, Filter, has coefficients.
    /// </summary>
    private const int RequiredSamples = 3;

    private readonly double m_nominalFrequency;
    private readonly double m_maximumFrequencyDeviation;
    private readonly double m_maximumPositiveDelay;
    private readonly double m_maximumNegativeDelay;
    private readonly double m_detectionThreshold;
    private readonly double m_maximumCommandThreshold;
    private readonly Queue<IMeasurement> m_measurements = new();
    private IMeasurement? m_newest;
    private int m_computedSamples;

    /// <summary>
    /// Creates a new <see cref="WADCSignal"/>.
    /// </summary>
    /// <param name="nominalFrequency">Nominal frequency of the system, in Hz.</param>
    /// <param name="maximumFrequencyDeviation">Largest deviation from nominal of a stable signal, in Hz.</param>
    /// <param name="maximumPositiveDelay">Latest a signal may be beyond the buffer delay, in seconds.</param>
    /// <param name="maximumNegativeDelay">Earliest a signal may be against the buffer delay, in seconds (negative).</param>
    /// <param name="detectionThreshold">Smoothed frequency above which an oscillation is detected.</param>
    /// <param name="maximumCommandThreshold">Limit of the command in either direction.</param>
    public WADCSignal(double nominalFrequency, double maximumFrequencyDeviation, double maximumPositiveDelay, double maximumNegativeDelay, double detectionThreshold, double maximumCommandThreshold)
    {
        m_nominalFrequency = nominalFrequency;
        m_maximumFrequencyDeviation = maximumFrequencyDeviation;
        m_maximumPositiveDelay = maximumPositiveDelay;
        m_maximumNegativeDelay = maximumNegativeDelay;
        m_detectionThreshold = detectionThreshold;
        m_maximumCommandThreshold = maximumCommandThreshold;
    }

    /// <summary>
    /// Gets the washout filter ahead of oscillation detection.
    /// </summary>
    public required DigitalFilter WashOut1 { get; init; }

    /// <summary>
    /// Gets the filter that smooths the magnitude used for oscillation detection.
    /// </summary>
    public required DigitalFilter DetectionSmoothing { get; init; }

    /// <summary>
    /// Gets the control filter, with the control gain folded in.
    /// </summary>
    public required DigitalFilter Filter { get; init; }

    /// <summary>
    /// Gets the washout filter of the control path.
    /// </summary>
    public required DigitalFilter WashOut2 { get; init; }

    /// <summary>
    /// Gets the first lead-lag filter.
    /// </summary>
    public required DigitalFilter LeadLag1 { get; init; }

    /// <summary>
    /// Gets the second lead-lag filter.
    /// </summary>
    public required DigitalFilter LeadLag2 { get; init; }

    /// <summary>
    /// Gets the first delay compensation filter, with the delay gain folded in.
    /// </summary>
    public required DigitalFilter Delay1 { get; init; }

    /// <summary>
    /// Gets the second delay compensation filter.
    /// </summary>
    public required DigitalFilter Delay2 { get; init; }

    /// <summary>
    /// Gets the third delay compensation filter.
    /// </summary>
    public required DigitalFilter Delay3 { get; init; }

    /// <summary>
    /// Gets the filter that smooths the command.
    /// </summary>
    public required DigitalFilter CommandSmoothing { get; init; }

    /// <summary>
    /// Gets the newest measured frequency, in Hz.
    /// </summary>
    public double ActiveFrequency { get; private set; }

    /// <summary>
    /// Gets the newest frequency less the nominal frequency, in Hz.
    /// </summary>
    public double FrequencyDifference { get; private set; }

    /// <summary>
    /// Gets the smoothed magnitude of the washed-out frequency difference.
    /// </summary>
    public double SmoothedFrequency { get; private set; }

    /// <summary>
    /// Gets flag indicating whether the smoothed frequency exceeds the detection threshold.
    /// </summary>
    public bool OscillationDetected { get; private set; }

    /// <summary>
    /// Gets the frequency difference after the control filter.
    /// </summary>
    public double FilteredFrequency { get; private set; }

    /// <summary>
    /// Gets the filtered frequency after the washout and both lead-lag filters.
    /// </summary>
    public double LeadLagFrequency { get; private set; }

    /// <summary>
    /// Gets the command before it is limited.
    /// </summary>
    public double NonLimitedCommand { get; private set; }

    /// <summary>
    /// Gets the command limited to plus or minus the maximum command threshold.
    /// </summary>
    public double Command { get; private set; }

    /// <summary>
    /// Gets the age of the newest measurement when <see cref="DelayAcceptable"/> last judged it.
    /// </summary>
    public Ticks BufferDelay { get; private set; }

    /// <summary>
    /// Gets flag indicating whether <see cref="Compute"/> has fed the chain enough samples that no
    /// output still rests on the start-up zeros.
    /// </summary>
    public bool HasEnoughData => m_computedSamples >= RequiredSamples;

    /// <summary>
    /// Puts every filter at rest, with no samples fed.
    /// </summary>
    public void InitializeFilters()
    {
        foreach (DigitalFilter filter in new[] { WashOut1, DetectionSmoothing, Filter, WashOut2, LeadLag1, LeadLag2, Delay1, Delay2, Delay3, CommandSmoothing })
            filter.Reset();

        m_computedSamples = 0;
    }

    /// <summary>
    /// Adds a measurement and drops those a second or more older than the newest one.
    /// </summary>
    public void AddMeasurement(IMeasurement measurement)
    {
        m_measurements.Enqueue(measurement);

        if (m_newest is null || measurement.Timestamp > m_newest.Timestamp)
            m_newest = measurement;

        while (m_measurements.Peek().Timestamp <= m_newest.Timestamp - Ticks.PerSecond)
            m_measurements.Dequeue();
    }

    /// <summary>
    /// Runs one step of the chain on the newest measurement.
    /// </summary>
    public void Compute()
    {
        ActiveFrequency = m_newest!.Value;
        FrequencyDifference = ActiveFrequency - m_nominalFrequency;

        // Detection path: the washed-out difference, rectified and smoothed.
        SmoothedFrequency = DetectionSmoothing.Process(Math.Abs(WashOut1.Process(FrequencyDifference)));
        OscillationDetected = SmoothedFrequency > m_detectionThreshold;

        // Control path: control filter, washout, two lead-lags, three delay compensations and smoothing.
        FilteredFrequency = Filter.Process(FrequencyDifference);
        LeadLagFrequency = LeadLag2.Process(LeadLag1.Process(WashOut2.Process(FilteredFrequency)));
        NonLimitedCommand = CommandSmoothing.Process(Delay3.Process(Delay2.Process(Delay1.Process(LeadLagFrequency))));
        Command = Math.Max(-m_maximumCommandThreshold, Math.Min(m_maximumCommandThreshold, NonLimitedCommand));

        m_computedSamples++;
    }

    /// <summary>
    /// Sets <see cref="BufferDelay"/> to the age of the newest measurement and tells whether that age,
    /// less the allowed buffer, lies within the maximum negative and positive delays, bounds included.
    /// </summary>
    /// <param name="now">The current time, in ticks.</param>
    /// <param name="allowedBuffer">The configured buffer delay, in ticks.</param>
    public bool DelayAcceptable(long now, long allowedBuffer)
    {
        BufferDelay = now - m_newest!.Timestamp;

        double delay = (BufferDelay - allowedBuffer) / (double)Ticks.PerSecond;

        return delay >= m_maximumNegativeDelay && delay <= m_maximumPositiveDelay;
    }

    /// <summary>
    /// Tells whether every buffered value lies within the nominal frequency plus or minus the maximum
    /// frequency deviation, bounds included.
    /// </summary>
    public bool IsStable() =>
        m_measurements.All(measurement => Math.Abs(measurement.Value - m_nominalFrequency) <= m_maximumFrequencyDeviation);
}
