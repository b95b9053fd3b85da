namespace WADCAdapter.Model;

/// <summary>
/// A row of the CustomActionAdapter table: an adapter's name and its stored connection string.
/// </summary>
public class CustomActionAdapter
{
    /// <summary>
    /// Gets or sets the row's ID.
    /// </summary>
    public int ID { get; set; }

    /// <summary>
    /// Gets or sets the adapter's name.
    /// </summary>
    public string AdapterName { get; set; } = "";

    /// <summary>
    /// Gets or sets the adapter's connection string.
    /// </summary>
    public string ConnectionString { get; set; } = "";
}
