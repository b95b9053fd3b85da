// Stand-in for the host framework's GSF library: only the members that this project calls.
namespace GSF;

/// <summary>
/// Splits and joins connection strings of the form "key=value; key={a;b}".
/// </summary>
public static class KeyValuePairs
{
    /// <summary>
    /// Splits a connection string into its pairs, with keys compared case-insensitively. A value in
    /// braces may hold ';' and '='; the outer braces are removed.
    /// </summary>
    public static Dictionary<string, string> ParseKeyValuePairs(this string connectionString)
    {
        Dictionary<string, string> pairs = new(StringComparer.OrdinalIgnoreCase);
        int depth = 0, start = 0;

        for (int i = 0; i <= connectionString.Length; i++)
        {
            char next = i < connectionString.Length ? connectionString[i] : ';';

            depth += next switch { '{' => 1, '}' => -1, _ => 0 };

            if (next != ';' || depth > 0)
                continue;

            string pair = connectionString[start..i];
            int separator = pair.IndexOf('=');
            start = i + 1;

            if (separator < 0)
                continue;

            string value = pair[(separator + 1)..].Trim();
            pairs[pair[..separator].Trim()] = value.StartsWith('{') && value.EndsWith('}') ? value[1..^1] : value;
        }

        return pairs;
    }

    /// <summary>
    /// Joins pairs into a connection string, putting braces around each value that holds ';', '=' or
    /// braces, so that <see cref="ParseKeyValuePairs"/> gives the same pairs back.
    /// </summary>
    public static string JoinKeyValuePairs(this Dictionary<string, string> pairs) =>
        string.Join("; ", pairs.Select(pair => $"{pair.Key}=" + (pair.Value.IndexOfAny([';', '=', '{', '}']) < 0 ? pair.Value : $"{{{pair.Value}}}")));
}
