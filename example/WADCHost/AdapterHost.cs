// Example host: stands in for the time-series host program that loads the adapter. It does the
// host's part and no more.
using System.Data;
using System.Globalization;
using System.Reflection;
using GSF;
using GSF.Data;
using GSF.Data.Model;
using GSF.TimeSeries;
using GSF.TimeSeries.Adapters;
using WADCAdapter.Model;

namespace WADCHost;

/// <summary>
/// Loads one adapter from the configuration database, feeds it a frame per input line and prints
/// what it publishes; "invoke &lt;Command&gt; [args]" and "status" lines reach the operator's side.
/// </summary>
public sealed class AdapterHost : IDisposable
{
    private const string SettingsCategory = "systemSettings";
    private readonly TextWriter m_output;
    private long m_nextTimestamp;

    /// <summary>
    /// Opens the database, loads the adapter's row and configuration, and initializes the adapter.
    /// </summary>
    public AdapterHost(string databaseFile, string adapterName, TextWriter output)
    {
        m_output = output;
        OpenDatabase(databaseFile);

        using (AdoDataConnection connection = new(SettingsCategory))
        {
            CustomActionAdapter record = new TableOperations<CustomActionAdapter>(connection).QueryRecordWhere("AdapterName = {0}", adapterName)
                ?? throw new InvalidOperationException($"CustomActionAdapter \"{adapterName}\" not found in the database.");

            Adapter = new WADCAdapter.WADCAdapter { Name = record.AdapterName, ConnectionString = record.ConnectionString, DataSource = LoadConfiguration() };
        }

        Adapter.StatusMessage += (level, status) => m_output.WriteLine($"[{level}] {status}");
        Adapter.ProcessException += (level, exception) => m_output.WriteLine($"[{level}] {exception.Message}");
        Adapter.ConfigurationChanged += () => Adapter.DataSource = LoadConfiguration();
        Adapter.NewMeasurements += measurements => m_output.WriteLine($"{new DateTime(measurements.First().Timestamp):HH:mm:ss.fff} " +
            string.Join(" ", measurements.Select(measurement => $"{measurement.Metadata.TagName}={measurement.Value.ToString("G6", CultureInfo.InvariantCulture)}")));

        Adapter.Initialize();
    }

    /// <summary>
    /// Gets the adapter.
    /// </summary>
    public WADCAdapter.WADCAdapter Adapter { get; }

    /// <summary>
    /// Points the settings category at the database file, creating a missing one from the schema and
    /// the sample configuration: adapter WADC1 over three frequency inputs at 50 frames per second.
    /// </summary>
    public static void OpenDatabase(string databaseFile)
    {
        bool missing = !File.Exists(databaseFile);
        AdoDataConnection.ConnectionStrings[SettingsCategory] = $"Data Source={databaseFile};Pooling=False";

        if (!missing)
            return;

        using AdoDataConnection connection = new(SettingsCategory);
        string[] inputs = ["PMU1:FREQ", "PMU2:FREQ", "PMU3:FREQ"];

        connection.ExecuteNonQuery(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));

        foreach (string pointTag in inputs)
            connection.ExecuteNonQuery("INSERT INTO Measurement(SignalID, PointTag, Description) VALUES({0}, {1}, {2})", Guid.NewGuid(), pointTag, $"{pointTag} frequency");

        connection.ExecuteNonQuery("INSERT INTO CustomActionAdapter(AdapterName, ConnectionString) VALUES({0}, {1})", "WADC1", $"inputMeasurementKeys={{{string.Join(";", inputs)}}}; framesPerSecond=50");
    }

    /// <summary>
    /// Loads the active configuration from the measurement table and refreshes the key cache.
    /// </summary>
    public static DataSet LoadConfiguration()
    {
        using AdoDataConnection connection = new(SettingsCategory);
        DataTable activeMeasurements = connection.RetrieveData("SELECT SignalID, PointTag FROM Measurement");
        activeMeasurements.TableName = "ActiveMeasurements";

        foreach (DataRow row in activeMeasurements.Rows)
            MeasurementKey.CreateOrUpdate(Guid.Parse((string)row["SignalID"]), (string)row["PointTag"]);

        DataSet dataSource = new();
        dataSource.Tables.Add(activeMeasurements);
        return dataSource;
    }

    /// <summary>
    /// Executes each line of the input.
    /// </summary>
    public void Run(TextReader input)
    {
        for (string? line = input.ReadLine(); line is not null; line = input.ReadLine())
            Execute(line);
    }

    /// <summary>
    /// Executes one line: "status", "invoke &lt;Command&gt; [args]", or a frame "f1,f2,f3" with one value
    /// per input in order, where an empty field is no measurement.
    /// </summary>
    public void Execute(string line)
    {
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        switch (words.FirstOrDefault())
        {
            case "status":
                m_output.WriteLine(Adapter.Status);
                break;
            case "invoke":
                Invoke(words[1], words[2..]);
                break;
            default:
                PublishFrame(line.Split(','));
                break;
        }
    }

    public void Dispose() => Adapter.Dispose();

    private void Invoke(string command, string[] arguments)
    {
        MethodInfo method = Adapter.GetType().GetMethods().Single(method => method.Name == command && method.GetCustomAttribute<AdapterCommandAttribute>() is not null);
        object? result = method.Invoke(Adapter, method.GetParameters().Select((parameter, i) => Convert.ChangeType(arguments[i], parameter.ParameterType, CultureInfo.InvariantCulture)).ToArray());

        if (method.ReturnType != typeof(void))
            m_output.WriteLine(Convert.ToString(result, CultureInfo.InvariantCulture));
    }

    private void PublishFrame(string[] fields)
    {
        // Each frame is stamped with the next slot of the frame rate, paced in real time; when the
        // host falls behind, it takes the current slot instead.
        long interval = Ticks.PerSecond / Adapter.FramesPerSecond;
        long now = DateTime.UtcNow.Ticks;
        m_nextTimestamp = Math.Max(m_nextTimestamp, now - now % interval);

        while (DateTime.UtcNow.Ticks < m_nextTimestamp)
            Thread.Sleep(1);

        MeasurementKey[] inputs = Adapter.InputMeasurementKeys;

        Adapter.ProcessFrame(m_nextTimestamp, fields.Take(inputs.Length).Select((field, i) => (field, i)).Where(input => input.field.Trim() != "")
            .Select(input => new Measurement { Metadata = inputs[input.i].Metadata, Value = double.Parse(input.field, CultureInfo.InvariantCulture), Timestamp = m_nextTimestamp }));

        m_nextTimestamp += interval;
    }
}
