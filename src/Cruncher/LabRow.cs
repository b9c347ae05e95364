/*
 * Holds one row of the forensics screen's lab queue.
 */
namespace DetectiveRoutine.Cruncher;

internal sealed record LabRow(string Code, string On, string Status, string StatusColour, string Time, bool Ready = false);
