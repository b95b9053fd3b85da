/*
 * Tests the WADC adapter end to end through the example AdapterHost and tests its WADCSignal class
 * directly. Each test gets its own temporary database, starts a host on it with Start, feeds
 * comma-separated frame text through Execute, and reads the results back from one shared
 * StringWriter. Publish turns that output into one dictionary per published batch, keyed by point
 * tag. Sql queries the same "systemSettings" database to check the records the adapter wrote. The
 * WADCSignal tests use pass-through filters, so each step can be checked with exact numbers.
 */
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using GSF.Data;
using GSF.Diagnostics;
using GSF.NumericalAnalysis;
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;
using WADCHost;
using Xunit;

// The example host points the one settings category at each test's database, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WADCAdapter.Tests;

public sealed class WADCAdapterTests : IDisposable
{
    /// <summary>
    /// The three input keys act as primary, backup 1 and backup 2, in that order. The tests rely on
    /// a frame's first, second and third comma-separated values reaching them in the same order: a
    /// frame of "50.01,50,49.99" gives PRIMARY 50.01 and BACKUP2 49.99.
    /// </summary>
    private const string Inputs = "inputMeasurementKeys={PMU1:FREQ;PMU2:FREQ;PMU3:FREQ}; framesPerSecond=50";
    /// <summary>
    /// A new file name for each test, so no records carry over between tests; Dispose deletes the
    /// file.
    /// </summary>
    private readonly string m_database = Path.Combine(Path.GetTempPath(), $"wadc-{Guid.NewGuid():N}.db");
    /// <summary>
    /// Collects all host output for the whole test. Publish and Invoke read only the part written
    /// by their own calls.
    /// </summary>
    private readonly StringWriter m_output = new();

    public void Dispose() => File.Delete(m_database);

    [Fact]
    public void InitializeCreatesTheOutputRecordsOnceInCreationOrder()
    {
        using AdapterHost host = Start();
        // Five single outputs, then three blocks of three per-signal outputs, 5 + 9 = 14 in all,
        // which matches the row count checked below.
        string[] expected = ["USEPRIMARY", "PMUINUSE", "CHANGEDPMU", "OSCDETECTED", "COMMAND", .. PerSignal("FREQUENCYDIFFERENCE"), .. PerSignal("NONLIMITEDCOMMAND"), .. PerSignal("OSCILLATIONDETECTED")];

        Assert.Equal(expected.Select(tag => "WADC1!" + tag), host.Adapter.OutputMeasurements.Select(measurement => measurement.Metadata.TagName));
        Assert.Equal(14L, Sql("SELECT COUNT(*) FROM Measurement JOIN Device ON DeviceID = Device.ID WHERE Acronym = {0}", "WADC1!RESULTS"));
        Assert.Equal("WADC1 frequencydifference primary result measurement", Sql("SELECT Description FROM Measurement WHERE PointTag = {0}", "WADC1!FREQUENCYDIFFERENCE!PRIMARY"));
        Assert.Equal("WADC1 oscillationdetected backup #2 result measurement", Sql("SELECT Description FROM Measurement WHERE PointTag = {0}", "WADC1!OSCILLATIONDETECTED!BACKUP2"));

        // A second Initialize must find every point tag already present. The message count stays
        // at the 14 from startup, and the output order does not change.
        host.Adapter.Initialize();

        Assert.Equal(14, Regex.Count(m_output.ToString(), "Creating output measurement"));
        Assert.Equal(expected.Select(tag => "WADC1!" + tag), host.Adapter.OutputMeasurements.Select(measurement => measurement.Metadata.TagName));
    }

    [Fact]
    public void SettingsAbsentFromTheConnectionStringTakeTheirDefaultConstants()
    {
        using AdapterHost host = Start();

        // Each property marked as a connection-string parameter must equal a public static field
        // named "Default" plus its name. If that field is missing, GetField returns null and the
        // test fails with a null reference.
        foreach (PropertyInfo property in typeof(WADCAdapter).GetProperties().Where(property => property.GetCustomAttribute<ConnectionStringParameterAttribute>() is not null))
            Assert.Equal(typeof(WADCAdapter).GetField("Default" + property.Name)!.GetValue(null), property.GetValue(host.Adapter));
    }

