namespace DetectiveRoutine.Cruncher
{
    /// <summary>
    /// One row of the crafting queue: its code, what it is on, its status with
    /// the status colour, its time, and whether it is ready.
    /// </summary>
    internal sealed record LabRow(string Code, string On, string Status, string StatusColour, string Time, bool Ready);
}
