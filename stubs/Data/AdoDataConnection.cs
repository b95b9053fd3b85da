// Stand-in for the host framework's GSF library: only the members that this project calls. The
// configuration database is SQLite, through Microsoft.Data.Sqlite.
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace GSF.Data;

/// <summary>
/// An open connection to the database of a settings category. SQL names its values {0}, {1}, ...,
/// and they are bound as parameters in that order.
/// </summary>
public class AdoDataConnection : IDisposable
{
    private readonly SqliteConnection m_connection;

    /// <summary>
    /// Opens the database of the settings category.
    /// </summary>
    public AdoDataConnection(string category)
    {
        m_connection = new SqliteConnection(ConnectionStrings[category]);
        m_connection.Open();
    }

    /// <summary>
    /// Maps each settings category to the SQLite connection string of its database; the host sets it.
    /// </summary>
    public static Dictionary<string, string> ConnectionStrings { get; } = [];

    /// <summary>
    /// Runs the SQL and returns the number of rows it changed.
    /// </summary>
    public int ExecuteNonQuery(string sql, params object?[] parameters)
    {
        using SqliteCommand command = CreateCommand(sql, parameters);
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Runs the SQL and returns the first column of its first row.
    /// </summary>
    public object? ExecuteScalar(string sql, params object?[] parameters)
    {
        using SqliteCommand command = CreateCommand(sql, parameters);
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Runs the query and returns its rows.
    /// </summary>
    public DataTable RetrieveData(string sql, params object?[] parameters)
    {
        using SqliteCommand command = CreateCommand(sql, parameters);
        using SqliteDataReader reader = command.ExecuteReader();
        DataTable table = new();
        table.Load(reader);
        return table;
    }

    public void Dispose() => m_connection.Dispose();

    private SqliteCommand CreateCommand(string sql, object?[] parameters)
    {
        SqliteCommand command = m_connection.CreateCommand();
        command.CommandText = Regex.Replace(sql, @"\{(\d+)\}", "@p$1");

        // Signal IDs are stored as text, in the form Guid.ToString gives.
        for (int i = 0; i < parameters.Length; i++)
            command.Parameters.AddWithValue($"@p{i}", parameters[i] is Guid id ? id.ToString() : parameters[i] ?? DBNull.Value);

        return command;
    }
}
