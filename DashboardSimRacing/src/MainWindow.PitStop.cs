/*
 * Builds and drives a full-screen pit-stop overlay drawn over the dashboard canvas.
 * ActualizarPantallaPitStopCamaleonIA is the repeated entry point: it reads the F8 key and the pit
 * flag, decides whether the overlay should be visible, and on each visible call rewrites the
 * timers, speed state, fuel, tyre, temperature and setup readouts from the s-prefixed telemetry
 * fields, with fixed fallback values where telemetry is missing. On the first showing it calls
 * CrearPantallaPitStopCamaleonIA once, which builds the Viewbox and stores the TextBlocks and
 * Borders the update writes to in fields. OcultarPantallaPitStopCamaleonIA takes the overlay off
 * the canvas and zeroes the shared timers, but keeps the built panel so a later entry reuses it.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using Microsoft.Win32;
using Forms = System.Windows.Forms;
using MediaColor = System.Windows.Media.Color;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the overlay tree once and assigns every pit field that the update later writes
        /// to, so it must run before the first update that touches those fields. The layout is
        /// absolute: a fixed 800x480 grid with each block placed by margins.
        /// </summary>
        private void CrearPantallaPitStopCamaleonIA()
        {
            // These brushes are local to the build, so the colours the update applies later come
            // from its own brushes, not from these.
            Brush cyanNeon = new SolidColorBrush(MediaColor.FromRgb(0, 229, 255));
            Brush greenNeon = new SolidColorBrush(MediaColor.FromRgb(0, 230, 118));
            Brush redNeon = new SolidColorBrush(MediaColor.FromRgb(255, 42, 85));
            Brush amberNeon = new SolidColorBrush(MediaColor.FromRgb(255, 196, 0));
            Brush textWhite = new SolidColorBrush(MediaColor.FromRgb(242, 246, 250));
            Brush textGray = new SolidColorBrush(MediaColor.FromRgb(140, 155, 175));
            Brush borderLine = new SolidColorBrush(MediaColor.FromRgb(42, 58, 82));

            // Returns a new gradient on each call, so each of the three columns gets its own brush
            // instance.
            LinearGradientBrush CrearFondoModulo()
            {
                LinearGradientBrush grad = new LinearGradientBrush { StartPoint = new System.Windows.Point(0, 0), EndPoint = new System.Windows.Point(0, 1) };
                grad.GradientStops.Add(new GradientStop(MediaColor.FromRgb(18, 25, 36), 0.0));
                grad.GradientStops.Add(new GradientStop(MediaColor.FromRgb(10, 14, 21), 1.0));
                return grad;
            }


            // Repeated calls return here, so the Viewbox, the field references and the timer are
            // only created while the panel field is still null.
            if (panelPitStopOverlayIA != null) return;

            // The Viewbox takes the canvas size, or 800x480 if the canvas has no positive size.
            // With Stretch.Fill the fixed 800x480 grid is scaled to that size, and the aspect
            // ratio is not kept.
            panelPitStopOverlayIA = new Viewbox
            {
                Width = LienzoDashboard.Width > 0 ? LienzoDashboard.Width : 800,
                Height = LienzoDashboard.Height > 0 ? LienzoDashboard.Height : 480,
                Stretch = Stretch.Fill,
                Tag = "IAG_PitStopOverlay"
            };

            // All child positions below are in these 800x480 units, whatever the real canvas size.
            // The alpha of 248 leaves the dashboard underneath very slightly visible.
            Grid mainGrid = new Grid 
            { 
                Width = 800, 
                Height = 480, 
                Background = new SolidColorBrush(MediaColor.FromArgb(248, 6, 9, 14)) // Overlay oscuro elegante
            };

            // 1. CABECERA SUPERIOR
            pitHeaderBorder = new Border
            {
                Width = 780, Height = 56,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 8, 0, 0),
                Background = new SolidColorBrush(MediaColor.FromRgb(28, 22, 8)),
                BorderBrush = amberNeon,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(14, 6, 14, 6)
            };
            // The title, speed box and timers all share this grid's single cell and are separated
            // only by their left, centre and right alignment.
            Grid headerGrid = new Grid();
            
            StackPanel titlePanel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
            pitTxtBanner = new TextBlock { Text = "⚠️ PIT LANE MODE ACTIVE // ASISTENTE DE PARADA EN BOX [F8]", Foreground = amberNeon, FontSize = 13, FontWeight = FontWeights.Bold };
            titlePanel.Children.Add(pitTxtBanner);
            titlePanel.Children.Add(new TextBlock { Text = "PANTALLA CAMALEÓNICA AUTOMÁTICA • SE OCULTA SOLA AL SALIR A PISTA", Foreground = textGray, FontSize = 8.5, FontWeight = FontWeights.SemiBold });
            headerGrid.Children.Add(titlePanel);

            // The centre alignment plus an 80-unit left margin moves the speed box right of true
            // centre, which keeps it clear of the left-aligned title.
            pitSpeedBox = new Border
            {
                Width = 175, Height = 42,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(80, 0, 0, 0),
                Background = new SolidColorBrush(MediaColor.FromRgb(10, 28, 20)),
                BorderBrush = greenNeon,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(6)
            };
            StackPanel speedPanel = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // The starting texts here and in the later readouts are placeholders. The update runs
            // in the same call that first shows the panel, so they are overwritten before the
            // panel is drawn with data.
            pitTxtVel = new TextBlock { Text = "58 KM/H", Foreground = textWhite, FontSize = 16, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            pitTxtVelEstado = new TextBlock { Text = "✔ LÍMITE PIT OK (MAX 60)", Foreground = greenNeon, FontSize = 8, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            speedPanel.Children.Add(pitTxtVel);
            speedPanel.Children.Add(pitTxtVelEstado);
            pitSpeedBox.Child = speedPanel;
            headerGrid.Children.Add(pitSpeedBox);

            // Each out argument assigns the timer TextBlock field the update writes the lap and
            // stop seconds into.
            StackPanel timersPanel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            timersPanel.Children.Add(CrearFilaDeDatosCarreraIA("TIEMPO PIT LANE", out pitTxtCronoLane, cyanNeon, textGray, textWhite));
            timersPanel.Children.Add(CrearFilaDeDatosCarreraIA("PARADO EN BOX", out pitTxtCronoStop, amberNeon, textGray, textWhite));
            headerGrid.Children.Add(timersPanel);
            pitHeaderBorder.Child = headerGrid;
            mainGrid.Children.Add(pitHeaderBorder);

            // 2. COLUMNA COMBUSTIBLE Y ESTRATEGIA
            Border colFuelBorder = new Border
            {
                Width = 246, Height = 398,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(10, 72, 0, 0),
                Background = CrearFondoModulo(),
                BorderBrush = borderLine,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10)
            };
            // The column starts 72 units from the top, just below the header (8 margin + 56 height
            // + 8 gap). Its height of 398 ends at 470, which leaves a 10-unit bottom edge.
            StackPanel colFuelPanel = new StackPanel();
            colFuelPanel.Children.Add(new TextBlock { Text = "⛽ ESTRATEGIA DE REPOSTAJE IA", Foreground = cyanNeon, FontSize = 10.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });

            // Highlighted box for the litres to add. Its text and colour are switched by the
            // update depending on whether any fuel is needed.
            Border liqAddBorder = new Border 
            { 
                Background = new SolidColorBrush(MediaColor.FromRgb(10, 26, 20)), 
                BorderBrush = greenNeon, 
                BorderThickness = new Thickness(1.5), 
                CornerRadius = new CornerRadius(6), 
                Padding = new Thickness(10, 10, 10, 10),
                Margin = new Thickness(0, 0, 0, 10)
            };
            StackPanel liqAddPanel = new StackPanel();
            liqAddPanel.Children.Add(new TextBlock { Text = "COMBUSTIBLE EXACTO A AÑADIR", Foreground = textGray, FontSize = 8.5, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center });
            pitTxtLitrosAdd = new TextBlock { Text = "+28.5 L", Foreground = greenNeon, FontSize = 34, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 2) };
            liqAddPanel.Children.Add(pitTxtLitrosAdd);
            pitTxtLitrosSub = new TextBlock { Text = "Incluye +1.5 L de reserva de seguridad IA", Foreground = textWhite, FontSize = 8.5, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
            liqAddPanel.Children.Add(pitTxtLitrosSub);
            liqAddBorder.Child = liqAddPanel;
            colFuelPanel.Children.Add(liqAddBorder);

            // The same label/value row builder is reused for the mechanical column. Each out
            // argument receives the value TextBlock for that row.
            colFuelPanel.Children.Add(CrearFilaPerfilPiCamo("EN TANQUE AHORA", "14.2 L", out pitTxtTanque, textGray, textWhite));
            colFuelPanel.Children.Add(CrearFilaPerfilPiCamo("CONSUMO POR VUELTA", "2.60 L", out pitTxtConsumo, textGray, textWhite));
            colFuelPanel.Children.Add(CrearFilaPerfilPiCamo("VUELTAS EN TANQUE", "5.5 Vueltas", out pitTxtAutonomia, textGray, textWhite));

            Border veredictoFuelBorder = new Border
            {
                Background = new SolidColorBrush(MediaColor.FromRgb(12, 20, 32)),
                BorderBrush = cyanNeon,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(8, 8, 8, 8),
                Margin = new Thickness(0, 4, 0, 0)
            };
            // The update never rewrites this verdict, so it always shows this fixed text.
            pitTxtFuelVeredicto = new TextBlock { Text = "💡 ORDEN DE BOX: Repostar para completar el stint sin ahorro de mapa.", Foreground = cyanNeon, FontSize = 9, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            veredictoFuelBorder.Child = pitTxtFuelVeredicto;
            colFuelPanel.Children.Add(veredictoFuelBorder);

            colFuelBorder.Child = colFuelPanel;
            mainGrid.Children.Add(colFuelBorder);

            // 3. COLUMNA NEUMÁTICOS
            Border colTiresBorder = new Border
            {
                Width = 272, Height = 398,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(264, 72, 0, 0),
                Background = CrearFondoModulo(),
                BorderBrush = borderLine,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10)
            };
            StackPanel colTiresPanel = new StackPanel();
            colTiresPanel.Children.Add(new TextBlock { Text = "🛞 CORRECCIÓN DE PRESIONES Y DESGASTE", Foreground = cyanNeon, FontSize = 10.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });

            // A UniformGrid fills its cells row by row, so the front wheels take the top row and
            // the rear wheels the bottom row, in FL, FR, RL, RR order.
            UniformGrid wheelsGrid = new UniformGrid { Rows = 2, Columns = 2, Height = 290, Margin = new Thickness(0, 0, 0, 10) };
            wheelsGrid.Children.Add(CrearTarjetaNeumaticoIA("FL • DEL. IZQUIERDA", out pitTxtRuedaFL, out pitTxtAjFL, out pitTxtWearFL, out pitBarWearFL, textGray, textWhite, amberNeon, greenNeon));
            wheelsGrid.Children.Add(CrearTarjetaNeumaticoIA("FR • DEL. DERECHA", out pitTxtRuedaFR, out pitTxtAjFR, out pitTxtWearFR, out pitBarWearFR, textGray, textWhite, amberNeon, greenNeon));
            wheelsGrid.Children.Add(CrearTarjetaNeumaticoIA("RL • TRAS. IZQUIERDA", out pitTxtRuedaRL, out pitTxtAjRL, out pitTxtWearRL, out pitBarWearRL, textGray, textWhite, amberNeon, greenNeon));
            wheelsGrid.Children.Add(CrearTarjetaNeumaticoIA("RR • TRAS. DERECHA", out pitTxtRuedaRR, out pitTxtAjRR, out pitTxtWearRR, out pitBarWearRR, textGray, textWhite, amberNeon, greenNeon));
            colTiresPanel.Children.Add(wheelsGrid);

            Border compuestoBorder = new Border
            {
                Background = new SolidColorBrush(MediaColor.FromRgb(10, 26, 20)),
                BorderBrush = greenNeon,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(8, 8, 8, 8)
            };
            // Replaced on each update by a verdict based on the most worn tyre.
            pitTxtCompuestoVeredicto = new TextBlock { Text = "✔ RECOMENDACIÓN DE GOMAS: Vida media > 75%. Puedes mantener neumáticos si buscas ganar posición en box.", Foreground = greenNeon, FontSize = 8.8, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            compuestoBorder.Child = pitTxtCompuestoVeredicto;
            colTiresPanel.Children.Add(compuestoBorder);

            colTiresBorder.Child = colTiresPanel;
            mainGrid.Children.Add(colTiresBorder);

            // 4. COLUMNA MECÁNICA Y SETUP
            Border colMechBorder = new Border
            {
                Width = 246, Height = 398,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(544, 72, 0, 0),
                Background = CrearFondoModulo(),
                BorderBrush = borderLine,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 10, 12, 10)
            };
            StackPanel colMechPanel = new StackPanel();
            colMechPanel.Children.Add(new TextBlock { Text = "🛠️ CHEQUEO MECÁNICO & SALIDA", Foreground = cyanNeon, FontSize = 10.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 8) });
            
            // The mechanical rows are built with the fuel-row helper too, only for their layout.
            // Their values come from temperatures and setup fields in the update.
            colMechPanel.Children.Add(CrearFilaPerfilPiCamo("TEMP. AGUA MOTOR", "91°C (OK)", out pitTxtTempAgua, textGray, textWhite));
            colMechPanel.Children.Add(CrearFilaPerfilPiCamo("TEMP. ACEITE MOTOR", "102°C (OK)", out pitTxtTempAceite, textGray, textWhite));
            colMechPanel.Children.Add(CrearFilaPerfilPiCamo("PICOS TEMP. FRENOS", "590°C (ÓPTIMO)", out pitTxtTempFrenos, textGray, textWhite));

            colMechPanel.Children.Add(new TextBlock { Text = "⚙️ AJUSTES RECOMENDADOS PRÓXIMO STINT", Foreground = textGray, FontSize = 8.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 6) });
            colMechPanel.Children.Add(CrearFilaPerfilPiCamo("CONDUCTOS FRENO", "MANTENER", out pitTxtConductos, textGray, textWhite));
            colMechPanel.Children.Add(CrearFilaPerfilPiCamo("REPARTO FRENADA", "56.0% (LISTO)", out pitTxtBiasSalida, textGray, textWhite));

            Border caraRadioBorder = new Border
            {
                Background = new SolidColorBrush(MediaColor.FromRgb(10, 16, 26)),
                BorderBrush = amberNeon,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(10, 9, 10, 9),
                Margin = new Thickness(0, 6, 0, 0)
            };
            StackPanel caraRadioPanel = new StackPanel();
            caraRadioPanel.Children.Add(new TextBlock { Text = "🎧 INSTRUCCIONES DEL INGENIERO EN BOX", Foreground = amberNeon, FontSize = 8.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 4) });
            // The update never rewrites these engineer notes, so they stay fixed.
            pitTxtRadioNotas = new TextBlock { Text = "Mantén el limitador hasta cruzar la bandera verde de salida de boxes. Cuidado con la línea blanca con neumáticos fríos en la Curva 1.", Foreground = textWhite, FontSize = 9.2, TextWrapping = TextWrapping.Wrap };
            caraRadioPanel.Children.Add(pitTxtRadioNotas);
            caraRadioBorder.Child = caraRadioPanel;
            colMechPanel.Children.Add(caraRadioBorder);

            colMechBorder.Child = colMechPanel;
            mainGrid.Children.Add(colMechBorder);

            // At this point the panel is only built. It is added to the canvas by the update, not
            // here.
            panelPitStopOverlayIA.Child = mainGrid;

            // Created inside the guarded build, so only one timer instance is started for the life
            // of the panel.
            timerGuardianPitIA = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            timerGuardianPitIA.Tick += (s, e) =>
            {
                OcultarPitStopManualSiInactivoIA(s, e);
            };
            timerGuardianPitIA.Start();
        }

        /// <summary>
        /// Hides the overlay by removing it from the canvas while keeping the object, so the next
        /// entry only has to re-add it.
        /// </summary>
        private void OcultarPantallaPitStopCamaleonIA()
        {
            // The Contains check makes the call harmless when the panel was never added or has
            // already been removed.
            if (panelPitStopOverlayIA != null && LienzoDashboard.Children.Contains(panelPitStopOverlayIA))
            {
                LienzoDashboard.Children.Remove(panelPitStopOverlayIA);
            }
            // Clearing the active flag makes the next visible update go through the show path
            // again, which re-adds the panel and speaks the entry message again. Zeroing both
            // counters restarts the timers from 00.0s.
            pitStopOverlayActivoIA = false;
            segundosEnPitLaneIA = 0;
            segundosParadoBoxIA = 0;
        }

        /// <summary>
        /// Called repeatedly. Each call first settles visibility, then, while the overlay is
        /// visible, refreshes every readout.
        /// </summary>
        private void ActualizarPantallaPitStopCamaleonIA()
        {
            // 0x77 is the Win32 virtual-key code for F8. The high bit 0x8000 of GetAsyncKeyState
            // is set while the key is held down.
            bool keyF8 = (GetAsyncKeyState(0x77) & 0x8000) != 0;
            // Acts only on the transition from released to pressed, so holding F8 across many
            // calls toggles only once.
            if (keyF8 && !teclaF8PulsadaAnt)
            {
                // Presses are ignored unless a sim or race mode is active, but the previous key
                // state below is still updated, so a held key cannot fire later when a mode
                // starts.
                if (simActiva || enModoCarrera)
                {
                    pitStopManualF8IA = !pitStopManualF8IA;
                    // Turning the manual mode off hides the panel right away. If the car is still
                    // in the pit, the race-mode check below can show it again on this same call.
                    if (!pitStopManualF8IA)
                    {
                        OcultarPantallaPitStopCamaleonIA();
                    }
                }
            }
            // Stored after the check so the next call can detect a new press.
            teclaF8PulsadaAnt = keyF8;

            // Visible when F8 mode is on, or in race mode while the car is in the pit lane or
            // during the exit countdown.
            bool activarOverlayIA = pitStopManualF8IA;
            if (enModoCarrera)
            {
                if (sPit == 1)
                {
                    // Each call with sPit equal to 1 reloads the countdown, so the overlay stays
                    // up for 30 more calls after the flag drops. For example, leaving the pit with
                    // 30 left keeps it visible until the counter reaches 0.
                    ticksSalidaPitIA = 30; 
                    activarOverlayIA = true;
                }
                else if (ticksSalidaPitIA > 0)
                {
                    ticksSalidaPitIA--;
                    activarOverlayIA = true;
                }
            }

            // Even with manual mode on, the overlay is hidden whenever neither the sim nor race
            // mode is active.
            if (!activarOverlayIA || (!simActiva && !enModoCarrera))
            {
                if (pitStopOverlayActivoIA)
                {
                    OcultarPantallaPitStopCamaleonIA();
                }
                return;
            }

            // The show path runs once per entry. Later calls in the same visit skip it and only
            // refresh values.
            if (!pitStopOverlayActivoIA)
            {
                // Only builds the panel when it does not exist yet. After a hide, the existing
                // panel is reused.
                if (panelPitStopOverlayIA == null)
                {
                    CrearPantallaPitStopCamaleonIA();
                }
                
                // Reconstruimos dimensiones fijas base 800x480
                panelPitStopOverlayIA.Width = LienzoDashboard.Width > 0 ? LienzoDashboard.Width : 800;
                // Resized on each entry so a canvas whose size changed since the last showing is
                // still covered. A non-positive size falls back to 800x480.
                panelPitStopOverlayIA.Height = LienzoDashboard.Height > 0 ? LienzoDashboard.Height : 480;

                if (!LienzoDashboard.Children.Contains(panelPitStopOverlayIA))
                {
                    Canvas.SetLeft(panelPitStopOverlayIA, 0);
                    Canvas.SetTop(panelPitStopOverlayIA, 0);
                    // A z-index of 5000 keeps the overlay above the other dashboard elements on
                    // the same canvas that use lower values.
                    Canvas.SetZIndex(panelPitStopOverlayIA, 5000);
                    LienzoDashboard.Children.Add(panelPitStopOverlayIA);
                }
                pitStopOverlayActivoIA = true;
                // The training HUD is hidden once per entry, as the overlay takes over the screen.
                OcultarHudEntrenamientoIA();

                // Uses the sim's fuel-to-add figure only above 0.5 L, otherwise 25 L. The value is
                // rounded for speech, so 28.4 is read as 28.
                double litrosSugerIA = sFuelAdd > 0.5 ? sFuelAdd : 25.0;
                HablarIngeniero($"Entrando a calle de boxes. Vigila la velocidad límite de sesenta por hora. Preparados para añadir {Math.Round(litrosSugerIA)} litros y ajustar presiones.");
            }

            // Colores en cada frame por seguridad
            Brush greenNeon = new SolidColorBrush(MediaColor.FromRgb(0, 230, 118));
            Brush redNeon = new SolidColorBrush(MediaColor.FromRgb(255, 42, 85));
            Brush amberNeon = new SolidColorBrush(MediaColor.FromRgb(255, 196, 0));
            Brush cyanNeon = new SolidColorBrush(MediaColor.FromRgb(0, 229, 255));

            // Each visible call adds 0.05 s to the lane timer, whatever the real interval between
            // calls. Reaching 4 s takes 80 calls.
            segundosEnPitLaneIA += 0.05;
            // Outside race mode there is no live speed, so a scripted profile is used: 58 km/h
            // until the lane timer passes 4 s, 0 between 4 and 11 s, then 58 again.
            double vel = enModoCarrera ? sSpd : ((segundosEnPitLaneIA > 4 && segundosEnPitLaneIA < 11) ? 0 : 58);
            // Uses the same below-2 km/h threshold as the stopped state below, so the stop timer
            // only runs while the box shows the car as stopped.
            if (vel < 2) segundosParadoBoxIA += 0.05;

            // The 00.0 format pads to two integer digits, so 3.5 s shows as 03.5s.
            pitTxtCronoLane.Text = $"{segundosEnPitLaneIA:00.0}s";
            pitTxtCronoStop.Text = $"{segundosParadoBoxIA:00.0}s";

            pitTxtVel.Text = $"{Math.Round(vel)} KM/H";
            // Over 60.5 km/h counts as speeding, so a reading that displays as 60 or 61 only turns
            // red above 60.5.
            if (vel > 60.5)
            {
                pitSpeedBox.BorderBrush = redNeon;
                // The background alternates colours with sTick: three ticks dark red, then three
                // ticks darker, which makes the box flash.
                pitSpeedBox.Background = new SolidColorBrush((sTick % 6 < 3) ? MediaColor.FromRgb(65, 12, 20) : MediaColor.FromRgb(25, 10, 15));
                pitTxtVelEstado.Text = "🚨 ¡FRENA! EXCESO VELOCIDAD";
                pitTxtVelEstado.Foreground = redNeon;
            }
            else if (vel < 2)
            {
                pitSpeedBox.BorderBrush = amberNeon;
                pitSpeedBox.Background = new SolidColorBrush(MediaColor.FromRgb(32, 24, 8));
                pitTxtVelEstado.Text = "🔧 COCHE DETENIDO EN BOX";
                pitTxtVelEstado.Foreground = amberNeon;
            }
            else
            {
                pitSpeedBox.BorderBrush = greenNeon;
                pitSpeedBox.Background = new SolidColorBrush(MediaColor.FromRgb(10, 28, 20));
                pitTxtVelEstado.Text = "✔ LÍMITE PIT OK (MAX 60)";
                pitTxtVelEstado.Foreground = greenNeon;
            }
            // The header border switches between amber and cyan every 8 ticks of sTick.
            pitHeaderBorder.BorderBrush = (sTick % 16 < 8) ? amberNeon : cyanNeon;

            // A per-lap consumption of 0.2 L or less is treated as missing and replaced by 2.65 L.
            // That also keeps the division on the next line from being by zero or a tiny value.
            double consumoStint = sFuelPerLap > 0.2 ? sFuelPerLap : 2.65;
            // Laps of fuel come from the sim when above 0.1, otherwise from tank divided by
            // consumption. For example, 14.2 L at 2.6 L gives 5.5 laps.
            double vueltasTanque = sFuelLaps > 0.1 ? sFuelLaps : (sFuel / consumoStint);

            double rellenoF1 = sFuelAdd;
            // A sim figure of 0.1 L or less is treated as missing, and the refill is estimated
            // from the laps left.
            if (rellenoF1 <= 0.1)
            {
                // Laps left are total minus current only when the total is known and ahead of the
                // current lap, otherwise 12 laps are assumed.
                double vl = (sTotalLaps > sLap && sTotalLaps > 0) ? (sTotalLaps - sLap) : 12.0;
                // Needed fuel minus fuel on board, floored at 0. Example: 10 laps at 2.6 L with
                // 14.2 L in the tank gives 26 − 14.2 = 11.8 L. Outside race mode the tank is taken
                // as 14.5 L.
                rellenoF1 = Math.Max(0, (vl * consumoStint) - (enModoCarrera ? sFuel : 14.5));
            }
            // Refills of 0.5 L or less are shown as zero. Larger ones get 1.5 L added, so 11.8 L
            // becomes 13.3 L.
            double litrosTotalesBoxIA = rellenoF1 > 0.5 ? rellenoF1 + 1.5 : 0.0;

            // A zero result switches the big figure to cyan "0.0 L" and the subtitle to the
            // enough-to-finish message.
            pitTxtLitrosAdd.Text = litrosTotalesBoxIA > 0 ? $"+{litrosTotalesBoxIA:0.0} L" : "0.0 L";
            pitTxtLitrosAdd.Foreground = litrosTotalesBoxIA > 0 ? greenNeon : cyanNeon;
            pitTxtLitrosSub.Text = litrosTotalesBoxIA > 0 ? "Incluye +1.5 L de reserva de seguridad IA" : "Combustible suficiente hasta bandera a cuadros";

            // Shows the same tank value used in the estimate: live fuel in race mode, 14.5 L
            // otherwise.
            pitTxtTanque.Text = $"{(enModoCarrera ? sFuel : 14.5):0.0} L";
            pitTxtConsumo.Text = $"{consumoStint:0.00} L / Vuelta";
            pitTxtAutonomia.Text = $"{vueltasTanque:0.0} Vueltas";

            // Wear values of 1 or less are treated as missing and replaced by fixed per-wheel
            // defaults.
            double wfl = sWearFL > 1 ? sWearFL : 82.0;
            double wfr = sWearFR > 1 ? sWearFR : 80.0;
            double wrl = sWearRL > 1 ? sWearRL : 78.0;
            double wrr = sWearRR > 1 ? sWearRR : 79.0;

            // Each card gets that wheel's pressure, tyre temperature and the wear value after the
            // fallback.
            ActualizarTarjetaRuedaPitIA(pitTxtRuedaFL, pitTxtAjFL, pitTxtWearFL, pitBarWearFL, sPsiFL, sTireFL, wfl);
            ActualizarTarjetaRuedaPitIA(pitTxtRuedaFR, pitTxtAjFR, pitTxtWearFR, pitBarWearFR, sPsiFR, sTireFR, wfr);
            ActualizarTarjetaRuedaPitIA(pitTxtRuedaRL, pitTxtAjRL, pitTxtWearRL, pitBarWearRL, sPsiRL, sTireRL, wrl);
            ActualizarTarjetaRuedaPitIA(pitTxtRuedaRR, pitTxtAjRR, pitTxtWearRR, pitBarWearRR, sPsiRR, sTireRR, wrr);

            // The verdict follows the worst of the four tyres. For example, wear values of 82, 80,
            // 60 and 79 give 60, which is below 65, so the amber change-all-four order is shown.
            double vidaRueda = Math.Min(Math.Min(wfl, wfr), Math.Min(wrl, wrr));
            if (vidaRueda < 65.0)
            {
                pitTxtCompuestoVeredicto.Text = $"⚠️ ORDEN DE BOX: Desgaste acusado ({Math.Round(vidaRueda)}%). CAMBIAR LOS 4 NEUMÁTICOS AHORA.";
                pitTxtCompuestoVeredicto.Foreground = amberNeon;
            }
            else
            {
                pitTxtCompuestoVeredicto.Text = $"✔ ESTADO GOMAS ({Math.Round(vidaRueda)}%): Vida óptima. Mantener neumáticos si buscas ganar tiempo en parada.";
                pitTxtCompuestoVeredicto.Foreground = greenNeon;
            }

            // Readings of 20 °C or less are treated as missing and replaced by defaults.
            double tempH2o = sWaterT > 20 ? sWaterT : 91.0;
            double tempOil = sOilT > 20 ? sOilT : 103.0;
            // Only the two front brakes are checked, and the hotter one is used.
            double brakeTemp = Math.Max(sBrakeFL, sBrakeFR);
            // Below 50 °C the brakes are treated as having no data, and 580 °C is shown instead.
            if (brakeTemp < 50.0) brakeTemp = 580.0;

            // Water turns red above 104 °C. Oil turns red above 120 °C, on the line below.
            pitTxtTempAgua.Text = tempH2o > 104.0 ? $"{Math.Round(tempH2o)}°C (¡ALTA!)" : $"{Math.Round(tempH2o)}°C (OK)";
            pitTxtTempAgua.Foreground = tempH2o > 104.0 ? redNeon : System.Windows.Media.Brushes.White;

            pitTxtTempAceite.Text = tempOil > 120.0 ? $"{Math.Round(tempOil)}°C (¡ALTA!)" : $"{Math.Round(tempOil)}°C (OK)";
            pitTxtTempAceite.Foreground = tempOil > 120.0 ? redNeon : System.Windows.Media.Brushes.White;

            pitTxtTempFrenos.Text = $"{Math.Round(brakeTemp)}°C";
            // Above 700 °C suggests opening the ducts, below 300 °C closing them, and anything in
            // between keeping them. Only the opening case is coloured amber; the other two stay
            // green.
            pitTxtConductos.Text = brakeTemp > 700.0 ? "ABRIR +1 CLIC" : (brakeTemp < 300.0 ? "CERRAR -1 CLIC" : "MANTENER OK");
            pitTxtConductos.Foreground = brakeTemp > 700.0 ? amberNeon : greenNeon;

            // A bias of 10% or less is treated as missing, and 56% is shown instead.
            double bias = sBBias > 10.0 ? sBBias : 56.0;
            // A traction-control level of 0 or less shows as 3. The :0 format prints the level
            // with no decimals.
            pitTxtBiasSalida.Text = $"{bias:0.0}% (TC {(sTcLvl > 0 ? sTcLvl : 3.0):0})";
        }
    }
}
