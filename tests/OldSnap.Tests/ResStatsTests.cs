using OldSnap.Core;
using Xunit;

namespace OldSnap.Tests;

/// <summary>The memory guard that stops a recording (Recorder.OnTick → ResStats.Critical).</summary>
public class ResStatsTests
{
    const long MB = 1024 * 1024, GB = 1024 * MB;

    // 16 GB machine, 8 GB free, a 500 MB process with a few hundred GDI/USER objects.
    static ResStats.Sample Healthy => new(600 * MB, 500 * MB, 1500, 400, 300, 8 * GB, 16 * GB);

    [Fact]
    public void HealthyProcessKeepsRecording()
    {
        Assert.False(ResStats.Critical(Healthy, out var why));
        Assert.Equal("", why);
    }

    [Fact]
    public void StopsNearEachLimit()
    {
        // Free memory under 1/25 of 16 GB (655 MB).
        Assert.True(ResStats.Critical(Healthy with { FreePhys = 600 * MB }, out var why));
        Assert.Contains("memory", why);
        // Under the 256 MB floor on a small machine, where 1/25 would be lower still.
        Assert.True(ResStats.Critical(Healthy with { FreePhys = 200 * MB, TotalPhys = 4 * GB }, out _));
        Assert.False(ResStats.Critical(Healthy with { FreePhys = 300 * MB, TotalPhys = 4 * GB }, out _));
        // The process holding more than 3/5 of the machine.
        Assert.True(ResStats.Critical(Healthy with { Private = 10 * GB }, out why));
        Assert.Contains("process", why);
        // GDI and USER objects at 9000 of their 10 000 quota, not one below.
        Assert.True(ResStats.Critical(Healthy with { Gdi = 9000 }, out why));
        Assert.Contains("GDI", why);
        Assert.False(ResStats.Critical(Healthy with { Gdi = 8999 }, out _));
        Assert.True(ResStats.Critical(Healthy with { User = 9000 }, out why));
        Assert.Contains("USER", why);
    }
}
