/*
 * Tests AdapterDnsManager against a lab in which netsh.exe keeps each adapter's DNS servers in one
 * file per adapter, inside the folder named by NETSH_STATE_DIR. The constructor points that
 * variable at a new random temp folder, and Dispose clears the variable and deletes the folder.
 * Because xUnit builds a new instance for every test, each test starts with no servers set. The
 * tests cover listing, setting, resetting, one adapter failing and an unreadable adapter list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace IPv6LocationToggle.Tests
{
    public class AdapterDnsManagerTests : IDisposable
    {
        /// <summary>
        /// Kept in ordinal order, so results are run through Sorted before being compared with it.
        /// </summary>
        private static readonly string[] LabAdapters = new string[] { "Ethernet", "Wi-Fi" };
        private readonly string state;

        public AdapterDnsManagerTests()
        {
            // netsh.exe's stand-in keeps each adapter's DNS servers in a file under this folder.
            state = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            // The folder is not created here, so Dispose deletes it only if it exists.
            Environment.SetEnvironmentVariable("NETSH_STATE_DIR", state);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("NETSH_STATE_DIR", null);
            if (Directory.Exists(state)) Directory.Delete(state, true);
        }

        private static List<string> Sorted(List<string> names)
        {
            List<string> sorted = new List<string>(names);
            sorted.Sort(StringComparer.Ordinal);
            return sorted;
        }

        [Fact]
        public void StatusListsTheAdaptersButNotTheVpn()
        {
            // Once started, the VPN stand-in leaves its adapter CorpLink in the lab.
            Lab.StopVpn(Lab.StartVpn(string.Empty));
            AdapterDnsOperationResult result = AdapterDnsManager.GetStatus();
            Assert.True(result.QuerySucceeded);
            Assert.Equal(LabAdapters, Sorted(result.AdapterNames));
            Assert.Empty(result.SuccessfulAdapterNames);
        }

        [Fact]
        public void SetGivesEveryAdapterBothServers()
        {
            AdapterDnsOperationResult result = AdapterDnsManager.SetPreferredDns();
            Assert.True(result.QuerySucceeded);
            Assert.False(result.HasFailures);
            Assert.Equal(LabAdapters, Sorted(result.SuccessfulAdapterNames));
            foreach (string name in LabAdapters)
            {
                // Each file lists both servers one per line in a fixed order, so this checks that
                // both were set and in that order.
                Assert.Equal("1.1.1.1\n9.9.9.9\n", File.ReadAllText(Path.Combine(state, name)));
            }
        }

        [Fact]
        public void ResetReturnsEveryAdapterToAutomatic()
        {
            AdapterDnsManager.SetPreferredDns();
            AdapterDnsOperationResult result = AdapterDnsManager.ResetToAutomatic();
            Assert.True(result.QuerySucceeded);
            Assert.Equal(LabAdapters, Sorted(result.SuccessfulAdapterNames));
            // Resetting to automatic removes every adapter's state file, so an empty folder means
            // no adapter keeps a static server.
            Assert.Empty(Directory.GetFiles(state));
        }

        [Fact]
        public void OneFailingAdapterLeavesTheOthersSet()
        {
            // A folder in place of Wi-Fi's state file makes netsh.exe fail for that adapter only.
            Directory.CreateDirectory(Path.Combine(state, "Wi-Fi"));
            AdapterDnsOperationResult result = AdapterDnsManager.SetPreferredDns();
            Assert.True(result.QuerySucceeded);
            Assert.Equal(new string[] { "Ethernet" }, result.SuccessfulAdapterNames);
            // Only Wi-Fi fails, with a message naming the adapter and reporting that the primary
            // DNS step failed with netsh exit 1; Ethernet still gets both servers.
            Assert.Equal(new string[] { "Wi-Fi: 设置主 DNS 失败（netsh exit 1）。" }, result.FailedAdapterMessages);
            Assert.Equal("1.1.1.1\n9.9.9.9\n", File.ReadAllText(Path.Combine(state, "Ethernet")));
        }

        [Fact]
        public void UnreadableAdapterListFailsTheQuery()
        {
            // Pointing NET_CLASS_DIR at the state folder makes the adapter list unreadable, so the
            // query fails, lists no adapters and names that path in its error.
            Environment.SetEnvironmentVariable("NET_CLASS_DIR", state);
            try
            {
                AdapterDnsOperationResult result = AdapterDnsManager.GetStatus();
                Assert.False(result.QuerySucceeded);
                Assert.Contains(state, result.ErrorMessage);
                Assert.Empty(result.AdapterNames);
            }
            finally
            {
                // Cleared in finally so that a failed assert cannot leak the override into later
                // tests in the same process.
                Environment.SetEnvironmentVariable("NET_CLASS_DIR", null);
            }
        }
    }
}
