/*
 * Palette drag start, the tyre-stress strip and the dynamic track map. A palette item hands its
 * Tag string to DragDrop, which Lienzo_SoltarItem turns into a widget; ActualizarWidget routes the
 * two widgets below to their update on each telemetry tick.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        private void PaletaItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.Tag is string tag) DragDrop.DoDragDrop(fe, tag, DragDropEffects.Copy);
        }

        /// <summary>
        /// Four cells in FL, FR, RL, RR order, each a Border holding the corner's temperature text.
        /// </summary>
        private void Fab_EstresNeumaticos(double x, double y)
        {
            Viewbox vb = new Viewbox { Width = 180, Height = 40, Tag = "EstresNeumaticos", Stretch = Stretch.Fill };
            UniformGrid ug = new UniformGrid { Width = 180, Height = 40, Columns = 4 };
            foreach (string rueda in new[] { "FL", "FR", "RL", "RR" })
            {
                ug.Children.Add(new Border { Background = Brushes.LimeGreen, BorderBrush = Brushes.Black, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Child = new TextBlock { Text = rueda, Foreground = Brushes.Black, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } });
            }
            vb.Child = ug;
            AddEl(vb, x, y);
        }

        /// <summary>
        /// Colours each cell with the same bands as the four-tyre panel: above 105 red, below 70
        /// cyan, otherwise lime green.
        /// </summary>
        private void ActualizarEstresNeumaticos(FrameworkElement fe)
        {
            if (!(fe is Viewbox vb && vb.Child is UniformGrid ug && ug.Children.Count == 4)) return;
            string[] ruedas = { "FL", "FR", "RL", "RR" };
            double[] temps = { sTempFL, sTempFR, sTempRL, sTempRR };
            for (int i = 0; i < 4; i++)
            {
                if (ug.Children[i] is Border b && b.Child is TextBlock tb)
                {
                    b.Background = (temps[i] > 105) ? Brushes.Red : (temps[i] < 70) ? Brushes.Cyan : Brushes.LimeGreen;
                    tb.Text = $"{ruedas[i]} {Math.Round(temps[i])}°";
                }
            }
        }

        /// <summary>
        /// Places the player dot of Fab_Mapa (first child of its overlay canvas) and one grey dot
        /// per rival with a position, scaling world X,Y from the bounds seen so far onto the oval
        /// that spans x 40 to 260 and y 20 to 130.
        /// </summary>
        private void ActualizarMapaPista(FrameworkElement fe)
        {
            if (!(fe is Viewbox vb && vb.Child is Grid g && g.Children.Count > 2 && g.Children[2] is Canvas c && c.Children.Count > 0)) return;
            gpsMinX = Math.Min(gpsMinX, sMiX); gpsMaxX = Math.Max(gpsMaxX, sMiX);
            gpsMinY = Math.Min(gpsMinY, sMiY); gpsMaxY = Math.Max(gpsMaxY, sMiY);

            void Colocar(UIElement punto, double wx, double wy, double radio)
            {
                Canvas.SetLeft(punto, 40 + 220 * (wx - gpsMinX) / Math.Max(1, gpsMaxX - gpsMinX) - radio);
                Canvas.SetTop(punto, 20 + 110 * (wy - gpsMinY) / Math.Max(1, gpsMaxY - gpsMinY) - radio);
            }

            Colocar(c.Children[0], sMiX, sMiY, 8);
            for (int i = 0; i < sRivalesX.Length; i++)
            {
                if (c.Children.Count <= i + 1) c.Children.Add(new Ellipse { Width = 10, Height = 10, Fill = Brushes.LightGray });
                bool conPosicion = sRivalesX[i] != 0 || sRivalesY[i] != 0;
                c.Children[i + 1].Visibility = conPosicion ? Visibility.Visible : Visibility.Collapsed;
                if (conPosicion) Colocar(c.Children[i + 1], sRivalesX[i], sRivalesY[i], 5);
            }
        }
    }
}
