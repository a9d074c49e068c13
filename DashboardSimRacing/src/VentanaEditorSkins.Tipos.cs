/*
 * Holds the editor window's data types and the event handlers and helpers that sit around them.
 * Layer objects, undo snapshots, team profiles and serialisable project records carry the editor
 * state. Small handlers save an undo snapshot when a press lands on a layer control. The debounced
 * 3D preview timer pushes a fresh composite texture to the open 3D view. Pixel helpers feed a
 * tolerance-based flood fill over the paint buffer. The nested context classes hold the state that
 * the button, slider and combo handlers of the logo-contrast, RGB-picker and design-generator
 * dialogs share.
 */
using Microsoft.Win32;
using Pfim;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Window = System.Windows.Window;

namespace DashboardSimRacing;

public partial class VentanaEditorSkins : Window
{
    /// <summary>
    /// Plain data holder: a display name, two paths and a set of independent boolean flags; nothing
    /// here prevents more than one flag being true at once.
    /// </summary>
    private class SkinGuiaItem
    {
        public string Nombre { get; set; }
        public string RutaCarpetaSkin { get; set; }
        public string RutaArchivoDirecto { get; set; }
        public bool EsBaseKN5 { get; set; }
        public bool EsSiluetaBlanca { get; set; }
        public bool EsLienzoBlancoSim { get; set; }
        public bool EsPlantillaCache { get; set; }
        public bool EsPlantillaVentanasACR { get; set; }
    }

    /// <summary>
    /// Undo snapshot. The nullable ColorSiluetaBase lets a snapshot record that no silhouette
    /// colour was set, as distinct from any real colour.
    /// </summary>
    private class EstadoHistorial
    {
        public byte[] PinturaBytes { get; set; }
        public List<CapaVinilo> Capas { get; set; }
        public System.Windows.Media.Color TinteColor { get; set; }
        public double TinteOpacidad { get; set; }
        public System.Windows.Media.Color? ColorSiluetaBase { get; set; }
    }

