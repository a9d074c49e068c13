/*
 * Publishes SimHub telemetry into a named shared-memory block that another process can open and
 * read at fixed byte offsets. Init creates or opens the mapping and a view over it. DataUpdate
 * runs on each host data tick and, while a game is running, reads properties by name and writes
 * them at hard-coded positions. End releases the view and then the mapping. Three helpers turn any
 * property value into a double, seconds or an int, returning zero instead of failing, so each
 * running tick writes a number to every slot.
 */
using System;
using System.Windows.Controls;
using System.Windows.Media;
using GameReaderCommon;
using SimHub.Plugins;
using System.IO.MemoryMappedFiles;

namespace ValreNia
{
    [PluginDescription("FENSAVEX Studio Pro Bridge - Telemetría Masiva")]
    [PluginAuthor("Jordan Doe")]
    [PluginName("FENSAVEX Studio Pro Bridge")]
    public class FENSAVEX_Main : IPlugin, IDataPlugin, IWPFSettingsV2
    {
        /// <summary>
        /// Named 2048-byte mapping shared with the reader process, created in Init and held open
        /// while the plugin runs.
        /// </summary>
        private MemoryMappedFile mmf;
        /// <summary>
        /// Single view over the mapping that DataUpdate writes through, so Init must run before any
        /// update.
        /// </summary>
        private MemoryMappedViewAccessor accessor;

        public PluginManager PluginManager { get; set; }

        public string LeftMenuTitle => "FENSAVEX Studio Pro";
        public ImageSource PictureIcon => null;

        /// <summary>
        /// CreateOrOpen attaches to an existing mapping of the same name, for example one the
        /// reader created first, and otherwise creates it.
        /// </summary>
        public void Init(PluginManager pluginManager)
        {
            // Creamos el archivo de memoria compartida
            mmf = MemoryMappedFile.CreateOrOpen("FENSAVEX_Telemetry", 2048);
            // With no offset given, the view starts at byte 0 of the mapping, which is the origin
            // for every offset used in DataUpdate.
            accessor = mmf.CreateViewAccessor();
        }

