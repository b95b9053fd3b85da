// Stand-in for the host framework's GSF library: only the members that this project calls.
using System.ComponentModel;
using System.Globalization;
using System.Reflection;

namespace GSF.Configuration;

/// <summary>
/// Sets the properties of a settings object that carry <typeparamref name="TParameterAttribute"/>
/// from a connection string.
/// </summary>
public class ConnectionStringParser<TParameterAttribute> where TParameterAttribute : Attribute
{
    /// <summary>
    /// Sets each marked property from the key of its name (case-insensitive) or, when the key is
    /// absent, from its [DefaultValue].
    /// </summary>
    public void ParseConnectionString(string connectionString, object settings)
    {
        Dictionary<string, string> pairs = connectionString.ParseKeyValuePairs();

        foreach (PropertyInfo property in settings.GetType().GetProperties())
        {
            if (property.GetCustomAttribute<TParameterAttribute>() is null)
                continue;

            if (pairs.TryGetValue(property.Name, out string? value))
                property.SetValue(settings, Convert.ChangeType(value, property.PropertyType, CultureInfo.InvariantCulture));
            else if (property.GetCustomAttribute<DefaultValueAttribute>() is { } defaultValue)
                property.SetValue(settings, defaultValue.Value);
        }
    }
}
