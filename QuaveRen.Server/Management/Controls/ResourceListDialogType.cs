namespace QuaveRen.Server.Management.Controls
{
    /// <summary>
    /// Represents DialogType of ResourceListDialog.
    /// </summary>
    public enum ResourceListDialogType
    {
        /// <summary>Reports</summary>
        Reports,
        /// <summary>Schedules</summary>
        Schedules
    }
}
