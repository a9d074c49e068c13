/*
 * Builds the ready-made dashboard widgets and places them on the design canvas at a given point.
 * Each Fab_ method assembles a fixed-size WPF visual tree, mostly a Viewbox around a Grid, with a
 * Border background and sample text or shapes, and gives the root a Tag string. Every factory ends
 * in AddEl, which wires events, positions the element on LienzoDashboard and selects it. The
 * readouts are static sample values, and the radar and track map come with named or positioned
 * child shapes at known design coordinates. The subtitles widget reads the pilot and engineer
 * names from the input boxes once, at creation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Xml.XPath;
using Microsoft.Win32;
using vJoyInterfaceWrap;

namespace DashboardSimRacing {
    public partial class MainWindow : Window {

        // --- FABRICAS DE COMPONENTES GENERICOS ---

        private void Fab_4RuedasGrid(double x, double y)
        {
            // The Viewbox and the inner Grid share the same 280x200 design size, so the content is
            // laid out at that size and Stretch.Fill scales it, possibly unevenly, when the
            // Viewbox is resized.
            var box = new Viewbox { Width = 280, Height = 200, Tag = "Visual4Ruedas", Stretch = Stretch.Fill };
            var grid = new Grid { Width = 280, Height = 200 };
            // Added first so it sits behind the StackPanel as the card background and frame.
            grid.Children.Add(new Border {
                Background = new SolidColorBrush(Color.FromRgb(15, 15, 20)),
                BorderBrush = Brushes.Cyan,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8)
            });

            var stack = new StackPanel { Margin = new Thickness(10) };
            stack.Children.Add(new TextBlock {
                Text = "CHASSIS / TIRES STATUS",
                Foreground = Brushes.Cyan,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            });

            // A UniformGrid fills row by row, so the four boxes land as FL and FR on top and RL
            // and RR below, matching the car layout.
            var uGrid = new UniformGrid { Rows = 2, Columns = 2 };
            // The pressures and temperatures are fixed sample strings, so the widget shows the
            // same values every time it is created.
            uGrid.Children.Add(CrearMiniRuedaBox("FL (Del. Izq.)", "27.6 PSI", "82°C"));
            uGrid.Children.Add(CrearMiniRuedaBox("FR (Del. Der.)", "27.8 PSI", "84°C"));
            uGrid.Children.Add(CrearMiniRuedaBox("RL (Tras. Izq.)", "27.2 PSI", "79°C"));
            uGrid.Children.Add(CrearMiniRuedaBox("RR (Tras. Der.)", "27.4 PSI", "80°C"));

            stack.Children.Add(uGrid);
            grid.Children.Add(stack);
            box.Child = grid;
            AddEl(box, x, y);
        }

        /// <summary>
        /// Builds one wheel cell of three stacked lines: position label, pressure in large Impact
        /// type, and temperature prefixed with "Temp: " in green.
        /// </summary>
        private Border CrearMiniRuedaBox(string pos, string psi, string temp)
        {
            var b = new Border {
                Background = new SolidColorBrush(Color.FromRgb(25, 25, 30)),
                BorderBrush = Brushes.DarkGray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(4),
                Padding = new Thickness(6)
            };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = pos, Foreground = Brushes.LightGray, FontSize = 10, FontWeight = FontWeights.Bold });
            sp.Children.Add(new TextBlock { Text = psi, Foreground = Brushes.White, FontSize = 14, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Impact") });
            sp.Children.Add(new TextBlock { Text = "Temp: " + temp, Foreground = Brushes.LimeGreen, FontSize = 11 });
            b.Child = sp;
            return b;
        }

        private void Fab_4FrenosGrid(double x, double y)
        {
            // Same structure as the tyre grid, but at 260x160 with a red frame, since each cell
            // holds two lines instead of three.
            var box = new Viewbox { Width = 260, Height = 160, Tag = "Visual4Frenos", Stretch = Stretch.Fill };
            var grid = new Grid { Width = 260, Height = 160 };
            grid.Children.Add(new Border {
                Background = new SolidColorBrush(Color.FromRgb(15, 15, 20)),
                BorderBrush = Brushes.Red,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8)
            });

            var stack = new StackPanel { Margin = new Thickness(10) };
            stack.Children.Add(new TextBlock {
                Text = "BRAKE TEMPERATURES",
                Foreground = Brushes.Red,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 8)
            });

            var uGrid = new UniformGrid { Rows = 2, Columns = 2 };
            uGrid.Children.Add(CrearMiniFrenoBox("FL", "620°C"));
            uGrid.Children.Add(CrearMiniFrenoBox("FR", "645°C"));
            uGrid.Children.Add(CrearMiniFrenoBox("RL", "510°C"));
            uGrid.Children.Add(CrearMiniFrenoBox("RR", "525°C"));

            stack.Children.Add(uGrid);
            grid.Children.Add(stack);
            box.Child = grid;
            AddEl(box, x, y);
        }

        /// <summary>
        /// Prefixes the position with "BRAKE ", so "FL" is shown as "BRAKE FL", above the
        /// temperature in orange-red.
        /// </summary>
        private Border CrearMiniFrenoBox(string pos, string temp)
        {
            var b = new Border {
                Background = new SolidColorBrush(Color.FromRgb(25, 25, 30)),
                BorderBrush = Brushes.DarkGray,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4),
                Margin = new Thickness(4),
                Padding = new Thickness(6)
            };
            var sp = new StackPanel();
            sp.Children.Add(new TextBlock { Text = "BRAKE " + pos, Foreground = Brushes.LightGray, FontSize = 10, FontWeight = FontWeights.Bold });
            sp.Children.Add(new TextBlock { Text = temp, Foreground = Brushes.OrangeRed, FontSize = 16, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Impact") });
            b.Child = sp;
            return b;
        }

        /// <summary>
        /// Turns a data tag into a title by removing the two known prefixes and every closing
        /// bracket, then uppercasing. For example "[DataCorePlugin.GameData.NewData.SpeedKmh]"
        /// becomes "SPEEDKMH" and "[DataCorePlugin.Computed.Fuel_Litres]" becomes "FUEL_LITRES". A
        /// tag with neither prefix keeps its leading bracket, so "[X.Y]" comes out as "[X.Y".
        /// </summary>
        private string ObtenerTituloAmigable(string tag)
        {
            return tag.Replace("[DataCorePlugin.GameData.NewData.", "")
                      .Replace("[DataCorePlugin.Computed.", "")
                      .Replace("]", "")
                      .ToUpper();
        }

        /// <summary>
        /// Creates a value readout sized w by h whose root carries the given tag, with the title
        /// derived from that tag and txt as the initial value.
        /// </summary>
        private void Fab_TextConTitulo(double x, double y, string txt, string tag, double w, double h)
        {
            var vb = new Viewbox { Width = w, Height = h, Tag = tag, Stretch = Stretch.Fill };
            var g = new Grid { Width = w, Height = h };
            // Row 0 is a fixed 18 units for the title, and the star row gives all the remaining
            // height to the value, so for h = 80 the value row gets 62.
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(18) });
            g.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            // DownOnly lets a long title shrink to fit the row width but never enlarges a short
            // one beyond FontSize 11.
            var titleBox = new Viewbox {
                Stretch = Stretch.Uniform,
                StretchDirection = StretchDirection.DownOnly,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(2, 0, 2, 0)
            };
            var tbTitle = new TextBlock {
                Text = ObtenerTituloAmigable(tag),
                Foreground = Brushes.DarkGray,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                FontFamily = new FontFamily("Segoe UI")
            };
            titleBox.Child = tbTitle;
            Grid.SetRow(titleBox, 0);
            g.Children.Add(titleBox);

            var valTB = new TextBlock {
                Text = txt,
                Foreground = Brushes.White,
                FontSize = 28,
                TextAlignment = TextAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                FontFamily = new FontFamily("Impact")
            };
            Grid.SetRow(valTB, 1);
            g.Children.Add(valTB);

            vb.Child = g;
            AddEl(vb, x, y);
        }

        private void Fab_ImgFondo(double x, double y) {
            // The filter only offers .png and .jpg files, and nothing happens if the dialog is
            // cancelled.
            var d = new OpenFileDialog() { Title = "Importar Imagen", Filter = "Imágenes (*.png;*.jpg)|*.png;*.jpg" };
            if (d.ShowDialog().GetValueOrDefault()) {
                try {
                    var bmp = new System.Windows.Media.Imaging.BitmapImage();
                    bmp.BeginInit();
                    bmp.UriSource = new Uri(d.FileName);
                    // OnLoad decodes the whole image during EndInit, so the file is not held open
                    // after loading.
                    bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    bmp.EndInit();
                    // The image starts at 150x150 regardless of the picture's own size, and its
                    // Tag is ImgImp.
                    var img = new Image() { Source = bmp, Width = 150, Height = 150, Tag = "ImgImp" };
                    // If the URI or decoding throws, the catch reports it and no element is
                    // added.
                    AddEl(img, x, y);
                } catch (Exception ex) {
                    MessageBox.Show("No se pudo cargar la imagen: " + ex.Message, "Importar Imagen", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        /// <summary>
        /// Every factory ends here, so this is the single point where a new widget joins the
        /// canvas. ConfigurarEventosElemento runs on the element before it is added, and
        /// SeleccionarElemento runs only after it is a child of LienzoDashboard.
        /// </summary>
        private void AddEl(FrameworkElement el, double x, double y) {
            ConfigurarEventosElemento(el);
            // Canvas.Left and Canvas.Top are attached properties, so they can be set before the
            // element joins the canvas and take effect once it does.
            Canvas.SetLeft(el, x);
            Canvas.SetTop(el, y);
            this.LienzoDashboard.Children.Add(el);
            SeleccionarElemento(el);
        }

        // ================= NUEVAS FABRICAS DE TELEMETRÍA DE IA Y STREAMING =================

        private void Fab_IngenieroRadio(double x, double y) {
            // A small 60x50 badge holding only a microphone glyph on a dark blue card.
            var box = new Viewbox { Width = 60, Height = 50, Tag = "IA_RadioStatus", Stretch = Stretch.Fill };
            var grid = new Grid { Width = 60, Height = 50 };
            grid.Children.Add(new Border {
                Background = new SolidColorBrush(Color.FromRgb(15, 25, 40)),
                BorderBrush = Brushes.DeepSkyBlue,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(8)
            });
            // The trailing U+FE0F selector asks for the emoji form of the microphone glyph rather
            // than a plain text symbol.
            grid.Children.Add(new TextBlock { Text = "🎙\uFE0F", FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            box.Child = grid;
            AddEl(box, x, y);
        }

        private void Fab_IngenieroSubtitulos(double x, double y) {
            // Both names are read once here, so later edits to the input boxes do not change
            // widgets that already exist. The engineer name is uppercased, while the pilot name
            // keeps its casing.
            string nombrePiloto = InputNombrePiloto.Text;
            string nombreIngeniero = InputNombreIngeniero.Text.ToUpper();

            var box = new Viewbox { Width = 300, Height = 50, Tag = "[FENSAVEX_AI.Engineer.Subtitles]", Stretch = Stretch.Fill };
            var grid = new Grid { Width = 300, Height = 50 };
            // Alpha 200 of 255 leaves the background slightly see-through.
            grid.Children.Add(new Border {
                Background = new SolidColorBrush(Color.FromArgb(200, 10, 10, 15)),
                BorderBrush = Brushes.DeepSkyBlue,
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(4)
            });
            var sp = new StackPanel { Margin = new Thickness(8, 4, 8, 4) };
            sp.Children.Add(new TextBlock { Text = nombreIngeniero + " (Ingeniero):", FontSize = 9, FontWeight = FontWeights.Bold, Foreground = Brushes.DeepSkyBlue });
            // The sample line puts the pilot name into a fixed sentence, for example "Copiado Ana,
            // vamos a subir el Brake Bias al 56%." when the pilot box holds Ana.
            sp.Children.Add(new TextBlock { 
                Text = $"Copiado {nombrePiloto}, vamos a subir el Brake Bias al 56%.", 
                FontSize = 13, 
                FontWeight = FontWeights.SemiBold, 
                Foreground = Brushes.White 
            });
            grid.Children.Add(sp);
            box.Child = grid;
            AddEl(box, x, y);
        }

        private void Fab_IngenieroCoach(double x, double y) {
            // Shows a fixed sample tip under a green header, and its Tag is the bracketed coaching
            // data key.
            var box = new Viewbox { Width = 250, Height = 70, Tag = "[FENSAVEX_AI.LiveCoach.Advice]", Stretch = Stretch.Fill };
            var grid = new Grid { Width = 250, Height = 70 };
            grid.Children.Add(new Border {
                Background = new SolidColorBrush(Color.FromRgb(20, 20, 25)),
                BorderBrush = Brushes.LimeGreen,
                BorderThickness = new Thickness(2),
                CornerRadius = new CornerRadius(6)
            });
            var sp = new StackPanel { Margin = new Thickness(10, 6, 10, 6) };
            sp.Children.Add(new TextBlock { Text = "💡 LIVE COACH ADVICE", FontSize = 10, FontWeight = FontWeights.Bold, Foreground = Brushes.LimeGreen });
            sp.Children.Add(new TextBlock { Text = "Frena 5m antes en Curva 3", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brushes.White, Margin = new Thickness(0, 4, 0, 0) });
            grid.Children.Add(sp);
            box.Child = grid;
            AddEl(box, x, y);
        }

        private void Fab_Retrovisor(double x, double y) {
            // A placeholder frame showing a camera glyph and a caption, and its Tag is the
            // bracketed screen-capture key.
            var box = new Viewbox { Width = 300, Height = 100, Tag = "[ValreNia.ScreenCapture.Mirror]", Stretch = Stretch.Fill };
            var grid = new Grid { Width = 300, Height = 100 };
            grid.Children.Add(new Border {
                Background = new SolidColorBrush(Color.FromRgb(30, 30, 35)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(100, 100, 110)),
                BorderThickness = new Thickness(4),
                CornerRadius = new CornerRadius(6)
            });
            var sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            sp.Children.Add(new TextBlock { Text = "📷", FontSize = 30, HorizontalAlignment = HorizontalAlignment.Center, Foreground = Brushes.LightGray });
            sp.Children.Add(new TextBlock { Text = "RETROVISOR (Screen Capture)", FontSize = 14, FontWeight = FontWeights.Bold, Foreground = Brushes.LightGray, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 5, 0, 0) });
            grid.Children.Add(sp);
            box.Child = grid;
            AddEl(box, x, y);
        }

        // --- COMPONENTES CIRCULARES NATIVOS ---

        private void Fab_Radar(double x, double y) {
            // Unlike the other widgets, this Viewbox keeps the default Uniform stretch, so
            // resizing it never squashes the circles into ellipses.
            var box = new Viewbox { Width = 220, Height = 220, Tag = "RadarProximidad" };
            var grid = new Grid { Width = 220, Height = 220 };

            // With no size set, this ring stretches to fill the full 220x220 grid. Its stroke
            // takes its red and green components from MAX_MUESTRAS_IA.
            grid.Children.Add(new Ellipse {
                Fill = new SolidColorBrush(Color.FromArgb(200, 15, 15, 20)),
                Stroke = new SolidColorBrush(Color.FromArgb(255, MAX_MUESTRAS_IA, MAX_MUESTRAS_IA, 70)),
                StrokeThickness = 3
            });

            // A fixed Width and Height inside a Grid cell centres this dashed 150 ring, and the 80
            // ring below, on the radar centre at 110,110.
            grid.Children.Add(new Ellipse {
                Width = 150, Height = 150,
                Stroke = new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 4 }
            });

            grid.Children.Add(new Ellipse {
                Width = 80, Height = 80,
                Stroke = new SolidColorBrush(Color.FromArgb(100, 255, 255, 255)),
                StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 4, 4 }
            });

            // The Canvas is tagged CanvasRadar and overlays the rings at the same 220x220 size, so
            // its coordinates match the grid's.
            var carCanvas = new Canvas { Width = 220, Height = 220, Tag = "CanvasRadar" };
            
            // The two faint lines form a crosshair through the centre, 110, running from 15 to 205
            // on each axis.
            carCanvas.Children.Add(new Line { X1 = 110, Y1 = 15, X2 = 110, Y2 = 205, Stroke = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)), StrokeThickness = 1 });
            carCanvas.Children.Add(new Line { X1 = 15, Y1 = 110, X2 = 205, Y2 = 110, Stroke = new SolidColorBrush(Color.FromArgb(60, 255, 255, 255)), StrokeThickness = 1 });

            // At Left 103 and Top 94, a 14x32 rectangle is centred on the radar: 103 + 7 = 110 and
            // 94 + 16 = 110.
            var playerCar = new Rectangle { Width = 14, Height = 32, Fill = Brushes.Cyan, RadiusX = 3, RadiusY = 3, Tag = "JugadorRadar" };
            Canvas.SetLeft(playerCar, 103);
            Canvas.SetTop(playerCar, 94);
            carCanvas.Children.Add(playerCar);

            // Adds four rivals tagged RivalRadar_1 to RivalRadar_4, stacked on the player's spot
            // with Opacity 0 so none is visible until something moves them and raises their
            // opacity.
            for (int i = 1; i <= 4; i++) {
                var rivalCar = new Rectangle { Width = 14, Height = 32, Fill = Brushes.Red, RadiusX = 3, RadiusY = 3, Tag = "RivalRadar_" + i, Opacity = 0 };
                Canvas.SetLeft(rivalCar, 103);
                Canvas.SetTop(rivalCar, 94);
                carCanvas.Children.Add(rivalCar);
            }

            grid.Children.Add(carCanvas);
            box.Child = grid;
            AddEl(box, x, y);
        }

        private void Fab_Mapa(double x, double y) {
            var vb = new Viewbox { Width = 300, Height = 150, Tag = "MapaPistaDinamico", Stretch = Stretch.Fill };
            var g = new Grid { Width = 300, Height = 150 };

            // The two arcs of radius 110 by 55 run from 40,75 to 260,75 and back, closing a full
            // oval centred at 150,75 that spans x 40 to 260 and y 20 to 130.
            g.Children.Add(new System.Windows.Shapes.Path {
                Stroke = Brushes.DarkGray,
                StrokeThickness = 8,
                Data = Geometry.Parse("M 40 75 A 110 55 0 1 1 260 75 A 110 55 0 1 1 40 75")
            });

            // The white start line crosses the top of the oval at x 150, reaching from y 10 to 30
            // around the track's top edge at y 20.
            g.Children.Add(new Line { X1 = 150, Y1 = 10, X2 = 150, Y2 = 30, Stroke = Brushes.White, StrokeThickness = 3 });

            var canvas = new Canvas { Width = 300, Height = 150 };
            // At Left 142 and Top 12, the 16 unit dot is centred at 150,20, the top of the oval on
            // the start line. This dot is the only child of the overlay canvas and has no Tag.
            var playerDot = new Ellipse { Width = 16, Height = 16, Fill = Brushes.Red };
            Canvas.SetLeft(playerDot, 142);
            Canvas.SetTop(playerDot, 12);
            canvas.Children.Add(playerDot);

            g.Children.Add(canvas);
            vb.Child = g;
            AddEl(vb, x, y);
        }
    }
}
