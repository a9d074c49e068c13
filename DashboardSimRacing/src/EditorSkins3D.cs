/*
 * Shows a car's 3D meshes in a floating orbit-and-zoom window and renders that same scene
 * off-screen into image files. The mesh list and the current skin bitmap go through
 * ConstruirEscenaCoche, which builds one Model3DGroup and keeps the body's diffuse and specular
 * materials, the floor and the paintable models in an Escena3DConstruida. The window, the JPG
 * preview, the transparent PNG and the four-view sheet all frame that scene with the same yaw,
 * pitch and distance camera formula around its bounding-box centre. Static fields hold the single
 * open window, its live-texture callback, and the framing saved for the preview, so AbrirVista3D
 * has to run before ActualizarTexturaEnVivo can do anything. The two exports call
 * ExigirLicenciaPro first and write nothing if it returns false.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace DashboardSimRacing
{
    /// <summary>
    /// Visor 3D interactivo de ShowRoom con control explícito de especularidad
    /// y repintado en tiempo real de texturas embebidas del archivo .kn5.
    /// </summary>
    public static class EditorSkins3D
    {
        /// <summary>
        /// Framing, background and finish saved with the "Fijar para preview.jpg" button and read
        /// both when a window opens and by GenerarPreviewJpg. Yaw and pitch are in degrees, and the
        /// distance is stored as a multiple of the scene radius, so it carries over to cars of any
        /// size.
        /// </summary>
        private static double previewYaw = -36;
        private static double previewPitch = 13;
        private static double previewFactorDist = 2.35;
        /// <summary>
        /// Either 0 or 180, because the flip button adds 180 modulo 360. It is added to yaw inside
        /// every camera formula, so the 180° flip survives the fixed view presets.
        /// </summary>
        private static double previewOffset180 = 0;
        private static FondoShowroom previewFondo = FondoShowroom.Oscuro;
        private static AcabadoPintura previewAcabado = AcabadoPintura.Brillo;

        /// <summary>
        /// Holds everything the window and the off-screen renders need to change or frame a built
        /// scene. The body's diffuse and specular materials stay unfrozen so that their brush and
        /// power can be swapped in place. The floor is kept both as a model, so it can be hidden
        /// from a render, and as its diffuse material, so its colour can follow the background
        /// choice.
        /// </summary>
        private class Escena3DConstruida
        {
            public Model3DGroup GrupoModelo;
            public DiffuseMaterial MaterialDifusoCarroceria;
            public SpecularMaterial MaterialEspecularCarroceria;
            public DiffuseMaterial MaterialSuelo;
            public GeometryModel3D ModeloSuelo;
            /// <summary>
            /// Centre is the midpoint of the in-range vertex bounds, and Limites is that same box.
            /// Radio is half the box diagonal and never less than 1, and it scales the orbit
            /// distance and the floor disc.
            /// </summary>
            public Point3D Centro;
            public double Radio;
            public Rect3D Limites;
            /// <summary>
            /// Models drawn with the body material. The click-to-place hit test ignores every other
            /// model, so decals land only on the selected paint surface.
            /// </summary>
            public HashSet<GeometryModel3D> ModelosPintables;
        }

        /// <summary>
        /// The numeric order of both enums is the item order of the toolbar combo boxes, because
        /// selections are cast straight from SelectedIndex and back.
        /// </summary>
        public enum FondoShowroom { Oscuro, Claro, Garaje }
        public enum AcabadoPintura { Brillo, Satinado, Mate }

        /// <summary>
        /// Returns true without showing anything when a licence file exists and VentanaLicencia
        /// accepts its text. Any read or validation exception is swallowed, and the code then falls
        /// through to the modal licence dialog, whose result true is the only other way to get
        /// true.
        /// </summary>
        public static bool ExigirLicenciaPro(string idioma)
        {
            try
            {
                // The key file is read from the user's roaming application-data folder on every
                // call, so a licence that becomes valid is picked up on the next export with no
                // restart.
                string licPath = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "fensavex_licencia.key");
                if (File.Exists(licPath) && VentanaLicencia.ValidarArchivoLicencia(File.ReadAllText(licPath))) return true;
            }
            catch { }

            var win = new VentanaLicencia(idioma);
            return win.ShowDialog() == true;
        }

        /// <summary>
        /// Only one floating window is tracked. AbrirVista3D closes the old one before it stores a
        /// new one, and the Closed handler clears both fields.
        /// </summary>
        private static Window ventanaFlotanteActiva = null;
        /// <summary>
        /// Points to the open window's texture-swap function so code outside that window can
        /// repaint the body. It is null whenever no window is open.
        /// </summary>
        private static Action<BitmapSource> actualizarTexturaFlotante = null;

        /// <summary>
        /// IsLoaded also catches a window that was created but is not yet shown, or that has
        /// already been torn down while the reference is still set.
        /// </summary>
        public static bool EstaVista3DAbierta => ventanaFlotanteActiva != null && ventanaFlotanteActiva.IsLoaded;

        /// <summary>
        /// Does nothing when the bitmap is null or no window is open. Otherwise only the body's
        /// diffuse brush is replaced, with no rebuild of the geometry.
        /// </summary>
        public static void ActualizarTexturaEnVivo(BitmapSource nuevaTextura)
        {
            if (nuevaTextura != null && EstaVista3DAbierta)
            {
                actualizarTexturaFlotante?.Invoke(nuevaTextura);
            }
        }

        /// <summary>
        /// Builds the scene and opens a non-modal window owned by owner, so the caller carries on
        /// at once. Orbit, zoom, the view presets and the auto-spin all change locals captured by
        /// the event lambdas and then call ActualizarCamara. obtenerTexturaActual adds a refresh
        /// button only when it is given. onClickUV3D enables Ctrl+click and the place-layer
        /// checkbox and receives texture coordinates wrapped into [0,1).
        /// </summary>
        public static void AbrirVista3D(Window owner, ResultadoKN5 kn5, PiezaPintableKN5 piezaActual, BitmapSource texturaSkin, string nombreCoche, string idioma, Func<BitmapSource> obtenerTexturaActual = null, Action<double, double> onClickUV3D = null)
        {
            // A car with no usable meshes gets an information box and no window. A null result, a
            // failed parse and an empty mesh list are all handled the same way.
            if (kn5 == null || !kn5.Exito || kn5.TodasLasMallas3D == null || kn5.TodasLasMallas3D.Count == 0)
            {
                MessageBox.Show(Trad(idioma,
                    "Este coche no tiene geometría 3D disponible en su .kn5.",
                    "This car has no 3D geometry available in its .kn5.",
                    "Cette voiture n'a pas de géométrie 3D disponible.",
                    "Questa auto non ha geometria 3D disponibile.",
                    "Dieses Auto hat keine 3D-Geometrie in seiner .kn5."),
                    "FENSAVEX Studio Pro - 3D", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Opening a second view replaces the first rather than stacking windows.
            if (ventanaFlotanteActiva != null && ventanaFlotanteActiva.IsLoaded)
            {
                ventanaFlotanteActiva.Close();
            }

            // A null scene means no mesh produced in-range vertices, and in that case the method
            // returns silently with no message.
            Escena3DConstruida escena = ConstruirEscenaCoche(kn5, piezaActual, texturaSkin, previewFondo, previewAcabado);
            if (escena == null) return;

            // The saved preview settings are copied into locals, so orbiting in this window leaves
            // them untouched until the save button writes them back.
            double yaw = previewYaw;
            double pitch = previewPitch;
            double factorDist = previewFactorDist;
            double offset180 = previewOffset180;
            FondoShowroom fondoActual = previewFondo;
            AcabadoPintura acabadoActual = previewAcabado;

            // Example: a 4.5 × 1.2 × 2.0 box gives a radius of about 2.53, so the start distance
            // is max(2, 2.53 × 2.35 ≈ 5.95) = 5.95 and zoom is held between max(0.8, 2.66) = 2.66
            // and max(8, 15.2) = 15.2. The floors keep small cars from being framed too tightly.
            double distancia = Math.Max(2.0, escena.Radio * factorDist);
            double distMin = Math.Max(0.8, escena.Radio * 1.05);
            double distMax = Math.Max(8.0, escena.Radio * 6.0);

            var win = new Window
            {
                Title = "FENSAVEX Studio Pro 3D — " + nombreCoche,
                Width = 1040,
                Height = 660,
                MinWidth = 760,
                MinHeight = 480,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = CrearFondoShowroom(fondoActual),
                Owner = owner
            };

            // A 35° field of view is used here. The off-screen renders use 34°, so saved images
            // frame slightly tighter than the live window.
            var camara = new PerspectiveCamera
            {
                FieldOfView = 35,
                NearPlaneDistance = 0.05,
                FarPlaneDistance = 220
            };

            // Places the camera on a sphere of radius distancia around the scene centre, always
            // looking at the centre with Y up. Example: yaw -36, pitch 13 and offset 0 put the
            // camera at centre + distancia × (cos13·sin(-36), sin13, cos13·cos(-36)), which is
            // about distancia × (-0.57, 0.22, 0.79).
            void ActualizarCamara()
            {
                double yawRad = (yaw + offset180) * Math.PI / 180.0;
                double pitchRad = pitch * Math.PI / 180.0;

                double cosP = Math.Cos(pitchRad);
                double camX = escena.Centro.X + distancia * cosP * Math.Sin(yawRad);
                double camY = escena.Centro.Y + distancia * Math.Sin(pitchRad);
                double camZ = escena.Centro.Z + distancia * cosP * Math.Cos(yawRad);

                camara.Position = new Point3D(camX, camY, camZ);
                camara.LookDirection = new Vector3D(escena.Centro.X - camX, escena.Centro.Y - camY, escena.Centro.Z - camZ);
                camara.UpDirection = new Vector3D(0, 1, 0);
            }

            ActualizarCamara();

            Viewport3D viewport = new Viewport3D { Camera = camara };
            viewport.Children.Add(new ModelVisual3D { Content = escena.GrupoModelo });

            bool modoColocar3D = false;

            bool arrastrando = false;
            Point ultimoMouse = new Point();

            Grid contenedor3D = new Grid { Background = Brushes.Transparent, Cursor = Cursors.Hand };
            contenedor3D.Children.Add(viewport);

            // A click first tries to place a layer, and only a click that hits no paintable
            // surface falls back to starting an orbit drag. Placement needs onClickUV3D plus
            // either the checkbox mode or a held Ctrl key.
            contenedor3D.MouseLeftButtonDown += (s, e) => 
            {
                if (onClickUV3D != null)
                {
                    if (modoColocar3D || (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
                    {
                        Point click = e.GetPosition(viewport);
                        System.Windows.Media.Visual visualHit = viewport;
                        Point? uvDetectado = null;

                        // The hit test is run on the viewport with 2D point parameters, and the
                        // callback filters the 3D mesh results. Filter is null, so every hit is
                        // reported until a usable one returns Stop.
                        System.Windows.Media.VisualTreeHelper.HitTest(visualHit,
                            null,
                            (System.Windows.Media.HitTestResult result) =>
                            {
                                if (result is System.Windows.Media.Media3D.RayMeshGeometry3DHitTestResult meshResult)
                                {
                                    // Hits on non-paintable models such as glass, tyres or the
                                    // floor are passed over with Continue, so the search goes on
                                    // to the next model under the cursor.
                                    if (meshResult.ModelHit is GeometryModel3D geoModelo && escena.ModelosPintables != null && escena.ModelosPintables.Contains(geoModelo))
                                    {
                                        var coordsUV = meshResult.MeshHit?.TextureCoordinates;
                                        // All three vertex indices of the hit triangle must have
                                        // texture coordinates. Paintable meshes lose their UV
                                        // collection when the source UVs are too short, and such
                                        // hits are skipped.
                                        if (coordsUV != null && meshResult.VertexIndex1 < coordsUV.Count && meshResult.VertexIndex2 < coordsUV.Count && meshResult.VertexIndex3 < coordsUV.Count)
                                        {
                                            Point uv1 = coordsUV[meshResult.VertexIndex1];
                                            Point uv2 = coordsUV[meshResult.VertexIndex2];
                                            Point uv3 = coordsUV[meshResult.VertexIndex3];

                                            // The hit point's UV is the three corner UVs blended
                                            // by the barycentric weights WPF reports for the hit.
                                            // Example: weights 0.5, 0.25 and 0.25 over u values
                                            // 0.2, 0.6 and 1.0 give u = 0.1 + 0.15 + 0.25 = 0.5.
                                            double u = uv1.X * meshResult.VertexWeight1 + uv2.X * meshResult.VertexWeight2 + uv3.X * meshResult.VertexWeight3;
                                            double vCoord = uv1.Y * meshResult.VertexWeight1 + uv2.Y * meshResult.VertexWeight2 + uv3.Y * meshResult.VertexWeight3;

                                            // Subtracting the floor wraps tiled UVs into [0,1).
                                            // For example 1.25 becomes 0.25 and -0.1 becomes 0.9,
                                            // matching the tiled brush that draws the texture.
                                            u = u - Math.Floor(u);
                                            vCoord = vCoord - Math.Floor(vCoord);

                                            uvDetectado = new Point(u, vCoord);
                                            return System.Windows.Media.HitTestResultBehavior.Stop;
                                        }
                                    }
                                }
                                return System.Windows.Media.HitTestResultBehavior.Continue;
                            },
                            new System.Windows.Media.PointHitTestParameters(click));

                        // After a placement the event is marked handled and returns, so that click
                        // neither starts a drag nor captures the mouse.
                        if (uvDetectado.HasValue)
                        {
                            onClickUV3D(uvDetectado.Value.X, uvDetectado.Value.Y);
                            e.Handled = true;
                            return;
                        }
                    }
                }

                // Capturing the mouse keeps MouseMove and MouseLeftButtonUp arriving when the
                // pointer leaves the viewport mid-drag, so the drag cannot stay stuck on.
                arrastrando = true;
                ultimoMouse = e.GetPosition(contenedor3D);
                contenedor3D.CaptureMouse();
            };
            contenedor3D.MouseLeftButtonUp += (s, e) => { arrastrando = false; contenedor3D.ReleaseMouseCapture(); };
            contenedor3D.MouseMove += (s, e) =>
            {
                if (!arrastrando) return;
                Point actual = e.GetPosition(contenedor3D);
                // Each pixel of horizontal drag turns the view by 0.45°, so a 200 px drag is 90°.
                // Yaw is never wrapped, and the sine and cosine make any value work.
                yaw -= (actual.X - ultimoMouse.X) * 0.45;
                // Pitch is kept between 2° and 84°, so the camera stays above the floor and never
                // reaches straight down. Straight down would make the look direction parallel to
                // the fixed Y up vector.
                pitch = Math.Clamp(pitch + (actual.Y - ultimoMouse.Y) * 0.35, 2, 84);
                ultimoMouse = actual;
                ActualizarCamara();
            };
            contenedor3D.MouseWheel += (s, e) =>
            {
                // One wheel notch forward multiplies the distance by 0.90 and one notch back by
                // 1.11. Their product is 0.999, so opposite notches roughly cancel before the
                // clamp.
                double factor = e.Delta > 0 ? 0.90 : 1.11;
                distancia = Math.Clamp(distancia * factor, distMin, distMax);
                // factorDist is kept in step with the zoom as a multiple of the radius, with the
                // divisor floored at 0.5.
                factorDist = distancia / Math.Max(0.5, escena.Radio);
                ActualizarCamara();
            };

            // The auto-spin adds 0.45° every 25 ms, which is 18° per second or one turn in about
            // 20 s. It pauses while the user drags so the two never fight over yaw.
            DispatcherTimer timerGiro = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(25) };
            timerGiro.Tick += (s, e) =>
            {
                if (!arrastrando) { yaw += 0.45; ActualizarCamara(); }
            };

            // Bridge de actualización directa de textura en vivo modificando el material difuso in-situ
            void ActualizarTexturaEscena(BitmapSource bmp)
            {
                // A new brush is assigned instead of editing the old one, because
                // CrearPincelTextura freezes every brush it makes. carMatDif itself stays unfrozen
                // for this reason.
                if (bmp != null && escena.MaterialDifusoCarroceria != null)
                {
                    escena.MaterialDifusoCarroceria.Brush = CrearPincelTextura(bmp);
                }
            }
            actualizarTexturaFlotante = ActualizarTexturaEscena;

            ventanaFlotanteActiva = win;
            // The timer is stopped on close so it cannot keep moving a camera nobody sees. The
            // identity check stops a closing older window from clearing the fields that now belong
            // to a newer one.
            win.Closed += (s, e) => 
            { 
                timerGiro.Stop();
                if (ventanaFlotanteActiva == win)
                {
                    ventanaFlotanteActiva = null;
                    actualizarTexturaFlotante = null;
                }
            };

            Border barraTop = new Border
            {
                VerticalAlignment = VerticalAlignment.Top,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 10, 0, 0),
                Background = new SolidColorBrush(Color.FromArgb(230, 15, 23, 42)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(10, 5, 10, 5)
            };
            StackPanel panelToolbar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            panelToolbar.Children.Add(CrearEtiquetaBarra(Trad(idioma, "Fondo:", "Studio:", "Fond :", "Sfondo:", "Studio:")));
            var cmbFondo = new ComboBox { Width = 105, Height = 24, FontSize = 11, Margin = new Thickness(0, 0, 10, 0) };
            cmbFondo.Items.Add(Trad(idioma, "Oscuro", "Dark", "Sombre", "Scuro", "Dunkel"));
            cmbFondo.Items.Add(Trad(idioma, "Claro (Kunos)", "Light (Kunos)", "Clair (Kunos)", "Chiaro (Kunos)", "Hell (Kunos)"));
            cmbFondo.Items.Add(Trad(idioma, "Garaje", "Garage", "Garage", "Garage", "Garage"));
            // The selected index comes from the enum value, which needs the items added above in
            // Oscuro, Claro, Garaje order.
            cmbFondo.SelectedIndex = (int)fondoActual;
            cmbFondo.SelectionChanged += (s, e) =>
            {
                // Changing the background changes both the window brush and the floor colour. Here
                // the scene is modified in place and never rebuilt.
                fondoActual = (FondoShowroom)Math.Clamp(cmbFondo.SelectedIndex, 0, 2);
                win.Background = CrearFondoShowroom(fondoActual);
                if (escena.MaterialSuelo != null)
                {
                    escena.MaterialSuelo.Brush = new SolidColorBrush(ObtenerColorSuelo(fondoActual));
                }
            };
            panelToolbar.Children.Add(cmbFondo);

            // Selector de acabado de pintura dinámico en la vista 3D
            panelToolbar.Children.Add(CrearEtiquetaBarra(Trad(idioma, "Pintura:", "Finish:", "Finition :", "Vernice:", "Lack:")));
            var cmbAcabado = new ComboBox { Width = 86, Height = 24, FontSize = 11, Margin = new Thickness(0, 0, 10, 0) };
            cmbAcabado.Items.Add(Trad(idioma, "Brillo", "Gloss", "Brillant", "Lucido", "Glanz"));
            cmbAcabado.Items.Add(Trad(idioma, "Satinado", "Satin", "Satiné", "Satinato", "Satin"));
            cmbAcabado.Items.Add(Trad(idioma, "Mate", "Matte", "Mat", "Opaco", "Matt"));
            cmbAcabado.SelectedIndex = (int)acabadoActual;
            cmbAcabado.SelectionChanged += (s, e) =>
            {
                // The body's specular material is changed in place, and the body models are left
                // unfrozen so a new finish shows at once.
                acabadoActual = (AcabadoPintura)Math.Clamp(cmbAcabado.SelectedIndex, 0, 2);
                AplicarAcabadoEspecular(escena.MaterialEspecularCarroceria, acabadoActual);
            };
            panelToolbar.Children.Add(cmbAcabado);

            panelToolbar.Children.Add(CrearBotonBarra(
                Trad(idioma, "⇄ Girar 180°", "⇄ Flip 180°", "⇄ Pivoter 180°", "⇄ Ruota 180°", "⇄ 180° Drehen"),
                "#1E293B", Brushes.White,
                () => { offset180 = (offset180 + 180) % 360; ActualizarCamara(); }
            ));

            // Botón Hot-Reload Directo para mostrar cambios de pintura al instante sin reconstrucción geométrica pesada
            if (obtenerTexturaActual != null)
            {
                // Pulls the current texture from the caller on demand. This is the same path
                // ActualizarTexturaEnVivo uses, so it needs no open-window check.
                panelToolbar.Children.Add(CrearBotonBarra(
                    Trad(idioma, "🔄 Actualizar Pintura", "🔄 Refresh Paint", "🔄 Actualiser", "🔄 Aggiorna", "🔄 Aktualisieren"),
                    "#06B6D4", new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                    () => 
                    {
                        BitmapSource actualizada = obtenerTexturaActual();
                        ActualizarTexturaEscena(actualizada);
                    }
                ));
            }
            
            var txtConfirmPreview = new TextBlock
            {
                Foreground = new SolidColorBrush(Color.FromRgb(52, 211, 153)),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };

            panelToolbar.Children.Add(CrearBotonBarra(
                Trad(idioma, "📸 Fijar para preview.jpg", "📸 Set for preview.jpg", "📸 Fixer preview.jpg", "📸 Salva per preview.jpg", "📸 Für preview.jpg setzen"),
                "#10B981", new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                () =>
                {
                    // Writes this window's camera, background and finish back to the statics. Both
                    // the next window and GenerarPreviewJpg start from them.
                    previewYaw = yaw;
                    previewPitch = pitch;
                    // The distance is stored relative to the radius, as in the wheel handler, so a
                    // later scene of another size is framed the same way.
                    previewFactorDist = distancia / Math.Max(0.5, escena.Radio);
                    previewOffset180 = offset180;
                    previewFondo = fondoActual;
                    previewAcabado = acabadoActual;

                    txtConfirmPreview.Text = Trad(idioma, "✔ Guardado", "✔ Saved", "✔ Enregistré", "✔ Salvato", "✔ Gespeichert");
                }
            ));

            // CheckBox para habilitar/deshabilitar activamente el colocador de capas de vinilo 3D con clic
            if (onClickUV3D != null)
            {
                // The checkbox is only created when a click callback exists. Without it the
                // viewport keeps orbit-only behaviour and Ctrl+click does nothing.
                var chkColocarCapa3D = new CheckBox
                {
                    Content = Trad(idioma, "🎯 Colocar Capa (Clic 3D)", "🎯 Place Layer (3D Click)", "🎯 Placer Calque (Clic 3D)", "🎯 Posiziona Livello (Clic 3D)", "🎯 Ebene platzieren (3D-Klick)"),
                    Foreground = new SolidColorBrush(Color.FromRgb(250, 204, 21)),
                    FontWeight = FontWeights.Bold,
                    FontSize = 11,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(8, 0, 4, 0),
                    ToolTip = Trad(idioma, "Actívalo (o usa Ctrl+Clic) y pulsa sobre la carrocería para mover ahí la capa seleccionada", "Enable (or Ctrl+Click) on the car body to place the selected layer there", "Activez (ou Ctrl+Clic) sur la carrosserie pour y placer le calque sélectionné", "Attiva (o Ctrl+Clic) sulla carrozzeria per spostare lì il livello selezionato", "Aktivieren (oder Strg+Klick) auf die Karosserie, um die gewählte Ebene dort zu platzieren")
                };
                // The cursor turns to a cross in placement mode, so the user can see that a click
                // will move the layer and not the view.
                chkColocarCapa3D.Checked += (s, e) => { modoColocar3D = true; contenedor3D.Cursor = Cursors.Cross; };
                chkColocarCapa3D.Unchecked += (s, e) => { modoColocar3D = false; contenedor3D.Cursor = Cursors.Hand; };
                panelToolbar.Children.Add(chkColocarCapa3D);
            }

            panelToolbar.Children.Add(txtConfirmPreview);

            barraTop.Child = panelToolbar;

            Border barraBottom = new Border
            {
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 12),
                Background = new SolidColorBrush(Color.FromArgb(230, 15, 23, 42)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(18),
                Padding = new Thickness(12, 6, 12, 6)
            };
            StackPanel panelVistas = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

            // Only this preset resets the zoom, to the default 2.35 × radius. The side, rear and
            // top presets keep the current distance and set only yaw and pitch.
            panelVistas.Children.Add(CrearBotonBarra(Trad(idioma, "3/4 Frontal", "3/4 Front", "3/4 Avant", "3/4 Fronte", "3/4 Vorne"), "#1E293B", Brushes.White, () => { yaw = -36; pitch = 13; distancia = Math.Max(2.0, escena.Radio * 2.35); ActualizarCamara(); }));
            panelVistas.Children.Add(CrearBotonBarra(Trad(idioma, "Lateral Izq", "Left Side", "Côté Gauche", "Lato Sin.", "Links"), "#1E293B", Brushes.White, () => { yaw = -90; pitch = 10; ActualizarCamara(); }));
            panelVistas.Children.Add(CrearBotonBarra(Trad(idioma, "Lateral Der", "Right Side", "Côté Droit", "Lato Des.", "Rechts"), "#1E293B", Brushes.White, () => { yaw = 90; pitch = 10; ActualizarCamara(); }));
            panelVistas.Children.Add(CrearBotonBarra(Trad(idioma, "Trasera", "Rear", "Arrière", "Retro", "Hinten"), "#1E293B", Brushes.White, () => { yaw = 145; pitch = 15; ActualizarCamara(); }));
            panelVistas.Children.Add(CrearBotonBarra(Trad(idioma, "Techo", "Top", "Dessus", "Alto", "Oben"), "#1E293B", Brushes.White, () => { yaw = -90; pitch = 80; ActualizarCamara(); }));

            var toggleRotar360 = new CheckBox
            {
                Content = Trad(idioma, "Girar 360°", "Auto-spin", "Rotation", "Ruota 360°", "Drehen"),
                Foreground = new SolidColorBrush(Color.FromRgb(0, 229, 255)),
                FontWeight = FontWeights.Bold,
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 6, 0)
            };
            // The checkbox only starts and stops the timer that was created above. The Closed
            // handler also stops it when the window closes.
            toggleRotar360.Checked += (s, e) => timerGiro.Start();
            toggleRotar360.Unchecked += (s, e) => timerGiro.Stop();
            panelVistas.Children.Add(toggleRotar360);
            panelVistas.Children.Add(new Border { Width = 1, Height = 18, Background = new SolidColorBrush(Color.FromRgb(51, 65, 85)), Margin = new Thickness(6, 0, 6, 0) });

            // Because the lambda reads the captured locals at click time, the PNG uses the current
            // orbit, flip and zoom.
            panelVistas.Children.Add(CrearBotonBarra(Trad(idioma, "📸 PNG sin fondo", "📸 Transparent PNG", "📸 PNG transparent", "📸 PNG trasparente", "📸 PNG transparent"), "#0284C7", Brushes.White, () => ExportarFotoPngSinFondo(win, escena, yaw, pitch, offset180, distancia, nombreCoche, idioma)));
            // The sheet takes only the current flip and background from this window, because its
            // four angles and distances are fixed or computed inside.
            panelVistas.Children.Add(CrearBotonBarra(Trad(idioma, "🖼 Ficha 4 Vistas", "🖼 4-Angle Sheet", "🖼 Fiche 4 Vues", "🖼 Scheda 4 Viste", "🖼 4-Ansichten-Blatt"), "#7C3AED", Brushes.White, () => ExportarFichaPresentacion4Vistas(win, escena, offset180, fondoActual, nombreCoche, idioma)));

            barraBottom.Child = panelVistas;

            // The viewport is added first, so the two toolbars drawn later sit on top of it in the
            // same grid cell.
            Grid gridPrincipal = new Grid();
            gridPrincipal.Children.Add(contenedor3D);
            gridPrincipal.Children.Add(barraTop);
            gridPrincipal.Children.Add(barraBottom);

            win.Content = gridPrincipal;
            win.Show();
        }

        /// <summary>
        /// Renders the saved framing to a 1022×575 JPG. If no scene can be built, it draws the flat
        /// skin texture instead. It returns false when neither path runs or when anything throws,
        /// and the exception is swallowed.
        /// </summary>
        public static bool GenerarPreviewJpg(
            ResultadoKN5 kn5,
            PiezaPintableKN5 piezaActual,
            BitmapSource texturaSkin,
            string rutaSalidaJpg)
        {
            try
            {
                Escena3DConstruida escena = null;
                if (kn5 != null && kn5.Exito && kn5.TodasLasMallas3D != null && kn5.TodasLasMallas3D.Count > 0)
                {
                    escena = ConstruirEscenaCoche(kn5, piezaActual, texturaSkin, previewFondo, previewAcabado);
                }

                if (escena != null)
                {
                    // This is the same orbit formula as ActualizarCamara, fed by the saved
                    // statics. The distance is rebuilt from the saved radius multiple with the
                    // same 2.0 floor.
                    double yawFijado = (previewYaw + previewOffset180) * Math.PI / 180.0;
                    double pitchFijado = previewPitch * Math.PI / 180.0;
                    double distFijada = Math.Max(2.0, escena.Radio * previewFactorDist);

                    double cosP = Math.Cos(pitchFijado);
                    double camX = escena.Centro.X + distFijada * cosP * Math.Sin(yawFijado);
                    double camY = escena.Centro.Y + distFijada * Math.Sin(pitchFijado);
                    double camZ = escena.Centro.Z + distFijada * cosP * Math.Cos(yawFijado);

                    var camara = new PerspectiveCamera
                    {
                        Position = new Point3D(camX, camY, camZ),
                        LookDirection = new Vector3D(escena.Centro.X - camX, escena.Centro.Y - camY, escena.Centro.Z - camZ),
                        UpDirection = new Vector3D(0, 1, 0),
                        FieldOfView = 34,
                        NearPlaneDistance = 0.05,
                        FarPlaneDistance = 220
                    };

                    Viewport3D viewport = new Viewport3D { Width = 1022, Height = 575, Camera = camara };
                    viewport.Children.Add(new ModelVisual3D { Content = escena.GrupoModelo });

                    Grid grid = new Grid { Width = 1022, Height = 575 };
                    grid.Background = CrearFondoShowroom(previewFondo);
                    grid.Children.Add(viewport);
                    // The grid is never placed in a window, so measure, arrange and layout are
                    // forced by hand. Without them RenderTargetBitmap would render an element that
                    // has no size.
                    grid.Measure(new Size(1022, 575));
                    grid.Arrange(new Rect(0, 0, 1022, 575));
                    grid.UpdateLayout();

                    RenderTargetBitmap bmp = new RenderTargetBitmap(1022, 575, 96, 96, PixelFormats.Pbgra32);
                    bmp.Render(grid);

                    GuardarJpg(bmp, rutaSalidaJpg, 92);
                    return true;
                }
                else if (texturaSkin != null)
                {
                    // Fallback for cars with no usable geometry: the background brush is drawn
                    // full size and the texture as a 535 px square centred across the width. Its
                    // left edge is at (1022 − 535) / 2 = 243.5 and its top at 20.
                    DrawingVisual dv = new DrawingVisual();
                    using (DrawingContext dc = dv.RenderOpen())
                    {
                        dc.DrawRectangle(CrearFondoShowroom(previewFondo), null, new Rect(0, 0, 1022, 575));
                        double displaySize = 535.0;
                        dc.DrawImage(texturaSkin, new Rect((1022 - displaySize) / 2, 20, displaySize, displaySize));
                    }

                    RenderTargetBitmap bmp = new RenderTargetBitmap(1022, 575, 96, 96, PixelFormats.Pbgra32);
                    bmp.Render(dv);

                    GuardarJpg(bmp, rutaSalidaJpg, 90);
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Encodes one frame at the given JPEG quality. FileMode.Create overwrites any file already
        /// at the path.
        /// </summary>
        private static void GuardarJpg(BitmapSource bmp, string ruta, int calidad)
        {
            JpegBitmapEncoder encoder = new JpegBitmapEncoder { QualityLevel = calidad };
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using (FileStream fs = new FileStream(ruta, FileMode.Create, FileAccess.Write))
            {
                encoder.Save(fs);
            }
        }

        /// <summary>
        /// PNG keeps the alpha channel of the Pbgra32 render. The transparent export depends on
        /// this, because JPEG has no alpha.
        /// </summary>
        private static void GuardarPng(BitmapSource bmp, string ruta)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bmp));
            using (FileStream fs = new FileStream(ruta, FileMode.Create, FileAccess.Write))
            {
                encoder.Save(fs);
            }
        }

        /// <summary>
        /// Returns a camera distance from the box centre for a given orbit angle and image size.
        /// For each of the eight box corners, taken relative to the centre, it finds the sideways
        /// and vertical offsets along the camera axes and the depth along the viewing ray. It then
        /// keeps the largest depth plus margin-scaled offset over tangent. The result is never
        /// below 1.5.
        /// </summary>
        private static double CalcularDistanciaEncuadreExacto(
            Rect3D limites,
            double yawGrados,
            double pitchGrados,
            double offset180,
            int anchoPx,
            int altoPx,
            double fovHGrados = 34.0,
            double margen = 1.24)
        {
            double yawRad = (yawGrados + offset180) * Math.PI / 180.0;
            double pitchRad = pitchGrados * Math.PI / 180.0;

            double cosP = Math.Cos(pitchRad);

            // The unit vector from the centre towards the camera is built with the same angle
            // formula the render camera uses, so both agree on where the camera is.
            Vector3D look = new Vector3D(
                cosP * Math.Sin(yawRad),
                Math.Sin(pitchRad),
                cosP * Math.Cos(yawRad));
            look.Normalize();

            // dirRayo is the viewing direction, from the camera towards the centre.
            Vector3D dirRayo = -look;
            Vector3D up = new Vector3D(0, 1, 0);

            // The right axis comes from the cross product of the view direction and world up. When
            // the two are nearly parallel, as in an overhead view, the cross product is close to
            // zero, so world X is used instead.
            Vector3D ejeX = Vector3D.CrossProduct(dirRayo, up);
            if (ejeX.LengthSquared < 1e-6) ejeX = new Vector3D(1, 0, 0);
            ejeX.Normalize();

            // The up axis is perpendicular to both the view and the right axis, so the offsets
            // below are measured in the camera's own image plane.
            Vector3D ejeY = Vector3D.CrossProduct(ejeX, dirRayo);
            ejeY.Normalize();

            // The field of view is treated as horizontal, so the vertical half-angle tangent is
            // the horizontal one divided by the aspect ratio. Example: 910 × 445 gives an aspect
            // of about 2.045, tan(17°) ≈ 0.306 and a vertical tangent of about 0.150.
            double aspect = (double)anchoPx / Math.Max(1, altoPx);
            double tanH = Math.Tan(fovHGrados * 0.5 * Math.PI / 180.0);
            double tanV = tanH / aspect;

            double halfX = limites.SizeX * 0.5;
            double halfY = limites.SizeY * 0.5;
            double halfZ = limites.SizeZ * 0.5;

            // Starting value and lower bound for the distance, so a tiny box is not viewed from
            // almost zero distance.
            double t = 1.5;

            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sy = -1; sy <= 1; sy += 2)
                {
                    for (int sz = -1; sz <= 1; sz += 2)
                    {
                        Vector3D esquina = new Vector3D(sx * halfX, sy * halfY, sz * halfZ);

                        double xProj = Math.Abs(Vector3D.DotProduct(esquina, ejeX));
                        double yProj = Math.Abs(Vector3D.DotProduct(esquina, ejeY));
                        double zProj = Vector3D.DotProduct(esquina, dirRayo);

                        // Each corner gives two candidate distances, one from its horizontal
                        // offset and one from its vertical offset, and the larger margin-scaled
                        // one wins. Example: xProj 2.0, margin 1.24 and tanH 0.306 give zProj +
                        // 8.1.
                        double tPorX = zProj + (xProj * margen) / tanH;
                        double tPorY = zProj + (yProj * margen) / tanV;

                        if (tPorX > t) t = tPorX;
                        if (tPorY > t) t = tPorY;
                    }
                }
            }

            return t;
        }

        /// <summary>
        /// Renders the shared scene to a frozen bitmap of the given size from an orbit camera. A
        /// null background becomes transparent. When ocultarSuelo is set, the floor disc is taken
        /// out of the group for the render and put back afterwards, even if rendering throws.
        /// </summary>
        private static BitmapSource RenderizarVista3D(
    Escena3DConstruida escena,
    int ancho,
    int alto,
    double yawGrados,
    double pitchGrados,
    double offset180,
    double distancia,
    Brush fondo,
    bool ocultarSuelo)
        {
            double yawRad = (yawGrados + offset180) * Math.PI / 180.0;
            double pitchRad = pitchGrados * Math.PI / 180.0;

            double cosP = Math.Cos(pitchRad);
            double camX = escena.Centro.X + distancia * cosP * Math.Sin(yawRad);
            double camY = escena.Centro.Y + distancia * Math.Sin(pitchRad);
            double camZ = escena.Centro.Z + distancia * cosP * Math.Cos(yawRad);

            var camara = new PerspectiveCamera
            {
                Position = new Point3D(camX, camY, camZ),
                LookDirection = new Vector3D(
                    escena.Centro.X - camX,
                    escena.Centro.Y - camY,
                    escena.Centro.Z - camZ),
                UpDirection = new Vector3D(0, 1, 0),
                FieldOfView = 34,
                NearPlaneDistance = 0.05,
                FarPlaneDistance = 220
            };

            // The floor is removed from the same group the live window shows, so the open view
            // also loses it for the length of this render.
            int indiceSuelo = -1;
            if (ocultarSuelo && escena.ModeloSuelo != null)
            {
                indiceSuelo = escena.GrupoModelo.Children.IndexOf(escena.ModeloSuelo);
                if (indiceSuelo >= 0)
                {
                    escena.GrupoModelo.Children.RemoveAt(indiceSuelo);
                }
            }

            try
            {
                Viewport3D viewport = new Viewport3D
                {
                    Width = ancho,
                    Height = alto,
                    Camera = camara
                };

                viewport.Children.Add(new ModelVisual3D { Content = escena.GrupoModelo });

                Grid grid = new Grid { Width = ancho, Height = alto };
                // Any null background is drawn as transparent, so the viewport's pixels alone
                // decide the alpha of the output.
                grid.Background = fondo ?? Brushes.Transparent;
                grid.Children.Add(viewport);
                grid.Measure(new Size(ancho, alto));
                grid.Arrange(new Rect(0, 0, ancho, alto));
                grid.UpdateLayout();

                RenderTargetBitmap bmp = new RenderTargetBitmap(ancho, alto, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(grid);
                // Freezing makes the bitmap read-only before it is returned to the caller.
                bmp.Freeze();
                return bmp;
            }
            finally
            {
                // The floor goes back at its old index, clamped to the current count, which keeps
                // its place in the draw order ahead of the car models.
                if (indiceSuelo >= 0 && escena.ModeloSuelo != null)
                {
                    escena.GrupoModelo.Children.Insert(
                        Math.Min(indiceSuelo, escena.GrupoModelo.Children.Count),
                        escena.ModeloSuelo);
                }
            }
        }
        /// <summary>
        /// Licence-gated export of the current view as a 1920×1080 PNG with no background and no
        /// floor, so only the car's pixels are opaque. Cancelling the dialog, or failing the
        /// licence check, returns with nothing written. A failed save is reported in a warning box.
        /// </summary>
        private static void ExportarFotoPngSinFondo(
            Window owner,
            Escena3DConstruida escena,
            double yaw,
            double pitch,
            double offset180,
            double distancia,
            string nombreCoche,
            string idioma)
        {
            if (!ExigirLicenciaPro(idioma))
            {
                return;
            }

            // Each character that is invalid in a file name becomes '_', and a null name becomes
            // "Car". Example: "GT3: Evo" suggests "GT3_ Evo_3D_Transparent.png".
            string nombreSeguro = new string((nombreCoche ?? "Car").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

            SaveFileDialog sfd = new SaveFileDialog
            {
                Title = Trad(idioma, "Guardar foto 3D sin fondo (PNG)", "Save transparent 3D photo (PNG)", "Enregistrer photo PNG transparente", "Salva foto 3D trasparente (PNG)", "Transparentes 3D-Foto speichern (PNG)"),
                Filter = "PNG Transparente (*.png)|*.png",
                FileName = nombreSeguro + "_3D_Transparent.png"
            };

            if (sfd.ShowDialog(owner) != true) return;

            // The wait cursor overrides every window until the finally block clears it, whether
            // the render succeeds or throws.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                BitmapSource bmp = RenderizarVista3D(escena, 1920, 1080, yaw, pitch, offset180, distancia, Brushes.Transparent, true);
                GuardarPng(bmp, sfd.FileName);

                MessageBox.Show(
                    Trad(idioma,
                        "Foto PNG sin fondo guardada (1920×1080):\n" + sfd.FileName,
                        "Transparent PNG saved (1920×1080):\n" + sfd.FileName,
                        "Photo PNG transparente enregistrée :\n" + sfd.FileName,
                        "Foto PNG trasparente salvata:\n" + sfd.FileName,
                        "Transparentes PNG gespeichert:\n" + sfd.FileName),
                    "FENSAVEX Studio Pro - 3D", MessageBoxButton.OK, MessageBoxImage.Information
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "FENSAVEX Studio Pro - 3D", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Licence-gated 1920×1080 sheet with four fixed angles in a 2×2 grid, each fitted to the
        /// model bounds. Only the flip and the background come from the open window. The file is
        /// written as JPG or PNG depending on the chosen extension.
        /// </summary>
        private static void ExportarFichaPresentacion4Vistas(
            Window owner,
            Escena3DConstruida escena,
            double offset180,
            FondoShowroom fondoActual,
            string nombreCoche,
            string idioma)
        {
            if (!ExigirLicenciaPro(idioma))
            {
                return;
            }

            string nombreSeguro = new string((nombreCoche ?? "Car").Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());

            SaveFileDialog sfd = new SaveFileDialog
            {
                Title = Trad(idioma, "Guardar ficha de presentación (4 vistas)", "Save 4-angle showcase sheet", "Enregistrer fiche 4 vues", "Salva scheda 4 viste", "4-Ansichten-Präsentation speichern"),
                Filter = "PNG Alta Calidad (*.png)|*.png|JPG (*.jpg)|*.jpg",
                FileName = nombreSeguro + "_Showcase_4Vistas.png"
            };

            if (sfd.ShowDialog(owner) != true) return;

            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                Brush fondoShowroom = CrearFondoShowroom(fondoActual);

                // Each view's distance is computed for the 910×445 panel it will fill, with a 34°
                // field of view matching the render camera. The top view gets the widest margin,
                // 1.26, and the two 3/4 views the tightest, 1.22.
                var vistas = new (string titulo, double yaw, double pitch, double dist)[]
                {
                    (
                        Trad(idioma, "3/4 FRONTAL", "3/4 FRONT", "3/4 AVANT", "3/4 FRONTE", "3/4 VORNE"),
                        -36,
                        13,
                        CalcularDistanciaEncuadreExacto(
                            escena.Limites, -36, 13,
                            offset180, 910, 445,
                            fovHGrados: 34.0,
                            margen: 1.22)
                    ),
                    (
                        Trad(idioma, "LATERAL", "SIDE PROFILE", "PROFIL", "LATERALE", "SEITE"),
                        -90,
                        8,
                        CalcularDistanciaEncuadreExacto(
                            escena.Limites, -90, 8,
                            offset180, 910, 445,
                            fovHGrados: 34.0,
                            margen: 1.24)
                    ),
                    (
                        Trad(idioma, "3/4 TRASERA", "3/4 REAR", "3/4 ARRIÈRE", "3/4 RETRO", "3/4 HINTEN"),
                        144,
                        14,
                        CalcularDistanciaEncuadreExacto(
                            escena.Limites, 144, 14,
                            offset180, 910, 445,
                            fovHGrados: 34.0,
                            margen: 1.22)
                    ),
                    (
                        Trad(idioma, "CENITAL / TECHO", "TOP VIEW", "VUE DE DESSUS", "VISTA DALL'ALTO", "DRAUFSICHT"),
                        -90,
                        82,
                        CalcularDistanciaEncuadreExacto(
                            escena.Limites, -90, 82,
                            offset180, 910, 445,
                            fovHGrados: 34.0,
                            margen: 1.26)
                    )
                };

                // All four panels are rendered before anything is composed, each with the showroom
                // background and the floor kept.
                BitmapSource[] capturas = new BitmapSource[4];

                for (int i = 0; i < 4; i++)
                {
                    capturas[i] = RenderizarVista3D(
                        escena,
                        910,
                        445,
                        vistas[i].yaw,
                        vistas[i].pitch,
                        offset180,
                        vistas[i].dist,
                        fondoShowroom,
                        ocultarSuelo: false
                    );
                }
                // Layout on the 1920×1080 canvas: a dark base, then a header band from 0 to 88 px
                // with a 3 px accent line at y 86, drawn last so it covers the band's bottom edge.
                DrawingVisual dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                {
                    dc.DrawRectangle(
                        new SolidColorBrush(Color.FromRgb(10, 15, 28)),
                        null,
                        new Rect(0, 0, 1920, 1080)
                    );

                    dc.DrawRectangle(
                        new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                        null,
                        new Rect(0, 0, 1920, 88)
                    );

                    dc.DrawRectangle(
                        new SolidColorBrush(Color.FromRgb(6, 182, 212)),
                        null,
                        new Rect(0, 86, 1920, 3)
                    );

                    FormattedText headerFt = new FormattedText(
                        (nombreCoche ?? "ASSETTO CORSA").ToUpperInvariant(),
                        CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        new Typeface(
                            new FontFamily("Segoe UI"),
                            FontStyles.Normal,
                            FontWeights.Black,
                            FontStretches.Normal
                        ),
                        30,
                        Brushes.White,
                        1.0
                    );

                    dc.DrawText(headerFt, new Point(40, 24));

                    FormattedText brandFt = new FormattedText(
                        "FENSAVEX STUDIO PRO  •  SHOWROOM",
                        CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight,
                        new Typeface(
                            new FontFamily("Segoe UI"),
                            FontStyles.Normal,
                            FontWeights.Bold,
                            FontStretches.Normal
                        ),
                        16,
                        new SolidColorBrush(Color.FromRgb(56, 189, 248)),
                        1.0
                    );

                    // The brand text is right-aligned by measuring its width first, so it always
                    // ends 40 px from the right edge.
                    dc.DrawText(
                        brandFt,
                        new Point(1920 - brandFt.Width - 40, 34)
                    );

                    Pen bordePanel = new Pen(
                        new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                        2
                    );

                    SolidColorBrush bgPanel = new SolidColorBrush(
                        Color.FromArgb(190, 15, 23, 42)
                    );

                    // The panel grid is two columns at x 40 and 970 and two rows at y 114 and 584.
                    // With 910×445 panels this leaves a 20 px gap between columns, a 25 px gap
                    // between rows and a 40 px right margin (970 + 910 = 1880).
                    Point[] posiciones = new Point[]
                    {
                        new Point(40, 114),
                        new Point(970, 114),
                        new Point(40, 584),
                        new Point(970, 584)
                    };

                    for (int i = 0; i < 4; i++)
                    {
                        Rect rect = new Rect(
                            posiciones[i].X,
                            posiciones[i].Y,
                            910,
                            445
                        );

                        dc.DrawImage(capturas[i], rect);
                        dc.DrawRectangle(null, bordePanel, rect);

                        FormattedText labelFt = new FormattedText(
                            vistas[i].titulo,
                            CultureInfo.InvariantCulture,
                            FlowDirection.LeftToRight,
                            new Typeface(
                                new FontFamily("Segoe UI"),
                                FontStyles.Normal,
                                FontWeights.Bold,
                                FontStretches.Normal
                            ),
                            13,
                            new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                            1.0
                        );

                        // The label pill is 20 px wider than its text and sits 12 px inside the
                        // panel corner. Text drawn at +22 leaves 10 px of padding on the left and
                        // right.
                        dc.DrawRoundedRectangle(
                            bgPanel,
                            null,
                            new Rect(
                                rect.X + 12,
                                rect.Y + 12,
                                labelFt.Width + 20,
                                26
                            ),
                            5,
                            5
                        );

                        dc.DrawText(
                            labelFt,
                            new Point(rect.X + 22, rect.Y + 17)
                        );
                    }
                }

                RenderTargetBitmap rtb = new RenderTargetBitmap(
                    1920,
                    1080,
                    96,
                    96,
                    PixelFormats.Pbgra32
                );

                rtb.Render(dv);

                // Only a ".jpg" extension, in any case, selects JPEG at quality 95. Every other
                // file name is written as PNG.
                string extension = Path.GetExtension(sfd.FileName).ToLowerInvariant();

                if (extension == ".jpg")
                {
                    GuardarJpg(rtb, sfd.FileName, 95);
                }
                else
                {
                    GuardarPng(rtb, sfd.FileName);
                }

                MessageBox.Show(
                    Trad(idioma,
                        "Ficha de presentación guardada (1920×1080):\n" + sfd.FileName,
                        "Showcase sheet saved (1920×1080):\n" + sfd.FileName,
                        "Fiche de présentation enregistrée :\n" + sfd.FileName,
                        "Scheda di presentazione salvata:\n" + sfd.FileName,
                        "Präsentationsblatt gespeichert:\n" + sfd.FileName),
                    "FENSAVEX Studio Pro - 3D",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    ex.Message,
                    "FENSAVEX Studio Pro - 3D",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning
                );
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
        /// <summary>
        /// Turns the parsed meshes into one lit Model3DGroup. Meshes whose texture name matches the
        /// selected part share the mutable body material. Windows get a translucent tint, other
        /// textured meshes get their decoded embedded texture, and the rest get a solid colour
        /// picked by keyword. Returns null when no in-range vertex was found or no model was built.
        /// The floor disc is added first, then opaque models, then translucent ones.
        /// </summary>
        private static Escena3DConstruida ConstruirEscenaCoche(ResultadoKN5 kn5, PiezaPintableKN5 piezaActual, BitmapSource texturaSkin, FondoShowroom fondo, AcabadoPintura acabado)
        {
            // With no selected part, this name is empty and no mesh counts as paintable.
            string nombreTextura = piezaActual?.NombreTextura ?? "";
            Model3DGroup grupoModelo = new Model3DGroup();

            // 1. Iluminación envolvente de estudio: luz ambiental elevada para ShowRooms de coches
            grupoModelo.Children.Add(new AmbientLight(Color.FromRgb(105, 112, 124))); // Ambiente generoso que envuelve las volumetrías sin clipping negro
            grupoModelo.Children.Add(new DirectionalLight(Color.FromRgb(240, 242, 248), new Vector3D(-0.55, -1.0, -0.65))); // Luz frontal superior brillante
            grupoModelo.Children.Add(new DirectionalLight(Color.FromRgb(170, 182, 200), new Vector3D(0.8, -0.4, 0.5)));     // Relleno lateral suave azulado/gris
            grupoModelo.Children.Add(new DirectionalLight(Color.FromRgb(115, 128, 148), new Vector3D(0, 0.35, -1.0)));      // Contraluz trasera realista

            // The body's diffuse and specular materials are created once and shared by every
            // paintable mesh. They stay unfrozen so texture and finish can be swapped later for
            // all of them at once.
            DiffuseMaterial carMatDif = new DiffuseMaterial(CrearPincelTextura(texturaSkin));
            SpecularMaterial carMatSpec = new SpecularMaterial();
            AplicarAcabadoEspecular(carMatSpec, acabado);

            MaterialGroup carMatGroup = new MaterialGroup();
            carMatGroup.Children.Add(carMatDif);
            carMatGroup.Children.Add(carMatSpec);

            // Fallback solid materials are created and frozen once, then shared across meshes.
            // Only the window tint has an alpha below 255.
            Material matLlanta = CrearMaterialSolido(Color.FromRgb(24, 27, 34), 10, 25);
            Material matFelgaChrome = CrearMaterialSolido(Color.FromRgb(175, 184, 196), 45, 150);
            Material matCaliper = CrearMaterialSolido(Color.FromRgb(185, 32, 32), 35, 110);
            Material matCristalVentana = CrearMaterialSolido(Color.FromArgb(115, 28, 42, 62), 65, 180);
            Material matFarolTrasero = CrearMaterialSolido(Color.FromRgb(145, 22, 26), 55, 140);
            Material matFarolFrontal = CrearMaterialSolido(Color.FromRgb(215, 224, 236), 60, 160);
            Material matAccesorio = CrearMaterialSolido(Color.FromRgb(38, 45, 58), 18, 45);

            // Caches decoded texture materials by texture name plus alpha mode, so a texture used
            // by many meshes is decoded once. A failed decode is cached as null and not retried.
            var dictMaterialesLimpios = new Dictionary<string, Material>(StringComparer.OrdinalIgnoreCase);

            List<GeometryModel3D> modelosOpacos = new List<GeometryModel3D>();
            HashSet<GeometryModel3D> modelosPintables = new HashSet<GeometryModel3D>();
            List<GeometryModel3D> modelosVidriosTranslucidos = new List<GeometryModel3D>();
            // The bounds start inverted and are widened by CrearGeometriaWPF. limitesValidos only
            // turns true once a vertex inside the accepted range is seen.
            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            double minZ = double.MaxValue, maxZ = double.MinValue;
            bool limitesValidos = false;

            foreach (MallaUVKN5 m in kn5.TodasLasMallas3D)
            {
                // Hidden meshes, meshes without positions or indices, and meshes with fewer than
                // three indices are skipped before any name test.
                if (!m.EsVisible || m.Posiciones3D == null || m.Indices == null || m.Indices.Length < 3)
                    continue;

                if (DebeOmitirseEn3D(m))
                {
                    continue;
                }

                // Texture names are compared case-insensitively against the selected part, and
                // this test decides paintability ahead of any glass or keyword rule.
                bool esPintable = !string.IsNullOrEmpty(nombreTextura) && m.NombreTextura.Equals(nombreTextura, StringComparison.OrdinalIgnoreCase);
                // All keyword tests below search this single lower-cased string, so a word in the
                // mesh name, material, texture or shader matches equally.
                string propsMalla = $"{m.Nombre} {m.NombreMaterial} {m.NombreTextura} {m.Shader}".ToLowerInvariant();

                // A mesh counts as glass through "windshield" or "windscreen", through "glass"
                // without light, lamp, logo or decal, or through "window" without banner, sticker
                // or number. Example: "headlight_glass" is excluded, so it is not tinted as a
                // window.
                bool esVidrioPremium = propsMalla.Contains("windshield") || propsMalla.Contains("windscreen") ||
                                       (propsMalla.Contains("glass") && !propsMalla.Contains("light") && !propsMalla.Contains("lamp") && !propsMalla.Contains("logo") && !propsMalla.Contains("decal")) ||
                                       (propsMalla.Contains("window") && !propsMalla.Contains("banner") && !propsMalla.Contains("sticker") && !propsMalla.Contains("number"));

                Material mat = null;

                // Only paintable meshes carry UVs by default. Other meshes get them only when a
                // texture material is actually found, since solid colours do not need them.
                bool incluirUVs = esPintable;
                bool usarTransparenciaAlfabo = esVidrioPremium;

                // CASO A: Malla que corresponde exactamente a la capa de pintura seleccionada en pantalla (Dinamismo de vinilos)
                if (esPintable)
                {
                    mat = carMatGroup;
                }
                // CASO B: Lunas de cristal con translucidez
                else if (esVidrioPremium)
                {
                    mat = matCristalVentana; // Cristal uniforme transparente realista estabilizado en WPF 3D
                }
                // CASO C: Materiales procedurales o texturas residuales del coche
                else
                {
                    byte[] bytesTextura;
                    // An embedded texture is only tried for meshes that are neither paintable nor
                    // glass.
                    if (!string.IsNullOrWhiteSpace(m.NombreTextura) && kn5.TexturasEmbebidas != null && kn5.TexturasEmbebidas.TryGetValue(m.NombreTextura, out bytesTextura))
                    {
                        // Transparent meshes and decal-like names select the alpha mode. The
                        // decoder gets the opposite flag, and the mesh is then drawn in the
                        // translucent pass.
                        bool esAlfa = m.EsTransparente || propsMalla.Contains("decal") || propsMalla.Contains("logo") || propsMalla.Contains("badge") || propsMalla.Contains("banner") || propsMalla.Contains("sticker");
                        string llave = $"{m.NombreTextura}|{(esAlfa ? "A" : "O")}";

                        if (!dictMaterialesLimpios.TryGetValue(llave, out mat))
                        {
                            try
                            {
                                BitmapSource bmp = EditorSkinsKN5.DecodificarTexturaBytes(bytesTextura, !esAlfa);
                                // Bitmaps of 2×2 pixels or less are discarded, and the mesh then
                                // falls through to the keyword materials.
                                if (bmp != null && bmp.PixelWidth > 2 && bmp.PixelHeight > 2)
                                {
                                    DiffuseMaterial dm = new DiffuseMaterial(CrearPincelTextura(bmp));

                                    MaterialGroup mg = new MaterialGroup();
                                    mg.Children.Add(dm);

                                    // Rims, wheels, chrome and lights get a stronger, tighter
                                    // highlight (alpha 120, power 40) than other textured parts
                                    // (alpha 35, power 18).
                                    if (propsMalla.Contains("rim") || propsMalla.Contains("wheel") || propsMalla.Contains("chrome") || propsMalla.Contains("light") || propsMalla.Contains("lamp"))
                                    {
                                        mg.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(120, 255, 255, 255)), 40));
                                    }
                                    else
                                    {
                                        mg.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(35, 255, 255, 255)), 18));
                                    }
                                    mg.Freeze();
                                    mat = mg;
                                }
                            }
                            catch { }
                            // The key is stored even when decoding failed, which is what makes
                            // later meshes with the same texture skip the decode attempt.
                            dictMaterialesLimpios[llave] = mat;
                        }

                        if (mat != null)
                        {
                            incluirUVs = true;
                            usarTransparenciaAlfabo = esAlfa;
                        }
                    }
                }

                // Keyword fallback, checked in order so the first match wins. Example:
                // "wheel_caliper" gets the caliper red before the rim rule could match "wheel".
                if (mat == null)
                {
                    if (m.EsTransparente)
                    {
                        mat = matCristalVentana;
                        usarTransparenciaAlfabo = true;
                    }
                    else if (propsMalla.Contains("tire") || propsMalla.Contains("tyre") || propsMalla.Contains("rubber"))
                    {
                        mat = matLlanta;
                    }
                    else if (propsMalla.Contains("caliper"))
                    {
                        mat = matCaliper;
                    }
                    else if (propsMalla.Contains("rim") || propsMalla.Contains("wheel") || propsMalla.Contains("disc") || propsMalla.Contains("chrome") || propsMalla.Contains("exhaust") || propsMalla.Contains("muffler"))
                    {
                        mat = matFelgaChrome;
                    }
                    else if (propsMalla.Contains("taillight") || propsMalla.Contains("rear_light") || propsMalla.Contains("brake_light"))
                    {
                        mat = matFarolTrasero;
                    }
                    else if (propsMalla.Contains("headlight") || propsMalla.Contains("front_light") || propsMalla.Contains("lamp"))
                    {
                        mat = matFarolFrontal;
                    }
                    else
                    {
                        mat = matAccesorio;
                    }
                }

                // The shared bounds are passed by reference, so every accepted mesh widens one box
                // that covers the whole car.
                MeshGeometry3D geoModelo = CrearGeometriaWPF(m, incluirUVs, ref minX, ref maxX, ref minY, ref maxY, ref minZ, ref maxZ, ref limitesValidos);
                if (geoModelo != null)
                {
                    // BackMaterial is set to the same material, so faces seen from behind are
                    // still drawn whatever the mesh's winding.
                    GeometryModel3D modeloWPF = new GeometryModel3D(geoModelo, mat)
                    {
                        BackMaterial = mat
                    };

                    // Freezing every other model lets WPF skip change tracking. Paintable models
                    // must stay unfrozen, because freezing them would also freeze the shared body
                    // material.
                    if (!esPintable)
                    {
                        modeloWPF.Freeze();
                    }
                    else
                    {
                        modelosPintables.Add(modeloWPF);
                    }

                    // Translucent models are collected apart and added after all opaque ones. The
                    // opaque surfaces behind them are then already drawn when they blend.
                    if (usarTransparenciaAlfabo)
                    {
                        modelosVidriosTranslucidos.Add(modeloWPF);
                    }
                    else
                    {
                        modelosOpacos.Add(modeloWPF);
                    }
                }
            }

            // With no in-range vertex the bounds would still hold MaxValue and MinValue, so no
            // scene is returned.
            if (!limitesValidos || (modelosOpacos.Count == 0 && modelosVidriosTranslucidos.Count == 0)) return null;

            Point3D centroEscena = new Point3D((minX + maxX) * 0.5, (minY + maxY) * 0.5, (minZ + maxZ) * 0.5);
            double ejeX = maxX - minX;
            double ejeY = maxY - minY;
            double ejeZ = maxZ - minZ;
            // Radius is half the box diagonal with a floor of 1, so every caller's distance
            // multiple stays sensible for tiny or broken bounds.
            double radio = Math.Max(1.0, Math.Sqrt((ejeX * ejeX) + (ejeY * ejeY) + (ejeZ * ejeZ)) * 0.5);

            // The floor sits 0.015 below the lowest vertex, so the tyres do not flicker against
            // it. Its radius is 1.45 times the scene radius.
            GeometryModel3D discoSuelo = CrearDiscoSuelo(centroEscena.X, minY - 0.015, centroEscena.Z, radio * 1.45, fondo, out DiffuseMaterial matSuelo);
            grupoModelo.Children.Add(discoSuelo);

            foreach (var geo in modelosOpacos) grupoModelo.Children.Add(geo);
            foreach (var geo in modelosVidriosTranslucidos) grupoModelo.Children.Add(geo);

            return new Escena3DConstruida
            {
                GrupoModelo = grupoModelo,
                MaterialDifusoCarroceria = carMatDif,
                MaterialEspecularCarroceria = carMatSpec,
                MaterialSuelo = matSuelo,
                ModeloSuelo = discoSuelo,
                Centro = centroEscena,
                Radio = radio,
                Limites = new Rect3D(minX, minY, minZ, ejeX, ejeY, ejeZ),
                ModelosPintables = modelosPintables
            };
        }

        /// <summary>
        /// The absolute 0–1 viewport with tiling maps the bitmap onto UV space itself, not onto the
        /// mesh's UV bounding box. UVs outside 0–1 therefore repeat, which is the same wrap the
        /// click handler applies.
        /// </summary>
        private static ImageBrush CrearPincelTextura(BitmapSource bmp)
        {
            ImageBrush ib = new ImageBrush(bmp)
            {
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = new Rect(0, 0, 1, 1),
                TileMode = TileMode.Tile,
                Stretch = Stretch.Fill
            };
            // The brush is frozen, so callers replace it to change the texture and never edit it.
            ib.Freeze();
            return ib;
        }

        /// <summary>
        /// Sets the shared body highlight: gloss is power 46 with alpha 140, satin 18 with 65, and
        /// matte 6 with 14. A lower power spreads the highlight wider, and a lower alpha dims it. A
        /// null material is ignored.
        /// </summary>
        private static void AplicarAcabadoEspecular(SpecularMaterial spec, AcabadoPintura acabado)
        {
            if (spec == null) return;
            if (acabado == AcabadoPintura.Satinado)
            {
                spec.SpecularPower = 18;
                spec.Brush = new SolidColorBrush(Color.FromArgb(65, 255, 255, 255));
            }
            else if (acabado == AcabadoPintura.Mate)
            {
                spec.SpecularPower = 6;
                spec.Brush = new SolidColorBrush(Color.FromArgb(14, 255, 255, 255));
            }
            else
            {
                spec.SpecularPower = 46;
                spec.Brush = new SolidColorBrush(Color.FromArgb(140, 255, 255, 255));
            }
        }

        /// <summary>
        /// True for meshes left out of every 3D render, based on keywords in the mesh name, the
        /// material name or the shader. Null strings count as empty, so a mesh with no names is
        /// kept.
        /// </summary>
        private static bool DebeOmitirseEn3D(MallaUVKN5 malla)
        {
            string nombre = (malla.Nombre ?? "").ToLowerInvariant();
            string matNom = (malla.NombreMaterial ?? "").ToLowerInvariant();
            string shader = (malla.Shader ?? "").ToLowerInvariant();

            if (nombre.Contains("shadow") || matNom.Contains("shadow")) return true;
            if (nombre.Contains("blur") || matNom.Contains("blur")) return true;
            if (nombre.Contains("collider") || nombre.Contains("damage") || nombre.Contains("driver")) return true;
            // "bb_" is matched only at the start of the mesh name, unlike the other keywords,
            // which may appear anywhere.
            if (nombre.Contains("arrow") || nombre.Contains("dummy") || nombre.StartsWith("bb_")) return true;
            if (shader.Contains("skydome") || shader.Contains("shadow")) return true;

            return false;
        }

        /// <summary>
        /// Copies one mesh into a frozen MeshGeometry3D and widens the shared bounds. Normals and
        /// UVs are copied only when their arrays match the vertex count. Returns null when there
        /// are no vertices or no valid triangle.
        /// </summary>
        private static MeshGeometry3D CrearGeometriaWPF(
            MallaUVKN5 malla,
            bool incluirUVs,
            ref double minX, ref double maxX,
            ref double minY, ref double maxY,
            ref double minZ, ref double maxZ,
            ref bool tieneLimites)
        {
            float[] vertices = malla.Posiciones3D;
            float[] normales = malla.Normales3D;
            
            // With incluirUVs false, or with no source UVs, the mesh gets no texture coordinates
            // at all.
            float[] uvsParaIncluir = incluirUVs && malla.UVs != null ? malla.UVs : null;
            
            ushort[] indices = malla.Indices;

            // Positions come as flat x, y, z triples, so any leftover values past the last full
            // triple are ignored.
            int numVertices = vertices.Length / 3;
            if (numVertices == 0 || indices.Length < 3) return null;

            var posiciones3D = new Point3DCollection(numVertices);
            // Normals are used only when their array length equals the positions array exactly.
            // Otherwise WPF computes normals from the triangles.
            var normales3D = normales != null && normales.Length == vertices.Length ? new Vector3DCollection(numVertices) : null;
            // UVs are flat u, v pairs, and an array shorter than two per vertex drops the whole UV
            // set, not just its missing pairs.
            var uvs3D = uvsParaIncluir != null && uvsParaIncluir.Length >= numVertices * 2 ? new PointCollection(numVertices) : null;

            for (int i = 0; i < numVertices; i++)
            {
                double vx = vertices[i * 3];
                double vy = vertices[i * 3 + 1];
                double vz = vertices[i * 3 + 2];

                // A NaN coordinate, or any axis beyond ±50, moves the vertex to the origin and
                // leaves it out of the bounds. This keeps stray values from inflating the framing
                // radius.
                if (double.IsNaN(vx) || double.IsNaN(vy) || double.IsNaN(vz) ||
                    Math.Abs(vx) > 50.0 || Math.Abs(vy) > 50.0 || Math.Abs(vz) > 50.0)
                {
                    vx = 0;
                    vy = 0;
                    vz = 0;
                }
                else
                {
                    if (vx < minX) minX = vx; if (vx > maxX) maxX = vx;
                    if (vy < minY) minY = vy; if (vy > maxY) maxY = vy;
                    if (vz < minZ) minZ = vz; if (vz > maxZ) maxZ = vz;
                    tieneLimites = true;
                }

                posiciones3D.Add(new Point3D(vx, vy, vz));

                if (normales3D != null)
                {
                    normales3D.Add(new Vector3D(normales[i * 3], normales[i * 3 + 1], normales[i * 3 + 2]));
                }

                if (uvs3D != null)
                {
                    double uvX = uvsParaIncluir[i * 2];
                    double uvY = uvsParaIncluir[i * 2 + 1];
                    
                    // A NaN in either coordinate maps the vertex to UV (0, 0).
                    if (double.IsNaN(uvX) || double.IsNaN(uvY)) { uvX = 0; uvY = 0; }
                    uvs3D.Add(new System.Windows.Point(uvX, uvY));
                }
            }

            var triangleIndices = new Int32Collection(indices.Length);
            // Indices are read in triples, so a trailing one or two are dropped.
            for (int i = 0; i + 2 < indices.Length; i += 3)
            {
                int i0 = indices[i];
                int i1 = indices[i + 1];
                int i2 = indices[i + 2];

                // A triangle that points past the vertex list is dropped whole, so the index
                // buffer never refers to a missing position.
                if (i0 < numVertices && i1 < numVertices && i2 < numVertices)
                {
                    triangleIndices.Add(i0);
                    triangleIndices.Add(i1);
                    triangleIndices.Add(i2);
                }
            }

            if (triangleIndices.Count < 3) return null;

            MeshGeometry3D meshWPF = new MeshGeometry3D
            {
                Positions = posiciones3D,
                TriangleIndices = triangleIndices
            };
            if (normales3D != null) meshWPF.Normals = normales3D;
            if (uvs3D != null) meshWPF.TextureCoordinates = uvs3D;

            // The mesh is frozen once it is built, and after this nothing can add to it.
            meshWPF.Freeze();
            return meshWPF;
        }

        /// <summary>
        /// Builds a flat triangle-fan disc at height y with every normal pointing up. Its diffuse
        /// material is handed back through the out parameter so the background selector can
        /// recolour it.
        /// </summary>
        private static GeometryModel3D CrearDiscoSuelo(double cx, double y, double cz, double radio, FondoShowroom fondo, out DiffuseMaterial matDifuso)
        {
            MeshGeometry3D discoMesh = new MeshGeometry3D();
            discoMesh.Positions.Add(new Point3D(cx, y, cz));
            discoMesh.Normals.Add(new Vector3D(0, 1, 0));

            // Vertex 0 is the centre and vertices 1 to 41 lie on the rim. The last rim vertex
            // repeats the first at 2π, so the 40 triangles close the circle.
            int segments = 40;
            for (int i = 0; i <= segments; i++)
            {
                double angle = i * 2.0 * Math.PI / segments;
                discoMesh.Positions.Add(new Point3D(cx + radio * Math.Cos(angle), y, cz + radio * Math.Sin(angle)));
                discoMesh.Normals.Add(new Vector3D(0, 1, 0));
            }

            // Each triangle uses the order centre, next rim vertex, current rim vertex. The same
            // material is also set as BackMaterial, so the disc is visible from both sides.
            for (int i = 1; i <= segments; i++)
            {
                discoMesh.TriangleIndices.Add(0);
                discoMesh.TriangleIndices.Add(i + 1);
                discoMesh.TriangleIndices.Add(i);
            }
            discoMesh.Freeze();

            // Only this diffuse part changes colour later. The group and the faint specular layer
            // are not frozen, but nothing else modifies them.
            matDifuso = new DiffuseMaterial(new SolidColorBrush(ObtenerColorSuelo(fondo)));

            MaterialGroup matSuelo = new MaterialGroup();
            matSuelo.Children.Add(matDifuso);
            matSuelo.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(25, 255, 255, 255)), 15)); 

            return new GeometryModel3D(discoMesh, matSuelo)
            {
                BackMaterial = matSuelo
            };
        }

        /// <summary>
        /// Floor colour for each background, with Oscuro as the default branch for any other value.
        /// </summary>
        private static Color ObtenerColorSuelo(FondoShowroom fondo)
        {
            return fondo switch
            {
                FondoShowroom.Claro => Color.FromRgb(182, 194, 209),
                FondoShowroom.Garaje => Color.FromRgb(31, 41, 55),
                _ => Color.FromRgb(18, 25, 39)
            };
        }

        /// <summary>
        /// Makes a frozen material of a flat colour plus a white highlight. The highlight is
        /// skipped only when its alpha is 0.
        /// </summary>
        private static Material CrearMaterialSolido(Color color, double brillo, byte alphaEspecular)
        {
            var grupo = new MaterialGroup();
            grupo.Children.Add(new DiffuseMaterial(new SolidColorBrush(color)));
            if (alphaEspecular > 0)
            {
                grupo.Children.Add(new SpecularMaterial(new SolidColorBrush(Color.FromArgb(alphaEspecular, 255, 255, 255)), brillo));
            }
            grupo.Freeze();
            return grupo;
        }

        /// <summary>
        /// Light is a vertical gradient from pale at the top to grey-blue at the bottom. Garage and
        /// Dark are radial gradients centred a little above the middle, so the area behind the car
        /// is brighter. Every brush is frozen before it is returned.
        /// </summary>
        private static Brush CrearFondoShowroom(FondoShowroom fondo)
        {
            Brush solid;
            if (fondo == FondoShowroom.Claro)
            {
                var gradient = new GradientStopCollection();
                gradient.Add(new GradientStop(System.Windows.Media.Color.FromRgb(236, 241, 248), 0.0));
                gradient.Add(new GradientStop(System.Windows.Media.Color.FromRgb(203, 213, 225), 0.65));
                gradient.Add(new GradientStop(System.Windows.Media.Color.FromRgb(148, 163, 184), 1.0));
                solid = new LinearGradientBrush(gradient, 90);
            }
            else if (fondo == FondoShowroom.Garaje)
            {
                // Escenario de garaje (degradado radial oscuro)
                solid = new RadialGradientBrush(
                    System.Windows.Media.Color.FromRgb(64, 72, 86),
                    System.Windows.Media.Color.FromRgb(17, 24, 39))
                {
                    GradientOrigin = new Point(0.5, 0.35),
                    Center = new Point(0.5, 0.45),
                    RadiusX = 0.85,
                    RadiusY = 0.85
                };
            }
            else
            {
                solid = new RadialGradientBrush(
                    System.Windows.Media.Color.FromRgb(36, 49, 72),
                    System.Windows.Media.Color.FromRgb(11, 17, 30))
                {
                    GradientOrigin = new Point(0.5, 0.42),
                    Center = new Point(0.5, 0.45),
                    RadiusX = 0.78,
                    RadiusY = 0.78
                };
            }
            solid.Freeze();
            return solid;
        }

        private static TextBlock CrearEtiquetaBarra(string texto)
        {
            return new TextBlock
            {
                Text = texto,
                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 5, 0)
            };
        }

        /// <summary>
        /// The colour string is parsed with WPF's converter, so it must be a form that converter
        /// accepts, such as "#1E293B". The click handler simply runs the action.
        /// </summary>
        private static Button CrearBotonBarra(string texto, string bgHex, Brush fg, Action accion)
        {
            Button b = new Button
            {
                Content = texto,
                Background = new SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(bgHex)),
                Foreground = fg,
                BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(9, 4, 9, 4),
                Margin = new Thickness(3, 0, 3, 0),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Cursor = Cursors.Hand
            };
            b.Click += (s, e) => accion();
            return b;
        }

        /// <summary>
        /// Picks the text for a two-letter language code, and any other value, including null,
        /// falls back to Spanish.
        /// </summary>
        private static string Trad(string lang, string es, string en, string fr, string it, string de)
        {
            return lang switch
            {
                "en" => en,
                "fr" => fr,
                "it" => it,
                "de" => de,
                _ => es
            };
        }
    }
}
