/*
 * Carries a process run's exit code, captured output streams and timeout flag.
 */
namespace IPv6LocationToggle
{
    internal struct PowerShellResult
    {
        public int ExitCode;
        public string StdOut;
        public string StdErr;
        public bool TimedOut;
    }
}
