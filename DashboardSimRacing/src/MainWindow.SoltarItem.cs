/*
 * Turns a drop on the dashboard canvas into a new element: the dragged item's string tag picks a
 * factory call, and the drop point, shifted by a fixed offset per item, becomes the position
 * passed to it. Where this code states the element's size, the offset is half that size, so the
 * element lands centered under the pointer; the ready-made layouts ignore the drop point entirely.
 * Tags that match no case fall through to a generic text element whose sample value is chosen by
 * substrings in the tag. The preview timer is stopped before any factory runs and restarted
 * afterward only if it had been running.
 */
using System;
using System.Collections.Concurrent;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Text.Json;
using System.Xml.Linq;
using System.Net;
using System.Text.Json.Nodes;
using System.Security.Cryptography;
using System.Linq;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Drop handler for the canvas; all work happens inside the string-payload check, so drops
        /// of other data kinds add nothing and never touch the timer.
        /// </summary>
        private void Lienzo_SoltarItem(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.StringFormat))
            {
                // The tag is the single key for the switch below; it is compared exactly in the
                // cases and only by substring in the default branch.
                string tag = (string)e.Data.GetData(DataFormats.StringFormat);
                // Taken relative to LienzoDashboard, so the offsets below work in canvas
                // coordinates rather than window coordinates.
                Point pos = e.GetPosition(LienzoDashboard);
                
                // Item count for the Round and Rect LED bars; it stays 10 when the input box is
                // absent or its text is not an integer, e.g. "12" gives 12, "abc" gives 10, and
                // "-3" parses to -3 and is passed on unchanged.
                int valDef = 10;
                if (InputValorExtra != null && int.TryParse(InputValorExtra.Text, out int tmp))
                {
                    valDef = tmp;
                }
                
                // The running state is saved before stopping so that the restart at the end
                // matches it; a timer that was already stopped stays stopped, and no tick runs
                // while the element is being built.
                bool estabaActiva = simActiva;
                if (estabaActiva) simTimer.Stop();

                switch (tag)
                {
                    case "CajaBanderas": Fab_CajaBanderas(pos.X - 50, pos.Y - 35); break;
                    case "LedBanderasVertical": Fab_LedBanderasVertical(pos.X - 25, pos.Y - 60); break;
                    case "SubirArchivo": Fab_ImgFondo(pos.X - 75, pos.Y - 75); break;
                    // The frame is built at 200 by 150, and the offsets of 100 and 75 are exactly
                    // half of that.
                    case "CajaMarco": Fab_CM(pos.X - 100, pos.Y - 75, 200, 150, "TITLE", "MarcoBase"); break;
                    // The 150 by 40 text box is likewise shifted by half its width and height.
                    case "TextoFijo": Fab_TXT(pos.X - 75, pos.Y - 20, "TÍTULO", "", 25, 150, 40, System.Windows.Media.Brushes.Gray, TextAlignment.Center); break;
                    // Arms line mode; the next press on the bare canvas starts the line.
                    case "LineaDecorativa": modoInt = "PrepararLinea"; break;
                    
                    // The layouts receive no position, so wherever the item is dropped the result
                    // is the same.
                    case "PlantillaGT3": Gen_P_GT3(); break;
                    case "PlantillaF1": Gen_P_F1(); break;
                    case "PlantillaAIO": Gen_P_AIO(); break;
                    
                    // --- INSTRUMENTOS Y PANTALLAS ---
                    case "Velocimetro1": Fab_Reloj(pos.X - 100, pos.Y - 100, "Velocimetro1", "Velocimetro1.png"); break;
                    // Analog dials all share the same 100 by 100 offset; only the identifier and
                    // the image file name differ between them.
                    case "Tacometro1": Fab_Reloj(pos.X - 100, pos.Y - 100, "Tacometro1", "Tacometro1.png"); break;
                    case "Velocimetro2": Fab_Reloj(pos.X - 100, pos.Y - 100, "Velocimetro2", "Velocimetro2.png"); break;
                    case "Tacometro2": Fab_Reloj(pos.X - 100, pos.Y - 100, "Tacometro2", "Tacometro2.png"); break;
                    // The digital panels use a wider horizontal offset of 200 than the round
                    // dials.
                    case "TacometroDigital": Fab_PDig(pos.X - 200, pos.Y - 100, "TacometroDigital", "TacometroDigital.png"); break;
                    case "VelocimetroDigital": Fab_PDig(pos.X - 200, pos.Y - 100, "VelocimetroDigital", "VelocimetroDigital.png"); break;
                    case "TacometroDigitalBlanco": Fab_PDig(pos.X - 200, pos.Y - 100, "TacometroDigitalBlanco", "TacometroDigitalBlanco.png"); break;
                    case "VelocimetroDigitalBlanco": Fab_PDig(pos.X - 200, pos.Y - 100, "VelocimetroDigitalBlanco", "VelocimetroDigitalBlanco.png"); break;
                    case "NivelCombustibleBlanco": Fab_Reloj(pos.X - 100, pos.Y - 100, "NivelCombustibleBlanco", "NivelCombustibleBlanco.png"); break;
                    case "NivelCombustibleNegro": Fab_Reloj(pos.X - 100, pos.Y - 100, "NivelCombustibleNegro", "NivelCombustibleNegro.png"); break;
                    // The tag and the image name do not always match: here the tag is
                    // "TempAguaBlanco" but the file is "TemperaturaAguaBlanco.png".
                    case "TempAguaBlanco": Fab_Reloj(pos.X - 100, pos.Y - 100, "TempAguaBlanco", "TemperaturaAguaBlanco.png"); break;
                    case "TempAguaNegro": Fab_Reloj(pos.X - 100, pos.Y - 100, "TempAguaNegro", "TemperaturaAguaNegro.png"); break;
                    
                    // --- BARRAS BASE ---
                    case "BarraDinamica_Fuel": Fab_BCHor(pos.X - 125, pos.Y - 20, 250, 40, "BarraDinamica_Fuel"); break;
                    // The three pedal bars are identical 20 by 120 bars centered by half their
                    // size; only the brush and the tag differ.
                    case "BarraDinamica_Throttle": Fab_BVer(pos.X - 10, pos.Y - 60, 20, 120, System.Windows.Media.Brushes.LimeGreen, "BarraDinamica_Throttle"); break;
                    case "BarraDinamica_Brake": Fab_BVer(pos.X - 10, pos.Y - 60, 20, 120, System.Windows.Media.Brushes.Red, "BarraDinamica_Brake"); break;
                    case "BarraDinamica_Clutch": Fab_BVer(pos.X - 10, pos.Y - 60, 20, 120, System.Windows.Media.Brushes.DodgerBlue, "BarraDinamica_Clutch"); break;
                    
                    // --- 16 TESTIGOS ---
                    case "LuzCruce": Fab_Testigo(pos.X - 30, pos.Y - 25, "LuzCruce", "[DataCorePlugin.GameData.NewData.HeadlightsOn]", Brushes.Green); break;
                    // Each warning light passes its own tag, a bracketed property path and a
                    // color, and every one uses the same offset of 30 and 25.
                    case "LuzLarga": Fab_Testigo(pos.X - 30, pos.Y - 25, "LuzLarga", "[DataCorePlugin.GameData.NewData.HighBeamsOn]", Brushes.DodgerBlue); break;
                    case "IntermitenteIzq": Fab_Testigo(pos.X - 30, pos.Y - 25, "IntermitenteIzq", "[DataCorePlugin.GameData.NewData.LeftIndicator]", Brushes.Green); break;
                    case "IntermitenteDer": Fab_Testigo(pos.X - 30, pos.Y - 25, "IntermitenteDer", "[DataCorePlugin.GameData.NewData.RightIndicator]", Brushes.Green); break;
                    case "Hazards": Fab_Testigo(pos.X - 30, pos.Y - 25, "Hazards", "[DataCorePlugin.GameData.NewData.HazardsOn]", Brushes.Red); break;
                    case "Wipers": Fab_Testigo(pos.X - 30, pos.Y - 25, "Wipers", "[DataCorePlugin.GameData.NewData.WipersOn]", Brushes.Cyan); break;
                    case "Ignition": Fab_Testigo(pos.X - 30, pos.Y - 25, "Ignition", "[DataCorePlugin.GameData.NewData.IgnitionOn]", Brushes.Orange); break;
                    case "Aceite": Fab_Testigo(pos.X - 30, pos.Y - 25, "Aceite", "[DataCorePlugin.GameData.NewData.OilPressureWarning]", Brushes.Red); break;
                    case "Bateria": Fab_Testigo(pos.X - 30, pos.Y - 25, "Bateria", "[DataCorePlugin.GameData.NewData.BatteryWarning]", Brushes.Red); break;
                    case "ABS": Fab_Testigo(pos.X - 30, pos.Y - 25, "ABS", "[DataCorePlugin.GameData.NewData.ABSActive]", Brushes.Orange); break;
                    case "TC": Fab_Testigo(pos.X - 30, pos.Y - 25, "TC", "[DataCorePlugin.GameData.NewData.TCActive]", Brushes.Orange); break;
                    case "PitLimiter": Fab_Testigo(pos.X - 30, pos.Y - 25, "PitLimiter", "[DataCorePlugin.GameData.NewData.PitLimiterOn]", Brushes.DodgerBlue); break;
                    case "BrakeWarning": Fab_Testigo(pos.X - 30, pos.Y - 25, "BrakeWarning", "[DataCorePlugin.GameData.NewData.BrakeWarning]", Brushes.Red); break;
                    case "TireWarning": Fab_Testigo(pos.X - 30, pos.Y - 25, "TireWarning", "[DataCorePlugin.GameData.NewData.TireWarning]", Brushes.Orange); break;
                    case "WaterTemp": Fab_Testigo(pos.X - 30, pos.Y - 25, "WaterTemp", "[DataCorePlugin.GameData.NewData.WaterTempWarning]", Brushes.Red); break;
                    case "LowFuel": Fab_Testigo(pos.X - 30, pos.Y - 25, "LowFuel", "[DataCorePlugin.GameData.NewData.LowFuel]", Brushes.Orange); break;
                    
                    // --- BARRAS DINÁMICAS ---
                    case "BarraLed_Round": Fab_BLed(pos.X - 100, pos.Y - 12, valDef, "Round"); break;
                    // Round and Rect take their count from the input box, while the Motec bar
                    // always uses 16 with the "AIO" style, whatever the box holds.
                    case "BarraLed_Rect": Fab_BLed(pos.X - 100, pos.Y - 12, valDef, "Rect"); break;
                    case "BarraLed_Motec": Fab_BLed(pos.X - 100, pos.Y - 12, 16, "AIO"); break;
                    
                    // --- BOTONES TACTILES ---
                    case "BotonTactil_Pulsador": Fab_BtnT(pos.X - 45, pos.Y - 45, 90, 90, "IGN", "BotonTactil_Pulsador", System.Windows.Media.Brushes.DodgerBlue); break;
                    // The touch buttons are 90 by 90, so the offset of 45 centers them; they
                    // differ in label, tag and color.
                    case "BotonTactil_Toggle": Fab_BtnT(pos.X - 45, pos.Y - 45, 90, 90, "PIT", "BotonTactil_Toggle", System.Windows.Media.Brushes.Orange); break;
                    case "BotonTactil_Selector": Fab_BtnT(pos.X - 45, pos.Y - 45, 90, 90, "MAP", "BotonTactil_Selector", System.Windows.Media.Brushes.LimeGreen); break;
                        
                    // Unlike the warning lights, the flags all share "Banderas" as the third
                    // argument and are told apart by the flag name in the fourth, which is not a
                    // bracketed path.
                    case "YellowFlag": Fab_Testigo(pos.X - 30, pos.Y - 25, "Banderas", "YellowFlag", Brushes.Yellow); break;
                    case "BlueFlag": Fab_Testigo(pos.X - 30, pos.Y - 25, "Banderas", "BlueFlag", Brushes.DodgerBlue); break;
                    case "GreenFlag": Fab_Testigo(pos.X - 30, pos.Y - 25, "Banderas", "GreenFlag", Brushes.LimeGreen); break;
                    case "WhiteFlag": Fab_Testigo(pos.X - 30, pos.Y - 25, "Banderas", "WhiteFlag", Brushes.White); break;
                    case "BlackFlag": Fab_Testigo(pos.X - 30, pos.Y - 25, "Banderas", "BlackFlag", Brushes.DarkSlateGray); break;
                    case "MeatballFlag": Fab_Testigo(pos.X - 30, pos.Y - 25, "Banderas", "MeatballFlag", Brushes.OrangeRed); break;
                    
                    case "BanderaDanos":
                        // Built inline and not through a factory; the Viewbox carries the drop tag
                        // in Tag, and its 80 by 80 size matches the offset of 40.
                        Viewbox v1 = new Viewbox { Width = 80, Height = 80, Tag = "BanderaDanos" };
                        Grid g1 = new Grid { Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(15, 15, 15)) };
                        // The 40 by 40 circle is stretched by the Viewbox to fill the 80 by 80
                        // box.
                        g1.Children.Add(new Ellipse { Width = 40, Height = 40, Fill = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 102, 0)), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                        v1.Child = g1;
                        AddEl(v1, pos.X - 40, pos.Y - 40);
                        break;
                        
                    case "BanderaCuadros":
                        // The remaining inline flags are 120 by 80, which is why they are shifted
                        // by 60 and 40.
                        Viewbox v2 = new Viewbox { Width = 120, Height = 80, Tag = "BanderaCuadros" };
                        Grid g2 = new Grid { Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(20, 20, 20)) };
                        g2.Children.Add(new TextBlock { Text = "🏁 FINISH", Foreground = Brushes.White, FontWeight = System.Windows.FontWeights.Bold, FontSize = 24, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                        v2.Child = g2;
                        AddEl(v2, pos.X - 60, pos.Y - 40);
                        break;
                        
                    case "BanderaLimites":
                        Viewbox v3 = new Viewbox { Width = 120, Height = 80, Tag = "BanderaLimites" };
                        // Running from the top-left corner to the bottom-right makes the color
                        // change along the diagonal.
                        LinearGradientBrush lgb = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(1, 1) };
                        lgb.GradientStops.Add(new GradientStop(System.Windows.Media.Colors.White, 0.5));
                        // Both stops sit at 0.5, so there is no blend: the background splits
                        // sharply into a white half and a dark half.
                        lgb.GradientStops.Add(new GradientStop(System.Windows.Media.Color.FromRgb(20, 20, 20), 0.5));
                        Grid g3 = new Grid { Background = lgb };
                        // The backing has an alpha of 180 out of 255, so the red text stays
                        // readable over both halves of the split.
                        g3.Children.Add(new TextBlock { Text = "WARNING", Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(180, 0, 0, 0)), Foreground = Brushes.Red, FontWeight = System.Windows.FontWeights.Bold, FontSize = 18, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Padding = new Thickness(4) });
                        v3.Child = g3;
                        AddEl(v3, pos.X - 60, pos.Y - 40);
                        break;
                        
                    case "BanderaRoja":
                        Viewbox v4 = new Viewbox { Width = 120, Height = 80, Tag = "BanderaRoja" };
                        Grid g4 = new Grid { Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 0, 0)) };
                        // The newline breaks the text into two lines, and TextAlignment.Center
                        // centers each line on its own.
                        g4.Children.Add(new TextBlock { Text = "SESSION\nSTOPPED", Foreground = Brushes.White, FontWeight = System.Windows.FontWeights.Bold, FontSize = 18, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextAlignment = TextAlignment.Center });
                        v4.Child = g4;
                        AddEl(v4, pos.X - 60, pos.Y - 40);
                        break;

                    // The DRS and spotter lights pass a short identifier and reuse the tag as the
                    // fourth string instead of a property path.
                    case "DRS_Avail": Fab_Testigo(pos.X - 30, pos.Y - 25, "DRS_A", "DRS_Avail", Brushes.LimeGreen); break;
                    case "DRS_Act": Fab_Testigo(pos.X - 30, pos.Y - 25, "DRS_O", "DRS_Act", Brushes.Cyan); break;
                    case "SpotterIzq": Fab_Testigo(pos.X - 30, pos.Y - 25, "SpotL", "SpotterIzq", Brushes.Orange); break;
                    case "SpotterDer": Fab_Testigo(pos.X - 30, pos.Y - 25, "SpotR", "SpotterDer", Brushes.Orange); break;
                    
                    // Each of these factories receives only the top-left point; its offset is all
                    // that ties it to the pointer.
                    case "RadarProximidad": Fab_Radar(pos.X - 75, pos.Y - 100); break;
                    case "RetrovisorDigital": Fab_Retrovisor(pos.X - 150, pos.Y - 50); break;
                    case "IA_RadioStatus": Fab_IngenieroRadio(pos.X - 30, pos.Y - 25); break;
                    case "IA_Subtitulos": Fab_IngenieroSubtitulos(pos.X - 150, pos.Y - 25); break;
                    case "IA_LiveCoach": Fab_IngenieroCoach(pos.X - 125, pos.Y - 35); break;
                    
                    case "EstresNeumaticos": Fab_EstresNeumaticos(pos.X - 90, pos.Y - 20); break;
                    case "Visual4Ruedas": Fab_4RuedasGrid(pos.X - 140, pos.Y - 100); break;
                    // This entry builds a full layout, so like the other templates it ignores the
                    // drop point.
                    case "PanelIngenieroIA": Gen_P_IngenieroIA(); break;
                    case "Visual4Frenos": Fab_4FrenosGrid(pos.X - 130, pos.Y - 80); break; 
                    case "MapaPistaDinamico": Fab_Mapa(pos.X - 125, pos.Y - 90); break;
                    
                    default:
                        // The first matching test wins, so the order sets the sample:
                        // "SessionTime" is tested before "Time" and gets "00:45:12", "DeltaTime"
                        // hits "Delta" first and gets "+0.234", "FuelMap" hits "Fuel" before "Map"
                        // and gets "55.0", and a tag with no match keeps "000"; Contains here is
                        // case-sensitive.
                        string exampleText = "000";
                        if (tag.Contains("Sector")) exampleText = "25.456";
                        else if (tag.Contains("Delta") || tag.Contains("Gap")) exampleText = "+0.234";
                        else if (tag.Contains("SessionTime")) exampleText = "00:45:12";
                        else if (tag.Contains("Time") || tag.Contains("Predicted") || tag.Contains("TimeOfDay")) exampleText = "01:24.500";
                        else if (tag.Contains("TotalLaps") || tag.Contains("CurrentLap")) exampleText = "15";
                        else if (tag.Contains("Position")) exampleText = "1/24";
                        else if (tag.Contains("Fuel_LitersPerLap") || tag.Contains("Avg")) exampleText = "2.35 L";
                        else if (tag.Contains("Fuel_LitersToFinish")) exampleText = "25.5 L";
                        else if (tag.Contains("Fuel_LitersToAdd")) exampleText = "15.0 L";
                        else if (tag.Contains("Fuel_LapsRemaining")) exampleText = "10.5";
                        else if (tag.Contains("Temp") || tag.Contains("Temperature")) exampleText = "80°C";
                        else if (tag.Contains("Fuel") || tag.Contains("Pressure") || tag.Contains("Wear") || tag.Contains("Bias") || tag.Contains("EngineBraking") || tag.Contains("MGUKMode")) exampleText = "55.0";
                        else if (tag.Contains("Level") || tag.Contains("Map") || tag.Contains("Differential") || tag.Contains("ARB")) exampleText = "3";
                        else if (tag.Contains("TrackGripStatus")) exampleText = "OPTIMUM";
                        
                        // The 120 by 60 element is centered by the offsets of 60 and 30, and the
                        // raw tag is passed along with the sample value.
                        Fab_TextConTitulo(pos.X - 60, pos.Y - 30, exampleText, tag, 120, 60);
                        break;
                }

                // Reached after every case, including the templates and the default branch, so the
                // timer resumes once the new element exists.
                if (estabaActiva) simTimer.Start();
            }
        }
    }
}