    [Fact]
    public void OscillatingPrimaryGivesALimitedVaryingCommandAndFlatInputNone()
    {
        using AdapterHost host = Start();
        // Frames spaces values 1/50 s apart, so these 50 frames cover one second of constant 50.
        List<Dictionary<string, double>> flat = Publish(host, Frames(50, _ => "50,50,50"));
        // Adds a 0.02 sine at 0.25 Hz on the primary only, over 150 frames (3 s), written with
        // five decimals.
        List<Dictionary<string, double>> oscillating = Publish(host, Frames(150, time => $"{50.0 + 0.02 * Math.Sin(2 * Math.PI * 0.25 * time):F5},50,50"));

        Assert.Equal(0.0, flat[^1]["WADC1!COMMAND"]);
        Assert.DoesNotContain(flat, batch => batch.ContainsKey("WADC1!OSCDETECTED"));
        Assert.All(oscillating, batch =>
        {
            Assert.Equal(1.0, batch["WADC1!USEPRIMARY"]);
            Assert.Equal(0.0, batch["WADC1!PMUINUSE"]);
            Assert.InRange(batch["WADC1!COMMAND"], -0.04, 0.04);
            Assert.InRange(batch["WADC1!NONLIMITEDCOMMAND!PRIMARY"], -100.0, 100.0);
        });
        // Detection is expected from the sixth batch of the oscillating run onward.
        Assert.All(oscillating.Skip(5), batch => Assert.Equal(1.0, batch["WADC1!OSCDETECTED"]));
        Assert.True(oscillating.Select(batch => batch["WADC1!COMMAND"]).Distinct().Count() > 1);
    }

    [Fact]
    public void ExtendedOutputsAddSixBlocksWithTotalDelayIncludingTheBuffer()
    {
        using AdapterHost host = Start("WADC2", Inputs + "; ExtendedOutputFlag=true; BufferDelay=0.1");
        string[] extended = ["SMOOTHEDFREQUENCY", "FILTEREDFREQUENCY", "LEADLAGFREQUENCY", "BUFFERDELAY", "ACTIVEFREQUENCY", "TOTALDELAY"];
        Dictionary<string, double> last = Publish(host, Frames(25, _ => "50.01,50,49.99"))[^1];

        // The six extended blocks add 6 × 3 = 18 outputs to the base 14, giving 32.
        Assert.Equal(32, host.Adapter.OutputMeasurements.Length);
        Assert.Subset(last.Keys.ToHashSet(), extended.SelectMany(PerSignal).Select(tag => "WADC2!" + tag).ToHashSet());
        Assert.Equal(50.01, last["WADC2!ACTIVEFREQUENCY!PRIMARY"]);
        Assert.Equal(49.99, last["WADC2!ACTIVEFREQUENCY!BACKUP2"]);

        // PerSignal("") yields "!PRIMARY", "!BACKUP1" and "!BACKUP2", so the tag suffixes line up.
        // With BufferDelay=0.1, TOTALDELAY must exceed the BUFFERDELAY output by exactly 100.
        foreach (string signal in PerSignal(""))
            Assert.Equal(last[$"WADC2!BUFFERDELAY{signal}"] + 100.0, last[$"WADC2!TOTALDELAY{signal}"]);
    }

