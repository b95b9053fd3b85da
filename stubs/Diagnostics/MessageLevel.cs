// Stand-in for the host framework's GSF library: only the members that this project calls.
namespace GSF.Diagnostics;

/// <summary>
/// Severity of a status message.
/// </summary>
public enum MessageLevel
{
    Info,
    Warning,
    Error
}

/// <summary>
/// Extra handling asked of a status message.
/// </summary>
[Flags]
public enum MessageFlags
{
    None = 0
}
