// Stand-in for the host framework's GSF library: only the members that this project calls.
using System.Data;
using System.Reflection;

namespace GSF.Data.Model;

/// <summary>
/// Reads and writes records of <typeparamref name="T"/> in the table of the same name, one column per
/// property, with the primary key in the column ID.
/// </summary>
public class TableOperations<T>(AdoDataConnection connection) where T : class, new()
{
    private static readonly PropertyInfo[] s_properties = typeof(T).GetProperties();

    /// <summary>
    /// Returns the first record that the filter selects, or null when there is none.
    /// </summary>
    public T? QueryRecordWhere(string filterExpression, params object?[] parameters)
    {
        DataTable table = connection.RetrieveData($"SELECT * FROM {typeof(T).Name} WHERE {filterExpression} LIMIT 1", parameters);

        if (table.Rows.Count == 0)
            return null;

        T record = new();

        foreach (PropertyInfo property in s_properties)
            property.SetValue(record, Convert.ChangeType(table.Rows[0][property.Name], property.PropertyType));

        return record;
    }

    /// <summary>
    /// Writes every column of the record to the row with the record's ID.
    /// </summary>
    public int UpdateRecord(T record)
    {
        PropertyInfo[] columns = s_properties.Where(property => property.Name != "ID").ToArray();
        string assignments = string.Join(", ", columns.Select((property, i) => $"{property.Name} = {{{i}}}"));

        return connection.ExecuteNonQuery($"UPDATE {typeof(T).Name} SET {assignments} WHERE ID = {{{columns.Length}}}",
            [.. columns.Select(property => property.GetValue(record)), typeof(T).GetProperty("ID")!.GetValue(record)]);
    }
}
