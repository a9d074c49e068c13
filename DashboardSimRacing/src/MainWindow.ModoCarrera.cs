/*
 * Event handlers and the per-tick loop of the dashboard window. The simulation and race-mode
 * buttons pick the data source. SimTimer_Tick reads the s-prefixed fields from the named
 * shared-memory block when enModoCarrera is set, or otherwise generates synthetic values. It then
 * redraws the canvas, passes timed alerts to ConsultarInteligenciaArtificial and polls the radio
 * key. Race mode restyles the window and places it on the primary monitor, on a secondary monitor,
 * or off-screen while the WiFi server runs. The rear-view camera repeatedly copies the screen
 * region areaCaptura into canvas widgets labelled RETROVISOR, and mouse drags, the wheel and the
 * keyboard move and resize that region.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Input;
using System.IO.MemoryMappedFiles;
using System.IO;
using System.Speech.Synthesis;
using System.Windows.Interop;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Toggles the test mode. Starting resets the simulated values to a standstill in first
        /// gear with full fuel and a zero tick counter, so the synthetic waveforms in SimTimer_Tick
        /// start from the same phase on each run. Stopping only halts the timer and restores the
        /// button, and the last values stay in place.
        /// </summary>
        private void BtnSimulacion_Click(object sender, RoutedEventArgs e)
        {
            simActiva = !simActiva;
            if (simActiva) { 
                BtnSimulacion.Content = idiomaActual == "en" ? "⏹ STOP SIMULATION" : "⏹ DETENER SIMULACIÓN"; 
                BtnSimulacion.Background = System.Windows.Media.Brushes.DarkRed; 
                sRpm = 0; sGear = 1; sSpd = 0; sThr = 0; sStr = 0; sTmp = 80; 
                sFuel = 100; 
                sClu = 0; sTick = 0; 
                simTimer.Start(); 

                // Detectar si existe la capa creada por el usuario (Oído, Voz, Radio)
                bool tieneIAIntegrada = false;
                // Only the top-level children of LienzoDashboard are scanned. An element counts as
                // the AI layer when its Tag text contains any of the four markers, and the
                // greeting is spoken only in that case.
                foreach (object obj in LienzoDashboard.Children)
                {
                    if (obj is UIElement el)
                    {
                        if (el is FrameworkElement fe && fe.Tag != null)
                        {
                            string tag = fe.Tag.ToString();
                            if (tag.Contains("FENSAVEX_AI") || tag.Contains("Subtitles") || tag.Contains("LiveCoach") || tag.Contains("IA_"))
                            {
                                tieneIAIntegrada = true;
                                break;
                            }
                        }
                    }
                }
                if (tieneIAIntegrada) HablarIngeniero("Sistema de telemetría activo. Listos para salir a pista.");
            } else { 
                BtnSimulacion.Content = idiomaActual == "en" ? "▶ TEST DASHBOARD" : "▶ PROBAR DASHBOARD"; 
                BtnSimulacion.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FF228822")); 
                simTimer.Stop(); 
            }
        }

        /// <summary>
        /// Matches on the button's Tag text, falling back to its Name, using a case-insensitive
        /// substring test. "Luces" is tested first, so a tag containing both words sends only the
        /// first key. A button matching neither word does nothing.
        /// </summary>
        private void BotonTactil_Click(object sender, RoutedEventArgs e) {
            Button btn = sender as Button;
            if (btn != null) {
                string btnTag = btn.Tag?.ToString() ?? btn.Name ?? "";
                if (btnTag.IndexOf("Luces", StringComparison.OrdinalIgnoreCase) >= 0) {
                    PulsarTecla(0x4C); 
                } else if (btnTag.IndexOf("Pit", StringComparison.OrdinalIgnoreCase) >= 0) {
                    PulsarTecla(0x50); 
                }
            }
        }

        /// <summary>
        /// Enters race mode. While esVersionPro is false, the VentanaLicencia dialog is shown
        /// first. Only a true result sets the flag, which then holds for the rest of the session;
        /// any other result returns before the layout is touched.
        /// </summary>
        private void BtnModoCarrera_Click(object sender, RoutedEventArgs e) 
        {
            if (!esVersionPro)
            {
                VentanaLicencia ventanaLic = new VentanaLicencia(idiomaActual);
                bool? resultadoLicencia = ventanaLic.ShowDialog();
                if (resultadoLicencia == true)
                {
                    esVersionPro = true;
                }
                else
                {
                    return; // Si el usuario cancela o la clave es incorrecta, no cambia de pantalla
                }
            }

            // The flag is set before the layout work, so every later SimTimer_Tick takes the
            // shared-memory branch instead of generating values.
            enModoCarrera = true;
            try 
            { 
                // Left, Top and WindowState are saved here because the code below overwrites all
                // three.
                posicionOriginalIzquierda = this.Left;
                posicionOriginalArriba = this.Top;
                estadoOriginal = this.WindowState;

                if (PanelIzquierdo != null) PanelIzquierdo.Visibility = Visibility.Collapsed; 
                if (PanelDerecho != null) PanelDerecho.Visibility = Visibility.Collapsed; 
                if (PanelSuperior != null) PanelSuperior.Visibility = Visibility.Collapsed; 
                
                // With the side and top panels collapsed, the central panel is anchored at the
                // top-left cell and spans three columns and two rows, so the dashboard fills the
                // whole grid.
                if (PanelCentral != null) 
                { 
                    Grid.SetColumn(PanelCentral, 0); 
                    Grid.SetRow(PanelCentral, 0); 
                    Grid.SetColumnSpan(PanelCentral, 3); 
                    Grid.SetRowSpan(PanelCentral, 2); 
                } 
                
                if (ViewboxLienzo != null) 
                {
                    ViewboxLienzo.Margin = new Thickness(0); 
                }

                // The window is made borderless and non-resizable while Normal; maximizing happens
                // later, once per target screen.
                this.WindowState = WindowState.Normal;   
                this.WindowStyle = WindowStyle.None;
                this.ResizeMode = ResizeMode.NoResize;

                // The selection index picks the output. 2 serves the canvas over WiFi, 1 targets
                // the first non-primary monitor, and any other value uses the primary monitor. A
                // missing combo counts as 0.
                int opcionPantalla = ComboPantallas != null ? ComboPantallas.SelectedIndex : 0;

                if (opcionPantalla == 2) 
                {
                    // In WiFi mode the server is given the canvas, the user is shown the address
                    // with its key to open on the tablet, and the window is moved to -10000, -10000
                    // instead of being shown on a monitor.
                    servidorWiFi.Iniciar(LienzoDashboard);
                    MessageBox.Show((idiomaActual == "en" ? "Open on the tablet: " : "Abre en la tablet: ") + "http://" + servidorWiFi.IpLocal + ":8080/?k=" + servidorWiFi.Clave, "FENSAVEX Studio Pro");
                    this.Left = -10000; this.Top = -10000; 
                }
                else
                {
                    // Any running WiFi server is stopped in the local display modes. The secondary
                    // screen is the first entry in AllScreens whose Primary flag is false.
                    servidorWiFi.Detener();

                    IntPtr hwnd = new WindowInteropHelper(this).Handle;
                    System.Windows.Forms.Screen pantallaPrincipal = System.Windows.Forms.Screen.PrimaryScreen;
                    System.Windows.Forms.Screen pantallaSecundaria = null;

                    foreach (System.Windows.Forms.Screen s in System.Windows.Forms.Screen.AllScreens) 
                    {
                        if (!s.Primary) 
                        { 
                            pantallaSecundaria = s; 
                            break; 
                        }
                    }

                    if (opcionPantalla == 1) 
                    { 
                        if (pantallaSecundaria != null) 
                        { 
                            System.Drawing.Rectangle b = pantallaSecundaria.Bounds; 
                            // The window is first placed as a 400 by 300 rectangle inside the
                            // target screen, then given that screen's full bounds, and only then
                            // maximized. The maximize therefore applies to the monitor the window
                            // now lies on.
                            SetWindowPos(hwnd, IntPtr.Zero, b.X + 10, b.Y + 10, 400, 300, 0x0040); 
                            SetWindowPos(hwnd, IntPtr.Zero, b.X, b.Y, b.Width, b.Height, 0x0040); 
                            this.WindowState = WindowState.Maximized; 
                        } 
                        else 
                        { 
                            // With no secondary screen, the user is told to extend the desktop,
                            // and the dashboard falls back to the primary screen's bounds in a
                            // single positioning call.
                            MessageBox.Show("Windows solo detecta un monitor activo. Revisa que en Configuración de pantalla de Windows esté en modo 'Ampliar estas pantallas'."); 
                            System.Drawing.Rectangle b = pantallaPrincipal.Bounds; 
                            SetWindowPos(hwnd, IntPtr.Zero, b.X, b.Y, b.Width, b.Height, 0x0040); 
                            this.WindowState = WindowState.Maximized; 
                        } 
                    }
                    else 
                    { 
                        System.Drawing.Rectangle b = pantallaPrincipal.Bounds; 
                        SetWindowPos(hwnd, IntPtr.Zero, b.X + 10, b.Y + 10, 400, 300, 0x0040); 
                        SetWindowPos(hwnd, IntPtr.Zero, b.X, b.Y, b.Width, b.Height, 0x0040); 
                        this.WindowState = WindowState.Maximized;
                    }
                }

                // Only direct Button children of ContenedorLienzo are wired. Removing the handler
                // before adding it keeps exactly one subscription per button, even when race mode
                // is entered again.
                foreach (object obj in ContenedorLienzo.Children) 
                { 
                    if (obj is Button btn) 
                    { 
                        btn.Click -= BotonTactil_Click; 
                        btn.Click += BotonTactil_Click; 
                    } 
                }

                // Any earlier view and map are disposed, accessor first. The named 2048-byte map
                // is then created or opened, so any other process opening the same name sees the
                // same memory.
                if (mmf != null) 
                { 
                    accessor?.Dispose(); 
                    mmf.Dispose(); 
                }
                
                mmf = MemoryMappedFile.CreateOrOpen("FENSAVEX_Telemetry", 2048); 
                accessor = mmf.CreateViewAccessor(); 

                // Starting the timer here drives the shared-memory read path in SimTimer_Tick,
                // because enModoCarrera is now true.
                if (simTimer != null) 
                {
                    simTimer.Start();
                }
            }
            catch (Exception ex) 
            { 
                // Any failure during the switch is reported in a message box instead of
                // propagating out of the click handler.
                MessageBox.Show("Error al cambiar de pantalla: " + ex.Message); 
            }
        }

        /// <summary>
        /// Toggles the rear-view capture. The timer, its 33 ms interval (about 30 frames per
        /// second) and the mouse handlers on MonitorVideoUI are created only on the first
        /// activation. Later toggles just stop or restart the same timer, so the handlers are never
        /// attached twice.
        /// </summary>
        private void BtnActivarCamara_Click(object sender, RoutedEventArgs e) 
        {
            if (camaraActiva) 
            { 
                timerRetrovisor.Stop(); 
                camaraActiva = false; 
                BtnActivarCamara.Content = "📷 CÁMARA RETROVISOR (OFF)"; 
            }
            else 
            {
                if (timerRetrovisor == null) 
                { 
                    timerRetrovisor = new System.Windows.Threading.DispatcherTimer(); 
                    timerRetrovisor.Interval = TimeSpan.FromMilliseconds(33); 
                    timerRetrovisor.Tick += CapturarRetrovisor_Tick; 
                    
                    if (MonitorVideoUI != null) 
                    { 
                        MonitorVideoUI.MouseLeftButtonDown += MonitorVideoUI_MouseLeftButtonDown; 
                        MonitorVideoUI.MouseMove += MonitorVideoUI_MouseMove; 
                        MonitorVideoUI.MouseLeftButtonUp += MonitorVideoUI_MouseLeftButtonUp; 
                        MonitorVideoUI.MouseWheel += MonitorVideoUI_MouseWheel; 
                    }
                    
                    // This check runs only when the timer is first created. A width of 0 (never
                    // set) or 640 is replaced by a 600 by 200 region starting at X 660, Y 0; any
                    // other width is kept.
                    if (areaCaptura.Width == 0 || areaCaptura.Width == 640)
                    {
                        areaCaptura = new System.Drawing.Rectangle(660, 0, 600, 200); 
                    }
                } 
                timerRetrovisor.Start(); 
                camaraActiva = true; 
                BtnActivarCamara.Content = "📷 CÁMARA RETROVISOR (ON)"; 
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree for the first Image. Each node is tested before
        /// its children, and the result is null when none exists.
        /// </summary>
        private Image EncontrarImagen(DependencyObject parent)
        {
            if (parent is Image img) return img;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                Image res = EncontrarImagen(VisualTreeHelper.GetChild(parent, i));
                if (res != null) return res;
            }
            return null;
        }

        /// <summary>
        /// Each tick copies areaCaptura from the screen into a GDI bitmap, converts it to a frozen
        /// BitmapSource and shows it in MonitorVideoUI. The same frame is then painted as a brush
        /// into every canvas widget that contains a RETROVISOR label. Any exception skips that
        /// frame silently, and the next tick tries again.
        /// </summary>
        private void CapturarRetrovisor_Tick(object sender, EventArgs e) 
        {
            try { 
                // Regions of 10 pixels or less in either dimension are not captured. The zoom
                // handlers never shrink the area below 100 by 40.
                if (areaCaptura.Width <= 10 || areaCaptura.Height <= 10) return; 
                using (System.Drawing.Bitmap capturaBitmap = new System.Drawing.Bitmap(areaCaptura.Width, areaCaptura.Height)) 
                { 
                    using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(capturaBitmap)) 
                    { 
                        g.CopyFromScreen(areaCaptura.X, areaCaptura.Y, 0, 0, areaCaptura.Size, System.Drawing.CopyPixelOperation.SourceCopy); 
                    } 
                    // GetHbitmap creates a separate GDI bitmap handle that the managed Bitmap does
                    // not own. The finally block deletes that handle after conversion, even when
                    // the conversion throws.
                    IntPtr hBitmap = capturaBitmap.GetHbitmap(); 
                    try { 
                        System.Windows.Media.Imaging.BitmapSource bitmapSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(hBitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions()); 
                        // Freezing makes the frame immutable, so the same image can back both
                        // MonitorVideoUI and the brush built from it.
                        bitmapSource.Freeze(); 
                        MonitorVideoUI.Source = bitmapSource; 
                        RenderOptions.SetBitmapScalingMode(MonitorVideoUI, BitmapScalingMode.LowQuality); 
                        
                        // The brush stretches the frame to fill each target background, and it is
                        // frozen for the same reason as the image.
                        ImageBrush imageBrush = new ImageBrush(bitmapSource);
                        imageBrush.Stretch = Stretch.Fill;
                        imageBrush.Freeze();

                        // Each qualifying top-level child gets its own yaPintado flag, so at most
                        // one background per widget receives the video.
                        foreach (UIElement obj in LienzoDashboard.Children)
                        {
                            if (ContieneTextoRetrovisor(obj))
                            {
                                bool yaPintado = false;
                                AplicarVideoYCristal(obj, imageBrush, ref yaPintado);
                            }
                        }
                    } 
                    finally { DeleteObject(hBitmap); } 
                } 
            } catch {
            }
        }

        /// <summary>
        /// Depth-first, case-insensitive search for any TextBlock whose text contains RETROVISOR. A
        /// null node returns false.
        /// </summary>
        private bool ContieneTextoRetrovisor(DependencyObject parent)
        {
            if (parent == null) return false;
            if (parent is TextBlock tb && tb.Text.IndexOf("RETROVISOR", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                if (ContieneTextoRetrovisor(VisualTreeHelper.GetChild(parent, i))) return true;
            }
            return false;
        }

        /// <summary>
        /// Walks a widget depth-first, testing a parent before its children. Every TextBlock, Image
        /// and Path is made fully transparent so nothing covers the video. The first Border, Panel
        /// or Control reached takes the video brush with high-quality scaling and sets fondoPintado
        /// through the ref, so every later one in the same walk gets a transparent background
        /// instead. Example: a Border holding a Grid gets the video on the Border and a clear Grid.
        /// </summary>
        private void AplicarVideoYCristal(DependencyObject obj, ImageBrush brocha, ref bool fondoPintado) 
        {
            if (obj == null) return;

            if (obj is TextBlock tb) { 
            tb.Opacity = 0; 
        } else if (obj is Image img) { 
            img.Opacity = 0; 
        } else if (obj is System.Windows.Shapes.Path p) { 
            p.Opacity = 0; 
        }

            if (obj is Border border) 
            { 
                if (!fondoPintado) { 
                border.Background = brocha; 
                RenderOptions.SetBitmapScalingMode(border, BitmapScalingMode.HighQuality); 
                fondoPintado = true; 
            } else { 
                border.Background = Brushes.Transparent; 
            } 
        }
            else if (obj is Panel panel) 
            { 
                if (!fondoPintado) { 
                panel.Background = brocha; 
                RenderOptions.SetBitmapScalingMode(panel, BitmapScalingMode.HighQuality); 
                fondoPintado = true; 
            } else { 
                panel.Background = Brushes.Transparent; 
            } 
        }
            else if (obj is Control ctrl) 
            { 
                if (!fondoPintado) { 
                ctrl.Background = brocha; 
                RenderOptions.SetBitmapScalingMode(ctrl, BitmapScalingMode.HighQuality); 
                fondoPintado = true; 
            } else { 
                ctrl.Background = Brushes.Transparent; 
            } 
        }

            int childrenCount = VisualTreeHelper.GetChildrenCount(obj); 
            for (int i = 0; i < childrenCount; i++) 
            { 
            AplicarVideoYCristal(VisualTreeHelper.GetChild(obj, i), brocha, ref fondoPintado); 
        } 
        }

        // CONTROLES MANUALES CON RATÓN (Clic y Arrastrar)
        private void MonitorVideoUI_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) 
        { 
            // Starts a drag by recording the anchor point and capturing the mouse. The capture
            // keeps MouseMove and MouseLeftButtonUp arriving even when the pointer leaves
            // MonitorVideoUI.
            camaraArrastrando = true; 
            ptInicioCamara = e.GetPosition(MonitorVideoUI); 
            MonitorVideoUI.CaptureMouse(); 
        }

        private void MonitorVideoUI_MouseMove(object sender, MouseEventArgs e) 
        { 
            // Each move shifts the capture region by three screen pixels per preview pixel,
            // opposite to the drag, then resets the anchor so movement stays incremental. Example:
            // dragging 10 pixels right lowers X by 30, bringing more of the left side into view. X
            // and Y are clamped at zero.
            if (camaraArrastrando) 
            { 
                Point p = e.GetPosition(MonitorVideoUI); 
                double difX = ptInicioCamara.X - p.X; 
                double difY = ptInicioCamara.Y - p.Y; 
                areaCaptura.X += (int)(difX * 3.0); 
                areaCaptura.Y += (int)(difY * 3.0); 
                if (areaCaptura.X < 0) areaCaptura.X = 0; 
                if (areaCaptura.Y < 0) areaCaptura.Y = 0; 
                ptInicioCamara = p; 
            } 
        }

        private void MonitorVideoUI_MouseLeftButtonUp(object sender, MouseButtonEventArgs e) 
        { 
            // Ends the drag and releases the mouse capture taken on button down.
            camaraArrastrando = false; 
            MonitorVideoUI.ReleaseMouseCapture(); 
        }

        private void MonitorVideoUI_MouseWheel(object sender, MouseWheelEventArgs e) 
        { 
        }

        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e) 
        { 
            // Handled at window level through the preview event, and only while the camera is
            // active. Wheel up narrows the region by 40 by 15 pixels, with floors of 100 by 40,
            // and moves X by 20 and Y by 7 (integer halves) to keep it roughly centred; wheel down
            // does the reverse. Example: 600 by 200 at (660, 0) becomes 560 by 185 at (680, 7)
            // after one notch up.
            if (!camaraActiva) return; 
            int zoomW = 40; 
            int zoomH = 15; 
            if (e.Delta > 0) 
            { 
                // EFECTO ZOOM ACERCAR (Reduce el tamaño)
                areaCaptura.Width = Math.Max(100, areaCaptura.Width - zoomW); 
                areaCaptura.Height = Math.Max(40, areaCaptura.Height - zoomH); 
                areaCaptura.X += zoomW / 2; 
                areaCaptura.Y += zoomH / 2; 
            }
            else 
            { 
                // EFECTO GRAN ANGULAR (Aumenta el tamaño y muestra más horizonte)
                areaCaptura.Width += zoomW; 
                areaCaptura.Height += zoomH; 
                areaCaptura.X -= zoomW / 2; 
                areaCaptura.Y -= zoomH / 2; 
                
                if (areaCaptura.X < 0) areaCaptura.X = 0; 
                if (areaCaptura.Y < 0) areaCaptura.Y = 0; 
            }
            // Marking the event handled stops the wheel from also scrolling other controls.
            e.Handled = true; 
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e) 
        { 
            // Arrow keys move the region by 5 pixels, or by 20 with either Shift held. Plus and
            // minus, from the main row or the keypad, zoom by the same amounts as the wheel. Any
            // other key leaves areaCaptura unchanged. Like the wheel, only while the camera is active.
            if (!camaraActiva) return; 
            int pasoMovimiento = (Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift)) ? 20 : 5; 
            
            int changeWZoom = 40; 
            int changeHZoom = 15; 

            switch (e.Key) 
            { 
                // FLECHAS
                case Key.Up: areaCaptura.Y -= pasoMovimiento; e.Handled = true; break; 
                case Key.Down: areaCaptura.Y += pasoMovimiento; e.Handled = true; break; 
                case Key.Left: areaCaptura.X -= pasoMovimiento; e.Handled = true; break; 
                case Key.Right: areaCaptura.X += pasoMovimiento; e.Handled = true; break; 
                
                // TECLAS + / -
                case Key.Add: 
                case Key.OemPlus: 
                    areaCaptura.Width = Math.Max(100, areaCaptura.Width - changeWZoom); 
                    areaCaptura.Height = Math.Max(40, areaCaptura.Height - changeHZoom); 
                    areaCaptura.X += changeWZoom / 2; 
                    areaCaptura.Y += changeHZoom / 2; 
                    e.Handled = true; 
                    break; 
                    
                case Key.Subtract: 
                case Key.OemMinus: 
                    areaCaptura.Width += changeWZoom; 
                    areaCaptura.Height += changeHZoom; 
                    areaCaptura.X -= changeWZoom / 2; 
                    areaCaptura.Y -= changeHZoom / 2; 
                    e.Handled = true; 
                    break; 
            } 
            // The clamp runs after every key, including the arrows, so Up or Left never pushes the
            // origin below zero.
            if (areaCaptura.X < 0) areaCaptura.X = 0; 
            if (areaCaptura.Y < 0) areaCaptura.Y = 0; 
        }

        /// <summary>
        /// Per-tick loop. It fills the s-prefixed fields from shared memory in race mode, or from
        /// synthetic waveforms otherwise. It then redraws the canvas, periodically sends one
        /// prioritized alert, polls the V key for the radio, and refreshes the engineer panel.
        /// </summary>
        private void SimTimer_Tick(object sender, EventArgs e) 
        { 
            if (enModoCarrera) 
            { 
                try { 
                    // The map is reopened on demand when it is missing, so race mode can still
                    // read data if setup did not create it.
                    if (mmf == null) { 
                        mmf = MemoryMappedFile.CreateOrOpen("FENSAVEX_Telemetry", 2048); 
                        accessor = mmf.CreateViewAccessor(); 
                    } 
                    if (accessor != null) { 
                        // Layout of the 2048-byte block: 8-byte doubles at offsets 0 to 40, sGear
                        // as a 4-byte int at 48, doubles from 52 to 436, 4-byte int flags from 444
                        // to 508, the field size at 512, and sMiX and sMiY at 600 and 608. A read
                        // failure is swallowed by the catch, so fields not yet read keep their
                        // previous values.
                        sRpm = accessor.ReadDouble(0); sMaxRpm = accessor.ReadDouble(8); sSpd = accessor.ReadDouble(16); sThr = accessor.ReadDouble(24); sBrk = accessor.ReadDouble(32); sClu = accessor.ReadDouble(40); sGear = accessor.ReadInt32(48); sFuel = accessor.ReadDouble(52); sMaxFuel = accessor.ReadDouble(60); sFuelPerLap = accessor.ReadDouble(68); sFuelLaps = accessor.ReadDouble(76); sFuelAdd = accessor.ReadDouble(84); sLapTime = accessor.ReadDouble(92); sLastLap = accessor.ReadDouble(100); sBestLap = accessor.ReadDouble(108); sPB = accessor.ReadDouble(116); sPred = accessor.ReadDouble(124); sDelta = accessor.ReadDouble(132); sSessBestDelta = accessor.ReadDouble(140); sSec1 = accessor.ReadDouble(148); sSec2 = accessor.ReadDouble(156); sSec3 = accessor.ReadDouble(164); sGapA = accessor.ReadDouble(172); sGapB = accessor.ReadDouble(180); sBBias = accessor.ReadDouble(188); sAbsLvl = accessor.ReadDouble(196); sTcLvl = accessor.ReadDouble(204); sTc2Lvl = accessor.ReadDouble(212); sEngBrk = accessor.ReadDouble(220); sEngMap = accessor.ReadDouble(228); sMguk = accessor.ReadDouble(236); sPsiFL = accessor.ReadDouble(244); sPsiFR = accessor.ReadDouble(252); sPsiRL = accessor.ReadDouble(260); sPsiRR = accessor.ReadDouble(268); sTireFL = accessor.ReadDouble(276); sTireFR = accessor.ReadDouble(284); sTireRL = accessor.ReadDouble(292); sTireRR = accessor.ReadDouble(300); sBrakeFL = accessor.ReadDouble(308); sBrakeFR = accessor.ReadDouble(316); sBrakeRL = accessor.ReadDouble(324); sBrakeRR = accessor.ReadDouble(332); sWearFL = accessor.ReadDouble(340); sWearFR = accessor.ReadDouble(348); sWearRL = accessor.ReadDouble(356); sWearRR = accessor.ReadDouble(364); sTimeLeft = accessor.ReadDouble(372); sTimeOfDay = accessor.ReadDouble(380); sPos = accessor.ReadDouble(388); sLap = accessor.ReadDouble(396); sTotalLaps = accessor.ReadDouble(404); sAirT = accessor.ReadDouble(412); sTrackT = accessor.ReadDouble(420); sWaterT = accessor.ReadDouble(428); sOilT = accessor.ReadDouble(436); sPit = accessor.ReadInt32(444); sAbsAct = accessor.ReadInt32(448); sTcAct = accessor.ReadInt32(452); sHL = accessor.ReadInt32(456); sHB = accessor.ReadInt32(460); sIndL = accessor.ReadInt32(464); sIndR = accessor.ReadInt32(468); sHaz = accessor.ReadInt32(472); sWip = accessor.ReadInt32(476); sIgn = accessor.ReadInt32(480); sFY = accessor.ReadInt32(484); sFB = accessor.ReadInt32(488); sFG = accessor.ReadInt32(492); sFW = accessor.ReadInt32(496); sFBlk = accessor.ReadInt32(500); sSpotL = accessor.ReadInt32(504); sSpotR = accessor.ReadInt32(508); sCoches = accessor.ReadInt32(512); sMiX = accessor.ReadDouble(600); sMiY = accessor.ReadDouble(608); 
                        // Ten rivals follow as X,Y double pairs of 16 bytes each, occupying
                        // offsets 616 to 775.
                        int mapOffset = 616; 
                        for(int i=0; i<10; i++) 
                        { sRivalesX[i] = accessor.ReadDouble(mapOffset); sRivalesY[i] = accessor.ReadDouble(mapOffset + 8); mapOffset += 16; } 
                        sTempFL = accessor.ReadDouble(276); sTempFR = accessor.ReadDouble(284); sTempRL = accessor.ReadDouble(292); sTempRR = accessor.ReadDouble(300); 
                        // Radar slots are 20 bytes each starting at 512: a 4-byte int, then two
                        // doubles for X and Y. Slot n therefore starts at 512 + 20 × (n - 1), and
                        // slot 4 ends at 591.
                        sRadarC1 = accessor.ReadInt32(512); sRadX1 = accessor.ReadDouble(516); sRadY1 = accessor.ReadDouble(524); 
                        sRadarC2 = accessor.ReadInt32(532); sRadX2 = accessor.ReadDouble(536); sRadY2 = accessor.ReadDouble(544); 
                        sRadarC3 = accessor.ReadInt32(552); sRadX3 = accessor.ReadDouble(556); sRadY3 = accessor.ReadDouble(564); 
                        sRadarC4 = accessor.ReadInt32(572); sRadX4 = accessor.ReadDouble(576); sRadY4 = accessor.ReadDouble(584); 
                    } 
                } catch {}
                // The tick counter and maxRpmHistorico update even when the read failed.
                sTick++; 
                if (sRpm > maxRpmHistorico) maxRpmHistorico = sRpm; 
            }
            else 
            { 
                // Synthetic mode uses fixed increments per tick. sRpm climbs by 45, so it passes
                // 8500 after 189 ticks, then wraps to 0 while sGear steps up, cycling from 1 to 7
                // and back to 1. sSpd resets after passing 320 (about 400 ticks), and sFuel
                // refills to 100 after about 5000 ticks at 0.02 each.
                sMaxRpm = 8500; 
                sTick++; 
                sRpm += 45; 
                sSpd += 0.8; 
                sFuel -= 0.02;
                sWaterT += 0.02;
                sLapTime += 0.1;
                sDelta = Math.Sin(sTick / 20.0) * 0.5;
                // sThr swings between 0 and 100 on a sine with a period of about 126 ticks (2π ×
                // 20), in phase with the ±0.5 sDelta. sBrk reads 80 whenever sThr is below 20, and
                // sClu follows a slower cosine between 0 and 100.
                sThr = (Math.Sin(sTick / 20.0) + 1) * 50;
                sBrk = sThr < 20 ? 80 : 0;
                sClu = (Math.Cos(sTick / 30.0) + 1) * 50;
                sPsiFL = 26.5; sPsiFR = 26.5; sPsiRL = 26.0; sPsiRR = 26.0; 
                sTireFL = 85; sTireFR = 85; sTireRL = 82; sTireRR = 82; 
                sBrakeFL = 350; sBrakeFR = 350; sBrakeRL = 300; sBrakeRR = 300; 
                if (sRpm > sMaxRpm) 
                { 
                    sRpm = 0; 
                    sGear++; 
                    if (sGear > 7) sGear = 1; 
                } 
                if (sSpd > 320) sSpd = 0; 
                if (sFuel <= 0) sFuel = 100; 
                // The lamp flags follow tick patterns: sPit is on for 20 of every 40 ticks, and
                // sHL for 30 of every 60. Within each 80 ticks, sSpotL is on for ticks 0–19 and
                // sSpotR for ticks 61–79.
                sPit = (sTick % 40 < 20) ? 1 : 0; sHL = (sTick % 60 < 30) ? 1 : 0; sIgn = 1; 
                sSpotL = (sTick % 80 < 20) ? 1 : 0; sSpotR = (sTick % 80 > 60) ? 1 : 0; 
                // Radar car 1 circles at radius 15. Car 2 sits at X -8 and slides Y from -25 to
                // 34, and it is present for 60 of every 100 ticks. Slots 3 and 4 stay empty.
                sRadarC1 = 1; sRadX1 = Math.Sin(sTick / 15.0) * 15; sRadY1 = Math.Cos(sTick / 15.0) * 15; 
                sRadarC2 = (sTick % 100 < 60) ? 1 : 0; sRadX2 = -8; sRadY2 = (sTick % 60) - 25; 
                sRadarC3 = 0; sRadarC4 = 0; 
                // Temperatures sawtooth from 50 to 119 at the front and from 40 to 109 at the
                // rear, restarting every 70 ticks.
                sTempFL = 50 + (sTick % 70); sTempFR = 50 + (sTick % 70); sTempRL = 40 + (sTick % 70); sTempRR = 40 + (sTick % 70); 
                // The own car traces an ellipse of half-axes 500 and 200 about the origin, and
                // rival 0 follows the same path 20 ticks behind.
                sMiX = Math.Sin(sTick / 30.0) * 500; sMiY = Math.Cos(sTick / 30.0) * 200; 
                sRivalesX[0] = Math.Sin((sTick - 20) / 30.0) * 500; sRivalesY[0] = Math.Cos((sTick - 20) / 30.0) * 200; 
            } 

            // Runs in both modes after the fields are set, so the canvas always reflects this
            // tick's values.
            ProcesarLienzoRecursivo(LienzoDashboard); 

            // === INTEGRACIÓN CON INGENIERO DE RADIO AUTÓNOMO ===
            if (enModoCarrera || simActiva)
            {
                // The counter advances only while racing or simulating, so time spent idle does
                // not bring the next check closer.
                contadorSilencioIngeniero++;
                // Intervalo de 1200 ticks para no saturar de voz
                if (contadorSilencioIngeniero >= 1200)
                {
                    contadorSilencioIngeniero = 0;

                    // Same AI-layer test as the simulation button, over top-level children only.
                    // Without such a layer, no alert is built.
                    bool tieneIAIntegrada = false;
                    foreach (FrameworkElement fe in LienzoDashboard.Children)
                    {
                        if (fe.Tag != null)
                        {
                            string tag = fe.Tag.ToString();
                            if (tag.Contains("FENSAVEX_AI") || tag.Contains("Subtitles") || tag.Contains("LiveCoach") || tag.Contains("IA_"))
                            {
                                tieneIAIntegrada = true;
                                break;
                            }
                        }
                    }

                    if (tieneIAIntegrada)
                    {
                        // Alerts are checked in priority order, and only the first match is sent.
                        // The order is: any wear below 30, a front brake above 800, fuel for under
                        // two laps, sDelta above 1.5, then sWaterT above 105. Example: sFuel 5
                        // with sFuelPerLap 3 gives 5 < 6, so the fuel alert goes out unless the
                        // wear or brake test already matched.
                        string alertaSecretaIA = "";

                        // Evaluamos el estado crítico del coche en tiempo real
                        if (sWearFL < 30 || sWearFR < 30 || sWearRL < 30 || sWearRR < 30)
                        {
                            alertaSecretaIA = "Alerta del sistema: Los neumáticos han caído por debajo del 30% de vida. Avisa al piloto de la pérdida de grip inminente y plantea estrategia de box.";
                        }
                        else if (sBrakeFL > 800 || sBrakeFR > 800)
                        {
                            alertaSecretaIA = "Alerta del sistema: Frenos delanteros por encima de 800 grados. Riesgo extremo de fading. Pídele que levante el pie antes de la curva (lift and coast) o mueva el Brake Bias hacia atrás.";
                        }
                        else if (sFuel > 0 && sFuelPerLap > 0 && sFuel < (sFuelPerLap * 2))
                        {
                            alertaSecretaIA = "Alerta del sistema: Gasolina para menos de dos vueltas. Llama al piloto a boxes urgentemente o dile que use un mapa de motor de ahorro extremo.";
                        }
                        else if (sDelta > 1.5)
                        {
                            alertaSecretaIA = "Alerta del sistema: El ritmo del coche ha caído, está perdiendo más de un segundo y medio en esta vuelta. Dale un mensaje breve de ánimo y concentración.";
                        }
                        else if (sWaterT > 105)
                        {
                            alertaSecretaIA = "Alerta del sistema: Temperatura del agua crítica. Pídele que salga del rebufo del coche de delante para refrigerar (clean air).";
                        }

                        // Nothing is sent while escuchandoRadio is set. The context string is
                        // built on the timer's thread before Task.Run, so the background query
                        // receives the values from this tick.
                        if (!string.IsNullOrEmpty(alertaSecretaIA) && !escuchandoRadio)
                        {
                            // Diferenciamos la consulta automática silenciosa para que la IA no confunda al coordinador
                            string contextoCoche = GenerarContextoTelemetria();
                            
                            // Usamos un Task para que la consulta en segundo plano no bloquee el bucle
                            System.Threading.Tasks.Task.Run(() => 
                            {
                                ConsultarInteligenciaArtificial("EVENTO DE PISTA AUTOMÁTICO (No es un mensaje de voz del piloto): " + alertaSecretaIA, contextoCoche);
                            });
                        }
                    }
                }
            }

            // === RECEPCIÓN INSTANTÁNEA POR HARDWARE (BYPASS DE WPF) ===
            // Leemos directamente el estado del teclado del sistema operativo
            bool estaPulsadaFisicamente = (GetAsyncKeyState(0x56) & 0x8000) != 0; // 0x56 es la tecla 'V'

            // Si la tecla está pulsada y en el ciclo anterior no lo estaba, disparamos el motor
            if (estaPulsadaFisicamente && !teclaRadioPulsadaAnteriormente)
            {
                EjecutarAccionBotonTactil(null, "RADIO", 0);
            }
            // Storing this tick's state makes a held key fire only once; a new press needs a
            // release seen on some tick in between. Sampling happens once per tick, so that is the
            // timing resolution.
            teclaRadioPulsadaAnteriormente = estaPulsadaFisicamente;

            // The panel is refreshed on every tick in both modes, after the alert and radio
            // checks.
            ActualizarPanelIngenieroIA();
        }
    
        /// <summary>
        /// Depth-first search below raiz for the first FrameworkElement whose Tag text equals
        /// tagBuscado exactly, with case-sensitive comparison. Each child is tested before its own
        /// subtree, and raiz itself is never tested. Returns null when nothing matches.
        /// </summary>
        private System.Windows.FrameworkElement BuscarElementoPorTagIA(System.Windows.DependencyObject raiz, string tagBuscado)
        {
            if (raiz == null) return null;
            int hijos = System.Windows.Media.VisualTreeHelper.GetChildrenCount(raiz);
            for (int i = 0; i < hijos; i++)
            {
                System.Windows.DependencyObject hijo = System.Windows.Media.VisualTreeHelper.GetChild(raiz, i);
                if (hijo is System.Windows.FrameworkElement fe && fe.Tag != null && fe.Tag.ToString() == tagBuscado)
                {
                    return fe;
                }
                System.Windows.FrameworkElement res = BuscarElementoPorTagIA(hijo, tagBuscado);
                if (res != null) return res;
            }
            return null;
        }
    }
}
