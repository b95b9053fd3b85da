// Stand-in for the host framework's GSF library: only the members that this project calls. It
// reads the adapter's active configuration and writes to the database of "systemSettings".
using System.Data;
using GSF.Data;
using GSF.Units.EE;

namespace GSF.TimeSeries.Adapters;

/// <summary>
/// A measurement row that <see cref="MetadataHelpers.GetMeasurementRecord"/> created.
/// </summary>
public sealed record MeasurementRecord(Guid SignalID);

/// <summary>
/// Finds and creates the configuration records of an adapter's outputs.
/// </summary>
public static class MetadataHelpers
{
    /// <summary>
    /// Tells whether the adapter's active configuration holds the point tag, and its signal ID.
    /// </summary>
    public static bool PointTagExists(ActionAdapterBase adapter, string pointTag, out Guid signalID)
    {
        signalID = FindSignalID(adapter, pointTag) ?? Guid.Empty;
        return signalID != Guid.Empty;
    }

    /// <summary>
    /// Returns the ID of the device whose acronym is the format applied to the adapter's name,
    /// creating the device when it is missing.
    /// </summary>
    public static int GetParentDevice(ActionAdapterBase adapter, string acronymFormat)
    {
        string acronym = string.Format(acronymFormat, adapter.Name);
        using AdoDataConnection connection = new("systemSettings");
        connection.ExecuteNonQuery("INSERT OR IGNORE INTO Device(Acronym) VALUES({0})", acronym);
        return Convert.ToInt32(connection.ExecuteScalar("SELECT ID FROM Device WHERE Acronym = {0}", acronym));
    }

    /// <summary>
    /// Inserts a measurement row of the device with a new signal ID.
    /// </summary>
    public static MeasurementRecord GetMeasurementRecord(ActionAdapterBase adapter, int deviceID, string pointTag, string? alternateTag, string signalReference, string description, SignalType signalType, string historian)
    {
        MeasurementRecord record = new(Guid.NewGuid());
        using AdoDataConnection connection = new("systemSettings");

        connection.ExecuteNonQuery("INSERT INTO Measurement(SignalID, DeviceID, PointTag, AlternateTag, SignalReference, SignalType, Description, Historian) VALUES({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7})",
            record.SignalID, deviceID, pointTag, alternateTag, signalReference, signalType.ToString(), description, historian);

        return record;
    }

    /// <summary>
    /// Waits until the handle is set or the timeout passes, then tells whether every signal ID is in
    /// the adapter's active configuration.
    /// </summary>
    public static bool WaitForSignalsToLoad(ActionAdapterBase adapter, ManualResetEventSlim configurationReloaded, IEnumerable<Guid> signalIDs, int timeout)
    {
        configurationReloaded.Wait(timeout);
        HashSet<Guid> loaded = ActiveMeasurements(adapter).Select(row => Guid.Parse(row["SignalID"].ToString()!)).ToHashSet();
        return signalIDs.All(loaded.Contains);
    }

    /// <summary>
    /// Describes a wait of the timeout, in milliseconds, for a message.
    /// </summary>
    public static string ElapsedWaitTimeString(int timeout) =>
        $"{timeout / 1000.0:0.###} seconds";

    internal static Guid? FindSignalID(ActionAdapterBase adapter, string pointTag) =>
        ActiveMeasurements(adapter).Where(row => string.Equals(row["PointTag"].ToString(), pointTag, StringComparison.OrdinalIgnoreCase))
            .Select(row => (Guid?)Guid.Parse(row["SignalID"].ToString()!)).FirstOrDefault();

    private static IEnumerable<DataRow> ActiveMeasurements(ActionAdapterBase adapter) =>
        adapter.DataSource?.Tables["ActiveMeasurements"]?.Rows.Cast<DataRow>() ?? [];
}
