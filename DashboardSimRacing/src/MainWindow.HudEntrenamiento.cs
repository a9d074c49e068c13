/*
 * Refreshes the tyre, pressure and sector widgets of the dashboard canvas, and builds and drives a
 * separate HUD window with coaching text, pedal bars and a racing-line gauge. The tyre card gets
 * its controls passed in directly. The sector and pressure boxes are looked up by tag in
 * LienzoDashboard through BuscarElementoPorTagIA and are only changed when the result has the
 * expected type. CrearVentanaHudEntrenamientoIA fills the hud* fields and ventanaHudIA once.
 * ActualizarHudEntrenamientoIA creates the window on first use, shows it and rewrites those fields
 * on every call. A 100 ms timer and the update method both hide the window whenever the training,
 * visibility or session flags no longer allow it.
 */
using System;
using System.Dynamic;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        // ==========================================
        // MÉTODO: ACTUALIZAR TARJETA DE RUEDA PIT (PSI + °C + AJUSTE + DESGASTE)
        // ==========================================
        private void ActualizarTarjetaRuedaPitIA(TextBlock tbPsiTemp, TextBlock tbAjuste, TextBlock tbWear, Rectangle barWear, double psi, double temp, double wear)
        {
            // 1. Datos base (Fallback visual de seguridad si el valor recibido es 5 o menos)
            double cPsi = psi > 5.0 ? psi : 27.5;
            // Readings of 5 or less are replaced by defaults rather than shown. For example, psi 0
            // and temp 0 display as "27.5 PSI • 85°C", and the adjustment line then reads OK.
            double cTemp = temp > 5.0 ? temp : 85.0;
            
            // Presión con un decimal
            tbPsiTemp.Text = $"{cPsi:0.0} PSI • {Math.Round(cTemp)}°C";

            // 2. Cálculo del ajuste (Objetivo ideal: 27.5 PSI)
            double targetPsi = 27.5;
            // A positive dif means the tyre is below the 27.5 target, and a negative dif means it
            // is above it.
            double dif = targetPsi - cPsi;

            // Tolerance band of ±0.15 PSI. For example, 27.4 PSI gives dif 0.1, which counts as
            // OK, while 27.7 gives -0.2, which does not.
            if (Math.Abs(dif) <= 0.15)
            {
                tbAjuste.Text = "✔ PRESIÓN OK";
                tbAjuste.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xE6, 0x76)); // Verde esmeralda brillante
            }
            else if (dif < 0)
            {
                // The text uses dif with its own minus sign, so 28.3 PSI shows "BAJAR -0.8 PSI".
                tbAjuste.Text = $"BAJAR {dif:0.0} PSI";
                tbAjuste.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xC4, 0x00)); // Ámbar brillante
            }
            else
            {
                // The sign is written literally here because dif is positive, so 26.9 PSI shows
                // "SUBIR +0.6 PSI".
                tbAjuste.Text = $"SUBIR +{dif:0.0} PSI";
                tbAjuste.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)); // Cyan brillante
            }

            // 3. Desgaste con barra horizontal dinámica
            tbWear.Text = $"{Math.Round(wear)}%";
            // A higher wear value gets the better colour: above 70 is green, above 45 is amber,
            // and 45 or below is red. For example, 70 exactly is amber.
            Brush bColor = wear > 70 ? new SolidColorBrush(Color.FromRgb(0x00, 0xE6, 0x76)) : 
                           wear > 45 ? new SolidColorBrush(Color.FromRgb(0xFF, 0xC4, 0x00)) : 
                           new SolidColorBrush(Color.FromRgb(0xFF, 0x2A, 0x55));
            
            // The same brush instance colours both the percentage text and the bar.
            tbWear.Foreground = bColor;
            barWear.Fill = bColor;
            // 100% maps to 105 px and the width is clamped to 8..105. For example, wear 50 gives
            // 52.5 px, wear 3 gives 8 px and wear 120 gives 105 px.
            barWear.Width = Math.Max(8.0, Math.Min(105.0, (wear / 100.0) * 105.0));
        }

        // ==========================================
        // MÉTODO DE APOYO SEGURO: COMPARATIVO SECTORIALES MULTI-ZONA
        // ==========================================
        private void ActualizarCajaSectorIA(string tagBox, string tagVal, string tagEst, double tiempoSec, double refOptima, string nombreSec)
        {
            // A zero or negative sector time leaves all three boxes as they were.
            if (tiempoSec <= 0) return;

            // New brushes are created on every call instead of being shared.
            Brush mGreen = new SolidColorBrush(Color.FromRgb(0x00, 0xE6, 0x76));
            Brush mAmber = new SolidColorBrush(Color.FromRgb(0xFF, 0xC4, 0x00));
            Brush mRed = new SolidColorBrush(Color.FromRgb(0xFF, 0x2A, 0x55));

            // A positive dif means slower than the reference. For example, 32.150 against 32.000
            // gives 0.150, which falls in the amber band.
            double dif = tiempoSec - refOptima;
            // Thresholds are 0.020 s for green and 0.200 s for amber; anything slower is red.
            Brush curBrush = dif <= 0.020 ? mGreen : (dif <= 0.200 ? mAmber : mRed);

            // Marco de la caja
            if (BuscarElementoPorTagIA(LienzoDashboard, tagBox) is Border bDet)
                bDet.BorderBrush = curBrush;

            // Cronómetro en vivo
            if (BuscarElementoPorTagIA(LienzoDashboard, tagVal) is TextBlock tbValDet)
                tbValDet.Text = $"{tiempoSec:00.000}s";

            // Estado dinámico de la caja
            if (BuscarElementoPorTagIA(LienzoDashboard, tagEst) is TextBlock tbEstDet)
            {
                // The status text uses the same thresholds as the brush, so the label and the
                // border colour always agree.
                tbEstDet.Foreground = curBrush;
                // A "+" is only prepended for non-negative gaps, because a negative dif already
                // formats with its minus. So -0.015 shows "✔ -0.015s ÓPTIMO".
                string sgn = dif >= 0 ? "+" : "";
                if (dif <= 0.02) tbEstDet.Text = $"✔ {sgn}{dif:0.000}s ÓPTIMO";
                else if (dif <= 0.20) tbEstDet.Text = $"⚡ {sgn}{dif:0.000}s TRACCIÓN";
                else tbEstDet.Text = $"⚠ {sgn}{dif:0.000}s FRENADA";
            }
        }

        // ==========================================
        // MÉTODO DE APOYO SEGURO: PRESIÓN BLINDADA (27.5 PSI)
        // ==========================================
        private void ActualizarCajaPresionRuedaIA(string tagInfo, string tagAjuste, double psiActual, double tempActual)
        {
            // At 5 PSI or less this returns without touching either box, so they keep their
            // previous text. The tyre card method substitutes 27.5 in the same case. Temperature
            // is not checked here.
            if (psiActual <= 5.0)
            {
                return;
            }

            // The temperature is rounded to a whole degree, and the pressure keeps one decimal.
            if (BuscarElementoPorTagIA(LienzoDashboard, tagInfo) is TextBlock tbInfo)
            {
                tbInfo.Text = $"{psiActual:0.0} PSI | {Math.Round(tempActual)}°C";
            }

            if (BuscarElementoPorTagIA(LienzoDashboard, tagAjuste) is TextBlock tbAdj)
            {
                // Same 27.5 target and ±0.15 band as the tyre card. The "BAJAR" branch also shows
                // dif's minus sign.
                double dif = 27.5 - psiActual;
                if (Math.Abs(dif) <= 0.15)
                {
                    tbAdj.Text = "✔ PRESIÓN OK";
                    tbAdj.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xE6, 0x76)); // VERDE
                }
                else if (dif < 0)
                {
                    tbAdj.Text = $"BAJAR {dif:0.0} PSI";
                    tbAdj.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xC4, 0x00)); // ÁMBAR
                }
                else
                {
                    tbAdj.Text = $"SUBIR +{dif:0.0} PSI";
                    tbAdj.Foreground = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF)); // AZUL CYAN
                }
            }
        }

        // ==========================================
        // MÉTODO DE CREACIÓN: GHOST HUD ULTRA PREMIUM CON BRAKE LINE [F11]
        // ==========================================
        private void CrearVentanaHudEntrenamientoIA()
        {
            // Only one HUD window is ever built. This guard also keeps the Closed handler and the
            // timer from being registered twice.
            if (ventanaHudIA != null) return;

            Brush mCyanNeon = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF));
            Brush mGreenOpt = new SolidColorBrush(Color.FromRgb(0x00, 0xE6, 0x76));
            Brush mRedOpt = new SolidColorBrush(Color.FromRgb(0xFF, 0x2A, 0x55));
            Brush mWhiteSoft = new SolidColorBrush(Color.FromRgb(0xF5, 0xF8, 0xFC));

            // A borderless, transparent, topmost window that is not activated when shown and has
            // no taskbar entry. It is owned by the main window.
            ventanaHudIA = new Window
            {
                Width = 540, Height = 135,
                WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
                Topmost = true, ShowInTaskbar = false, ResizeMode = ResizeMode.NoResize,
                IsHitTestVisible = false, ShowActivated = false, Owner = this 
            };

            // The window is centred horizontally on the primary screen, and its 135 px height
            // leaves a 60 px gap above the bottom edge.
            ventanaHudIA.Left = (SystemParameters.PrimaryScreenWidth - 540) / 2;
            ventanaHudIA.Top = SystemParameters.PrimaryScreenHeight - 195;

            ventanaHudIA.SourceInitialized += (s, e) =>
            {
                // The handle only exists once SourceInitialized fires. Index -20 is the extended
                // style, and 0x20 (WS_EX_TRANSPARENT) lets mouse input pass through while 0x80
                // (WS_EX_TOOLWINDOW) marks it as a tool window.
                IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(ventanaHudIA).Handle;
                int wLong = GetWindowLong(hwnd, -20);
                SetWindowLong(hwnd, -20, wLong | 0x00000020 | 0x00000080);
            };

            // Closing the main window also closes the HUD, and any exception from that is
            // swallowed.
            this.Closed += (s, e) => {
                try { if (ventanaHudIA != null) ventanaHudIA.Close(); } catch { }
            };

            // Three layers share this grid: the header aligned to the top, the central card
            // aligned to the bottom, and the full-size pedal canvas added last so it draws over
            // both.
            Grid grid = new Grid { Width = 540, Height = 135 };

            // 1. GHOST BAR (CABECERA SUPERIOR)
            Border glassCinta = new Border
            {
                Width = 420, Height = 40, VerticalAlignment = VerticalAlignment.Top, HorizontalAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(0xD7, 0x08, 0x0C, 0x14)),
                BorderBrush = new SolidColorBrush(Color.FromArgb(0xC8, 0x00, 0xE5, 0xFF)),
                BorderThickness = new Thickness(1.2), CornerRadius = new CornerRadius(6)
            };
            Grid interno = new Grid();
            // Kept in a field so ActualizarHudEntrenamientoIA can rewrite the line hint for each
            // phase.
            hudTxtLinea = new TextBlock
            {
                Text = "TRAZADA IDEAL [F11: OCULTAR HUD] // MANTENER EXTERIOR", Foreground = mCyanNeon, FontSize = 8.5, FontWeight = FontWeights.Bold, 
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 3, 0, 0)
            };
            interno.Children.Add(hudTxtLinea);

            // BRAKE LINE DISCONTINUA
            hudCanvasLinea = new Canvas { Width = 380, Height = 18, VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 3) };
            
            // A dashed track across the 380 px canvas from x 10 to 370, at its vertical middle.
            Line tramoLinea = new Line { X1 = 10, Y1 = 9, X2 = 370, Y2 = 9, Stroke = new SolidColorBrush(Color.FromArgb(0x5A, 0xFF, 0xFF, 0xFF)), StrokeThickness = 2.0, StrokeDashArray = new DoubleCollection { 4, 4 } };
            
            hudCanvasLinea.Children.Add(tramoLinea);

            // With no Canvas.SetLeft, these markers are placed by their Margin alone, which puts
            // them at x 4 and x 370.
            Rectangle bR_Base = new Rectangle { Width = 6, Height = 12, Fill = mRedOpt, RadiusX = 1, RadiusY = 1, Margin = new Thickness(4, 3, 0, 0) };
            Rectangle bR_Final = new Rectangle { Width = 6, Height = 12, Fill = mRedOpt, RadiusX = 1, RadiusY = 1, Margin = new Thickness(370, 3, 0, 0) };
            hudCanvasLinea.Children.Add(bR_Base); hudCanvasLinea.Children.Add(bR_Final);

            // The 14 px ring at left 183 is centred on x 190, the middle of the 380 px canvas.
            hudPuntoIdeal = new Ellipse { Width = 14, Height = 14, Stroke = mCyanNeon, StrokeThickness = 2.5, Fill = new SolidColorBrush(Color.FromArgb(0x3C, 0x00, 0xE5, 0xFF)) };
            Canvas.SetLeft(hudPuntoIdeal, 183); Canvas.SetTop(hudPuntoIdeal, 2);
            hudCanvasLinea.Children.Add(hudPuntoIdeal);

            // The 8 px car dot at left 186 shares the ring's centre. The update method keeps this
            // by placing the dot at the ring's left plus 3.
            hudPuntoCoche = new Ellipse { Width = 8, Height = 8, Fill = mGreenOpt };
            Canvas.SetLeft(hudPuntoCoche, 186); Canvas.SetTop(hudPuntoCoche, 5);
            hudCanvasLinea.Children.Add(hudPuntoCoche);

            interno.Children.Add(hudCanvasLinea);
            glassCinta.Child = interno;

            // 2. TARJETA CENTRAL
            hudMarcoCentral = new Border
            {
                Width = 420, Height = 78, VerticalAlignment = VerticalAlignment.Bottom, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 6),
                Background = new SolidColorBrush(Color.FromArgb(0xDC, 0x0A, 0x0F, 0x18)),
                BorderBrush = mGreenOpt, BorderThickness = new Thickness(1.8), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 6, 12, 6)
            };
            StackPanel spCentral = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            
            hudTxtAccion = new TextBlock { Text = "🟢 ZONA DE ACELERACIÓN A FONDO", Foreground = mGreenOpt, FontSize = 15, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
            spCentral.Children.Add(hudTxtAccion);

            hudTxtObjetivo = new TextBlock { Text = "VELOCIDAD ACTUAL: 242 KM/H  |  PRÓX. VÉRTICE: 2ª MARCHA (86 KM/H)", Foreground = mWhiteSoft, FontSize = 10, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 6) };
            spCentral.Children.Add(hudTxtObjetivo);

            // The two wings are anchored to opposite edges and grow toward the centre. At 185 px
            // each they leave a 10 px gap inside the 380 px track, and ClipToBounds cuts off any
            // overflow.
            Grid gridAlas = new Grid { Width = 380, Height = 10, Background = new SolidColorBrush(Color.FromArgb(0x78, 0x19, 0x23, 0x32)), ClipToBounds = true };
            
            hudAlaIzq = new Rectangle { Width = 120, Height = 10, Fill = mGreenOpt, HorizontalAlignment = HorizontalAlignment.Left, RadiusX = 3, RadiusY = 3 };
            hudAlaDer = new Rectangle { Width = 120, Height = 10, Fill = mGreenOpt, HorizontalAlignment = HorizontalAlignment.Right, RadiusX = 3, RadiusY = 3 };
            gridAlas.Children.Add(hudAlaIzq); gridAlas.Children.Add(hudAlaDer);
            spCentral.Children.Add(gridAlas);

            hudMarcoCentral.Child = spCentral;

            // 3. DUAL PEDAL TELEMETRY BARS (Izquierda Freno | Derecha Gas)
            hudCanvasPedales = new Canvas { Width = 540, Height = 135 };

            // A) Barra de freno (Izquierda)
            Border bgFreno = new Border
            {
                Width = 22, Height = 110, Background = new SolidColorBrush(Color.FromArgb(0xD7, 0x0C, 0x10, 0x18)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x32, 0x41, 0x55)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4)
            };
            // The bar background runs from y 14 to y 124.
            Canvas.SetLeft(bgFreno, 24); Canvas.SetTop(bgFreno, 14);
            hudCanvasPedales.Children.Add(bgFreno);

            // Starts empty with its top at y 121, the zero line. The update method grows it upward
            // by setting Top to 121 minus the height, so 100% reaches y 17.
            hudBarraFrenoReal = new Rectangle { Width = 16, Height = 0, Fill = mRedOpt, RadiusX = 2, RadiusY = 2 };
            Canvas.SetLeft(hudBarraFrenoReal, 27); Canvas.SetTop(hudBarraFrenoReal, 121);
            hudCanvasPedales.Children.Add(hudBarraFrenoReal);

            // The ideal brake mark starts on the zero line. Each update moves it by the same 104
            // px scale as the bar.
            hudMarcaFrenoIdeal = new Line { X1 = 22, Y1 = 121, X2 = 48, Y2 = 121, Stroke = mCyanNeon, StrokeThickness = 3 };
            hudCanvasPedales.Children.Add(hudMarcaFrenoIdeal);

            // B) Barra de acelerador (Derecha)
            Border bgGas = new Border
            {
                Width = 22, Height = 110, Background = new SolidColorBrush(Color.FromArgb(0xD7, 0x0C, 0x10, 0x18)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(0x32, 0x41, 0x55)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4)
            };
            Canvas.SetLeft(bgGas, 494); Canvas.SetTop(bgGas, 14);
            hudCanvasPedales.Children.Add(bgGas);

            hudBarraGasReal = new Rectangle { Width = 16, Height = 0, Fill = mGreenOpt, RadiusX = 2, RadiusY = 2 };
            Canvas.SetLeft(hudBarraGasReal, 497); Canvas.SetTop(hudBarraGasReal, 121);
            hudCanvasPedales.Children.Add(hudBarraGasReal);

            // Starts near the top of the gas bar and is repositioned on every update from objGas.
            hudMarcaGasIdeal = new Line { X1 = 492, Y1 = 20, X2 = 518, Y2 = 20, Stroke = mCyanNeon, StrokeThickness = 3 };
            hudCanvasPedales.Children.Add(hudMarcaGasIdeal);

            grid.Children.Add(glassCinta); grid.Children.Add(hudMarcoCentral);
            grid.Children.Add(hudCanvasPedales);
            ventanaHudIA.Content = grid;

            // Every 100 ms, hides the HUD as soon as any show condition fails, even when no
            // telemetry update arrives. It never shows the window itself.
            timerGuardianHudIA = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            timerGuardianHudIA.Tick += (s, e) =>
            {
                if ((!simActiva && !enModoCarrera) || !modoEntrenamientoIA || !hudVisibleManualIA || panelEnPantallaPrincipalIA)
                {
                    OcultarHudEntrenamientoIA();
                }
            };
            timerGuardianHudIA.Start();
        }

        // ==========================================
        // FUNCIÓN DE OCULTACIÓN INSTANTÁNEA SEGURA
        // ==========================================
        private void OcultarHudEntrenamientoIA()
        {
            // Uses Hide rather than Close so the window and its hud* fields stay alive for reuse.
            if (ventanaHudIA != null && ventanaHudIA.Visibility == Visibility.Visible)
                ventanaHudIA.Hide();
        }

        // ==========================================
        // MÉTODO DE ACTUALIZACIÓN EN VIVO: DUAL GAS & BRAKE + BRAKE LINE DINÁMICA
        // ==========================================
        private void ActualizarHudEntrenamientoIA(double gasActual, double frenoActual, double faseCurva)
        {
            // The same conditions as the guardian timer, checked before any work.
            if (!modoEntrenamientoIA || !hudVisibleManualIA || panelEnPantallaPrincipalIA || (!simActiva && !enModoCarrera))
            {
                OcultarHudEntrenamientoIA();
                return;
            }

            // Lazy creation is needed because every hud* field used below is only assigned inside
            // CrearVentanaHudEntrenamientoIA.
            if (ventanaHudIA == null) CrearVentanaHudEntrenamientoIA();

            // The position is recomputed each time the window becomes visible again.
            if (ventanaHudIA.Visibility != Visibility.Visible)
            {
                ventanaHudIA.Left = (SystemParameters.PrimaryScreenWidth - 540) / 2;
                ventanaHudIA.Top = SystemParameters.PrimaryScreenHeight - 195;
                ventanaHudIA.Show();
            }

            Brush mCyanNeon = new SolidColorBrush(Color.FromRgb(0x00, 0xE5, 0xFF));
            Brush mGreenOpt = new SolidColorBrush(Color.FromRgb(0x00, 0xE6, 0x76));
            Brush mAmberOpt = new SolidColorBrush(Color.FromRgb(0xFF, 0xC4, 0x00));
            Brush mRedOpt = new SolidColorBrush(Color.FromRgb(0xFF, 0x2A, 0x55));

            // A speed of 1 or less falls back to 185 km/h for the texts and the braking-distance
            // estimate.
            double velActual = sSpd > 1.0 ? sSpd : 185.0;

            // --- MOTOR DE ZONAS VISUALES ---
            double objFreno = 0.0;
            double objGas = 100.0;
            // The defaults match the acceleration phase: no brake, full gas, and the ring at the
            // centre position 183.
            double puntoCocheIdeal = 183;
            
            // Outside race mode, faseCurva in 0.20..0.28 selects pre-braking, 0.28..0.44 hard
            // braking and 0.44..0.62 trail braking. In race mode, pre-braking needs speed above
            // 195 and gas above 80. In either mode, brake above 45 means hard braking and brake in
            // 8..45 means trail braking.
            bool fasePreFreno = (!enModoCarrera && faseCurva >= 0.20 && faseCurva < 0.28) || (enModoCarrera && velActual > 195 && gasActual > 80);
            bool faseFuerteFreno = frenoActual > 45 || (!enModoCarrera && faseCurva >= 0.28 && faseCurva < 0.44);
            bool faseTrailApex = (frenoActual >= 8 && frenoActual <= 45) || (!enModoCarrera && faseCurva >= 0.44 && faseCurva < 0.62);

            // More than one phase flag can be true, so the order of these checks decides. Hard
            // braking beats trail braking, which beats pre-braking. For example, in race mode at
            // 210 km/h with gas 90 and brake 20, trail braking is shown.
            if (faseFuerteFreno)
            {
                objFreno = 95.0; objGas = 0.0; puntoCocheIdeal = 65;
                hudMarcoCentral.BorderBrush = mRedOpt;
                hudTxtAccion.Text = "🔴 ¡FRENAR AHORA! // PICO DE PRESIÓN 95%";
                hudTxtAccion.Foreground = mRedOpt;
                hudTxtObjetivo.Text = $"VELOCIDAD: {Math.Round(velActual)} KM/H  ➔  BAJAR A 2ª MARCHA (OBJETIVO: 86 KM/H)";
                hudTxtLinea.Text = "TRAZADA [F11]: MANTÉN EXTERIOR Y PREPARA GIRO AL VÉRTICE";
                hudAlaIzq.Fill = mRedOpt; hudAlaDer.Fill = mRedOpt;
                hudAlaIzq.Width = 185; hudAlaDer.Width = 185;
            }
            else if (faseTrailApex)
            {
                objFreno = 28.0; objGas = 0.0; puntoCocheIdeal = 305;
                hudMarcoCentral.BorderBrush = mCyanNeon;
                hudTxtAccion.Text = "🔵 TRAIL BRAKING // SUELTA EL FRENO SUAVE AL VÉRTICE";
                hudTxtAccion.Foreground = mCyanNeon;
                hudTxtObjetivo.Text = "MANTÉN ~25% DE FRENO PARA METER EL MORRO  |  VÉRTICE: 86 KM/H";
                hudTxtLinea.Text = "🎯 TRAZADA [F11]: ¡TÍRATE AL VÉRTICE INTERIOR AHORA! (APEX)";
                hudAlaIzq.Fill = mCyanNeon; hudAlaDer.Fill = mCyanNeon;
                hudAlaIzq.Width = 115; hudAlaDer.Width = 115;
            }
            else if (fasePreFreno)
            {
                objFreno = 15.0; objGas = 50.0; puntoCocheIdeal = 55;
                // The braking-point estimate is 65 m plus 0.22 m per km/h. For example, 200 km/h
                // gives 109 m.
                double distFij = Math.Round(65 + (velActual * 0.22));
                hudMarcoCentral.BorderBrush = mAmberOpt;
                hudTxtAccion.Text = $"🟡 PREPARAR FRENADA EN {distFij}M (SEGÚN TU VELOCIDAD)";
                hudTxtAccion.Foreground = mAmberOpt;
                hudTxtObjetivo.Text = $"VELOCIDAD: {Math.Round(velActual)} KM/H  |  REFERENCIA DE FRENADO APROXIMÁNDOSE";
                hudTxtLinea.Text = "TRAZADA [F11]: COLOCA EL COCHE EN EL LADO EXTERIOR DE LA PISTA";
                hudAlaIzq.Fill = mAmberOpt; hudAlaDer.Fill = mAmberOpt;
                hudAlaIzq.Width = 150; hudAlaDer.Width = 150;
            }
            else
            {
                objFreno = 0.0; objGas = 100.0; puntoCocheIdeal = 183;
                hudMarcoCentral.BorderBrush = mGreenOpt;
                hudTxtAccion.Text = "🟢 ZONA DE ACELERACIÓN // SALIDA LIMPIA A FONDO";
                hudTxtAccion.Foreground = mGreenOpt;
                hudTxtObjetivo.Text = $"VELOCIDAD: {Math.Round(velActual)} KM/H  |  APROVECHA EL ANCHO DE PISTA SIN ACTIVAR TC";
                hudTxtLinea.Text = "TRAZADA [F11]: APROVECHA PIANO EXTERIOR Y ENDEREZA VOLANTE";
                hudAlaIzq.Fill = mGreenOpt; hudAlaDer.Fill = mGreenOpt;
                // Wing width follows the gas pedal, with 100% giving 175 px. It never drops below
                // 40 px, so 10% gas still shows 40 px.
                hudAlaIzq.Width = Math.Max(40, (gasActual / 100.0) * 175);
                hudAlaDer.Width = hudAlaIzq.Width;
            }

            // --- ACTUALIZACIÓN DEL LINE GAUGE ---
            Canvas.SetLeft(hudPuntoIdeal, puntoCocheIdeal);
            // The car dot moves 0.25 px per point of brake above or below the target. For example,
            // in hard braking with brake 60: (60-95)*0.25 = -8.75, so the dot sits at 65+3-8.75 =
            // 59.25.
            double diferencia = frenoActual - objFreno;
            double desplazamiento = (diferencia * 0.25);
            double limNuevoX = puntoCocheIdeal + 3 + desplazamiento;
            // The dot is clamped to 20..355. A trail phase chosen by faseCurva with brake 0 gives
            // 305+3-7 = 301.
            limNuevoX = Math.Max(20, Math.Min(355, limNuevoX));
            Canvas.SetLeft(hudPuntoCoche, limNuevoX);

            // --- ACTUALIZAR BARRAS DINÁMICAS DE FRENO (izquierda) Y GAS (derecha) ---
            double hFre = Math.Max(0, Math.Min(104, (frenoActual / 100.0) * 104.0));
            hudBarraFrenoReal.Height = hFre;
            Canvas.SetTop(hudBarraFrenoReal, 121 - hFre);
            
            // The targets are always between 0 and 100, so the mark stays within the bar. For
            // example, objFreno 95 puts it at y 22.2.
            double yIdF = 121 - ((objFreno / 100.0) * 104.0);
            hudMarcaFrenoIdeal.Y1 = yIdF; hudMarcaFrenoIdeal.Y2 = yIdF;

            double hGas = Math.Max(0, Math.Min(104, (gasActual / 100.0) * 104.0));
            hudBarraGasReal.Height = hGas;
            Canvas.SetTop(hudBarraGasReal, 121 - hGas);

            // The gas target of 100 puts the mark at y 17 and 0 puts it on the zero line at y 121.
            double yIdG = 121 - ((objGas / 100.0) * 104.0);
            hudMarcaGasIdeal.Y1 = yIdG; hudMarcaGasIdeal.Y2 = yIdG;
        }

        // ==========================================
        // MÉTODO RECURSIVO PARA APLICAR TELEMETRÍA A LOS ELEMENTOS HIJOS
        // ==========================================
        private void ProcesarLienzoRecursivo(DependencyObject nodo)
        {
            // Depth-first walk over the visual tree. Every element with a non-empty Tag is handed
            // to AplicarTelemetriaAElemento.
            if (nodo == null) return;

            if (nodo is FrameworkElement fe && !string.IsNullOrEmpty(fe.Tag?.ToString()))
            {
                AplicarTelemetriaAElemento(fe);
                // The tachometer and speedometer elements are processed themselves, but their
                // children are not visited.
                if (fe.Tag.ToString().Contains("TacometroDigital") || fe.Tag.ToString().Contains("VelocimetroDigital"))
                    return;
            }

            // VisualTreeHelper only sees elements that are already in the visual tree, so content
            // that has not been realised is skipped.
            int count = VisualTreeHelper.GetChildrenCount(nodo);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(nodo, i);
                ProcesarLienzoRecursivo(child);
            }
        }
    }
}
