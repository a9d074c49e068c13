/*
 * Each method builds a small WPF element tree of borders, shapes and text blocks, sets a Tag on
 * the outermost element and passes it with the requested x and y to AddEl. Most widgets put a
 * fixed-size Grid inside a Viewbox of the same size, so content starts at scale 1 and is rescaled
 * if the Viewbox is resized later. Stretch.Fill lets width and height scale independently, while
 * Uniform keeps the aspect ratio. Apart from AddEl the methods use no fields and can be called in
 * any order. Fab_BarraColor alone places a bare Grid with no Viewbox.
 */
using System.Speech.Synthesis;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Stacks a dark rounded frame, a grey "FLAGS" caption and a grid of five coloured borders,
        /// each tagged with a flag name. In a Grid, later children draw over earlier ones, so if
        /// several flags are made visible at once, the one added last is on top.
        /// </summary>
        private void Fab_CajaBanderas(double x, double y)
        {
            // Stretch.Fill means resizing this Viewbox to another aspect ratio distorts the box
            // instead of letterboxing it.
            var vb = new Viewbox { Width = 100, Height = 70, Tag = "CajaBanderas", Stretch = Stretch.Fill }; var gr = new Grid { Width = 100, Height = 70 };
            gr.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(15, 15, 20)), BorderBrush = Brushes.DarkGray, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(6) });
            gr.Children.Add(new TextBlock { Text = "FLAGS", Foreground = Brushes.Gray, FontSize = 20, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center });
            var grd = new Grid();
            // Each flag starts at Opacity 0, so only the caption shows until a flag's opacity is
            // raised. Every border fills the whole inner grid, so the visible flag covers the
            // caption.
            grd.Children.Add(new Border { Background = Brushes.Yellow, Tag = "YellowFlag", Opacity = 0, CornerRadius = new CornerRadius(4) });
            grd.Children.Add(new Border { Background = Brushes.DodgerBlue, Tag = "BlueFlag", Opacity = 0, CornerRadius = new CornerRadius(4) });
            grd.Children.Add(new Border { Background = Brushes.LimeGreen, Tag = "GreenFlag", Opacity = 0, CornerRadius = new CornerRadius(4) });
            grd.Children.Add(new Border { Background = Brushes.White, Tag = "WhiteFlag", Opacity = 0, CornerRadius = new CornerRadius(4) });
            grd.Children.Add(new Border { Background = Brushes.DarkSlateGray, Tag = "BlackFlag", Opacity = 0, CornerRadius = new CornerRadius(4) });
            gr.Children.Add(grd);
            vb.Child = gr; AddEl(vb, x, y);
        }

        /// <summary>
        /// Unlike the other builders, the Tag here is a fixed data path rather than a parameter.
        /// cant sets the LED count for every style except "AIO" and "Motec". Those two always draw
        /// 16 LEDs and ignore cant.
        /// </summary>
        private void Fab_BLed(double x, double y, int cant, string estilo)
        {
            var vb = new Viewbox { Height = 25, Stretch = Stretch.Uniform, Tag = "[DataCorePlugin.GameData.NewData.Rpms]" };
            var spBLed = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };

            if (estilo == "AIO" || estilo == "Motec")
            {
                for (int i = 0; i < 16; i++)
                {
                    // Fixed bands of four: indices 0–3 are blue, 4–7 white, 8–11 yellow and 12–15
                    // green.
                    Brush c = i < 4 ? Brushes.DodgerBlue : (i < 8 ? Brushes.White : (i < 12 ? Brushes.Yellow : Brushes.LimeGreen));
                    var bg = new Grid { Width = 22, Height = 22, Margin = new Thickness(2, 0, 2, 0) };
                    bg.Children.Add(new Ellipse { Fill = new SolidColorBrush(Color.FromRgb(40, 40, 40)), Stroke = Brushes.DarkGray, StrokeThickness = 2 });
                    bg.Children.Add(new Ellipse { Fill = c, Margin = new Thickness(4) });
                    spBLed.Children.Add(bg);
                }
                // Each LED is 22 wide plus 2+2 margin, which is 26. 16 × 26 = 416, so the width
                // matches the natural width and Uniform scaling stays at 1.
                vb.Width = 416; 
            }
            else if (estilo == "Rect")
            {
                for (int i = 0; i < cant; i++)
                {
                    // The thresholds are compared as doubles. With cant = 12, 0.8 × 12 = 9.6 makes
                    // indices 10–11 red, 0.6 × 12 = 7.2 makes 8–9 yellow, and 0–7 stay green.
                    Brush c = i >= (cant * 0.8) ? Brushes.Red : (i >= (cant * 0.6) ? Brushes.Yellow : Brushes.LimeGreen);
                    spBLed.Children.Add(new Rectangle { Width = 18, Height = 10, Fill = c, Margin = new Thickness(2, 0, 2, 0), Stroke = Brushes.Black, StrokeThickness = 1 });
                }
                // Each rectangle takes 18 + 4 margin, which is 22, so the width equals the natural
                // width. A cant of 0 gives an empty, zero-width panel.
                vb.Width = cant * 22;
            }
            else
            {
                for (int i = 0; i < cant; i++)
                {
                    Brush c = i >= (cant * 0.8) ? Brushes.Red : (i >= (cant * 0.6) ? Brushes.Yellow : Brushes.LimeGreen);
                    spBLed.Children.Add(new Ellipse { Width = 18, Height = 18, Fill = c, Margin = new Thickness(2, 0, 2, 0), Stroke = Brushes.Black, StrokeThickness = 1 });
                }
                vb.Width = cant * 22;
            }
            vb.Child = spBLed; AddEl(vb, x, y);
        }

        /// <summary>
        /// Draws one tyre readout on a 125×100 canvas. The texts psi, tC, tI and wear are only
        /// initial values. isR mirrors the layout: a left tyre has its text columns at the left
        /// edge and tI and wear at the right, and a right tyre is the reverse.
        /// </summary>
        private void Fab_Rueda(double x, double y, string psi, string tC, string tI, string wear, bool isR, string tag)
        {
            var vb = new Viewbox { Width = 125, Height = 100, Tag = tag, Stretch = Stretch.Fill };
            var gr = new Grid { Width = 125, Height = 100 };
            var cv = new Canvas { Width = 125, Height = 100 };

            Brush bCy = Brushes.Cyan; Brush bWh = Brushes.White; Brush bGr = Brushes.Gray; Brush bLG = Brushes.LimeGreen; Brush bOr = Brushes.Orange;

            // In the left layout the brake strip at x 52 sits just left of the three 8-wide strips
            // at 58, 68 and 78. In the right layout the strips are at 38, 48 and 58, and the brake
            // strip at 69 sits after them. Either way the brake is on the side facing away from
            // the numbers.
            if (!isR)
            {
                // Width 45 with right alignment makes numbers of any length end flush near the
                // strips. The right-hand layout omits a width, so its texts grow rightwards from x
                // 78–80 instead.
                var pT = new TextBlock { Text = "Psi", Foreground = bGr, FontSize = 11, Width = 45, TextAlignment = TextAlignment.Right };
                Canvas.SetLeft(pT, 0); Canvas.SetTop(pT, 15); cv.Children.Add(pT);
                var pSi = new TextBlock { Text = psi, Foreground = bWh, FontSize = 24, FontWeight = FontWeights.Bold, Width = 45, TextAlignment = TextAlignment.Right };
                Canvas.SetLeft(pSi, 0); Canvas.SetTop(pSi, 28); cv.Children.Add(pSi);
                var tempC = new TextBlock { Text = tC, Foreground = bLG, FontSize = 18, FontWeight = FontWeights.Bold, Width = 45, TextAlignment = TextAlignment.Right };
                Canvas.SetLeft(tempC, 0); Canvas.SetTop(tempC, 60); cv.Children.Add(tempC);

                var brake = new Rectangle { Width = 3, Height = 50, Fill = bOr, RadiusX = 1, RadiusY = 1 };
                Canvas.SetLeft(brake, 52); Canvas.SetTop(brake, 25); cv.Children.Add(brake);

                var t1 = new Rectangle { Width = 8, Height = 60, Fill = bCy, RadiusX = 2, RadiusY = 2 };
                Canvas.SetLeft(t1, 58); Canvas.SetTop(t1, 20); cv.Children.Add(t1);
                var t2 = new Rectangle { Width = 8, Height = 60, Fill = bCy, RadiusX = 2, RadiusY = 2 };
                Canvas.SetLeft(t2, 68); Canvas.SetTop(t2, 20); cv.Children.Add(t2);
                var t3 = new Rectangle { Width = 8, Height = 60, Fill = bCy, RadiusX = 2, RadiusY = 2 };
                Canvas.SetLeft(t3, 78); Canvas.SetTop(t3, 20); cv.Children.Add(t3);

                var tCor = new TextBlock { Text = tI, Foreground = Brushes.DodgerBlue, FontSize = 14, FontWeight = FontWeights.Bold };
                // A top of −5 puts the text partly above the canvas. Canvas does not clip its
                // children by default, so it still shows.
                Canvas.SetLeft(tCor, 92); Canvas.SetTop(tCor, -5); cv.Children.Add(tCor);
                var tWear = new TextBlock { Text = wear, Foreground = bWh, FontSize = 12, FontWeight = FontWeights.Bold };
                Canvas.SetLeft(tWear, 90); Canvas.SetTop(tWear, 85); cv.Children.Add(tWear);
            }
            else
            {
                var tCor = new TextBlock { Text = tI, Foreground = Brushes.DodgerBlue, FontSize = 14, FontWeight = FontWeights.Bold };
                Canvas.SetLeft(tCor, 5); Canvas.SetTop(tCor, -5); cv.Children.Add(tCor);
                var tWear = new TextBlock { Text = wear, Foreground = bWh, FontSize = 12, FontWeight = FontWeights.Bold };
                Canvas.SetLeft(tWear, 5); Canvas.SetTop(tWear, 85); cv.Children.Add(tWear);

                var t1 = new Rectangle { Width = 8, Height = 60, Fill = Brushes.Cyan, RadiusX = 2, RadiusY = 2 };
                Canvas.SetLeft(t1, 38); Canvas.SetTop(t1, 20); cv.Children.Add(t1);
                var t2 = new Rectangle { Width = 8, Height = 60, Fill = Brushes.Cyan, RadiusX = 2, RadiusY = 2 };
                Canvas.SetLeft(t2, 48); Canvas.SetTop(t2, 20); cv.Children.Add(t2);
                var t3 = new Rectangle { Width = 8, Height = 60, Fill = Brushes.Cyan, RadiusX = 2, RadiusY = 2 };
                Canvas.SetLeft(t3, 58); Canvas.SetTop(t3, 20); cv.Children.Add(t3);

                var brake = new Rectangle { Width = 3, Height = 50, Fill = bOr, RadiusX = 1, RadiusY = 1 };
                Canvas.SetLeft(brake, 69); Canvas.SetTop(brake, 25); cv.Children.Add(brake);

                var pT = new TextBlock { Text = "Psi", Foreground = Brushes.Gray, FontSize = 11 };
                Canvas.SetLeft(pT, 80); Canvas.SetTop(pT, 15); cv.Children.Add(pT);
                var pSi = new TextBlock { Text = psi, Foreground = Brushes.White, FontSize = 24, FontWeight = FontWeights.Bold };
                Canvas.SetLeft(pSi, 78); Canvas.SetTop(pSi, 28); cv.Children.Add(pSi);
                var tempC = new TextBlock { Text = tC, Foreground = Brushes.LimeGreen, FontSize = 18, FontWeight = FontWeights.Bold };
                Canvas.SetLeft(tempC, 80); Canvas.SetTop(tempC, 60); cv.Children.Add(tempC);
            }
            gr.Children.Add(cv); vb.Child = gr; AddEl(vb, x, y);
        }

        /// <summary>
        /// Layers a near-black bordered box, a 10-high strip in topColor along the top, a small
        /// title over that strip, and a large value anchored to the bottom. w sets both the Viewbox
        /// and the grid, so the content is never scaled horizontally at creation.
        /// </summary>
        private void Fab_MCaja(double x, double y, double w, string title, string val, Brush topColor, string tag)
        {
            var vb = new Viewbox { Width = w, Height = 40, Tag = tag, Stretch = Stretch.Fill };
            var gr = new Grid { Width = w, Height = 40 };
            gr.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(10, 10, 10)), BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) });
            gr.Children.Add(new Rectangle { Height = 10, Fill = topColor, VerticalAlignment = System.Windows.VerticalAlignment.Top });
            // The black title is only readable against topColor. With no vertical alignment it
            // sits at the top, and the −1 margin nudges it up into the strip.
            gr.Children.Add(new TextBlock { Text = title, Foreground = Brushes.Black, FontSize = 9, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, Margin = new Thickness(0, -1, 0, 0) });
            gr.Children.Add(new TextBlock { Text = val, Foreground = Brushes.White, FontSize = 18, FontWeight = FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 0, 2) });
            vb.Child = gr; AddEl(vb, x, y);
        }

        /// <summary>
        /// Draws a rounded outline with a green fill inset inside it and a thin orange bar beside
        /// it. derecha mirrors the arrangement horizontally within the 35×50 canvas.
        /// </summary>
        private void Fab_RGT3(double x, double y, string tag, bool derecha)
        {
            var vb = new Viewbox { Width = 35, Height = 50, Tag = tag, Stretch = Stretch.Fill };
            var gr = new Grid { Width = 35, Height = 50 };
            var cv = new Canvas { Width = 35, Height = 50 };

            var cuerpo = new Rectangle { Width = 20, Height = 45, Stroke = System.Windows.Media.Brushes.Gray, StrokeThickness = 2, RadiusX = 4, RadiusY = 4 };
            // The fill is 6 smaller than the outline in each direction. With the offsets below,
            // that leaves a 3-unit inset on every side, for example 2.5 + 3 = 5.5 at the top.
            var agua = new Rectangle { Width = 14, Height = 39, Fill = System.Windows.Media.Brushes.LimeGreen, RadiusX = 2, RadiusY = 2 };
            var directo = new Rectangle { Width = 3, Height = 35, Fill = System.Windows.Media.Brushes.Orange, RadiusX = 1.5, RadiusY = 1.5 };

            Canvas.SetLeft(cuerpo, derecha ? 15 : 0); Canvas.SetTop(cuerpo, 2.5);
            Canvas.SetLeft(agua, derecha ? 18 : 3); Canvas.SetTop(agua, 5.5);
            // The bar always lies outside the outline. In the left variant the outline spans 0–20
            // and the bar 26–29. In the right variant the outline spans 15–35 and the bar 6–9.
            Canvas.SetLeft(directo, derecha ? 6 : 26); Canvas.SetTop(directo, 7.5);

            cv.Children.Add(cuerpo);
            cv.Children.Add(agua);
            cv.Children.Add(directo);

            gr.Children.Add(cv);
            vb.Child = gr;
            AddEl(vb, x, y);
        }

        /// <summary>
        /// The tag goes on the Grid itself and the size is applied directly, so with no Viewbox any
        /// later size change stretches the background rather than scaling content.
        /// </summary>
        private void Fab_BarraColor(double x, double y, double w, double h, Brush color, string tag)
        {
            var gr = new Grid { Width = w, Height = h, Background = color, Tag = tag }; AddEl(gr, x, y);
        }
    }
}
