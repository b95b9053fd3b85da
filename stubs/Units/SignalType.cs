// Stand-in for the host framework's GSF library: only the members that this project calls.
namespace GSF.Units.EE;

/// <summary>
/// Kind of quantity a measurement carries; STAT is a statistic or calculated value.
/// </summary>
public enum SignalType
{
    STAT
}
