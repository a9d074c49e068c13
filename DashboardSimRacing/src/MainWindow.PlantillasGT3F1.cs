/*
 * Builds two preset dashboard layouts on LienzoDashboard by emptying the canvas and then placing
 * every element at fixed pixel coordinates through the Fab_ helper calls and AddEl. Both methods
 * first clear the canvas children and then add MarcoSeleccion back, so the selection frame stays
 * on the canvas after the rebuild. Gen_P_GT3 groups values inside bordered boxes in three columns,
 * above a lap-time strip and a row of twelve warning lights. It resizes some elements through
 * elementoSeleccionadoActual right after creating them. Gen_P_F1 lays out a five-column grid of
 * labelled boxes, each followed by its value text.
 */
namespace DashboardSimRacing {
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public partial class MainWindow : Window {
        void Gen_P_GT3() {
            LienzoDashboard.Children.Clear();
            // Clear also removes the selection frame, so it has to be re-added before anything
            // else or it would be lost from the canvas.
            LienzoDashboard.Children.Add(MarcoSeleccion);

            Brush blanco = Brushes.White, verdeLima = Brushes.LimeGreen, dorado = Brushes.Gold, naranjaRojo = Brushes.OrangeRed, gris = Brushes.Gray, cyan = Brushes.DeepSkyBlue;
            // Shared border colour for the large grouping boxes, while the small electronics boxes
            // take the colour of their own value.
            Brush bordeCaja = new SolidColorBrush(Color.FromRgb(70, 80, 95));

            // PANEL SUPERIOR
            Fab_BLed(120, 6, 16, "Round");
            // Resizes whatever elementoSeleccionadoActual holds after the previous call, and skips
            // it when that field is null.
            if (elementoSeleccionadoActual != null) { elementoSeleccionadoActual.Width = 560; elementoSeleccionadoActual.Height = 28; }

            // The left column spans x 10 to 270. Tyre pressures sit at the top and bottom, tyre
            // temperatures at the outer edges, and brake temperatures on the inside next to each
            // wheel.
            Fab_CM(10, 42, 260, 290, "TYRES & BRAKES", "BoxTires", bordeCaja, 6);
            Fab_TXT(15, 55, "27.6", "TPFL", 40, 120, 48, cyan, TextAlignment.Center);
            Fab_TXT(145, 55, "27.8", "TPFR", 40, 120, 48, cyan, TextAlignment.Center);
            Fab_TXT(12, 122, "82°", "TFL", 15, 42, 22, dorado, TextAlignment.Center);
            // False is passed for the left wheels and true for the right wheels.
            Fab_RGT3(55, 110, "RFL", false);
            Fab_TXT(92, 122, "623°", "BFL", 14, 45, 22, naranjaRojo, TextAlignment.Center);
            Fab_TXT(143, 122, "648°", "BFR", 14, 45, 22, naranjaRojo, TextAlignment.Center);
            Fab_RGT3(190, 110, "RFR", true);
            Fab_TXT(226, 122, "91°", "TFR", 15, 42, 22, dorado, TextAlignment.Center);

            // Icono Pav. Seco
            Grid gIconRain = new Grid { Width = 80, Height = 22, Tag = "PDry" };
            gIconRain.Children.Add(new System.Windows.Shapes.Rectangle { Fill = new SolidColorBrush(Color.FromRgb(35, 45, 60)), RadiusX = 6, RadiusY = 6 });
            gIconRain.Children.Add(new TextBlock { Text = "DRY / SLICK", Foreground = cyan, FontSize = 10, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            // The Viewbox has the same size as its Grid and uses Stretch.Fill, so the badge scales
            // with the Viewbox if the Viewbox is resized. The Grid and the Viewbox carry the same
            // Tag.
            AddEl(new Viewbox { Width = 80, Height = 22, Tag = "PDry", Stretch = Stretch.Fill, Child = gIconRain }, 100, 174);

            Fab_TXT(12, 214, "85°", "TRL", 15, 42, 22, dorado, TextAlignment.Center);
            Fab_RGT3(55, 202, "RRL", false);
            Fab_TXT(92, 214, "634°", "BRL", 14, 45, 22, naranjaRojo, TextAlignment.Center);
            Fab_TXT(143, 214, "701°", "BRR", 14, 45, 22, naranjaRojo, TextAlignment.Center);
            Fab_RGT3(190, 202, "RRR", true);
            Fab_TXT(226, 214, "92°", "TRR", 15, 42, 22, dorado, TextAlignment.Center);
            Fab_TXT(15, 268, "27.7", "TPRL", 40, 120, 48, cyan, TextAlignment.Center);
            Fab_TXT(145, 268, "27.9", "TPRR", 40, 120, 48, cyan, TextAlignment.Center);

            // The session strip has four columns at x 284, 354, 398 and 432, with widths 68, 42,
            // 32 and 44. The last one ends at 476, inside the box's right edge at 480. Values sit
            // at y 46 and their grey captions at y 71.
            Fab_CM(280, 42, 200, 52, "", "BoxSess", bordeCaja, 6);
            Fab_TXT(284, 46, "00:00:00", "STime", 18, 68, 24, blanco, TextAlignment.Center);
            Fab_TXT(284, 71, "RACE", "LR", 9, 68, 15, gris, TextAlignment.Center);
            Fab_TXT(354, 46, "1/24", "Pos", 18, 42, 24, cyan, TextAlignment.Center);
            Fab_TXT(354, 71, "POS", "LP", 9, 42, 15, gris, TextAlignment.Center);
            Fab_TXT(398, 46, "00", "Lap", 18, 32, 24, dorado, TextAlignment.Center);
            Fab_TXT(398, 71, "LAP", "LL", 9, 32, 15, gris, TextAlignment.Center);
            Fab_TXT(432, 46, "00:00", "Time", 16, 44, 24, blanco, TextAlignment.Center);
            Fab_TXT(432, 71, "TIME", "LT", 9, 44, 15, gris, TextAlignment.Center);

            // Delta global
            Grid gDelta = new Grid { Width = 200, Height = 34, Tag = "DBox" };
            gDelta.Children.Add(new System.Windows.Shapes.Rectangle { Fill = new SolidColorBrush(Color.FromRgb(20, 55, 80)), Stroke = cyan, StrokeThickness = 1.5, RadiusX = 5, RadiusY = 5 });
            gDelta.Children.Add(new TextBlock { Text = "-0.000", Foreground = verdeLima, FontSize = 24, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Impact"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            AddEl(new Viewbox { Width = 200, Height = 34, Tag = "DBox", Stretch = Stretch.Fill, Child = gDelta }, 280, 100);

            // The gear box runs from y 140 to 286. The gear letter fills its top and the RPM text
            // ends at 282, just inside the box.
            Fab_CM(280, 140, 200, 146, "", "BoxGear", bordeCaja, 6);
            Fab_TXT(280, 142, "N", "Gear", 130, 200, 115, dorado, TextAlignment.Center);
            Fab_TXT(280, 256, "00000", "Rpms", 20, 200, 26, blanco, TextAlignment.Center);

            // Velocidad justo debajo de las RPM
            Grid gSpd = new Grid { Width = 200, Height = 40, Tag = "Spd" };
            gSpd.Children.Add(new System.Windows.Shapes.Rectangle { Fill = cyan, RadiusX = 5, RadiusY = 5 });
            gSpd.Children.Add(new TextBlock { Text = "0", Foreground = Brushes.Black, FontSize = 28, FontWeight = FontWeights.Bold, FontFamily = new FontFamily("Impact"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center });
            // Placed at y 292 with height 40, so the speed bar ends at 332, level with the bottoms
            // of the tyre and electronics boxes (42 + 290).
            AddEl(new Viewbox { Width = 200, Height = 40, Tag = "Spd", Stretch = Stretch.Fill, Child = gSpd }, 280, 292);

            Fab_CM(490, 42, 300, 290, "ELECTRONICS & FUEL", "BoxSetupRight", bordeCaja, 6);
            // The three boxes are 85 wide and spaced 95 apart (502, 597, 692), so the last one
            // ends at 777. Each value text is placed 12 px below its box's top so it clears the
            // caption.
            Fab_CM(502, 62, 85, 82, "TC", "BTC", cyan, 6);
            Fab_TXT(502, 74, "2", "TCV", 46, 85, 64, cyan, TextAlignment.Center);
            Fab_CM(597, 62, 85, 82, "TC CUT", "BTCC", cyan, 6);
            Fab_TXT(597, 74, "2", "TCCV", 46, 85, 64, cyan, TextAlignment.Center);
            Fab_CM(692, 62, 85, 82, "ABS", "BABS", dorado, 6);
            Fab_TXT(692, 74, "3", "ABSV", 46, 85, 64, dorado, TextAlignment.Center);

            Fab_CM(502, 154, 115, 78, "BRAKE BIAS", "BBB", naranjaRojo, 6);
            Fab_TXT(502, 166, "62.2", "BBV", 42, 115, 60, naranjaRojo, TextAlignment.Center);
            Fab_CM(625, 154, 75, 78, "MAP", "BMap", verdeLima, 6);
            Fab_TXT(625, 166, "1", "MapV", 42, 75, 60, verdeLima, TextAlignment.Center);
            // Widths 115, 75 and 69 at x 502, 625 and 708 also end at 777, which lines this row up
            // with the row above.
            Fab_CM(708, 154, 69, 78, "TEMP", "BTemp", gris, 6);
            Fab_TXT(710, 168, "20°C", "W1", 18, 65, 26, blanco, TextAlignment.Center);
            Fab_TXT(710, 198, "24°C", "W2", 18, 65, 26, dorado, TextAlignment.Center);

            // Inside the fuel box, three 85-wide columns each pair a large value with a grey
            // caption 46 px below it.
            Fab_CM(502, 242, 275, 78, "FUEL", "BFuel", verdeLima, 6);
            Fab_TXT(508, 250, "46.0", "Fuel", 34, 85, 45, blanco, TextAlignment.Center);
            Fab_TXT(508, 296, "LITRES", "L", 10, 85, 18, gris, TextAlignment.Center);
            Fab_TXT(597, 250, "2.60", "Avg", 34, 85, 45, cyan, TextAlignment.Center);
            Fab_TXT(597, 296, "AVG / LAP", "LA", 10, 85, 18, gris, TextAlignment.Center);
            Fab_TXT(686, 250, "17.5", "Laps", 34, 85, 45, verdeLima, TextAlignment.Center);
            Fab_TXT(686, 296, "EST LAPS", "LLp", 10, 85, 18, gris, TextAlignment.Center);

            // Three 240-wide columns at x 20, 280 and 540 fill the strip up to x 780.
            Fab_CM(10, 342, 780, 68, "LAP TIMES", "BoxLaps", bordeCaja, 6);
            Fab_TXT(20, 350, "PREDICTED LAP", "LPr", 10, 240, 15, gris, TextAlignment.Center);
            Fab_TXT(20, 364, "00:00.000", "PLap", 38, 240, 42, blanco, TextAlignment.Center);
            Fab_TXT(280, 350, "LAST LAP", "LLs", 10, 240, 15, gris, TextAlignment.Center);
            Fab_TXT(280, 364, "00:00.000", "LLap", 38, 240, 42, cyan, TextAlignment.Center);
            Fab_TXT(540, 350, "BEST LAP", "LBt", 10, 240, 15, gris, TextAlignment.Center);
            Fab_TXT(540, 364, "00:00.000", "BLap", 38, 240, 42, verdeLima, TextAlignment.Center);

            // AVISOS INFERIORES (56x44 px)
            Fab_CM(10, 418, 780, 54, "", "BoxIcons", bordeCaja, 6);
            // tags_luz and col_luz are matched by index and the loop bound is 12. A light added to
            // one array must also be added to the other, and the bound must be raised.
            string[] tags_luz = { "LuzCruce", "LuzLarga", "IntermitenteIzq", "IntermitenteDer", "Hazards", "Wipers", "Ignition", "PitLimiter", "ABS", "TC", "WaterTemp", "LowFuel" };
            Brush[] col_luz = { Brushes.LimeGreen, Brushes.DodgerBlue, Brushes.LimeGreen, Brushes.LimeGreen, Brushes.Red, Brushes.Cyan, Brushes.Orange, Brushes.DodgerBlue, Brushes.Orange, Brushes.Orange, Brushes.Red, Brushes.Orange };
            // Lights are placed at x = 20 + i × 64 and forced to 56 × 44, leaving an 8 px gap. For
            // i = 11, x = 724 and the light ends at 780, inside the box edge at 790.
            for (int i = 0; i < 12; i++) { Fab_Testigo(20 + i * 64, 423, tags_luz[i], tags_luz[i], col_luz[i]); if (elementoSeleccionadoActual != null) { elementoSeleccionadoActual.Width = 56; elementoSeleccionadoActual.Height = 44; } }

            // Clears the selection and hides the frame once generation is done, so no generated
            // element stays selected.
            elementoSeleccionadoActual = null; MarcoSeleccion.Visibility = Visibility.Collapsed;
        }

        void Gen_P_F1() {
            LienzoDashboard.Children.Clear(); LienzoDashboard.Children.Add(MarcoSeleccion);
            Brush blanco = Brushes.White;

            // Panel de tiempos
            Fab_BLed(158, 10, 22, "Rect");
            // The top row has three boxes, 250, 260 and 250 wide. Every F1 box is given a null
            // border brush and a corner value of 8. Its value text starts 20 px below the box top
            // and has the same width, so it is centred across the box.
            Fab_CM(10, 50, 250, 80, "LAP TIME", "CLT", null, 8); Fab_TXT(10, 70, "01:12:378", "CLTV", 45, 250, 60, Brushes.LimeGreen, TextAlignment.Center);
            Fab_CM(270, 50, 260, 80, "RPM", "Rpms", null, 8); Fab_TXT(270, 70, "11500", "RpmV", 55, 260, 60, Brushes.Red, TextAlignment.Center);
            Fab_CM(540, 50, 250, 80, "DELTA", "Del", null, 8); Fab_TXT(540, 70, "+10.365", "DelV", 45, 250, 60, Brushes.LimeGreen, TextAlignment.Center);

            // Bloque Motor y Neumáticos (Fila 2)
            Fab_CM(10, 140, 170, 110, "SPEED", "Spd", null, 8); Fab_TXT(10, 160, "230", "SpdV", 70, 170, 90, blanco, TextAlignment.Center);
            // Columns are 170, 70, 260, 70 and 170 wide at x 10, 190, 270, 540 and 620, with 10 px
            // gaps up to x 790.
            Fab_CM(190, 140, 70, 110, "FL", "TFL", null, 8); Fab_TXT(190, 160, "40", "TFLV", 35, 70, 90, Brushes.Red, TextAlignment.Center);
            // The gear box is 230 high, which equals two 110 rows plus their 10 px gap. It
            // therefore covers the middle column of rows 2 and 3.
            Fab_CM(270, 140, 260, 230, "GEAR", "Gear", null, 8); Fab_TXT(270, 160, "5", "GearV", 160, 260, 210, blanco, TextAlignment.Center);
            Fab_CM(540, 140, 70, 110, "FR", "TFR", null, 8); Fab_TXT(540, 160, "40", "TFRV", 35, 70, 90, Brushes.Red, TextAlignment.Center);
            Fab_CM(620, 140, 170, 110, "BBAL", "BB", null, 8); Fab_TXT(620, 160, "55.5", "BBV", 55, 170, 90, blanco, TextAlignment.Center);

            // Bloque Motor y Neumáticos (Fila 3)
            Fab_CM(10, 260, 170, 110, "LAP", "Lap", null, 8); Fab_TXT(10, 280, "14", "LapV", 70, 170, 90, blanco, TextAlignment.Center);
            // Row 3 has no call for the middle column because the gear box from row 2 already
            // fills that space.
            Fab_CM(190, 260, 70, 110, "RL", "TRL", null, 8); Fab_TXT(190, 280, "40", "TRLV", 35, 70, 90, Brushes.Red, TextAlignment.Center);
            Fab_CM(540, 260, 70, 110, "RR", "TRR", null, 8); Fab_TXT(540, 280, "40", "TRRV", 35, 70, 90, Brushes.Red, TextAlignment.Center);
            Fab_CM(620, 260, 170, 110, "PIT LIMIT", "Pit", null, 8); Fab_TXT(620, 280, "PIT", "PitV", 50, 170, 90, Brushes.Red, TextAlignment.Center);

            // Bloque Estrategia y Potencia (Fila 4)
            Fab_CM(10, 380, 170, 90, "SOC", "ERS", null, 8); Fab_TXT(10, 400, "100", "ERSV", 55, 170, 70, Brushes.LimeGreen, TextAlignment.Center);
            Fab_CM(190, 380, 70, 90, "MIX", "Mix", null, 8); Fab_TXT(190, 400, "2", "MixV", 50, 70, 70, blanco, TextAlignment.Center);
            Fab_CM(270, 380, 260, 90, "SESSION TIME", "ST", null, 8); Fab_TXT(270, 400, "01:04:32", "STV", 45, 260, 70, Brushes.Yellow, TextAlignment.Center);
            Fab_CM(540, 380, 70, 90, "ERS", "ErsM", null, 8); Fab_TXT(540, 400, "3", "ErsMV", 50, 70, 70, blanco, TextAlignment.Center);
            Fab_CM(620, 380, 170, 90, "VSC", "VSC", null, 8); Fab_TXT(620, 400, "VSC", "VSCV", 50, 170, 70, Brushes.Yellow, TextAlignment.Center);
            elementoSeleccionadoActual = null; MarcoSeleccion.Visibility = Visibility.Collapsed;
        }
    }
}
