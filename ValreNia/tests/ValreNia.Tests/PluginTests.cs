/*
 * Runs the plugin through its real shared-memory path: each test sets host properties, runs one
 * update tick and reads the named mapping back at the plugin's offsets. The constructor runs Init
 * before opening its own handle to the same name, so CreateOrOpen attaches to the plugin's block
 * and both views see the same bytes. Several tests first write a sentinel into a slot, so that a
 * zero or an unchanged result proves what the tick did.
 */
using System;
using System.IO.MemoryMappedFiles;
using GameReaderCommon;
using SimHub.Plugins;
using Xunit;

public class PluginTests : IDisposable
{
    readonly ValreNia.FENSAVEX_Main plugin = new ValreNia.FENSAVEX_Main();
    readonly PluginManager manager = new PluginManager();
    readonly MemoryMappedFile mmf;
    readonly MemoryMappedViewAccessor lector;

    public PluginTests()
    {
        plugin.Init(manager);
        mmf = MemoryMappedFile.CreateOrOpen("FENSAVEX_Telemetry", 2048);
        lector = mmf.CreateViewAccessor();
    }

    /// <summary>
    /// Releases the reader's view before its mapping, then lets the plugin release its own handles.
    /// </summary>
    public void Dispose() { lector.Dispose(); mmf.Dispose(); plugin.End(manager); }

    /// <summary>
    /// Only GameRunning is set, which is the one flag DataUpdate checks before writing.
    /// </summary>
    void Tick(bool running)
    {
        var data = new GameData { GameRunning = running };
        plugin.DataUpdate(manager, ref data);
    }

    [Fact]
    public void HostPropertiesAppearWhereTheDashboardReadsThem()
    {
        manager.SetPropertyValue("DataCorePlugin.GameData.NewData.Rpms", 7250.0);
        manager.SetPropertyValue("DataCorePlugin.GameData.NewData.Fuel", 41.5);
        manager.SetPropertyValue("DataCorePlugin.GameData.NewData.OilTemperature", 104.0);
        manager.SetPropertyValue("DataCorePlugin.GameData.NewData.SpotterCarRight", 1);
        manager.SetPropertyValue("DataCorePlugin.GameData.NewData.OpponentsCount", 18);
        Tick(true);
        Assert.Equal(7250.0, lector.ReadDouble(0));
        Assert.Equal(41.5, lector.ReadDouble(52));
        Assert.Equal(104.0, lector.ReadDouble(436));
        Assert.Equal(1, lector.ReadInt32(508));
        Assert.Equal(18, lector.ReadInt32(512));
    }

    [Theory]
    [InlineData("R", -1)]
    [InlineData("N", 0)]
    [InlineData("4", 4)]
    [InlineData("P", 0)]
    [InlineData(null, 0)]
    public void GearTextBecomesAnInt(string gear, int esperado)
    {
        manager.SetPropertyValue("DataCorePlugin.GameData.NewData.Gear", gear);
        // The sentinel 99 shows that the tick overwrote the slot; "P" fails int parsing and null
        // falls back to "N", so both end as 0.
        lector.Write(48, 99);
        Tick(true);
        Assert.Equal(esperado, lector.ReadInt32(48));
    }

    [Fact]
    public void TimesAreWrittenAsSecondsAndBadValuesAsZero()
    {
        manager.SetPropertyValue("DataCorePlugin.GameData.NewData.LastLapTime", TimeSpan.FromSeconds(92.5));
        manager.SetPropertyValue("DataCorePlugin.GameData.NewData.SessionTimeLeft", 7200.0);
        manager.SetPropertyValue("DataCorePlugin.GameData.NewData.SpeedKmh", "fast");
        // The 5.0 sentinel shows that the unconvertible text was written as 0.0 rather than
        // skipped.
        lector.Write(16, 5.0);
        Tick(true);
        Assert.Equal(92.5, lector.ReadDouble(100));
        Assert.Equal(7200.0, lector.ReadDouble(372));
        Assert.Equal(0.0, lector.ReadDouble(16));
    }

    [Fact]
    public void FlagsAreWrittenAsOneOrZero()
    {
        manager.SetPropertyValue("DataCorePlugin.GameData.NewData.Flag_Yellow", true);
        manager.SetPropertyValue("DataCorePlugin.GameData.NewData.Flag_Blue", false);
        // 1e12 is beyond int range, so the conversion throws and the slot gets 0, replacing the
        // sentinel 7.
        manager.SetPropertyValue("DataCorePlugin.GameData.NewData.PitLimiterOn", 1e12);
        lector.Write(444, 7);
        Tick(true);
        Assert.Equal(1, lector.ReadInt32(484));
        Assert.Equal(0, lector.ReadInt32(488));
        Assert.Equal(0, lector.ReadInt32(444));
    }

    [Fact]
    public void NothingIsWrittenWhileNoGameRuns()
    {
        manager.SetPropertyValue("DataCorePlugin.GameData.NewData.Rpms", 3000.0);
        Tick(true);
        manager.SetPropertyValue("DataCorePlugin.GameData.NewData.Rpms", 9000.0);
        // The stopped tick writes nothing, so 9000 never reaches offset 0.
        Tick(false);
        Assert.Equal(3000.0, lector.ReadDouble(0));
    }
}
