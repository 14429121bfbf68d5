namespace GalmeZo.Output.Logging
{
    /// <summary>
    /// State of one server's run, taken from the last entry of its log file.
    /// </summary>
    public enum ServerState
    {
        Waiting = 0,
        Running = 1,
        RunningWithErrors = 2,
        Success = 3,
        Failed = 4
    }
}