    [Fact]
    public void SelectionFallsBackToTheFirstUsableBackupAndReusesTheLastSignal()
    {
        using AdapterHost host = Start();
        // All five runs share one host, so the selection state carries from one run to the next.
        // An empty field stands for an absent value.
        List<Dictionary<string, double>> starting = Publish(host, Frames(25, _ => "50,50,50"));
        // 50.6 is 0.6 away from 50.
        List<Dictionary<string, double>> unstable = Publish(host, Frames(15, _ => "50.6,50,50"));
        List<Dictionary<string, double>> absent = Publish(host, Frames(15, _ => ",50,50"));
        List<Dictionary<string, double>> secondBackup = Publish(host, Frames(15, _ => ",,50"));
        List<Dictionary<string, double>> none = Publish(host, Frames(15, _ => ",,"));

        // Before any signal was selected, nothing usable publishes only UsePrimary 0 and PMUInUse.
        Assert.Equal(["WADC1!USEPRIMARY", "WADC1!PMUINUSE"], starting[0].Keys);
        Assert.Equal(0.0, starting[0]["WADC1!USEPRIMARY"]);
        Assert.Contains("[Error] No signal is available.", m_output.ToString());
        Assert.Equal(1.0, starting[^1]["WADC1!USEPRIMARY"]);

        // A primary outside nominal plus or minus the deviation, or absent, gives way to the first backup.
        Assert.Equal(1.0, unstable[0]["WADC1!CHANGEDPMU"]);
        Assert.DoesNotContain(absent, batch => batch.ContainsKey("WADC1!CHANGEDPMU"));
        Assert.All(unstable.Concat(absent), batch => Assert.Equal((0.0, 1.0), (batch["WADC1!USEPRIMARY"], batch["WADC1!PMUINUSE"])));

        // An absent backup counts as unusable, so the next usable one is selected.
        Assert.All(secondBackup, batch => Assert.Equal((0.0, 2.0), (batch["WADC1!USEPRIMARY"], batch["WADC1!PMUINUSE"])));

        // With nothing usable after that, the last signal is reused.
        Assert.All(none, batch => Assert.Equal((0.0, 0.0), (batch["WADC1!USEPRIMARY"], batch["WADC1!COMMAND"])));
    }

    [Fact]
    public void SetCommandsPersistOnlyTheirKeyAndGetCommandsReadTheValue()
    {
        (string Setting, string Value)[] settings = [("ControlGain", "600"), ("MaximumFrequencyDeviation", "0.4"), ("MaximumCommandThreshold", "0.05"), ("BufferDelay", "0.1")];

        using (AdapterHost host = Start())
        {
            foreach ((string setting, string value) in settings)
                host.Execute($"invoke Set{setting} {value} true");

            host.Execute("invoke SetControlGain 700 false");
            Assert.Equal("700", Invoke(host, "GetControlGain"));
        }

        // Only the persisted calls reach the row. Each key is appended once, in call order, and
        // the unpersisted 700 never appears.
        Assert.Equal(Inputs + "; ControlGain=600; MaximumFrequencyDeviation=0.4; MaximumCommandThreshold=0.05; BufferDelay=0.1", Sql("SELECT ConnectionString FROM CustomActionAdapter"));

        // A new host reloads the row, so each Get returns the persisted value instead of the
        // default.
        using (AdapterHost host = Start())
        {
            foreach ((string setting, string value) in settings)
                Assert.Equal(value, Invoke(host, "Get" + setting));

            // With the adapter's row gone, a persisting Set can only report an error, which must
            // be the last line of output.
            Sql("DELETE FROM CustomActionAdapter");
            host.Execute("invoke SetControlGain 1 true");
            Assert.EndsWith("[Error] Failed to persist \"ControlGain\" to \"1\" for \"WADC1\" to database: CustomActionAdapter \"WADC1\" not found in the database.", m_output.ToString().TrimEnd());
        }
    }

    [Fact]
    public void StatusReportsConfigurationCurrentStateAndAdapterStatus()
    {
        using AdapterHost host = Start();
        Publish(host, Frames(25, _ => "50,50,50"));
        host.Execute("status");
        string status = m_output.ToString();

        // Expects the default gain, as the status text formats it with three decimals.
        Assert.Contains("Control Gain: 497.000", status);
        Assert.Contains("Currently Using: PMU1:FREQ", status);
        Assert.Contains("Processed Frames: 25", status);
    }

