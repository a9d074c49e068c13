/*
 * Draws small vector flags by two-letter code and builds race-number plates in a modal dialog with
 * a live preview, inserting the result as a new layer. It also opens a tabbed shape library whose
 * swatches become layers, and saves or reloads whole projects as JSON. The plate dialog keeps its
 * three colours and its last rendered bitmap in locals that the nested functions capture, and
 * every edit re-renders a 960×640 preview that becomes the layer on confirm. Loading a project
 * runs in a fixed order: undo snapshot, simulator, car, painted part, base texture, silhouette
 * colour, tint, paint bitmap and layers, then visuals are rebuilt and a 3D refresh is requested.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Input;

namespace DashboardSimRacing
{
    public partial class VentanaEditorSkins : Window
    {
        /// <summary>
        /// Fills r with a flag chosen by cod, placing every stripe, disc and bar at fractions of
        /// r's width and height so the same code draws correctly at any size. A code that matches
        /// no case, including null, falls to the default three-band pattern. Later draw calls paint
        /// over earlier ones, so within each case the order of calls is the layering.
        /// </summary>
        private static void DibujarBanderaVectorial(DrawingContext dc, string cod, Rect r)
        {
            switch (cod)
            {
                // The whole rectangle is filled first, then a centre band runs from 25% to 75% of
                // the height; for a 40-high r the band starts at y+10 and is 20 tall.
                case "ES":
                    dc.DrawRectangle((Brush)BrushHex("#AA151B"), null, r);
                    dc.DrawRectangle((Brush)BrushHex("#F1BF00"), null, new Rect(r.X, r.Y + r.Height * 0.25, r.Width, r.Height * 0.5));
                    break;
                case "FR":
                    { string[] c0 = new string[3] { "#002395", "#FFFFFF", "#ED2939" }; Rect r8 = r; for (int n = 0; n < c0.Length; n++)
                    {
                        // Each vertical stripe is a third of the width. The extra 0.5 makes it
                        // overlap the next stripe, which closes the seam that antialiasing would
                        // leave between two edges at the same coordinate; a width of 90 gives
                        // stripes at x 0, 30 and 60, each 30.5 wide.
                        double x = r8.Width / 3.0;
                        dc.DrawRectangle((Brush)BrushHex(c0[n]), null, new Rect(r8.X + n * x, r8.Y, x + 0.5, r8.Height));
                    } break; }
                case "IT":
                    { string[] c1 = new string[3] { "#009246", "#FFFFFF", "#CE2B37" }; Rect r7 = r; for (int n = 0; n < c1.Length; n++)
                    {
                        // Same three-vertical-stripe layout as the previous case, with its own
                        // colour list.
                        double x = r7.Width / 3.0;
                        dc.DrawRectangle((Brush)BrushHex(c1[n]), null, new Rect(r7.X + n * x, r7.Y, x + 0.5, r7.Height));
                    } break; }
                case "DE":
                    { string[] c2 = new string[3] { "#000000", "#DD0000", "#FFCE00" }; Rect r9 = r; for (int n = 0; n < c2.Length; n++)
                    {
                        // Horizontal variant of the stripe loop: each band is a third of the
                        // height and is drawn 0.5 taller, so it overlaps the band below it.
                        double h = r9.Height / 3.0;
                        dc.DrawRectangle((Brush)BrushHex(c2[n]), null, new Rect(r9.X, r9.Y + n * h, r9.Width, h + 0.5));
                    } break; }
                case "BE":
                    { string[] c3 = new string[3] { "#000000", "#FAE042", "#ED2939" }; Rect r6 = r; for (int n = 0; n < c3.Length; n++)
                    {
                        // Same three-vertical-stripe layout, with its own colour list.
                        double x = r6.Width / 3.0;
                        dc.DrawRectangle((Brush)BrushHex(c3[n]), null, new Rect(r6.X + n * x, r6.Y, x + 0.5, r6.Height));
                    } break; }
                case "NL":
                    { string[] c5 = new string[3] { "#AE1C28", "#FFFFFF", "#21468B" }; Rect r2 = r; for (int n = 0; n < c5.Length; n++)
                    {
                        // Same three-horizontal-band layout, with its own colour list.
                        double h = r2.Height / 3.0;
                        dc.DrawRectangle((Brush)BrushHex(c5[n]), null, new Rect(r2.X, r2.Y + n * h, r2.Width, h + 0.5));
                    } break; }
                // The outer two bands share one colour. A disc with a radius of 12% of the height
                // is drawn after the loop, so it sits on top of the centre band.
                case "AR":
                    { string[] c9 = new string[3] { "#74ACDF", "#FFFFFF", "#74ACDF" }; Rect r5 = r; for (int n = 0; n < c9.Length; n++)
                    {
                        double h = r5.Height / 3.0;
                        dc.DrawRectangle((Brush)BrushHex(c9[n]), null, new Rect(r5.X, r5.Y + n * h, r5.Width, h + 0.5));
                    } dc.DrawEllipse((Brush)BrushHex("#F6B40E"), null, new Point(r5.X + r5.Width * 0.5, r5.Y + r5.Height * 0.5), r5.Height * 0.12, r5.Height * 0.12); break; }
                // Three vertical stripes, then a centred disc with a radius of 11% of the height,
                // drawn last so it covers part of the middle stripe.
                case "MX":
                    { string[] c6 = new string[3] { "#006847", "#FFFFFF", "#CE1126" }; Rect r3 = r; for (int n = 0; n < c6.Length; n++)
                    {
                        double x = r3.Width / 3.0;
                        dc.DrawRectangle((Brush)BrushHex(c6[n]), null, new Rect(r3.X + n * x, r3.Y, x + 0.5, r3.Height));
                    } dc.DrawEllipse((Brush)BrushHex("#8B5A2B"), null, new Point(r3.X + r3.Width * 0.5, r3.Y + r3.Height * 0.5), r3.Height * 0.11, r3.Height * 0.11); break; }
                // The full fill comes first, then the left 40% is painted over. The disc, with a
                // radius of 18% of the height, is centred on that 40% boundary, so it straddles
                // both fields.
                case "PT":
                    dc.DrawRectangle((Brush)BrushHex("#FF0000"), null, r);
                    dc.DrawRectangle((Brush)BrushHex("#006600"), null, new Rect(r.X, r.Y, r.Width * 0.40, r.Height));
                    dc.DrawEllipse((Brush)BrushHex("#FFCC00"), null, new Point(r.X + r.Width * 0.40, r.Y + r.Height * 0.5), r.Height * 0.18, r.Height * 0.18);
                    break;
                // White field with one centred disc whose radius is 28% of the height, so it
                // scales with the height rather than the width.
                case "JP":
                    dc.DrawRectangle((Brush)Brushes.White, null, r);
                    dc.DrawEllipse((Brush)BrushHex("#BC002D"), null, new Point(r.X + r.Width * 0.5, r.Y + r.Height * 0.5), r.Height * 0.28, r.Height * 0.28);
                    break;
                // A diamond is filled over the field with its four corners 12% in from each edge,
                // then a central disc with a radius of 20% of the height is drawn over the
                // diamond.
                case "BR":
                    dc.DrawRectangle((Brush)BrushHex("#009C3B"), null, r);
                    StreamGeometry gRo = new StreamGeometry();
                    // Disposing the context at the end of the using block finishes the geometry,
                    // so it is only drawn after this block closes.
                    using (StreamGeometryContext geo = gRo.Open())
                    {
                        geo.BeginFigure(new Point(r.X + r.Width * 0.5, r.Y + r.Height * 0.12), true, true);
                        geo.LineTo(new Point(r.X + r.Width * 0.88, r.Y + r.Height * 0.5), true, false);
                        geo.LineTo(new Point(r.X + r.Width * 0.5, r.Y + r.Height * 0.88), true, false);
                        geo.LineTo(new Point(r.X + r.Width * 0.12, r.Y + r.Height * 0.5), true, false);
                    }
                    dc.DrawGeometry((Brush)BrushHex("#FFDF00"), null, (Geometry)gRo);
                    dc.DrawEllipse((Brush)BrushHex("#002776"), null, new Point(r.X + r.Width * 0.5, r.Y + r.Height * 0.5), r.Height * 0.20, r.Height * 0.20);
                    break;
                case "CH":
                    // The cross is two overlapping rectangles, both centred: a vertical bar 18%
                    // wide and 60% tall (0.41 + 0.09 = 0.5) and a horizontal bar 44% wide and 24%
                    // tall (0.38 + 0.12 = 0.5).
                    dc.DrawRectangle((Brush)BrushHex("#D52B1E"), null, r);
                    dc.DrawRectangle((Brush)Brushes.White, null, new Rect(r.X + r.Width * 0.41, r.Y + r.Height * 0.20, r.Width * 0.18, r.Height * 0.6));
                    dc.DrawRectangle((Brush)Brushes.White, null, new Rect(r.X + r.Width * 0.28, r.Y + r.Height * 0.38, r.Width * 0.44, r.Height * 0.24));
                    break;
                case "FI":
                    // The horizontal bar covers 36% to 64% of the height. The vertical bar spans
                    // 28% to 46% of the width, which puts it left of centre.
                    dc.DrawRectangle((Brush)Brushes.White, null, r);
                    dc.DrawRectangle((Brush)BrushHex("#003580"), null, new Rect(r.X, r.Y + r.Height * 0.36, r.Width, r.Height * 0.28));
                    dc.DrawRectangle((Brush)BrushHex("#003580"), null, new Rect(r.X + r.Width * 0.28, r.Y, r.Width * 0.18, r.Height));
                    break;
                case "GB":
                    // Drawn back to front: field, wide white diagonals (pen 18% of the height),
                    // narrower coloured diagonals (8%), then a white cross with a coloured cross
                    // inside it. Reordering these calls changes which pieces stay visible.
                    dc.DrawRectangle((Brush)BrushHex("#012169"), null, r);
                    dc.DrawLine(new Pen((Brush)Brushes.White, r.Height * 0.18), r.TopLeft, r.BottomRight);
                    dc.DrawLine(new Pen((Brush)Brushes.White, r.Height * 0.18), r.BottomLeft, r.TopRight);
                    dc.DrawLine(new Pen((Brush)BrushHex("#C8102E"), r.Height * 0.08), r.TopLeft, r.BottomRight);
                    dc.DrawLine(new Pen((Brush)BrushHex("#C8102E"), r.Height * 0.08), r.BottomLeft, r.TopRight);
                    // White cross 30% of the height and 20% of the width; the coloured cross
                    // inside is 18% and 12%, and both are centred (0.41 + 0.09 = 0.5, 0.44 + 0.06
                    // = 0.5).
                    dc.DrawRectangle((Brush)Brushes.White, null, new Rect(r.X, r.Y + r.Height * 0.35, r.Width, r.Height * 0.3));
                    dc.DrawRectangle((Brush)Brushes.White, null, new Rect(r.X + r.Width * 0.4, r.Y, r.Width * 0.2, r.Height));
                    dc.DrawRectangle((Brush)BrushHex("#C8102E"), null, new Rect(r.X, r.Y + r.Height * 0.41, r.Width, r.Height * 0.18));
                    dc.DrawRectangle((Brush)BrushHex("#C8102E"), null, new Rect(r.X + r.Width * 0.44, r.Y, r.Width * 0.12, r.Height));
                    break;
                case "US":
                    // Seven equal stripes that alternate by index parity. Index 0 and index 6 are
                    // both even, so the top and bottom stripes share the first colour; a height of
                    // 70 gives stripes 10 tall, each drawn 10.5 tall so it overlaps the next.
                    double s = r.Height / 7.0;
                    for (int i = 0; i < 7; i++)
                    {
                        dc.DrawRectangle((Brush)BrushHex((i % 2 == 0) ? "#B22234" : "#FFFFFF"), null, new Rect(r.X, r.Y + i * s, r.Width, s + 0.5));
                    }
                    // The canton covers the top-left 44% of the width and 56% of the height, and
                    // is drawn after the stripes so it hides them there.
                    dc.DrawRectangle((Brush)BrushHex("#3C3B6E"), null, new Rect(r.X, r.Y, r.Width * 0.44, r.Height * 0.56));
                    break;
                default:
                    // Fallback for any unknown code: three horizontal bands whose outer two share
                    // a colour.
                    string[] c11 = new string[3] { "#1E293B", "#38BDF8", "#1E293B" };
                    Rect r4 = r;
                    for (int n = 0; n < c11.Length; n++)
                    {
                        double h = r4.Height / 3.0;
                        dc.DrawRectangle((Brush)BrushHex(c11[n]), null, new Rect(r4.X, r4.Y + n * h, r4.Width, h + 0.5));
                    }
                    break;
            }
        }

        /// <summary>
        /// Opens a modal dialog with number and driver fields, a style combo, three colour buttons
        /// and a live preview. When the confirm button closes it, the most recent preview bitmap is
        /// inserted as a new layer; closing it any other way inserts nothing.
        /// </summary>
        private void BtnAnadirDorsal_Click(object sender, RoutedEventArgs e)
        {
            Window dlg = CrearDialogoOscuro(T("BTN_ANADIR_DORSAL"), 520, 630);
            StackPanel panel = new StackPanel { Margin = new Thickness(16) };
            // Starting values give the first preview, rendered before the dialog opens, a number
            // and a driver name to show.
            TextBox txtNum = CrearCampoTexto(panel, T("DORSAL_NUMERO:"), "47");
            TextBox txtPiloto = CrearCampoTexto(panel, T("DORSAL_PILOTO:"), "D. RACING");
            panel.Children.Add(new TextBlock { Text = T("DORSAL_ESTILO:"), Foreground = (Brush)BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 6, 0, 4) });
            ComboBox cmbEstilo = new ComboBox { Height = 30, Background = (Brush)BrushHex("#E2E8F0"), Foreground = (Brush)BrushHex("#0F172A") };
            // These strings double as the case labels in ActualizarPrevisualizacion. A name here
            // with no matching case draws only the dark backdrop, with no plate and no number.
            foreach (string op in new string[] { "GT3 Moderno", "WEC / Hypercar", "Resistencia / Endurance", "Rally Puerta", "WRC Moderno", "Círculo Clásico", "Óvalo / Retro", "FIA Blanco Clásico", "Neón Nocturno", "Touring / TCR", "Drift Estilo", "Solo Número (Sin Placa)" })
            {
                cmbEstilo.Items.Add(op);
            }
            // This selection is made before the SelectionChanged handler is attached below, so it
            // does not trigger a render by itself.
            cmbEstilo.SelectedIndex = 0;
            panel.Children.Add(cmbEstilo);

            // The plate colours are plain locals captured by the preview function and by the
            // setter lambdas handed to the colour buttons. A change shows only on the next
            // ActualizarPrevisualizacion call. The band colour starts from the editor's active
            // colour.
            Color colFondo = Colors.White, colBanda = colorActivo, colNum = Color.FromRgb(15, 23, 42);
            // The eight quick swatches are shared by all three colour pickers.
            Color[] paletaRapida = new Color[] {
                Colors.White,
                Color.FromRgb(15, 23, 42),
                Color.FromRgb(239, 68, 68),
                Color.FromRgb(245, 158, 11),
                Color.FromRgb(34, 197, 94),
                Color.FromRgb(59, 130, 246),
                Color.FromRgb(168, 85, 247),
                Color.FromRgb(236, 72, 153)
            };

            // Uniform stretch scales the 960×640 render down to the 175-unit height and keeps its
            // 3:2 ratio, so the shown width is about 262.
            Image imgPrev = new Image { Height = 175, Stretch = Stretch.Uniform, Margin = new Thickness(8) };

            // Holds the bitmap from the latest render. It stays null only until the explicit first
            // render further down, and the insert step checks for null before use.
            RenderTargetBitmap ultimoRender = null;

            // Renders the plate from the current text, style and colours into a 960×640
            // DrawingVisual and rasterises it at 96 DPI. The new bitmap goes to both the preview
            // and ultimoRender, so the inserted layer is exactly the image last shown.
            void ActualizarPrevisualizacion()
            {
                string num = txtNum.Text.Trim();
                // The driver name is trimmed and upper-cased; when it ends up empty, every style
                // that draws a name line skips it.
                string piloto = txtPiloto.Text.Trim().ToUpper();
                // Falls back to the first style when nothing is selected.
                string estilo = cmbEstilo.SelectedItem?.ToString() ?? "GT3 Moderno";

                DrawingVisual dv = new DrawingVisual();
                using (DrawingContext dc = dv.RenderOpen())
                {
                    // The dark backdrop covers the whole canvas first. Styles that draw no plate
                    // leave it visible behind the number.
                    dc.DrawRectangle((Brush)BrushHex("#1E293B"), null, new Rect(0, 0, 960, 640));

                    // Each chosen colour is turned into a hex string and back into a brush through
                    // ColorToHex and BrushHex before drawing.
                    SolidColorBrush brushFondo = (SolidColorBrush)BrushHex(ColorToHex(colFondo));
                    SolidColorBrush brushBanda = (SolidColorBrush)BrushHex(ColorToHex(colBanda));
                    SolidColorBrush brushNum = (SolidColorBrush)BrushHex(ColorToHex(colNum));

                    // All three typefaces are requested by family name; the number uses the first,
                    // and the driver line uses one of the other two depending on the style.
                    Typeface tfUltra = new Typeface(new FontFamily("Impact"), FontStyles.Normal, FontWeights.Heavy, FontStretches.Normal);
                    Typeface tfArial = new Typeface(new FontFamily("Arial"), FontStyles.Normal, FontWeights.ExtraBold, FontStretches.Normal);
                    Typeface tfArialNarrow = new Typeface(new FontFamily("Arial Narrow"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

                    switch (estilo)
                    {
                        case "GT3 Moderno":
                            {
                                // Six-sided plate: the top edge stops 45 short of the right, a
                                // slanted cut runs down to 90 above the bottom-right corner, and a
                                // matching cut runs from (0, 90) up to (11, 0) at the top-left.
                                // The 22-wide pen is centred on the outline, so the half lying
                                // past the 960×640 edges is not in the bitmap.
                                double rr = 11.0;
                                Rect r = new Rect(0, 0, 960, 640);
                                StreamGeometry shape = new StreamGeometry();
                                using (StreamGeometryContext ctx = shape.Open())
                                {
                                    ctx.BeginFigure(new Point(rr, 0), true, true);
                                    ctx.LineTo(new Point(r.Width - 45, 0), true, false);
                                    ctx.LineTo(new Point(r.Width, r.Height - 90), true, false);
                                    ctx.LineTo(new Point(r.Width - rr, r.Height), true, false);
                                    ctx.LineTo(new Point(rr, r.Height), true, false);
                                    ctx.LineTo(new Point(0, 90), true, false);
                                }
                                dc.DrawGeometry(brushFondo, new Pen(brushBanda, 22), shape);
                                // MaxTextHeight caps the layout box at 360 for a 320-size font.
                                // The number is placed at a fixed left position, not centred, so
                                // extra digits extend to the right.
                                FormattedText fNum = new FormattedText(num, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfUltra, 320, brushNum, 1.0) { MaxTextHeight = 360, TextAlignment = TextAlignment.Left, Trimming = TextTrimming.None };
                                dc.DrawText(fNum, new Point(40, 55));
                                if (!string.IsNullOrEmpty(piloto))
                                {
                                    FormattedText fPil = new FormattedText(piloto, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfArialNarrow, 65, brushNum, 1.0);
                                    // The driver line is drawn through DrawSpacedText, which
                                    // receives both the formatted text and the raw string, a start
                                    // point and a spacing value of 16.
                                    DrawSpacedText(dc, fPil, piloto, new Point(48, 435), 16.0);
                                }
                                break;
                            }
                        case "WEC / Hypercar":
                            {
                                // Full plate with 40-high bands across the top and bottom. The
                                // number's x is 480 − 120 = 360, a fixed offset that is not
                                // measured from the text width, so longer numbers reach further
                                // right.
                                Rect r = new Rect(0, 0, 960, 640);
                                dc.DrawRectangle(brushFondo, null, r);
                                dc.DrawRectangle(brushBanda, null, new Rect(0, 0, r.Width, 40));
                                dc.DrawRectangle(brushBanda, null, new Rect(0, r.Height - 40, r.Width, 40));
                                FormattedText fNum = new FormattedText(num, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfUltra, 240, brushNum, 1.0) { MaxTextHeight = 300 };
                                dc.DrawText(fNum, new Point(r.Width / 2 - 120, 70));
                                if (!string.IsNullOrEmpty(piloto))
                                {
                                    FormattedText fPil = new FormattedText(piloto, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfArial, 42, brushNum, 1.0);
                                    DrawSpacedText(dc, fPil, piloto, new Point(32, 508), 12.0);
                                }
                                break;
                            }
                        case "Resistencia / Endurance":
                            {
                                // Same layout as the previous style but with 75-high bands, a
                                // smaller 210-size number at x 480 − 105 = 375, and the name lower
                                // on the plate.
                                Rect r = new Rect(0, 0, 960, 640);
                                dc.DrawRectangle(brushFondo, null, r);
                                dc.DrawRectangle(brushBanda, null, new Rect(0, 0, r.Width, 75));
                                dc.DrawRectangle(brushBanda, null, new Rect(0, r.Height - 75, r.Width, 75));
                                FormattedText fNum = new FormattedText(num, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfUltra, 210, brushNum, 1.0) { MaxTextHeight = 280 };
                                dc.DrawText(fNum, new Point(r.Width / 2 - 105, 95));
                                if (!string.IsNullOrEmpty(piloto))
                                {
                                    FormattedText fPil = new FormattedText(piloto, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfArial, 38, brushNum, 1.0);
                                    DrawSpacedText(dc, fPil, piloto, new Point(30, 495), 11.0);
                                }
                                break;
                            }
                        case "Rally Puerta":
                            {
                                // Plain plate with no border and no name line.
                                dc.DrawRectangle(brushFondo, null, new Rect(0, 0, 960, 640));
                                // The font size depends on length: "123" draws at 240 while "47"
                                // draws at 285, so three or more characters fit the same space.
                                double fSize = num.Length >= 3 ? 240 : 285;
                                FormattedText fNum = new FormattedText(num, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfUltra, fSize, brushNum, 1.0) { MaxTextHeight = 320 };
                                dc.DrawText(fNum, new Point(45, 45));
                                break;
                            }
                        case "WRC Moderno":
                            {
                                Rect r = new Rect(0, 0, 960, 640);
                                // A single horizontal bar: a 62-wide pen centred on y = 640 − 135
                                // = 505, covering roughly y 474 to 536 across the full width.
                                dc.DrawRectangle(brushFondo, null, r);
                                dc.DrawLine(new Pen(brushBanda, 62), new Point(0, r.Height - 135), new Point(r.Width, r.Height - 135));
                                // In this style the number is drawn with the band brush, not the
                                // number brush.
                                FormattedText fNum = new FormattedText(num, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfUltra, 210, brushBanda, 1.0) { MaxTextHeight = 280 };
                                dc.DrawText(fNum, new Point(45, 85));
                                if (!string.IsNullOrEmpty(piloto))
                                {
                                    FormattedText fPil = new FormattedText(piloto, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfArialNarrow, 38, brushNum, 1.0);
                                    DrawSpacedText(dc, fPil, piloto, new Point(48, 465), 10.0);
                                }
                                break;
                            }
                        case "Círculo Clásico":
                            {
                                dc.DrawRectangle(brushFondo, null, new Rect(0, 0, 960, 640));
                                // The ring has radius 270 around the canvas centre with a 26-wide
                                // pen, so its outer edge reaches 283 from the centre and fits
                                // inside the 640 height (320 + 283 = 603).
                                dc.DrawEllipse(brushFondo, new Pen(brushBanda, 26), new Point(480, 320), 270, 270);
                                FormattedText fOne = new FormattedText(num, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfUltra, 180, brushNum, 1.0) { MaxTextHeight = 260 };
                                // The x is centred from the measured text width and then moved 52
                                // left; the y is fixed at 260.
                                dc.DrawText(fOne, new Point(480 - fOne.Width / 2 - 52, 320 - 60));
                                break;
                            }
                        case "Óvalo / Retro":
                            {
                                dc.DrawRectangle(brushFondo, null, new Rect(0, 0, 960, 640));
                                StreamGeometry ova = new StreamGeometry();
                                using (StreamGeometryContext ctx = ova.Open())
                                {
                                    // Two large counter-clockwise arcs with radii 378×230 run
                                    // between (102, 320) and (858, 320). Those points are 378
                                    // either side of x 480, so the two halves join into one full
                                    // ellipse.
                                    ctx.BeginFigure(new Point(102, 320), false, true);
                                    ctx.ArcTo(new Point(858, 320), new Size(378, 230), 0, true, SweepDirection.Counterclockwise, true, false);
                                    ctx.ArcTo(new Point(102, 320), new Size(378, 230), 0, true, SweepDirection.Counterclockwise, true, false);
                                }
                                dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(255, 107, 0)), new Pen(brushBanda, 20), ova);
                                FormattedText fNum = new FormattedText(num, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfUltra, 155, Brushes.White, 1.0) { MaxTextHeight = 240 };
                                // The number is white whatever colours are chosen, and is centred
                                // on both axes from its measured width and height.
                                dc.DrawText(fNum, new Point(480 - fNum.Width / 2, 320 - fNum.Height / 2));
                                break;
                            }
                        case "FIA Blanco Clásico":
                            {
                                // This style ignores the chosen background and uses a fixed light
                                // fill.
                                dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(248, 250, 252)), null, new Rect(0, 0, 960, 640));
                                // The border rectangle is inset 17 and stroked with a 34-wide
                                // centred pen, so its outer edge lands exactly on the canvas edge:
                                // 17 − 17 = 0 and 17 + 926 + 17 = 960, and likewise 17 + 606 + 17
                                // = 640.
                                dc.DrawRectangle(null, new Pen(brushBanda, 34), new Rect(17, 17, 926, 606));
                                FormattedText fNum = new FormattedText(num, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfUltra, 225, brushNum, 1.0) { MaxTextHeight = 310 };
                                dc.DrawText(fNum, new Point(52, 78));
                                if (!string.IsNullOrEmpty(piloto))
                                {
                                    FormattedText fPil = new FormattedText(piloto, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfArialNarrow, 50, brushNum, 1.0);
                                    DrawSpacedText(dc, fPil, piloto, new Point(35, 505), 12.0);
                                }
                                break;
                            }
                        case "Neón Nocturno":
                            {
                                dc.DrawRectangle(brushFondo, null, new Rect(0, 0, 960, 640));
                                // A semi-transparent grid with lines every 40 units: 24 vertical
                                // lines (x 0 to 920) and 16 horizontal lines (y 0 to 600), drawn
                                // over the background and under the number.
                                for (int i = 0; i < 960; i += 40) dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(130, 34, 211, 238)), 1.5), new Point(i, 0), new Point(i, 640));
                                for (int i = 0; i < 640; i += 40) dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(130, 34, 211, 238)), 1.5), new Point(0, i), new Point(960, i));
                                // Same length rule as the rally style: 245 for three or more
                                // characters, 300 otherwise. The number uses the band brush.
                                double fSize = num.Length >= 3 ? 245 : 300;
                                FormattedText fNum = new FormattedText(num, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfUltra, fSize, brushBanda, 1.0) { MaxTextHeight = 345 };
                                dc.DrawText(fNum, new Point(40, 45));
                                break;
                            }
                        case "Touring / TCR":
                            {
                                dc.DrawRectangle(brushFondo, null, new Rect(0, 0, 960, 640));
                                // Thin 30-high strips at the top (0–30) and bottom (610–640), with
                                // a large 285-size number between them.
                                dc.DrawRectangle(brushBanda, null, new Rect(0, 0, 960, 30));
                                dc.DrawRectangle(brushBanda, null, new Rect(0, 610, 960, 30));
                                FormattedText fNum = new FormattedText(num, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfUltra, 285, brushNum, 1.0) { MaxTextHeight = 380 };
                                dc.DrawText(fNum, new Point(42, 95));
                                if (!string.IsNullOrEmpty(piloto))
                                {
                                    FormattedText fPil = new FormattedText(piloto, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfArialNarrow, 38, brushNum, 1.0);
                                    DrawSpacedText(dc, fPil, piloto, new Point(40, 495), 11.0);
                                }
                                break;
                            }
                        case "Drift Estilo":
                            {
                                Rect r = new Rect(0, 0, 960, 640);
                                dc.DrawRectangle(brushFondo, null, r);
                                // Vertical side bars 75 wide at both edges (885 + 75 = 960). The
                                // number and name start near x 165 so they clear the left bar.
                                dc.DrawRectangle(brushBanda, null, new Rect(0, 0, 75, r.Height));
                                dc.DrawRectangle(brushBanda, null, new Rect(885, 0, 75, r.Height));
                                FormattedText fNum = new FormattedText(num, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfUltra, 245, brushNum, 1.0) { MaxTextHeight = 320 };
                                dc.DrawText(fNum, new Point(165, 75));
                                if (!string.IsNullOrEmpty(piloto))
                                {
                                    FormattedText fPil = new FormattedText(piloto, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfArialNarrow, 52, brushNum, 1.0);
                                    DrawSpacedText(dc, fPil, piloto, new Point(168, 485), 14.0);
                                }
                                break;
                            }
                        case "Solo Número (Sin Placa)":
                            {
                                // No plate is drawn: only the number, on the dark backdrop. It is
                                // centred from its measured width then moved 45 left, with its y
                                // fixed at 240.
                                FormattedText fNum = new FormattedText(num, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tfUltra, 270, brushNum, 1.0) { MaxTextHeight = 350 };
                                dc.DrawText(fNum, new Point(480 - fNum.Width / 2 - 45, 320 - 80));
                                break;
                            }
                    }
                }
                // A new bitmap is made on every render instead of reusing one, so a bitmap already
                // handed out is never redrawn in place. Pbgra32 keeps the alpha channel with
                // premultiplied colours.
                ultimoRender = new RenderTargetBitmap(960, 640, 96, 96, PixelFormats.Pbgra32);
                ultimoRender.Render(dv);
                imgPrev.Source = ultimoRender;
            }

            // Builds one colour button for a dialog colour. Picking a quick swatch or a named
            // colour passes it to setCol, closes the picker and re-renders the preview, in that
            // order, so the preview always reflects the new value.
            Button btnSeleccionarColor(string titulo, Func<Color> getCol, Action<Color> setCol)
            {
                Button btnCol = new Button
                {
                    Content = "🎨 " + titulo,
                    Height = 28,
                    FontSize = 10.5,
                    Background = (Brush)BrushHex("#0F172A"),
                    Foreground = (Brush)BrushHex("#38BDF8"),
                    BorderBrush = (Brush)BrushHex("#334155"),
                    BorderThickness = new Thickness(1),
                    Cursor = Cursors.Hand,
                    Margin = new Thickness(2)
                };
                btnCol.Click += (s, ev) =>
                {
                    // A fresh picker window and its contents are built on every click, so nothing
                    // from a previous opening is reused.
                    Window dlgP = CrearDialogoOscuro("Paleta Premium — " + titulo, 360, 440);
                    StackPanel spP = new StackPanel { Margin = new Thickness(12) };

                    WrapPanel wrpFav = new WrapPanel { Margin = new Thickness(0, 0, 0, 12) };
                    // Each swatch's handler captures its own pc, because a foreach variable is a
                    // new variable on every pass.
                    foreach (Color pc in paletaRapida)
                    {
                        Border swatch = new Border
                        {
                            Width = 36,
                            Height = 26,
                            Background = new SolidColorBrush(pc),
                            BorderBrush = (Brush)BrushHex("#475569"),
                            BorderThickness = new Thickness(1),
                            Margin = new Thickness(3),
                            CornerRadius = new CornerRadius(3),
                            Cursor = Cursors.Hand
                        };
                        swatch.MouseLeftButtonDown += (se, args) => { setCol(pc); dlgP.Close(); ActualizarPrevisualizacion(); };
                        wrpFav.Children.Add(swatch);
                    }
                    spP.Children.Add(wrpFav);

                    ListBox lstPanel = new ListBox { Height = 280, Background = (Brush)BrushHex("#1E293B"), Foreground = (Brush)BrushHex("#E2E8F0"), BorderBrush = (Brush)BrushHex("#334155") };
                    // Every public static property of Colors is read by reflection into a list
                    // entry: a horizontal panel with a sample rectangle first and the property
                    // name second.
                    foreach (PropertyInfo p in typeof(Colors).GetProperties(BindingFlags.Public | BindingFlags.Static))
                    {
                        Color cmc = (Color)p.GetValue(null);
                        System.Windows.Shapes.Rectangle rect = new System.Windows.Shapes.Rectangle { Width = 22, Height = 14, Fill = new SolidColorBrush(cmc), Margin = new Thickness(2, 0, 10, 0) };
                        lstPanel.Items.Add(new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Children = { rect, new TextBlock { Text = p.Name, Foreground = (Brush)BrushHex("#DDD") } } });
                    }
                    lstPanel.SelectionChanged += (se, eea) =>
                    {
                        // The colour is found again by name from the entry's second child, so this
                        // depends on the rectangle-then-TextBlock order built above.
                        if (lstPanel.SelectedItem is StackPanel sp && sp.Children[1] is TextBlock tb)
                        {
                            string name = tb.Text;
                            Color cmc = (Color)typeof(Colors).GetProperty(name).GetValue(null);
                            setCol(cmc);
                            dlgP.Close();
                            ActualizarPrevisualizacion();
                        }
                    };
                    spP.Children.Add(lstPanel);
                    dlgP.Content = spP;
                    // ShowDialog blocks here until a colour is picked or the picker is closed;
                    // closing without a pick leaves the colour unchanged.
                    dlgP.ShowDialog();
                };
                return btnCol;
            }

            UniformGrid grid = new UniformGrid { Columns = 3, Margin = new Thickness(0, 10, 0, 0) };
            // The getter and setter lambdas close over the same colFondo, colBanda and colNum
            // locals that the preview reads.
            Button btnFondo = btnSeleccionarColor(L("Fondo", "Background", "Fond", "Sfondo", "Hintergrund"), () => colFondo, (c) => colFondo = c);
            Button btnBanda = btnSeleccionarColor(L("Banda/Borde", "Accent/Border", "Bordure", "Bordo", "Rand"), () => colBanda, (c) => colBanda = c);
            Button btnNum = btnSeleccionarColor(L("Número", "Number", "Numéro", "Numero", "Nummer"), () => colNum, (c) => colNum = c);

            // These margins replace the one set inside btnSeleccionarColor, so the three buttons
            // sit evenly in the three-column grid.
            btnFondo.Margin = new Thickness(0, 0, 4, 0);
            btnBanda.Margin = new Thickness(2, 0, 2, 0);
            btnNum.Margin = new Thickness(4, 0, 0, 0);

            grid.Children.Add(btnFondo);
            grid.Children.Add(btnBanda);
            grid.Children.Add(btnNum);
            panel.Children.Add(grid);

            Border preview = new Border
            {
                Background = (Brush)BrushHex("#090E1A"),
                BorderBrush = (Brush)BrushHex("#334155"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(0, 10, 0, 12),
                Child = imgPrev
            };
            panel.Children.Add(preview);

            // Change handlers are attached only once every control exists, and one explicit render
            // follows. That render sets ultimoRender before the dialog is shown.
            txtNum.TextChanged += (s, ev) => ActualizarPrevisualizacion();
            txtPiloto.TextChanged += (s, ev) => ActualizarPrevisualizacion();
            cmbEstilo.SelectionChanged += (s, ev) => ActualizarPrevisualizacion();
            ActualizarPrevisualizacion();

            Button btn = new Button { 
                Content = "✔ " + T("BTN_INSERTAR_LIENZO"), 
                Height = 34, 
                Background = BrushHex("#10B981"), 
                Foreground = BrushHex("#0F172A"), 
                FontWeight = FontWeights.Bold, 
                BorderThickness = new Thickness(0), 
                Cursor = Cursors.Hand 
            };
            // Setting DialogResult on a modal window closes it and makes ShowDialog return true;
            // this is the only path that inserts a layer.
            btn.Click += (s, ev) => dlg.DialogResult = true;
            panel.Children.Add(btn);

            dlg.Content = panel;
            if (dlg.ShowDialog().GetValueOrDefault() && ultimoRender != null)
            {
                // The layer name uses the untrimmed number text and the style, for example "#47
                // (GT3 Moderno)".
                InsertarNuevaCapaVinilo(ultimoRender, $"#{txtNum.Text} ({cmbEstilo.SelectedItem})");
            }
        }

        /// <summary>
        /// Opens a tabbed library: two tabs filter the built-in shape items by category, and a
        /// third lists the user's own vinyls. Clicking a built-in swatch closes the dialog and
        /// inserts that shape, rendered at 300×300, as a new layer.
        /// </summary>
        private void BtnBibliotecaRacing_Click(object sender, RoutedEventArgs e)
        {
            Window dlg = CrearDialogoOscuro(T("BIB_TITULO"), 860, 590);
            var catalogo = EditorSkinsBiblioteca.ObtenerCatalogo();

            Color colorSec = ColorContrasteBiblioteca();

            // Builds one tab from the items whose Categoria contains the given text; Contains is a
            // substring match, so any category that contains the word is included.
            TabItem CrearPestanaBiblioteca(string titulo, string categoria)
            {
                WrapPanel wrap = new WrapPanel { Margin = new Thickness(8) };
                foreach (ViniloBibliotecaItem it in EditorSkinsBiblioteca.ObtenerCatalogo().Where(x => x.Categoria.Contains(categoria)))
                {
                    // Every item is drawn in the contrast colour chosen above.
                    Color colorUse = colorSec;
                    // Each swatch shows the item's path inside a Viewbox, scaled uniformly to fit,
                    // with the item name as tooltip.
                    Border shapeSw = new Border
                    {
                        Width = 58,
                        Height = 58,
                        Background = new SolidColorBrush(Color.FromArgb(35, 52, 211, 153)),
                        BorderBrush = (Brush)BrushHex("#34D399"),
                        BorderThickness = new Thickness(1.5),
                        Margin = new Thickness(3),
                        CornerRadius = new CornerRadius(3),
                        Cursor = Cursors.Hand,
                        ToolTip = it.Nombre,
                        Child = new Viewbox
                        {
                            Child = new System.Windows.Shapes.Path
                            {
                                Data = RutasFormasBiblioteca.ObtenerRuta(it.Id),
                                Fill = new SolidColorBrush(colorUse),
                                Stretch = Stretch.Uniform,
                                Width = 44,
                                Height = 44,
                                Margin = new Thickness(3)
                            }
                        }
                    };
                    shapeSw.MouseLeftButtonDown += (se, args) =>
                    {
                        // The library closes before the shape is rendered and inserted. A fresh
                        // geometry is fetched by id rather than taken from the swatch's path, and
                        // a null render result inserts nothing.
                        dlg.Close();
                        GeometryGroup geoGrupo = RutasFormasBiblioteca.ObtenerRuta(it.Id);
                        RenderTargetBitmap rtbShape = GenerarImagenFormaBiblioteca(geoGrupo, colorUse, 300, 300);
                        if (rtbShape != null)
                        {
                            InsertarNuevaCapaVinilo(rtbShape, it.Nombre);
                        }
                    };
                    wrap.Children.Add(shapeSw);
                }
                return new TabItem { Header = titulo, Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = wrap } };
            }

            TabControl tabs = new TabControl { Margin = new Thickness(12), Background = BrushHex("#0F172A"), BorderBrush = BrushHex("#334155") };
            tabs.Items.Add(CrearPestanaBiblioteca(T("TAB_FORMAS_RACING"), "Formas"));
            tabs.Items.Add(CrearPestanaBiblioteca(T("TAB_TECNICOS"), "Tecnicos"));

            WrapPanel wrapPropios = new WrapPanel { Margin = new Thickness(8) };
            // The own-vinyls tab gets its own panel, filled by ActualizarBibliotecaPropios with
            // the same contrast colour.
            ActualizarBibliotecaPropios(wrapPropios, colorSec);
            tabs.Items.Add(new TabItem { Header = T("TAB_MIS_VINILOS"), Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = wrapPropios } });

            dlg.Content = tabs;
            dlg.ShowDialog();
        }

        /// <summary>
        /// Picks a colour that contrasts with the active colour: a channel sum above 400, for
        /// example 200 + 150 + 100 = 450, gives the dark colour, while 100 + 100 + 100 = 300
        /// gives white.
        /// </summary>
        private Color ColorContrasteBiblioteca()
        {
            return (colorActivo.R + colorActivo.G + colorActivo.B > 400)
                ? Color.FromRgb(15, 23, 42)
                : Colors.White;
        }

        /// <summary>
        /// Returns without saving unless both licence checks pass. It then asks for a target file,
        /// named by default after the selected car's id or "mi_skin", and writes the whole editor
        /// state to it as one JSON document.
        /// </summary>
        private void BtnGuardarProyecto_Click(object sender, RoutedEventArgs e)
        {
            if (!EditorSkins3D.ExigirLicenciaPro(idiomaActual)) return;
            if (!VerificarLicenciaPro()) return;
            SaveFileDialog dlg = new SaveFileDialog { Title = T("GUARDAR_PROYECTO"), Filter = "FENSAVEX Skin Project (*.dsrskin)|*.dsrskin", FileName = ((ComboCoche.SelectedItem as CocheSimuladorInfo)?.Id ?? "mi_skin") + ".dsrskin" };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;
            try
            {
                // The tint colour and silhouette colour are stored as "#RRGGBB", which drops
                // alpha; the silhouette is an empty string when none is set. The paint bitmap and
                // every layer image are embedded as base64 PNG, and each layer's finish is stored
                // as its integer value.
                ProyectoSkinFENSAVEX proyecto = new ProyectoSkinFENSAVEX
                {
                    Simulador = (int)simuladorActual,
                    CocheId = (ComboCoche.SelectedItem as CocheSimuladorInfo)?.Id ?? "",
                    NombrePiezaKN5 = piezaKN5Actual?.NombreTextura ?? "",
                    RutaTexturaBase = rutaTexturaBaseActual,
                    TinteHex = $"#{tinteColorActual.R:X2}{tinteColorActual.G:X2}{tinteColorActual.B:X2}",
                    TinteOpacidad = tinteOpacidadActual,
                    ColorSiluetaHex = colorSiluetaBaseActual.HasValue ? $"#{colorSiluetaBaseActual.Value.R:X2}{colorSiluetaBaseActual.Value.G:X2}{colorSiluetaBaseActual.Value.B:X2}" : "",
                    PinturaBase64 = BitmapABase64Png(motorPintura.Bitmap),
                    Capas = capas.Select(c => new CapaSerializada { Nombre = c.Nombre, Visible = c.Visible, X = c.X, Y = c.Y, Width = c.Width, Height = c.Height, Escala = c.Escala, Rotacion = c.Rotacion, Inclinacion = c.Inclinacion, Opacidad = c.Opacidad, VoltearH = c.VoltearH, VoltearV = c.VoltearV, ImagenBase64 = BitmapABase64Png(c.Imagen), Acabado = (int)c.Acabado }).ToList()
                };
                // Indented JSON is written over any existing file at that path; any failure while
                // building or writing is shown in a warning box.
                File.WriteAllText(dlg.FileName, JsonSerializer.Serialize(proyecto, new JsonSerializerOptions { WriteIndented = true }));
                TxtEstado.Text = T("GUARDAR_PROYECTO") + ": " + Path.GetFileName(dlg.FileName);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Restores a project file into the editor. Every await sits inside the try, so a failure
        /// in any step after an await still ends in the warning box; steps already applied before
        /// the failure stay applied.
        /// </summary>
        private async void BtnAbrirProyecto_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog { Title = T("ABRIR_PROYECTO"), Filter = "FENSAVEX Skin Project (*.dsrskin)|*.dsrskin" };
            if (!dlg.ShowDialog().GetValueOrDefault()) return;
            try
            {
                // Deserialize returns null for a JSON null document; the method then returns
                // before touching any editor state.
                ProyectoSkinFENSAVEX proyecto = JsonSerializer.Deserialize<ProyectoSkinFENSAVEX>(File.ReadAllText(dlg.FileName));
                if (proyecto == null) return;

                // The undo snapshot is taken before the first change, so the whole load can be
                // undone as one step.
                GuardarEstadoUndo();

                // The stored simulator is clamped into 0..6 before the cast, so a stored 9 becomes
                // 6 and −1 becomes 0.
                SimuladorEditor targetSim = (SimuladorEditor)Math.Clamp(proyecto.Simulador, 0, 6);
                if (targetSim != simuladorActual)
                {
                    // The flag is true only while the combo selection is assigned. The simulator
                    // switch itself is awaited here, which finishes it before the car list is read
                    // below.
                    actualizandoCombosCoche = true;
                    ComboJuego.SelectedIndex = (int)targetSim;
                    actualizandoCombosCoche = false;
                    await CambiarSimuladorAsync(targetSim);
                }

                if (!string.IsNullOrWhiteSpace(proyecto.CocheId))
                {
                    // The car is matched case-insensitively by id among the combo's current items;
                    // with no match the current car stays loaded.
                    IEnumerable<CocheSimuladorInfo> coches = ComboCoche.ItemsSource as IEnumerable<CocheSimuladorInfo>;
                    CocheSimuladorInfo matchCoche = coches?.FirstOrDefault(x => x.Id.Equals(proyecto.CocheId, StringComparison.OrdinalIgnoreCase));
                    if (matchCoche != null)
                    {
                        actualizandoCombosCoche = true;
                        ComboCoche.SelectedItem = matchCoche;
                        actualizandoCombosCoche = false;
                        await CargarCocheActualAsync(matchCoche);
                    }
                }

                // The painted part is restored only for this simulator, and only when a match is
                // found that differs from the current part.
                if (simuladorActual == SimuladorEditor.AssettoCorsa && !string.IsNullOrWhiteSpace(proyecto.NombrePiezaKN5))
                {
                    IEnumerable<PiezaPintableKN5> piezas = ComboPiezaKN5.ItemsSource as IEnumerable<PiezaPintableKN5>;
                    PiezaPintableKN5 matchPieza = piezas?.FirstOrDefault(x => x.NombreTextura.Equals(proyecto.NombrePiezaKN5, StringComparison.OrdinalIgnoreCase));
                    if (matchPieza != null && matchPieza != piezaKN5Actual)
                    {
                        actualizandoCombosCoche = true;
                        ComboPiezaKN5.SelectedItem = matchPieza;
                        // The current part is set directly before awaiting the texture and
                        // silhouette load for it.
                        piezaKN5Actual = matchPieza;
                        actualizandoCombosCoche = false;
                        await CargarTexturaYSiluetaActualAsync();
                    }
                }

                // The base texture is restored only when its saved path still exists. The file is
                // decoded on a worker thread, then scaled to LIENZO_SIZE×LIENZO_SIZE BGRA bytes
                // that replace baseTexturaBytes.
                if (!string.IsNullOrWhiteSpace(proyecto.RutaTexturaBase) && File.Exists(proyecto.RutaTexturaBase))
                {
                    BitmapSource original = await Task.Run(() => CargarImagenDesdeRuta(proyecto.RutaTexturaBase));
                    if (original != null)
                    {
                        rutaTexturaBaseActual = proyecto.RutaTexturaBase;
                        ImagenBaseCoche.Source = original;
                        baseTexturaBytes = ProcesadorVinilos.ConvertirABgra32Escalado(original, LIENZO_SIZE, LIENZO_SIZE);
                    }
                }

                if (!string.IsNullOrWhiteSpace(proyecto.ColorSiluetaHex))
                {
                    // ConvertFromString throws on malformed text, which ends the load in the
                    // warning box with the earlier steps already applied.
                    AplicarColorSiluetaBase((Color)ColorConverter.ConvertFromString(proyecto.ColorSiluetaHex));
                }

                // The saved tint is applied even at zero opacity, so a previous tint does not remain.
                if (!string.IsNullOrWhiteSpace(proyecto.TinteHex))
                {
                    AplicarTinteCarroceria((Color)ColorConverter.ConvertFromString(proyecto.TinteHex), proyecto.TinteOpacidad);
                }

                // Saved paint is scaled to the canvas size and loaded. A project with no paint
                // clears the canvas instead, so the previous project's paint does not remain.
                if (!string.IsNullOrWhiteSpace(proyecto.PinturaBase64))
                {
                    byte[] bytesPintura = ProcesadorVinilos.ConvertirABgra32Escalado(Base64PngABitmap(proyecto.PinturaBase64), LIENZO_SIZE, LIENZO_SIZE);
                    motorPintura.CargarDesdeBytes(bytesPintura);
                }
                else
                {
                    motorPintura.LimpiarTodo();
                }
                // The paint undo cache is dropped because it belongs to the canvas state that
                // existed before the load.
                cachePinturaUndo = null;

                // All existing layers are removed and rebuilt from the file in saved order; a
                // layer whose image decodes to null is left out.
                capas.Clear();
                if (proyecto.Capas != null)
                {
                    foreach (CapaSerializada cs in proyecto.Capas)
                    {
                        BitmapSource img = Base64PngABitmap(cs.ImagenBase64);
                        if (img != null)
                        {
                            capas.Add(new CapaVinilo
                            {
                                Nombre = cs.Nombre, Visible = cs.Visible, X = cs.X, Y = cs.Y, Width = cs.Width, Height = cs.Height, Escala = cs.Escala, Rotacion = cs.Rotacion, Inclinacion = cs.Inclinacion, Opacidad = cs.Opacidad, VoltearH = cs.VoltearH, VoltearV = cs.VoltearV, Imagen = img,
                                Acabado = Enum.IsDefined(typeof(AcabadoCapaPBR), cs.Acabado) ? (AcabadoCapaPBR)cs.Acabado : AcabadoCapaPBR.Mate
                            });
                        }
                    }
                }

                // Visuals are rebuilt only after the layer list is complete. The first layer is
                // then selected, or null when there are no layers, and a 3D refresh is requested.
                OcultarTarjetaGuia();
                ReconstruirVisualesCapas();
                SeleccionarCapa(capas.FirstOrDefault());
                SolicitarActualizacion3DEnVivo();
                TxtEstado.Text = T("ABRIR_PROYECTO") + ": " + Path.GetFileName(dlg.FileName);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }
}
