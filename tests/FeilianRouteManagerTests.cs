using System;
using Xunit;

namespace IPv6LocationToggle.Tests
{
    public class FeilianRouteManagerTests
    {
        [Fact]
        public void RepairRefusesAStatusWithoutNextHop()
        {
            InvalidOperationException ex = Assert.Throws<InvalidOperationException>(
                delegate { FeilianRouteManager.RepairDefaultRoute(new FeilianRouteStatus()); });
            Assert.Equal("未找到可用的飞连下一跳，无法添加默认路由。", ex.Message);
        }
    }
}
