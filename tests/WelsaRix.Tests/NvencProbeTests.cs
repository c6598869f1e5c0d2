using WelsaRix.Services;
using Xunit;

namespace WelsaRix.Tests;

public class NvencProbeTests
{
    /// <summary>
    /// This host has no d3d11.dll and no NVIDIA driver: the probe must stop at the device and say
    /// so, not throw, so the encoder list can still show NVENC with its reason.
    /// </summary>
    [Fact]
    public void NvencProbe_WithoutD3D11_ReportsWhereItStopped()
    {
        var probe = new NvencRuntimeProbeService().Probe();

        Assert.False(probe.D3D11DeviceCreated);
        Assert.False(probe.D3D11SessionOpened);
        Assert.False(probe.DirectH264FoundationReady);
        Assert.Equal(0, probe.CheckpointsReached);
        Assert.StartsWith("NVENC probe stopped: no hardware D3D11 device (DllNotFoundException", probe.Summary);
        Assert.EndsWith(").", probe.Summary);
    }
}
