using System.Runtime.InteropServices;
using GlassVideoPlayer;
using Xunit;

namespace ObdeBex.Tests;

public class WindowCoreTests
{
    [Fact]
    public void MonitorInfoCreatedWithNewCarriesTheSizeGetMonitorInfoRequires()
    {
        // GetMonitorInfo rejects a MONITORINFO whose cbSize is not 40; fullscreen and the
        // work-area maximize then fall back to the primary screen.
        MonitorInfo info = new();

        Assert.Equal(40, Marshal.SizeOf<MonitorInfo>());
        Assert.Equal(40, info.CbSize);
    }
}
