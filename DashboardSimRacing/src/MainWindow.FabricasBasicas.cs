/*
 * Builds the dashboard's visual pieces as WPF element trees. Each method wraps its content in a
 * fixed-size Grid inside a Viewbox, tags the Viewbox with a type or tag string, and passes it to
 * AddEl with the x and y coordinates. Warning lamps pick their drawing from a type string. Gauges
 * lay a rotated needle over a packaged background image. Panels, text labels and round touch
 * buttons reuse the same Viewbox-and-Grid pattern. The methods share no fields and can be called
 * in any order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Markup;
using Microsoft.Win32;
using System.Linq;
using System.Globalization;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Draws one warning lamp in a 60x50 dark rounded frame, picking its shape from tipo. Flags
        /// get a plain colored rectangle, DRS a text label, and SpotL/SpotR a triangle pointing
        /// left or right. Nine icon types use a path in a 35x35 box: Wipers, LuzCruce, LuzLarga and
        /// Hazards are stroked as open lines, and the rest are filled. If a path fails to parse,
        /// the catch leaves just the frame. Any other tipo is drawn on a 70x50 canvas; an
        /// unrecognised name gives an empty canvas. The Viewbox Tag is the tag argument, not tipo.
        /// </summary>
        void Fab_Testigo(double x, double y, string tipo, string tag, Brush colorActivo) { Viewbox vb = new Viewbox { Width = 60, Height = 50, Tag = tag, Stretch = Stretch.Fill }; Grid g = new Grid { Width = 60, Height = 50 }; g.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(15, 15, 20)), BorderBrush = new SolidColorBrush(Color.FromRgb(50, 50, 60)), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(8) }); if (tipo == "Banderas") { g.Children.Add(new Rectangle { Fill = colorActivo, Margin = new Thickness(6), RadiusX = 4, RadiusY = 4 }); } else if (tipo == "DRS_A" || tipo == "DRS_O") { g.Children.Add(new TextBlock { Text = "DRS", Foreground = colorActivo, FontSize = 20, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Impact"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }); } else if (tipo == "SpotL" || tipo == "SpotR") { Path p = new Path { Fill = colorActivo, Data = Geometry.Parse(tipo == "SpotL" ? "M 40 10 L 10 25 L 40 40 Z" : "M 20 10 L 50 25 L 20 40 Z") }; g.Children.Add(p); } else if (tipo == "IntermitenteIzq" || tipo == "IntermitenteDer" || tipo == "Hazards" || tipo == "LuzCruce" || tipo == "LuzLarga" || tipo == "Wipers" || tipo == "Ignition" || tipo == "Aceite" || tipo == "Bateria") { Viewbox vbIcon = new Viewbox { Width = 35, Height = 35, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }; string geo = ""; switch(tipo) { case "IntermitenteIzq": geo = "M 14,4 L 2,12 L 14,20 V 15 H 22 V 9 H 14 Z"; break; case "IntermitenteDer": geo = "M 10,4 L 22,12 L 10,20 V 15 H 2 V 9 H 10 Z"; break; case "Hazards": geo = "M 12,2 L 2,20 H 22 Z M 11,8 H 13 V 14 H 11 Z M 11,16 H 13 V 18 H 11 Z"; break; case "LuzCruce": geo = "M 14 6 C 18 6 22 9 22 13 C 22 17 18 20 14 20 Z M 12 8 L 2 12 M 12 13 L 2 17 M 12 18 L 2 22"; break; case "LuzLarga": geo = "M 14 6 C 18 6 22 9 22 13 C 22 17 18 20 14 20 Z M 12 8 H 2 M 12 13 H 2 M 12 18 H 2"; break; case "Wipers": geo = "M 2,18 C 2,10 8,4 16,4 C 24,4 30,10 30,18 M 16,18 L 26,8 M 24,6 L 28,10"; break; case "Ignition": geo = "M 8,6 L 8,4 H 16 L 16,6 H 18 L 20,8 L 20,16 L 18,18 H 6 L 4,16 L 4,14 H 2 V 10 H 4 L 4,8 H 6 Z M 10,8 H 14 V 10 H 10 Z"; break; case "Aceite": geo = "M 6 16 A 2 2 0 0 0 6 20 H 18 A 2 2 0 0 0 18 16 V 14 H 6 Z M 14 14 V 8 H 18 V 6 H 14 A 2 2 0 0 0 10 6 L 6 10 V 14 Z M 22 18 C 22 20 20 22 20 22 S 18 20 18 18 S 20 14 20 14 S 22 16 22 18 Z"; break; case "Bateria": geo = "M 4 8 H 20 V 20 H 4 Z M 6 4 H 10 V 8 H 6 Z M 14 4 H 18 V 8 H 14 Z M 7 13 H 11 V 15 H 7 Z M 14 13 H 18 V 15 H 14 Z M 15 11 V 17 H 17 V 11 Z"; break; } try { Path iconPath = new Path { Data = Geometry.Parse(geo) }; iconPath.Stretch = Stretch.Uniform; if (tipo == "Wipers" || tipo == "LuzCruce" || tipo == "LuzLarga" || tipo == "Hazards") { iconPath.Stroke = colorActivo; iconPath.StrokeThickness = 2.5; iconPath.StrokeStartLineCap = PenLineCap.Round; iconPath.StrokeEndLineCap = PenLineCap.Round; } else { iconPath.Fill = colorActivo; } vbIcon.Child = iconPath; g.Children.Add(vbIcon); } catch { } } else { Canvas c = new Canvas { Width = 70, Height = 50 }; if (tipo == "BrakeWarning") { c.Children.Add(new Ellipse { Width = 26, Height = 26, Stroke = colorActivo, StrokeThickness = 3, Margin = new Thickness(22, 12, 0, 0) }); c.Children.Add(new Path { Stroke = colorActivo, StrokeThickness = 3, Data = Geometry.Parse("M 15 15 A 18 18 0 0 0 15 35 M 55 15 A 18 18 0 0 1 55 35") }); c.Children.Add(new Path { Stroke = colorActivo, StrokeThickness = 3, Data = Geometry.Parse("M 35 18 V 26 M 35 30 V 32") }); } else if (tipo == "ABS") { c.Children.Add(new Ellipse { Width = 26, Height = 26, Stroke = colorActivo, StrokeThickness = 3, Margin = new Thickness(22, 12, 0, 0) }); c.Children.Add(new Path { Stroke = colorActivo, StrokeThickness = 3, Data = Geometry.Parse("M 15 15 A 18 18 0 0 0 15 35 M 55 15 A 18 18 0 0 1 55 35") }); TextBlock lAbs = new TextBlock { Text = "ABS", Foreground = colorActivo, FontSize = 10, FontWeight = FontWeights.Bold }; Canvas.SetLeft(lAbs, 25); Canvas.SetTop(lAbs, 18); c.Children.Add(lAbs); } else if (tipo == "TC") { c.Children.Add(new Ellipse { Width = 26, Height = 26, Stroke = colorActivo, StrokeThickness = 3, Margin = new Thickness(22, 12, 0, 0) }); TextBlock lTC = new TextBlock { Text = "TC", Foreground = colorActivo, FontSize = 12, FontWeight = FontWeights.Bold }; Canvas.SetLeft(lTC, 27); Canvas.SetTop(lTC, 16); c.Children.Add(lTC); } else if (tipo == "PitLimiter") { Rectangle r = new Rectangle { Width = 36, Height = 22, Stroke = colorActivo, StrokeThickness = 3, RadiusX = 4, RadiusY = 4, Fill = new SolidColorBrush(Color.FromArgb(40, 30, 144, 255)) }; Canvas.SetLeft(r, 17); Canvas.SetTop(r, 14); c.Children.Add(r); TextBlock lPit = new TextBlock { Text = "PIT", Foreground = colorActivo, FontSize = 12, FontWeight = FontWeights.Bold }; Canvas.SetLeft(lPit, 25); Canvas.SetTop(lPit, 16); c.Children.Add(lPit); } else if (tipo == "WaterTemp") { c.Children.Add(new Path { Stroke = colorActivo, StrokeThickness = 2.5, Data = Geometry.Parse("M 35 10 A 3 3 0 0 0 32 13 V 26 A 6 6 0 1 0 38 26 V 13 A 3 3 0 0 0 35 10 Z M 35 16 H 40 M 35 21 H 38") }); c.Children.Add(new Path { Stroke = colorActivo, StrokeThickness = 2.5, Data = Geometry.Parse("M 20 36 Q 25 32 30 36 T 40 36 T 50 36 M 20 42 Q 25 38 30 42 T 40 42 T 50 42") }); } else if (tipo == "LowFuel") { c.Children.Add(new Path { Stroke = colorActivo, StrokeThickness = 2.5, Data = Geometry.Parse("M 22 12 H 38 V 38 H 22 Z M 38 18 H 44 V 30 H 38 M 26 18 H 34 V 24 H 26 Z M 44 22 H 48 V 38") }); } else if (tipo == "TireWarning") { c.Children.Add(new Path { Stroke = colorActivo, StrokeThickness = 3, Data = Geometry.Parse("M 20 12 V 26 A 15 15 0 0 0 50 26 V 12 M 16 16 H 20 M 50 16 H 54 M 14 22 H 20 M 50 22 H 56") }); c.Children.Add(new Path { Stroke = colorActivo, StrokeThickness = 3, Data = Geometry.Parse("M 35 16 V 26 M 35 32 V 34") }); c.Children.Add(new Path { Stroke = colorActivo, StrokeThickness = 2.5, Data = Geometry.Parse("M 15 42 Q 25 35 35 42 T 55 42") }); } Viewbox vbIcon = new Viewbox { Width = 45, Height = 45, Stretch = Stretch.Uniform }; vbIcon.Child = c; g.Children.Add(vbIcon); } vb.Child = g; AddEl(vb, x, y); }
        /// <summary>
        /// Builds a 200x200 gauge: the background image comes from the Recursos pack resource, with
        /// a red triangular needle and hub drawn over it. The needle is first drawn pointing
        /// straight up from the pivot to y = finalY, so its length is pivotY - finalY (37.3 by
        /// default, 30 for fuel and temperature). It is then rotated by rotAngle around
        /// RenderTransformOrigin, which is the pivot divided by 200; the default gives (0.5045,
        /// 0.5015). The two image names are matched exactly, while fuel and temperature only need
        /// to contain the text. InvariantCulture keeps decimal points in the path string, so 100.9
        /// does not become 100,9 under comma-decimal cultures. If any step throws, a red-bordered
        /// "Falta fondo" circle is added instead.
        /// </summary>
        void Fab_Reloj(double x, double y, string tipo, string nombreFondo) { double size = 200; Viewbox vb = new Viewbox { Width = size, Height = size, Tag = tipo }; Grid grilla = new Grid { Width = 200, Height = 200, ClipToBounds = true }; try { grilla.Children.Add(new System.Windows.Controls.Image { Source = new BitmapImage(new Uri("pack://application:,,,/Recursos/" + nombreFondo, UriKind.Absolute)), Width = 200, Height = 200, Stretch = Stretch.Uniform }); double pivotX = 100.9, pivotY = 100.3; double rotAngle = -145.0; double finalY = 63; if (nombreFondo == "Tacometro2.png") { pivotX = 100; pivotY = 100; rotAngle = -180; } else if (nombreFondo == "Velocimetro2.png") { pivotX = 100; pivotY = 100; rotAngle = -166; } else if (nombreFondo.Contains("NivelCombustible")) { pivotX = 100; pivotY = 100; rotAngle = -60; finalY = 70; } else if (nombreFondo.Contains("TemperaturaAgua")) { pivotX = 100; pivotY = 100; rotAngle = -135; finalY = 70; } Canvas agujaContainer = new Canvas { Width = 200, Height = 200, RenderTransformOrigin = new Point(pivotX / 200.0, pivotY / 200.0) }; string geo = string.Format(CultureInfo.InvariantCulture, "M {0},{1} L {2},{3} L {4},{5} Z", pivotX - 3, pivotY, pivotX, finalY, pivotX + 3, pivotY); agujaContainer.Children.Add(new Path { Fill = new SolidColorBrush(Color.FromRgb(220, 30, 30)), Data = Geometry.Parse(geo), Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 4, ShadowDepth = 2, Opacity = 0.5 } }); Ellipse circ = new Ellipse { Width = 14, Height = 14, Fill = new SolidColorBrush(Color.FromRgb(30, 30, 30)), Stroke = Brushes.Gray, StrokeThickness = 1 }; Canvas.SetLeft(circ, pivotX - 7); Canvas.SetTop(circ, pivotY - 7); agujaContainer.Children.Add(circ); Ellipse punto = new Ellipse { Width = 6, Height = 6, Fill = Brushes.Black }; Canvas.SetLeft(punto, pivotX - 3); Canvas.SetTop(punto, pivotY - 3); agujaContainer.Children.Add(punto); agujaContainer.RenderTransform = new RotateTransform(rotAngle); grilla.Children.Add(agujaContainer); } catch { grilla.Children.Add(new Border { Background = Brushes.DarkSlateGray, BorderBrush = Brushes.Red, BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(100), Child = new TextBlock { Text = "Falta fondo", Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } }); } vb.Child = grilla; AddEl(vb, x, y); }
        
        // El radio por defecto es 8. Si en el futuro quieres que algún contenedor sea totalmente cuadrado, pasa un 0 en el parámetro final.
        void Fab_CM(double x, double y, double w, double h, string titulo, string tag, Brush colorBorde = null, double radio = 8) { 
            // Stretch.Fill with a grid of the same w by h means the content starts at 1:1 scale.
            Viewbox vb = new Viewbox { Width = w, Height = h, Tag = tag, Stretch = Stretch.Fill }; 
            Grid grilla = new Grid { Width = w, Height = h }; 
            // A radius of exactly 0 also switches the background from near-black (15,15,18) to
            // pure black. A null colorBorde falls back to gray (50,50,55).
            Border borde = new Border { Background = new SolidColorBrush(radio == 0 ? Color.FromRgb(0,0,0) : Color.FromRgb(15, 15, 18)), BorderBrush = colorBorde ?? new SolidColorBrush(Color.FromRgb(50, 50, 55)), BorderThickness = new Thickness(2), CornerRadius = new CornerRadius(radio) }; 
            grilla.Children.Add(borde); 
            // A null or empty title adds no label, so the panel is just the border.
            if (!string.IsNullOrEmpty(titulo)) { 
                // The -8 top margin lifts the title onto the top border line. Its background
                // matches the panel fill, so it hides the line behind the text, and the 6-unit
                // side padding leaves a gap on each side. With radio 0 both colors become black,
                // so the mask still matches.
                TextBlock txtTitulo = new TextBlock { Text = titulo, Foreground = Brushes.White, FontSize = 11, FontFamily = new FontFamily("Segoe UI"), FontWeight = FontWeights.Bold, Background = new SolidColorBrush(radio == 0 ? Color.FromRgb(0,0,0) : Color.FromRgb(15, 15, 18)), Padding = new Thickness(6, 0, 6, 0), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, -8, 0, 0) }; 
                grilla.Children.Add(txtTitulo); 
            } 
            // Assigning the grid as the Viewbox child must happen before AddEl, so the finished
            // tree is what gets placed.
            vb.Child = grilla; 
            AddEl(vb, x, y); 
        }
        
        /// <summary>
        /// Creates a single-line Impact text label. The grid equals w by h, so fs is the actual
        /// font size until the Viewbox is resized. The text is centred vertically, and align sets
        /// its horizontal alignment, centre by default.
        /// </summary>
        void Fab_TXT(double x, double y, string txt, string tag, double fs, double w, double h, Brush color, TextAlignment align = TextAlignment.Center) { Viewbox vb = new Viewbox { Width = w, Height = h, Tag = tag, Stretch = Stretch.Fill }; Grid grilla = new Grid { Width = w, Height = h }; grilla.Children.Add(new TextBlock { Text = txt, Foreground = color, FontSize = fs, TextAlignment = align, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Center, FontFamily = new FontFamily("Impact") }); vb.Child = grilla; AddEl(vb, x, y); }
        /// <summary>
        /// Draws a round touch button on a fixed 90x90 grid stretched to w by h, so unequal w and h
        /// give an oval; CornerRadius 100 is above half of 90, which makes a full circle. A
        /// selector gets 12 tick marks, one every 30 degrees between radius 36 and 42 around
        /// (45,45). Using sin for x and -cos for y puts 0 degrees at the top and runs clockwise: i
        /// = 90 draws from (81,45) to (87,45). The 8x8 dot at margin (41,6) is centred at x = 45
        /// near the top. Toggle and push buttons get a faint 16x6 bar 18 units from the top, with
        /// the text moved down 10 to clear it. Selector text is 18, others 22. Any other tipo gets
        /// only the ring and text.
        /// </summary>
        void Fab_BtnT(double x, double y, double w, double h, string texto, string tipo, Brush colorBorde) { Viewbox vb = new Viewbox { Width = w, Height = h, Tag = tipo, Stretch = Stretch.Fill }; Grid g = new Grid { Width = 90, Height = 90 }; g.Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(15, 15, 18)), BorderBrush = colorBorde, BorderThickness = new Thickness(4), CornerRadius = new CornerRadius(100) }); if (tipo == "BotonTactil_Selector") { Canvas cRuedecilla = new Canvas { Width = 90, Height = 90 }; for (int i = 0; i < 360; i += 30) { double a = i * Math.PI / 180.0; cRuedecilla.Children.Add(new Line { X1 = 45 + 36 * Math.Sin(a), Y1 = 45 - 36 * Math.Cos(a), X2 = 45 + 42 * Math.Sin(a), Y2 = 45 - 42 * Math.Cos(a), Stroke = Brushes.DarkGray, StrokeThickness = 2 }); } cRuedecilla.Children.Add(new Ellipse { Width = 8, Height = 8, Fill = colorBorde, Margin = new Thickness(41, 6, 0, 0) }); g.Children.Add(cRuedecilla); } else if (tipo == "BotonTactil_Toggle" || tipo == "BotonTactil_Pulsador") { g.Children.Add(new Border { Width = 16, Height = 6, Background = colorBorde, CornerRadius = new CornerRadius(3), VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 18, 0, 0), Opacity = 0.3 }); } TextBlock txtBtn = new TextBlock { Text = texto, Foreground = Brushes.White, FontSize = tipo == "BotonTactil_Selector" ? 18 : 22, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Impact"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center }; if (tipo == "BotonTactil_Toggle" || tipo == "BotonTactil_Pulsador") txtBtn.Margin = new Thickness(0, 10, 0, 0); g.Children.Add(txtBtn); vb.Child = g; AddEl(vb, x, y); }
    }
}
