namespace LoggingSDK.Helpers
{
    /// <summary>
    /// Outcome of CmdHelper.ExecuteProcess: whether the process ran and what it printed.
    /// </summary>
    internal class ProcessResult
    {
        public bool IsSuccess { get; set; } = false;
        public string Output { get; set; } = string.Empty;
    }
}
