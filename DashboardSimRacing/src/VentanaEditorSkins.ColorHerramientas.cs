/*
 * Loads livery templates by file extension, keeps the active colour in sync across the hex box,
 * sliders and preview, and tints the body or regenerates a plain silhouette base. It also builds a
 * swatch dialog of dominant colours from a photo, highlights the chosen tool, and mirrors points
 * and rectangles across the symmetry axis. Pan and zoom share PanTransform and ZoomTransform, so
 * that a viewport point equals the canvas point times the scale plus the pan. The cargandoUI and
 * actualizandoColor flags stop handlers from reacting while the UI is being filled or while one
 * handler is writing to the controls of another.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using Pfim;
using Pfimage = Pfim.Pfim;

namespace DashboardSimRacing
{
    public partial class VentanaEditorSkins : Window
    {
        // ======================== CARGA DE PLANTILLAS ========================
        private EditorSkinsPlantillas.ResultadoPlantillaCapas CargarPlantillaConCapasDesdeRuta(string rutaArchivo, bool esCache)
        {
            // The extension is lowercased so ".ZIP" and ".zip" take the same branch. For an
            // archive, each entry is loaded again through this method with esCache set to false,
            // so entries never pick up cached extra layers.
            string ext = System.IO.Path.GetExtension(rutaArchivo).ToLowerInvariant();
            if (ext == ".zip")
                return EditorSkinsPlantillas.CargarDesdeZipConCapas(rutaArchivo, r => CargarPlantillaConCapasDesdeRuta(r, false));
            if (ext == ".psd" || ext == ".psb")
                return EditorSkinsPlantillas.CargarPSDConCapas(rutaArchivo);

            // Any format without layers goes through the single-image loader, and then may be
            // turned into an ACR wireframe template or wrapped as a plain base.
            BitmapSource imagen = CargarImagenDesdeRuta(rutaArchivo);
            // The wireframe conversion applies only to freshly opened PNG or JPEG files in Assetto
            // Corsa Rally mode; DDS, TGA and cached files skip it.
            if (simuladorActual == SimuladorEditor.AssettoCorsaRally && !esCache && imagen != null
                && (ext == ".png" || ext == ".jpg" || ext == ".jpeg"))
            {
                string nombre = System.IO.Path.GetFileNameWithoutExtension(rutaArchivo);
                // The patterns are anchored at the end of the name: "car_Body.png" marks the body,
                // and "car_Window.jpg" or "car_Windows.jpg" marks the windows. "car_Body_2.png"
                // matches neither pattern and falls through as a plain base image.
                bool esCarroceria = Regex.IsMatch(nombre, "_Body$", RegexOptions.IgnoreCase);
                bool esVentanas = Regex.IsMatch(nombre, "_Windows?$", RegexOptions.IgnoreCase);
                if (esCarroceria || esVentanas)
                    return EditorSkinsPlantillas.CrearPlantillaDesdeWireframeACR(imagen, esVentanas, LIENZO_SIZE);
            }

            // This is the fallback: one base image with no separate layers. A null image still
            // yields a result, with ImagenBase left null.
            var resultado = new EditorSkinsPlantillas.ResultadoPlantillaCapas { ImagenBase = imagen };
            // Cached templates load their detail, wireframe and region-map layers from the cache.
            // TieneCapasSeparadas is set only by detail or wireframe, so a region map alone does
            // not set it.
            if (esCache && imagen != null)
            {
                var (detalles, wireframe, regiones) = EditorSkinsPlantillas.CargarCapasExtraDeCache(rutaArchivo);
                resultado.ImagenDetallesSuperior = detalles;
                resultado.ImagenWireframeUV = wireframe;
                resultado.ImagenRegionMap = regiones;
                resultado.TieneCapasSeparadas = detalles != null || wireframe != null;
            }
            return resultado;
        }

        /// <summary>
        /// For archives this method passes itself as the callback, so each entry goes through the
        /// same extension dispatch. Any extension not listed here falls through to the generic
        /// vinyl loader.
        /// </summary>
        private BitmapSource CargarImagenDesdeRuta(string rutaArchivo)
        {
            string ext = System.IO.Path.GetExtension(rutaArchivo).ToLowerInvariant();
            if (ext == ".zip") return EditorSkinsPlantillas.CargarDesdeZip(rutaArchivo, CargarImagenDesdeRuta);
            if (ext == ".dds") return CargarDDSConPfim(rutaArchivo);
            if (ext == ".tga") return EditorSkinsJuegos.CargarTGA(rutaArchivo);
            if (ext == ".psd" || ext == ".psb") return EditorSkinsPlantillas.CargarPSD(rutaArchivo);
            return ProcesadorVinilos.CargarImagenArchivo(rutaArchivo);
        }

        private BitmapSource CargarDDSConPfim(string ruta)
        {
            // The conversion runs inside the using block, before the Pfim image is disposed.
            using (IImage imagen = Pfimage.FromFile(ruta))
            {
                return EditorSkinsKN5.ConvertirPfimABitmap(imagen);
            }
        }

        private void ChkMostrarRejilla_Changed(object sender, RoutedEventArgs e)
        {
            // This returns early while controls are being filled, so that setting the checkbox
            // from saved state does not count as a user change.
            if (cargandoUI) return;
            RejillaAlineacion.Visibility = ChkMostrarRejilla.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ChkSimetriaVivo_Changed(object sender, RoutedEventArgs e)
        {
            // LineaSimetriaVisual is checked for null because checkbox events can fire during
            // window initialisation, before every named element exists. The status hint appears
            // only when symmetry is switched on.
            if (cargandoUI || LineaSimetriaVisual == null) return;
            bool simetria = ChkSimetriaVivo.IsChecked == true;
            LineaSimetriaVisual.Visibility = simetria ? Visibility.Visible : Visibility.Collapsed;
            if (simetria && TxtEstado != null)
                TxtEstado.Text = "🪞 " + L("Simetría activa — Mantén ALT + Clic izquierdo en el lienzo para mover la línea guía.", "Live Symmetry ON — Hold ALT + Left Click on the canvas to move the guide line.", "Symétrie active — Maintenez ALT + Clic gauche sur la toile pour déplacer l'axe.", "Simmetria attiva — Tieni premuto ALT + Clic sinistro sulla tela per spostare l'asse.", "Live-Symmetrie EIN — Halte ALT + Linksklick auf der Leinwand, um die Achse zu verschieben.");
        }

        private bool EsSimetriaActiva()
        {
            // The null-conditional yields false when the checkbox does not exist yet.
            return ChkSimetriaVivo?.IsChecked == true;
        }

        private Point EspejarPuntoX(Point p)
        {
            // This reflects across the vertical line x = ejeSimetriaX using x' = 2a − x. With the
            // axis at 1024, x = 1000 becomes 1048, while Y is unchanged.
            return new Point((2.0 * ejeSimetriaX) - p.X, p.Y);
        }

        private Int32Rect EspejarRectX(Int32Rect r)
        {
            // The right edge of the rectangle, X + Width, mirrors to the new left edge. With the
            // axis at 1024, X = 900 and Width = 50 give 2048 − 900 − 50 = 1098, so the span
            // 900–950 becomes 1098–1148. Only X is clamped; Width is kept as it is.
            int nx = (int)Math.Round((2.0 * ejeSimetriaX) - r.X - r.Width);
            return new Int32Rect(Math.Clamp(nx, 0, LIENZO_SIZE - 1), r.Y, r.Width, r.Height);
        }

        // ======================== LIENZO PRINCIPAL ========================
        private Point ConvertirAPuntoLienzo(Point puntoViewport)
        {
            // This inverts viewport = canvas × scale + pan. With pan 100 and scale 0.5, viewport x
            // = 612 maps to canvas x = (612 − 100) / 0.5 = 1024.
            double x = (puntoViewport.X - PanTransform.X) / ZoomTransform.ScaleX;
            double y = (puntoViewport.Y - PanTransform.Y) / ZoomTransform.ScaleY;
            return new Point(x, y);
        }

        // ======================== COLOR ========================
        private void EstablecerColorActivo(Color c)
        {
            // While actualizandoColor is true, the TextChanged and ValueChanged handlers that fire
            // from the assignments below return at once instead of calling back into this method.
            actualizandoColor = true;
            colorActivo = c;
            PreviewColorActivo.Background = new SolidColorBrush(c);
            TxtHexColor.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            SliderR.Value = c.R; SliderG.Value = c.G; SliderB.Value = c.B;
            TxtR.Text = c.R.ToString(); TxtG.Text = c.G.ToString(); TxtB.Text = c.B.ToString();
            actualizandoColor = false;
            // Picking a plain colour drops any active fill texture, but not while the UI is
            // loading saved state.
            if (!cargandoUI) texturaRellenoActiva = null;
        }

        private void TxtHexColor_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (cargandoUI || actualizandoColor) return;
            // Input such as "FF8800" or "#FF8800" is accepted. Anything other than exactly seven
            // characters is ignored while the user types, so "#F80" or "#FFFF8800" do nothing.
            // Parse failures such as "#GGGGGG" are swallowed.
            string hex = TxtHexColor.Text?.Trim() ?? "";
            if (!hex.StartsWith("#")) hex = "#" + hex;
            if (hex.Length != 7) return;
            try { Color c = (Color)ColorConverter.ConvertFromString(hex); EstablecerColorActivo(c); } catch { }
        }

        private void SliderRGB_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (cargandoUI || actualizandoColor) return;
            // The slider doubles are truncated to bytes.
            Color c = Color.FromRgb((byte)SliderR.Value, (byte)SliderG.Value, (byte)SliderB.Value);
            EstablecerColorActivo(c);
        }

        private void AplicarTinteCarroceria(Color color, double opacidad)
        {
            // The tint state is stored so that BtnBaseOriginal_Click can tell whether there is a
            // tint to remove.
            tinteColorActual = color;
            tinteOpacidadActual = opacidad;
            CapaTinteBase.Fill = new SolidColorBrush(color);
            CapaTinteBase.Opacity = opacidad;
        }

        private void AplicarColorSiluetaBase(Color? color)
        {
            // The colour is remembered even outside silhouette mode, but the base image is
            // regenerated only in that mode. Null means the near-white default of 248,248,248.
            colorSiluetaBaseActual = color;
            if (!EstaEnModoSiluetaLimpia()) return;

            Color colorAplicar = color ?? Color.FromRgb(248, 248, 248);
            BitmapSource nuevaPlantilla = EditorSkinsKN5.GenerarPlantillaColor(piezaKN5Actual, LIENZO_SIZE, colorAplicar);
            if (nuevaPlantilla != null)
            {
                // The regenerated template is scaled to BGRA at canvas size so its background can
                // be detected and masked before it becomes the base image.
                byte[] bgra = ProcesadorVinilos.ConvertirABgra32Escalado(nuevaPlantilla, LIENZO_SIZE, LIENZO_SIZE);
                var mascara = EditorSkinsPlantillas.DetectarYRecortarFondo(bgra, LIENZO_SIZE);
                AplicarImagenBaseConMascara(nuevaPlantilla, bgra, mascara);
            }
        }

        private void BtnTenirCarroceria_Click(object sender, RoutedEventArgs e)
        {
            // The undo snapshot is taken before any branch changes the tint. In silhouette mode
            // the colour is baked into a regenerated base and the overlay is cleared. In solid
            // mode the overlay is fully opaque. Otherwise the overlay is semi-transparent.
            GuardarEstadoUndo();
            if (EstaEnModoSiluetaLimpia())
            {
                AplicarTinteCarroceria(Colors.Transparent, 0.0);
                AplicarColorSiluetaBase(colorActivo);
            }
            else if (EsModoPinturaSolidaDirecta())
            {
                AplicarTinteCarroceria(colorActivo, 1.0);
            }
            else
            {
                // The opacity slider is clamped to 0.15–0.92, so slider 100 gives 0.92 and slider
                // 5 gives 0.15. The tint therefore never fully hides or fully vanishes from the
                // body underneath.
                double opacidad = Math.Clamp(SliderOpacidadHerr.Value / 100.0, 0.15, 0.92);
                AplicarTinteCarroceria(colorActivo, opacidad);
            }
            SolicitarActualizacion3DEnVivo();
        }

        private void BtnExtraerPaleta_Click(object sender, RoutedEventArgs e)
        {
            var dlgImg = new Microsoft.Win32.OpenFileDialog
            {
                Title = L("Seleccionar foto de coche o logo", "Select car photo or logo", "Sélectionner une photo ou un logo", "Seleziona foto o logo", "Autofoto oder Logo wählen"),
                Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.bmp;*.webp)|*.png;*.jpg;*.jpeg;*.bmp;*.webp|Todos (*.*)|*.*"
            };
            if (dlgImg.ShowDialog() != true) return;

            BitmapImage bmpOrig;
            try
            {
                bmpOrig = new BitmapImage();
                bmpOrig.BeginInit();
                // OnLoad reads the whole file during EndInit, and Freeze makes the bitmap
                // immutable. Load errors are shown as a warning and abort the dialog.
                bmpOrig.CacheOption = BitmapCacheOption.OnLoad;
                bmpOrig.UriSource = new Uri(dlgImg.FileName);
                bmpOrig.EndInit();
                bmpOrig.Freeze();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            // Up to five swatches are extracted. An image with no usable pixels, such as one that
            // is fully transparent, opens no dialog.
            var paleta = ExtraerColoresDominantes(bmpOrig, 5);
            if (paleta.Count == 0) return;

            var dlg = CrearDialogoOscuro("🎨 " + L("Paleta Extraída (Haz clic en un color para usarlo)", "Extracted Palette (Click a color to use it)", "Palette Extraite (Cliquez sur une couleur)", "Palette Estratta (Clicca un colore)", "Extrahierte Palette (Farbe anklicken)"), 460, 410);
            var sp = new StackPanel { Margin = new Thickness(16) };

            // Thumbnail preview
            var borThumb = new Border
            {
                Height = 145, Background = BrushHex("#090E1A"),
                BorderBrush = BrushHex("#334155"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 0, 0, 12)
            };
            borThumb.Child = new System.Windows.Controls.Image { Source = bmpOrig, Stretch = Stretch.Uniform, Margin = new Thickness(6) };
            sp.Children.Add(borThumb);

            sp.Children.Add(new TextBlock
            {
                Text = L("Colores dominantes detectados — pulsa cualquiera para cargarlo como Color Activo:", "Dominant colors detected — click any swatch to set as Active Color:", "Couleurs dominantes — cliquez pour définir comme Couleur Active :", "Colori dominanti — clicca per impostare come Colore Attivo:", "Dominante Farben — anklicken als Aktive Farbe:"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
            });

            // Setting one column per colour puts all the swatches on a single row.
            var grid = new UniformGrid { Columns = paleta.Count, Margin = new Thickness(0, 0, 0, 14) };
            foreach (var col in paleta)
            {
                string hex = $"#{col.R:X2}{col.G:X2}{col.B:X2}";
                var btn = new Button
                {
                    Height = 68, Margin = new Thickness(3, 0, 3, 0),
                    Background = new SolidColorBrush(col),
                    Foreground = (col.R * 0.299 + col.G * 0.587 + col.B * 0.114) > 140 ? BrushHex("#0F172A") : Brushes.White,
                    BorderBrush = BrushHex("#475569"), BorderThickness = new Thickness(1.5),
                    FontWeight = FontWeights.Bold, FontSize = 10.5, Content = hex, Cursor = Cursors.Hand
                };
                // Each handler captures its own swatch colour and hex label. Clicking a swatch
                // leaves the dialog open; only the Done button closes it.
                var colorCaptura = col;
                btn.Click += (s, ev) =>
                {
                    EstablecerColorActivo(colorCaptura);
                    TxtEstado.Text = "🎨 " + L("Color cargado desde foto", "Color loaded from photo", "Couleur chargée", "Colore caricato", "Farbe geladen") + ": " + hex;
                };
                grid.Children.Add(btn);
            }
            sp.Children.Add(grid);

            var btnCerrar = new Button
            {
                Content = "✔ " + L("Listo", "Done", "Terminé", "Fatto", "Fertig"), Height = 34, Background = BrushHex("#10B981"), Foreground = BrushHex("#0F172A"),
                FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0), Cursor = Cursors.Hand
            };
            btnCerrar.Click += (s, ev) => dlg.Close();
            sp.Children.Add(btnCerrar);

            dlg.Content = sp;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Pixels are grouped into coarse colour buckets, the buckets are ranked by size, and
        /// near-duplicate averages are dropped so the result holds visibly distinct colours.
        /// </summary>
        private static List<Color> ExtraerColoresDominantes(BitmapSource src, int maxColores)
        {
            // Converting to Bgra32 fixes the byte order as B, G, R, A and the stride as width × 4,
            // which the indexing below relies on.
            var bmp = src.Format == PixelFormats.Bgra32 ? src : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
            int w = bmp.PixelWidth, h = bmp.PixelHeight;
            int stride = w * 4;
            byte[] px = new byte[h * stride];
            bmp.CopyPixels(px, stride, 0);

            int total = w * h;
            // Large images are subsampled to roughly 35,000 pixels. For example, 2048 × 2048 =
            // 4,194,304 pixels gives a step of 119 and about 35,250 samples, while small images
            // use every pixel.
            int sampleStep = Math.Max(1, total / 35000);
            var buckets = new Dictionary<int, (long rSum, long gSum, long bSum, int count)>();

            for (int i = 0; i < total; i += sampleStep)
            {
                int idx = i * 4;
                // Mostly transparent pixels, with alpha below 120, do not vote.
                if (px[idx + 3] < 120) continue;

                byte b = px[idx], g = px[idx + 1], r = px[idx + 2];
                // Each channel keeps its top 4 bits, giving at most 4096 buckets. For example,
                // (200,100,50) becomes (12,6,3), so the key is 0xC63. The sums keep exact values,
                // so each bucket yields its real mean colour rather than the coarse bucket value.
                int key = ((r >> 4) << 8) | ((g >> 4) << 4) | (b >> 4);

                if (buckets.TryGetValue(key, out var val))
                    buckets[key] = (val.rSum + r, val.gSum + g, val.bSum + b, val.count + 1);
                else
                    buckets[key] = (r, g, b, 1);
            }

            // Buckets are ordered by pixel count, most frequent first, and each becomes its mean
            // colour.
            var dominantes = buckets.Values
                .OrderByDescending(v => v.count).Select(v => Color.FromRgb(
                    (byte)(v.rSum / v.count), (byte)(v.gSum / v.count), (byte)(v.bSum / v.count))).ToList();

            var final = new List<Color>();
            foreach (var c in dominantes)
            {
                // A colour is kept only if its Manhattan RGB distance to every colour already kept
                // is at least 75. For example, (220,110,60) next to a kept (200,100,50) differs by
                // 40 and is skipped.
                if (!final.Any(f => Math.Abs(f.R - c.R) + Math.Abs(f.G - c.G) + Math.Abs(f.B - c.B) < 75))
                {
                    final.Add(c);
                    if (final.Count >= maxColores) break;
                }
            }
            if (final.Count == 0 && dominantes.Count > 0) final.Add(dominantes[0]);
            return final;
        }

        private void BtnBaseOriginal_Click(object sender, RoutedEventArgs e)
        {
            // When there is neither a tint nor a silhouette colour, nothing changes and no undo
            // step is recorded. Otherwise the tint is cleared, and a silhouette base is
            // regenerated in its default near-white.
            if (tinteOpacidadActual <= 0.0 && !colorSiluetaBaseActual.HasValue) return;
            GuardarEstadoUndo();
            AplicarTinteCarroceria(Colors.Transparent, 0.0);
            if (colorSiluetaBaseActual.HasValue)
            {
                AplicarColorSiluetaBase(null);
            }
            SolicitarActualizacion3DEnVivo();
        }

        // ======================== HERRAMIENTAS ========================
        private void BtnHerramienta_Click(object sender, RoutedEventArgs e)
        {
            // The button Tag must match an enum member name, and tags that do not match are
            // ignored.
            if (sender is Button btn && btn.Tag is string nombre && Enum.TryParse(nombre, out HerramientaEditor h))
                SeleccionarHerramienta(h);
        }

        private void SeleccionarHerramienta(HerramientaEditor herramienta)
        {
            herramientaActiva = herramienta;

            // A button is highlighted when its Tag text equals the tool name.
            // PanelAccionesSeleccion shows for the rectangle-selection tool or whenever a
            // selection still exists.
            foreach (var btn in new[] { BtnHerrMover, BtnHerrSelRect, BtnHerrPincel, BtnHerrAerografo, BtnHerrGoma, BtnHerrBote, BtnHerrCuentagotas, BtnHerrLinea, BtnHerrRect, BtnHerrCirculo })
            {
                bool activa = btn.Tag?.ToString() == herramienta.ToString();
                btn.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(activa ? "#06B6D4" : "#1E293B"));
                btn.Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(activa ? "#0F172A" : "#E2E8F0"));
                btn.BorderBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(activa ? "#00E5FF" : "#334155"));
            }
            ActualizarCursorHerramienta();
            PanelAccionesSeleccion.Visibility = herramienta == HerramientaEditor.SeleccionRectangular || seleccionActual.HasValue ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ActualizarCursorHerramienta()
        {
            // While space is held for panning, the hand cursor overrides the tool cursor.
            if (espacioPulsado) { ViewportLienzo.Cursor = Cursors.Hand; return; }
            ViewportLienzo.Cursor = herramientaActiva switch
            {
                HerramientaEditor.SeleccionarCapa => Cursors.Arrow,
                HerramientaEditor.Cuentagotas => Cursors.Pen,
                _ => Cursors.Cross
            };
        }

        private void SliderHerramienta_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (cargandoUI) return;
            // Only the value labels are refreshed here; the slider values themselves are read when
            // used, for example the opacity in the tint button.
            TxtTamanoVal.Text = $"{(int)SliderTamano.Value} px";
            TxtOpacidadHerrVal.Text = $"{(int)SliderOpacidadHerr.Value}%";
            TxtToleranciaVal.Text = $"{(int)SliderTolerancia.Value}";
        }

        private void BtnLimpiarPintura_Click(object sender, RoutedEventArgs e)
        {
            GuardarEstadoUndo();
            // The snapshot is taken before the paint is wiped, and cachePinturaUndo is then
            // discarded because it no longer matches the cleared paint.
            motorPintura.LimpiarTodo();
            cachePinturaUndo = null;
            SolicitarActualizacion3DEnVivo();
        }

        private void IniciarPanLienzo(Point posicionViewport)
        {
            // The starting mouse position and pan are recorded so the drag can offset from them.
            // Capturing the mouse keeps the drag events coming outside the viewport, and
            // OverrideCursor applies the move cursor application-wide.
            arrastrandoPan = true;
            panMouseInicio = posicionViewport;
            panXInicio = PanTransform.X;
            panYInicio = PanTransform.Y;
            ViewportLienzo.CaptureMouse();
            Mouse.OverrideCursor = Cursors.SizeAll;
        }

        // ======================== CONTROLES DE ZOOM Y CENTRADO REVERENCIADOS ========================
        private void ViewportLienzo_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Before the initial view has been fitted, resizes are ignored. After that, the view
            // is re-fitted only when it looks untouched: zoom at or below 0.45 and pan within 10
            // px of the origin.
            if (!vistaInicialAjustada)
                return;
            if (ZoomTransform.ScaleX <= 0.45 && Math.Abs(PanTransform.X) < 10.0 && Math.Abs(PanTransform.Y) < 10.0)
            {
                CentrarVista();
            }
        }

        private void CentrarVista()
        {
            // A margin of 36 px across and 66 px down is reserved, and fitting is skipped when
            // either remaining side is 50 px or less. For a 1000 × 800 viewport and a 2048 canvas,
            // the scale is min(964/2048, 734/2048) ≈ 0.358. The canvas then spans about 734 px,
            // pan X = 133 and pan Y = (800 − 734 − 24) / 2 = 21.
            double anchoViewport = ViewportLienzo.ActualWidth - 36.0;
            double altoViewport = ViewportLienzo.ActualHeight - 66.0;
            if (anchoViewport <= 50 || altoViewport <= 50) return;

            double escalaReal = Math.Min(anchoViewport / LIENZO_SIZE, altoViewport / LIENZO_SIZE);
            escalaReal = Math.Clamp(escalaReal, 0.15, 2.0);
            ZoomTransform.ScaleX = escalaReal;
            ZoomTransform.ScaleY = escalaReal;
            PanTransform.X = (ViewportLienzo.ActualWidth - (LIENZO_SIZE * escalaReal)) / 2.0;
            PanTransform.Y = (ViewportLienzo.ActualHeight - (LIENZO_SIZE * escalaReal) - 24.0) / 2.0;
            TxtZoom.Text = $"{(int)Math.Round(escalaReal * 100.0)}%";
        }

        /// <summary>
        /// This zooms about the viewport centre. It finds the canvas point under the centre,
        /// applies the new scale, and then re-pans so the same point stays under the centre. With
        /// scale 0.5, pan 100 and centre 500, the canvas point is 800; at scale 0.6 the pan becomes
        /// 500 − 480 = 20.
        /// </summary>
        private void AplicarZoomCentrado(double factor)
        {
            double escalaAnterior = ZoomTransform.ScaleX;
            // The zoom range is 0.15–5.0, wider than the 2.0 cap used when fitting the view. At a
            // limit the clamped scale equals the old one, and the method returns without changing
            // anything.
            double nuevaEscala = Math.Clamp(escalaAnterior * factor, 0.15, 5.0);
            if (Math.Abs(nuevaEscala - escalaAnterior) < 0.0001) return;

            double centroViewportX = ViewportLienzo.ActualWidth / 2.0;
            double centroViewportY = ViewportLienzo.ActualHeight / 2.0;
            double puntoMundoX = (centroViewportX - PanTransform.X) / escalaAnterior;
            double puntoMundoY = (centroViewportY - PanTransform.Y) / escalaAnterior;

            ZoomTransform.ScaleX = nuevaEscala;
            ZoomTransform.ScaleY = nuevaEscala;
            PanTransform.X = centroViewportX - (puntoMundoX * nuevaEscala);
            PanTransform.Y = centroViewportY - (puntoMundoY * nuevaEscala);
            TxtZoom.Text = $"{(int)Math.Round(nuevaEscala * 100.0)}%";
        }

        private void ViewportLienzo_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel event zooms by a fixed 1.15 step whatever the Delta size. The event is
            // marked handled so it is not routed further.
            double factor = e.Delta > 0 ? 1.15 : (1.0 / 1.15);
            AplicarZoomCentrado(factor);
            e.Handled = true;
        }

        /// <summary>
        /// The toolbar buttons step by 1.2, a coarser step than the mouse wheel.
        /// </summary>
        private void BtnZoomMas_Click(object sender, RoutedEventArgs e) { AplicarZoomCentrado(1.2); }
        private void BtnZoomMenos_Click(object sender, RoutedEventArgs e) { AplicarZoomCentrado(1.0 / 1.2); }
        private void BtnCentrarVista_Click(object sender, RoutedEventArgs e) { CentrarVista(); }
    }
}
