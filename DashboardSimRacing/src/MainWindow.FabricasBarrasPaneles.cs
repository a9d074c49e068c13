/*
 * Builds dashboard instruments as WPF element trees in code and passes each finished tree, with
 * its position, to AddEl. Fab_BCHor and Fab_BVer make LED bar gauges. Each gauge is drawn in a
 * fixed design grid and stretched to the size the caller asks for. Fab_PDig stacks a background
 * image, a LED strip, a three-digit readout and four warning lamps into a 400×200 panel. It picks
 * the lamp set and LED color by whether its type string contains "Tacometro". The lamps come from
 * CrearTestigoIntegrado, and all LEDs start at opacity 0.15 and all lamp icons at 0.35, a dimmed
 * starting state.
 */
using System;
using System.Dynamic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Imaging;
using System.Speech.Synthesis;
using System.Net.NetworkInformation;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {

        // 1. LARGUERO HORIZONTAL (Ancho para RPM)
        private void Fab_BCHor(double x, double y, double w, double h, string tag)
        {
            // Contenedor Viewbox principal para escalar perfecto
            var box = new System.Windows.Controls.Viewbox { Width = w, Height = h, Tag = tag, Stretch = System.Windows.Media.Stretch.Fill };
            // The gauge is laid out in a fixed 250×40 design space. The Viewbox, set to
            // Stretch.Fill, scales it unevenly to whatever w and h the caller passes, so the
            // proportions inside never depend on the requested size.
            var grid = new System.Windows.Controls.Grid { Width = 250, Height = 40 };
            // Column 0 takes a fixed 50 units, which leaves the star column 200 units for the bar.
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(50) }); // Columna Llave Allen
            grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) }); // Columna Larguero

            // 🔧 COMPONENTE SEPARADO A: Llave Allen Isométrica (Columna Izquierda)
            Viewbox vbLlave = new System.Windows.Controls.Viewbox { Width = 30, Height = 30, Margin = new System.Windows.Thickness(5) };
            // The key glyph is stroked, not filled, with the same geometry string as the LowFuel
            // lamp in CrearTestigoIntegrado. Round caps keep the open last segment from ending
            // square.
            var pathLlave = new System.Windows.Shapes.Path
            {
                Stroke = System.Windows.Media.Brushes.White,
                StrokeThickness = 3,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                Data = System.Windows.Media.Geometry.Parse("M 14 10 H 26 V 30 H 14 Z M 26 14 H 30 V 24 H 26 Z M 17 14 H 23 V 20 H 17 Z M 30 18 H 33 V 30")
            };
            vbLlave.Child = pathLlave;
            // The 30-unit glyph plus a 5-unit margin on each side fills the 40-unit height exactly
            // and leaves 10 units spare across the 50-unit column.
            System.Windows.Controls.Grid.SetColumn(vbLlave, 0);
            grid.Children.Add(vbLlave);

            // Grid contenedor del larguero visual (con borde metálico y diodos)
            var gridLarguero = new Grid();
            // The column is set here, but this grid joins the outer grid only at the end, after
            // its border and LEDs are in place.
            Grid.SetColumn(gridLarguero, 1);

            // A diagonal gradient runs from light at the top left to dark at the bottom right,
            // giving the frame a bevelled metal look. Fab_BVer builds an identical brush of its
            // own instead of sharing this one.
            var metalGrad = new System.Windows.Media.LinearGradientBrush();
            metalGrad.StartPoint = new System.Windows.Point(0, 0); metalGrad.EndPoint = new System.Windows.Point(1, 1);
            metalGrad.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(220, 220, 225), 0.0));
            metalGrad.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(100, 100, 105), 0.5));
            metalGrad.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(50, 50, 55), 1.0));

            var borde = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 10, 12)),
                BorderBrush = metalGrad,
                BorderThickness = new System.Windows.Thickness(1.5),
                CornerRadius = new System.Windows.CornerRadius(3)
            };
            // The border is added before the LED grid, so the LEDs paint over its dark background.
            gridLarguero.Children.Add(borde);

            // The 4-unit side margins leave 192 of the 200 units. Split across 20 star columns,
            // that is 9.6 units per LED, and after the 0.5 margins on each side every rectangle is
            // 8.6 units wide.
            var leds = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(4, 3, 4, 3) };
            int numLeds = 20;
            for (int i = 0; i < numLeds; i++)
            {
                leds.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                // Each LED is filled green but set to opacity 0.15, so the strip starts out
                // looking unlit. The LEDs carry no Tag. A LED's index in leds.Children, which
                // equals its column counted from the left, is the only thing that tells them
                // apart.
                var led = new System.Windows.Shapes.Rectangle { Fill = System.Windows.Media.Brushes.LimeGreen, Margin = new System.Windows.Thickness(0.5, 0, 0.5, 0), Opacity = 0.15, RadiusX = 1, RadiusY = 1 };
                System.Windows.Controls.Grid.SetColumn(led, i);
                leds.Children.Add(led);
            }
            gridLarguero.Children.Add(leds);

            grid.Children.Add(gridLarguero);
            // The caller's tag sits on the outer Viewbox, so it names the whole gauge, not its
            // parts.
            box.Child = grid;
            // Placing the gauge at x, y is left to AddEl.
            AddEl(box, x, y);
        }

        // 2. LARGUERO VERTICAL (Alto para Velocidad)
        private void Fab_BVer(double x, double y, double w, double h, System.Windows.Media.Brush colBrush, string tag)
        {
            // This uses the same scaling as Fab_BCHor, but with a tall 20×120 design grid and no
            // icon column. The LED color comes from colBrush instead of being fixed.
            var box = new System.Windows.Controls.Viewbox { Width = w, Height = h, Tag = tag, Stretch = System.Windows.Media.Stretch.Fill };
            var grid = new System.Windows.Controls.Grid { Width = 20, Height = 120 }; // Dimensiones verticales ideales

            var metalGrad = new System.Windows.Media.LinearGradientBrush();
            metalGrad.StartPoint = new System.Windows.Point(0, 0); metalGrad.EndPoint = new System.Windows.Point(1, 1);
            metalGrad.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(220, 220, 225), 0.0));
            metalGrad.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(100, 100, 105), 0.5));
            metalGrad.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromRgb(50, 50, 55), 1.0));

            var borde = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 10, 12)),
                BorderBrush = metalGrad,
                BorderThickness = new System.Windows.Thickness(1.5),
                CornerRadius = new System.Windows.CornerRadius(3)
            };
            grid.Children.Add(borde);

            // The top and bottom margins of 4 leave 112 units for 25 rows, 4.48 each. So each LED
            // is about 3.48 tall after its 0.5 margins, and 14 wide after the 3-unit side margins.
            var leds = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(3, 4, 3, 4) };
            int numLeds = 25;
            for (int i = 0; i < numLeds; i++)
            {
                leds.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
                // Row 0 is the top of the bar, so index 0 is the highest LED. All 25 rectangles
                // share the one colBrush instance.
                var led = new System.Windows.Shapes.Rectangle { Fill = colBrush, Margin = new System.Windows.Thickness(0, 0.5, 0, 0.5), Opacity = 0.15, RadiusX = 1, RadiusY = 1 };
                System.Windows.Controls.Grid.SetRow(led, i);
                leds.Children.Add(led);
            }
            // The LED grid is added after the border, as in the horizontal gauge, so the LEDs draw
            // on top.
            grid.Children.Add(leds);

            box.Child = grid;
            AddEl(box, x, y);
        }

        // 3. TABLERO ORIGINAL (Pantallas Tacómetro y Velocidad + Iconos INTEGRADOS)
        private void Fab_PDig(double x, double y, string tipo, string nombreFondo)
        {
            // The design size and the outer size are both 400×200, so the Viewbox, left at its
            // default uniform stretch, draws the panel at scale 1. ClipToBounds keeps anything
            // placed past the edges from spilling out.
            double totalW = 400; double totalH = 200;
            var vb = new System.Windows.Controls.Viewbox { Width = totalW, Height = totalH, Tag = tipo };
            var gridMaster = new System.Windows.Controls.Grid { Width = totalW, Height = totalH, ClipToBounds = true };

            // The background loads from the application's Recursos folder through a pack URI. That
            // load and all the overlay content sit inside the try, so a failure anywhere leads to
            // the error box instead of an exception reaching the caller.
            try
            {
                // CAPA 0: IMAGEN PNG PURA
                gridMaster.Children.Add(new System.Windows.Controls.Image
                {
                    Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Recursos/" + nombreFondo, UriKind.Absolute)),
                    Width = totalW,
                    Height = totalH,
                    Stretch = System.Windows.Media.Stretch.Fill
                });

                // CAPA 1: GEOMETRÍA VECTORIAL Y ELEMENTOS FLOTANTES
                Canvas c = new System.Windows.Controls.Canvas { Width = totalW, Height = totalH };
                // The canvas is added after the image, so every vector part draws above the
                // background.
                gridMaster.Children.Add(c);

                // Larguero de LEDs
                var ledBack = new System.Windows.Shapes.Rectangle { Width = 295, Height = 20, Fill = System.Windows.Media.Brushes.Black, Stroke = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 50, 60)), StrokeThickness = 1, RadiusX = 2, RadiusY = 2 };
                // A left edge of 52.5 is (400 − 295) / 2, which centers the 295-wide strip.
                System.Windows.Controls.Canvas.SetTop(ledBack, 77); System.Windows.Controls.Canvas.SetLeft(ledBack, 52.5);
                c.Children.Add(ledBack);

                StackPanel ledStack = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Width = 295, Height = 20 };
                // Each LED gets 295 divided by MAX_MUESTRAS_IA, less the 1.5 taken by its 0.75
                // left and right margins. That way the LEDs plus their margins fill the 295-unit
                // strip exactly. With 20 LEDs, for instance, each rectangle would be 14.75 − 1.5 =
                // 13.25 wide.
                double ledWidth = 295.0 / MAX_MUESTRAS_IA - 1.5;

                // Here the LED count follows MAX_MUESTRAS_IA, not a local number as in the bar
                // gauges.
                for (int i = 0; i < MAX_MUESTRAS_IA; i++)
                {
                    // The color depends only on whether tipo contains "Tacometro", a
                    // case-sensitive test. That value gives green, and any other value gives cyan.
                    ledStack.Children.Add(new System.Windows.Shapes.Rectangle
                    {
                        Width = ledWidth,
                        Height = 16,
                        Fill = tipo.Contains("Tacometro") ? System.Windows.Media.Brushes.LimeGreen : System.Windows.Media.Brushes.Cyan,
                        Margin = new System.Windows.Thickness(0.75, 2, 0.75, 2),
                        Opacity = 0.15,
                        RadiusX = 1,
                        RadiusY = 1
                    });
                }
                // A top of 79 plus each LED's 2-unit top margin puts the 16-high rectangles at
                // 81–97, inside the backing rectangle that spans 77–97.
                System.Windows.Controls.Canvas.SetTop(ledStack, 79); System.Windows.Controls.Canvas.SetLeft(ledStack, 52.5);
                c.Children.Add(ledStack);

                // Display numérico LCD LED
                var bezel = new System.Windows.Controls.Border { Width = 110, Height = 38, Background = System.Windows.Media.Brushes.Black, BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 50, 60)), BorderThickness = new System.Windows.Thickness(1.5), CornerRadius = new System.Windows.CornerRadius(6) };
                // (400 − 110) / 2 = 145 centers the bezel across the panel. Vertically it spans
                // 112 to 150.
                System.Windows.Controls.Canvas.SetTop(bezel, 112); System.Windows.Controls.Canvas.SetLeft(bezel, (totalW - 110) / 2);
                c.Children.Add(bezel);

                // The readout starts as "000". It has the same width and left edge as the bezel,
                // but its top sits 5 units above the bezel's top edge.
                var txt = new System.Windows.Controls.TextBlock { Text = "000", Foreground = System.Windows.Media.Brushes.White, FontSize = 38, FontWeight = System.Windows.FontWeights.Bold, FontFamily = new System.Windows.Media.FontFamily("Impact"), TextAlignment = System.Windows.TextAlignment.Center, Width = 110 };
                System.Windows.Controls.Canvas.SetTop(txt, 107); System.Windows.Controls.Canvas.SetLeft(txt, (totalW - 110) / 2);
                c.Children.Add(txt);

                // --- INTEGRACIÓN DE TESTIGOS ---
                if (tipo.Contains("Tacometro"))
                {
                    // TACÓMETRO: Aceite (Rojo), Batería (Rojo), WaterTemp (Rojo), LowFuel (Naranja)
                    var iconOil = CrearTestigoIntegrado("Aceite", System.Windows.Media.Brushes.Red);
                    // The lamps sit at x 45, 95, 267 and 317 and are 38 wide. The outer pair
                    // leaves 45 units to each panel edge, and the inner pair leaves 67 units on
                    // each side of the center line at 200. All four share a top of 116.
                    System.Windows.Controls.Canvas.SetLeft(iconOil, 45); System.Windows.Controls.Canvas.SetTop(iconOil, 116); c.Children.Add(iconOil);

                    var iconBat = CrearTestigoIntegrado("Bateria", System.Windows.Media.Brushes.Red);
                    System.Windows.Controls.Canvas.SetLeft(iconBat, 95); System.Windows.Controls.Canvas.SetTop(iconBat, 116); c.Children.Add(iconBat);

                    var iconTemp = CrearTestigoIntegrado("WaterTemp", System.Windows.Media.Brushes.Red);
                    System.Windows.Controls.Canvas.SetLeft(iconTemp, 267); System.Windows.Controls.Canvas.SetTop(iconTemp, 116); c.Children.Add(iconTemp);

                    var iconFuel = CrearTestigoIntegrado("LowFuel", System.Windows.Media.Brushes.Orange);
                    System.Windows.Controls.Canvas.SetLeft(iconFuel, 317); System.Windows.Controls.Canvas.SetTop(iconFuel, 116); c.Children.Add(iconFuel);
                }
                else
                {
                    // VELOCIDAD: TC (Naranja), ABS (Naranja), PitLimiter (Azul), BrakeWarning (Rojo)
                    var iconTC = CrearTestigoIntegrado("TC", System.Windows.Media.Brushes.Orange);
                    // Any tipo that lacks "Tacometro" reaches this branch and gets the speed lamp
                    // set in the same four slots.
                    System.Windows.Controls.Canvas.SetLeft(iconTC, 45); System.Windows.Controls.Canvas.SetTop(iconTC, 116); c.Children.Add(iconTC);

                    var iconABS = CrearTestigoIntegrado("ABS", System.Windows.Media.Brushes.Orange);
                    System.Windows.Controls.Canvas.SetLeft(iconABS, 95); System.Windows.Controls.Canvas.SetTop(iconABS, 116); c.Children.Add(iconABS);

                    var iconPit = CrearTestigoIntegrado("PitLimiter", System.Windows.Media.Brushes.DodgerBlue);
                    // The pit lamp is DodgerBlue, and its translucent inner fill in
                    // CrearTestigoIntegrado uses the same RGB.
                    System.Windows.Controls.Canvas.SetLeft(iconPit, 267); System.Windows.Controls.Canvas.SetTop(iconPit, 116); c.Children.Add(iconPit);

                    var iconBrake = CrearTestigoIntegrado("BrakeWarning", System.Windows.Media.Brushes.Red);
                    System.Windows.Controls.Canvas.SetLeft(iconBrake, 317); System.Windows.Controls.Canvas.SetTop(iconBrake, 116); c.Children.Add(iconBrake);
                }
            }
            catch
            {
                // The error border is built only on failure. It has no size of its own, so it
                // stretches across the 400×200 grid. Because it is added last, it draws over any
                // layers added before the exception.
                var error = new System.Windows.Controls.Border { Background = System.Windows.Media.Brushes.DarkSlateGray, BorderBrush = System.Windows.Media.Brushes.Red, BorderThickness = new System.Windows.Thickness(2), CornerRadius = new System.Windows.CornerRadius(10) };
                // It shows the resource name that was asked for, on the line below the label.
                error.Child = new System.Windows.Controls.TextBlock { Text = "Falta fondo:\n" + nombreFondo, Foreground = System.Windows.Media.Brushes.White, TextAlignment = System.Windows.TextAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
                gridMaster.Children.Add(error);
            }

            // vb keeps tipo as its Tag even in the error case, so the panel carries the same
            // identifier either way.
            vb.Child = gridMaster;
            AddEl(vb, x, y);
        }

        // Método auxiliar para generar Testigos sin fondo que aceptan Tags dinámicos individuales
        private System.Windows.UIElement CrearTestigoIntegrado(string tipo, System.Windows.Media.Brush colorActivo)
        {
            // The container carries the lamp kind as its Tag. Its Border child fills the 38×32
            // area and is never dimmed, because the lowered opacity further down applies to the
            // icon alone.
            var grid = new System.Windows.Controls.Grid { Width = 38, Height = 32, Tag = tipo };
            grid.Children.Add(new System.Windows.Controls.Border { Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black), BorderBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(50, 50, 60)), BorderThickness = new System.Windows.Thickness(1.5), CornerRadius = new System.Windows.CornerRadius(5) });

            // innerIcon stays null for any tipo that matches none of the exact, case-sensitive
            // comparisons below. The lamp then has only its empty frame.
            UIElement innerIcon = null;

            if (tipo == "Aceite")
            {
                // Filled icons get a 16-unit Viewbox. The stroked icons below draw in a 40×40
                // canvas shrunk into 21 units, a factor of 0.525, so their 3-unit strokes render
                // about 1.6 units thick.
                var vb = new Viewbox { Width = 16, Height = 16 };
                var p = new System.Windows.Shapes.Path { Fill = colorActivo, Stretch = System.Windows.Media.Stretch.Uniform };
                p.Data = System.Windows.Media.Geometry.Parse("M 6 16 A 2 2 0 0 0 6 20 H 18 A 2 2 0 0 0 18 16 V 14 H 6 Z M 14 14 V 8 H 18 V 6 H 14 A 2 2 0 0 0 10 6 L 6 10 V 14 Z M 22 18 C 22 20 20 22 20 22 S 18 20 18 18 S 20 14 20 14 S 22 16 22 18 Z");
                vb.Child = p; innerIcon = vb;
            }
            else if (tipo == "Bateria")
            {
                var vb = new Viewbox { Width = 16, Height = 16 };
                var p = new System.Windows.Shapes.Path { Fill = colorActivo, Stretch = System.Windows.Media.Stretch.Uniform };
                p.Data = System.Windows.Media.Geometry.Parse("M 4 8 H 20 V 20 H 4 Z M 6 4 H 10 V 8 H 6 Z M 14 4 H 18 V 8 H 14 Z M 7 13 H 11 V 15 H 7 Z M 14 13 H 18 V 15 H 14 Z M 15 11 V 17 H 17 V 11 Z");
                vb.Child = p; innerIcon = vb;
            }
            else if (tipo == "WaterTemp")
            {
                // A fixed 40×40 canvas gives every stroked icon the same coordinate space and so
                // the same scale, whatever the extent of its own path.
                var canvas = new Canvas { Width = 40, Height = 40 };
                var p = new System.Windows.Shapes.Path { Stroke = colorActivo, StrokeThickness = 3, StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round };
                p.Data = System.Windows.Media.Geometry.Parse("M 20 8 A 3 3 0 0 0 17 11 V 24 A 5 5 0 1 0 23 24 V 11 A 3 3 0 0 0 20 8 Z M 20 14 H 24 M 20 18 H 23");
                canvas.Children.Add(p);
                var vb = new Viewbox { Width = 21, Height = 21 }; vb.Child = canvas; innerIcon = vb;
            }
            else if (tipo == "LowFuel")
            {
                var canvas = new Canvas { Width = 40, Height = 40 };
                var p = new System.Windows.Shapes.Path { Stroke = colorActivo, StrokeThickness = 3, StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round };
                // This is the same geometry as the key glyph in Fab_BCHor.
                p.Data = System.Windows.Media.Geometry.Parse("M 14 10 H 26 V 30 H 14 Z M 26 14 H 30 V 24 H 26 Z M 17 14 H 23 V 20 H 17 Z M 30 18 H 33 V 30");
                canvas.Children.Add(p);
                var vb = new Viewbox { Width = 21, Height = 21 }; vb.Child = canvas; innerIcon = vb;
            }
            else if (tipo == "TC")
            {
                var canvas = new Canvas { Width = 40, Height = 40 };
                // The 28×28 grid at offset 6 centers the ring in the 40×40 canvas, and the Grid
                // centers the text inside the ellipse.
                var gridIcono = new Grid { Width = 28, Height = 28 }; Canvas.SetLeft(gridIcono, 6); Canvas.SetTop(gridIcono, 6);
                gridIcono.Children.Add(new System.Windows.Shapes.Ellipse { Stroke = colorActivo, StrokeThickness = 3 });
                gridIcono.Children.Add(new System.Windows.Controls.TextBlock { Text = "TC", Foreground = colorActivo, FontSize = 14, FontWeight = System.Windows.FontWeights.Bold, FontFamily = new System.Windows.Media.FontFamily("Impact"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center });
                canvas.Children.Add(gridIcono);
                var vb = new Viewbox { Width = 21, Height = 21 }; vb.Child = canvas; innerIcon = vb;
            }
            else if (tipo == "ABS")
            {
                var canvas = new Canvas { Width = 40, Height = 40 };
                var gridIcono = new Grid { Width = 28, Height = 28 }; Canvas.SetLeft(gridIcono, 6); Canvas.SetTop(gridIcono, 6);
                gridIcono.Children.Add(new System.Windows.Shapes.Ellipse { Stroke = colorActivo, StrokeThickness = 3 });
                // The smaller 9-point size fits three letters inside the same 28-unit ring that
                // "TC" uses.
                gridIcono.Children.Add(new System.Windows.Controls.TextBlock { Text = "ABS", Foreground = colorActivo, FontSize = 9, FontWeight = System.Windows.FontWeights.Bold, FontFamily = new System.Windows.Media.FontFamily("Impact"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 1, 0, 0) });
                // The two arcs at x 4 and 36 run from y 10 to 30 and bracket the ring from
                // outside. Their opposite sweep flags make them bow outward on each side. They are
                // added before the grid, so the ring draws over them.
                canvas.Children.Add(new System.Windows.Shapes.Path { Stroke = colorActivo, StrokeThickness = 3, StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round, Data = System.Windows.Media.Geometry.Parse("M 4 10 A 16 16 0 0 0 4 30 M 36 10 A 16 16 0 0 1 36 30") });
                canvas.Children.Add(gridIcono);
                var vb = new Viewbox { Width = 21, Height = 21 }; vb.Child = canvas; innerIcon = vb;
            }
            else if (tipo == "PitLimiter")
            {
                var canvas = new Canvas { Width = 40, Height = 40 };
                // A 32×22 grid at (4, 9) centers a wide rounded rectangle in the 40×40 canvas.
                var gridIcono = new Grid { Width = 32, Height = 22 }; Canvas.SetLeft(gridIcono, 4); Canvas.SetTop(gridIcono, 9);
                // The fill is a fixed translucent blue with alpha 40, and it does not follow
                // colorActivo.
                gridIcono.Children.Add(new System.Windows.Shapes.Rectangle { Stroke = colorActivo, StrokeThickness = 2.5, RadiusX = 3, RadiusY = 3, Fill = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(40, 30, 144, 255)) });
                gridIcono.Children.Add(new System.Windows.Controls.TextBlock { Text = "PIT", Foreground = colorActivo, FontSize = 12, FontWeight = System.Windows.FontWeights.Bold, FontFamily = new System.Windows.Media.FontFamily("Impact"), HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 1, 0, 0) });
                canvas.Children.Add(gridIcono);
                var vb = new Viewbox { Width = 21, Height = 21 }; vb.Child = canvas; innerIcon = vb;
            }
            else if (tipo == "BrakeWarning")
            {
                var canvas = new Canvas { Width = 40, Height = 40 };
                var gridIcono = new Grid { Width = 28, Height = 28 }; Canvas.SetLeft(gridIcono, 6); Canvas.SetTop(gridIcono, 6);
                gridIcono.Children.Add(new System.Windows.Shapes.Ellipse { Stroke = colorActivo, StrokeThickness = 3 });
                // This draws a long stroke from y 6 to 16 and a 1-unit stroke at 21–22, both on
                // the grid's center line at x 14. Round caps turn the short one into a dot.
                gridIcono.Children.Add(new System.Windows.Shapes.Path { Stroke = colorActivo, StrokeThickness = 3, StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round, Data = System.Windows.Media.Geometry.Parse("M 14 6 V 16 M 14 21 V 22") });
                // These are the same outward bracket arcs as the ABS icon, drawn beneath the ring.
                canvas.Children.Add(new System.Windows.Shapes.Path { Stroke = colorActivo, StrokeThickness = 3, StrokeStartLineCap = System.Windows.Media.PenLineCap.Round, StrokeEndLineCap = System.Windows.Media.PenLineCap.Round, Data = System.Windows.Media.Geometry.Parse("M 4 10 A 16 16 0 0 0 4 30 M 36 10 A 16 16 0 0 1 36 30") });
                canvas.Children.Add(gridIcono);
                var vb = new Viewbox { Width = 21, Height = 21 }; vb.Child = canvas; innerIcon = vb;
            }

            if (innerIcon != null)
            {
                // The 0.35 dimming is set on the icon only, so the frame stays at full strength.
                innerIcon.Opacity = 0.35; // Estado apagado mate corporativo
                grid.Children.Add(innerIcon);
            }

            // The method returns a UIElement, which Fab_PDig positions with Canvas attached
            // properties. An unknown kind still returns a framed, empty lamp.
            return grid;
        }

    }
}