    [Fact]
    public void RepeatedStatusMessagesAreSuppressedWithinTheIntervalForTheSameLevel()
    {
        // 25 frames with an absent primary produce the warning once, because repeats within the
        // interval are suppressed.
        using (AdapterHost host = Start())
            Publish(host, Frames(25, _ => ",50,50"));

        Assert.Single(Regex.Matches(m_output.ToString(), "Primary signal is not available"));

        // A 60 s interval covers the next three calls. The second identical warning is dropped,
        // but the error with the same text is still published because its level differs.
        StatusProbe probe = new() { DuplicateStatusInterval = 60.0 };
        List<string> published = [];
        probe.StatusMessage += (level, status) => published.Add($"{level} {status}");
        probe.Report(MessageLevel.Warning, "lost");
        probe.Report(MessageLevel.Warning, "lost");
        probe.Report(MessageLevel.Error, "lost");
        // After the interval shrinks to 0.05 s and 100 ms pass, the same warning is published
        // again.
        probe.DuplicateStatusInterval = 0.05;
        Thread.Sleep(100);
        probe.Report(MessageLevel.Warning, "lost");

        Assert.Equal(["Warning lost", "Error lost", "Warning lost"], published);
    }

    [Fact]
    public async Task DisposeReleasesAnInitializeWaitingForItsConfiguration()
    {
        AdapterHost.OpenDatabase(m_database);
        // The configuration is loaded before Initialize creates any records, and nothing here
        // reloads it. Initialize is therefore still waiting one second later.
        WADCAdapter adapter = new() { Name = "WADC2", ConnectionString = Inputs, DataSource = AdapterHost.LoadConfiguration() };
        Task initialize = Task.Run(adapter.Initialize);

        await Task.Delay(1000);
        Assert.False(initialize.IsCompleted);
        adapter.Dispose();
        // Dispose must let Initialize finish within 2 s. The await then surfaces any exception it
        // threw.
        Assert.Same(initialize, await Task.WhenAny(initialize, Task.Delay(2000)));
        await initialize;
    }

    [Fact]
    public void DelayWindowHoldsBothBoundsAndNoMore()
    {
        WADCSignal signal = Signal();
        // Ticks are 100 ns, so the buffer is 0.2 s.
        long timestamp = DateTime.UtcNow.Ticks, buffer = 2_000_000;
        signal.AddMeasurement(At(timestamp, 50.0));

        // The first argument may reach 0.5 s (5,000,000 ticks) past the measurement time plus
        // buffer, and 0.3 s before it. Both bounds are included, and one tick beyond either bound
        // is rejected.
        Assert.True(signal.DelayAcceptable(timestamp + buffer + 5_000_000, buffer));
        Assert.False(signal.DelayAcceptable(timestamp + buffer + 5_000_001, buffer));
        Assert.True(signal.DelayAcceptable(timestamp + buffer - 3_000_000, buffer));
        Assert.False(signal.DelayAcceptable(timestamp + buffer - 3_000_001, buffer));
    }

    [Fact]
    public void ComputeRunsTheFilterRecurrenceAndLimitsTheCommand()
    {
        // y[n] = (x[n] + 0.5 x[n-1] + y[n-1]) / 2 on a step of 0.1 Hz gives 0.05, 0.1, 0.125.
        WADCSignal filtered = Signal(new DigitalFilter([1.0, 0.5], [2.0, -1.0]));
        WADCSignal limited = Signal();
        double[] frequencies = [50.1, 49.99, 49.9];
        // With pass-through stages, the command follows the deviation from 50 clipped to ±0.04. A
        // deviation of 0.1 gives 0.04, −0.01 passes unchanged, and −0.1 gives −0.04.
        double[] expectedFiltered = [0.05, 0.1, 0.125], expectedCommands = [0.04, -0.01, -0.04];

        for (int i = 0; i < 3; i++)
        {
            // Checked before each add, so HasEnoughData must still be false after two samples and
            // turn true only after the third.
            Assert.False(filtered.HasEnoughData);
            filtered.AddMeasurement(At(i, 50.1));
            filtered.Compute();
            limited.AddMeasurement(At(i, frequencies[i]));
            limited.Compute();

            Assert.Equal(expectedFiltered[i], filtered.FilteredFrequency, 12);
            Assert.Equal(expectedCommands[i], limited.Command, 12);
        }

        Assert.True(filtered.HasEnoughData);
    }

