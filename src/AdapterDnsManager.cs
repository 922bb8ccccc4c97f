/*
 * Queries and changes the IPv4 DNS servers of physical Ethernet and Wi-Fi adapters by generating
 * one PowerShell script and running it in a hidden powershell.exe process. GetStatus,
 * SetPreferredDns and ResetToAutomatic differ only in the action they pass to BuildScript. Execute
 * runs the script and turns its marker-prefixed output lines into an AdapterDnsOperationResult.
 * Failures on single adapters are reported apart from a failed adapter listing, so a caller can
 * tell the two apart.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;

namespace IPv6LocationToggle
{
    /// <summary>
    /// Outcome of one script run: which adapters were selected, which were changed, which failed
    /// and why, and whether the adapter query itself worked.
    /// </summary>
    internal sealed class AdapterDnsOperationResult
    {
        /// <summary>
        /// Every list starts empty and ErrorMessage starts empty, so callers can read any member
        /// without a null check, even after a timeout or exception.
        /// </summary>
        public AdapterDnsOperationResult()
        {
            AdapterNames = new List<string>();
            SuccessfulAdapterNames = new List<string>();
            FailedAdapterMessages = new List<string>();
            ErrorMessage = string.Empty;
        }

        /// <summary>
        /// True only when the process exited with code 0 and printed no query error; it stays false
        /// after a timeout, a thrown exception or a nonzero exit.
        /// </summary>
        public bool QuerySucceeded { get; set; }
        public string ErrorMessage { get; set; }
        public List<string> AdapterNames { get; private set; }
        public List<string> SuccessfulAdapterNames { get; private set; }
        public List<string> FailedAdapterMessages { get; private set; }
        /// <summary>
        /// Covers only per-adapter failures and says nothing about the query, so callers must check
        /// QuerySucceeded as well.
        /// </summary>
        public bool HasFailures { get { return FailedAdapterMessages.Count > 0; } }
    }

    internal static class AdapterDnsManager
    {
        private const int TIMEOUT_MS = 30000;

        public static AdapterDnsOperationResult GetStatus()
        {
            // A null action leaves the per-adapter command out, so the script only lists the
            // selected adapters and changes nothing.
            return Execute(BuildScript(null));
        }

        public static AdapterDnsOperationResult SetPreferredDns()
        {
            return Execute(BuildScript("set"));
        }

        public static AdapterDnsOperationResult ResetToAutomatic()
        {
            return Execute(BuildScript("reset"));
        }

        /// <summary>
        /// Selects physical adapters whose name or description does not match the VPN patterns and
        /// whose media type, name or description matches an Ethernet or Wi-Fi pattern. For set or
        /// reset, each adapter's command runs in its own try, so one failure becomes an __ERROR__
        /// line and the loop continues.
        /// </summary>
        private static string BuildScript(string action)
        {
            string dnsCommand = string.Empty;
            if (action == "set")
            {
                // Makes the first address the only static server and then adds the second at
                // position 2; validate=no skips netsh's check of each server. netsh reports
                // failure through its exit code, so each call is followed by a $LASTEXITCODE test
                // that throws into the per-adapter catch.
                dnsCommand =
                    "& netsh.exe interface ipv4 set dnsservers name=\"$($adapter.Name)\" static 1.1.1.1 primary validate=no;" +
                    "if($LASTEXITCODE -ne 0){throw '设置主 DNS 失败（netsh exit ' + $LASTEXITCODE + '）。'};" +
                    "& netsh.exe interface ipv4 add dnsservers name=\"$($adapter.Name)\" address=9.9.9.9 index=2 validate=no;" +
                    "if($LASTEXITCODE -ne 0){throw '设置备用 DNS 失败（netsh exit ' + $LASTEXITCODE + '）。'};";
            }
            else if (action == "reset")
            {
                // Returns the adapter to DHCP-supplied DNS servers, with the same exit-code check.
                dnsCommand =
                    "& netsh.exe interface ipv4 set dnsservers name=\"$($adapter.Name)\" source=dhcp;" +
                    "if($LASTEXITCODE -ne 0){throw '恢复自动获取 DNS 失败（netsh exit ' + $LASTEXITCODE + '）。'};";
            }

            // Stop turns cmdlet errors into exceptions, so an adapter listing failure reaches the
            // outer catch and exits with code 1. Output is switched to UTF-8, the encoding Execute
            // reads, as PowerShell otherwise writes redirected output in the OEM code page.
            return
                "[Console]::OutputEncoding=[System.Text.Encoding]::UTF8;" +
                "$ErrorActionPreference='Stop';" +
                "try{" +
                "$adapters=@(Get-NetAdapter -Physical -ErrorAction Stop | Where-Object {" +
                "$name=[string]$_.Name;$description=[string]$_.InterfaceDescription;$media=[string]$_.MediaType;$physicalMedia=[string]$_.PhysicalMediaType;" +
                "$isVirtualVpn=($name -match 'TAP|Wintun|WireGuard|CorpLink|飞连|VPN' -or $description -match 'TAP|Wintun|WireGuard|CorpLink|飞连|VPN');" +
                "$isWifi=($media -match '802\\.11|Wireless|Wi-?Fi|WiFi' -or $physicalMedia -match '802\\.11|Wireless|Wi-?Fi|WiFi' -or $name -match 'Wireless|Wi-?Fi|WiFi|WLAN' -or $description -match 'Wireless|Wi-?Fi|WiFi|WLAN|无线');" +
                "$isEthernet=($media -match '802\\.3|Ethernet' -or $physicalMedia -match '802\\.3|Ethernet' -or $name -match 'Ethernet|以太网' -or $description -match 'Ethernet|以太网');" +
                "-not $isVirtualVpn -and ($isEthernet -or $isWifi)});" +
                "foreach($adapter in $adapters){" +
                "Write-Output ('__ADAPTER__=' + $adapter.Name);" +
                (action == null ? string.Empty : "try{" + dnsCommand + "Write-Output ('__SUCCESS__=' + $adapter.Name)}catch{Write-Output ('__ERROR__=' + $adapter.Name + ': ' + $_.Exception.Message)}") +
                "}" +
                "}catch{Write-Output ('__QUERY_ERROR__=' + $_.Exception.Message); exit 1}";
        }

        /// <summary>
        /// Any exception from starting or reading the process is stored in ErrorMessage rather than
        /// propagated.
        /// </summary>
        private static AdapterDnsOperationResult Execute(string script)
        {
            AdapterDnsOperationResult result = new AdapterDnsOperationResult();
            try
            {
                using (Process p = new Process())
                {
                    p.StartInfo.FileName = "powershell.exe";
                    p.StartInfo.Arguments = "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script + "\"";
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    p.StartInfo.StandardOutputEncoding = Encoding.UTF8;
                    p.StartInfo.StandardErrorEncoding = Encoding.UTF8;
                    p.Start();
                    string stdout = p.StandardOutput.ReadToEnd();
                    string stderr = p.StandardError.ReadToEnd();
                    if (!p.WaitForExit(TIMEOUT_MS))
                    {
                        try { p.Kill(); } catch { }
                        result.ErrorMessage = "网卡 DNS 操作超时。";
                        return result;
                    }

                    // Removing empty entries after splitting on CR and LF handles CRLF endings;
                    // lines without a known marker are ignored.
                    string[] lines = stdout.Split(new char[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string rawLine in lines)
                    {
                        string line = rawLine.Trim();
                        if (line.StartsWith("__ADAPTER__=", StringComparison.Ordinal))
                        {
                            result.AdapterNames.Add(line.Substring("__ADAPTER__=".Length));
                        }
                        else if (line.StartsWith("__SUCCESS__=", StringComparison.Ordinal))
                        {
                            result.SuccessfulAdapterNames.Add(line.Substring("__SUCCESS__=".Length));
                        }
                        else if (line.StartsWith("__ERROR__=", StringComparison.Ordinal))
                        {
                            result.FailedAdapterMessages.Add(line.Substring("__ERROR__=".Length));
                        }
                        else if (line.StartsWith("__QUERY_ERROR__=", StringComparison.Ordinal))
                        {
                            result.ErrorMessage = line.Substring("__QUERY_ERROR__=".Length);
                        }
                    }

                    // A nonzero exit without a __QUERY_ERROR__ line falls back to the stderr text,
                    // or to a generic message when stderr is blank.
                    if (p.ExitCode != 0 && string.IsNullOrEmpty(result.ErrorMessage))
                    {
                        result.ErrorMessage = string.IsNullOrWhiteSpace(stderr) ? "无法读取物理网卡信息。" : stderr.Trim();
                    }
                    else if (!string.IsNullOrEmpty(result.ErrorMessage))
                    {
                        result.QuerySucceeded = false;
                    }
                    else
                    {
                        result.QuerySucceeded = true;
                    }
                }
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }
            return result;
        }
    }
}
