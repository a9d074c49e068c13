// Example host standing in for SimHub: feeds the plugin property values from a text file
// (Name=Value per line, lap times as m:ss.fff, a blank line ends a tick) and prints what the
// dashboard reads back from the shared map FENSAVEX_Telemetry.
using System;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using GameReaderCommon;
using SimHub.Plugins;

class Program
{
    static void Main(string[] args)
    {
        var plugin = new ValreNia.FENSAVEX_Main();
        var manager = new PluginManager();
        plugin.PluginManager = manager;
        plugin.Init(manager);
        var data = new GameData { GameRunning = true };
        using (var mmf = MemoryMappedFile.CreateOrOpen("FENSAVEX_Telemetry", 2048))
        using (var accessor = mmf.CreateViewAccessor())
        {
            int tick = 0;
            bool pendiente = false;
            foreach (string linea in File.ReadAllLines(args[0]))
            {
                int igual = linea.IndexOf('=');
                if (igual > 0) { manager.SetPropertyValue(linea.Substring(0, igual).Trim(), Valor(linea.Substring(igual + 1).Trim())); pendiente = true; }
                else if (linea.Trim().Length == 0 && pendiente) { Tick(plugin, manager, data, accessor, ++tick); pendiente = false; }
            }
            if (pendiente) Tick(plugin, manager, data, accessor, ++tick);
        }
        plugin.End(manager);
    }

    static object Valor(string texto)
    {
        TimeSpan tiempo;
        if (texto.Contains(":") && TimeSpan.TryParseExact(texto, @"m\:ss\.fff", CultureInfo.InvariantCulture, out tiempo)) return tiempo;
        double numero;
        if (double.TryParse(texto, NumberStyles.Float, CultureInfo.InvariantCulture, out numero)) return numero;
        bool estado;
        if (bool.TryParse(texto, out estado)) return estado;
        return texto;
    }

    // Offsets and types as SimTimer_Tick in MainWindow.ModoCarrera.cs reads them.
    static void Tick(ValreNia.FENSAVEX_Main plugin, PluginManager manager, GameData data, MemoryMappedViewAccessor accessor, int tick)
    {
        plugin.DataUpdate(manager, ref data);
        Console.WriteLine("tick " + tick);
        for (int o = 0; o < 516; )
        {
            // The gear at 48 and every slot from 444 on are 4-byte ints; the rest are doubles.
            bool entero = o == 48 || o >= 444;
            string valor = entero ? accessor.ReadInt32(o).ToString(CultureInfo.InvariantCulture) : accessor.ReadDouble(o).ToString(CultureInfo.InvariantCulture);
            Console.WriteLine("  @" + o + " = " + valor);
            o += entero ? 4 : 8;
        }
    }
}