    private static string[] PerSignal(string type) => [$"{type}!PRIMARY", $"{type}!BACKUP1", $"{type}!BACKUP2"];

    /// <summary>
    /// Passes the frame time in seconds, n / 50, to match framesPerSecond=50.
    /// </summary>
    private static IEnumerable<string> Frames(int count, Func<double, string> frame) => Enumerable.Range(0, count).Select(n => frame(n / 50.0));

    /// <summary>
    /// All measurements built here share the key looked up for the empty GUID.
    /// </summary>
    private static Measurement At(long timestamp, double value) => new() { Metadata = MeasurementKey.LookUpBySignalID(Guid.Empty).Metadata, Value = value, Timestamp = timestamp };

    /// <summary>
    /// Coefficients [1] over [1] make y[n] = x[n], so the stage passes its input through.
    /// </summary>
    private static DigitalFilter Pass() => new([1.0], [1.0]);

    /// <summary>
    /// All ten stages pass input through unless a filter is given; a given filter replaces only the
    /// Filter stage.
    /// </summary>
    private static WADCSignal Signal(DigitalFilter? filter = null) => new(50.0, 0.5, 0.5, -0.3, 0.0012, 0.04)
    {
        WashOut1 = Pass(), DetectionSmoothing = Pass(), Filter = filter ?? Pass(), WashOut2 = Pass(), LeadLag1 = Pass(),
        LeadLag2 = Pass(), Delay1 = Pass(), Delay2 = Pass(), Delay3 = Pass(), CommandSmoothing = Pass()
    };

    private static object? Sql(string sql, params object?[] values)
    {
        using AdoDataConnection connection = new("systemSettings");
        return connection.ExecuteScalar(sql, values);
    }

    // Starts the example host on this test's database, first adding the adapter's row when a connection string is given.
    private AdapterHost Start(string name = "WADC1", string? connectionString = null)
    {
        // The adapter's row is written before the host starts, so the host finds this connection
        // string when it loads.
        if (connectionString is not null)
        {
            AdapterHost.OpenDatabase(m_database);
            Sql("INSERT INTO CustomActionAdapter(AdapterName, ConnectionString) VALUES({0}, {1})", name, connectionString);
        }

        return new AdapterHost(m_database, name, m_output);
    }

    private string Invoke(AdapterHost host, string command)
    {
        host.Execute("invoke " + command);
        // The command's reply is taken to be the last line of output.
        return m_output.ToString().TrimEnd().Split('\n')[^1];
    }

    // Feeds the frames and returns each batch published meanwhile, by point tag.
    private List<Dictionary<string, double>> Publish(AdapterHost host, IEnumerable<string> frames)
    {
        // Remembers where output ends, so only lines written by these frames are parsed.
        int start = m_output.ToString().Length;

        foreach (string frame in frames)
            host.Execute(frame);

        // A batch line starts with a digit and contains '='. Its first space-separated token is
        // skipped, and each remaining tag=value pair is parsed with the invariant culture.
        return m_output.ToString()[start..].Split('\n', StringSplitOptions.TrimEntries).Where(line => line.Contains('=') && char.IsDigit(line[0]))
            .Select(line => line.Split(' ').Skip(1).Select(pair => pair.Split('=')).ToDictionary(pair => pair[0], pair => double.Parse(pair[1], CultureInfo.InvariantCulture))).ToList();
    }

    /// <summary>
    /// Exposes the adapter's protected OnStatusMessage so the suppression rules can be tested
    /// without running a host.
    /// </summary>
    private sealed class StatusProbe : WADCAdapter
    {
        public void Report(MessageLevel level, string status) => OnStatusMessage(level, status);
    }
}
