/*
 * Switches the dashboard between race and training states and moves it between monitors, keeping a
 * shared set of flags consistent: race mode, training mode, panel on the main screen, frozen chart
 * and manual HUD. The toggle methods flip these flags and call MoverVentanaAMonitorIA only while
 * race mode is on. Leaving race mode resets the flags, hides the training HUD, restores the saved
 * window position and state, and puts the editor panels back. Every path that changes a flag ends
 * with ActualizarEsteticaBotonesIA, so the labels always show the current flags.
 */
using System;
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Xml.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Controls.Primitives;
using System.Timers;
using vJoyInterfaceWrap;
using Microsoft.Win32;
using System.Windows.Interop;
using WpfPoint = System.Windows.Point;
using WpfRect = System.Windows.Rect;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        // -------------------------------------------------------------
        // 🏎️ EXTENSIÓN LIQUIDO IA GUARDIAN v1.0 (FINAL MULTI-MONITOR SEGURO)
        // -------------------------------------------------------------

        private void MoverVentanaAMonitorIA(int indiceMonitor, bool ponerTopmost)
        {
            // Any exception here is swallowed, so callers get no signal of failure, and window
            // properties already set before the failure stay set.
            try
            {
                // SetWindowPos works on the native window handle, not on the WPF object.
                var helper = new System.Windows.Interop.WindowInteropHelper(this);
                IntPtr hWnd = helper.Handle;

                var primaryScreen = System.Windows.Forms.Screen.PrimaryScreen;
                // The first non-primary screen in AllScreens order is treated as the second
                // monitor; with three or more monitors, the others are never chosen.
                System.Windows.Forms.Screen secondaryScreen = null;
                foreach (var screen in System.Windows.Forms.Screen.AllScreens)
                {
                    if (!screen.Primary)
                    {
                        secondaryScreen = screen;
                        break;
                    }
                }

                // Only index 1 picks the secondary, and only if one exists; any other index, or a
                // single-monitor setup, falls back to the primary (for example, index 1 with one
                // screen gives the primary).
                var targetScreen = (indiceMonitor == 1 && secondaryScreen != null) ? secondaryScreen : primaryScreen;

                // Forzamos el estado a 'Normal' para evitar bloqueos de Windows al cambiar monitor
                this.WindowState = WindowState.Normal;
                // Borderless and fixed-size so the window covers the target screen bounds exactly.
                this.WindowStyle = WindowStyle.None;
                this.ResizeMode = ResizeMode.NoResize;

                // 🔍 EL CAMBIO CLAVE: Garantizamos navegación libre de ventanas
                this.Topmost = ponerTopmost;

                // -1 and -2 are the Win32 HWND_TOPMOST and HWND_NOTOPMOST insert-after values;
                // they are passed as well as setting Topmost, so the native z-order matches the
                // WPF property.
                IntPtr topmostFlag = ponerTopmost ? new IntPtr(-1) : new IntPtr(-2); // -1 Topmost, -2 Normal/Fondo

                // Movimiento de azulejo exacto
                SetWindowPos(
                    hWnd,
                    topmostFlag,
                    targetScreen.Bounds.X,
                    targetScreen.Bounds.Y,
                    targetScreen.Bounds.Width,
                    targetScreen.Bounds.Height,
                    0x0040 // SWP_SHOWWINDOW
                );

                // Brings the moved window to the foreground and gives it keyboard input.
                this.Activate();
                this.Focus();
            }
            catch { }
        }

        private void SalirModoCarreraSeguroIA()
        {
            // Does nothing outside race mode, so a repeated exit call is harmless.
            if (!enModoCarrera) return;
            servidorWiFi.Detener();

            // Topmost and the training flags are cleared before the layout is restored, so the
            // editor window never stays pinned or frozen.
            this.Topmost = false;
            panelEnPantallaPrincipalIA = false;
            graficaCongeladaIA = false;
            OcultarHudEntrenamientoIA();

            // The border and Normal state come back first, so the saved Left and Top apply to a
            // normal window; the saved state, which may be maximized, is reapplied only after the
            // move.
            this.WindowStyle = WindowStyle.SingleBorderWindow;
            this.WindowState = WindowState.Normal;
            this.ResizeMode = ResizeMode.CanResize;

            this.Left = posicionOriginalIzquierda;
            this.Top = posicionOriginalArriba;
            this.WindowState = estadoOriginal;

            // Each panel is null-checked, so a missing element is skipped without stopping the
            // restore.
            if (PanelIzquierdo != null) PanelIzquierdo.Visibility = Visibility.Visible;
            if (PanelDerecho != null) PanelDerecho.Visibility = Visibility.Visible;
            if (PanelSuperior != null) PanelSuperior.Visibility = Visibility.Visible;

            if (PanelCentral != null)
            {
                // Puts the central panel back into the single middle cell of the grid, one column
                // and one row.
                Grid.SetColumn(PanelCentral, 1);
                Grid.SetRow(PanelCentral, 1);
                Grid.SetColumnSpan(PanelCentral, 1);
                Grid.SetRowSpan(PanelCentral, 1);
            }

            if (ViewboxLienzo != null)
            {
                ViewboxLienzo.Margin = new Thickness(20);
            }

            // The mode flags are cleared only after the layout is restored, and the labels are
            // refreshed from them last.
            enModoCarrera = false;
            enModoCarreraAnteriorIA = false;
            ActualizarEsteticaBotonesIA();
        }

        private void AlternarModoIngenieroIA()
        {
            modoEntrenamientoIA = !modoEntrenamientoIA;

            // Leaving training mode hides the HUD and unfreezes the chart; if the panel was on the
            // main screen, it is sent back.
            if (!modoEntrenamientoIA)
            {
                OcultarHudEntrenamientoIA();

                graficaCongeladaIA = false;
                if (panelEnPantallaPrincipalIA)
                {
                    panelEnPantallaPrincipalIA = false;
                    if (enModoCarrera)
                    {
                        // SelectedIndex 1 targets the second monitor; any other value, including
                        // -1 when nothing is selected or no combo exists, targets the primary,
                        // never topmost.
                        int indiceMonitorActual = (ComboPantallas != null) ? ComboPantallas.SelectedIndex : 0;
                        MoverVentanaAMonitorIA(indiceMonitorActual == 1 ? 1 : 0, false);
                    }
                    else
                    {
                        // Outside race mode the window is not moved; only topmost is dropped.
                        this.Topmost = false;
                    }
                }
            }
            ActualizarEsteticaBotonesIA();
        }

        private void AlternarPantallaIngenieroIA(bool forzarSecundaria = false)
        {
            // With training off, a normal toggle is refused with a spoken message; forcing skips
            // this check.
            if (!modoEntrenamientoIA && !forzarSecundaria)
            {
                HablarIngeniero("Modo carrera activo. El salto a pantalla principal está bloqueado por seguridad.");
                return;
            }

            // A forced call always targets the secondary side, whatever the current flag.
            if (forzarSecundaria)
            {
                panelEnPantallaPrincipalIA = false;
            }
            else
            {
                panelEnPantallaPrincipalIA = !panelEnPantallaPrincipalIA;
            }

            // The chart is frozen exactly while the panel is on the main screen.
            graficaCongeladaIA = panelEnPantallaPrincipalIA;

            // The window moves only in race mode: to the primary and topmost for analysis,
            // otherwise to the second monitor without topmost (or to the primary when no second
            // screen exists).
            if (enModoCarrera)
            {
                if (panelEnPantallaPrincipalIA)
                {
                    MoverVentanaAMonitorIA(0, true);
                }
                else
                {
                    MoverVentanaAMonitorIA(1, false);
                }
            }

            ActualizarEsteticaBotonesIA();
        }

        private void AlternarHudAyudaIA()
        {
            // The HUD toggle works only in training mode; otherwise it speaks a message and
            // changes nothing.
            if (!modoEntrenamientoIA)
            {
                HablarIngeniero("Las ayudas visuales en pantalla están desactivadas en modo carrera.");
                return;
            }
            hudVisibleManualIA = !hudVisibleManualIA;
            // Turning the HUD off hides it at once; turning it on only sets the flag.
            if (!hudVisibleManualIA)
            {
                OcultarHudEntrenamientoIA();
            }
            ActualizarEsteticaBotonesIA();
        }

        private void ActualizarEsteticaBotonesIA()
        {
            // New brushes are created on every refresh.
            Brush brushVerde = new SolidColorBrush(Color.FromRgb(0, 230, 118));
            Brush brushCarrera = new SolidColorBrush(Color.FromRgb(255, 42, 85));
            Brush brushCyan = new SolidColorBrush(Color.FromRgb(0, 229, 255));

            Brush brushTitanium = new SolidColorBrush(Color.FromRgb(255, 196, 0));
            Brush brushGris = new SolidColorBrush(Color.FromRgb(110, 120, 135));

            // Each label is found by its tag in LienzoDashboard; the pattern match skips any
            // element that is missing or of another type.
            if (BuscarElementoPorTagIA(LienzoDashboard, "IAG_StatusTxt") is TextBlock statusTxt)
            {
                // The HUD reads ON only when training mode and the manual flag are both true.
                string estadoAyuda = (modoEntrenamientoIA && hudVisibleManualIA) ? "HUD [F11]: ON" : "HUD [F11]: OFF";
                string instruccion = enModoCarrera ? " • [ESC] SALIR AL EDITOR" : " • CLIC EN 'AI CORE' O [F11] PARA HUD";
                statusTxt.Text = estadoAyuda + instruccion;
            }

            if (BuscarElementoPorTagIA(LienzoDashboard, "IAG_ModoBorder") is Border modoBorder)
            {
                modoBorder.Background = modoEntrenamientoIA ? new SolidColorBrush(Color.FromRgb(12, 32, 24)) : new SolidColorBrush(Color.FromRgb(38, 12, 20));
                modoBorder.BorderBrush = modoEntrenamientoIA ? brushVerde : brushCarrera;
            }
            if (BuscarElementoPorTagIA(LienzoDashboard, "IAG_ModoDot") is Ellipse modoDot)
            {
                modoDot.Fill = modoEntrenamientoIA ? brushVerde : brushCarrera;
            }
            if (BuscarElementoPorTagIA(LienzoDashboard, "IAG_ModoTxt") is TextBlock modoTxt)
            {
                modoTxt.Text = modoEntrenamientoIA ? "MODO ENTRENAMIENTO [F9]" : "MODO CARRERA [F9]";
                modoTxt.Foreground = modoEntrenamientoIA ? brushVerde : brushCarrera;
            }
            if (BuscarElementoPorTagIA(LienzoDashboard, "IAG_ModoSub") is TextBlock modoSub)
            {
                modoSub.Text = modoEntrenamientoIA ? "HUD [F11]: " + (hudVisibleManualIA ? "ACTIVO" : "OCULTO") + " • Pausa ON" : "Estrategia Vivo • HUD y Pausa OFF";
            }

            if (BuscarElementoPorTagIA(LienzoDashboard, "IAG_PantBorder") is Border pantBorder)
            {
                // In race mode the screen button is shown gray and locked, matching the refusal in
                // AlternarPantallaIngenieroIA.
                if (!modoEntrenamientoIA)
                {
                    pantBorder.Background = new SolidColorBrush(Color.FromRgb(18, 20, 26));
                    pantBorder.BorderBrush = brushGris;
                }
                else
                {
                    // Amber marks the panel on the main screen with the chart frozen; cyan marks
                    // it on the second monitor.
                    pantBorder.Background = panelEnPantallaPrincipalIA ? new SolidColorBrush(Color.FromRgb(38, 28, 10)) : new SolidColorBrush(Color.FromRgb(14, 28, 44));
                    pantBorder.BorderBrush = panelEnPantallaPrincipalIA ? brushTitanium : brushCyan;
                }
            }
            if (BuscarElementoPorTagIA(LienzoDashboard, "IAG_PantTxt") is TextBlock pantTxt)
            {
                if (!modoEntrenamientoIA)
                {
                    pantTxt.Text = "🔒 BLOQUEADO EN CARRERA";
                    pantTxt.Foreground = brushGris;
                }
                else
                {
                    pantTxt.Text = panelEnPantallaPrincipalIA ? "↩ VOLVER A MONITOR 2 [F10]" : "🖥️ PASAR A PANTALLA 1 [F10]";
                    pantTxt.Foreground = Brushes.White;
                }
            }
            if (BuscarElementoPorTagIA(LienzoDashboard, "IAG_PantSub") is TextBlock pantSub)
            {
                if (!modoEntrenamientoIA)
                {
                    pantSub.Text = "Seguridad Online Activa";
                    pantSub.Foreground = brushGris;
                }
                else
                {
                    pantSub.Text = panelEnPantallaPrincipalIA ? "Gráfica congelada para análisis" : "Analizar gráfica en pausa";
                    pantSub.Foreground = panelEnPantallaPrincipalIA ? brushTitanium : brushCyan;
                }
            }
        }
    }
}
