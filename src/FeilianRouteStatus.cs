/*
 * Carries the result of one route check, filled by FeilianRouteManager.GetStatus; Program prints
 * Detail and NextHop and maps RouteComplete to its exit code.
 */
using System.Collections.Generic;

namespace IPv6LocationToggle
{
    /// <summary>
    /// What FeilianRouteManager.GetStatus found. NextHop stays empty when no VPN route was found.
    /// </summary>
    internal sealed class FeilianRouteStatus
    {
        public FeilianRouteStatus()
        {
            MissingPrefixes = new List<string>();
            NextHop = string.Empty;
            Detail = string.Empty;
        }

        public bool FeilianProcessRunning { get; set; }
        public bool VpnInterfaceUp { get; set; }
        public bool ZeroOneRoutePresent { get; set; }
        public bool OneTwentyEightOneRoutePresent { get; set; }
        public string NextHop { get; set; }
        public string Detail { get; set; }
        public List<string> MissingPrefixes { get; private set; }
        /// <summary>
        /// Complete only when both half routes are present; VpnInterfaceUp and
        /// FeilianProcessRunning do not count toward it.
        /// </summary>
        public bool RouteComplete { get { return ZeroOneRoutePresent && OneTwentyEightOneRoutePresent; } }
    }
}
