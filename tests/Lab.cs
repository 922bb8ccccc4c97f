using System.Diagnostics;
using Xunit;

// The tests change the lab's adapters, routes and DNS state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IPv6LocationToggle.Tests
{
    /// <summary>
    /// Runs commands inside stubs/lab, where the tests run: the VPN stand-in and ip.
    /// </summary>
    internal static class Lab
    {
        public static Process StartVpn(string prefixes)
        {
            Process vpn = new Process();
            vpn.StartInfo.FileName = "CorpLink";
            vpn.StartInfo.Arguments = prefixes;
            vpn.StartInfo.UseShellExecute = false;
            vpn.StartInfo.RedirectStandardOutput = true;
            vpn.Start();
            // The stand-in prints its one line once the adapter and the routes are in place.
            Assert.NotNull(vpn.StandardOutput.ReadLine());
            return vpn;
        }

        public static void StopVpn(Process vpn)
        {
            Run("kill", "-TERM " + vpn.Id);
            vpn.WaitForExit();
            vpn.Dispose();
        }

        public static void Run(string fileName, string arguments)
        {
            using (Process p = Process.Start(fileName, arguments))
            {
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
        }
    }
}
