/*
 * Builds the AI race-engineer screen in one pass, filling it with fixed starting values. A licence
 * gate runs first, and only then is the dashboard canvas emptied and rebuilt from new WPF
 * elements. Six pieces are made the same way: a fixed-size Grid inside a Viewbox with
 * Stretch.Fill, handed to AddEl with two numbers. Local helper functions stamp out the repeated
 * cards, meters and boxes. No built element is kept in a field; the ones holding values carry an
 * "IAG_" Tag string as their only name. The method ends by clearing the current selection and
 * hiding MarcoSeleccion, which must come after the canvas has been cleared and MarcoSeleccion
 * added back.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.Data.Common;
using WinForms = System.Windows.Forms;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Security.Cryptography;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Every call that passes the licence check throws away the canvas contents and builds new
        /// brushes and elements; nothing from an earlier call is reused.
        /// </summary>
        private void Gen_P_IngenieroIA()
        {
            // Returns a new brush on every call, so each card background is its own instance. The
            // gradient runs from top (0,0) to bottom (0,1) and is slightly lighter at the top.
            LinearGradientBrush CrearFondoTarjeta()
            {
                return new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1),
                    GradientStops = { new GradientStop(Color.FromRgb(18, 24, 34), 0.0), new GradientStop(Color.FromRgb(10, 14, 20), 1.0) } };
            }

            // When the flag is false, a modal licence dialog opens in the current language. Only a
            // dialog result of true sets the flag and lets the build continue; false or null
            // returns at once and leaves the canvas as it was. Once the flag is set, later calls
            // skip the dialog.
            if (!esVersionPro) {
                bool activado = new VentanaLicencia(idiomaActual).ShowDialog() == true;
                if (activado) { esVersionPro = true; } else { return; }
            }
            // Clear also drops MarcoSeleccion from the canvas, so it is put back straight away;
            // without this, the closing lines would hide a frame that is no longer on the canvas.
            LienzoDashboard.Children.Clear();
            LienzoDashboard.Children.Add(MarcoSeleccion);

            // The palette brushes are made once per call and shared by every piece below, so
            // changing a colour here changes every element built with that variable.
            Brush cianBrillo = new SolidColorBrush(Color.FromRgb(0, 229, 255));
            Brush verdeIdeal = new SolidColorBrush(Color.FromRgb(0, 230, 118));
            Brush rojoError = new SolidColorBrush(Color.FromRgb(255, 42, 85));
            Brush ambarAlerta = new SolidColorBrush(Color.FromRgb(255, 196, 0));
            Brush moradoPurpura = new SolidColorBrush(Color.FromRgb(213, 0, 249));
            Brush textoBlanco = new SolidColorBrush(Color.FromRgb(240, 244, 248));
            Brush textoGris = new SolidColorBrush(Color.FromRgb(138, 153, 173));
            Brush bordeNeutro = new SolidColorBrush(Color.FromRgb(38, 52, 74));

            // ===== ELEMENTO 173: HEADER DE INGENIERÍA =====
            Viewbox vbHeaderIng = new Viewbox { Width = 388, Height = 40, Tag = "IAG_Header", Stretch = Stretch.Fill };
            // The Grid is the same size as its Viewbox, so content starts at 1:1 scale. If the
            // Viewbox size changes, Stretch.Fill scales width and height independently and can
            // distort the text.
            Grid gridHeaderIng = new Grid { Width = 388, Height = 40 };
            gridHeaderIng.Children.Add(new Border { Background = CrearFondoTarjeta(), BorderBrush = bordeNeutro, BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(6) });
            // A 2-unit cyan strip pinned to the top and inset 12 on each side forms the accent
            // line. Its top corners are rounded to match the card's radius of 6, and it draws over
            // the background because it is added after it.
            gridHeaderIng.Children.Add(new Border { Height = 2, Background = cianBrillo, VerticalAlignment = VerticalAlignment.Top, CornerRadius = new CornerRadius(6, 6, 0, 0), Margin = new Thickness(12, 0, 12, 0) });

            StackPanel spIngHeader = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            // A translucent cyan fill (alpha 40 of 255) behind a solid cyan outline gives the
            // badge a tinted look.
            Border polIng = new Border { Background = new SolidColorBrush(Color.FromArgb(40, 0, 229, 255)), BorderBrush = cianBrillo, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2), Margin = new Thickness(0, 0, 8, 0) };
            polIng.Child = new TextBlock { Text = "AI CORE", Foreground = cianBrillo, FontSize = 9, FontWeight = FontWeights.Bold };
            spIngHeader.Children.Add(polIng);

            StackPanel spIngTit = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            spIngTit.Children.Add(new TextBlock { Text = "FENSAVEX TELEMETRY LAB & RACE ENGINEER", Foreground = textoBlanco, FontSize = 11, FontWeight = FontWeights.Bold });
            spIngTit.Children.Add(new TextBlock { Text = "TELEMETRÍA PREDICTIVA • ANÁLISIS DE CURVA EN VIVO", Foreground = textoGris, FontSize = 8.5, Tag = "IAG_StatusTxt" });
            spIngHeader.Children.Add(spIngTit);

            gridHeaderIng.Children.Add(spIngHeader);
            vbHeaderIng.Child = gridHeaderIng;
            AddEl(vbHeaderIng, 10, 8);

            // ===== ELEMENTO 174: SWITCH DE MODO =====
            Viewbox vbBtnModo = new Viewbox { Width = 192, Height = 40, Tag = "IAG_BtnModo", Stretch = Stretch.Fill };
            Grid gridBtnModo = new Grid { Width = 192, Height = 40 };
            // The border, dot, title and subtitle each carry their own Tag. All but the grey
            // subtitle start with the green brush.
            gridBtnModo.Children.Add(new Border { Tag = "IAG_ModoBorder", Background = new SolidColorBrush(Color.FromRgb(12, 32, 24)), BorderBrush = verdeIdeal, BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(6) });
            StackPanel spModo = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            spModo.Children.Add(new Ellipse { Tag = "IAG_ModoDot", Width = 9, Height = 9, Fill = verdeIdeal, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center });
            StackPanel spModoTxt = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            spModoTxt.Children.Add(new TextBlock { Tag = "IAG_ModoTxt", Text = "MODO ENTRENAMIENTO", Foreground = verdeIdeal, FontSize = 10.5, FontWeight = FontWeights.Bold });
            spModoTxt.Children.Add(new TextBlock { Tag = "IAG_ModoSub", Text = "Coach + HUD Ayudas + Pausa ON", Foreground = textoGris, FontSize = 8 });
            spModo.Children.Add(spModoTxt);
            gridBtnModo.Children.Add(spModo);
            vbBtnModo.Child = gridBtnModo;
            AddEl(vbBtnModo, 404, 8);

            // ===== ELEMENTO 175: SWITCH DE PANTALLA =====
            Viewbox vbBtnPantalla = new Viewbox { Width = 188, Height = 40, Tag = "IAG_BtnPantalla", Stretch = Stretch.Fill };
            Grid gridBtnPantalla = new Grid { Width = 188, Height = 40 };
            // This card starts in the cyan scheme rather than the green of the mode card. Its
            // title and subtitle both carry Tags.
            gridBtnPantalla.Children.Add(new Border { Tag = "IAG_PantBorder", Background = new SolidColorBrush(Color.FromRgb(14, 28, 44)), BorderBrush = cianBrillo, BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(6) });
            StackPanel spPant = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
            spPant.Children.Add(new TextBlock { Tag = "IAG_PantTxt", Text = "🖥️ PASAR A PANTALLA 1 [F10]", Foreground = textoBlanco, FontSize = 10, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
            spPant.Children.Add(new TextBlock { Tag = "IAG_PantSub", Text = "Analizar gráfica en pausa", Foreground = cianBrillo, FontSize = 8, HorizontalAlignment = HorizontalAlignment.Center });
            gridBtnPantalla.Children.Add(spPant);
            vbBtnPantalla.Child = gridBtnPantalla;
            // Read as left and top, the three header pieces share y=8 with 6-unit gaps: 10+388 =
            // 398 before 404, and 404+192 = 596 before 602. The row ends at 602+188 = 790.
            AddEl(vbBtnPantalla, 602, 8);

            // ===== ELEMENTO 176: OSCILOSCOPIO VISUAL =====
            Viewbox vbOscModule = new Viewbox { Width = 496, Height = 240, Tag = "IAG_OscModule", Stretch = Stretch.Fill };
            Grid gridOsc = new Grid { Width = 496, Height = 240 };
            gridOsc.Children.Add(new Border { Background = CrearFondoTarjeta(), BorderBrush = bordeNeutro, BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8) });

            Grid gridOscHeader = new Grid { Height = 28, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(12, 6, 12, 0) };
            gridOscHeader.Children.Add(new TextBlock { Text = "RADIOGRAFÍA DE CURVA // PEDALES", Foreground = cianBrillo, FontSize = 9.5, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
            StackPanel spLegend = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            // Appends a colour swatch and then its name to spLegend, so entries appear left to
            // right in call order. The swatch's left margin of 6 separates each entry from the one
            // before.
            void AddLeyenda(string nombre, Brush col) {
                spLegend.Children.Add(new Rectangle { Width = 8, Height = 3, Fill = col, RadiusX = 1, RadiusY = 1, Margin = new Thickness(6, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center });
                spLegend.Children.Add(new TextBlock { Text = nombre, Foreground = textoGris, FontSize = 7.8, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            }
            AddLeyenda("GAS", verdeIdeal); AddLeyenda("FRENO", rojoError); AddLeyenda("TRAIL IDEAL", cianBrillo); AddLeyenda("COASTING", ambarAlerta); AddLeyenda("ABS/TC", moradoPurpura);
            gridOscHeader.Children.Add(spLegend);
            gridOsc.Children.Add(gridOscHeader);

            // ClipToBounds on both the border and the plot canvas stops traces that pass the edges
            // from drawing over the card. A 472x146 border with a thickness of 1 leaves exactly
            // 470x144 inside, which is the size of the canvas.
            Border bordeCanvasOsc = new Border { Width = 472, Height = 146, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 34, 0, 0), Background = new SolidColorBrush(Color.FromRgb(7, 10, 15)), BorderBrush = new SolidColorBrush(Color.FromRgb(28, 38, 54)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), ClipToBounds = true };
            Canvas plotOsc = new Canvas { Width = 470, Height = 144, Tag = "IAG_CanvasOsc", ClipToBounds = true };
            // Vertical scale: y = 10 + i·31 gives 10, 41, 72, 103 and 134 for 100%, 75%, 50%, 25%
            // and 0%, so each 25% step is 31 units. Every trace below uses y=134 as 0% and about
            // y=10 as 100%. Each label sits 6 units higher so it centres on its line.
            string[] etiquetasEjeY = { "100%", "75%", "50%", "25%", "0%" };
            for (int i = 0; i < 5; i++) {
                double posY = 10 + (i * 31);
                plotOsc.Children.Add(new Line { X1 = 28, Y1 = posY, X2 = 466, Y2 = posY, Stroke = new SolidColorBrush(Color.FromArgb(35, 138, 153, 173)), StrokeThickness = 1, StrokeDashArray = new DoubleCollection { 4, 4 } });
                TextBlock etiquetaEje = new TextBlock { Text = etiquetasEjeY[i], Foreground = new SolidColorBrush(Color.FromArgb(110, 138, 153, 173)), FontSize = 7.5 };
                Canvas.SetLeft(etiquetaEje, 4); Canvas.SetTop(etiquetaEje, posY - 6);
                plotOsc.Children.Add(etiquetaEje);
            }
            // Vertical guides start at x=68 and step by 56 while below 466. That gives 68, 124,
            // 180, 236, 292, 348, 404 and 460, eight lines spanning the full 144 height.
            for (int xPos = 68; xPos < 466; xPos += 56) { plotOsc.Children.Add(new Line { X1 = xPos, Y1 = 0, X2 = xPos, Y2 = 144, Stroke = new SolidColorBrush(Color.FromArgb(20, 138, 153, 173)), StrokeThickness = 1 }); }

            // Children draw in the order they are added. The coasting layer therefore lies under
            // the pedal traces, the brake trace lies over the gas trace, and the event dots and
            // text pills lie over all of them.
            Canvas capaCoasting = new Canvas { Width = 470, Height = 144, Tag = "IAG_CoastLayer" };
            Rectangle cajaCoast = new Rectangle { Width = 38, Height = 6, Fill = new SolidColorBrush(Color.FromArgb(180, 255, 196, 0)), RadiusX = 2, RadiusY = 2 };
            // The bar spans x 242–280 and y 128–134, so it rests on the 0% line. It runs from
            // where the brake trace reaches zero (242) to where the dashed ideal trace ends (280).
            Canvas.SetLeft(cajaCoast, 242); Canvas.SetTop(cajaCoast, 128);
            capaCoasting.Children.Add(cajaCoast);
            plotOsc.Children.Add(capaCoasting);

            LinearGradientBrush gradienteGas = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1), GradientStops = { new GradientStop(Color.FromArgb(95, 0, 230, 118), 0.0), new GradientStop(Color.FromArgb(5, 0, 230, 118), 1.0) } };
            // The gas trace stays near 100% until x=115 and falls to 0% at x=130. It stays at zero
            // until x=250, then climbs back to about 100% by x=390.
            PointCollection puntosGas = new PointCollection { new Point(28, 12), new Point(75, 10), new Point(115, 10), new Point(130, 134), new Point(250, 134), new Point(280, 112), new Point(315, 68), new Point(350, 28), new Point(390, 12), new Point(464, 10) };
            // PointCollection(puntosGas) builds a separate collection, so adding the two baseline
            // points closes the filled shape without changing the line drawn from puntosGas. The
            // closing points run back along y=134, so the fill reaches down to 0% under the whole
            // trace.
            PointCollection puntosCerrarPolyGas = new PointCollection(puntosGas) { new Point(464, 134), new Point(28, 134) };
            plotOsc.Children.Add(new Polygon { Tag = "IAG_PolyGasArea", Points = puntosCerrarPolyGas, Fill = gradienteGas });
            plotOsc.Children.Add(new Polyline { Tag = "IAG_PolyGasLine", Points = puntosGas, Stroke = verdeIdeal, StrokeThickness = 2.2, StrokeLineJoin = PenLineJoin.Round });

            // The dashed reference trace rises from 0% at x=125 to about 97% at x=140, since
            // (134−14)/124 ≈ 0.97. It then tapers back to 0% at x=280.
            PointCollection puntosCarreraLateral = new PointCollection { new Point(125, 134), new Point(140, 14), new Point(175, 28), new Point(215, 74), new Point(255, 115), new Point(280, 134) };
            plotOsc.Children.Add(new Polyline { Tag = "IAG_PolyIdeal", Points = puntosCarreraLateral, Stroke = cianBrillo, StrokeThickness = 1.6, StrokeDashArray = new DoubleCollection { 4, 3 }, StrokeLineJoin = PenLineJoin.Round, Opacity = 0.85 });

            LinearGradientBrush gradienteFreno = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1), GradientStops = { new GradientStop(Color.FromArgb(105, 255, 42, 85), 0.0), new GradientStop(Color.FromArgb(5, 255, 42, 85), 1.0) } };
            // The brake trace is zero until x=122, peaks near 100% at x=136, and releases to zero
            // at x=242. The series already ends on the baseline at x=464, so the closing points
            // added next repeat baseline points.
            PointCollection puntosFreno = new PointCollection { new Point(28, 134), new Point(122, 134), new Point(136, 12), new Point(170, 14), new Point(200, 32), new Point(225, 96), new Point(242, 134), new Point(464, 134) };
            PointCollection puntosCerrarPolyFreno = new PointCollection(puntosFreno) { new Point(464, 134), new Point(28, 134) };
            plotOsc.Children.Add(new Polygon { Tag = "IAG_PolyBrkArea", Points = puntosCerrarPolyFreno, Fill = gradienteFreno });
            plotOsc.Children.Add(new Polyline { Tag = "IAG_PolyBrkLine", Points = puntosFreno, Stroke = rojoError, StrokeThickness = 2.2, StrokeLineJoin = PenLineJoin.Round });

            Canvas capaNodosEventos = new Canvas { Width = 470, Height = 144, Tag = "IAG_NodesLayer" };
            // Three purple dots sit at x=142, 154 and 166 with y=10, over the top of the brake
            // peak. The left and top values place each 6-unit dot's corner, not its centre.
            for (int p = 0; p < 3; p++) { Ellipse puntoTC = new Ellipse { Width = 6, Height = 6, Fill = moradoPurpura, Stroke = Brushes.White, StrokeThickness = 1 }; Canvas.SetLeft(puntoTC, 142 + (p * 12)); Canvas.SetTop(puntoTC, 10); capaNodosEventos.Children.Add(puntoTC); }
            Ellipse puntoABS = new Ellipse { Width = 6, Height = 6, Fill = ambarAlerta, Stroke = Brushes.White, StrokeThickness = 1 };
            // The single amber dot's centre, at (335, 45), lies on the rising gas segment from
            // (315,68) to (350,28): 68 − 40·(20/35) ≈ 45.
            Canvas.SetLeft(puntoABS, 332); Canvas.SetTop(puntoABS, 42);
            capaNodosEventos.Children.Add(puntoABS);
            plotOsc.Children.Add(capaNodosEventos);

            // Both pills use a mostly opaque dark fill (alpha 200), so their text stays readable
            // over the traces.
            Border pillApex = new Border { Background = new SolidColorBrush(Color.FromArgb(200, 12, 20, 32)), BorderBrush = cianBrillo, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2) };
            pillApex.Child = new TextBlock { Tag = "IAG_ApexPillTxt", Text = "VÉRTICE: 86 KM/H (-3 vs BEST)", Foreground = cianBrillo, FontSize = 8.5, FontWeight = FontWeights.Bold };
            // The apex pill at x=195 and the pedals pill at x=330 share y=6, near the top of the
            // plot.
            Canvas.SetLeft(pillApex, 195); Canvas.SetTop(pillApex, 6);
            plotOsc.Children.Add(pillApex);

            Border pillEntrada = new Border { Background = new SolidColorBrush(Color.FromArgb(200, 12, 20, 32)), BorderBrush = bordeNeutro, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 2, 6, 2) };
            pillEntrada.Child = new TextBlock { Tag = "IAG_PedalsPillTxt", Text = "EN VIVO: GAS 100% | FRENO 0%", Foreground = textoBlanco, FontSize = 8.5, FontWeight = FontWeights.Bold };
            Canvas.SetLeft(pillEntrada, 330); Canvas.SetTop(pillEntrada, 6);
            plotOsc.Children.Add(pillEntrada);

            bordeCanvasOsc.Child = plotOsc;
            gridOsc.Children.Add(bordeCanvasOsc);

            // Three equal columns span 472 units (496 minus the 12+12 margin), anchored to the
            // bottom of the card beneath the plot.
            UniformGrid ufMedidores = new UniformGrid { Rows = 1, Columns = 3, VerticalAlignment = VerticalAlignment.Bottom, Height = 46, Margin = new Thickness(12, 0, 12, 6) };

            // Builds one meter: the title on the left and the value on the right share one Grid
            // cell, with a 6-high track and a left-aligned bar below. The bar width is in layout
            // units, not percent. Each column is 472/3 ≈ 157.3 wide, and removing 6 of margin, 2
            // of border and 16 of padding leaves a track of about 133.3. So a width of 115 fills
            // ≈86% and 124 fills ≈93%. ClipToBounds cuts off any bar wider than the track.
            Border CrearMedidorHabilidad(string titulo, string valorIni, double anchoIni, Brush colorBarra, string tagBarra, string tagTxt) {
                // The border's blue channel is MAX_MUESTRAS_IA cast to byte, so changing that
                // value also changes this border's colour.
                Border m = new Border { Background = new SolidColorBrush(Color.FromRgb(11, 16, 24)), BorderBrush = new SolidColorBrush(Color.FromRgb(30, 42, (byte)MAX_MUESTRAS_IA)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Margin = new Thickness(3, 0, 3, 0), Padding = new Thickness(8, 4, 8, 4) };
                StackPanel spM = new StackPanel();
                Grid gridT = new Grid();
                gridT.Children.Add(new TextBlock { Text = titulo, Foreground = textoGris, FontSize = 7.8, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
                gridT.Children.Add(new TextBlock { Tag = tagTxt, Text = valorIni, Foreground = colorBarra, FontSize = 10.5, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
                spM.Children.Add(gridT);

                Grid tanque = new Grid { Height = 6, Background = new SolidColorBrush(Color.FromRgb(22, 30, 42)), Margin = new Thickness(0, 6, 0, 0), ClipToBounds = true };
                tanque.Children.Add(new Rectangle { Tag = tagBarra, Width = anchoIni, Height = 6, Fill = colorBarra, HorizontalAlignment = HorizontalAlignment.Left, RadiusX = 3, RadiusY = 3 });
                spM.Children.Add(tanque);
                m.Child = spM;
                return m;
            }
            ufMedidores.Children.Add(CrearMedidorHabilidad("SUAVIDAD FRENADA", "86%", 115, cianBrillo, "IAG_BarSuavidad", "IAG_TxtSuavidad"));
            ufMedidores.Children.Add(CrearMedidorHabilidad("EFICIENCIA TRACCIÓN", "92%", 124, verdeIdeal, "IAG_BarTraccion", "IAG_TxtTraccion"));
            ufMedidores.Children.Add(CrearMedidorHabilidad("TIEMPO MUERTO", "0.35s", 45, ambarAlerta, "IAG_BarCoast", "IAG_TxtCoast"));
            gridOsc.Children.Add(ufMedidores);
            vbOscModule.Child = gridOsc;
            AddEl(vbOscModule, 10, 54);

            // ===== ELEMENTO 177: COACH DE VUELTA Y SECTORES =====
            Viewbox vbCoachModule = new Viewbox { Width = 496, Height = 172, Tag = "IAG_CoachModule", Stretch = Stretch.Fill };
            Grid gridCoach = new Grid { Width = 496, Height = 172 };
            gridCoach.Children.Add(new Border { Background = CrearFondoTarjeta(), BorderBrush = bordeNeutro, BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8) });

            UniformGrid ufSectores = new UniformGrid { Rows = 1, Columns = 4, Height = 52, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(10, 8, 10, 0) };
            // Builds one sector box. The status colour paints both the thicker 2-unit top edge and
            // the status line, so a single brush marks the box's state.
            Border CrearCajaSector(string titulo, string val, string estado, Brush colEstado, string tagBox, string tagVal, string tagEst) {
                Border caja = new Border { Tag = tagBox, Background = new SolidColorBrush(Color.FromRgb(11, 16, 24)), BorderBrush = colEstado, BorderThickness = new Thickness(1, 2, 1, 1), CornerRadius = new CornerRadius(5), Margin = new Thickness(3, 0, 3, 0), Padding = new Thickness(6, 3, 6, 3) };
                StackPanel spC = new StackPanel();
                spC.Children.Add(new TextBlock { Text = titulo, Foreground = textoGris, FontSize = 8, FontWeight = FontWeights.Bold });
                spC.Children.Add(new TextBlock { Tag = tagVal, Text = val, Foreground = textoBlanco, FontSize = 14, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 1, 0, 1) });
                spC.Children.Add(new TextBlock { Tag = tagEst, Text = estado, Foreground = colEstado, FontSize = 8, FontWeight = FontWeights.Bold });
                caja.Child = spC;
                return caja;
            }
            ufSectores.Children.Add(CrearCajaSector("SECTOR 1", "-0.142s", "✔ RÉCORD S1", verdeIdeal, "IAG_Sec1Box", "IAG_Sec1Val", "IAG_Sec1Est"));
            ufSectores.Children.Add(CrearCajaSector("SECTOR 2", "+0.385s", "⚠ FRENADA BRUSCA", rojoError, "IAG_Sec2Box", "IAG_Sec2Val", "IAG_Sec2Est"));
            ufSectores.Children.Add(CrearCajaSector("SECTOR 3", "+0.090s", "⚡ INTRUSIÓN TC", ambarAlerta, "IAG_Sec3Box", "IAG_Sec3Val", "IAG_Sec3Est"));
            // The fourth column holds the optimal-lap box, built with the same layout as the three
            // sector boxes.
            ufSectores.Children.Add(CrearCajaSector("VUELTA ÓPTIMA IA", "01:42.180", "🎯 MARGEN -0.47s", cianBrillo, "IAG_OptBox", "IAG_VueltaOptVal", "IAG_OptEst"));
            gridCoach.Children.Add(ufSectores);

            // The box is anchored to the bottom with a margin of 10, so it starts at 172 − 10 − 96
            // = 66. That is below the sector row, which ends at 8 + 52 = 60.
            Border cajaConsejoIA = new Border { Height = 96, VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(12, 0, 12, 10), Background = new SolidColorBrush(Color.FromRgb(8, 13, 21)), BorderBrush = new SolidColorBrush(Color.FromArgb(120, 0, 229, 255)), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(6), Padding = new Thickness(12, 8, 12, 8) };
            StackPanel spConsejoIA = new StackPanel();
            spConsejoIA.Children.Add(new TextBlock { Tag = "IAG_DiagCabecera", Text = "🎧 ANÁLISIS EN VIVO DEL INGENIERO IA // DONDE MEJORAR TU TIEMPO", Foreground = cianBrillo, FontSize = 9.5, FontWeight = FontWeights.Bold });
            // Wrapping lets the long fault and advice lines break within the width of the box
            // instead of running on as one line.
            spConsejoIA.Children.Add(new TextBlock { Tag = "IAG_DiagFallo", Text = "⚠️ FALLO DETECTADO (SECTOR 2): Sueltas el freno de golpe del 95% al 0% antes del vértice y dejas 0.35s de tiempo muerto.", Foreground = ambarAlerta, FontSize = 11, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 3) });
            spConsejoIA.Children.Add(new TextBlock { Tag = "IAG_DiagConsejo", Text = "💡 CÓMO SER MÁS RÁPIDO: Mantén un 20% de presión de freno hasta tocar el vértice (línea azul punteada) para cargar el morro y acelerar 4 metros antes.", Foreground = textoBlanco, FontSize = 10.5, TextWrapping = TextWrapping.Wrap });
            cajaConsejoIA.Child = spConsejoIA;
            gridCoach.Children.Add(cajaConsejoIA);
            vbCoachModule.Child = gridCoach;
            // Read as left and top, the coach card sits under the plot card: 54 + 240 = 294 leaves
            // a gap of 6 before 300. Its bottom, 300 + 172 = 472, matches the setup card's bottom
            // of 54 + 418.
            AddEl(vbCoachModule, 10, 300);

            // ===== ELEMENTO 178: SETUP RECOMMENDATOR =====
            Viewbox vbSetupModule = new Viewbox { Width = 278, Height = 418, Tag = "IAG_SetupModule", Stretch = Stretch.Fill };
            Grid gridSetup = new Grid { Width = 278, Height = 418 };
            gridSetup.Children.Add(new Border { Background = CrearFondoTarjeta(), BorderBrush = bordeNeutro, BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(8) });

            StackPanel spSetupList = new StackPanel { Margin = new Thickness(12, 10, 12, 10) };
            Grid gridSetupCab = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            gridSetupCab.Children.Add(new TextBlock { Text = "⚙️ RECOMENDADOR DE SETUP IA", Foreground = cianBrillo, FontSize = 10.5, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center });
            // The badge is right-aligned in the same Grid cell as the left-aligned title, so both
            // share one row.
            Border polCondPista = new Border { Background = new SolidColorBrush(Color.FromRgb(16, 38, 28)), BorderBrush = verdeIdeal, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1), HorizontalAlignment = HorizontalAlignment.Right };
            polCondPista.Child = new TextBlock { Tag = "IAG_CondicionBadge", Text = "SECO • ÓPTIMO", Foreground = verdeIdeal, FontSize = 8, FontWeight = FontWeights.Bold };
            gridSetupCab.Children.Add(polCondPista);
            spSetupList.Children.Add(gridSetupCab);

            // UniformGrid fills row by row, putting aerodynamics and engine on the top row and
            // brake bias and aids on the bottom row.
            UniformGrid ufCarSetup = new UniformGrid { Rows = 2, Columns = 2, Height = 128, Margin = new Thickness(0, 0, 0, 10) };
            // Builds one setup card with a grey title, a coloured value and a white note stacked
            // in that order. Only the value and the note get Tags.
            Border CrearTarjetaSetup(string titulo, string valor, string consejo, Brush colValor, string tagVal, string tagNota) {
                Border t = new Border { Background = new SolidColorBrush(Color.FromRgb(11, 16, 24)), BorderBrush = new SolidColorBrush(Color.FromRgb(32, 45, 64)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Margin = new Thickness(2.5), Padding = new Thickness(7, 4, 7, 4) };
                StackPanel sp = new StackPanel();
                sp.Children.Add(new TextBlock { Text = titulo, Foreground = textoGris, FontSize = 7.5, FontWeight = FontWeights.Bold });
                sp.Children.Add(new TextBlock { Tag = tagVal, Text = valor, Foreground = colValor, FontSize = 12.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 0, 2) });
                sp.Children.Add(new TextBlock { Tag = tagNota, Text = consejo, Foreground = textoBlanco, FontSize = 7.8 });
                t.Child = sp; return t;
            }
            ufCarSetup.Children.Add(CrearTarjetaSetup("AERODINÁMICA", "MEDIA-ALTA", "Alerón +1 clic (Más apoyo S2)", cianBrillo, "IAG_AeroVal", "IAG_AeroNota"));
            ufCarSetup.Children.Add(CrearTarjetaSetup("MOTOR & EB", "MAP 1 / EB 2", "Potencia máx. y retención M2", verdeIdeal, "IAG_MotorVal", "IAG_MotorNota"));
            ufCarSetup.Children.Add(CrearTarjetaSetup("REPARTO FRENO", "56.0% (-0.5%)", "Atrasar -0.5% al girar", ambarAlerta, "IAG_RepartoVal", "IAG_RepartoNota"));
            ufCarSetup.Children.Add(CrearTarjetaSetup("TC & ABS IDEAL", "TC 3 / ABS 3", "Ajuste ideal para grip actual", cianBrillo, "IAG_AyudasVal", "IAG_AyudasNota"));
            spSetupList.Children.Add(ufCarSetup);

            // The 27.5 target in this heading is fixed text; the tyre adjustments below are not
            // calculated from it.
            spSetupList.Children.Add(new TextBlock { Text = "🛞 AJUSTE DE PRESIONES EN BOX (OBJETIVO 27.5 PSI)", Foreground = textoGris, FontSize = 8.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 2, 0, 6) });
            UniformGrid ufTires = new UniformGrid { Rows = 2, Columns = 2, Height = 112, Margin = new Thickness(0, 0, 0, 10) };
            // The wheel position and its current reading share one row, and the coloured
            // adjustment sits beneath them.
            Border CrearCajaAjusteRueda(string posRueda, string infoActual, string ajusteBox, Brush colAjuste, string tagInfo, string tagAj) {
                Border caja = new Border { Background = new SolidColorBrush(Color.FromRgb(11, 16, 24)), BorderBrush = new SolidColorBrush(Color.FromRgb(32, 45, 64)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Margin = new Thickness(2.5), Padding = new Thickness(7, 5, 7, 4) };
                StackPanel spW = new StackPanel();
                Grid gridPos = new Grid();
                gridPos.Children.Add(new TextBlock { Text = posRueda, Foreground = textoBlanco, FontSize = 9, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
                gridPos.Children.Add(new TextBlock { Tag = tagInfo, Text = infoActual, Foreground = textoGris, FontSize = 8.2, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center });
                spW.Children.Add(gridPos);
                spW.Children.Add(new TextBlock { Tag = tagAj, Text = ajusteBox, Foreground = colAjuste, FontSize = 11.5, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 5, 0, 0) });
                caja.Child = spW;
                return caja;
            }
            // Row-major filling puts FL and FR on the top row and RL and RR below. The fixed
            // strings agree with the 27.5 target: 28.1 − 27.5 = 0.6 to lower at FL, 27.5 − 26.9 =
            // 0.6 to raise at RL, and FR and RR are within 0.1 and read OK.
            ufTires.Children.Add(CrearCajaAjusteRueda("FL • IZQ", "28.1 PSI | 88°C", "BAJAR -0.6 PSI", ambarAlerta, "IAG_Rueda1Info", "IAG_Rueda1Aj"));
            ufTires.Children.Add(CrearCajaAjusteRueda("FR • DER", "27.5 PSI | 84°C", "✔ PRESIÓN OK", verdeIdeal, "IAG_Rueda2Info", "IAG_Rueda2Aj"));
            ufTires.Children.Add(CrearCajaAjusteRueda("RL • IZQ", "26.9 PSI | 80°C", "SUBIR +0.6 PSI", cianBrillo, "IAG_Rueda3Info", "IAG_Rueda3Aj"));
            ufTires.Children.Add(CrearCajaAjusteRueda("RR • DER", "27.6 PSI | 83°C", "✔ PRESIÓN OK", verdeIdeal, "IAG_Rueda4Info", "IAG_Rueda4Aj"));
            spSetupList.Children.Add(ufTires);

            // The strategy box has no fixed height and is stacked after the tyre grid in
            // spSetupList.
            Border cajaEstrategiaPista = new Border { Background = new SolidColorBrush(Color.FromRgb(11, 16, 24)), BorderBrush = new SolidColorBrush(Color.FromRgb(38, 52, 74)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(5), Padding = new Thickness(8, 6, 8, 6) };
            StackPanel spEstrat = new StackPanel();
            spEstrat.Children.Add(new TextBlock { Text = "🛑 CONDUCTOS DE FRENO & ESTRATEGIA STINT", Foreground = cianBrillo, FontSize = 8.5, FontWeight = FontWeights.Bold });
            spEstrat.Children.Add(new TextBlock { Tag = "IAG_ConductosTxt", Text = "• Frenos: Temperatura óptima (580°C). Mantener conductos.", Foreground = textoBlanco, FontSize = 9, Margin = new Thickness(0, 3, 0, 2) });
            spEstrat.Children.Add(new TextBlock { Tag = "IAG_EstrategiaTxt", Text = "• Combustible: Ritmo estable. Ventana de Box abierta.", Foreground = verdeIdeal, FontSize = 9, FontWeight = FontWeights.SemiBold });
            cajaEstrategiaPista.Child = spEstrat;
            spSetupList.Children.Add(cajaEstrategiaPista);

            gridSetup.Children.Add(spSetupList);
            vbSetupModule.Child = gridSetup;
            // Read as left and top, x=512 leaves a gap of 6 after the 496-wide left column that
            // starts at x=10 (10+496 = 506).
            AddEl(vbSetupModule, 512, 54);

            // Nothing is selected after the rebuild, so the selection frame added back at the
            // start is hidden to match.
            elementoSeleccionadoActual = null;
            MarcoSeleccion.Visibility = Visibility.Collapsed;
        }
    }
}
