/*
 * Checks whether the VPN client matched by LooksLikeFeilian is running, has an adapter that is up,
 * and has installed the two /1 IPv4 routes that together cover every address. It can also add a
 * persistent default route through that VPN's gateway. Adapters come from NetworkInterface, and
 * routes come from parsing route print -4 output, with each row's interface address mapped back to
 * an adapter index so the row can be tagged as the VPN's. RepairDefaultRoute takes its next hop
 * from a status returned by GetStatus, and it reads adapters and routes again only to avoid adding
 * a duplicate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.RegularExpressions;

namespace IPv6LocationToggle
{
    internal static class FeilianRouteManager
    {
        private const string ZERO_ONE_PREFIX = "0.0.0.0/1";
        private const string ONE_TWENTY_EIGHT_ONE_PREFIX = "128.0.0.0/1";

        /// <summary>
        /// Matches only rows of five columns: destination, netmask, gateway, interface address and
        /// metric, each address in dotted form. Headers, rows with another column count and rows
        /// whose gateway is not an address do not match and are dropped.
        /// </summary>
        private static readonly Regex RouteLine = new Regex(
            @"^\s*(?<destination>\d{1,3}(?:\.\d{1,3}){3})\s+(?<netmask>\d{1,3}(?:\.\d{1,3}){3})\s+(?<gateway>\d{1,3}(?:\.\d{1,3}){3})\s+(?<interface>\d{1,3}(?:\.\d{1,3}){3})\s+(?<metric>\d+)\s*$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Index is the IPv4 interface index, the value that route rows are mapped to.
        /// </summary>
        private sealed class AdapterInfo
        {
            public int Index;
            public string Name;
            public string Description;
            public bool Up;

            /// <summary>
            /// An adapter counts as the VPN's when either its name or its description contains one
            /// of the markers.
            /// </summary>
            public bool IsFeilian
            {
                get { return LooksLikeFeilian(Name) || LooksLikeFeilian(Description); }
            }
        }

        private sealed class RouteRecord
        {
            public string DestinationPrefix;
            public string Gateway;
            public int InterfaceIndex;
            public int Metric;
            public bool IsFeilian;
        }

        public static FeilianRouteStatus GetStatus()
        {
            List<AdapterInfo> adapters = ReadAdapters();
            List<RouteRecord> routes = ReadActiveRoutes(adapters);

            FeilianRouteStatus status = new FeilianRouteStatus();
            status.FeilianProcessRunning = HasFeilianProcess();

            // Only adapters that are both the VPN's and operationally up count toward
            // VpnInterfaceUp and limit the routes below.
            List<AdapterInfo> activeFeilianAdapters = adapters.FindAll(
                delegate(AdapterInfo adapter)
                {
                    return adapter.IsFeilian && adapter.Up;
                });
            status.VpnInterfaceUp = activeFeilianAdapters.Count > 0;

            // Keeps only routes on a VPN adapter that is currently up; routes on a VPN adapter
            // that is down are left out even though their IsFeilian is true.
            List<RouteRecord> scopedRoutes = routes.FindAll(
                delegate(RouteRecord route)
                {
                    return route.IsFeilian && activeFeilianAdapters.Exists(delegate(AdapterInfo adapter) { return adapter.Index == route.InterfaceIndex; });
                });

            // When several rows share a prefix, the lowest metric wins; on equal metrics, the
            // earliest row in route print order is kept.
            RouteRecord zeroOne = FindBestRoute(scopedRoutes, ZERO_ONE_PREFIX);
            RouteRecord oneTwentyEightOne = FindBestRoute(scopedRoutes, ONE_TWENTY_EIGHT_ONE_PREFIX);
            RouteRecord bestGateway = zeroOne ?? oneTwentyEightOne ?? FindLowestMetricRoute(scopedRoutes);

            status.ZeroOneRoutePresent = zeroOne != null;
            status.OneTwentyEightOneRoutePresent = oneTwentyEightOne != null;
            status.NextHop = bestGateway == null ? string.Empty : bestGateway.Gateway;

            // Checks go from the process to the adapter to the routes, so Detail names the first
            // missing piece; MissingPrefixes is filled only in the last branch.
            if (!status.FeilianProcessRunning)
            {
                status.Detail = "未检测到飞连进程。";
            }
            else if (!status.VpnInterfaceUp)
            {
                status.Detail = "已检测到飞连，但未检测到处于连接状态的飞连 VPN 网卡。";
            }
            else if (status.RouteComplete)
            {
                status.Detail = "飞连 VPN 已开启，0.0.0.0/1 和 128.0.0.0/1 路由均已下发。";
            }
            else
            {
                if (!status.ZeroOneRoutePresent) status.MissingPrefixes.Add(ZERO_ONE_PREFIX);
                if (!status.OneTwentyEightOneRoutePresent) status.MissingPrefixes.Add(ONE_TWENTY_EIGHT_ONE_PREFIX);
                status.Detail = "飞连路由缺少 " + string.Join("、", status.MissingPrefixes.ToArray()) + "。";
            }

            return status;
        }

        public static string RepairDefaultRoute(FeilianRouteStatus status)
        {
            if (status == null || string.IsNullOrEmpty(status.NextHop))
            {
                throw new InvalidOperationException("未找到可用的飞连下一跳，无法添加默认路由。");
            }

            List<AdapterInfo> adapters = ReadAdapters();
            List<RouteRecord> routes = ReadActiveRoutes(adapters);
            // The duplicate test compares destination and gateway text only, not interface or
            // metric.
            bool defaultExists = routes.Exists(
                delegate(RouteRecord r)
                {
                    return string.Equals(r.DestinationPrefix, "0.0.0.0/0", StringComparison.Ordinal) &&
                        string.Equals(r.Gateway, status.NextHop, StringComparison.Ordinal);
                });
            if (defaultExists)
            {
                return "飞连默认路由已存在（下一跳 " + status.NextHop + "）。";
            }

            using (Process p = new Process())
            {
                p.StartInfo.FileName = "route.exe";
                p.StartInfo.Arguments = "add 0.0.0.0 mask 0.0.0.0 " + status.NextHop + " -p";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                // route.exe writes its messages in the OEM code page.
                Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
                Encoding oem = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
                p.StartInfo.StandardOutputEncoding = oem;
                p.StartInfo.StandardErrorEncoding = oem;
                p.Start();
                string stdout = p.StandardOutput.ReadToEnd();
                string stderr = p.StandardError.ReadToEnd();
                p.WaitForExit(5000);
                if (p.ExitCode != 0)
                {
                    string error = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr;
                    throw new InvalidOperationException("添加飞连默认路由失败：" + error.Trim());
                }
            }

            return "已添加持久默认路由：0.0.0.0/0 → " + status.NextHop + "。";
        }

        private static RouteRecord FindBestRoute(List<RouteRecord> routes, string prefix)
        {
            RouteRecord best = null;
            foreach (RouteRecord route in routes)
            {
                if (string.Equals(route.DestinationPrefix, prefix, StringComparison.Ordinal) &&
                    (best == null || route.Metric < best.Metric))
                {
                    best = route;
                }
            }
            return best;
        }

        /// <summary>
        /// Fallback used when neither /1 route exists; it returns null for an empty list.
        /// </summary>
        private static RouteRecord FindLowestMetricRoute(List<RouteRecord> routes)
        {
            RouteRecord best = null;
            foreach (RouteRecord route in routes)
            {
                if (best == null || route.Metric < best.Metric)
                {
                    best = route;
                }
            }
            return best;
        }

        /// <summary>
        /// Collects every interface that has IPv4 properties; an interface that throws while being
        /// read is skipped, so the scan does not fail.
        /// </summary>
        private static List<AdapterInfo> ReadAdapters()
        {
            List<AdapterInfo> list = new List<AdapterInfo>();
            foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
            {
                try
                {
                    IPInterfaceProperties ip = ni.GetIPProperties();
                    IPv4InterfaceProperties v4 = ip.GetIPv4Properties();
                    if (v4 == null)
                    {
                        continue;
                    }
                    AdapterInfo a = new AdapterInfo();
                    a.Index = v4.Index;
                    a.Name = ni.Name;
                    a.Description = ni.Description;
                    a.Up = ni.OperationalStatus == OperationalStatus.Up;
                    list.Add(a);
                }
                catch
                {
                }
            }
            return list;
        }

        /// <summary>
        /// Builds one RouteRecord per matching row; a row whose metric does not fit an int is
        /// skipped.
        /// </summary>
        private static List<RouteRecord> ReadActiveRoutes(List<AdapterInfo> adapters)
        {
            List<RouteRecord> list = new List<RouteRecord>();
            string output = RunRoutePrint();
            using (StringReader reader = new StringReader(output))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    Match m = RouteLine.Match(line);
                    if (!m.Success) continue;
                    string destination = m.Groups["destination"].Value;
                    string netmask = m.Groups["netmask"].Value;
                    string gateway = m.Groups["gateway"].Value;
                    string iface = m.Groups["interface"].Value;
                    int metric;
                    if (!int.TryParse(m.Groups["metric"].Value, out metric)) continue;
                    int ifaceIndex = FindAdapterIndex(adapters, iface);
                    RouteRecord r = new RouteRecord();
                    r.DestinationPrefix = Prefix(destination, netmask);
                    r.Gateway = gateway;
                    r.InterfaceIndex = ifaceIndex;
                    r.Metric = metric;
                    r.IsFeilian = IsFeilianInterface(adapters, ifaceIndex);
                    list.Add(r);
                }
            }
            return list;
        }

        private static string RunRoutePrint()
        {
            using (Process p = new Process())
            {
                p.StartInfo.FileName = "route.exe";
                p.StartInfo.Arguments = "print -4";
                p.StartInfo.UseShellExecute = false;
                p.StartInfo.CreateNoWindow = true;
                p.StartInfo.RedirectStandardOutput = true;
                p.StartInfo.RedirectStandardError = true;
                // ASCII is enough because the regex accepts only digits, dots and whitespace, so
                // badly decoded localized text can never match.
                p.StartInfo.StandardOutputEncoding = Encoding.ASCII;
                p.Start();
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(5000);
                return output;
            }
        }

        private static bool HasFeilianProcess()
        {
            // ProcessName can throw for a process that exits during the scan. That process is
            // skipped. Every process is disposed, also after the VPN's has been found.
            bool found = false;
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (!found && LooksLikeFeilian(p.ProcessName))
                    {
                        found = true;
                    }
                }
                catch
                {
                }
                finally
                {
                    p.Dispose();
                }
            }
            return found;
        }

        /// <summary>
        /// Maps a row's interface column, which holds a local IPv4 address, to the index of the
        /// adapter whose interface has that unicast address. The interfaces are enumerated again
        /// for each adapter, and the method returns -1 when no adapter has the address.
        /// </summary>
        private static int FindAdapterIndex(List<AdapterInfo> adapters, string interfaceAddress)
        {
            foreach (AdapterInfo adapter in adapters)
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    try
                    {
                        IPv4InterfaceProperties v4 = ni.GetIPProperties().GetIPv4Properties();
                        if (v4 == null || v4.Index != adapter.Index) continue;
                        foreach (UnicastIPAddressInformation a in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && a.Address.ToString() == interfaceAddress)
                            {
                                return adapter.Index;
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns false when no adapter has the index.
        /// </summary>
        private static bool IsFeilianInterface(List<AdapterInfo> adapters, int index)
        {
            foreach (AdapterInfo adapter in adapters)
            {
                if (adapter.Index == index) return adapter.IsFeilian;
            }
            return false;
        }

        private static string Prefix(string destination, string netmask)
        {
            IPAddress mask = IPAddress.Parse(netmask);
            byte[] addr = mask.GetAddressBytes();
            int bits = 0;
            foreach (byte b in addr)
            {
                byte v = b;
                while (v != 0)
                {
                    bits += (v & 0x80) != 0 ? 1 : 0;
                    v <<= 1;
                }
            }
            return destination + "/" + bits;
        }

        private static string LowerOrEmpty(string value)
        {
            return value == null ? string.Empty : value.ToLowerInvariant();
        }

        /// <summary>
        /// Case-insensitive substring test against four markers; null or empty input returns false.
        /// </summary>
        private static bool LooksLikeFeilian(string value)
        {
            string lower = LowerOrEmpty(value);
            return lower.Contains("corplink") || lower.Contains("feilian") || lower.Contains("飞连") || lower.Contains("volcengine");
        }
    }
}
