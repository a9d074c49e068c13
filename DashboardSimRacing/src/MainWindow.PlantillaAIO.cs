/*
 * Builds a ready-made all-in-one dashboard on LienzoDashboard, handles the exit, copy and paste
 * menu items, and picks guide text by the current language. Gen_P_AIO empties the canvas, keeps
 * the selection frame, then lays out three columns of panels through the Fab_ helpers and AddEl,
 * with labels and values placed by absolute coordinates. After some helper calls it reads
 * elementoSeleccionadoActual and resizes or recolours whatever that holds, so it relies on each of
 * those calls leaving the new element there. At the end it clears the selection and hides the
 * frame. The menu handlers only delegate to CopiarElemento and PegarElemento or shut the
 * application down.
 */
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.Xsl;
using System.Xml.XPath;
using Microsoft.Win32;
using Pfim;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        private void Gen_P_AIO()
        {
            // Wraps Fab_Rueda and then restyles the element held in elementoSeleccionadoActual, if
            // it is a Viewbox. It sets the height to 82 and walks only the Canvas that is the
            // first child of the Viewbox's Grid. Rectangles exactly 8 wide turn lime green,
            // 14-point text turns gold and 18-point text turns orange. If the selection is not a
            // Viewbox, or the first child is not a Canvas, the wheel keeps its default look.
            void CrearRuedaCambiada(double rx, double ry, string psi, string tC, string tI, string wear, bool isR, string tagR)
            {
                Fab_Rueda(rx, ry, psi, tC, tI, wear, isR, tagR);
                var vb = elementoSeleccionadoActual as Viewbox;
                if (vb != null)
                {
                    vb.Height = 82;
                    var bg = vb.Child as Grid;
                    if (bg != null && bg.Children.Count > 0)
                    {
                        Canvas c = bg.Children[0] as Canvas;
                        if (c != null)
                        {
                            foreach (UIElement e in c.Children)
                            {
                                var r = e as System.Windows.Shapes.Rectangle;
                                // The match is an exact double comparison, so a rectangle of width
                                // 8.0001 is left unchanged and falls through to the text checks,
                                // which it fails.
                                if (r != null && r.Width == 8) r.Fill = Brushes.LimeGreen;
                                else
                                {
                                    var t14 = e as TextBlock;
                                    if (t14 != null && t14.FontSize == 14) t14.Foreground = Brushes.Gold;
                                    else
                                    {
                                        var t18 = e as TextBlock;
                                        if (t18 != null && t18.FontSize == 18) t18.Foreground = Brushes.Orange;
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Clearing the children also removes MarcoSeleccion, so it is added back at once to
            // keep the selection frame available on the canvas.
            LienzoDashboard.Children.Clear(); LienzoDashboard.Children.Add(MarcoSeleccion);
            Fab_BLed(192, 5, 16, "AIO");
            // Panels stack with 5-px gaps and every column ends at y 470. On the left, 35+45=80
            // gives the next box at 85, 85+50=135 gives 140, 140+210=350 gives 355, and
            // 355+115=470. The middle column spans x 305–495 and the right column spans x 505–790.
            Fab_CM(010d, 035d, 285d, 45d, "", "BTL", null, 8d);
            // Each label and its value share the same x and width, so they stay aligned in a
            // column. The four columns start at x 15, 80, 145 and 215.
            Fab_TXT(015d, 038d, "AIR", "L1", 010d, 060d, 15d, Brushes.Gray, TextAlignment.Center);
            Fab_TXT(015d, 052d, "15°", "V1", 020d, 060d, 25d, Brushes.White, TextAlignment.Center);
            Fab_TXT(080d, 038d, "TRK", "L2", 010d, 060d, 15d, Brushes.Gray, TextAlignment.Center);
            Fab_TXT(080d, 052d, "16°", "V2", 020d, 060d, 25d, Brushes.White, TextAlignment.Center);
            Fab_TXT(145d, 038d, "DIST", "L3", 010d, 065d, 15d, Brushes.Gray, TextAlignment.Center);
            Fab_TXT(145d, 052d, "17%", "V3", 020d, 065d, 25d, Brushes.White, TextAlignment.Center);
            Fab_TXT(215d, 038d, "SYS", "L4", 010d, 075d, 15d, Brushes.Gray, TextAlignment.Center);
            Fab_TXT(215d, 052d, "21:19", "V4", 020d, 075d, 25d, Brushes.White, TextAlignment.Center);
            Fab_CM(010d, 085d, 285d, 050d, "", "BTR", null, 8d);
            Fab_TXT(015d, 089d, "PRAC", "L5", 010d, 120d, 15d, Brushes.Gray, TextAlignment.Center);
            Fab_TXT(015d, 104d, "-02:40", "V5", 022d, 120d, 25d, Brushes.White, TextAlignment.Center);
            Fab_TXT(145d, 089d, "POS", "L6", 010d, 070d, 15d, Brushes.Gray, TextAlignment.Center);
            Fab_TXT(145d, 104d, "1/1", "V6", 022d, 070d, 25d, Brushes.White, TextAlignment.Center);
            Fab_TXT(220d, 089d, "LAP", "L7", 010d, 070d, 15d, Brushes.Gray, TextAlignment.Center);
            Fab_TXT(220d, 104d, "1/0", "V7", 022d, 070d, 25d, Brushes.White, TextAlignment.Center);
            Fab_CM(010d, 140d, 285d, 210d, "", "BFI", null, 8d);
            // The header bar has the box's x, y and width, so it covers the box's top strip, and
            // the title text is laid over it.
            Fab_BarraColor(010d, 140d, 285d, 24d, new SolidColorBrush(Color.FromRgb(45, 35, 20)), "HFuel");
            Fab_TXT(010d, 143d, "FUEL & STINT", "LTFuel", 012d, 285d, 20d, Brushes.White, TextAlignment.Center);
            Fab_TXT(020d, 175d, "FT", "LF1", 010d, 080d, 15d, Brushes.Gray, TextAlignment.Left);
            Fab_TXT(020d, 195d, "36:41", "VF1", 032d, 095d, 35d, Brushes.White, TextAlignment.Left);
            Fab_TXT(115d, 175d, "REF", "LF2", 010d, 080d, 15d, Brushes.Gray, TextAlignment.Center);
            Fab_TXT(115d, 195d, "CALC", "VF2", 016d, 080d, 35d, Brushes.Gray, TextAlignment.Center);
            Fab_TXT(205d, 175d, "FIN", "LF3", 010d, 080d, 15d, Brushes.Gray, TextAlignment.Right);
            // The divider line is added straight to the canvas rather than through a helper, with
            // its own tag "LF".
            var l = new System.Windows.Shapes.Line { X1 = 020, Y1 = 250, X2 = 285, Y2 = 250, Stroke = Brushes.DarkGray, StrokeThickness = 1, Tag = "LF" };
            LienzoDashboard.Children.Add(l);
            Fab_TXT(020d, 265d, "L", "LF4", 010d, 080d, 15d, Brushes.Gray, TextAlignment.Left);
            Fab_TXT(020d, 285d, "24.7", "Fuel", 032d, 90d, 40d, Brushes.LimeGreen, TextAlignment.Left);
            Fab_TXT(115d, 265d, "AVG", "LF5", 010d, 080d, 15d, Brushes.Gray, TextAlignment.Center);
            Fab_TXT(115d, 285d, "1.9L", "VF5", 026d, 080d, 40d, Brushes.White, TextAlignment.Center);
            Fab_TXT(205d, 265d, "LPS", "LF6", 010d, 080d, 15d, Brushes.Gray, TextAlignment.Right);
            Fab_TXT(205d, 285d, "12.8", "VF6", 032d, 080d, 40d, Brushes.LimeGreen, TextAlignment.Right);
            Fab_CM(010d, 355d, 285d, 115d, "", "BSet", null, 8d);
            Fab_TXT(015d, 362d, "GAP AHEAD", "LGA", 010d, 130d, 15d, Brushes.Gray, TextAlignment.Center);
            Fab_TXT(015d, 378d, "+0.000", "GapAhead", 024d, 130d, 30d, Brushes.LimeGreen, TextAlignment.Center);
            Fab_TXT(155d, 362d, "GAP BEHIND", "LGB", 010d, 130d, 15d, Brushes.Gray, TextAlignment.Center);
            Fab_TXT(155d, 378d, "-0.000", "GapBehind", 024d, 130d, 30d, Brushes.Orange, TextAlignment.Center);
            // Each setting box starts 5 px after the previous one ends: 15+40+5=60, 60+35+5=100,
            // 100+35+5=140, 140+40+5=185, 185+40+5=230. The last box ends at 230+55=285, inside
            // the panel's right edge at 295.
            Fab_MCaja(015d, 422d, 40d, "BB", "59", Brushes.Orange, "MBB");
            Fab_MCaja(060d, 422d, 35d, "ABS", "0", Brushes.Yellow, "MAB");
            Fab_MCaja(100d, 422d, 35d, "TC", "3", Brushes.Cyan, "MTC");
            Fab_MCaja(140d, 422d, 40d, "TC2", "0", Brushes.LimeGreen, "MTC2");
            Fab_MCaja(185d, 422d, 40d, "DIF", "0", Brushes.Red, "MDF");
            Fab_MCaja(230d, 422d, 55d, "MGU", "50", Brushes.Gray, "MMG");
            Fab_CM(305d, 035d, 190d, 046d, "", "BBat", null, 8d);
            string[] names = { "PitLimiter", "ABS", "TC" }; Brush[] cols = { Brushes.DodgerBlue, Brushes.Orange, Brushes.Orange };
            // The lights sit at x = 311 + i*62, giving 311, 373 and 435. Each is shrunk to 54×38
            // right after creation, leaving an 8-px gap, and the last ends at 489, inside the box
            // edge at 495.
            for (int i = 0; i < 3; i++) { Fab_Testigo(311 + (i * 62), 039, names[i], names[i], cols[i]); if (elementoSeleccionadoActual != null) { elementoSeleccionadoActual.Width = 54; elementoSeleccionadoActual.Height = 38; } }
            Fab_TXT(305d, 085d, "6635", "Rpms", 032d, 190d, 40d, Brushes.White, TextAlignment.Center);
            // The gear indicator is built by hand: a Grid with a rounded border and a 100-point
            // digit, wrapped in a Uniform Viewbox so the digit scales to fit 110×120. The Grid and
            // the Viewbox both carry the tag "Gear". The -5 top margin lifts the digit slightly.
            var gG = new Grid { Width = 110, Height = 120, Tag = "Gear" };
            gG.Children.Add(new Border { BorderBrush = Brushes.White, BorderThickness = new Thickness(4), CornerRadius = new CornerRadius(10) });
            gG.Children.Add(new TextBlock { Text = "6", Foreground = Brushes.White, FontSize = 100, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, -5, 0, 0) });
            var vG = new Viewbox { Width = 110, Height = 120, Tag = "Gear", Stretch = Stretch.Uniform, Child = gG };
            // At x 345 the indicator fits between the throttle bar, which ends at 315+20=335, and
            // the brake bar at 465, since 345+110=455.
            AddEl(vG, 345, 130);
            Fab_BVer(315d, 130d, 20d, 120d, Brushes.LimeGreen, "BThrot");
            Fab_BVer(465d, 130d, 20d, 120d, Brushes.Red, "BBrake");
            Fab_TXT(305d, 260d, "Km/H", "LSp", 012d, 190d, 20d, Brushes.Gray, TextAlignment.Center);
            Fab_TXT(305d, 275d, "245", "Spd", 040d, 190d, 40d, Brushes.White, TextAlignment.Center);
            // The delta display stacks three elements at the same origin: a dark 30-px background,
            // a 4-px lime strip along its top, and the delta text.
            Fab_BarraColor(305d, 320d, 190d, 30d, new SolidColorBrush(Color.FromRgb(30, 30, 30)), "DBg");
            Fab_BarraColor(305d, 320d, 190d, 4d, Brushes.LimeGreen, "DTp");
            Fab_TXT(305d, 320d, "+0.00", "Del", 022d, 190d, 30d, Brushes.Gray, TextAlignment.Center);
            Fab_TXT(315d, 350d, "+0.0", "DS1", 016d, 080d, 20d, Brushes.White, TextAlignment.Left);
            Fab_TXT(415d, 350d, "+0.0", "DS2", 016d, 080d, 20d, Brushes.White, TextAlignment.Right);
            Fab_CM(305d, 375d, 190d, 95d, "", "BPrs", null, 8d);
            var ts = new[] { "WaterTemp", "Aceite", "Bateria", "BrakeWarning", "Ignition", "LuzCruce" };
            var cs = new[] { Brushes.Red, Brushes.Red, Brushes.Red, Brushes.Red, Brushes.Orange, Brushes.LimeGreen };
            // Six lights fill a 3×2 grid, with c = i%3 as the column and r = i/3 as the row. For
            // example, i=4 gives c=1, r=1, which places the light at (373, 425). Each is resized
            // to 54×39.
            for (int i = 0; i < 6; i++) { int c = i % 3, r = i / 3; Fab_Testigo(311 + c * 62, 381 + r * 44, ts[i], ts[i], cs[i]); if (elementoSeleccionadoActual != null) { elementoSeleccionadoActual.Width = 54; elementoSeleccionadoActual.Height = 39; } }
            Fab_CM(505d, 035d, 285d, 200d, "", "BTim", null, 8d);
            Fab_BarraColor(505d, 035d, 285d, 24d, new SolidColorBrush(Color.FromRgb(45, 35, 20)), "HTim");
            Fab_TXT(505d, 038d, "TIME", "LTi", 012d, 285d, 20d, Brushes.White, TextAlignment.Center);
            Fab_TXT(515d, 065d, "CUR", "LCr", 010d, 265d, 15d, Brushes.Gray, TextAlignment.Left);
            Fab_TXT(515d, 076d, "02:34", "VCr", 038d, 265d, 40d, Brushes.White, TextAlignment.Right);
            Fab_TXT(515d, 120d, "BEST", "LBs", 010d, 265d, 15d, Brushes.Gray, TextAlignment.Left);
            Fab_TXT(515d, 130d, "- -", "VBs", 020d, 265d, 24d, Brushes.Gray, TextAlignment.Right);
            Fab_TXT(515d, 156d, "LAST", "LLa", 010d, 265d, 15d, Brushes.Gray, TextAlignment.Left);
            Fab_TXT(515d, 166d, "- -", "VLa", 020d, 265d, 24d, Brushes.Gray, TextAlignment.Right);
            Fab_TXT(515d, 192d, "ALL", "LAl", 010d, 265d, 15d, Brushes.Gray, TextAlignment.Left);
            Fab_TXT(515d, 198d, "02:05", "VAl", 034d, 265d, 34d, Brushes.White, TextAlignment.Right);
            Fab_CM(505d, 242d, 285d, 228d, "", "BTires", null, 8d);
            Fab_BarraColor(505d, 242d, 285d, 22d, new SolidColorBrush(Color.FromRgb(45, 35, 20)), "HT");
            Fab_TXT(505d, 244d, "TIRES & BRAKES", "LTB", 012d, 285d, 18d, Brushes.White, TextAlignment.Center);
            // Left wheels pass false and sit at x 515, while right wheels pass true and sit at x
            // 650. The front pair is at y 268 and the rear pair at y 375, below the compound strip
            // at 355.
            CrearRuedaCambiada(515, 268, "33.1", "75°", "15°", "93%", false, "TFL");
            CrearRuedaCambiada(650, 268, "32.9", "73°", "15°", "93%", true, "TFR");
            Fab_BarraColor(505d, 355d, 285d, 015d, new SolidColorBrush(Color.FromRgb(40, 40, 40)), "HC");
            Fab_TXT(505d, 353d, "SLICK MEDIUM (M)", "LC", 011d, 285d, 18d, Brushes.White, TextAlignment.Center);
            CrearRuedaCambiada(515, 375, "33.4", "77°", "15°", "93%", false, "TRL");
            CrearRuedaCambiada(650, 375, "33.3", "76°", "15°", "93%", true, "TRR");
            // Without this, the last wheel built would stay selected, so the finished layout would
            // appear with a selection.
            elementoSeleccionadoActual = null;
            MarcoSeleccion.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Ends the application at once and asks nothing before closing.
        /// </summary>
        private void MenuSalir_Click(object sender, RoutedEventArgs e) { Application.Current.Shutdown(); }
        private void MenuCopiar_Click(object sender, RoutedEventArgs e) { CopiarElemento(); }
        private void MenuPegar_Click(object sender, RoutedEventArgs e) { PegarElemento(); }

        /// <summary>
        /// Returns the argument that matches idiomaActual. Any value other than "en", "fr", "it" or
        /// "de", including null, falls to the default and returns the Spanish text.
        /// </summary>
        private string TextoGuiaPorIdioma(string es, string en, string fr, string it, string de)
        {
            switch (idiomaActual)
            {
                case "en": return en;
                case "fr": return fr;
                case "it": return it;
                case "de": return de;
                default: return es;
            }
        }
    }
}
