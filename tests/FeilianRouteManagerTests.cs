/*
 * Tests FeilianRouteManager.GetStatus and RepairDefaultRoute against a lab VPN process started
 * with Lab.StartVpn and stopped in finally, so no test leaves it running. An empty argument makes
 * it push both half routes, and a prefix makes it push only that one. The tests cover a complete
 * route, adding the default route only once, no VPN process, a downed adapter and one missing half
 * route.
 */
using System;
using System.Diagnostics;
using Xunit;

namespace IPv6LocationToggle.Tests
{
    public class FeilianRouteManagerTests
    {
        [Fact]
        public void StatusIsCompleteWhileTheVpnPushesBothRoutes()
        {
            Process vpn = Lab.StartVpn(string.Empty);
            try
            {
                FeilianRouteStatus status = FeilianRouteManager.GetStatus();
                Assert.True(status.RouteComplete);
                Assert.Equal("203.0.113.1", status.NextHop);
                Assert.Equal("飞连 VPN 已开启，0.0.0.0/1 和 128.0.0.0/1 路由均已下发。", status.Detail);
                Assert.Empty(status.MissingPrefixes);
            }
            finally
            {
                Lab.StopVpn(vpn);
            }
        }

        [Fact]
        public void RepairAddsTheDefaultRouteThroughTheNextHopOnce()
        {
            Process vpn = Lab.StartVpn(string.Empty);
            try
            {
                FeilianRouteStatus status = FeilianRouteManager.GetStatus();
                Assert.Equal("已添加持久默认路由：0.0.0.0/0 → 203.0.113.1。", FeilianRouteManager.RepairDefaultRoute(status));
                // The second call finds the added route in route print and adds nothing.
                Assert.Equal("飞连默认路由已存在（下一跳 203.0.113.1）。", FeilianRouteManager.RepairDefaultRoute(status));
            }
            finally
            {
                Lab.StopVpn(vpn);
            }
        }

        [Fact]
        public void WithoutTheVpnProcessThereIsNoNextHopToRepairWith()
        {
            // No VPN is started, so NextHop stays empty and RepairDefaultRoute throws instead of
            // returning a message.
            FeilianRouteStatus status = FeilianRouteManager.GetStatus();
            Assert.False(status.FeilianProcessRunning);
            Assert.Equal("未检测到飞连进程。", status.Detail);
            InvalidOperationException ex = Assert.Throws<InvalidOperationException>(
                delegate { FeilianRouteManager.RepairDefaultRoute(status); });
            Assert.Equal("未找到可用的飞连下一跳，无法添加默认路由。", ex.Message);
        }

        [Fact]
        public void AdapterDownIsReportedAndRepairThroughItFails()
        {
            Process vpn = Lab.StartVpn(string.Empty);
            try
            {
                // Read while CorpLink is still up, so that its NextHop can be reused after the
                // adapter goes down.
                FeilianRouteStatus before = FeilianRouteManager.GetStatus();
                Lab.Run("ip", "link set CorpLink down");
                FeilianRouteStatus status = FeilianRouteManager.GetStatus();
                Assert.True(status.FeilianProcessRunning);
                Assert.False(status.VpnInterfaceUp);
                Assert.Equal("已检测到飞连，但未检测到处于连接状态的飞连 VPN 网卡。", status.Detail);
                // No prefixes are reported missing while the adapter is down.
                Assert.Empty(status.MissingPrefixes);
                // The next hop read while the adapter was up is no longer reachable: route.exe refuses.
                InvalidOperationException ex = Assert.Throws<InvalidOperationException>(
                    delegate { FeilianRouteManager.RepairDefaultRoute(before); });
                // Only the start of the message is asserted, and the failure detail after it is
                // left unchecked.
                Assert.StartsWith("添加飞连默认路由失败：", ex.Message);
            }
            finally
            {
                Lab.StopVpn(vpn);
            }
        }

        [Fact]
        public void MissingHalfRouteIsNamed()
        {
            Process vpn = Lab.StartVpn("0.0.0.0/1");
            try
            {
                FeilianRouteStatus status = FeilianRouteManager.GetStatus();
                Assert.False(status.RouteComplete);
                Assert.Equal(new string[] { "128.0.0.0/1" }, status.MissingPrefixes);
                Assert.Equal("飞连路由缺少 128.0.0.0/1。", status.Detail);
                Assert.Equal("203.0.113.1", status.NextHop);
            }
            finally
            {
                Lab.StopVpn(vpn);
            }
        }
    }
}
