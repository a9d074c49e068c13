/*
 * Runs the dashboard canvas editor: the canvas, selection frame and handle mouse handlers drive a
 * mode string in modoInt ("PrepararLinea", "DibujandoLinea", "Mover", "Rotar", "Redimensionar", or
 * empty when idle), and the left-button-up handler resets it to empty. The selected element is
 * held in elementoSeleccionadoActual, and nearly every edit ends with ActualizarMarcoSeleccion so
 * the frame follows its position, size and rotation. Inspector boxes write back into that element,
 * while the flags argInspector and actSliders make their TextChanged handlers return early
 * whenever code itself is filling those boxes or sliders. Colors flow from palette buttons or hex
 * boxes into AplicarColorSeleccion, which maps a primary or secondary color onto the element's
 * inner visuals.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Maps one brush onto the selection, picking targets by element shape and by esSecundario.
        /// A Line takes it as stroke whichever color is being edited. A TextBlock takes secondary
        /// as foreground and primary as background. Inside a Grid, text takes secondary, and
        /// borders take primary as fill and secondary as outline and shadow. Any other element type
        /// is left unchanged.
        /// </summary>
        private void AplicarColorSeleccion(SolidColorBrush brush, bool esSecundario)
        {
            if (elementoSeleccionadoActual == null) return;

            if (elementoSeleccionadoActual is Line lineaEl)
            {
                lineaEl.Stroke = brush;
                return;
            }

            // A null Tag counts as not being a touch button, and that flag reverses several of the
            // Grid rules below.
            bool esBotonTactil = elementoSeleccionadoActual.Tag?.ToString().Contains("BotonTactil") ?? false;
            FrameworkElement fe = elementoSeleccionadoActual;

            // Only one level of Viewbox is unwrapped, so the Grid or TextBlock must be its direct
            // child.
            if (fe is Viewbox vb && vb.Child is FrameworkElement inner) fe = inner;

            if (fe is Grid grid)
            {
                foreach (UIElement child in grid.Children)
                {
                    if (child is TextBlock txt)
                    {
                        if (esSecundario && !esBotonTactil) txt.Foreground = brush;
                    }
                    else if (child is Border border)
                    {
                        if (esSecundario)
                        {
                            border.BorderBrush = brush;
                            if (border.Effect is DropShadowEffect effect) effect.Color = brush.Color;

                            // In a touch button, a border exactly 16 wide takes the secondary
                            // color as fill, and every other border takes the primary color (see
                            // the else branch). For example, a 16-wide border turns secondary
                            // while a 120-wide one turns primary.
                            if (esBotonTactil && border.Width == 16) border.Background = brush;
                        }
                        else
                        {
                            if (esBotonTactil && border.Width != 16) border.Background = brush;
                            else if (!esBotonTactil) border.Background = brush;
                        }
                    }
                    else if (child is Canvas canvas && esSecundario && esBotonTactil)
                    {
                        foreach (var elip in canvas.Children)
                            if (elip is Ellipse el) el.Fill = brush;
                    }
                }
            }
            else if (fe is TextBlock tb)
            {
                if (esSecundario) tb.Foreground = brush;
                else tb.Background = brush;
            }
        }

        /// <summary>
        /// Sizes and places the selection frame over the selected element, or collapses it when
        /// nothing is selected.
        /// </summary>
        private void ActualizarMarcoSeleccion()
        {
            if (elementoSeleccionadoActual != null)
            {
                MarcoSeleccion.Visibility = Visibility.Visible;

                double l, t, w, h;

                // A line has no Canvas.Left/Width, so its box comes from the endpoints with at
                // least 2 px per side. For example, (10,50)→(110,50) gives l=10, t=50, w=100, h=2.
                if (elementoSeleccionadoActual is Line linea)
                {
                    l = Math.Min(linea.X1, linea.X2);
                    t = Math.Min(linea.Y1, linea.Y2);
                    w = Math.Max(2, Math.Abs(linea.X2 - linea.X1));
                    h = Math.Max(2, Math.Abs(linea.Y2 - linea.Y1));
                }
                else
                {
                    l = Canvas.GetLeft(elementoSeleccionadoActual);
                    t = Canvas.GetTop(elementoSeleccionadoActual);
                    // Width or Height that is unset (NaN) or zero fails the > 0 test, so an 80×30
                    // frame is shown instead. HandleResize_MouseDown uses the same fallbacks.
                    w = elementoSeleccionadoActual.Width > 0 ? elementoSeleccionadoActual.Width : 80;
                    h = elementoSeleccionadoActual.Height > 0 ? elementoSeleccionadoActual.Height : 30;
                }

                Canvas.SetLeft(MarcoSeleccion, l);
                Canvas.SetTop(MarcoSeleccion, t);
                MarcoSeleccion.Width = w;
                MarcoSeleccion.Height = h;

                // Only a RotateTransform is mirrored; any other transform type leaves the frame at
                // 0°.
                double angulo = (elementoSeleccionadoActual.RenderTransform as RotateTransform)?.Angle ?? 0;
                MarcoSeleccion.RenderTransformOrigin = new Point(0.5, 0.5);
                MarcoSeleccion.RenderTransform = new RotateTransform(angulo);

                // Lines get no corner handles, which matches the early return for lines in
                // HandleResize_MouseDown.
                bool isLine = elementoSeleccionadoActual is Line;
                if (HandleTL != null) HandleTL.Visibility = isLine ? Visibility.Collapsed : Visibility.Visible;
                if (HandleTR != null) HandleTR.Visibility = isLine ? Visibility.Collapsed : Visibility.Visible;
                if (HandleBL != null) HandleBL.Visibility = isLine ? Visibility.Collapsed : Visibility.Visible;
                if (HandleBR != null) HandleBR.Visibility = isLine ? Visibility.Collapsed : Visibility.Visible;
            }
            else MarcoSeleccion.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Takes a value snapshot of the selection into elCopiado, so later edits or deletion of
        /// the element do not change what gets pasted.
        /// </summary>
        private void CopiarElemento()
        {
            if (elementoSeleccionadoActual == null) return;
            elCopiado = new ElementoVisual
            {
                Width = elementoSeleccionadoActual.Width,
                Height = elementoSeleccionadoActual.Height,
                Left = Canvas.GetLeft(elementoSeleccionadoActual),
                Top = Canvas.GetTop(elementoSeleccionadoActual),
                Name = elementoSeleccionadoActual.Tag?.ToString()
            };

            // Text is found only in a bare TextBlock or in a Grid whose second child is a
            // TextBlock. Everything else, including Viewbox-wrapped items, is copied as "Shape"
            // with size, position and tag only.
            if (elementoSeleccionadoActual is Grid g && g.Children.Count >= 2 && g.Children[1] is TextBlock tb)
            {
                elCopiado.Type = "Text";
                elCopiado.Text = tb.Text;
                elCopiado.FontSize = tb.FontSize;
            }
            else if (elementoSeleccionadoActual is TextBlock t)
            {
                elCopiado.Type = "Text";
                elCopiado.Text = t.Text;
                elCopiado.FontSize = t.FontSize;
            }
            else elCopiado.Type = "Shape";
        }

        /// <summary>
        /// elCopiado is not moved after pasting, so pasting the same copy twice puts both copies at
        /// the same +20,+20 offset from the original.
        /// </summary>
        private void PegarElemento()
        {
            if (elCopiado == null) return;
            double nL = elCopiado.Left + 20, nT = elCopiado.Top + 20;
            // Pasted text is always rebuilt white and centered, whatever colors the source had.
            if (elCopiado.Type == "Text")
                Fab_TXT(nL, nT, elCopiado.Text, elCopiado.Name, elCopiado.FontSize, elCopiado.Width, elCopiado.Height, Brushes.White, TextAlignment.Center);
            else
                Fab_CM(nL, nT, elCopiado.Width, elCopiado.Height, "", elCopiado.Name, null, 8);
        }

        private void Lienzo_MouseDown(object s, MouseButtonEventArgs e)
        {
            // Only clicks that land on the bare canvas get here; clicks on its child elements have
            // a different OriginalSource and are ignored.
            if (e.OriginalSource == LienzoDashboard)
            {
                if (modoInt == "PrepararLinea")
                {
                    Point p = e.GetPosition(LienzoDashboard);
                    // Starts as a zero-length line at the click point, and the mouse-move handler
                    // stretches it.
                    lineaDbg = new Line { X1 = p.X, Y1 = p.Y, X2 = p.X, Y2 = p.Y, Stroke = Brushes.White, StrokeThickness = 4, Tag = "LineaLibreDibujada" };
                    LienzoDashboard.Children.Add(lineaDbg);
                    modoInt = "DibujandoLinea";
                    // Capturing the mouse keeps move and button-up events arriving even if the
                    // pointer leaves the canvas mid-stroke.
                    LienzoDashboard.CaptureMouse();
                }
                else
                {
                    // argInspector is set before clearing the inspector so the emptied boxes do
                    // not write back into any element, and it is left set afterwards.
                    argInspector = true;
                    elementoSeleccionadoActual = null;
                    MarcoSeleccion.Visibility = Visibility.Collapsed;
                    LimpiarInspector();
                }
            }
        }

        private void MarcoSeleccion_MouseLeftButtonDown(object s, MouseButtonEventArgs e)
        {
            if (elementoSeleccionadoActual != null)
            {
                // Moving uses ptInicio as a running reference that the mouse-move handler advances
                // on every step.
                modoInt = "Mover";
                ptInicio = e.GetPosition(LienzoDashboard);
                LienzoDashboard.CaptureMouse();
                // Marking the event handled stops it from bubbling on past the frame.
                e.Handled = true;
            }
        }

        private void HandleResize_MouseDown(object s, MouseButtonEventArgs e)
        {
            if (elementoSeleccionadoActual != null && elementoSeleccionadoActual is Line) return;

            if (elementoSeleccionadoActual != null && s is FrameworkElement fe)
            {
                // The handle's Tag picks the mode: "Rotar" rotates, and any other tag (such as
                // "TL" or "BR") resizes from that corner. A null tag falls back to "BR".
                modoInt = fe.Tag?.ToString() == "Rotar" ? "Rotar" : "Redimensionar";
                esqActiva = fe.Tag?.ToString() ?? "BR";
                ptInicio = e.GetPosition(LienzoDashboard);
                // Resizing measures from this fixed snapshot rather than step by step, so rounding
                // does not build up during a drag.
                lIni = Canvas.GetLeft(elementoSeleccionadoActual);
                tIni = Canvas.GetTop(elementoSeleccionadoActual);
                wIni = elementoSeleccionadoActual.Width > 0 ? elementoSeleccionadoActual.Width : 80;
                hIni = elementoSeleccionadoActual.Height > 0 ? elementoSeleccionadoActual.Height : 30;
                rotacionInicial = (elementoSeleccionadoActual.RenderTransform as RotateTransform)?.Angle ?? 0;
                LienzoDashboard.CaptureMouse();
                e.Handled = true;
            }
        }

        private void Lienzo_MouseMove(object s, MouseEventArgs e)
        {
            Point pActual = e.GetPosition(LienzoDashboard);

            // While drawing, the end snaps to horizontal or vertical within 15 px. Start (100,100)
            // with the mouse at (300,108) gives |dy|=8, so the line ends at (300,100). The
            // horizontal test runs first, so it wins when both are within 15.
            if (modoInt == "DibujandoLinea" && lineaDbg != null)
            {
                double dX = pActual.X - lineaDbg.X1;
                if (Math.Abs(pActual.Y - lineaDbg.Y1) < 15) { lineaDbg.X2 = pActual.X; lineaDbg.Y2 = lineaDbg.Y1; }
                else if (Math.Abs(dX) < 15) { lineaDbg.X2 = lineaDbg.X1; lineaDbg.Y2 = pActual.Y; }
                else { lineaDbg.X2 = pActual.X; lineaDbg.Y2 = pActual.Y; }
                return;
            }

            // Every mode below needs a selection and an active mode; plain hovering does nothing.
            if (elementoSeleccionadoActual == null || string.IsNullOrEmpty(modoInt)) return;
            double dx = pActual.X - ptInicio.X, dy = pActual.Y - ptInicio.Y;

            if (modoInt == "Mover")
            {
                if (elementoSeleccionadoActual is Line linea)
                {
                    linea.X1 += dx; linea.Y1 += dy;
                    linea.X2 += dx; linea.Y2 += dy;
                }
                else
                {
                    Canvas.SetLeft(elementoSeleccionadoActual, Canvas.GetLeft(elementoSeleccionadoActual) + dx);
                    Canvas.SetTop(elementoSeleccionadoActual, Canvas.GetTop(elementoSeleccionadoActual) + dy);
                }
                // Advancing the reference point makes dx/dy the change since the last event, not
                // since the press.
                ptInicio = pActual;
                ActualizarMarcoSeleccion();
            }
            else if (modoInt == "Rotar")
            {
                double baseX, baseY;
                if (elementoSeleccionadoActual is Line linEl) { baseX = (linEl.X1 + linEl.X2) / 2; baseY = (linEl.Y1 + linEl.Y2) / 2; }
                else { baseX = Canvas.GetLeft(elementoSeleccionadoActual) + elementoSeleccionadoActual.Width / 2; baseY = Canvas.GetTop(elementoSeleccionadoActual) + elementoSeleccionadoActual.Height / 2; }

                // Angle of the pointer around the element's center, in degrees. The +90 below
                // makes a pointer straight above the center read 0°: atan2(-1,0) gives -90, and
                // -90+90=0. A pointer to the right gives 90.
                double angulo = Math.Atan2(pActual.Y - baseY, pActual.X - baseX) * 180 / Math.PI;
                elementoSeleccionadoActual.RenderTransformOrigin = new Point(0.5, 0.5);
                elementoSeleccionadoActual.RenderTransform = new RotateTransform(angulo + 90);
                // The rotation box is refreshed only while argInspector is clear. actSliders is
                // raised around the write.
                if (!argInspector && InputRotacion != null) { actSliders = true; InputRotacion.Text = Math.Round(angulo + 90).ToString(); actSliders = false; }
                ActualizarMarcoSeleccion();
            }
            else if (modoInt == "Redimensionar")
            {
                if (elementoSeleccionadoActual is Line) return;

                double nW = wIni, nH = hIni, nL = lIni, nT = tIni;

                // Each letter of the corner tag moves one edge, and the 15 px minimum clamps the
                // size. With TL, wIni=100, lIni=50 and dx=+30, the width is 70 and left is 80, so
                // the right edge stays at 150. With dx=+95 the width clamps to 15 and left becomes
                // 135, and the right edge still stays at 150.
                if (esqActiva.Contains("R")) nW = Math.Max(15, wIni + dx);
                if (esqActiva.Contains("L")) { nW = Math.Max(15, wIni - dx); nL = lIni + (wIni - nW); }
                if (esqActiva.Contains("B")) nH = Math.Max(15, hIni + dy);
                if (esqActiva.Contains("T") && esqActiva != "Rotar") { nH = Math.Max(15, hIni - dy); nT = tIni + (hIni - nH); }

                elementoSeleccionadoActual.Width = nW;
                elementoSeleccionadoActual.Height = nH;
                Canvas.SetLeft(elementoSeleccionadoActual, nL);
                Canvas.SetTop(elementoSeleccionadoActual, nT);

                ActualizarMarcoSeleccion();
                // The flag is raised while the inspector boxes are written, so
                // InputDimensiones_TextChanged returns early instead of applying the rounded
                // values back onto the element.
                argInspector = true;

                if (InputAncho != null) InputAncho.Text = Math.Round(nW).ToString();
                if (InputAlto != null) InputAlto.Text = Math.Round(nH).ToString();
                if (InputX != null) InputX.Text = Math.Round(nL).ToString();
                if (InputY != null) InputY.Text = Math.Round(nT).ToString();

                argInspector = false;
            }
        }

        private void Lienzo_MouseLeftButtonUp(object s, MouseButtonEventArgs e)
        {
            // A finished line is hooked up and selected only on release, and the drawing field is
            // cleared so a later move cannot extend it.
            if (modoInt == "DibujandoLinea" && lineaDbg != null)
            {
                ConfigurarEventosElemento(lineaDbg);
                SeleccionarElemento(lineaDbg);
                lineaDbg = null;
            }

            // Clearing the mode and corner ends any move, rotate or resize, and releasing capture
            // gives normal hit testing back to the other elements.
            modoInt = "";
            esqActiva = "";
            LienzoDashboard.ReleaseMouseCapture();
        }

        private void ModoColor_Checked(object sender, RoutedEventArgs e)
        {
            // Tracks whether palette and slider edits target the secondary color. It is guarded
            // against the radio button still being null.
            editSecundario = RadioSecundario != null && RadioSecundario.IsChecked == true;
        }

        private void Paleta_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Background is SolidColorBrush brush)
            {
                Color c = brush.Color;
                // actSliders is raised while the sliders and value labels are set, then dropped
                // before the hex box is written. That way the hex box's handler does run and
                // applies the color to the selection.
                actSliders = true;
                if (SliderR != null) SliderR.Value = c.R;
                if (SliderG != null) SliderG.Value = c.G;
                if (SliderB != null) SliderB.Value = c.B;

                if (TxtValR != null) TxtValR.Text = c.R.ToString();
                if (TxtValG != null) TxtValG.Text = c.G.ToString();
                if (TxtValB != null) TxtValB.Text = c.B.ToString();

                actSliders = false;
                // Color.ToString gives the #AARRGGBB form, which the hex handlers parse back
                // unchanged.
                string hex = c.ToString();
                if (editSecundario) InputInspectorColorSecundarioHex.Text = hex;
                else InputInspectorColorHex.Text = hex;
            }
        }

        /// <summary>
        /// Parses the primary hex box, updates its preview, syncs the sliders only when primary is
        /// the color being edited, and applies the color.
        /// </summary>
        private void InputInspectorColorHex_TextChanged(object s, TextChangedEventArgs e)
        {
            if (argInspector || actSliders || string.IsNullOrWhiteSpace(InputInspectorColorHex.Text)) return;
            try
            {
                // A "#" is added when missing, so "FF0000" and "#FF0000" both work. Text that
                // cannot be parsed, such as a half-typed "#12", throws and is swallowed by the
                // empty catch, leaving everything as it was.
                Color c = (Color)ColorConverter.ConvertFromString(InputInspectorColorHex.Text.Trim().StartsWith("#") ? InputInspectorColorHex.Text : "#" + InputInspectorColorHex.Text);
                actSliders = true;
                VistaPreviaColor.Background = new SolidColorBrush(c);

                if (!editSecundario && SliderR != null)
                {
                    SliderR.Value = c.R; SliderG.Value = c.G; SliderB.Value = c.B;
                    if (TxtValR != null) TxtValR.Text = c.R.ToString();
                    if (TxtValG != null) TxtValG.Text = c.G.ToString();
                    if (TxtValB != null) TxtValB.Text = c.B.ToString();
                }
                actSliders = false;
                AplicarColorSeleccion(new SolidColorBrush(c), false);
            }
            catch { }
        }

        /// <summary>
        /// Mirrors the primary handler for the secondary box. The sliders sync only while the
        /// secondary color is being edited, and the color is applied with esSecundario true.
        /// </summary>
        private void InputInspectorColorSecundarioHex_TextChanged(object s, TextChangedEventArgs e)
        {
            if (argInspector || actSliders || string.IsNullOrWhiteSpace(InputInspectorColorSecundarioHex.Text)) return;
            try
            {
                Color c = (Color)ColorConverter.ConvertFromString(InputInspectorColorSecundarioHex.Text.Trim().StartsWith("#") ? InputInspectorColorSecundarioHex.Text : "#" + InputInspectorColorSecundarioHex.Text);
                actSliders = true;
                VistaPreviaColorSecundario.Background = new SolidColorBrush(c);

                if (editSecundario && SliderR != null)
                {
                    SliderR.Value = c.R; SliderG.Value = c.G; SliderB.Value = c.B;
                    if (TxtValR != null) TxtValR.Text = c.R.ToString();
                    if (TxtValG != null) TxtValG.Text = c.G.ToString();
                    if (TxtValB != null) TxtValB.Text = c.B.ToString();
                }
                actSliders = false;
                AplicarColorSeleccion(new SolidColorBrush(c), true);
            }
            catch { }
        }

        private void InputInspectorTag_TextChanged(object s, TextChangedEventArgs e)
        {
            if (!argInspector && elementoSeleccionadoActual != null)
            {
                // The tag is written back live. It is what AplicarColorSeleccion checks for
                // "BotonTactil" and what CopiarElemento stores as the name.
                elementoSeleccionadoActual.Tag = InputInspectorTag.Text;
            }
        }

        /// <summary>
        /// Shared by the width, height, X, Y and rotation boxes; comparing the sender picks which
        /// property changes. Text that does not parse is ignored, and lines cannot be edited here.
        /// </summary>
        private void InputDimensiones_TextChanged(object s, TextChangedEventArgs e)
        {
            if (argInspector || actSliders || elementoSeleccionadoActual == null || elementoSeleccionadoActual is Line) return;
            try
            {
                if (s == InputAncho && double.TryParse(InputAncho.Text, out double w)) elementoSeleccionadoActual.Width = w;
                if (s == InputAlto && double.TryParse(InputAlto.Text, out double h)) elementoSeleccionadoActual.Height = h;
                if (s == InputX && double.TryParse(InputX.Text, out double x)) Canvas.SetLeft(elementoSeleccionadoActual, x);
                if (s == InputY && double.TryParse(InputY.Text, out double y)) Canvas.SetTop(elementoSeleccionadoActual, y);

                if (s == InputRotacion && double.TryParse(InputRotacion.Text, out double rot))
                {
                    elementoSeleccionadoActual.RenderTransformOrigin = new Point(0.5, 0.5);
                    // The typed angle replaces the whole transform with a rotation about the
                    // center, the same form that drag-rotation produces.
                    elementoSeleccionadoActual.RenderTransform = new RotateTransform(rot);
                }
                ActualizarMarcoSeleccion();
            }
            catch { }
        }

        private void MenuLimpiarLienzo_Click(object s, RoutedEventArgs e)
        {
            // Clearing removes the selection frame too, so it is added back as the only child
            // before the selection is reset.
            LienzoDashboard.Children.Clear();
            LienzoDashboard.Children.Add(MarcoSeleccion);
            elementoSeleccionadoActual = null;
            ActualizarMarcoSeleccion();
            LimpiarInspector();
        }
        private void MenuAlternarCuadricula_Click(object s, RoutedEventArgs e) => CapaCuadriculaGuia.Visibility = CapaCuadriculaGuia.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        /// <summary>
        /// Removing and re-adding puts the element last in Children, so it draws above every other
        /// child, the frame included.
        /// </summary>
        private void BotonTraerAlFrente_Click(object s, RoutedEventArgs e) { if (elementoSeleccionadoActual != null) { LienzoDashboard.Children.Remove(elementoSeleccionadoActual); LienzoDashboard.Children.Add(elementoSeleccionadoActual); ActualizarMarcoSeleccion(); } }
        /// <summary>
        /// Inserting at index 1 keeps whatever sits at index 0 below the element; right after a
        /// canvas clear, that child is MarcoSeleccion. On an empty canvas the Math.Min gives index
        /// 0.
        /// </summary>
        private void BotonEnviarAlFondo_Click(object s, RoutedEventArgs e) { if (elementoSeleccionadoActual != null) { LienzoDashboard.Children.Remove(elementoSeleccionadoActual); LienzoDashboard.Children.Insert(Math.Min(1, LienzoDashboard.Children.Count), elementoSeleccionadoActual); ActualizarMarcoSeleccion(); } }
        /// <summary>
        /// Deleting also clears the selection, hides the frame and empties the inspector, so no
        /// handler keeps editing a detached element.
        /// </summary>
        private void MenuContextualEliminar_Click(object s, RoutedEventArgs e) { if (elementoSeleccionadoActual != null) { LienzoDashboard.Children.Remove(elementoSeleccionadoActual); elementoSeleccionadoActual = null; MarcoSeleccion.Visibility = Visibility.Collapsed; LimpiarInspector(); } }
        private void MenuCentrarHorizontal_Click(object s, RoutedEventArgs e)
        {
            if (elementoSeleccionadoActual != null)
            {
                if (elementoSeleccionadoActual is Line linea)
                {
                    // A line keeps its signed length and is centered on the canvas width. With
                    // X1=10, X2=110 and a width of 800, len is 100, so X1 becomes 350 and X2
                    // becomes 450. Other elements get left=(800−120)/2=340 for a width of 120.
                    double len = linea.X2 - linea.X1;
                    double mid = LienzoDashboard.Width / 2;
                    linea.X1 = mid - (len / 2); linea.X2 = mid + (len / 2);
                }
                else Canvas.SetLeft(elementoSeleccionadoActual, (LienzoDashboard.Width - elementoSeleccionadoActual.Width) / 2);
                ActualizarMarcoSeleccion();
            }
        }
        private void MenuCentrarVertical_Click(object s, RoutedEventArgs e)
        {
            if (elementoSeleccionadoActual != null)
            {
                if (elementoSeleccionadoActual is Line linea)
                {
                    // Same centering along Y, using the canvas height.
                    double len = linea.Y2 - linea.Y1;
                    double mid = LienzoDashboard.Height / 2;
                    linea.Y1 = mid - (len / 2);
                    linea.Y2 = mid + (len / 2);
                }
                else Canvas.SetTop(elementoSeleccionadoActual, (LienzoDashboard.Height - elementoSeleccionadoActual.Height) / 2);
                ActualizarMarcoSeleccion();
            }
        }

        private void InputInspectorTexto_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Only Viewbox-wrapped grids are edited. The target is the first child when there are
            // two or more and it is a TextBlock, otherwise the sole TextBlock child, otherwise the
            // first TextBlock found. Unlike the other inspector handlers, this one does not check
            // argInspector.
            if (elementoSeleccionadoActual is Viewbox vb && vb.Child is Grid g)
            {
                TextBlock tbDest = null;
                if (g.Children.Count >= 2 && g.Children[0] is TextBlock t1) tbDest = t1;
                else if (g.Children.Count == 1 && g.Children[0] is TextBlock t2) tbDest = t2;
                else foreach (UIElement child in g.Children) if (child is TextBlock tb) { tbDest = tb; break; }
                if (tbDest != null) tbDest.Text = InputInspectorTexto.Text;
            }
        }

        private void BtnDuplicar_Click(object s, RoutedEventArgs e)
        {
            if (elementoSeleccionadoActual != null)
            {
                if (elementoSeleccionadoActual is Viewbox vb)
                {
                    try
                    {
                        // A deep clone through a XAML round trip: XamlWriter serializes the whole
                        // visual tree and XamlReader rebuilds it. Handlers attached in code are
                        // not part of that XAML, so the clone gets only what serialization keeps.
                        string xaml = System.Windows.Markup.XamlWriter.Save(vb);
                        Viewbox nuevoVb = (Viewbox)System.Windows.Markup.XamlReader.Load(System.Xml.XmlReader.Create(new StringReader(xaml)));
                        // The clone is offset 20 px right and down so it does not sit exactly over
                        // the original, and it is selected at once.
                        double left = Canvas.GetLeft(vb) + 20, top = Canvas.GetTop(vb) + 20;
                        AddEl(nuevoVb, left, top);
                        SeleccionarElemento(nuevoVb);
                    }
                    catch (Exception ex) { MessageBox.Show($"Error al duplicar el elemento: {ex.Message}", "Error de Clonado", MessageBoxButton.OK, MessageBoxImage.Error); }
                }
            }
        }
    }
}
