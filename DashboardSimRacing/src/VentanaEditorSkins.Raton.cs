/*
 * Routes mouse input on the canvas viewport to the active editor tool. A press starts a pan, a
 * layer drag, an eyedropper pick, a bucket fill, a freehand stroke or a shape/selection preview. A
 * move continues whichever of these is in progress, and a release finishes it. The three handlers
 * share the flags arrastrandoPan, arrastrandoCapa and dibujando plus the stored start points, and
 * the viewport keeps mouse capture from press to release. Shapes exist only as WPF preview shapes
 * on the overlay until release, when they are rasterized into motorPintura, mirrored about
 * ejeSimetriaX when symmetry is on. Selections feed copy, cut and delete, and pasted or imported
 * images become CapaVinilo layers in capas, rebuilt as Image elements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace DashboardSimRacing
{
    public partial class VentanaEditorSkins : Window
    {
        // =========================================================================
        // HANDLERS DE RATÓN ESPECÍFICOS POR HERRAMIENTA (PAN, PINCEL Y CAPAS)
        // =========================================================================

        private void ViewportLienzo_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // The screen position is kept because panning works in viewport coordinates; canvas
            // coordinates are derived only after a pan has been ruled out.
            Point posPantalla = e.GetPosition(ViewportLienzo);
            
            // 1. Arrastre con Botón Central o Botón Derecho (Pan permanente) o Barra Espaciadora + Izquierdo
            if (e.ChangedButton == MouseButton.Middle || e.ChangedButton == MouseButton.Right || (e.ChangedButton == MouseButton.Left && espacioPulsado))
            {
                // Pan is checked before any tool logic, so middle or right button, or space plus
                // left, never paints or selects whatever tool is active.
                IniciarPanLienzo(posPantalla);
                e.Handled = true;
                return;
            }

            // Any other non-left button is ignored without marking the event handled.
            if (e.ChangedButton != MouseButton.Left) return;

            Point posLienzo = ConvertirAPuntoLienzo(posPantalla);
            // Floor is used instead of a cast so a position such as -0.5 becomes -1 and fails the
            // bounds checks below, rather than truncating to 0 and counting as inside the canvas.
            int pixelX = (int)Math.Floor(posLienzo.X);
            int pixelY = (int)Math.Floor(posLienzo.Y);

            // Eje Simétrico Espejo (Shift + Clic) - Mapa estándar 2048 fijo
            if (EsSimetriaActiva() && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                // This only places the axis and paints nothing; a click beyond the right edge puts
                // the axis at LIENZO_SIZE rather than outside the canvas.
                ejeSimetriaX = Math.Clamp(posLienzo.X, 0, LIENZO_SIZE);
                // The axis value is stored even when the guide line is absent, so mirroring still
                // works without the visual.
                if (LineaSimetriaVisual != null)
                {
                    LineaSimetriaVisual.X1 = ejeSimetriaX;
                    LineaSimetriaVisual.X2 = ejeSimetriaX;
                }
                TxtEstado.Text = $"🪞 {L("Eje de simetría colocado en X =", "Symmetry axis set at X =", "Axe de symétrie en X =", "Asse di simmetria in X =", "Symmetrieachse bei X =")} {(int)ejeSimetriaX}";
                e.Handled = true;
                return;
            }

            switch (herramientaActiva)
            {
                case HerramientaEditor.SeleccionarCapa:
                    // SeleccionarCapa is called even with null, so clicking empty space also
                    // clears the current layer selection before falling back to a pan.
                    CapaVinilo? capaClicada = BuscarCapaEnPunto(posLienzo);
                    SeleccionarCapa(capaClicada);
                    if (capaClicada != null)
                    {
                        // The layer's position and the press point are recorded so MouseMove can
                        // set an absolute offset from the start instead of accumulating per-move
                        // deltas; the undo call sits before the drag so the whole drag is one
                        // step.
                        GuardarEstadoUndo();
                        arrastrandoCapa = true;
                        capaMouseInicioLienzo = posLienzo;
                        capaXInicio = capaClicada.X;
                        capaYInicio = capaClicada.Y;
                        ViewportLienzo.CaptureMouse();
                    }
                    else
                    {
                        // With the layer tool, dragging on empty canvas pans the view instead of
                        // doing nothing.
                        IniciarPanLienzo(posPantalla);
                    }
                    e.Handled = true;
                    break;

                case HerramientaEditor.Cuentagotas:
                    // Clicks outside the canvas are ignored here because the pixel coordinates
                    // index the texture data.
                    if (pixelX >= 0 && pixelX < LIENZO_SIZE && pixelY >= 0 && pixelY < LIENZO_SIZE)
                    {
                        Color colorExtraido = motorPintura.ObtenerColorPixel(pixelX, pixelY, baseTexturaBytes);
                        EstablecerColorActivo(colorExtraido);
                        // Only RGB is shown in the status text; any alpha in the sampled color is
                        // left out.
                        TxtEstado.Text = $"Color: #{colorExtraido.R:X2}{colorExtraido.G:X2}{colorExtraido.B:X2}";
                    }
                    e.Handled = true;
                    break;

                case HerramientaEditor.BotePintura:
                    if (pixelX >= 0 && pixelX < LIENZO_SIZE && pixelY >= 0 && pixelY < LIENZO_SIZE)
                    {
                        // Validación de máscara de protección de fondo (Vector UV negro invisible)
                        if (texturaRellenoActiva != null) // MODO BOTE DE PINTURA INTELIGENTE CON TEXTURA PROCEDURAL
                        {
                            if (mascaraFondoActual != null && mascaraFondoActual.TieneMascaraValida)
                            {
                                // MascaraFondo is a flat row-major array, so pixel (x, y) sits at
                                // y * LIENZO_SIZE + x; with a width of 2048, pixel (10, 2) is
                                // index 4106. A true entry refuses the click before
                                // GuardarEstadoUndo runs, so no empty undo step is recorded.
                                bool esFondoNegro = mascaraFondoActual.MascaraFondo[pixelY * LIENZO_SIZE + pixelX];
                                if (esFondoNegro)
                                {
                                    TxtEstado.Text = L("El fondo exterior está protegido. Haz clic dentro de una pieza 2D del coche.", "Background is protected. Click inside a 2D car panel.", "Le fond est protégé. Cliquez sur une pièce de la voiture.", "Lo sfondo è protetto. Clicca dentro un pannello dell'auto.", "Hintergrund ist geschützt. Klicke in ein 2D-Karosserieteil.");
                                    e.Handled = true;
                                    return;
                                }
                            }

                            GuardarEstadoUndo();
                            // The wait cursor is reset in finally, so it is cleared even if the
                            // fill throws.
                            Mouse.OverrideCursor = Cursors.Wait;
                            try
                            {
                                // Tolerance comes from the slider as an integer and opacity as a
                                // percentage turned into 0..1; the cache reset and the 3D refresh
                                // happen only when the fill reports success.
                                if (RellenarZonaConTexturaProcedural(pixelX, pixelY, texturaRellenoActiva!, (int)SliderTolerancia.Value, SliderOpacidadHerr.Value / 100.0))
                                {
                                    cachePinturaUndo = null;
                                    SolicitarActualizacion3DEnVivo();
                                }
                            }
                            finally { Mouse.OverrideCursor = null; }
                            e.Handled = true;
                            // Returning here skips the shared 3D refresh below, which serves only
                            // the solid-color branches.
                            return;
                        }
                        else
                        {
                            if (mascaraFondoActual != null && mascaraFondoActual.TieneMascaraValida)
                            {
                                bool esFondoNegro = mascaraFondoActual.MascaraFondo[pixelY * LIENZO_SIZE + pixelX];
                                if (esFondoNegro)
                                {
                                    TxtEstado.Text = L("El fondo exterior está protegido. Haz clic dentro de una pieza 2D del coche.", "Background is protected. Click inside a 2D car panel.", "Le fond est protégé. Cliquez sur une pièce de la voiture.", "Lo sfondo è protetto. Clicca dentro un pannello dell'auto.", "Hintergrund ist geschützt. Klicke in ein 2D-Karosserieteil.");
                                    e.Handled = true;
                                    return;
                                }

                                GuardarEstadoUndo();
                                Mouse.OverrideCursor = Cursors.Wait;
                                try
                                {
                                    // The smart fill works on a copy of the paint bytes, which is
                                    // loaded back only when it returns true, so a rejected fill
                                    // leaves motorPintura untouched.
                                    byte[] pintura = motorPintura.ClonarBytes();
                                    if (EditorSkinsPlantillas.RellenarSeccionInteligente(pintura, baseTexturaBytes!, LIENZO_SIZE, pixelX, pixelY, colorActivo, SliderOpacidadHerr.Value / 100.0, (int)SliderTolerancia.Value, mascaraFondoActual.MascaraFondo))
                                    {
                                        motorPintura.CargarDesdeBytes(pintura);
                                        cachePinturaUndo = null;
                                    }
                                }
                                finally { Mouse.OverrideCursor = null; }
                            }
                            else
                            {
                                // Relleno clásico tradicional sin máscara si el archivo carece de atributo UV
                                GuardarEstadoUndo();
                                Mouse.OverrideCursor = Cursors.Wait;
                                try
                                {
                                    // Without a usable mask the fill goes straight into
                                    // motorPintura, and the cache reset happens unconditionally.
                                    motorPintura.RellenarBotePintura(pixelX, pixelY, colorActivo, (int)SliderTolerancia.Value, SliderOpacidadHerr.Value / 100.0, baseTexturaBytes);
                                    cachePinturaUndo = null;
                                }
                                finally { Mouse.OverrideCursor = null; }
                            }
                        }

                        // Both solid-color branches reach this refresh, including a smart fill
                        // that returned false.
                        SolicitarActualizacion3DEnVivo();
                    }
                    e.Handled = true;
                    break;

                case HerramientaEditor.Pincel:
                case HerramientaEditor.Aerografo:
                case HerramientaEditor.Goma:
                    // GuardarEstadoUndo runs once at press so a whole stroke is one step; the
                    // first segment has equal start and end, so a click without moving still
                    // leaves a dab.
                    GuardarEstadoUndo();
                    dibujando = true;
                    puntoAnteriorDibujo = posLienzo;
                    
                    // Dibujo directo sobre el píxel clave de vinilo
                    motorPintura.TrazarLineaPincel(posLienzo, posLienzo, colorActivo,
                        SliderTamano.Value, SliderOpacidadHerr.Value / 100.0,
                        herramientaActiva == HerramientaEditor.Aerografo,
                        herramientaActiva == HerramientaEditor.Goma);

                    // Trazo espejado respecto al eje de simetría
                    if (EsSimetriaActiva())
                    {
                        // The mirrored dab reflects the point about the symmetry axis and keeps
                        // every other brush setting identical.
                        Point puntoSim = EspejarPuntoX(posLienzo);
                        motorPintura.TrazarLineaPincel(puntoSim, puntoSim, colorActivo,
                            SliderTamano.Value, SliderOpacidadHerr.Value / 100.0,
                            herramientaActiva == HerramientaEditor.Aerografo,
                            herramientaActiva == HerramientaEditor.Goma);
                    }

                    cachePinturaUndo = null;
                    // Capture keeps move and release events coming to the viewport when the cursor
                    // leaves it mid-stroke, so dibujando is not left set.
                    ViewportLienzo.CaptureMouse();
                    e.Handled = true;
                    break;

                case HerramientaEditor.SeleccionRectangular:
                case HerramientaEditor.Linea:
                case HerramientaEditor.Rectangulo:
                case HerramientaEditor.Circulo:
                    // Shapes and selection take no undo snapshot at press; one is taken on release
                    // only if something is actually drawn.
                    dibujando = true;
                    puntoInicioDibujo = posLienzo;
                    IniciarFormaPreview(posLienzo);
                    ViewportLienzo.CaptureMouse();
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Checks run in a fixed order: pan first, then layer drag, then drawing, so only one of
        /// them acts per move.
        /// </summary>
        private void ViewportLienzo_MouseMove(object sender, MouseEventArgs e)
        {
            Point posPantalla = e.GetPosition(ViewportLienzo);

            if (arrastrandoPan)
            {
                // The offset is measured from the press position and added to the pan values saved
                // at press, so repeated moves do not drift.
                double deltaX = posPantalla.X - panMouseInicio.X;
                double deltaY = posPantalla.Y - panMouseInicio.Y;
                PanTransform.X = panXInicio + deltaX;
                PanTransform.Y = panYInicio + deltaY;
                e.Handled = true;
                return;
            }

            Point posLienzo = ConvertirAPuntoLienzo(posPantalla);

            // Movimiento de capa visual
            if (arrastrandoCapa && capaSeleccionada != null)
            {
                // The delta is measured in canvas coordinates so the layer tracks the cursor at
                // any zoom; a layer at X = 100 pressed at 500 and moved to 530 lands at X = 130.
                double deltaLienzoX = posLienzo.X - capaMouseInicioLienzo.X;
                double deltaLienzoY = posLienzo.Y - capaMouseInicioLienzo.Y;

                capaSeleccionada.X = capaXInicio + deltaLienzoX;
                capaSeleccionada.Y = capaYInicio + deltaLienzoY;
                ActualizarVisualCapa(capaSeleccionada);
                ActualizarMarcoCapaSeleccionada();
                e.Handled = true;
                return;
            }

            if (!dibujando) return;

            if (herramientaActiva == HerramientaEditor.Pincel || herramientaActiva == HerramientaEditor.Aerografo || herramientaActiva == HerramientaEditor.Goma)
            {
                // Each move paints the segment from the previous point to the current one, so fast
                // movements leave continuous lines rather than separate dabs.
                motorPintura.TrazarLineaPincel(puntoAnteriorDibujo, posLienzo, colorActivo,
                    SliderTamano.Value, SliderOpacidadHerr.Value / 100.0,
                    herramientaActiva == HerramientaEditor.Aerografo,
                    herramientaActiva == HerramientaEditor.Goma);

                if (EsSimetriaActiva())
                {
                    Point pAntSim = EspejarPuntoX(puntoAnteriorDibujo);
                    Point pActSim = EspejarPuntoX(posLienzo);
                    motorPintura.TrazarLineaPincel(pAntSim, pActSim, colorActivo,
                        SliderTamano.Value, SliderOpacidadHerr.Value / 100.0,
                        herramientaActiva == HerramientaEditor.Aerografo,
                        herramientaActiva == HerramientaEditor.Goma);
                }

                cachePinturaUndo = null;
                // The previous point advances only after both the normal and mirrored segments use
                // it.
                puntoAnteriorDibujo = posLienzo;
            }
            else
            {
                // The remaining drawing tools only resize their preview here; eyedropper and
                // bucket never set dibujando, so they do not reach this code.
                ActualizarFormaPreview(puntoInicioDibujo, posLienzo);
            }

            e.Handled = true;
        }

        private void ViewportLienzo_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (arrastrandoPan)
            {
                // Ending a pan also drops any cursor override so the normal cursor comes back.
                arrastrandoPan = false;
                ViewportLienzo.ReleaseMouseCapture();
                Mouse.OverrideCursor = null;
                e.Handled = true;
                return;
            }

            if (arrastrandoCapa)
            {
                arrastrandoCapa = false;
                ViewportLienzo.ReleaseMouseCapture();
                // The 3D view is refreshed once when the layer is dropped, not on every move of
                // the drag.
                SolicitarActualizacion3DEnVivo();
                e.Handled = true;
                return;
            }

            if (!dibujando) return;

            dibujando = false;
            ViewportLienzo.ReleaseMouseCapture();
            // The final shape uses the release position, not the last move position.
            Point posLienzo = ConvertirAPuntoLienzo(e.GetPosition(ViewportLienzo));

            if (herramientaActiva == HerramientaEditor.SeleccionRectangular)
            {
                LimpiarFormaPreview();
                Int32Rect rect = CrearRectDesdePuntos(puntoInicioDibujo, posLienzo);
                // A drag under 4 pixels in either direction counts as a click and clears the
                // selection; a click without dragging gives 0 × 0.
                if (rect.Width >= 4 && rect.Height >= 4)
                {
                    EstablecerSeleccionRectangular(rect);
                }
                else
                {
                    LimpiarSeleccionRectangular();
                }
            }
            else if (herramientaActiva == HerramientaEditor.Linea)
            {
                LimpiarFormaPreview();
                // Lines have no minimum length, so a plain click commits a round dot.
                GuardarEstadoUndo();
                
                motorPintura.TrazarLineaPincel(puntoInicioDibujo, posLienzo, colorActivo,
                    SliderTamano.Value, SliderOpacidadHerr.Value / 100.0, false, false);

                if (EsSimetriaActiva())
                {
                    Point pIniSim = EspejarPuntoX(puntoInicioDibujo);
                    Point pFinSim = EspejarPuntoX(posLienzo);
                    motorPintura.TrazarLineaPincel(pIniSim, pFinSim, colorActivo,
                        SliderTamano.Value, SliderOpacidadHerr.Value / 100.0, false, false);
                }

                cachePinturaUndo = null;
                SolicitarActualizacion3DEnVivo();
            }
            else if (herramientaActiva == HerramientaEditor.Rectangulo)
            {
                LimpiarFormaPreview();
                Int32Rect rect = CrearRectDesdePuntos(puntoInicioDibujo, posLienzo);
                // A rectangle under 2 pixels in either direction is discarded before
                // GuardarEstadoUndo runs, so it leaves no undo step.
                if (rect.Width >= 2 && rect.Height >= 2)
                {
                    GuardarEstadoUndo();
                    motorPintura.DibujarRectangulo(rect, colorActivo, SliderTamano.Value, ChkRellenarFormas.IsChecked == true, SliderOpacidadHerr.Value / 100.0);

                    if (EsSimetriaActiva())
                    {
                        // EspejarRectX produces the mirrored counterpart, drawn with the same
                        // stroke, fill and opacity.
                        Int32Rect rectEspejo = EspejarRectX(rect);
                        motorPintura.DibujarRectangulo(rectEspejo, colorActivo, SliderTamano.Value, ChkRellenarFormas.IsChecked == true, SliderOpacidadHerr.Value / 100.0);
                    }

                    cachePinturaUndo = null;
                    SolicitarActualizacion3DEnVivo();
                }
            }
            else if (herramientaActiva == HerramientaEditor.Circulo)
            {
                LimpiarFormaPreview();
                Int32Rect rect = CrearRectDesdePuntos(puntoInicioDibujo, posLienzo);
                if (rect.Width >= 2 && rect.Height >= 2)
                {
                    GuardarEstadoUndo();
                    motorPintura.DibujarElipse(rect, colorActivo, SliderTamano.Value, ChkRellenarFormas.IsChecked == true, SliderOpacidadHerr.Value / 100.0);

                    if (EsSimetriaActiva())
                    {
                        Int32Rect rectEspejo = EspejarRectX(rect);
                        motorPintura.DibujarElipse(rectEspejo, colorActivo, SliderTamano.Value, ChkRellenarFormas.IsChecked == true, SliderOpacidadHerr.Value / 100.0);
                    }

                    cachePinturaUndo = null;
                    SolicitarActualizacion3DEnVivo();
                }
            }
            else
            {
                // Brush, airbrush and eraser strokes end here, refreshing the 3D view once per
                // stroke rather than on every segment.
                SolicitarActualizacion3DEnVivo();
            }

            e.Handled = true;
        }

        // =========================================================================
        // PREVIEW VISUAL ESTÁTICO CON TAMAÑO ABSOLUTO DE PÍXELES
        // =========================================================================

        private void IniciarFormaPreview(Point inicio)
        {
            // Any earlier preview is removed first, so at most one preview shape sits on the
            // overlay.
            LimpiarFormaPreview();
            var colorBrush = new SolidColorBrush(colorActivo);
            double opac = SliderOpacidadHerr.Value / 100.0;

            if (herramientaActiva == HerramientaEditor.Linea)
            {
                formaPreview = new Line { X1 = inicio.X, Y1 = inicio.Y, X2 = inicio.X, Y2 = inicio.Y,
                    Stroke = colorBrush, StrokeThickness = SliderTamano.Value,
                    StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                    Opacity = opac };
            }
            else if (herramientaActiva == HerramientaEditor.SeleccionRectangular)
            {
                // The selection preview is always cyan with a dashed outline and translucent fill,
                // ignoring the active color, size and opacity.
                formaPreview = new Rectangle 
                { 
                    Stroke = new SolidColorBrush(Color.FromRgb(0, 229, 255)), 
                    StrokeThickness = 4, 
                    StrokeDashArray = new DoubleCollection { 4, 3 }, 
                    Fill = new SolidColorBrush(Color.FromArgb(40, 0, 229, 255))
                };
                Canvas.SetLeft(formaPreview, inicio.X);
                Canvas.SetTop(formaPreview, inicio.Y);
            }
            else if (herramientaActiva == HerramientaEditor.Rectangulo)
            {
                // Rectangle and ellipse previews start at the press point with no size;
                // ActualizarFormaPreview gives them width and height as the mouse moves.
                formaPreview = new Rectangle { Stroke = colorBrush, StrokeThickness = SliderTamano.Value, 
                    Fill = ChkRellenarFormas.IsChecked == true ? colorBrush : Brushes.Transparent, Opacity = opac };
                Canvas.SetLeft(formaPreview, inicio.X);
                Canvas.SetTop(formaPreview, inicio.Y);
            }
            else if (herramientaActiva == HerramientaEditor.Circulo)
            {
                formaPreview = new Ellipse { Stroke = colorBrush, StrokeThickness = SliderTamano.Value, 
                    Fill = ChkRellenarFormas.IsChecked == true ? colorBrush : Brushes.Transparent, Opacity = opac };
                Canvas.SetLeft(formaPreview, inicio.X);
                Canvas.SetTop(formaPreview, inicio.Y);
            }

            if (formaPreview != null)
            {
                CapaOverlayHerramientas.Children.Add(formaPreview);
            }
        }

        private void ActualizarFormaPreview(Point p1, Point p2)
        {
            // No preview exists for tools that do not create one, so nothing is updated.
            if (formaPreview == null) return;

            if (formaPreview is Line line)
            {
                // A line keeps its start and moves only its end point.
                line.X2 = p2.X;
                line.Y2 = p2.Y;
                return;
            }

            // Other shapes are normalized so dragging up or left works; p1 = (100,100) and p2 =
            // (60,150) give x = 60, y = 100, w = 40, h = 50.
            double x = Math.Min(p1.X, p2.X);
            double y = Math.Min(p1.Y, p2.Y);
            double w = Math.Abs(p2.X - p1.X);
            double h = Math.Abs(p2.Y - p1.Y);

            Canvas.SetLeft(formaPreview, x);
            Canvas.SetTop(formaPreview, y);
            
            // Escalado geométrico fijo a coordenadas absolutas del lienzo
            formaPreview.Width = w;
            // Width and height are in canvas units, so the preview matches the painted result at
            // any zoom.
            formaPreview.Height = h;
        }

        private void LimpiarFormaPreview()
        {
            if (formaPreview != null)
            {
                CapaOverlayHerramientas.Children.Remove(formaPreview);
                // The field is nulled so a later clear or update does nothing.
                formaPreview = null;
            }
        }

        private Int32Rect CrearRectDesdePuntos(Point p1, Point p2)
        {
            // Minimums are floored and maximums ceiled so any partly covered pixel is included;
            // (10.2,5.7) and (3.9,20.1) give x 3..11 and y 5..21, an 8 × 16 rect. Left and top are
            // clamped to LIENZO_SIZE - 1, right and bottom to LIENZO_SIZE.
            int lx = Math.Clamp((int)Math.Floor(Math.Min(p1.X, p2.X)), 0, LIENZO_SIZE - 1);
            int ly = Math.Clamp((int)Math.Floor(Math.Min(p1.Y, p2.Y)), 0, LIENZO_SIZE - 1);
            int rx = Math.Clamp((int)Math.Ceiling(Math.Max(p1.X, p2.X)), 0, LIENZO_SIZE);
            int ry = Math.Clamp((int)Math.Ceiling(Math.Max(p1.Y, p2.Y)), 0, LIENZO_SIZE);
            return new Int32Rect(lx, ly, Math.Max(0, rx - lx), Math.Max(0, ry - ly));
        }

        // =========================================================================
        // GESTIÓN VISUAL DE SELECCIÓN RECTANGULAR Y ACCIONES
        // =========================================================================

        private void EstablecerSeleccionRectangular(Int32Rect rect)
        {
            // Clearing first removes the old selection outline, so only one selection visual
            // exists.
            LimpiarSeleccionRectangular();
            seleccionActual = rect;

            // The outline uses the rect's whole-pixel bounds, matching exactly the area the copy,
            // cut and delete actions use.
            rectSeleccionVisual = new Rectangle
            {
                Width = rect.Width,
                Height = rect.Height,
                Stroke = new SolidColorBrush(Color.FromRgb(0, 229, 255)),
                StrokeThickness = 4,
                StrokeDashArray = new DoubleCollection { 4, 3 },
                Fill = new SolidColorBrush(Color.FromArgb(30, 0, 229, 255))
            };
            Canvas.SetLeft(rectSeleccionVisual, rect.X);
            Canvas.SetTop(rectSeleccionVisual, rect.Y);
            CapaOverlayHerramientas.Children.Add(rectSeleccionVisual);
            PanelAccionesSeleccion.Visibility = Visibility.Visible;
        }

        private void LimpiarSeleccionRectangular()
        {
            seleccionActual = null;
            if (rectSeleccionVisual != null)
            {
                CapaOverlayHerramientas.Children.Remove(rectSeleccionVisual);
                rectSeleccionVisual = null;
            }
            // The action panel stays visible while the selection tool is active, even with nothing
            // selected.
            if (herramientaActiva != HerramientaEditor.SeleccionRectangular)
            {
                PanelAccionesSeleccion.Visibility = Visibility.Collapsed;
            }
        }

        private void BtnSelCopiar_Click(object sender, RoutedEventArgs e)
        {
            if (seleccionActual == null) return;
            // Copy reads the region including baseTexturaBytes but changes no paint, so no undo
            // step is taken.
            portapapelesRecorte = motorPintura.ExtraerRegion(seleccionActual.Value, baseTexturaBytes);
            TxtEstado.Text = L("Zona copiada. Pulsa 'Pegar como Capa' o Ctrl+V.", "Area copied. Click 'Paste as Layer' or Ctrl+V.", "Zone copiée (Ctrl+V).", "Area copiata (Ctrl+V).", "Bereich kopiert (Strg+V).");
        }

        private void BtnSelCortar_Click(object sender, RoutedEventArgs e)
        {
            if (seleccionActual == null) return;
            // The region is extracted before it is erased; unlike delete, cut keeps the selection
            // in place.
            portapapelesRecorte = motorPintura.ExtraerRegion(seleccionActual.Value, baseTexturaBytes);
            GuardarEstadoUndo();
            motorPintura.BorrarRegion(seleccionActual.Value);
            cachePinturaUndo = null;
            SolicitarActualizacion3DEnVivo();
        }

        private void BtnSelBorrar_Click(object sender, RoutedEventArgs e)
        {
            if (seleccionActual == null) return;
            GuardarEstadoUndo();
            motorPintura.BorrarRegion(seleccionActual.Value);
            cachePinturaUndo = null;
            // Delete also drops the selection, since the selected area is now empty.
            LimpiarSeleccionRectangular();
            SolicitarActualizacion3DEnVivo();
        }

        private void BtnSelPegar_Click(object sender, RoutedEventArgs e)
        {
            if (portapapelesRecorte == null) return;
            // A paste is offset 35 pixels from the current selection; without one the clip is
            // centered, so a 200-pixel-wide clip on a 2048 canvas lands at X = 924.
            double px = seleccionActual != null ? seleccionActual.Value.X + 35 : (LIENZO_SIZE - portapapelesRecorte.PixelWidth) / 2.0;
            double py = seleccionActual != null ? seleccionActual.Value.Y + 35 : (LIENZO_SIZE - portapapelesRecorte.PixelHeight) / 2.0;

            // The clip's own pixel size is passed as the fixed size, so pasted areas are never
            // shrunk to the 560-pixel cap.
            InsertarNuevaCapaVinilo(portapapelesRecorte, L("Recorte pegado", "Pasted Area", "Zone collée", "Area incollata", "Eingefügter Bereich"), px, py, 
                portapapelesRecorte.PixelWidth, portapapelesRecorte.PixelHeight);
            LimpiarSeleccionRectangular();
            // Switching to the layer tool lets the pasted layer be dragged right away.
            SeleccionarHerramienta(HerramientaEditor.SeleccionarCapa);
        }

        private void BtnSelLimpiar_Click(object sender, RoutedEventArgs e)
        {
            LimpiarSeleccionRectangular();
        }

        // =========================================================================
        // GESTIÓN DEL SISTEMA DE CAPAS VECTORIALES / VINILO REESCALABLE
        // =========================================================================

        /// <summary>
        /// Inserta una nueva imagen como Capa de Vinilo vectorial sobre la textura original.
        /// Las coordenadas X e Y de la capa están expresadas en coordenadas fijas del Lienzo (0 a 2048).
        /// </summary>
        private void InsertarNuevaCapaVinilo(BitmapSource imagen, string nombre, double? posX = null, double? posY = null, double? anchoFijo = null, double? altoFijo = null)
        {
            if (imagen == null) return;
            // The undo call runs before the layer is added to capas.
            GuardarEstadoUndo();

            double w = anchoFijo ?? imagen.PixelWidth;
            double h = altoFijo ?? imagen.PixelHeight;

            // Limitar a dimensiones óptimas sobre el Lienzo 2048 (ej. máx 560 píxeles de ancho inicial)
            if (anchoFijo == null)
            {
                double maxDim = Math.Max(w, h);
                if (maxDim > 560)
                {
                    double escala = 560.0 / maxDim;
                    w *= escala;
                    h *= escala;
                }
            }

            var nuevaCapa = new CapaVinilo
            {
                Nombre = nombre,
                Imagen = imagen,
                Width = w,
                Height = h,
                X = posX ?? ((2048 - w) / 2.0), // Centrado
                Y = posY ?? ((2048 - h) / 2.0)
            };

            // New layers go to index 0, the front of the list, which the rebuild gives the highest
            // Z order.
            capas.Insert(0, nuevaCapa);
            ReconstruirVisualesCapas();
            SeleccionarCapa(nuevaCapa);
            SeleccionarHerramienta(HerramientaEditor.SeleccionarCapa);
            SolicitarActualizacion3DEnVivo();
        }

        private void ReconstruirVisualesCapas()
        {
            // Every Image element is recreated from capas, and each layer's ElementoUI is replaced
            // by the new element.
            LienzoCapas.Children.Clear();
            int total = capas.Count;
            for (int i = 0; i < total; i++)
            {
                var capa = capas[i];
                var img = new Image
                {
                    Source = capa.Imagen,
                    Width = capa.Width,
                    Height = capa.Height,
                    Stretch = Stretch.Fill,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    Tag = capa
                };
                // Fant scaling gives smoother results when large images are shown scaled down.
                RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.Fant);

                capa.ElementoUI = img;
                // Z order runs opposite to list order; with three layers, index 0 gets 3 and index
                // 2 gets 1.
                Canvas.SetZIndex(img, total - i);
                LienzoCapas.Children.Add(img);

                // ActualizarVisualCapa runs once each new element is in the canvas.
                ActualizarVisualCapa(capa);
            }
            // The selection frame is refreshed after the rebuild, since the layer elements were
            // recreated.
            ActualizarMarcoCapaSeleccionada();
        }
    }
}
