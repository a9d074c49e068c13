/*
 * Helpers of the livery editor that its dialogs call: the shape renderer of the racing library,
 * the own-vinyl tab, the layer picker of the team pack, hex colour text, letter-spaced text, the
 * start colour of the procedural fill and the status message.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DashboardSimRacing
{
    public partial class VentanaEditorSkins : Window
    {
        /// <summary>
        /// Fills the geometry with the colour, scaled uniformly and centred in a w×h bitmap. An
        /// empty geometry gives null.
        /// </summary>
        private static RenderTargetBitmap GenerarImagenFormaBiblioteca(GeometryGroup geometria, Color color, int w, int h)
        {
            Rect caja = geometria.Bounds;
            if (caja.IsEmpty || caja.Width <= 0 || caja.Height <= 0) return null;
            double escala = Math.Min(w / caja.Width, h / caja.Height);
            DrawingVisual dv = new DrawingVisual();
            using (DrawingContext dc = dv.RenderOpen())
            {
                dc.PushTransform(new TranslateTransform((w - caja.Width * escala) / 2, (h - caja.Height * escala) / 2));
                dc.PushTransform(new ScaleTransform(escala, escala));
                dc.PushTransform(new TranslateTransform(-caja.X, -caja.Y));
                dc.DrawGeometry(new SolidColorBrush(color), null, geometria);
            }
            RenderTargetBitmap rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            rtb.Freeze();
            return rtb;
        }

        /// <summary>
        /// Fills the panel with one card per saved vinyl; a click closes the library and inserts
        /// the vinyl as a layer. The saved thumbnails keep their own colours, so the colour is
        /// only used for the hint shown when none is saved.
        /// </summary>
        private void ActualizarBibliotecaPropios(WrapPanel panel, Color color)
        {
            panel.Children.Clear();
            var lista = EditorSkinsBiblioteca.CargarMisVinilos();
            if (lista.Count == 0)
            {
                panel.Children.Add(new TextBlock { Text = T("TAB_MIS_VINILOS"), Foreground = new SolidColorBrush(color), Margin = new Thickness(16) });
                return;
            }
            foreach (var v in lista)
            {
                StackPanel sp = new StackPanel();
                sp.Children.Add(new Image { Source = v.Miniatura, Width = 110, Height = 72, Stretch = Stretch.Uniform });
                sp.Children.Add(new TextBlock { Text = v.Nombre, Foreground = Brushes.White, FontSize = 11, TextAlignment = TextAlignment.Center });
                Button card = new Button { Content = sp, Width = 130, Margin = new Thickness(4), Background = BrushHex("#1E293B"), Cursor = Cursors.Hand };
                card.Click += (s, e) =>
                {
                    Window.GetWindow(panel)?.Close();
                    InsertarNuevaCapaVinilo(v.Miniatura, v.Nombre);
                };
                panel.Children.Add(card);
            }
        }

        /// <summary>
        /// Adds a labelled combo whose item 0 is "none" and item i + 1 is layer i, so callers map
        /// SelectedIndex - 1 back into capas. The first layer the test accepts is preselected.
        /// </summary>
        private ComboBox AñadirSelectorCapaVinilo(Panel contenedor, string etiqueta, Func<CapaVinilo, bool> sugerida)
        {
            contenedor.Children.Add(new TextBlock { Text = etiqueta, Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 4, 0, 3) });
            ComboBox combo = new ComboBox { Height = 30, Margin = new Thickness(0, 0, 0, 4) };
            combo.Items.Add("—");
            combo.SelectedIndex = 0;
            for (int i = 0; i < capas.Count; i++)
            {
                combo.Items.Add(capas[i].Nombre);
                if (combo.SelectedIndex == 0 && sugerida(capas[i])) combo.SelectedIndex = i + 1;
            }
            contenedor.Children.Add(combo);
            return combo;
        }

        private static string ColorToHex(Color c) => $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";

        /// <summary>
        /// Draws the text one character at a time: each is the whole line clipped to that
        /// character's box and moved right by the spacing of the characters before it.
        /// </summary>
        private static void DrawSpacedText(DrawingContext dc, FormattedText formato, string texto, Point origen, double espaciado)
        {
            for (int i = 0; i < texto.Length; i++)
            {
                Geometry caja = formato.BuildHighlightGeometry(origen, i, 1);
                if (caja == null) continue;
                dc.PushTransform(new TranslateTransform(i * espaciado, 0));
                dc.PushClip(caja);
                dc.DrawText(formato, origen);
                dc.Pop();
                dc.Pop();
            }
        }

        /// <summary>
        /// The three colour bytes of pixel idx in the buffer's own order, the order in which the
        /// procedural fill compares its neighbours.
        /// </summary>
        private static void GetColorAlt(byte[] pintura, int idx, out byte c0, out byte c1, out byte c2)
        {
            c0 = pintura[idx * 4];
            c1 = pintura[idx * 4 + 1];
            c2 = pintura[idx * 4 + 2];
        }

        private void EnmarcarIndicadorMensajeAuxiliar(string mensaje) => TxtEstado.Text = mensaje;
    }
}
