/*
 * Restores undo/redo snapshots, routes the editor's keyboard shortcuts and builds procedural
 * textures for the skin canvas. Undo and redo use two lists as stacks, and each step pushes a
 * capture of the current state onto the opposite list before restoring the popped one. The texture
 * dialog calls GenerarTexturaProcedural to make an opaque BGRA32 bitmap. The result is inserted as
 * a new layer, masked into the selected layer's alpha by AplicarTexturaSobreSiluetaCapa, or used
 * to switch the tool to fill mode. RellenarZonaConTexturaProcedural flood-fills a copy of the
 * paint engine's bytes with the tiled texture and loads the copy back when done.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DashboardSimRacing
{
    public partial class VentanaEditorSkins : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        /// <summary>
        /// Applies a snapshot in a fixed order: paint bytes, body tint, base silhouette, layer
        /// list, layer visuals, selection, then the live 3D refresh. The visuals are rebuilt only
        /// after the layer list has been replaced. A null snapshot returns without touching
        /// anything.
        /// </summary>
        private void RestaurarEstado(EstadoHistorial estado)
        {
            if (estado == null) return;

            // Restaurar pintura libre (bytes)
            this.motorPintura.CargarDesdeBytes(estado.PinturaBytes);
            // The cache is given the snapshot's own array reference, so it matches the bytes just
            // loaded into the engine.
            this.cachePinturaUndo = estado.PinturaBytes;

            // Restaurar pintura / tinte global de carrocería
            AplicarTinteCarroceria(estado.TinteColor, estado.TinteOpacidad);

            // Restaurar plantilla de silueta base
            if (estado.ColorSiluetaBase != this.colorSiluetaBaseActual)
            {
                // The silhouette is re-applied only when the snapshot's colour differs from the
                // current one, which skips that work when the colour is unchanged.
                AplicarColorSiluetaBase(estado.ColorSiluetaBase);
            }

            // Restaurar capas de vinilo
            capas.Clear();
            // Each layer goes into the live list through Clonar rather than by reference, so the
            // snapshot's own layer objects are never placed in the live list.
            foreach (var c in estado.Capas)
            {
                capas.Add(c.Clonar());
            }

            // Reconstruir visuales
            ReconstruirVisualesCapas();

            // The selection is reset to the first layer, or to null when the snapshot has no
            // layers; the layer selected before the restore is not kept.
            SeleccionarCapa(capas.FirstOrDefault());
            SolicitarActualizacion3DEnVivo();
        }
        private void BtnDeshacer_Click(object sender, RoutedEventArgs e)
        {
            EjecutarDeshacer();
        }

        private void BtnRehacer_Click(object sender, RoutedEventArgs e)
        {
            EjecutarRehacer();
        }

        /// <summary>
        /// Does nothing on an empty stack. Example: undo holds [A, B] and the editor shows C;
        /// afterwards redo holds [C], undo holds [A] and B is shown.
        /// </summary>
        private void EjecutarDeshacer()
        {
            if (pilaDeshacer.Count == 0) return;

            // Guardar estado actual en rehacer
            pilaRehacer.Add(CapturarEstado());

            // The last element is the top of the stack.
            var estado = pilaDeshacer[pilaDeshacer.Count - 1];
            pilaDeshacer.RemoveAt(pilaDeshacer.Count - 1);

            RestaurarEstado(estado);
            ActualizarBotonesHistorial();
        }

        /// <summary>
        /// Mirror of EjecutarDeshacer: the current state goes onto the undo stack, then the newest
        /// redo entry is popped and restored.
        /// </summary>
        private void EjecutarRehacer()
        {
            if (pilaRehacer.Count == 0) return;

            // Guardar estado actual en deshacer
            pilaDeshacer.Add(CapturarEstado());

            var estado = pilaRehacer[pilaRehacer.Count - 1];
            pilaRehacer.RemoveAt(pilaRehacer.Count - 1);

            RestaurarEstado(estado);
            ActualizarBotonesHistorial();
        }

        /// <summary>
        /// Runs after every undo and redo so each button is enabled exactly when its stack has
        /// entries.
        /// </summary>
        private void ActualizarBotonesHistorial()
        {
            this.BtnDeshacer.IsEnabled = pilaDeshacer.Count > 0;
            this.BtnRehacer.IsEnabled = pilaRehacer.Count > 0;
        }

        /// <summary>
        /// Preview event, so it sees keys before the focused control does; a handled key never
        /// reaches that control.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Keys typed into a TextBox are left alone so shortcuts such as Ctrl+Z or Delete reach
            // the text box itself.
            if (System.Windows.Input.Keyboard.FocusedElement is TextBox) return;

            if (e.Key == System.Windows.Input.Key.Space)
            {
                // Auto-repeat sends repeated Space key-downs; the flag makes the cursor refresh
                // happen only on the first one. Space is always marked handled.
                if (!espacioPulsado)
                {
                    espacioPulsado = true;
                    ActualizarCursorHerramienta();
                }
                e.Handled = true;
                return;
            }

            // Only the Control bit is tested, so Ctrl+Shift+Z also counts as Ctrl+Z.
            bool ctrl = (System.Windows.Input.Keyboard.Modifiers & System.Windows.Input.ModifierKeys.Control) == System.Windows.Input.ModifierKeys.Control;

            if (ctrl && e.Key == System.Windows.Input.Key.Z)
            {
                EjecutarDeshacer();
                e.Handled = true;
                return;
            }
            if (ctrl && e.Key == System.Windows.Input.Key.Y)
            {
                EjecutarRehacer();
                e.Handled = true;
                return;
            }

            // Copy and cut need a rectangular selection, and paste needs clipped content. Without
            // them the key falls through to the later checks unhandled. The button handlers are
            // called directly with null sender and args.
            if (ctrl && e.Key == System.Windows.Input.Key.C && seleccionActual.HasValue)
            {
                BtnSelCopiar_Click(null, null);
                e.Handled = true;
                return;
            }
            if (ctrl && e.Key == System.Windows.Input.Key.X && seleccionActual.HasValue)
            {
                BtnSelCortar_Click(null, null);
                e.Handled = true;
                return;
            }
            if (ctrl && e.Key == System.Windows.Input.Key.V && portapapelesRecorte != null)
            {
                BtnSelPegar_Click(null, null);
                e.Handled = true;
                return;
            }
            // Delete clears the rectangular selection when one exists; otherwise it deletes the
            // selected layer, and with neither it only marks the key handled.
            if (e.Key == System.Windows.Input.Key.Delete)
            {
                if (seleccionActual.HasValue) BtnSelBorrar_Click(null, null);
                else if (capaSeleccionada != null) BtnCapaEliminar_Click(null, null);
                e.Handled = true;
                return;
            }
            // Escape clears both the rectangular selection and the layer selection, but it is not
            // marked handled.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                LimpiarSeleccionRectangular();
                SeleccionarCapa(null);
            }
        }

        private void Window_PreviewKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // The flag check skips the cursor refresh for a Space release whose press was not
            // recorded here.
            if (e.Key == System.Windows.Input.Key.Space && espacioPulsado)
            {
                espacioPulsado = false;
                ActualizarCursorHerramienta();
            }
        }

        private void BtnTallerVinilos_Click(object sender, RoutedEventArgs e)
        {
            var ventanaTaller = new VentanaTallerVinilos(idiomaActual, colorActivo) { Owner = this };
            // A layer is inserted only when the workshop dialog returns true and produced an
            // image. Cancelling leaves the canvas unchanged.
            if (ventanaTaller.ShowDialog() == true && ventanaTaller.ImagenResultado != null)
            {
                InsertarNuevaCapaVinilo(ventanaTaller.ImagenResultado, ventanaTaller.NombreResultado);
            }
        }

        private void BtnTexturaProcedural_Click(object sender, RoutedEventArgs e)
        {
            // Builds a modal dialog in code with one preview and three actions: fill tool, new
            // layer, and filling the selected layer.
            var dlg = CrearDialogoOscuro(
                "▦ " + L("Texturas Procedurales Racing", "Racing Procedural Textures", "Textures Procédurales Racing", "Texture Procedurali Racing", "Prozedurale Racing-Texturen"),
                460, 540);

            var panel = new StackPanel { Margin = new Thickness(16) };

            panel.Children.Add(new TextBlock
            {
                Text = L("Tipo de textura:", "Texture type:", "Type de texture :", "Tipo di texture:", "Texturtyp:"),
                Foreground = BrushHex("#CBD5E1"),
                FontSize = 11.5,
                Margin = new Thickness(0, 0, 0, 4)
            });
            var cmbTipo = new ComboBox { Height = 30, Background = BrushHex("#E2E8F0"), Foreground = BrushHex("#0F172A"), Margin = new Thickness(0, 0, 0, 10) };
            cmbTipo.Items.Add(L("Fibra de Carbono 3K (Twill)", "3K Carbon Fiber (Twill)", "Fibre de Carbone 3K", "Fibra di Carbonio 3K", "3K Carbonfaser (Twill)"));
            cmbTipo.Items.Add(L("Aluminio Cepillado", "Brushed Aluminum", "Aluminium Brossé", "Alluminio Spazzolato", "Gebürstetes Aluminium"));
            cmbTipo.Items.Add(L("Trama Hexagonal Racing (usa Color Activo)", "Racing Hex Grid (uses Active Color)", "Trame Hexagonale Racing", "Trama Esagonale Racing", "Racing-Wabenmuster (Aktive Farbe)"));
            cmbTipo.SelectedIndex = 0;
            panel.Children.Add(cmbTipo);

            var lblEscala = new TextBlock { Text = L("Escala de trama: 16 px", "Pattern scale: 16 px", "Échelle : 16 px", "Scala: 16 px", "Skalierung: 16 px"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 2, 0, 2) };
            panel.Children.Add(lblEscala);
            // The slider starts at 4 while the label text says 16 px. The first ActualizarPreview
            // call, made right after the handlers are attached, rewrites the label to the real
            // value.
            var slEscala = new Slider { Minimum = 2, Maximum = 48, Value = 4, Margin = new Thickness(0, 0, 0, 8) };
            panel.Children.Add(slEscala);

            var lblAngulo = new TextBlock { Text = L("Ángulo: 0°", "Angle: 0°", "Angle : 0°", "Angolo: 0°", "Winkel: 0°"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 2, 0, 2) };
            panel.Children.Add(lblAngulo);
            var slAngulo = new Slider { Minimum = -45, Maximum = 45, Value = 0, Margin = new Thickness(0, 0, 0, 10) };
            panel.Children.Add(slAngulo);

            var imgPrev = new Image { Height = 135, Stretch = Stretch.UniformToFill };
            panel.Children.Add(new Border
            {
                Height = 135,
                ClipToBounds = true,
                Background = BrushHex("#090E1A"),
                BorderBrush = BrushHex("#334155"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 0, 0, 10),
                Child = imgPrev
            });

            // The checkbox only affects the "insert as new layer" action; the preview and the
            // other two actions always use 380×220.
            var chkLienzoCompleto = new CheckBox { Content = L("Cubrir todo el lienzo (2048×2048)", "Cover full canvas (2048×2048)", "Couvrir toute la toile (2048×2048)", "Copri tutta la tela (2048×2048)", "Ganze Leinwand füllen (2048×2048)"), IsChecked = false, Foreground = Brushes.White, Margin = new Thickness(0, 0, 0, 10) };
            panel.Children.Add(chkLienzoCompleto);

            // Local function that captures the dialog's controls. It refreshes both labels and
            // regenerates a 380×220 texture on every change. When a layer with an image is
            // selected, the preview shows the texture clipped to that layer's alpha.
            void ActualizarPreview()
            {
                int esc = (int)slEscala.Value;
                lblEscala.Text = L($"Escala de trama: {esc} px", $"Pattern scale: {esc} px", $"Échelle : {esc} px", $"Scala: {esc} px", $"Skalierung: {esc} px");
                double ang = slAngulo.Value;
                lblAngulo.Text = L($"Ángulo: {ang:F0}°", $"Angle: {ang:F0}°", $"Angle : {ang:F0}°", $"Angolo: {ang:F0}°", $"Winkel: {ang:F0}°");

                var previewTextura = GenerarTexturaProcedural(cmbTipo.SelectedIndex, 380, 220, esc, ang, colorActivo);
                if (capaSeleccionada != null && capaSeleccionada.Imagen != null)
                {
                    imgPrev.Source = AplicarTexturaSobreSiluetaCapa(capaSeleccionada.Imagen, previewTextura);
                }
                else
                {
                    imgPrev.Source = previewTextura;
                }
            }

            cmbTipo.SelectionChanged += (_, _) => ActualizarPreview();
            slEscala.ValueChanged += (_, _) => ActualizarPreview();
            slAngulo.ValueChanged += (_, _) => ActualizarPreview();
            // Called once after wiring so the preview and labels are filled before the user
            // touches anything.
            ActualizarPreview();

            var btnUsarRelleno = new Button
            {
                Content = "🪣 " + L("Usar como Relleno (Clic en una pieza del coche)", "Use as Fill Bucket (Click on a car panel)", "Utiliser comme Remplissage (Clic sur la voiture)", "Usa come Riempimento (Clic sull'auto)", "Als Füllwerkzeug nutzen (Klick auf Autoteil)"),
                Height = 38,
                Margin = new Thickness(0, 0, 0, 8),
                Background = BrushHex("#06B6D4"),
                Foreground = BrushHex("#0F172A"),
                FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            // Makes the preview texture the bucket fill, switches to the paint bucket and says so
            // in the status bar, then closes the dialog. The fill itself happens later, on a click on the
            // canvas.
            btnUsarRelleno.Click += (_, _) =>
            {
                var pbUrl = new CapaVinilo(GenerarTexturaProcedural(cmbTipo.SelectedIndex, 380, 220, (int)slEscala.Value, slAngulo.Value, colorActivo), "Procedural Preview") { UriPath = $"PROCEDURAL_{cmbTipo.SelectedIndex}_{(int)slEscala.Value}_{(int)slAngulo.Value}" };
                texturaRellenoActiva = pbUrl.Imagen;
                nombreTexturaRellenoActiva = pbUrl.UriPath;
                SeleccionarHerramienta(HerramientaEditor.BotePintura);
                TxtEstado.Text = L("Rellenando (Procedural)...", "Filling (Procedural)...", "Remplissage (Procédural)...", "Riempimento (Procedurale)...", "Füllung (Prozedural)...");
                dlg.Close();
                TxtEstado.ToolTip = (L("🪣 Modo Guante: Haz clic sobre cualquier panel exterior para pintarlo con la textura procedural.", "🪣 Glove Mode: Click on any exterior panel to paint it with the procedural texture.", "🪣 Gant : Cliquez pour peindre un panneau de carrosserie.", "🪣 Guanto: clicca un pannello per dipingerlo.", "🪣 Handschuh: Klicken Sie auf ein Außenpanel, um es zu bemalen."));
            };
            panel.Children.Add(btnUsarRelleno);

            var btnCapa = new Button
            {
                Content = "✔ " + L("Insertar como Capa Nueva", "Insert as New Layer", "Insérer comme Nouveau Calque", "Inserisci come Nuovo Livello", "Als neue Ebene einfügen"),
                Height = 36,
                Margin = new Thickness(0, 0, 0, 8),
                Background = BrushHex("#10B981"),
                Foreground = BrushHex("#0F172A"),
                FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            btnCapa.Click += (_, _) =>
            {
                bool lienzoCompleto = chkLienzoCompleto.IsChecked == true;
                // Full canvas uses LIENZO_SIZE on both sides; otherwise 380×220, the same size as
                // the preview.
                var textura = GenerarTexturaProcedural(cmbTipo.SelectedIndex, lienzoCompleto ? LIENZO_SIZE : 380, lienzoCompleto ? LIENZO_SIZE : 220, (int)slEscala.Value, slAngulo.Value, colorActivo);
                // The combo item's display text becomes the layer name.
                InsertarNuevaCapaVinilo(textura, cmbTipo.SelectedItem as string);
                dlg.Close();
            };
            panel.Children.Add(btnCapa);

            // The button exists only if a layer with an image was selected when the dialog opened;
            // its handler uses whatever capaSeleccionada holds at click time.
            if (capaSeleccionada != null && capaSeleccionada.Imagen != null)
            {
                var btnRellenarCapa = new Button
                {
                    Content = "🎨 " + L($"Rellenar capa seleccionada ({capaSeleccionada.Nombre})", $"Fill selected layer ({capaSeleccionada.Nombre})", $"Remplir le calque ({capaSeleccionada.Nombre})", $"Riempi livello ({capaSeleccionada.Nombre})", $"Ausgewählte Ebene füllen ({capaSeleccionada.Nombre})"),
                    Height = 34,
                    Background = BrushHex("#0284C7"),
                    Foreground = Brushes.White,
                    FontWeight = FontWeights.SemiBold,
                    BorderThickness = new Thickness(0),
                    Cursor = Cursors.Hand
                };
                btnRellenarCapa.Click += (_, _) =>
                {
                    var textura = GenerarTexturaProcedural(cmbTipo.SelectedIndex, 380, 220, (int)slEscala.Value, slAngulo.Value, colorActivo);
                    // The layer keeps its size and alpha shape; only its colours are replaced by
                    // the texture tiled from the top-left corner.
                    var aplicada = AplicarTexturaSobreSiluetaCapa(capaSeleccionada.Imagen, textura);
                    capaSeleccionada.Imagen = aplicada;
                    // The scale and angle are cast to int, which truncates. Example: type 2, scale
                    // 12, angle −7.6 gives "PROCEDURAL_2_12_-7".
                    capaSeleccionada.UriPath = $"PROCEDURAL_{cmbTipo.SelectedIndex}_{(int)slEscala.Value}_{(int)slAngulo.Value}";
                    // Re-selecting the same layer refreshes the selection UI before its image is
                    // redrawn.
                    SeleccionarCapa(capaSeleccionada);
                    ActualizarVisualCapa(capaSeleccionada);
                    dlg.Close();
                };
                panel.Children.Add(btnRellenarCapa);
            }

            dlg.Content = panel;
            dlg.ShowDialog();
        }
        /// <summary>
        /// Every pixel centre is rotated by the angle, then shaded by pattern: 0 carbon weave, 1
        /// brushed metal, and any other index a hex grid. The output is a frozen, fully opaque
        /// BGRA32 bitmap with sides clamped to 64..LIENZO_SIZE.
        /// </summary>
        private static BitmapSource GenerarTexturaProcedural(int tipo, int w, int h, int escala, double anguloGrados, Color acento)
        {
            w = Math.Clamp(w, 64, LIENZO_SIZE);
            h = Math.Clamp(h, 64, LIENZO_SIZE);
            int stride = w * 4;
            var pixels = new byte[h * stride];

            double angulo = anguloGrados * Math.PI / 180.0;
            double cos = Math.Cos(angulo);
            double sin = Math.Sin(angulo);
            // Scale is at least 2, so the cell sizes used as divisors below are never zero.
            double esc = Math.Max(2, escala);

            for (int y = 0; y < h; y++)
            {
                int row = y * stride;
                for (int x = 0; x < w; x++)
                {
                    // Rotation uses the pixel centre (x + 0.5), not its corner.
                    double rx = (x + 0.5) * cos - (y + 0.5) * sin;
                    double ry = (x + 0.5) * sin + (y + 0.5) * cos;

                    byte r = 20, g = 22, b = 26;

                    if (tipo == 0)
                    {
                        double u = rx / esc;
                        double v = ry / esc;
                        int cu = (int)Math.Floor(u);
                        int cv = (int)Math.Floor(v);
                        double du = u - cu;
                        double dv = v - cv;
                        // C# % keeps the sign of negative numbers, so adding 4 and taking % 4
                        // again gives 0..3 for every cell. Example: cu + cv = −3 gives −3 % 4 =
                        // −3, then (−3 + 4) % 4 = 1 < 2, so weaveA. This gives diagonal bands two
                        // cells wide that alternate.
                        bool weaveA = (((cu + cv) % 4) + 4) % 4 < 2;

                        // The sine peaks in the middle of a cell across the thread, giving a
                        // rounded strand. Horizontal and vertical strands swap between the two
                        // band kinds.
                        double threadH = weaveA ? Math.Sin(du * Math.PI) * (0.72 + 0.28 * Math.Sin(dv * Math.PI)) : Math.Sin(dv * Math.PI) * (0.72 + 0.28 * Math.Sin(du * Math.PI));
                        // Example: threadH = 1 in an A band gives 24 + 48 = 72; B bands top out at
                        // 46. Everything is clamped to 10..95, so the +2 and +5 tints stay below
                        // 255.
                        byte baseGray = (byte)Math.Clamp((int)(weaveA ? 24 + threadH * 48 : 14 + threadH * 32), 10, 95);
                        r = baseGray; g = (byte)Math.Min(255, baseGray + 2); b = (byte)Math.Min(255, baseGray + 5);
                    }
                    else if (tipo == 1)
                    {
                        // Grain bands are esc × 0.14 units tall along ry; example: esc 16 gives
                        // bands about 2.24 units tall.
                        double gy = Math.Floor(ry / Math.Max(1, esc * 0.14));
                        // The fractional part of a scaled sine gives a repeatable value in [0, 1)
                        // per band. nnB also changes every esc × 2.5 units along rx, breaking each
                        // band into streaks.
                        double nnA = Math.Sin(gy * 12.9898) * 43758.5453;
                        nnA -= Math.Floor(nnA);
                        double nnB = Math.Sin(gy * 78.233 + Math.Floor(rx / (esc * 2.5)) * 19.19) * 23421.631;
                        nnB -= Math.Floor(nnB);
                        // One slow sine period spans the image width, adding a broad light
                        // gradient.
                        double fine = 0.5 + 0.5 * Math.Sin(rx / Math.Max(1, w) * Math.PI * 2.0 + 0.8);
                        // Example: nnA = nnB = fine = 0.5 gives 135 + 21 + 9 + 19 = 184. The clamp
                        // to 95..245 keeps gGray − 3 and gGray + 6 inside the byte range.
                        int gGray = (int)Math.Clamp(135 + nnA * 42 + nnB * 18 + fine * 38, 95, 245);
                        r = (byte)(gGray - 3); g = (byte)gGray; b = (byte)Math.Min(255, gGray + 6);
                    }
                    else
                    {
                        // Cells are 1.15 × scale wide, and rows are compressed vertically by the
                        // fixed factor.
                        double esSize = esc * 1.15;
                        double qx = rx / esSize;
                        double qy = ry / (esSize * 0.8660254);
                        int rowH = (int)Math.Floor(qy);
                        // Odd rows shift half a cell. The & 1 test also works for negative rows.
                        double shiftH = (rowH & 1) != 0 ? 0.5 : 0.0;
                        double xRel = (qx + shiftH) - Math.Floor(qx + shiftH) - 0.5;
                        double yRel = qy - rowH - 0.5;
                        // The distance grows from 0 at the cell centre toward its edges. Values
                        // above 0.41 form the grid lines in the accent colour; inside, the cell
                        // darkens toward its edges.
                        double dist = Math.Max(Math.Abs(xRel) * 1.15, Math.Abs(xRel) * 0.577 + Math.Abs(yRel) * 0.88);

                        if (dist > 0.41)
                        {
                            r = acento.R; g = acento.G; b = acento.B;
                        }
                        else
                        {
                            double shade = Math.Clamp(1.0 - dist * 1.1, 0.30, 1.0);
                            // Example: centre, dist 0, gives shade 1 and colour (36, 44, 58); dist
                            // 0.4 gives shade 0.56 and red 18 + 10 = 28.
                            r = (byte)(18 + 18 * shade); g = (byte)(22 + 22 * shade); b = (byte)(30 + 28 * shade);
                        }
                    }

                    int idx = row + x * 4;
                    // Bytes are stored in BGRA order to match PixelFormats.Bgra32, with alpha
                    // always 255.
                    pixels[idx] = b; pixels[idx + 1] = g; pixels[idx + 2] = r; pixels[idx + 3] = 255;
                }
            }

            var resultado = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
            resultado.Freeze();
            return resultado;
        }

        /// <summary>
        /// Makes a copy of the silhouette with the same size and alpha, but with RGB taken from the
        /// texture tiled from its top-left corner. Both inputs are converted to Bgra32 first so
        /// byte offsets line up.
        /// </summary>
        private static BitmapSource AplicarTexturaSobreSiluetaCapa(BitmapSource silueta, BitmapSource textura)
        {
            var bgra32 = silueta.Format == PixelFormats.Bgra32 ? silueta : new FormatConvertedBitmap(silueta, PixelFormats.Bgra32, null, 0);
            var texConv = textura.Format == PixelFormats.Bgra32 ? textura : new FormatConvertedBitmap(textura, PixelFormats.Bgra32, null, 0);

            int wb = bgra32.PixelWidth;
            int hb = bgra32.PixelHeight;
            int wt = texConv.PixelWidth;
            int ht = texConv.PixelHeight;

            byte[] pBase = new byte[hb * wb * 4];
            byte[] pTex = new byte[ht * wt * 4];
            bgra32.CopyPixels(pBase, wb * 4, 0);
            texConv.CopyPixels(pTex, wt * 4, 0);

            byte[] resultado = new byte[hb * wb * 4];

            for (int y = 0; y < hb; y++)
            {
                // The texture row is fixed per output row; example: ht 220, y 450 gives ty 10.
                int ty = y % ht;
                for (int x = 0; x < wb; x++)
                {
                    int iBase = (y * wb + x) * 4;
                    byte aMask = pBase[iBase + 3];

                    // Skipped pixels stay all-zero from array initialisation, so they remain fully
                    // transparent.
                    if (aMask == 0) continue; // Píxel transparente en la silueta original

                    int tx = x % wt;
                    int iTex = (ty * wt + tx) * 4;

                    resultado[iBase] = pTex[iTex];
                    resultado[iBase + 1] = pTex[iTex + 1];
                    resultado[iBase + 2] = pTex[iTex + 2];
                    resultado[iBase + 3] = aMask; // Respetar opacidad original de la silueta
                }
            }

            var fin = BitmapSource.Create(wb, hb, 96, 96, PixelFormats.Bgra32, null, resultado, wb * 4);
            fin.Freeze();
            return fin;
        }

        /// <summary>
        /// Breadth-first, 4-neighbour flood fill from the start pixel. It returns true whenever a
        /// texture is given, because the start pixel is always painted. The start coordinates must
        /// lie inside the LIENZO_SIZE square, since idx indexes the arrays directly.
        /// </summary>
        private bool RellenarZonaConTexturaProcedural(int startX, int startY, BitmapSource textura, int tolerancia, double opacidad)
        {
            if (textura == null) return false;

            // The fill works on a copy; the engine only sees the result through CargarDesdeBytes
            // at the end.
            byte[] pintura = motorPintura.ClonarBytes();
            int w = LIENZO_SIZE;
            int h = LIENZO_SIZE;

            // When a valid background mask exists, it alone decides the region, and colour
            // tolerance is ignored.
            bool usarMascara = mascaraFondoActual != null && mascaraFondoActual.TieneMascaraValida && mascaraFondoActual.MascaraFondo != null;
            var fondo = usarMascara ? mascaraFondoActual.MascaraFondo : null;

            int idx = startY * w + startX;
            // Reads the start pixel's colour; the tolerance test compares each neighbour against
            // it.
            GetColorAlt(pintura, idx, out var tr, out var tg, out var tb);

            var texConv = textura.Format == PixelFormats.Bgra32 ? textura : new FormatConvertedBitmap(textura, PixelFormats.Bgra32, null, 0);
            int wt = texConv.PixelWidth;
            int ht = texConv.PixelHeight;
            byte[] pTex = new byte[ht * wt * 4];
            texConv.CopyPixels(pTex, wt * 4, 0);

            // Pixels are marked on enqueue, so each is queued at most once. Rejected neighbours
            // also stay marked and are not tested again.
            bool[] visitado = new bool[w * h];
            var cola = new Queue<int>();
            cola.Enqueue(idx);
            visitado[idx] = true;

            // Tolerance is per channel times three, because the distance sums three channels.
            // Example: tolerancia 10 gives 30. Alpha must then be at least 225, so transparent
            // areas do not join in colour mode.
            int tolMaxAlfa = Math.Max(4, tolerancia) * 3;
            // Opacity is clamped to 0.05..1, so every visited pixel gets at least a faint coat.
            double opaceFactor = Math.Clamp(opacidad, 0.05, 1.0);
            double oppositeFactor = 1.0 - opaceFactor;
            bool cambiado = false;

            while (cola.Count > 0)
            {
                int curIdx = cola.Dequeue();
                int x = curIdx % w;
                int y = curIdx / w;

                // The texture is tiled from the canvas origin, so separate fills line up with each
                // other.
                int scaleX = x % wt;
                int scaleY = y % ht;
                int tIdx = (scaleY * wt + scaleX) * 4;

                int bufferIdx = curIdx * 4;
                byte tB = pTex[tIdx];
                byte tG = pTex[tIdx + 1];
                byte tR = pTex[tIdx + 2];

                // Full opacity, or an empty pixel, overwrites the colour outright; example:
                // opacity 0.5 on an empty pixel gives alpha 127.
                if (opaceFactor >= 0.99 || pintura[bufferIdx + 3] == 0)
                {
                    pintura[bufferIdx] = tB;
                    pintura[bufferIdx + 1] = tG;
                    pintura[bufferIdx + 2] = tR;
                    pintura[bufferIdx + 3] = (byte)(255 * opaceFactor);
                }
                else
                {
                    // Otherwise the colour is blended linearly; example: texture 200 over 100 at
                    // 0.5 gives 150. Alpha is added and capped at 255.
                    pintura[bufferIdx] = (byte)(tB * opaceFactor + pintura[bufferIdx] * oppositeFactor);
                    pintura[bufferIdx + 1] = (byte)(tG * opaceFactor + pintura[bufferIdx + 1] * oppositeFactor);
                    pintura[bufferIdx + 2] = (byte)(tR * opaceFactor + pintura[bufferIdx + 2] * oppositeFactor);
                    pintura[bufferIdx + 3] = (byte)Math.Min(255, pintura[bufferIdx + 3] + (int)(255 * opaceFactor));
                }

                cambiado = true;

                // Pixels are painted only when dequeued, and each neighbour is tested while still
                // unpainted. So the tolerance always compares original colours, not texture
                // colours.
                void TryExpandProcedural(int nx, int ny)
                {
                    if (nx < 0 || nx >= w || ny < 0 || ny >= h) return;
                    int nIdx = ny * w + nx;
                    if (visitado[nIdx]) return;
                    visitado[nIdx] = true;

                    // In mask mode a neighbour joins only when its background mask entry is false,
                    // so the fill stays inside the panel; the mask is indexed as a w × h array.
                    if (usarMascara)
                    {
                        if (!fondo[nIdx]) cola.Enqueue(nIdx);
                        return;
                    }

                    int nBufIdx = nIdx * 4;
                    int dist = Math.Abs(pintura[nBufIdx] - tr) + Math.Abs(pintura[nBufIdx + 1] - tg) + Math.Abs(pintura[nBufIdx + 2] - tb);
                    int distA = Math.Abs(pintura[nBufIdx + 3] - 255);
                    if (dist <= tolMaxAlfa && distA <= tolMaxAlfa)
                        cola.Enqueue(nIdx);
                }

                TryExpandProcedural(x - 1, y);
                TryExpandProcedural(x + 1, y);
                TryExpandProcedural(x, y - 1);
                TryExpandProcedural(x, y + 1);
            }

            // The engine is reloaded only if something was painted.
            if (cambiado)
            {
                motorPintura.CargarDesdeBytes(pintura);
            }
            return cambiado;
        }
    }
}
