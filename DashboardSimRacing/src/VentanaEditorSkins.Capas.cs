/*
 * Keeps a list of decal layers (`capas`) in step with their on-screen images, the selection frame,
 * the property panel and a generated material map, and recolours or enlarges logo bitmaps. Index 0
 * of `capas` is the top of the stack: the map draws from the last index up to 0, and new copies
 * are inserted at 0. Every editing handler follows one pattern: return if nothing is selected,
 * save undo state, change the layer, refresh its visuals, then call
 * `SolicitarActualizacion3DEnVivo`. Selecting a layer sets `actualizandoPropsCapa` while it fills
 * the controls, so the change events those controls raise are ignored and don't write the clamped
 * values back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DashboardSimRacing
{
    public partial class VentanaEditorSkins : Window
    {
        // ==========================================
        // SISTEMA DE CAPAS TÁCTICAS DE DISEÑO
        // ==========================================
        private void ActualizarVisualCapa(CapaVinilo capa)
        {
            // Copies every visual property of the layer onto its Image element; a layer without an
            // element is skipped.
            if (capa?.ElementoUI == null) return;
            
            capa.ElementoUI.Source = capa.Imagen;
            capa.ElementoUI.Width = capa.Width;
            capa.ElementoUI.Height = capa.Height;
            capa.ElementoUI.Opacity = capa.Opacidad;
            capa.ElementoUI.Visibility = capa.Visible ? Visibility.Visible : Visibility.Collapsed;

            Canvas.SetLeft(capa.ElementoUI, capa.X);
            Canvas.SetTop(capa.ElementoUI, capa.Y);

            // The children of a WPF TransformGroup apply in order: scale and flip first, then skew
            // along X, then rotation, so reordering them changes the drawn shape.
            TransformGroup tg = new TransformGroup();
            // Volteo Especular Inteligente (Escala negativa)
            tg.Children.Add(new ScaleTransform((capa.Escala) * (capa.VoltearH ? -1 : 1), (capa.Escala) * (capa.VoltearV ? -1 : 1)));
            
            // Deformación en proyección plana (Skew en X)
            tg.Children.Add(new SkewTransform(capa.Inclinacion, 0));
            
            tg.Children.Add(new RotateTransform(capa.Rotacion));
            capa.ElementoUI.RenderTransform = tg;
        }

        /// <summary>
        /// Returns the first visible layer whose box contains the point, scanning from index 0 (the
        /// top), so the topmost hit wins. The box is scaled about the layer centre but ignores
        /// rotation and skew, e.g. X=100, Width=200, Escala=0.5 gives cx=200, hw=50 and accepts X
        /// from 150 to 250. It returns null when no layer is hit.
        /// </summary>
        private CapaVinilo BuscarCapaEnPunto(Point pLienzo)
        {
            foreach (var capa in capas)
            {
                if (!capa.Visible) continue;

                double cx = capa.X + (capa.Width / 2);
                double cy = capa.Y + (capa.Height / 2);
                double hw = (capa.Width * capa.Escala) / 2;
                double hh = (capa.Height * capa.Escala) / 2;

                if (pLienzo.X >= cx - hw && pLienzo.X <= cx + hw && pLienzo.Y >= cy - hh && pLienzo.Y <= cy + hh)
                {
                    return capa;
                }
            }
            return null;
        }

        private void SeleccionarCapa(CapaVinilo capa)
        {
            capaSeleccionada = capa;
            // Guard flag: the slider, combo and list events below return early while it is set, so
            // loading a layer does not write the clamped values back into it or select again.
            actualizandoPropsCapa = true;
            
            ListaCapas.SelectedItem = capa;
            PanelPropiedadesCapa.IsEnabled = (capa != null);

            if (capa != null)
            {
                // Values are clamped to the slider ranges for display only, e.g. Escala 5.0
                // becomes 500 and shows as 400%; the layer itself keeps 5.0 until a slider moves.
                SliderEscala.Value = Math.Clamp(capa.Escala * 100, 10, 400);
                SliderRotacion.Value = Math.Clamp(capa.Rotacion, -180, 180);
                SliderInclinacion.Value = Math.Clamp(capa.Inclinacion, -45, 45);
                SliderOpacidadCapa.Value = Math.Clamp(capa.Opacidad * 100, 5, 100);
                TxtEscalaVal.Text = $"{(int)SliderEscala.Value}%";
                TxtRotacionVal.Text = $"{(int)SliderRotacion.Value}°";
                TxtInclinacionVal.Text = $"{(int)SliderInclinacion.Value}°";
                TxtOpacidadCapaVal.Text = $"{(int)SliderOpacidadCapa.Value}%";
                // The combo index is the integer value of the finish enum, so the order of the
                // combo items must match the enum values.
                if (ComboAcabadoCapa != null) ComboAcabadoCapa.SelectedIndex = (int)capa.Acabado;
            }

            actualizandoPropsCapa = false;
            // Redrawn after the flag is cleared, and also when the layer is null, so that the old
            // frame is removed.
            ActualizarMarcoCapaSeleccionada();
        }

        /// <summary>
        /// Rebuilds the cyan selection frame from scratch on each call rather than updating it, so
        /// at most one frame is ever in the overlay.
        /// </summary>
        private void ActualizarMarcoCapaSeleccionada()
        {
            if (marcoCapaSeleccionada != null)
            {
                CapaOverlayHerramientas.Children.Remove(marcoCapaSeleccionada);
                marcoCapaSeleccionada = null;
            }

            // Hidden or absent layers get no frame; the previous one has already been removed
            // above.
            if (capaSeleccionada == null || !capaSeleccionada.Visible) return;

            marcoCapaSeleccionada = new System.Windows.Controls.Border
            {
                Width = capaSeleccionada.Width,
                Height = capaSeleccionada.Height,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0, 229, 255)),
                BorderThickness = new Thickness(4),
                RenderTransformOrigin = new Point(0.5, 0.5)
            };

            // The frame copies scale, skew and rotation about its centre but not the flips,
            // because a mirrored rectangle has the same outline.
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(new ScaleTransform(capaSeleccionada.Escala, capaSeleccionada.Escala));
            tg.Children.Add(new SkewTransform(capaSeleccionada.Inclinacion, 0));
            tg.Children.Add(new RotateTransform(capaSeleccionada.Rotacion));
            marcoCapaSeleccionada.RenderTransform = tg;

            Canvas.SetLeft(marcoCapaSeleccionada, capaSeleccionada.X);
            Canvas.SetTop(marcoCapaSeleccionada, capaSeleccionada.Y);
            
            CapaOverlayHerramientas.Children.Add(marcoCapaSeleccionada);
        }

        private void ListaCapas_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the echo raised when `SeleccionarCapa` sets `SelectedItem`, which would
            // otherwise recurse.
            if (actualizandoPropsCapa) return;
            CapaVinilo sel = ListaCapas.SelectedItem as CapaVinilo;
            SeleccionarCapa(sel);
        }

        private void ChkCapaVisible_Click(object sender, RoutedEventArgs e)
        {
            var chk = sender as CheckBox;
            // The checkbox sits in a list row, so its DataContext is the layer it toggles, which
            // need not be the selected one.
            if (chk?.DataContext is CapaVinilo capa)
            {
                ActualizarVisualCapa(capa);
                ActualizarMarcoCapaSeleccionada();
                SolicitarActualizacion3DEnVivo();
            }
        }

        /// <summary>
        /// A single handler shared by all four sliders: it reads every slider each time instead of
        /// only the one that moved. No undo state is saved here.
        /// </summary>
        private void PropiedadCapa_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (cargandoUI || actualizandoPropsCapa || capaSeleccionada == null) return;
            
            // The sliders hold percentages, e.g. a scale slider at 150 gives Escala 1.5 and an
            // opacity slider at 40 gives Opacidad 0.4.
            capaSeleccionada.Escala = SliderEscala.Value / 100.0;
            capaSeleccionada.Rotacion = SliderRotacion.Value;
            capaSeleccionada.Inclinacion = SliderInclinacion.Value;
            capaSeleccionada.Opacidad = SliderOpacidadCapa.Value / 100.0;

            TxtEscalaVal.Text = $"{(int)SliderEscala.Value}%";
            TxtRotacionVal.Text = $"{(int)SliderRotacion.Value}°";
            TxtInclinacionVal.Text = $"{(int)SliderInclinacion.Value}°";
            TxtOpacidadCapaVal.Text = $"{(int)SliderOpacidadCapa.Value}%";

            ActualizarVisualCapa(capaSeleccionada);
            ActualizarMarcoCapaSeleccionada();
            SolicitarActualizacion3DEnVivo();
        }

        private void ComboAcabadoCapa_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also rejects SelectedIndex -1, which would otherwise be cast into an out-of-range
            // finish value.
            if (cargandoUI || actualizandoPropsCapa || capaSeleccionada == null || ComboAcabadoCapa == null || ComboAcabadoCapa.SelectedIndex < 0) return;
            GuardarEstadoUndo();
            capaSeleccionada.Acabado = (AcabadoCapaPBR)ComboAcabadoCapa.SelectedIndex;
            SolicitarActualizacion3DEnVivo();
        }

        /// <summary>
        /// Renders a LIENZO_SIZE square bitmap in which each visible layer's silhouette is filled
        /// with the map colour of its finish, over a background in the colour of the Brillo finish.
        /// It returns null when no visible layer has a finish other than 0, and callers must handle
        /// that.
        /// </summary>
        private BitmapSource GenerarMapaPBRDesdeCapas()
        {
            // Solo generar si al menos una capa visible tiene un acabado distinto del valor 0
            if (!capas.Any(c => c.Visible && (int)c.Acabado != 0)) return null;

            // Determinar el color base del tapizado
            Color colorBase = EditorSkinsJuegos.ObtenerColorMapaPBR(AcabadoCapaPBR.Brillo, simuladorActual);

            // Visual layers are applied on top of one another, so the order of the drawing calls
            // decides which finish shows where layers overlap.
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                // 1. Lienzo de base opaca
                dc.DrawRectangle(new SolidColorBrush(colorBase), null, new Rect(0, 0, LIENZO_SIZE, LIENZO_SIZE));

                // 2. Dibujar cada capa de adentro para afuera
                for (int i = capas.Count - 1; i >= 0; i--)
                {
                    CapaVinilo capa = capas[i];
                    // Layers with no image are skipped, as are silhouettes that come back null
                    // from tinting.
                    if (!capa.Visible || capa.Imagen == null) continue;

                    Color colSilueta = EditorSkinsJuegos.ObtenerColorMapaPBR(capa.Acabado, simuladorActual);
                    BitmapSource silueta = ProcesadorVinilos.TenirSilueta(capa.Imagen, colSilueta);
                    if (silueta == null) continue;

                    // Calcular centro de giro
                    double cx = capa.X + (capa.Width * 0.5);
                    // Centre of the unscaled box; every transform below pivots on this point.
                    double cy = capa.Y + (capa.Height * 0.5);

                    // Translating the centre to the origin first, then scaling, flipping, skewing
                    // and rotating, then translating back keeps the layer centred on the same
                    // spot.
                    TransformGroup tg = new TransformGroup();
                    tg.Children.Add(new TranslateTransform(-cx, -cy));
                    tg.Children.Add(new ScaleTransform(capa.Escala * (capa.VoltearH ? -1 : 1), capa.Escala * (capa.VoltearV ? -1 : 1)));
                    // Skew and rotation below 0.01 degrees are left out as no-ops.
                    if (Math.Abs(capa.Inclinacion) > 0.01) tg.Children.Add(new SkewTransform(capa.Inclinacion, 0));
                    if (Math.Abs(capa.Rotacion) > 0.01) tg.Children.Add(new RotateTransform(capa.Rotacion));
                    tg.Children.Add(new TranslateTransform(cx, cy));

                    dc.PushTransform(tg);
                    dc.DrawImage(silueta, new Rect(capa.X, capa.Y, capa.Width, capa.Height));
                    dc.Pop();
                }
            }

            // Rendered at 96 dpi so one device-independent unit is one pixel. The bitmap is frozen
            // so it cannot be changed and can be read from other threads.
            RenderTargetBitmap rtb = new RenderTargetBitmap(LIENZO_SIZE, LIENZO_SIZE, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }

        private void BtnCapaSubir_Click(object sender, RoutedEventArgs e)
        {
            if (capaSeleccionada == null) return;
            int idx = capas.IndexOf(capaSeleccionada);
            // Index 0 is already on top; -1 means the layer is no longer in the list. Either way
            // nothing moves.
            if (idx <= 0) return;
            GuardarEstadoUndo();
            capas.Move(idx, idx - 1);
            // Visuals are rebuilt because the stacking order follows the list order; reselecting
            // then restores the list highlight and the frame.
            ReconstruirVisualesCapas();
            SeleccionarCapa(capaSeleccionada);
            SolicitarActualizacion3DEnVivo();
        }

        private void BtnCapaBajar_Click(object sender, RoutedEventArgs e)
        {
            if (capaSeleccionada == null) return;
            int idx = capas.IndexOf(capaSeleccionada);
            // The last index is the bottom of the stack, so it cannot move further down.
            if (idx < 0 || idx >= capas.Count - 1) return;
            GuardarEstadoUndo();
            capas.Move(idx, idx + 1);
            ReconstruirVisualesCapas();
            SeleccionarCapa(capaSeleccionada);
            SolicitarActualizacion3DEnVivo();
        }

        private void BtnCapaDuplicar_Click(object sender, RoutedEventArgs e)
        {
            if (capaSeleccionada == null) return;
            GuardarEstadoUndo();
            // The copy is shifted 40 units right and down so it doesn't hide the original, and
            // inserted at index 0 so it appears on top.
            CapaVinilo clon = capaSeleccionada.Clonar();
            clon.Nombre += " (2)";
            clon.X += 40; clon.Y += 40;
            capas.Insert(0, clon);
            ReconstruirVisualesCapas();
            SeleccionarCapa(clon);
            SolicitarActualizacion3DEnVivo();
        }

        private void BtnCapaEliminar_Click(object sender, RoutedEventArgs e)
        {
            if (capaSeleccionada == null) return;
            GuardarEstadoUndo();
            capas.Remove(capaSeleccionada);
            // The selection is cleared before the rebuild so nothing refers to the removed layer;
            // the first remaining layer is then selected, or none once the list is empty, which
            // disables the property panel.
            capaSeleccionada = null;
            ReconstruirVisualesCapas();
            SeleccionarCapa(capas.FirstOrDefault());
            SolicitarActualizacion3DEnVivo();
        }

        private void BtnVoltearH_Click(object sender, RoutedEventArgs e)
        {
            if (capaSeleccionada == null) return;
            GuardarEstadoUndo();
            capaSeleccionada.VoltearH = !capaSeleccionada.VoltearH;
            // The frame is not redrawn because it ignores flips.
            ActualizarVisualCapa(capaSeleccionada);
            SolicitarActualizacion3DEnVivo();
        }

        private void BtnVoltearV_Click(object sender, RoutedEventArgs e)
        {
            if (capaSeleccionada == null) return;
            GuardarEstadoUndo();
            capaSeleccionada.VoltearV = !capaSeleccionada.VoltearV;
            ActualizarVisualCapa(capaSeleccionada);
            SolicitarActualizacion3DEnVivo();
        }

        private void BtnClonarSimetria_Click(object sender, RoutedEventArgs e)
        {
            if (capaSeleccionada == null) return;
            GuardarEstadoUndo();
            CapaVinilo clon = capaSeleccionada.Clonar();
            clon.Nombre += " [Mirror]";
            clon.VoltearH = !clon.VoltearH;
            clon.Rotacion = -clon.Rotacion;
            clon.Inclinacion = -clon.Inclinacion;
            // Mirrors the box across the vertical centre line: a layer at X=100 with Width 300
            // gets X = LIENZO_SIZE - 400, so its right edge sits 100 in from the right edge. Y is
            // unchanged. Rotation and skew were negated above so the copy is a true mirror image.
            clon.X = LIENZO_SIZE - capaSeleccionada.X - capaSeleccionada.Width; // Posición simétrica en espejo
            capas.Insert(0, clon);
            ReconstruirVisualesCapas();
            SeleccionarCapa(clon);
            SolicitarActualizacion3DEnVivo();
        }

        // ==========================================
        // COLOREADO INDEPENDIENTE Y AUTO-CONTRASTE RACING
        // ==========================================
        private void BtnColorCapa_Click(object sender, RoutedEventArgs e)
        {
            if (capaSeleccionada == null) return;
            GuardarEstadoUndo();
            // Replaces the layer's bitmap with a silhouette in the active colour, so the earlier
            // colours remain only in undo history.
            capaSeleccionada.Imagen = ProcesadorVinilos.TenirSilueta(capaSeleccionada.Imagen, colorActivo);
            ActualizarVisualCapa(capaSeleccionada);
            SolicitarActualizacion3DEnVivo();
        }

        private void BtnAutoContraste_Click(object sender, RoutedEventArgs e)
        {
            if (capaSeleccionada == null || capaSeleccionada.Imagen == null) return;

            double luminosidadMedia = CalcularLuminosidadMediaLogo(capaSeleccionada.Imagen);
            // Average luminance runs from 0 to 255; below 135 the logo counts as dark and gets
            // white as its contrast colour, otherwise dark navy (15, 23, 42).
            bool esLogoOscuro = luminosidadMedia < 135;

            Color colorContraste = esLogoOscuro ? Colors.White : Color.FromRgb(15, 23, 42);

            Window dlg = CrearDialogoOscuro("⚡ " + L("Auto-Contraste de Logo",
                "Logo Auto-Contrast", 
                "Auto-Contraste Logo",
                "Auto-Contrasto Logo",
                "Logo Auto-Kontrast"), 380, 255);

            StackPanel sp = new StackPanel { Margin = new Thickness(16) };
            sp.Children.Add(new TextBlock
            {
                Text = esLogoOscuro
                    ? L("Logo oscuro detectado — elige el refuerzo de contraste:",
                    "Dark logo detected — choose contrast boost:", 
                    "Logo sombre détecté — choisissez le contraste :",
                    "Logo scuro rilevato — scegli il contrasto:",
                    "Dunkles Logo erkannt — Kontrast wählen:")
                    : L("Logo claro detectado — elige el refuerzo de contraste:",
                    "Light logo detected — choose contrast boost:", 
                    "Logo clair détecté — choisissez le contraste :",
                    "Logo chiaro rilevato — scegli il contrasto:",
                    "Helles Logo erkannt — Kontrast wählen:"),
                Foreground = BrushHex("#CBD5E1"),
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });

            Button btnBorde = new Button
            {
                Content = "✨ " + L("Contorno Racing automático (Stroke)", "Automatic Racing Outline (Stroke)", "Contour Racing automatique", "Contorno Racing automatico", "Automatischer Racing-Rand"),
                Height = 36,
                Margin = new Thickness(0, 0, 0, 8),
                Background = BrushHex("#06B6D4"),
                Foreground = BrushHex("#0F172A"),
                FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // The three options share the contrast context: each reads the selected layer when it is
            // clicked, saves undo, replaces the image, refreshes the layer and 3D view and closes the
            // dialog.
            var contexto = new ContextoContrasteLogo { ventana = this, dlg = dlg, colorContraste = colorContraste, esLogoOscuro = esLogoOscuro };
            btnBorde.Click += contexto.BtnContorno_Click;
            sp.Children.Add(btnBorde);

            Button btnPastilla = new Button
            {
                Content = "🏷 " + L("Pastilla de fondo competición (Badge)", "Racing Background Pill (Badge)", "Pastille de fond Racing", "Sfondo Racing (Badge)", "Racing-Hintergrund (Badge)"),
                Height = 36,
                Margin = new Thickness(0, 0, 0, 8),
                Background = BrushHex("#1E293B"),
                Foreground = Brushes.White,
                BorderBrush = BrushHex("#475569"),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            btnPastilla.Click += contexto.BtnPastilla_Click;
            sp.Children.Add(btnPastilla);

            Button btnInvertir = new Button
            {
                Content = esLogoOscuro
                    ? "⬜ " + L("Convertir logo a Blanco puro", "Convert logo to pure White", "Convertir en Blanc pur", "Converti in Bianco puro", "In reines Weiß umwandeln")
                    : "⬛ " + L("Convertir logo a Negro puro", "Convert logo to pure Black", "Convertir en Noir pur", "Converti in Nero puro", "In reines Schwarz umwandeln"),
                Height = 36,
                Background = BrushHex("#1E293B"),
                Foreground = Brushes.White,
                BorderBrush = BrushHex("#475569"),
                BorderThickness = new Thickness(1),
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            btnInvertir.Click += contexto.BtnSilueta_Click;
            sp.Children.Add(btnInvertir);

            dlg.Content = sp;
            dlg.ShowDialog();
        }

        /// <summary>
        /// The pixels are read as BGRA, so bytes i, i+1 and i+2 are blue, green and red. Luminance
        /// uses the 0.299, 0.587 and 0.114 weights.
        /// </summary>
        private static double CalcularLuminosidadMediaLogo(BitmapSource bmp)
        {
            BitmapSource converted = bmp.Format == PixelFormats.Bgra32 ? bmp : new FormatConvertedBitmap(bmp, PixelFormats.Bgra32, null, 0);
            int w = converted.PixelWidth, h = converted.PixelHeight;
            int stride = w * 4;
            byte[] buffer = new byte[h * stride];
            converted.CopyPixels(buffer, stride, 0);
            double sum = 0; long count = 0;
            for (int i = 0; i < buffer.Length; i += 4)
            {
                // Pixels with alpha below 40 are left out, so transparent background doesn't pull
                // the average toward black. An opaque pure-red pixel scores about 76.
                if (buffer[i + 3] < 40) continue;
                sum += buffer[i + 2] * 0.299 + buffer[i + 1] * 0.587 + buffer[i] * 0.114;
                count++;
            }
            // An image with no counted pixels returns 128, just under the 135 threshold, so it is
            // treated as dark.
            return count > 0 ? sum / count : 128.0;
        }

        /// <summary>
        /// Puts an outline around the opaque shape by growing its alpha outward, filling the grown
        /// area with the border colour, then drawing the original pixels back on top.
        /// </summary>
        private static BitmapSource GenerarLogoConContorno(BitmapSource src, Color colorBorde)
        {
            BitmapSource converted = src.Format == PixelFormats.Bgra32 ? src : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            int w = converted.PixelWidth, h = converted.PixelHeight;
            // Outline width is the longer side divided by 48, clamped to 4 to 14 pixels: 480 px
            // gives 10, and 1000 px gives 20, clamped to 14.
            int grosorPixels = Math.Clamp(Math.Max(w, h) / 48, 4, 14);
            // The canvas grows by pad on every side so the outline isn't cut off at the edges; for
            // 480x240, pad is 12 and the output is 504x264.
            int pad = grosorPixels + 2;
            int newW = w + pad * 2, newH = h + pad * 2;
            int strideOrig = w * 4;
            byte[] bufOrig = new byte[h * strideOrig];
            converted.CopyPixels(bufOrig, strideOrig, 0);
            // Alpha only, copied into the padded grid with the offset applied; the padding stays
            // 0.
            byte[] alphaOrig = new byte[newW * newH];
            for (int y = 0; y < h; y++)
            {
                int destRow = (y + pad) * newW + pad;
                int srcRow = y * strideOrig;
                for (int x = 0; x < w; x++) alphaOrig[destRow + x] = bufOrig[srcRow + x * 4 + 3];
            }
            // First pass of a separable maximum filter: each pixel takes the largest alpha within
            // grosorPixels horizontally.
            byte[] fase1 = new byte[newW * newH];
            for (int y = 0; y < newH; y++)
            {
                int rowOff = y * newW;
                for (int x = 0; x < newW; x++)
                {
                    byte maxVal = 0;
                    int xStart = Math.Max(0, x - grosorPixels), xEnd = Math.Min(newW - 1, x + grosorPixels);
                    for (int k = xStart; k <= xEnd; k++) if (alphaOrig[rowOff + k] > maxVal) maxVal = alphaOrig[rowOff + k];
                    fase1[rowOff + x] = maxVal;
                }
            }
            byte[] outBuf = new byte[newW * newH * 4];
            for (int y = 0; y < newH; y++)
            {
                // The second pass takes the vertical maximum of the first pass, so the two passes
                // equal a square window of side 2*grosorPixels+1 at a fraction of the cost.
                int yMin = Math.Max(0, y - grosorPixels), yMax = Math.Min(newH - 1, y + grosorPixels);
                for (int x = 0; x < newW; x++)
                {
                    byte maxVal = 0;
                    for (int k = yMin; k <= yMax; k++) if (fase1[k * newW + x] > maxVal) maxVal = fase1[k * newW + x];
                    // Grown alpha of 15 or less is left fully transparent, so faint edge pixels
                    // don't spread a haze.
                    if (maxVal > 15)
                    {
                        int dest = (y * newW + x) * 4;
                        // The grown alpha is kept as the border alpha, so the outline keeps the
                        // soft edges of the logo.
                        outBuf[dest] = colorBorde.B; outBuf[dest + 1] = colorBorde.G; outBuf[dest + 2] = colorBorde.R; outBuf[dest + 3] = maxVal;
                    }
                }
            }
            for (int y = 0; y < h; y++)
            {
                int srcRow = y * strideOrig, destRow = ((y + pad) * newW + pad) * 4;
                for (int x = 0; x < w; x++)
                {
                    int sI = srcRow + x * 4; byte alphaVal = bufOrig[sI + 3];
                    // Fully transparent source pixels leave the outline beneath them as it is.
                    if (alphaVal == 0) continue;
                    int dI = destRow + x * 4; double fA = alphaVal / 255.0, iA = 1.0 - fA;
                    // Blends the original over the outline using the original's alpha, with
                    // straight, not premultiplied, values because the format is Bgra32.
                    outBuf[dI] = (byte)(bufOrig[sI] * fA + outBuf[dI] * iA); outBuf[dI + 1] = (byte)(bufOrig[sI + 1] * fA + outBuf[dI + 1] * iA); outBuf[dI + 2] = (byte)(bufOrig[sI + 2] * fA + outBuf[dI + 2] * iA);
                    // Result alpha is the larger of the two, so partly transparent logo pixels
                    // over the solid outline stay opaque.
                    outBuf[dI + 3] = Math.Max(alphaVal, outBuf[dI + 3]);
                }
            }
            BitmapSource bs = BitmapSource.Create(newW, newH, 96, 96, PixelFormats.Bgra32, null, outBuf, newW * 4);
            bs.Freeze();
            return bs;
        }

        /// <summary>
        /// Draws the logo centred on a rounded rectangle whose outline is in the opposite colour to
        /// the fill.
        /// </summary>
        private static BitmapSource GenerarLogoConPastilla(BitmapSource src, Color colorFondo, bool esLogoOscuro)
        {
            int w = src.PixelWidth, h = src.PixelHeight;
            // Padding is one eighth of the width, clamped to 16 to 60, and one sixth of the
            // height, clamped to 14 to 50: a 400x200 logo gets 50 and 33 and a 500x266 badge.
            int padX = Math.Clamp(w / 8, 16, 60), padY = Math.Clamp(h / 6, 14, 50);
            int newW = w + padX * 2, newH = h + padY * 2;
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                SolidColorBrush sb = new SolidColorBrush(colorFondo);
                // Outline width is the shorter side divided by 40, with a minimum of 3: 5 for the
                // 400x200 example.
                Pen p = new Pen(new SolidColorBrush(esLogoOscuro ? Color.FromRgb(15, 23, 42) : Colors.White), Math.Max(3, Math.Min(w, h) / 40.0));
                // Corner radius is 14% of the shorter badge side, about 37 for a 266-high badge.
                double r = Math.Min(newW, newH) * 0.14;
                // Inset by 2 units on every side so the stroke isn't clipped at the bitmap edge.
                dc.DrawRoundedRectangle(sb, p, new Rect(2, 2, newW - 4, newH - 4), r, r);
                // The logo is drawn at its pixel size; at 96 dpi one unit is one pixel, so it
                // isn't rescaled.
                dc.DrawImage(src, new Rect(padX, padY, w, h));
            }
            RenderTargetBitmap rtb = new RenderTargetBitmap(newW, newH, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }
    }
}
