namespace NorveLin.DTOs.TimeOff
{
    /// <summary>
    /// Status of a time-off action by its persisted number; Aprobat is the approved status.
    /// </summary>
    public enum TimeOffActionStatus
    {
        Aprobat = 2
    }
}
