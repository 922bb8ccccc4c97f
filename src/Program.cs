/*
 * Runs the one command named by the single argument, sends DNS commands to AdapterDnsManager and
 * route commands to FeilianRouteManager, prints their results and returns 0 or 1 as the process
 * exit code. Any exception from those calls is printed and becomes 1, and an unknown command
 * prints the usage line.
 */
using System;

namespace IPv6LocationToggle
{
    internal static class Program
    {
        /// <summary>
        /// Runs one command and returns 0 on success, 1 on failure.
        /// </summary>
        private static int Main(string[] args)
        {
            // With zero or several arguments command is empty, matches no case and falls through
            // to the usage line.
            string command = args.Length == 1 ? args[0] : string.Empty;
            try
            {
                switch (command)
                {
                    case "dns-status":
                        return Print(AdapterDnsManager.GetStatus());
                    case "dns-set":
                        return Print(AdapterDnsManager.SetPreferredDns());
                    case "dns-reset":
                        return Print(AdapterDnsManager.ResetToAutomatic());
                    case "route-status":
                        {
                            FeilianRouteStatus status = FeilianRouteManager.GetStatus();
                            Console.WriteLine(status.Detail);
                            if (!string.IsNullOrEmpty(status.NextHop))
                            {
                                Console.WriteLine("下一跳：" + status.NextHop);
                            }
                            // The exit code depends only on RouteComplete, so a missing half route
                            // returns 1 even though Detail was printed.
                            return status.RouteComplete ? 0 : 1;
                        }
                    case "route-repair":
                        // Repair gets a freshly read status; a repair that cannot proceed throws
                        // and is caught below, so 0 means the returned message was printed.
                        Console.WriteLine(FeilianRouteManager.RepairDefaultRoute(FeilianRouteManager.GetStatus()));
                        return 0;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                return 1;
            }
            Console.WriteLine("用法：IPv6LocationToggle dns-status | dns-set | dns-reset | route-status | route-repair");
            return 1;
        }

        private static int Print(AdapterDnsOperationResult result)
        {
            if (!result.QuerySucceeded)
            {
                Console.WriteLine(result.ErrorMessage);
                return 1;
            }
            foreach (string name in result.AdapterNames) Console.WriteLine("网卡：" + name);
            foreach (string name in result.SuccessfulAdapterNames) Console.WriteLine("已完成：" + name);
            foreach (string message in result.FailedAdapterMessages) Console.WriteLine("失败：" + message);
            // A successful query still returns 1 when any adapter failed.
            return result.HasFailures ? 1 : 0;
        }
    }
}