        /// <summary>
        /// Each tick writes 8-byte doubles at 0 to 40, a 4-byte gear int at 48, 8-byte doubles from
        /// 52 to 436, then 4-byte ints from 444 to 512. The last write ends at byte 516, leaving
        /// the rest of the block untouched. These offsets are the contract with the reader, so
        /// inserting a field shifts every later one.
        /// </summary>
        public void DataUpdate(PluginManager pluginManager, ref GameData data)
        {
            // When no game runs nothing is written, so the block keeps the values from the last
            // running tick rather than being cleared.
            if (data.GameRunning)
            {
                // --- 1. CRONÓMETROS Y COCKPIT ---
                accessor.Write(0, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.Rpms"));
                accessor.Write(8, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.CarSettings_MaxRPM"));
                accessor.Write(16, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.SpeedKmh"));
                accessor.Write(24, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.Throttle"));
                accessor.Write(32, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.Brake"));
                accessor.Write(40, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.Clutch"));
                
                // Gear arrives as text, and a missing value falls back to N.
                string gear = pluginManager.GetPropertyValue("DataCorePlugin.GameData.NewData.Gear")?.ToString() ?? "N";
                int gInt = 0;
                // R maps to -1, N to 0, and digits parse as numbers, so "3" gives 3. Any other
                // text fails TryParse, which leaves gInt at 0, the same as neutral.
                if (gear == "R") gInt = -1; else if (gear == "N") gInt = 0; else int.TryParse(gear, out gInt);
                // Gear is written as a 4-byte int, so the next double starts at 52, not 56.
                accessor.Write(48, gInt);

                accessor.Write(52, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.Fuel"));
                accessor.Write(60, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.MaxFuel"));
                accessor.Write(68, GetProp(pluginManager, "DataCorePlugin.Computed.Fuel_LitersPerLap"));
                accessor.Write(76, GetProp(pluginManager, "DataCorePlugin.Computed.Fuel_LapsRemaining"));
                accessor.Write(84, GetProp(pluginManager, "DataCorePlugin.Computed.Fuel_LitersToAdd"));

                // Lap and sector times use GetPropSeconds so a TimeSpan value is stored as
                // seconds; a lap of 1:32.5 becomes 92.5.
                accessor.Write(92, GetPropSeconds(pluginManager, "DataCorePlugin.GameData.NewData.CurrentLapTime"));
                accessor.Write(100, GetPropSeconds(pluginManager, "DataCorePlugin.GameData.NewData.LastLapTime"));
                accessor.Write(108, GetPropSeconds(pluginManager, "DataCorePlugin.GameData.NewData.BestLapTime"));
                accessor.Write(116, GetPropSeconds(pluginManager, "DataCorePlugin.GameData.NewData.PersonalBestLapTime"));

                accessor.Write(124, GetPropSeconds(pluginManager, "DataCorePlugin.Computed.CurrentLapPredictedTime"));
                accessor.Write(132, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.CurrentLapLiveDeltaSeconds"));
                accessor.Write(140, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.SessionBestLiveDeltaSeconds"));
                accessor.Write(148, GetPropSeconds(pluginManager, "DataCorePlugin.GameData.NewData.Sector1Time"));
                accessor.Write(156, GetPropSeconds(pluginManager, "DataCorePlugin.GameData.NewData.Sector2Time"));
                accessor.Write(164, GetPropSeconds(pluginManager, "DataCorePlugin.GameData.NewData.Sector3Time"));

                accessor.Write(172, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.GapAhead"));
                accessor.Write(180, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.GapBehind"));
                accessor.Write(188, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.BrakeBias"));
                accessor.Write(196, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.ABSLevel"));
                accessor.Write(204, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TCLevel"));
                accessor.Write(212, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TC2Level"));
                accessor.Write(220, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.EngineBraking"));
                accessor.Write(228, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.EngineMap"));
                accessor.Write(236, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.MGUKMode"));

                accessor.Write(244, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TyrePressureFrontLeft"));
                accessor.Write(252, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TyrePressureFrontRight"));
                accessor.Write(260, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TyrePressureRearLeft"));
                accessor.Write(268, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TyrePressureRearRight"));
                accessor.Write(276, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TyreTemperatureFrontLeft"));
                accessor.Write(284, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TyreTemperatureFrontRight"));
                accessor.Write(292, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TyreTemperatureRearLeft"));
                accessor.Write(300, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TyreTemperatureRearRight"));
                accessor.Write(308, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.BrakeTemperatureFrontLeft"));
                accessor.Write(316, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.BrakeTemperatureFrontRight"));
                accessor.Write(324, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.BrakeTemperatureRearLeft"));
                accessor.Write(332, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.BrakeTemperatureRearRight"));

                accessor.Write(340, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TyreWearFrontLeft"));
                accessor.Write(348, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TyreWearFrontRight"));
                accessor.Write(356, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TyreWearRearLeft"));
                accessor.Write(364, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TyreWearRearRight"));

                // Session time left and time of day also go through the seconds helper, so a
                // TimeSpan of two hours is stored as 7200.
                accessor.Write(372, GetPropSeconds(pluginManager, "DataCorePlugin.GameData.NewData.SessionTimeLeft"));
                accessor.Write(380, GetPropSeconds(pluginManager, "DataCorePlugin.GameData.NewData.TimeOfDay"));
                accessor.Write(388, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.Position"));
                accessor.Write(396, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.CurrentLap"));
                accessor.Write(404, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TotalLaps"));
                accessor.Write(412, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.AirTemperature"));
                accessor.Write(420, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.TrackTemperature"));
                accessor.Write(428, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.WaterTemperature"));
                accessor.Write(436, GetProp(pluginManager, "DataCorePlugin.GameData.NewData.OilTemperature"));
                // From here every slot is a 4-byte int, so offsets step by 4. On/off states such
                // as the pit limiter, lights and flags become 1 or 0 through GetPropInt.
                accessor.Write(444, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.PitLimiterOn"));
                accessor.Write(448, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.ABSActive"));
                accessor.Write(452, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.TCActive"));
                accessor.Write(456, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.HeadlightsOn"));
                accessor.Write(460, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.HighBeamsOn"));
                accessor.Write(464, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.LeftIndicator"));
                accessor.Write(468, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.RightIndicator"));
                accessor.Write(472, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.HazardsOn"));
                accessor.Write(476, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.WipersOn"));
                accessor.Write(480, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.IgnitionOn"));
                accessor.Write(484, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.Flag_Yellow"));
                accessor.Write(488, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.Flag_Blue"));
                accessor.Write(492, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.Flag_Green"));
                accessor.Write(496, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.Flag_White"));
                accessor.Write(500, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.Flag_Black"));
                accessor.Write(504, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.SpotterCarLeft"));
                accessor.Write(508, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.SpotterCarRight"));
                accessor.Write(512, GetPropInt(pluginManager, "DataCorePlugin.GameData.NewData.OpponentsCount"));
            }
        }

        /// <summary>
        /// Disposes the view before the mapping it belongs to. The null-conditional calls let End
        /// run even if Init never completed.
        /// </summary>
        public void End(PluginManager pluginManager)
        {
            accessor?.Dispose();
            mmf?.Dispose();
        }

        public System.Windows.Controls.Control GetWPFSettingsControl(PluginManager pluginManager)
        {
            return null;
        }

        private double GetProp(PluginManager pm, string propName)
        {
            try
            {
                object val = pm.GetPropertyValue(propName);
                if (val == null) return 0.0;
                return Convert.ToDouble(val);
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Follows the same fallback rules as GetProp, but checks for a TimeSpan first and returns
        /// its TotalSeconds, so 00:01:05.250 gives 65.25. Plain numbers pass through unchanged.
        /// </summary>
        private double GetPropSeconds(PluginManager pm, string propName)
        {
            try
            {
                object val = pm.GetPropertyValue(propName);
                if (val == null) return 0.0;
                if (val is TimeSpan ts) return ts.TotalSeconds;
                return Convert.ToDouble(val);
            }
            catch { return 0.0; }
        }

        /// <summary>
        /// Turns a property into a 4-byte int: null gives 0 and a bool gives 1 or 0. Other values
        /// go through Convert.ToInt32, which rounds a double to the nearest integer with halves
        /// going to even (2.5 gives 2) and throws beyond int range, caught here as 0.
        /// </summary>
        private int GetPropInt(PluginManager pm, string propName)
        {
            try
            {
                object val = pm.GetPropertyValue(propName);
                if (val == null) return 0;
                if (val is bool b) return b ? 1 : 0;
                return Convert.ToInt32(val);
            }
            catch { return 0; }
        }
    }
}
