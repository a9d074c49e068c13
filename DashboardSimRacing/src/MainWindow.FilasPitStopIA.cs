/*
 * Builds the small WPF pieces used by the pit-stop screen and declares a data model for a
 * dashboard export. Each builder creates a bordered panel and fills it with TextBlocks or a bar.
 * It hands back the parts that need updating through out parameters, so the caller keeps
 * references and can later rewrite text, colors or width without searching the visual tree. The
 * placeholder texts stay visible until that happens. A handler hides the manual pit-stop screen
 * once neither the simulation nor race mode is active. The remaining classes are plain property
 * bags whose defaults describe an 800 by 480 dashboard with empty lists.
 */
using System;
using System.Collections.Generic;
using System.IO.MemoryMappedFiles;
using System.Media;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Principal;
using System.Speech.Synthesis;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using vJoyInterfaceWrap;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;       
using System.Windows.Shapes;        
using System.Windows;
using System.Windows.Media;
using Pfim;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;       
using System.Net.Http;       
using System.Text.Json;      
using System.Windows;
using System.Net.Http;
using System.Text.Json;
using System.IO.Compression;      
using System.Net.Http;       
using System.Windows;
using System.Windows.Media;
using System.Net.Http;
using System.Text.Json;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Net.Sockets;
using System.Text.Json;
namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        
        
        
        /// <summary>
        /// Returns a fixed 96 by 42 tile with a title over a value. The value TextBlock goes out so
        /// the caller can write timings into it, and it reads 00.0s until then. The left margin of
        /// 6 keeps tiles apart when several sit side by side in a row.
        /// </summary>
        private Border CrearFilaDeDatosCarreraIA(string titulo, out TextBlock tbValor, Brush colorClave, Brush textoGris, Brush textoBlanco)
        {
            Border b = new Border
            {
                Width = 96,
                Height = 42,
                Background = new SolidColorBrush(Color.FromRgb(12, 17, 26)),
                BorderBrush = colorClave,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(6, 0, 0, 0),
                Padding = new Thickness(6, 3, 6, 3)
            };
            StackPanel contenido = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            contenido.Children.Add(new TextBlock { Text = titulo, Foreground = textoGris, FontSize = 7.5, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center });
            tbValor = new TextBlock { Text = "00.0s", Foreground = textoBlanco, FontSize = 15, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
            contenido.Children.Add(tbValor);
            b.Child = contenido;
            return b;
        }
      
        /// <summary>
        /// Builds one label-and-value row. The border's blue channel is MAX_MUESTRAS_IA cast to
        /// byte, so changing that constant also changes this color.
        /// </summary>
        private Border CrearFilaPerfilPiCamo(string etiqueta, string valorIni, out TextBlock tbValOut, Brush textoGris, Brush textoBlanco)
        {
            Border b = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(12, 17, 26)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(30, 42, (byte)MAX_MUESTRAS_IA)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(5),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 7)
            };
            // Both TextBlocks sit in the Grid's single cell. Left and right alignment puts label
            // and value at opposite ends of the same line instead of stacking them.
            Grid fila = new Grid();
            fila.Children.Add(new TextBlock { Text = etiqueta, Foreground = textoGris, FontSize = 9, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center });
            tbValOut = new TextBlock { Text = valorIni, Foreground = textoBlanco, FontSize = 13, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
            fila.Children.Add(tbValOut);
            b.Child = fila;
            return b;
        }

        /// <summary>
        /// Builds one card and returns four parts by out: the pressure and temperature line, the
        /// adjustment text, the wear percentage and the wear bar. Their starting texts and the
        /// 85-wide bar are placeholders shown until the caller overwrites them.
        /// </summary>
        private Border CrearTarjetaNeumaticoIA(string titulo, out TextBlock tbPsiTemp, out TextBlock tbAjuste, out TextBlock tbWear, out Rectangle barWear, Brush textoGris, Brush textoBlanco, Brush ambarOro, Brush verdeNeon)
        {
            Border tarjeta = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(12, 17, 26)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(34, 48, 68)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Margin = new Thickness(3),
                Padding = new Thickness(8, 7, 8, 7)
            };
            StackPanel contenido = new StackPanel();
            contenido.Children.Add(new TextBlock { Text = titulo, Foreground = textoBlanco, FontSize = 9.5, FontWeight = FontWeights.Bold });
            tbPsiTemp = new TextBlock { Text = "28.1 PSI • 88°C", Foreground = textoGris, FontSize = 8.5, Margin = new Thickness(0, 3, 0, 5) };
            contenido.Children.Add(tbPsiTemp);

            Border cajaAjuste = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(18, 26, 38)),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(5, 4, 5, 4),
                Margin = new Thickness(0, 0, 0, 8)
            };
            tbAjuste = new TextBlock { Text = "BAJAR -0.6 PSI", Foreground = ambarOro, FontSize = 11, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center };
            cajaAjuste.Child = tbAjuste;
            contenido.Children.Add(cajaAjuste);

            Grid filaVida = new Grid();
            filaVida.Children.Add(new TextBlock { Text = "VIDA GOMA", Foreground = textoGris, FontSize = 7.5, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Left });
            tbWear = new TextBlock { Text = "84%", Foreground = verdeNeon, FontSize = 9, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right };
            filaVida.Children.Add(tbWear);
            contenido.Children.Add(filaVida);

            // The track clips its children, so a bar set wider than the track, or its rounded
            // corners, never draws outside it. The bar is left-aligned, so its Width alone shows
            // how full it is.
            Grid pista = new Grid
            {
                Height = 6,
                Background = new SolidColorBrush(Color.FromRgb(24, 32, 46)),
                Margin = new Thickness(0, 4, 0, 0),
                ClipToBounds = true
            };
            barWear = new Rectangle
            {
                Width = 85,
                Height = 6,
                Fill = verdeNeon,
                HorizontalAlignment = HorizontalAlignment.Left,
                RadiusX = 3,
                RadiusY = 3
            };
            pista.Children.Add(barWear);
            contenido.Children.Add(pista);

            tarjeta.Child = contenido;
            return tarjeta;
        }

        /// <summary>
        /// Has the (object, EventArgs) handler shape so it can be attached to an event. It does
        /// nothing while either simActiva or enModoCarrera is true. Otherwise it clears
        /// pitStopManualF8IA as well as hiding the screen, so the flag and the screen agree.
        /// </summary>
        private void OcultarPitStopManualSiInactivoIA(object s, EventArgs e)
        {
            if (!simActiva && !enModoCarrera)
            {
                pitStopManualF8IA = false;
                OcultarPantallaPitStopCamaleonIA();
            }
        }
    }
    /// <summary>
    /// Top-level export object. The defaults give a titled 800 by 480 dashboard with no screens, so
    /// a new instance is usable before any screen is added.
    /// </summary>
    public class SimHubDashboard
    {
        public string Title { get; set; } = "MiDashboard";
        public string Author { get; set; } = "Autor";
        public double Width { get; set; } = 800;
        public double Height { get; set; } = 480;
        public List<SimHubScreen> Screens { get; set; } = new List<SimHubScreen>();
    }

    public class SimHubScreen
    {
        public string BackgroundImage { get; set; }
        public string BackgroundColor { get; set; } = "#FF000000";
        /// <summary>
        /// Items starts empty rather than null, so code can add elements without a null check; the
        /// same holds for Bindings below.
        /// </summary>
        public List<ElementoVisual> Items { get; set; } = new List<ElementoVisual>();
    }

    public class ElementoVisual
    {
        public string Name { get; set; }
        public string Text { get; set; }
        public double Top { get; set; }
        public double Left { get; set; }
        public double FontSize { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string Type { get; set; }
        public double Rotation { get; set; }

        /// <summary>
        /// Maps a string key to a binding. Each binding names a target property and carries a
        /// formula whose Expression is kept as plain text.
        /// </summary>
        public Dictionary<string, BindingInfo> Bindings { get; set; } = new Dictionary<string, BindingInfo>();
    }

    public class BindingInfo
    {
        public string TargetPropertyName { get; set; }
        public FormulaInfo Formula { get; set; }
    }

    public class FormulaInfo
    {
        public string Expression { get; set; }
    }
    
}