    /// <summary>
    /// Only Visible and Nombre raise PropertyChanged, so only those two refresh bindings by
    /// themselves. Image and geometry changes must be pushed to ElementoUI explicitly, as
    /// AplicarImagenNueva does with ActualizarVisualCapa.
    /// </summary>
    private class CapaVinilo : System.ComponentModel.INotifyPropertyChanged
    {
        private bool visible = true;
        /// <summary>
        /// The setter raises the event on every assignment, even when the value does not change.
        /// </summary>
        public bool Visible { get { return visible; } set { visible = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Visible")); } }
        private string nombre = "Vinilo";
        public string Nombre { get { return nombre; } set { nombre = value; PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs("Nombre")); } }
        public System.Windows.Media.Imaging.BitmapSource Imagen { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// Escala and Opacidad default to 1.0, so a freshly built layer is unscaled and fully
        /// opaque.
        /// </summary>
        public double Escala { get; set; } = 1.0;
        public double Rotacion { get; set; }
        public double Inclinacion { get; set; }
        public double Opacidad { get; set; } = 1.0;
        public bool VoltearH { get; set; }
        public bool VoltearV { get; set; }
        public System.Windows.Controls.Image ElementoUI { get; set; }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The copy shares the same Imagen reference rather than duplicating pixels. It leaves
        /// ElementoUI null and carries no PropertyChanged subscribers, so the clone must be given
        /// its own UI element before it is shown.
        /// </summary>
        public CapaVinilo Clonar()
        {
            return new CapaVinilo { Nombre = Nombre, Visible = Visible, Imagen = Imagen, X = X, Y = Y, Width = Width, Height = Height, Escala = Escala, Rotacion = Rotacion, Inclinacion = Inclinacion, Opacidad = Opacidad, VoltearH = VoltearH, VoltearV = VoltearV, Acabado = Acabado };
        }
        public AcabadoCapaPBR Acabado { get; set; } = AcabadoCapaPBR.Mate;
        // Names the procedural texture a layer was filled with, as "PROCEDURAL_type_scale_angle".
        public string UriPath { get; set; }
        public CapaVinilo() { }
        public CapaVinilo(System.Windows.Media.Imaging.BitmapSource imagen, string nombre) { Imagen = imagen; Nombre = nombre; }
    }

    // ==========================================
    // ADN / PERFILES DE EQUIPO (colores + logos + diseño 3D)
    // ==========================================
    private class PerfilAdnEquipo
    {
        public string Nombre { get; set; }
        /// <summary>
        /// The three colours are kept as hex text and parsed with ColorConverter when a profile is
        /// applied; a bad string leaves the remaining colours unchanged.
        /// </summary>
        public string ColorBaseHex { get; set; }
        public string Color2Hex { get; set; }
        public string Color3Hex { get; set; }
        /// <summary>
        /// Logos are matched to saved vinyls by name, ignoring case, when the profile is loaded.
        /// </summary>
        public List<string> LogosNombres { get; set; } = new List<string>();
        /// <summary>
        /// Index into the design combo; it is applied only when it falls inside the combo's item
        /// range.
        /// </summary>
        public int DisenoIndex { get; set; }
    }

    // ==========================================
    // PROYECTOS DSkin PERSONALIZADOS
    // ==========================================
    private class ProyectoSkinFENSAVEX
    {
        public int Simulador { get; set; }
        public string CocheId { get; set; }
        public string NombrePiezaKN5 { get; set; }
        public string RutaTexturaBase { get; set; }
        public string TinteHex { get; set; }
        public double TinteOpacidad { get; set; }
        public string ColorSiluetaHex { get; set; }
        /// <summary>
        /// The paint buffer is stored as Base64 text so the byte array travels through JSON as a
        /// single string.
        /// </summary>
        public string PinturaBase64 { get; set; }
        public List<CapaSerializada> Capas { get; set; }
    }

    /// <summary>
    /// Mirrors CapaVinilo for saving: the image becomes Base64 text, the finish becomes its integer
    /// value, and the UI element is left out.
    /// </summary>
    private class CapaSerializada
    {
        public string Nombre { get; set; }
        public bool Visible { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Escala { get; set; }
        public double Rotacion { get; set; }
        public double Inclinacion { get; set; }
        public double Opacidad { get; set; }
        public bool VoltearH { get; set; }
        public bool VoltearV { get; set; }
        public string ImagenBase64 { get; set; }
        public int Acabado { get; set; }
    }

    /// <summary>
    /// Stopping the timer first makes it a one-shot, so each start yields at most one render. The
    /// 2048 composite is rendered and pushed only while the simulator is Assetto Corsa and the 3D
    /// view is open; otherwise the tick does nothing.
    /// </summary>
    private void TimerSync3D_Tick(object s, EventArgs ev)
    {
        timerSync3D.Stop();
        if (simuladorActual == SimuladorEditor.AssettoCorsa && EditorSkins3D.EstaVista3DAbierta)
        {
            BitmapSource captura = RenderizarComposicionFinal2048();
            EditorSkins3D.ActualizarTexturaEnVivo(captura);
        }
    }

    private void Ventana_Cerrada(object s, EventArgs ev)
    {
        // The null-conditional covers a window that closes before the timer exists; stopping it
        // keeps a pending tick from rendering after close.
        timerSync3D?.Stop();
    }

    /// <summary>
    /// The four press handlers behave identically. They snapshot state when a press starts on a
    /// layer control, so one undo step returns to the state before the drag or transform. Without a
    /// selected layer nothing is saved.
    /// </summary>
    private void ControlCapa_MouseDown1(object s, MouseButtonEventArgs ev)
    {
        if (capaSeleccionada != null)
        {
            GuardarEstadoUndo();
        }
    }

    private void ControlCapa_MouseDown2(object s, MouseButtonEventArgs ev)
    {
        if (capaSeleccionada != null)
        {
            GuardarEstadoUndo();
        }
    }

    private void ControlCapa_MouseDown3(object s, MouseButtonEventArgs ev)
    {
        if (capaSeleccionada != null)
        {
            GuardarEstadoUndo();
        }
    }

    private void ControlCapa_MouseDown4(object s, MouseButtonEventArgs ev)
    {
        if (capaSeleccionada != null)
        {
            GuardarEstadoUndo();
        }
    }

    private void ListaSkins_SelectionChanged(object s, SelectionChangedEventArgs ev)
    {
        ActualizarEstadoBotonEliminarSkin();
    }

    // ==========================================
    // UI PARA CAPAS Y PROYECTOS
    // ==========================================
    private ConfigEditorSkins CargarConfigEditor()
    {
        // Reads the configuration from rutaConfig on every call; no result is kept between calls.
        return EditorSkinsJuegos.CargarConfig(rutaConfig);
    }

    // Captured state of the flood fill that LeerColorPixel and EncolarVecinoRelleno share.
    private struct EstadoRelleno
    {
        public byte[] pintura;
        public bool[] visitado, fondo;
        public bool usarMascara;
        public int w, h, tr, tg, tb, tolMax;
        public Queue<int> cola;
    }

    // Captured state of the stripe painters: the area and the drawing context.
    private struct AreaFranjas
    {
        public System.Windows.Rect r;
        public DrawingContext dc;
    }

    /// <summary>
    /// Pixels are 4 bytes in B,G,R,A order, so pixel 10 starts at byte 40 with alpha at byte 43. A
    /// painted pixel (alpha above 128) gives its own colour; otherwise the base texture is used
    /// when it is long enough, and failing both the colour is 248 grey. Only the base texture is
    /// length-checked here; the paint index relies on the caller's bounds test.
    /// </summary>
    private void LeerColorPixel(int idxPx, out byte r, out byte g, out byte b, ref EstadoRelleno relleno)
    {
        int idxByte = idxPx * 4;
        if (relleno.pintura[idxByte + 3] > 128)
        {
            b = relleno.pintura[idxByte];
            g = relleno.pintura[idxByte + 1];
            r = relleno.pintura[idxByte + 2];
            return;
        }
        if (baseTexturaBytes != null && idxByte + 2 < baseTexturaBytes.Length)
        {
            b = baseTexturaBytes[idxByte];
            g = baseTexturaBytes[idxByte + 1];
            r = baseTexturaBytes[idxByte + 2];
            return;
        }
        // Near-white fallback used when nothing is painted and no base texture covers this pixel.
        r = g = b = 248;
    }

    /// <summary>
    /// Neighbour step of the flood fill. It drops a pixel that is out of bounds, already queued or,
    /// with the mask on, a background pixel. It queues the pixel when the Manhattan colour distance
    /// to the target is within tolMax. For example, target (200,0,0) against pixel (190,5,3) gives
    /// 10+5+3 = 18, which is accepted when tolMax is 20.
    /// </summary>
    private void EncolarVecinoRelleno(int nx, int ny, ref EstadoRelleno relleno)
    {
        if (nx < 0 || nx >= relleno.w || ny < 0 || ny >= relleno.h)
        {
            return;
        }
        // Row-major index: x=3, y=2 on a 100-wide image is 203.
        int idx = ny * relleno.w + nx;
        if (relleno.visitado[idx])
        {
            return;
        }
        // With the mask enabled, background-flagged pixels act as walls the fill cannot cross.
        if (relleno.usarMascara && relleno.fondo[idx])
        {
            return;
        }
        LeerColorPixel(idx, out var r, out var g, out var b, ref relleno);
        if (Math.Abs(r - relleno.tr) + Math.Abs(g - relleno.tg) + Math.Abs(b - relleno.tb) <= relleno.tolMax)
        {
            // Marking at enqueue time means each pixel enters the queue once. Rejected pixels stay
            // unmarked and can be tested again from another neighbour.
            relleno.visitado[idx] = true;
            relleno.cola.Enqueue(idx);
        }
    }

    /// <summary>
    /// Bands share the height equally. With a height of 100 and 3 colours, each band is 33.33 tall
    /// but drawn 33.83, so later bands overlap earlier ones and no anti-aliased gap shows between
    /// them. An empty array draws nothing because the loop never runs.
    /// </summary>
    private static void DibujarFranjasHorizontales(string[] hexes, ref AreaFranjas franjas)
    {
        double banda = franjas.r.Height / hexes.Length;
        for (int i = 0; i < hexes.Length; i++)
        {
            franjas.dc.DrawRectangle(BrushHex(hexes[i]), null, new System.Windows.Rect(franjas.r.X, franjas.r.Y + i * banda, franjas.r.Width, banda + 0.5));
        }
    }

    private static void DibujarFranjasVerticales(string[] hexes, ref AreaFranjas franjas)
    {
        // Same split as the horizontal version, across the width: 3 colours in 90 px give 30 px
        // bands drawn 30.5 wide.
        double banda = franjas.r.Width / hexes.Length;
        for (int i = 0; i < hexes.Length; i++)
        {
            franjas.dc.DrawRectangle(BrushHex(hexes[i]), null, new System.Windows.Rect(franjas.r.X + i * banda, franjas.r.Y, banda + 0.5, franjas.r.Height));
        }
    }

    /// <summary>
    /// Shared state for the contrast dialog's three buttons. Each button builds a new image from
    /// the currently selected layer using the dialog's contrast colour and hands it to
    /// AplicarImagenNueva.
    /// </summary>
    private sealed class ContextoContrasteLogo
    {
        public VentanaEditorSkins ventana;
        public System.Windows.Window dlg;
        public System.Windows.Media.Color colorContraste;
        public bool esLogoOscuro;

        internal void AplicarImagenNueva(System.Windows.Media.Imaging.BitmapSource nuevaImg)
        {
            // A null result leaves the layer and dialog untouched. Undo is saved before the image
            // is swapped so the step restores the old image; then the canvas and 3D preview are
            // refreshed and the dialog closes.
            if (nuevaImg != null) 
            {
                ventana.GuardarEstadoUndo();
                ventana.capaSeleccionada.Imagen = nuevaImg;
                ventana.ActualizarVisualCapa(ventana.capaSeleccionada);
                ventana.SolicitarActualizacion3DEnVivo();
                dlg.Close();
            }
        }
        internal void BtnContorno_Click(object s, System.Windows.RoutedEventArgs ev)
        {
            // The image is read from the selected layer at click time, not when the dialog opened.
            AplicarImagenNueva(GenerarLogoConContorno(ventana.capaSeleccionada.Imagen, colorContraste));
        }
        internal void BtnPastilla_Click(object s, System.Windows.RoutedEventArgs ev)
        {
            // The pad variant also takes esLogoOscuro, which the other two buttons do not use.
            AplicarImagenNueva(GenerarLogoConPastilla(ventana.capaSeleccionada.Imagen, colorContraste, esLogoOscuro));
        }
        internal void BtnSilueta_Click(object s, System.Windows.RoutedEventArgs ev)
        {
            AplicarImagenNueva(ProcesadorVinilos.TenirSilueta(ventana.capaSeleccionada.Imagen, colorContraste));
        }
    }

    private sealed class ContextoSelectorRgb
    {
        /// <summary>
        /// Holds the colour currently shown; the caller reads it after the dialog closes, together
        /// with aceptado.
        /// </summary>
        public System.Windows.Media.Color elegido;
        public System.Windows.Controls.Border preview;
        public System.Windows.Controls.TextBlock lblHex;
        public System.Windows.Controls.Slider slR;
        public bool actualizandoSliders;
        public System.Windows.Controls.Slider slG;
        public System.Windows.Controls.Slider slB;
        public System.Windows.Controls.TextBlock tbR;
        public System.Windows.Controls.TextBlock tbG;
        public System.Windows.Controls.TextBlock tbB;
        public System.Windows.Controls.StackPanel root;
        public bool aceptado;
        public System.Windows.Window dlgCol;

        /// <summary>
        /// Label colour follows weighted luma. Yellow (255,255,0) scores 76.2+149.7 = 225.9, above
        /// 140, so the text is black; blue (0,0,255) scores 29.1, so the text is white. Callers
        /// pass tocarSliders false when the change came from a slider. The null checks let this run
        /// before the rows exist.
        /// </summary>
        internal void AplicarColor(System.Windows.Media.Color c, bool tocarSliders)
        {
            elegido = c;
            preview.Background = new System.Windows.Media.SolidColorBrush(c);
            lblHex.Text = $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            lblHex.Foreground = (c.R * 0.299 + c.G * 0.587 + c.B * 0.114) > 140.0 ? System.Windows.Media.Brushes.Black : System.Windows.Media.Brushes.White;
            if (tocarSliders && slR != null)
            {
                // Setting Value raises ValueChanged. Without the flag, setting R would reapply a
                // colour built from the new R and the old G and B, overwriting elegido before G
                // and B are set.
                actualizandoSliders = true;
                slR.Value = c.R;
                slG.Value = c.G;
                slB.Value = c.B;
                actualizandoSliders = false;
            }
            if (tbR != null)
            {
                tbR.Text = c.R.ToString();
                tbG.Text = c.G.ToString();
                tbB.Text = c.B.ToString();
            }
        }
        /// <summary>
        /// Builds one row: a 24 px label, a star-width slider and a 36 px value text. The row is
        /// appended to root, so rows appear in call order. The slider range 0–255 matches a byte
        /// channel, and the slider and text are returned for the caller to wire up.
        /// </summary>
        internal (System.Windows.Controls.Slider slider, System.Windows.Controls.TextBlock valTxt) CrearFilaCanal(string canal, System.Windows.Media.Color tint, byte val)
        {
            System.Windows.Controls.Grid g = new System.Windows.Controls.Grid();
            g.Margin = new System.Windows.Thickness(0, 2, 0, 2);
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(24) });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            g.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(36) });
            System.Windows.Controls.TextBlock lbl = new System.Windows.Controls.TextBlock { Text = canal, Foreground = new System.Windows.Media.SolidColorBrush(tint), FontWeight = System.Windows.FontWeights.Bold, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Controls.Slider sl = new System.Windows.Controls.Slider { Minimum = 0, Maximum = 255, Value = val, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Controls.TextBlock valTxt = new System.Windows.Controls.TextBlock { Text = val.ToString(), Foreground = System.Windows.Media.Brushes.White, TextAlignment = System.Windows.TextAlignment.Right, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            System.Windows.Controls.Grid.SetColumn(lbl, 0);
            System.Windows.Controls.Grid.SetColumn(sl, 1);
            System.Windows.Controls.Grid.SetColumn(valTxt, 2);
            g.Children.Add(lbl);
            g.Children.Add(sl);
            g.Children.Add(valTxt);
            root.Children.Add(g);
            return (sl, valTxt);
        }
        internal void Slider_ValueChanged(object s, System.Windows.RoutedPropertyChangedEventArgs<double> ev)
        {
            if (actualizandoSliders)
            {
                return;
            }
            // The byte cast truncates, so a slider resting at 127.9 yields 127.
            AplicarColor(System.Windows.Media.Color.FromRgb((byte)slR.Value, (byte)slG.Value, (byte)slB.Value), false);
        }
        internal void BtnAceptar_Click(object s, System.Windows.RoutedEventArgs ev)
        {
            // The flag separates OK from closing the window any other way, which leaves aceptado
            // false.
            aceptado = true;
            dlgCol.Close();
        }
    }

    /// <summary>
    /// One instance per preset swatch: it captures that swatch's colour and applies it with the
    /// sliders moved to match.
    /// </summary>
    private sealed class ContextoMuestraColor
    {
        public System.Windows.Media.Color cLocal;
        public VentanaEditorSkins.ContextoSelectorRgb selector;

        internal void Muestra_Click(object s, System.Windows.RoutedEventArgs ev)
        {
            selector.AplicarColor(cLocal, tocarSliders: true);
        }
    }

    private sealed partial class ContextoGeneradorDiseno
    {
        /// <summary>
        /// Refresh callbacks that repaint each colour button's swatch from the current fields; they
        /// are run after a profile overwrites the colours.
        /// </summary>
        public System.Collections.Generic.List<System.Action> actualizadoresColor;
        public VentanaEditorSkins ventana;
        public System.Windows.Media.Color colBase;
        public System.Windows.Media.Color colSec1;
        public System.Windows.Media.Color colSec2;
        public System.Windows.Controls.Slider sliderDesgaste24h;
        public System.Windows.Controls.TextBlock lblHorasDesgaste;
        public bool actualizandoComboAdn;
        public System.Windows.Controls.ComboBox cmbAdn;
        public System.Collections.Generic.List<VentanaEditorSkins.PerfilAdnEquipo> perfilesAdn;
        public System.Windows.Controls.ComboBox cmbDiseno3D;
        /// <summary>
        /// Pairs each logo checkbox with the saved vinyl it stands for; the vinyl's name is what
        /// profiles match against.
        /// </summary>
        public System.Collections.Generic.List<(System.Windows.Controls.CheckBox chk, ViniloPersonalGuardado mem)> checksLogos;
        public System.Windows.Controls.TextBlock txtEstadoGen;
        public System.Windows.Controls.Button btnCrear;
        public System.Collections.Generic.List<VentanaEditorSkins.CapaVinilo> capasGeneradasUltimoIntento;
        public int intentoIndex;
        public PiezaPintableKN5 piezaCacheZonas;
        public EditorSkinsKN5.MapaZonasCoche mapaCacheZonas;
        public bool yaCreado;

        /// <summary>
        /// The getter and setter delegates let one builder serve any of the three colour fields.
        /// The swatch repaints both through the registered callback and after a picker edit. The
        /// picker works on a copy, and the value is written back only when the picker returns a colour.
        /// </summary>
        internal System.Windows.Controls.Button CrearBotonColor(string texto, System.Func<System.Windows.Media.Color> getCol, System.Action<System.Windows.Media.Color> setCol)
        {
            System.Windows.Controls.Button btn = new System.Windows.Controls.Button();
            btn.Height = 32;
            btn.Margin = new System.Windows.Thickness(0, 0, 4, 4);
            btn.Padding = new System.Windows.Thickness(5, 0, 5, 0);
            btn.Background = BrushHex("#1E293B");
            btn.BorderBrush = BrushHex("#475569");
            btn.BorderThickness = new System.Windows.Thickness(1);
            btn.Foreground = System.Windows.Media.Brushes.White;
            btn.Cursor = System.Windows.Input.Cursors.Hand;
            System.Windows.Controls.DockPanel dp = new System.Windows.Controls.DockPanel { LastChildFill = true };
            System.Windows.Controls.Border swatch = new System.Windows.Controls.Border { Width = 18, Height = 18, CornerRadius = new System.Windows.CornerRadius(3), Background = new System.Windows.Media.SolidColorBrush(getCol()), BorderBrush = System.Windows.Media.Brushes.White, BorderThickness = new System.Windows.Thickness(1), Margin = new System.Windows.Thickness(0, 0, 6, 0) };
            // Registered so a profile load can repaint this swatch without a reference to the
            // button.
            actualizadoresColor.Add(() => swatch.Background = new System.Windows.Media.SolidColorBrush(getCol()));
            System.Windows.Controls.TextBlock lbl = new System.Windows.Controls.TextBlock { Text = texto, FontSize = 11, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            dp.Children.Add(swatch);
            dp.Children.Add(lbl);
            btn.Content = dp;
            btn.Click += (sP, evP) =>
            {
                System.Windows.Media.Color? elegido = ventana.AbrirPaletaColoresGrande(texto, getCol());
                if (elegido.HasValue)
                {
                    System.Windows.Media.Color c = elegido.Value;
                    setCol(c);
                    swatch.Background = new System.Windows.Media.SolidColorBrush(c);
                }
            };
            return btn;
        }
        /// <summary>
        /// These accessor pairs expose the three colour fields in the Func/Action shape that
        /// CrearBotonColor expects.
        /// </summary>
        internal System.Windows.Media.Color ObtenerColBase()
        {
            return colBase;
        }
        internal void AsignarColBase(System.Windows.Media.Color c)
        {
            colBase = c;
        }
        internal System.Windows.Media.Color ObtenerColSec1()
        {
            return colSec1;
        }
        internal void AsignarColSec1(System.Windows.Media.Color c)
        {
            colSec1 = c;
        }
        internal System.Windows.Media.Color ObtenerColSec2()
        {
            return colSec2;
        }
        internal void AsignarColSec2(System.Windows.Media.Color c)
        {
            colSec2 = c;
        }
        internal string NombreDiseno(int idx)
        {
            // The absolute value and modulo wrap any index onto the six designs: 7 maps to 1, and
            // -8 maps to 2.
            switch (Math.Abs(idx) % 6)
            {
                case 0:
                    return ventana.L("GT3 Diagonal Pro", "GT3 Diagonal Pro", "GT3 Diagonale Pro", "GT3 Diagonale Pro", "GT3 Diagonal Pro");
                case 1:
                    return ventana.L("WRC Rally Attack", "WRC Rally Attack", "WRC Rallye Attack", "WRC Rally Attack", "WRC Rallye Attack");
                case 2:
                    return ventana.L("Le Mans Clásico", "Le Mans Classic", "Le Mans Classique", "Le Mans Classico", "Le Mans Klassik");
                case 3:
                    return ventana.L("Endurance Bicolor", "Endurance Two-Tone", "Endurance Bicolore", "Endurance Bicolore", "Endurance Zweifarbig");
                case 4:
                    return ventana.L("Cup Touring Aero", "Cup Touring Aero", "Cup Touring Aéro", "Cup Touring Aero", "Cup Touring Aero");
                default:
                    return ventana.L("Geométrico Stealth", "Geometric Stealth", "Géométrique Stealth", "Geometrico Stealth", "Geometrisch Stealth");
            }
        }
        internal void SliderDesgaste_ValueChanged(object s, System.Windows.RoutedPropertyChangedEventArgs<double> ev)
        {
            // The slider is rounded to whole hours. 0 gets its own label, 1–6 show Sprint, up to
            // MAX_HISTORIAL show Endurance, and anything above shows Le Mans; for example, 6 gives
            // "6h (Sprint)".
            int horas = (int)Math.Round(sliderDesgaste24h.Value);
            lblHorasDesgaste.Text = horas == 0 ? ventana.L("0h (Nuevo)", "0h (Brand new)", "0h (Neuf)", "0h (Nuovo)", "0h (Neu)") : horas <= 6 ? $"{horas}h (Sprint)" : horas <= MAX_HISTORIAL ? $"{horas}h (Endurance)" : $"{horas}h (Le Mans)";
        }
        internal void RecargarComboAdn(string seleccionarNombre = null)
        {
            // The flag mutes CmbAdn_SelectionChanged while the items are cleared and reselected,
            // so rebuilding never applies a profile.
            actualizandoComboAdn = true;
            cmbAdn.Items.Clear();
            // The placeholder sits at index 0, so profile i lives at combo index i+1.
            cmbAdn.Items.Add(ventana.L("— Seleccionar ADN guardado —", "— Select saved DNA —", "— Choisir un ADN —", "— Seleziona DNA —", "— Gespeichertes DNA —"));
            foreach (PerfilAdnEquipo p in perfilesAdn)
            {
                cmbAdn.Items.Add(p.Nombre);
            }
            int idx = 0;
            if (!string.IsNullOrWhiteSpace(seleccionarNombre))
            {
                // Matching ignores case. An unknown or blank name leaves the placeholder selected.
                int found = perfilesAdn.FindIndex(p => p.Nombre.Equals(seleccionarNombre, StringComparison.OrdinalIgnoreCase));
                if (found >= 0)
                {
                    idx = found + 1;
                }
            }
            cmbAdn.SelectedIndex = idx;
            actualizandoComboAdn = false;
        }
        internal void CmbAdn_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs ev)
        {
            // The placeholder and rebuilds are ignored, so choosing the first item never changes
            // the form.
            if (actualizandoComboAdn || cmbAdn.SelectedIndex <= 0)
            {
                return;
            }
            int idx = cmbAdn.SelectedIndex - 1;
            if (idx < 0 || idx >= perfilesAdn.Count)
            {
                return;
            }
            PerfilAdnEquipo p = perfilesAdn[idx];
            // Colours are assigned one by one. If the second hex fails to parse, colBase is
            // already updated, the other two keep their old values, and the swatch refresh is
            // skipped.
            try
            {
                colBase = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(p.ColorBaseHex);
                colSec1 = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(p.Color2Hex);
                colSec2 = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(p.Color3Hex);
                foreach (System.Action act in actualizadoresColor)
                {
                    act();
                }
            }
            catch
            {
            }
            if (p.DisenoIndex >= 0 && p.DisenoIndex < cmbDiseno3D.Items.Count)
            {
                cmbDiseno3D.SelectedIndex = p.DisenoIndex;
            }
            // A null logo list counts as empty. Every checkbox is set to whether its name is
            // listed, so logos absent from the profile are unchecked.
            HashSet<string> logosSet = new HashSet<string>(p.LogosNombres ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            foreach ((CheckBox chk, ViniloPersonalGuardado mem) in checksLogos)
            {
                chk.IsChecked = logosSet.Contains(mem.Nombre);
            }
            txtEstadoGen.Text = "🧬 " + ventana.L("ADN cargado", "DNA loaded", "ADN chargé", "DNA caricato", "DNA geladen") + ": " + p.Nombre;
        }
    }
}
