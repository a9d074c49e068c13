/*
 * Turns live telemetry into dashboard text and lamp states, and turns tablet touches into actions.
 * Tags on canvas widgets select either a formatted value, which is written into the widget's large
 * TextBlocks and Labels, or an on/ghost opacity that is applied to the whole subtree. A touch
 * arrives as fractions of the canvas size and is hit-tested against the canvas children from the
 * last-added down. The widget it hits runs its stored action: a key press, a vJoy button pulse, a
 * local HTTP request, or a timed voice-recognition window shown in the engineer widgets. Radar
 * cars and the vertical flag LEDs are drawn from the same shared s-prefixed state fields that the
 * text and lamp methods read.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Linq;
using System.Windows.Input;
using System.Xml.Linq;
using System.Xml.Serialization;
using System.Text.Json;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Net;
using System.IO.Compression;
using System.Speech.Recognition;
using System.Speech.Synthesis;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Win32;
using System.Windows.Shapes;
using System.Threading;
using System.Threading.Tasks;
using vJoyInterfaceWrap;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        #region Procesadores Magnéticos en Tiempo Real
        /// <summary>
        /// Maps a widget tag to display text. Checks run top to bottom and the first match wins, so
        /// their order matters. "PERSONALBEST" is tested before "BESTLAP", and
        /// "SESSIONBESTLIVEDELTA" before the generic "DELTA". "CURRENTLAPTIME" also contains
        /// "CURRENTLAP", so it is caught by the lap-time branch first. A null return means the tag
        /// is not a text tag, and callers can then try other handling. A null tag throws at
        /// ToUpper.
        /// </summary>
        private string ObtenerTextoParaTagCompleto(string tag)
        {
            // Upper-casing makes every comparison below case-insensitive, so "gear" and "Gear"
            // both reach the GEAR branch.
            string t = tag.ToUpper();

            // --- CRONOMETRÍA ---
            if (t.Contains("PERSONALBEST")) return FormatearTiempo(sPB);
            if (t == "BLAP" || t == "VBS" || t.Contains("BESTLAP")) return FormatearTiempo(sBestLap);
            if (t == "LLAP" || t == "VLA" || t.Contains("LASTLAP")) return FormatearTiempo(sLastLap);
            if (t == "CLTV" || t == "VCR" || t == "PLAP" || t == "TIME" || t.Contains("CURRENTLAPTIME") || t.Contains("LAPTIME")) return FormatearTiempo(sLapTime);
            if (t == "VAL" || t == "LPR" || t.Contains("PREDICTED")) return FormatearTiempo(sPred);
            if (t == "DS1" || t.Contains("SECTOR1")) return FormatearTiempo(sSec1);
            if (t == "DS2" || t.Contains("SECTOR2")) return FormatearTiempo(sSec2);
            if (t == "DS3" || t.Contains("SECTOR3")) return FormatearTiempo(sSec3);
            // A negative value already carries its own minus sign, so only zero or above gets a
            // "+". For example, -0.25 gives "-0.250" and 0 gives "+0.000".
            if (t.Contains("SESSIONBESTLIVEDELTA")) return (sSessBestDelta >= 0 ? "+" : "") + sSessBestDelta.ToString("0.000");
            if (t == "DEL" || t == "DELV" || t == "DBOX" || t.Contains("DELTA")) return (sDelta >= 0 ? "+" : "") + sDelta.ToString("0.000");
            if (t.Contains("GAPAHEAD")) return (sGapA >= 0 ? "+" : "") + sGapA.ToString("0.000");
            if (t.Contains("GAPBEHIND")) return (sGapB >= 0 ? "+" : "") + sGapB.ToString("0.000");
            // The hh custom specifier shows only the hours component and drops whole days. For
            // example, 3725 s gives "01:02:05", but 90000 s (25 h) gives "01:00:00". Zero or
            // negative time left shows all zeros.
            if (t == "STIME" || t == "STV" || t == "V5" || t.Contains("SESSIONTIME")) return sTimeLeft > 0 ? TimeSpan.FromSeconds(sTimeLeft).ToString(@"hh\:mm\:ss") : "00:00:00";
            // Seconds since midnight, formatted as hours and minutes. For example, 45000 gives
            // "12:30". Zero or below shows a placeholder.
            if (t == "V4" || t.Contains("TIMEOFDAY")) return sTimeOfDay > 0 ? TimeSpan.FromSeconds(sTimeOfDay).ToString(@"hh\:mm") : "--:--";
            // Shows position over the field size, with "24" used when sCoches is zero or
            // negative. For example, sPos 3 and sCoches 0 give "3/24". Math.Round defaults to
            // rounding halves to even, so 2.5 shows as 2.
            if (t == "POS" || t == "V6" || t.Contains("POSITION")) return Math.Round(sPos) + "/" + (sCoches > 0 ? sCoches.ToString() : "24");
            // Tags containing "CURRENTLAP" together with "TIME" are kept out, so they never show a
            // lap count instead of a time.
            if (t == "LAP" || t == "LAPV" || t == "V7" || (t.Contains("CURRENTLAP") && !t.Contains("TIME"))) return Math.Round(sLap).ToString();
            if (t.Contains("TOTALLAPS")) return Math.Round(sTotalLaps).ToString();

            // --- TELEMETRÍA ---
            if (t == "RPMS" || t == "RPMV" || t.Contains("RPM")) return Math.Round(sRpm).ToString("00000");
            if (t == "SPD" || t == "SPDV" || t.Contains("SPEED") || t.Contains("KMH")) return Math.Round(sSpd).ToString("000");
            // The gear code -1 shows as "R" and 0 as "N". Any other value is shown as its number.
            if (t == "GEAR" || t == "GEARV" || t == "MARCHA") return sGear == -1 ? "R" : (sGear == 0 ? "N" : sGear.ToString());
            // This is a plain substring test, so any tag containing "AIR" anywhere reaches this
            // branch once the checks above have failed.
            if (t == "W1" || t == "V1" || t.Contains("AIR")) return Math.Round(sAirT).ToString() + "°C";
            if (t == "W2" || t == "V2" || t.Contains("TRACKTEMP")) return Math.Round(sTrackT).ToString() + "°C";
            // Always returns the same constant, whatever the telemetry says.
            if (t.Contains("TRACKGRIPSTATUS")) return "OPTIMUM"; // Fallback estable

            // --- COMBUSTIBLE ---
            if (t == "FUEL" || t.Contains("LITERSREMAINING")) return Math.Round(sFuel, 1).ToString("0.0");
            if (t.Contains("LITERSTOADD")) return Math.Round(sFuelAdd, 1).ToString("0.0");
            // Consumption per lap keeps two decimals, so 2.856 gives "2.86".
            if (t == "AVG" || t == "VF5" || t.Contains("LITERSPERLAP")) return Math.Round(sFuelPerLap, 2).ToString("0.00");
            if (t == "LAPS" || t == "VF6" || t.Contains("LAPSREMAINING")) return Math.Round(sFuelLaps, 1).ToString("0.0");
            if (t == "BBV" || t == "MBB" || t.Contains("BRAKEBIAS")) return sBBias.ToString("0.0");
            if (t == "ABSV" || t == "MAB" || t.Contains("ABSLEVEL")) return sAbsLvl.ToString("0");
            if (t == "TCV" || t == "MTC" || t.Contains("TCLEVEL")) return sTcLvl.ToString("0");
            if (t == "TCCV" || t == "MTC2" || t.Contains("TC2")) return sTc2Lvl.ToString("0");
            if (t == "MAPV" || t.Contains("ENGINEMAP")) return sEngMap.ToString("0");
            if (t == "MMG" || t == "ERSV" || t == "ERSMV" || t.Contains("MGUK")) return sMguk.ToString("0");
            // "MIXV" reads the same engine-map value as "MAPV".
            if (t == "MIXV") return sEngMap.ToString("0");
            if (t.Contains("ENGINEBRAKING")) return sEngBrk.ToString("0");
            // Anti-roll bar and differential tags always display "0".
            if (t.Contains("ARBFRONT") || t.Contains("ARBREAR") || t.Contains("DIFFERENTIAL")) return "0";

            // --- NEUMÁTICOS ---
            if (t == "TPFL" || t.Contains("PRESSUREFRONTLEFT")) return sPsiFL.ToString("0.0");
            if (t == "TPFR" || t.Contains("PRESSUREFRONTRIGHT")) return sPsiFR.ToString("0.0");
            if (t == "TPRL" || t.Contains("PRESSUREREARLEFT")) return sPsiRL.ToString("0.0");
            if (t == "TPRR" || t.Contains("PRESSUREREARRIGHT")) return sPsiRR.ToString("0.0");
            if (t == "BFL" || t.Contains("BRAKETEMPERATUREFRONTLEFT") || t.Contains("BRAKETEMPFRONTLEFT")) return Math.Round(sBrakeFL) + "°";
            if (t == "BFR" || t.Contains("BRAKETEMPERATUREFRONTRIGHT") || t.Contains("BRAKETEMPFRONTRIGHT")) return Math.Round(sBrakeFR) + "°";
            if (t == "BRL" || t.Contains("BRAKETEMPERATUREREARLEFT") || t.Contains("BRAKETEMPREARLEFT")) return Math.Round(sBrakeRL) + "°";
            if (t == "BRR" || t.Contains("BRAKETEMPERATUREREARRIGHT") || t.Contains("BRAKETEMPREARRIGHT")) return Math.Round(sBrakeRR) + "°";
            if (t == "TFL" || t == "TFLV" || t.Contains("TEMPERATUREFRONTLEFT") || t.Contains("TYRETEMPFRONTLEFT")) return Math.Round(sTireFL) + "°";
            if (t == "TFR" || t == "TFRV" || t.Contains("TEMPERATUREFRONTRIGHT") || t.Contains("TYRETEMPFRONTRIGHT")) return Math.Round(sTireFR) + "°";
            if (t == "TRL" || t == "TRLV" || t.Contains("TEMPERATUREREARLEFT") || t.Contains("TYRETEMPREARLEFT")) return Math.Round(sTireRL) + "°";
            if (t == "TRR" || t == "TRRV" || t.Contains("TEMPERATUREREARRIGHT") || t.Contains("TYRETEMPREARRIGHT")) return Math.Round(sTireRR) + "°";
            // Wear is rounded to a whole number and a percent sign is added, so 87.6 gives "88%".
            if (t.Contains("WEARFRONTLEFT")) return Math.Round(sWearFL) + "%";
            if (t.Contains("WEARFRONTRIGHT")) return Math.Round(sWearFR) + "%";
            if (t.Contains("WEARREARLEFT")) return Math.Round(sWearRL) + "%";
            if (t.Contains("WEARREARRIGHT")) return Math.Round(sWearRR) + "%";

            // No branch matched this tag.
            return null;
        }

        /// <summary>
        /// Walks the visual tree depth-first and writes the same text into every TextBlock with a
        /// font size above 12 and into every Label below obj. Small TextBlocks (12 or less) are
        /// left alone and not descended into, so captions and unit labels in a widget keep their
        /// static text. Writes happen only when the value differs, which avoids needless property
        /// changes on every refresh.
        /// </summary>
        private void ActualizarTextosRecursivos(DependencyObject obj, string texto)
        {
            if (obj == null) return;

            if (obj is TextBlock txt)
            {
                if (txt.FontSize <= 12) return; // PROTECCIÓN ANTI-CLON
                if (txt.Text != texto) txt.Text = texto;
            }
            else if (obj is Label lbl)
            {
                if (lbl.Content?.ToString() != texto) lbl.Content = texto;
            }

            // Recursion continues through containers and into a Label's templated children, so
            // nested panels inside a Viewbox are reached.
            int childCount = VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < childCount; i++)
            {
                ActualizarTextosRecursivos(VisualTreeHelper.GetChild(obj, i), texto);
            }
        }

        /// <summary>
        /// Decides whether a lamp or flag widget is lit and sets its opacity. Unlike the text
        /// mapper, tags are matched case-sensitively and are not upper-cased. The first branch that
        /// matches wins. A tag matching no branch leaves the widget's opacity untouched. State
        /// fields count as on only when they equal exactly 1.
        /// </summary>
        private void ProcesarTestigoCompleto(FrameworkElement fe, string tag)
        {
            bool coincide = false;
            bool estaEncendido = false;

            // --- TESTIGOS DE ESTADO: ABS, TC, Pit, Luces, Direccionales, Limpiaparabrisas, Ignición ---
            if (tag.Contains("ABSActive") || tag == "ABS")
            {
                coincide = true;
                estaEncendido = sAbsAct == 1;
            }
            else if (tag.Contains("TCActive") || tag == "TC")
            {
                coincide = true;
                estaEncendido = sTcAct == 1;
            }
            else if (tag.Contains("PitLimiter") || tag == "PitV")
            {
                coincide = true;
                estaEncendido = sPit == 1;
            }
            else if (tag.Contains("HeadlightsOn") || tag == "LuzCruce")
            {
                coincide = true;
                estaEncendido = sHL == 1;
            }
            else if (tag.Contains("HighBeamsOn") || tag == "LuzLarga")
            {
                coincide = true;
                estaEncendido = sHB == 1;
            }
            else if (tag.Contains("LeftIndicator") || tag == "IntermitenteIzq")
            {
                coincide = true;
                estaEncendido = sIndL == 1;
            }
            else if (tag.Contains("RightIndicator") || tag == "IntermitenteDer")
            {
                coincide = true;
                estaEncendido = sIndR == 1;
            }
            else if (tag.Contains("Hazards"))
            {
                coincide = true;
                estaEncendido = sHaz == 1;
            }
            else if (tag.Contains("Wipers"))
            {
                coincide = true;
                estaEncendido = sWip == 1;
            }
            else if (tag.Contains("Ignition"))
            {
                coincide = true;
                estaEncendido = sIgn == 1;
            }

            // --- TESTIGOS DE AVISO: Temperatura, Combustible, Aceite, Frenos, Presiones, Batería ---
            else if (tag.Contains("WaterTemp"))
            {
                coincide = true;
                // The comparison is strictly greater, so 105 is still off and 105.1 lights the
                // lamp.
                estaEncendido = sWaterT > 105;
            }
            else if (tag.Contains("LowFuel"))
            {
                coincide = true;
                // Below 5 lights the lamp, so 4.2 lights it and 5.0 leaves it ghosted.
                estaEncendido = sFuel < 5;
            }
            else if (tag.Contains("OilPressureWarning") || tag.Contains("Aceite"))
            {
                coincide = true;
                estaEncendido = sOilT > 120;
            }
            else if (tag.Contains("BrakeWarning"))
            {
                coincide = true;
                // Only the two front brake temperatures are compared against 750.
                estaEncendido = sBrakeFL > 750 || sBrakeFR > 750;
            }
            else if (tag.Contains("TireWarning"))
            {
                coincide = true;
                // Only the front pressures are checked. Either one below 24 lights the lamp.
                estaEncendido = sPsiFL < 24 || sPsiFR < 24;
            }
            else if (tag.Contains("BatteryWarning") || tag.Contains("Bateria"))
            {
                coincide = true;
                // Lit only when ignition is off and speed is exactly zero.
                estaEncendido = (sIgn == 0 && sSpd == 0);
            }

            // --- SPOTTER ---
            else if (tag == "SpotterIzq")
            {
                coincide = true;
                estaEncendido = sSpotL == 1;
            }
            else if (tag == "SpotterDer")
            {
                coincide = true;
                estaEncendido = sSpotR == 1;
            }

            // --- BANDERAS INTELIGENTES ---
            else if (tag == "YellowFlag")
            {
                coincide = true;
                estaEncendido = sFY == 1;
            }
            else if (tag == "BlueFlag")
            {
                coincide = true;
                estaEncendido = sFB == 1;
            }
            else if (tag == "GreenFlag")
            {
                coincide = true;
                estaEncendido = sFG == 1;
            }
            else if (tag == "WhiteFlag")
            {
                coincide = true;
                estaEncendido = sFW == 1;
            }
            else if (tag == "BlackFlag")
            {
                coincide = true;
                estaEncendido = sFBlk == 1;
            }
            else if (tag == "BanderaDanos" || tag == "BanderaCuadros" || tag == "BanderaLimites" || tag == "BanderaRoja" || tag == "DRS_Avail" || tag == "DRS_Act")
            {
                // These tags are recognised but always shown unlit. The Bandera tags end at
                // opacity 0. The DRS tags contain neither "Flag" nor "Bandera", so they sit at the
                // 0.35 ghost level.
                coincide = true;
                estaEncendido = false;
            }

            if (coincide)
            {
                // Unlit flags vanish completely, while unlit lamps stay faintly visible. For
                // example, "BlueFlag" off gives 0.0 and "TC" off gives 0.35.
                double opGhost = (tag.Contains("Flag") || tag.Contains("Bandera")) ? 0.0 : 0.35;
                ActualizarOpacidadRecursiva(fe, estaEncendido ? 1.0 : opGhost);
            }
        }

        /// <summary>
        /// Sets the same opacity on every FrameworkElement in the subtree, not only the root. WPF
        /// multiplies opacity down the tree, so a child at 0.35 under a parent at 0.35 renders at
        /// about 0.12. Lit elements at 1.0 are unaffected by this.
        /// </summary>
        private void ActualizarOpacidadRecursiva(DependencyObject obj, double opacidad)
        {
            if (obj == null) return;
            if (obj is FrameworkElement fe && fe.Opacity != opacidad) fe.Opacity = opacidad;

            int childCount = VisualTreeHelper.GetChildrenCount(obj);
            for (int i = 0; i < childCount; i++)
            {
                ActualizarOpacidadRecursiva(VisualTreeHelper.GetChild(obj, i), opacidad);
            }
        }
        #endregion

        #region Canal Seguro de Tablet y Botones Reales
        /// <summary>
        /// Runs a touched widget's action. First it flashes the widget's indicator if it is a
        /// push-button widget. Then it checks for the "RADIO" command, and then dispatches on
        /// tipoAccion: 1 is a key press, 2 is a vJoy button, and 3 is an HTTP trigger. Any other
        /// type does nothing after the flash. A blank command returns early unless the type is 0,
        /// so a widget with no registered action gets only the animation.
        /// </summary>
        public void EjecutarAccionBotonTactil(FrameworkElement botonTocado, string comando, int tipoAccion)
        {
            // 1. ANIMACIÓN VISUAL DEL PULSADOR
            try
            {
                // The first Border exactly 16 wide inside the Viewbox's Grid is treated as the
                // indicator light. It is set to full opacity and then dimmed to 0.3 after 200 ms.
                if (botonTocado != null && botonTocado.Tag?.ToString() == "BotonTactil_Pulsador")
                {
                    if (botonTocado is Viewbox vb && vb.Child is Grid g)
                    {
                        foreach (var ch in g.Children)
                        {
                            if (ch is Border b && b.Width == 16)
                            {
                                b.Opacity = 1.0;
                                // The delay continuation runs on a thread-pool thread, so the
                                // Border is changed through the Dispatcher, because WPF elements
                                // are owned by the UI thread.
                                _ = Task.Delay(200).ContinueWith(_ => Application.Current.Dispatcher.Invoke(() => b.Opacity = 0.3));
                                break;
                            }
                        }
                    }
                }
            }
            catch { }

            // ACCIÓN DE DIRECTO DE HARDWARE
            if (string.IsNullOrWhiteSpace(comando) && tipoAccion != 0) return;

            // Any exception from the actions below is swallowed, so a failing command never breaks
            // touch handling.
            try
            {
                // "RADIO" is matched case-insensitively, whatever tipoAccion is. It toggles voice
                // listening and returns without reaching the switch.
                if (!string.IsNullOrWhiteSpace(comando) && comando.ToUpper() == "RADIO")
                {
                    if (reconocedorVoz != null)
                    {
                        // A press while already listening only requests a stop and does not start
                        // a second recognition.
                        if (escuchandoRadio)
                        {
                            try { reconocedorVoz.RecognizeAsyncStop(); } catch { }
                        }
                        else
                        {
                            escuchandoRadio = true;
                            CambiarColorTestigoMicro(true);
                            ActualizarWidgetIngenieroUI("ESCUCHANDO...");

                            try
                            {
                                // Single mode ends recognition after one phrase. The 5000 ms timer
                                // below stops recognition if it is still flagged as listening
                                // after that time.
                                reconocedorVoz.RecognizeAsync(RecognizeMode.Single);
                                _ = Task.Delay(5000).ContinueWith(_ => {
                                    Application.Current.Dispatcher.Invoke(() => {
                                        if (escuchandoRadio)
                                        {
                                            try { reconocedorVoz.RecognizeAsyncStop(); } catch { }
                                        }
                                    });
                                });
                            }
                            catch
                            {
                                // If starting recognition throws, the flag and the microphone lamp
                                // are reset so the next press can try again.
                                escuchandoRadio = false;
                                CambiarColorTestigoMicro(false);
                            }
                        }
                    }
                    return;
                }

                switch (tipoAccion)
                {
                    case 1: // TECLADO
                        // The first character, upper-cased, is used directly as a Windows
                        // virtual-key code. This lines up for A–Z and 0–9, so "w" becomes 'W'
                        // (0x57). A blank command never gets here because of the early return.
                        char letra = char.ToUpper(comando[0]);
                        byte vk = (byte)letra;
                        // A flag of 0 sends key-down and 0x0002 (KEYEVENTF_KEYUP) sends key-up.
                        // The 50 ms Sleep between them blocks the calling thread.
                        keybd_event(vk, 0, 0x0000, 0);
                        System.Threading.Thread.Sleep(50);
                        keybd_event(vk, 0, 0x0002, 0);
                        break;

                    case 2: // HARDWARE VJOY
                        if (!vJoyIniciado)
                        {
                            Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show("ERROR 1: vJoy no está iniciado."));
                        }
                        else
                        {
                            // The command must be an unsigned number. For example, "5" presses
                            // button 5, while "A" shows error 2.
                            if (uint.TryParse(comando, out uint numeroBoton))
                            {
                                try
                                {
                                    joystick.SetBtn(true, id_joystick, numeroBoton);
                                    // The release is sent 50 ms later from a thread-pool
                                    // continuation, which makes a short button pulse.
                                    _ = Task.Delay(50).ContinueWith(_ => joystick.SetBtn(false, id_joystick, numeroBoton));
                                }
                                catch (Exception ex) { Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show("ERROR 3: Fallo vJoy.\nDetalle: " + ex.Message)); }
                            }
                            else { Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show("ERROR 2: El comando debe ser un número.")); }
                        }
                        break;

                    case 3: // HTTP
                        // Runs as fire-and-forget on the thread pool, so the touch is not held up
                        // by the request, and any failure is ignored. The command is appended to
                        // the query as is, so the caller must already have escaped any characters
                        // that need URL escaping.
                        _ = Task.Run(() =>
                        {
                            try
                            {
                                using (WebClient wc = new WebClient())
                                {
                                    wc.DownloadString("http://localhost:8888/api/triggeraction?name=" + comando);
                                }
                            }
                            catch { }
                        });
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// Coordinates arrive as fractions of the canvas size. For example, (0.5, 0.25) on a
        /// 1280×720 canvas gives (640, 180). Children are scanned from last to first, so by default
        /// the element drawn on top wins. Only the first hit is handled. A touch that misses
        /// everything does nothing.
        /// </summary>
        public void ProcesarToqueDesdeTablet(double xRelativo, double yRelativo)
        {
            try
            {
                double xAbsoluta = xRelativo * LienzoDashboard.RenderSize.Width;
                double yAbsoluta = yRelativo * LienzoDashboard.RenderSize.Height;
                Point puntoToque = new Point(xAbsoluta, yAbsoluta);

                for (int i = LienzoDashboard.Children.Count - 1; i >= 0; i--)
                {
                    if (LienzoDashboard.Children[i] is FrameworkElement fe)
                    {
                        double left = Canvas.GetLeft(fe);
                        double top = Canvas.GetTop(fe);
                        // An unset Canvas.Left or Canvas.Top reads as NaN and is treated as 0.
                        if (double.IsNaN(left)) left = 0;
                        if (double.IsNaN(top)) top = 0;

                        // Falls back to the declared size before layout. If both the actual and
                        // declared width are unusable (0 and NaN), the bounds comparison is false
                        // and the element can never be hit. Transforms on the element are not
                        // taken into account, and the edges count as inside.
                        double w = fe.ActualWidth > 0 ? fe.ActualWidth : fe.Width;
                        double h = fe.ActualHeight > 0 ? fe.ActualHeight : fe.Height;

                        if (puntoToque.X >= left && puntoToque.X <= left + w &&
                            puntoToque.Y >= top && puntoToque.Y <= top + h)
                        {
                            // Actions are looked up by element reference. An element with no entry
                            // runs with an empty command and type 0.
                            string cmd = dicAcciones.ContainsKey(fe) ? dicAcciones[fe].Comando : "";
                            int tipo = dicAcciones.ContainsKey(fe) ? dicAcciones[fe].Tipo : 0;

                            EjecutarAccionBotonTactil(fe, cmd, tipo);
                            break;
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes an engineer message into every top-level canvas widget whose tag names an AI,
        /// subtitle or coach widget, skipping RadioStatus widgets. A Viewbox is unwrapped to its
        /// Grid. TextBlocks sitting directly in the Grid are always overwritten. Inside a
        /// StackPanel, only bold TextBlocks or those with a font size above 11 are overwritten, so
        /// small captions keep their text. Elements nested any deeper are not reached.
        /// </summary>
        private void ActualizarWidgetIngenieroUI(string textoMensaje)
        {
            foreach (UIElement elemento in LienzoDashboard.Children)
            {
                if (elemento is FrameworkElement fe && !string.IsNullOrEmpty(fe.Tag?.ToString()))
                {
                    string tag = fe.Tag.ToString();
                    if (tag.Contains("FENSAVEX_AI") || tag.Contains("Subtitles") || tag.Contains("LiveCoach") || tag.Contains("IA_"))
                    {
                        if (tag.Contains("RadioStatus")) continue;

                        FrameworkElement contenido = fe is Viewbox vb ? vb.Child as FrameworkElement : fe;
                        if (contenido is Grid gridContainer && gridContainer.Children.Count > 0)
                        {
                            foreach (UIElement child in gridContainer.Children)
                            {
                                if (child is StackPanel stack)
                                {
                                    foreach (object obj in stack.Children)
                                    {
                                        if (obj is TextBlock txt)
                                        {
                                            if (txt.FontSize > 11 || txt.FontWeight == FontWeights.Bold)
                                            {
                                                txt.Text = textoMensaje;
                                            }
                                        }
                                    }
                                }
                                else if (child is TextBlock txt)
                                {
                                    txt.Text = textoMensaje;
                                }
                            }
                        }
                    }
                }
            }
        }
        #endregion
        #region Motores de Renderizado Vectorial y Diferencial de Radar / Banderas
        /// <summary>
        /// Expects a Viewbox holding a Grid whose fourth child is the radar Canvas. Anything else
        /// is silently skipped. The player's car sits at (103, 94) in canvas units, and each
        /// telemetry unit maps to 3.5 canvas units.
        /// </summary>
        private void ActualizarRadarHelicorsa(FrameworkElement fe)
        {
            try
            {
                if (fe is Viewbox vb && vb.Child is Grid grid && grid.Children.Count > 3)
                {
                    if (grid.Children[3] is Canvas radarCanvas)
                    {
                        double centroX = 103.0;
                        double centroY = 94.0;
                        double escala = 3.5;

                        ActualizarCocheRadar(radarCanvas, "RivalRadar_1", sRadarC1, sRadX1, sRadY1, centroX, centroY, escala);
                        ActualizarCocheRadar(radarCanvas, "RivalRadar_2", sRadarC2, sRadX2, sRadY2, centroX, centroY, escala);
                        ActualizarCocheRadar(radarCanvas, "RivalRadar_3", sRadarC3, sRadX3, sRadY3, centroX, centroY, escala);
                        ActualizarCocheRadar(radarCanvas, "RivalRadar_4", sRadarC4, sRadX4, sRadY4, centroX, centroY, escala);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Finds the first child tagged tagCoche and shows it only when activo is 1. X grows to the
        /// right, and Y is subtracted because canvas Y grows downward. For example, (2, -4) places
        /// the car at left 110 and top 108. This sets the car's top-left corner, not its centre.
        /// </summary>
        private void ActualizarCocheRadar(Canvas cv, string tagCoche, int activo, double posX, double posY, double centroX, double centroY, double escala)
        {
            foreach (UIElement child in cv.Children)
            {
                if (child is FrameworkElement carroRect && carroRect.Tag?.ToString() == tagCoche)
                {
                    if (activo == 1)
                    {
                        carroRect.Opacity = 1.0;
                        Canvas.SetLeft(carroRect, centroX + (posX * escala));
                        Canvas.SetTop(carroRect, centroY - (posY * escala));
                    }
                    else
                    {
                        carroRect.Opacity = 0.0;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Builds the vertical flag LED widget. Grid child 0 is a transparent background, and child
        /// 1 is a StackPanel of three dim white 24 px bulbs. ActualizarLedBanderasVertical depends
        /// on this exact child order.
        /// </summary>
        private void Fab_LedBanderasVertical(double x, double y)
        {
            Viewbox vb = new Viewbox() { Width = 50, Height = 120, Tag = "LedBanderasVertical", Stretch = Stretch.Fill };
            Grid grid = new Grid() { Width = 50, Height = 120 };
            grid.Children.Add(new Border() { Background = Brushes.Transparent });
            StackPanel sp = new StackPanel() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            for (int i = 0; i < 3; i++)
            {
                Ellipse e = new Ellipse() { Width = 24, Height = 24, Fill = Brushes.White, Margin = new Thickness(0, 4, 0, 4), Opacity = 0.15, Tag = "LedBulb" };
                sp.Children.Add(e);
            }
            grid.Children.Add(sp);
            vb.Child = grid;
            AddEl(vb, x, y);
        }

        /// <summary>
        /// Picks one flag colour by priority: black, then yellow, blue, green and white. The first
        /// flag set wins, so black with yellow shows OrangeRed. An active flag pulses with sTick:
        /// ticks 0–4 of every 10 are bright (1.0) and ticks 5–9 are dim (0.3). With no flag, every
        /// bulb goes back to white at 0.15.
        /// </summary>
        private void ActualizarLedBanderasVertical(FrameworkElement fe)
        {
            try
            {
                bool activa = false;
                Brush colorBandera = Brushes.White;

                if (sFBlk == 1) { colorBandera = Brushes.OrangeRed; activa = true; }
                else if (sFY == 1) { colorBandera = Brushes.Yellow; activa = true; }
                else if (sFB == 1) { colorBandera = Brushes.DodgerBlue; activa = true; }
                else if (sFG == 1) { colorBandera = Brushes.LimeGreen; activa = true; }
                else if (sFW == 1) { colorBandera = Brushes.White; activa = true; }

                if (fe is Viewbox vb && vb.Child is Grid grid && grid.Children.Count > 1 && grid.Children[1] is StackPanel sp)
                {
                    double opPulse = activa ? (sTick % 10 < 5 ? 1.0 : 0.3) : 0.15;
                    Brush bFinal = activa ? colorBandera : Brushes.White;

                    foreach (UIElement child in sp.Children)
                    {
                        if (child is Ellipse bulb)
                        {
                            // Each property is written only when it changes, which avoids
                            // redundant updates on every tick.
                            if (bulb.Opacity != opPulse) bulb.Opacity = opPulse;
                            if (activa && bulb.Fill != bFinal) bulb.Fill = bFinal;
                            if (!activa && bulb.Fill != Brushes.White) bulb.Fill = Brushes.White;
                        }
                    }
                }
            }
            catch { }
        }
        #endregion
    }
}
