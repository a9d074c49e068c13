/*
 * Builds a dialog window entirely in code around one working bitmap and hands every image
 * operation to ProcesadorVinilos. Importing a file scales it down to at most 1024 px on its
 * longest side, makes it both the original and the current image, and clears the undo history.
 * Every later edit goes through AplicarCambioImagen, which stacks the previous bitmap so Deshacer
 * can step back one change at a time. ActualizarEstadoBotones is called after each change to the
 * image or the history so that button availability matches that state. Insertar returns a cropped
 * copy and a name through public properties with DialogResult true, while Salir closes with false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace DashboardSimRacing
{
    /// <summary>
    /// Taller de Vinilos: recorta con "varita mágica" (click en el fondo), retoca,
    /// recolorea y añade contorno con las utilidades de ProcesadorVinilos.
    /// El resultado se devuelve en ImagenResultado.
    /// </summary>
    public class VentanaTallerVinilos : Window
    {
        /// <summary>
        /// Language code used by T and L, stored lowercased and defaulting to "es" when the
        /// argument is null or blank.
        /// </summary>
        private readonly string idioma;
        /// <summary>
        /// Previous values of imagenActual, newest on top; only import clears it, and Deshacer pops
        /// it without recording a redo step.
        /// </summary>
        private readonly Stack<BitmapSource> historialDeshacer = new Stack<BitmapSource>();
        /// <summary>
        /// The image as imported, after any downscale, which Restaurar brings back; edits never
        /// replace it.
        /// </summary>
        private BitmapSource imagenOriginal;
        /// <summary>
        /// Working bitmap that every tool reads and replaces; it stays null until an import
        /// succeeds, and the null checks and button states depend on that.
        /// </summary>
        private BitmapSource imagenActual;
        /// <summary>
        /// Colour shared by Teñir and the outline tool; the hex box handler is what changes it
        /// after construction.
        /// </summary>
        private Color colorEfecto = Colors.White;

        private Image imgPreview;
        private TextBlock txtInfoImagen;
        private TextBlock txtToleranciaVal;
        private Slider sliderTolerancia;
        private CheckBox chkSoloContiguo;
        private Slider sliderGrosorBorde;
        private TextBlock txtGrosorVal;
        private Border previewColor;
        private TextBox txtHexColor;
        private TextBox txtNombreVinilo;
        /// <summary>
        /// Kept as fields so ActualizarEstadoBotones can toggle them; the import and exit buttons
        /// stay local because they are always enabled.
        /// </summary>
        private Button btnDeshacer, btnRestaurar, btnTenir, btnBorde, btnRecortar, btnGuardarLib, btnInsertar;

        /// <summary>Vinilo final recortado.</summary>
        public BitmapSource ImagenResultado { get; private set; }
        public string NombreResultado { get; private set; }

        /// <summary>
        /// Must be built before it is shown, and it is meant to be opened with ShowDialog because
        /// the exit and insert handlers set DialogResult, which WPF rejects for a window opened any
        /// other way.
        /// </summary>
        public VentanaTallerVinilos(string idiomaActual, Color colorInicial)
        {
            // For example "EN" becomes "en". Regional codes such as "en-US" become "en-us", which
            // L does not match and so falls back to Spanish.
            idioma = string.IsNullOrWhiteSpace(idiomaActual) ? "es" : idiomaActual.ToLowerInvariant();
            // Set before ConstruirInterfaz because the colour preview and the hex box read
            // colorEfecto while being created.
            colorEfecto = colorInicial;
            Title = T("TALLER_TITULO");
            Width = 1040;
            Height = 680;
            MinWidth = 900;
            MinHeight = 600;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            Background = BrushHex("#0F172A");
            // ConstruirInterfaz must run first: it creates the buttons that
            // ActualizarEstadoBotones touches, which would otherwise still be null. With no image
            // loaded, this first call disables every tool button.
            ConstruirInterfaz();
            ActualizarEstadoBotones();
        }

        /// <summary>
        /// Shared translation lookup keyed by the normalized language code; texts that only this
        /// window uses come from L instead.
        /// </summary>
        private string T(string clave) => EditorSkinsIdiomas.T(clave, idioma);

        /// <summary>
        /// Selecciona el texto según el idioma actual. Cualquier otro idioma
        /// cae en el texto del español.
        /// </summary>
        private string L(string es, string en, string fr, string it, string de)
        {
            // Matches the exact lowercase codes only, which works because the constructor already
            // lowercased idioma.
            switch (idioma)
            {
                case "en": return en;
                case "fr": return fr;
                case "it": return it;
                case "de": return de;
                default: return es;
            }
        }

        /// <summary>
        /// ColorConverter accepts both #RRGGBB and #AARRGGBB, so the canvas label's "#DD0F172A"
        /// gets a partly transparent background. It throws on a malformed string, and every caller
        /// here passes a literal.
        /// </summary>
        private static SolidColorBrush BrushHex(string hex)
        {
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        /// <summary>
        /// Three rows: a fixed 54 px toolbar, a body that takes the remaining height, and a fixed
        /// 58 px footer. The fields that the handlers later read are assigned here.
        /// </summary>
        private void ConstruirInterfaz()
        {
            Grid raiz = new Grid();
            raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(54) });
            raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            raiz.RowDefinitions.Add(new RowDefinition { Height = new GridLength(58) });

            // ---------- Barra superior ----------
            Border barra = new Border
            {
                Background = BrushHex("#1E293B"),
                BorderBrush = BrushHex("#334155"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding = new Thickness(14, 0, 14, 0)
            };
            Grid barraGrid = new Grid();
            barraGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            barraGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Left side of the toolbar: import, undo and restore, with the latter two disabled
            // until there is an image and history.
            StackPanel barraIzq = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            Button btnImportar = CrearBoton("📂 " + T("TALLER_IMPORTAR"), "#06B6D4", "#0F172A", true);
            btnImportar.Click += BtnImportar_Click;
            barraIzq.Children.Add(btnImportar);

            btnDeshacer = CrearBoton("↩ " + T("DESHACER"), "#1E293B", "#F8FAFC", false);
            btnDeshacer.Margin = new Thickness(10, 0, 0, 0);
            btnDeshacer.Click += BtnDeshacer_Click;
            barraIzq.Children.Add(btnDeshacer);

            btnRestaurar = CrearBoton("↺ " + T("TALLER_RESTAURAR"), "#1E293B", "#F8FAFC", false);
            btnRestaurar.Margin = new Thickness(8, 0, 0, 0);
            btnRestaurar.Click += BtnRestaurar_Click;
            barraIzq.Children.Add(btnRestaurar);

            barraGrid.Children.Add(barraIzq);

            StackPanel barraDer = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            txtInfoImagen = new TextBlock
            {
                Text = L("Importa un logo PNG/JPG para empezar", "Import a PNG/JPG logo to start",
                         "Importez un logo PNG/JPG", "Importa un logo PNG/JPG", "PNG/JPG-Logo importieren"),
                Foreground = BrushHex("#94A3B8"),
                FontSize = 12,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0)
            };
            barraDer.Children.Add(txtInfoImagen);
            Button btnSalir = CrearBoton(T("SALIR"), "#DC2626", "#FFFFFF", true);
            // The window closes with a false result and leaves ImagenResultado null, so the caller
            // can tell a cancel from an insert.
            btnSalir.Click += delegate { DialogResult = false; Close(); };
            barraDer.Children.Add(btnSalir);
            Grid.SetColumn(barraDer, 1);
            barraGrid.Children.Add(barraDer);

            barra.Child = barraGrid;
            Grid.SetRow(barra, 0);
            raiz.Children.Add(barra);

            // ---------- Cuerpo: lienzo + panel de herramientas ----------
            Grid cuerpo = new Grid();
            cuerpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // The canvas column stretches with the window, while the tool panel stays 320 px wide
            // and scrolls vertically if its content is taller.
            cuerpo.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });

            // Lienzo de previsualización sobre fondo a cuadros (como en Photoshop)
            Border lienzo = new Border
            {
                Background = BrushHex("#0B1120"),
                Margin = new Thickness(14),
                BorderBrush = BrushHex("#334155"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                ClipToBounds = true
            };
            Grid lienzoGrid = new Grid();
            // The checkerboard is painted behind the image, so pixels that the magic wand turned
            // transparent show the pattern instead of a flat colour.
            lienzoGrid.Background = CrearFondoTransparencia();

            // Uniform stretch with centered alignment makes the element take the bitmap's aspect
            // ratio, so its ActualWidth and ActualHeight are the rendered picture's size. The
            // click-to-pixel mapping relies on this; the 20 px margin is outside that size.
            imgPreview = new Image
            {
                Stretch = System.Windows.Media.Stretch.Uniform,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(20),
                Cursor = System.Windows.Input.Cursors.Cross
            };
            RenderOptions.SetBitmapScalingMode(imgPreview, BitmapScalingMode.HighQuality);
            // This is the only way the magic wand is triggered: the click position on the image
            // chooses the seed pixel.
            imgPreview.MouseLeftButtonDown += ImgPreview_MouseLeftButtonDown;
            lienzoGrid.Children.Add(imgPreview);

            // Label floating over the top of the canvas. Turning off hit testing lets clicks that
            // land on it reach the image underneath.
            Border etiquetaVarita = new Border
            {
                Background = BrushHex("#DD0F172A"),
                BorderBrush = BrushHex("#06B6D4"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(12, 4, 12, 4),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                Margin = new Thickness(0, 10, 0, 0),
                IsHitTestVisible = false
            };
            etiquetaVarita.Child = new TextBlock
            {
                Text = "✨ " + T("TALLER_QUITAFONDOS"),
                Foreground = BrushHex("#00E5FF"),
                FontSize = 11.5,
                FontWeight = System.Windows.FontWeights.SemiBold
            };
            lienzoGrid.Children.Add(etiquetaVarita);

            lienzo.Child = lienzoGrid;
            Grid.SetColumn(lienzo, 0);
            cuerpo.Children.Add(lienzo);

            // Panel lateral de herramientas
            Border panelLateral = new Border
            {
                Background = BrushHex("#162032"),
                BorderBrush = BrushHex("#334155"),
                BorderThickness = new Thickness(1, 0, 0, 0),
                Padding = new Thickness(14)
            };
            ScrollViewer panelScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            StackPanel panel = new StackPanel();

            // --- Sección 1: Varita mágica ---
            panel.Children.Add(CrearCabecera("1. " + L("VARITA MÁGICA QUITAFONDOS", "MAGIC WAND BACKGROUND REMOVER",
                                                       "BAGUETTE MAGIQUE", "BACCHETTA MAGICA", "ZAUBERSTAB (FREISTELLEN)")));

            Grid filaTol = new Grid { Margin = new Thickness(0, 0, 0, 4) };
            filaTol.Children.Add(new TextBlock { Text = T("TALLER_TOLERANCIA"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5 });
            // Set by hand to match the slider's initial value, because the ValueChanged handler is
            // attached after Value is assigned and does not run for it.
            txtToleranciaVal = new TextBlock { Text = "38", Foreground = BrushHex("#00E5FF"), FontSize = 11.5, FontWeight = System.Windows.FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            filaTol.Children.Add(txtToleranciaVal);
            panel.Children.Add(filaTol);

            // Tolerance runs from 2 to 160 and is sent to the wand as an int when a click happens,
            // not when the slider moves.
            sliderTolerancia = new Slider { Minimum = 2, Maximum = 160, Value = 38, Margin = new Thickness(0, 0, 0, 8) };
            // The cast truncates the value, for example 37.8 shows as "37", which is the same
            // value the click handler uses.
            sliderTolerancia.ValueChanged += delegate { txtToleranciaVal.Text = ((int)sliderTolerancia.Value).ToString(); };
            panel.Children.Add(sliderTolerancia);

            // Read only at click time, as IsChecked == true, so an indeterminate state would count
            // as unchecked.
            chkSoloContiguo = new CheckBox
            {
                Content = L("Solo fondo conectado al clic", "Connected area only", "Zone contiguë uniquement",
                            "Solo area contigua", "Nur verbundener Bereich"),
                IsChecked = true,
                Foreground = BrushHex("#E2E8F0"),
                FontSize = 11.5,
                Margin = new Thickness(0, 0, 0, 10)
            };
            panel.Children.Add(chkSoloContiguo);

            // Crops the current image and records the result as an undoable step; saving and
            // inserting also crop, but only their output copy.
            btnRecortar = CrearBoton("✂ " + L("Recortar bordes transparentes", "Auto-crop transparent margins",
                                              "Rogner marges transparentes", "Ritaglia margini trasparenti",
                                              "Transparente Ränder zuschneiden"), "#1E293B", "#F8FAFC", false);
            btnRecortar.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            btnRecortar.Click += BtnRecortar_Click;
            panel.Children.Add(btnRecortar);

            panel.Children.Add(new Separator { Background = BrushHex("#334155"), Margin = new Thickness(0, 14, 0, 14) });

            // --- Sección 2: Recolorear y contorno ---
            panel.Children.Add(CrearCabecera("2. " + L("RECOLOREAR Y CONTORNO", "RECOLOR & OUTLINE",
                                                       "RECOLORER & CONTOUR", "RICOLORA E CONTORNO", "UMFÄRBEN & KONTUR")));

            Grid filaColor = new Grid { Margin = new Thickness(0, 0, 0, 8) };
            filaColor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
            filaColor.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            previewColor = new Border
            {
                Height = 28,
                CornerRadius = new CornerRadius(4),
                BorderBrush = BrushHex("#64748B"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 6, 0),
                Background = new SolidColorBrush(colorEfecto)
            };
            Grid.SetColumn(previewColor, 0);
            filaColor.Children.Add(previewColor);

            // Built from the RGB bytes only, so any alpha in colorInicial is not shown;
            // Colors.White gives "#FFFFFF". The text is set before TextChanged is hooked up, so
            // building the box does not run the handler.
            txtHexColor = new TextBox
            {
                Text = "#" + colorEfecto.R.ToString("X2") + colorEfecto.G.ToString("X2") + colorEfecto.B.ToString("X2"),
                Height = 28,
                Background = BrushHex("#0F172A"),
                Foreground = Brushes.White,
                BorderBrush = BrushHex("#334155"),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new Thickness(6, 0, 6, 0),
                CharacterCasing = System.Windows.Controls.CharacterCasing.Upper
            };
            txtHexColor.TextChanged += TxtHexColor_TextChanged;
            Grid.SetColumn(txtHexColor, 1);
            filaColor.Children.Add(txtHexColor);
            panel.Children.Add(filaColor);

            // 2 rows by 12 columns hold exactly the 24 colours listed below, in reading order.
            UniformGrid paleta = new UniformGrid { Rows = 2, Columns = 12, Margin = new Thickness(0, 0, 0, 10) };
            foreach (string hex in new string[] {
                "#FFFFFF","#000000","#DC2626","#EA580C","#EAB308","#84CC16",
                "#10B981","#06B6D4","#2563EB","#7C3AED","#EC4899","#D4AF37",
                "#F1F5F9","#334155","#FF3B30","#FF7A00","#FFE600","#B8FF00",
                "#00FF87","#00E5FF","#3B82F6","#A855F7","#F43F5E","#94A3B8"})
            {
                Button muestra = new Button
                {
                    Height = 20,
                    Margin = new Thickness(1.5),
                    Background = BrushHex(hex),
                    BorderBrush = BrushHex("#475569"),
                    BorderThickness = new Thickness(1),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    Tag = hex
                };
                // A swatch only writes its hex into the text box; the resulting TextChanged is
                // what updates colorEfecto and the preview, so every colour goes through one path.
                muestra.Click += (s, ev) => { txtHexColor.Text = (string)((Button)s).Tag; };
                paleta.Children.Add(muestra);
            }
            panel.Children.Add(paleta);

            btnTenir = CrearBoton("🎨 " + T("TALLER_TENIR"), "#1E293B", "#F8FAFC", false);
            btnTenir.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            btnTenir.Margin = new Thickness(0, 0, 0, 10);
            btnTenir.Click += BtnTenir_Click;
            panel.Children.Add(btnTenir);

            Grid filaGrosor = new Grid { Margin = new Thickness(0, 2, 0, 4) };
            filaGrosor.Children.Add(new TextBlock { Text = L("Grosor del contorno:", "Outline thickness:", "Épaisseur contour :",
                                                              "Spessore contorno:", "Konturstärke:"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5 });
            // Matches the slider's initial 6, again because ValueChanged does not run for the
            // value set in the initializer.
            txtGrosorVal = new TextBlock { Text = "6 px", Foreground = BrushHex("#00E5FF"), FontSize = 11.5, FontWeight = System.Windows.FontWeights.Bold, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            filaGrosor.Children.Add(txtGrosorVal);
            panel.Children.Add(filaGrosor);

            // Outline width from 2 to 20, truncated to an int when the outline is applied.
            sliderGrosorBorde = new Slider { Minimum = 2, Maximum = 20, Value = 6, Margin = new Thickness(0, 0, 0, 8) };
            sliderGrosorBorde.ValueChanged += delegate { txtGrosorVal.Text = (int)sliderGrosorBorde.Value + " px"; };
            panel.Children.Add(sliderGrosorBorde);

            btnBorde = CrearBoton("⬜ " + T("TALLER_BORDE"), "#1E293B", "#F8FAFC", false);
            btnBorde.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
            btnBorde.Click += BtnBorde_Click;
            panel.Children.Add(btnBorde);

            panel.Children.Add(new Separator { Background = BrushHex("#334155"), Margin = new Thickness(0, 14, 0, 14) });

            // --- Sección 3: Guardar ---
            panel.Children.Add(CrearCabecera("3. " + L("NOMBRE DEL VINILO", "VINYL NAME", "NOM DU VINYLE",
                                                       "NOME ADESIVO", "VINYL-NAME")));
            // Default name that a successful import replaces with the file name without its
            // extension.
            txtNombreVinilo = new TextBox
            {
                Text = "mi_vinilo",
                Height = 30,
                Background = BrushHex("#0F172A"),
                Foreground = Brushes.White,
                BorderBrush = BrushHex("#334155"),
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                Padding = new Thickness(8, 0, 8, 0),
                Margin = new Thickness(0, 0, 0, 8)
            };
            panel.Children.Add(txtNombreVinilo);

            panelScroll.Content = panel;
            panelLateral.Child = panelScroll;
            Grid.SetColumn(panelLateral, 1);
            cuerpo.Children.Add(panelLateral);

            Grid.SetRow(cuerpo, 1);
            raiz.Children.Add(cuerpo);

            // ---------- Pie ----------
            Border pie = new Border
            {
                Background = BrushHex("#1E293B"),
                BorderBrush = BrushHex("#334155"),
                BorderThickness = new Thickness(0, 1, 0, 0),
                Padding = new Thickness(14, 0, 14, 0)
            };
            StackPanel pieDer = new StackPanel
            {
                Orientation = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // Saves to the library without closing the window, so editing can continue afterwards.
            btnGuardarLib = CrearBoton("💾 " + T("TALLER_GUARDAR_LIB"), "#0E7490", "#FFFFFF", true);
            btnGuardarLib.Height = 34;
            btnGuardarLib.Margin = new Thickness(0, 0, 10, 0);
            btnGuardarLib.Click += BtnGuardarLib_Click;
            pieDer.Children.Add(btnGuardarLib);

            // Ends the dialog and passes the image back to the caller.
            btnInsertar = CrearBoton("✔ " + T("TALLER_INSERTAR"), "#10B981", "#0F172A", true);
            btnInsertar.Height = 34;
            btnInsertar.Click += BtnInsertar_Click;
            pieDer.Children.Add(btnInsertar);

            pie.Child = pieDer;
            Grid.SetRow(pie, 2);
            raiz.Children.Add(pie);

            Content = raiz;
        }

        private TextBlock CrearCabecera(string texto)
        {
            return new TextBlock
            {
                Text = texto,
                Foreground = BrushHex("#00E5FF"),
                FontSize = 11.5,
                FontWeight = System.Windows.FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 8)
            };
        }

        /// <summary>
        /// Buttons share padding, font size, border and cursor; the bold flag picks Bold over
        /// SemiBold, and callers set margins and height themselves.
        /// </summary>
        private Button CrearBoton(string texto, string bgHex, string fgHex, bool bold)
        {
            Button b = new Button
            {
                Content = texto,
                Background = BrushHex(bgHex),
                Foreground = BrushHex(fgHex),
                BorderBrush = BrushHex("#334155"),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 6, 12, 6),
                FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.SemiBold,
                FontSize = 12,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            return b;
        }

        /// <summary>Fondo a cuadros (patrón de Photoshop) para ver la transparencia.</summary>
        private DrawingBrush CrearFondoTransparencia()
        {
            // One 24×24 tile: a dark base with two lighter 12×12 squares in opposite corners,
            // which tiles into a checkerboard.
            DrawingGroup grupo = new DrawingGroup();
            grupo.Children.Add(new GeometryDrawing(BrushHex("#1E293B"), null, new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 24, 24))));
            grupo.Children.Add(new GeometryDrawing(BrushHex("#334155"), null, new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 12, 12))));
            grupo.Children.Add(new GeometryDrawing(BrushHex("#334155"), null, new System.Windows.Media.RectangleGeometry(new Rect(12, 12, 12, 12))));
            DrawingBrush db = new DrawingBrush(grupo);
            // Absolute viewport units keep each square at 12 device-independent pixels however
            // large the canvas gets, instead of stretching the pattern.
            db.Viewport = new Rect(0, 0, 24, 24);
            db.ViewportUnits = BrushMappingMode.Absolute;
            db.TileMode = TileMode.Tile;
            return db;
        }

        private void ActualizarEstadoBotones()
        {
            // Undo depends only on the history count, restore needs both an original and a current
            // image, and every other tool only needs a current image.
            bool hayImagen = imagenActual != null;
            btnDeshacer.IsEnabled = historialDeshacer.Count > 0;
            btnRestaurar.IsEnabled = hayImagen && imagenOriginal != null;
            btnTenir.IsEnabled = hayImagen;
            btnBorde.IsEnabled = hayImagen;
            btnRecortar.IsEnabled = hayImagen;
            btnGuardarLib.IsEnabled = hayImagen;
            btnInsertar.IsEnabled = hayImagen;
        }

        /// <summary>Aplica una nueva imagen y la acumula en el historial de "Deshacer".</summary>
        private void AplicarCambioImagen(BitmapSource nueva)
        {
            // A null result is ignored, with nothing pushed and the previous image left on screen.
            if (nueva == null) return;
            // Only a non-null previous image is stacked. Restaurar also arrives here, so restoring
            // is itself a step that undo can reverse.
            if (imagenActual != null) historialDeshacer.Push(imagenActual);
            imagenActual = nueva;
            imgPreview.Source = imagenActual;
            // Shows the new size, which changes after cropping and can change after an outline,
            // for example "512 × 256 px".
            txtInfoImagen.Text = imagenActual.PixelWidth + " × " + imagenActual.PixelHeight + " px";
            ActualizarEstadoBotones();
        }

        private void BtnImportar_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog ofd = new OpenFileDialog
            {
                Title = T("TALLER_IMPORTAR"),
                Filter = "Imágenes (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"
            };
            // A cancelled dialog leaves the current image and history untouched.
            if (ofd.ShowDialog() != true) return;
            try
            {
                BitmapSource src = ProcesadorVinilos.CargarImagenArchivo(ofd.FileName);
                // The longest side decides the scale. A 2048×1024 file gives f = 0.5 and becomes
                // 1024×512, while an image of 1024 px or less keeps its size.
                int lado = Math.Max(src.PixelWidth, src.PixelHeight);
                if (lado > 1024)
                {
                    double f = 1024.0 / lado;
                    TransformedBitmap tb = new TransformedBitmap(src, new ScaleTransform(f, f));
                    // Freezing makes the scaled bitmap read-only, so it can be stored as original,
                    // current and in history without later changes.
                    tb.Freeze();
                    src = tb;
                }
                // Assigned directly instead of through AplicarCambioImagen so the previous file's
                // image is not stacked; undo never reaches across imports.
                historialDeshacer.Clear();
                imagenOriginal = src;
                imagenActual = src;
                imgPreview.Source = imagenActual;
                txtNombreVinilo.Text = Path.GetFileNameWithoutExtension(ofd.FileName);
                txtInfoImagen.Text = src.PixelWidth + " × " + src.PixelHeight + " px";
                ActualizarEstadoBotones();
            }
            catch (Exception ex)
            {
                // Loading and scaling run before any field is assigned, so a failure leaves the
                // previous image, name and history as they were.
                MessageBox.Show(ex.Message, "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>Click sobre la imagen: traduce la posición a píxeles y elimina el fondo.</summary>
        private void ImgPreview_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Nothing happens before an image exists or before layout has given the element a
            // usable size, which also keeps the division below away from zero.
            if (imagenActual == null || imgPreview.ActualWidth <= 1 || imgPreview.ActualHeight <= 1) return;
            Point p = e.GetPosition(imgPreview);
            // Element coordinates are scaled to bitmap pixels. In an 800 px wide bitmap drawn 400
            // px wide, a click at X = 150.6 gives 150.6 × 800 / 400 = 301.2, which floors to pixel
            // 301.
            int x = (int)Math.Floor(p.X * imagenActual.PixelWidth / imgPreview.ActualWidth);
            int y = (int)Math.Floor(p.Y * imagenActual.PixelHeight / imgPreview.ActualHeight);
            // A click exactly on the right or bottom edge maps to PixelWidth or PixelHeight and is
            // rejected, as is any position outside the image.
            if (x < 0 || x >= imagenActual.PixelWidth || y < 0 || y >= imagenActual.PixelHeight) return;

            int tolerancia = (int)sliderTolerancia.Value;
            bool soloContiguo = chkSoloContiguo.IsChecked == true;
            // The wait cursor is set for the whole run, and the finally block restores it even if
            // the processor throws. The exception itself is not caught here.
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                BitmapSource resultado = ProcesadorVinilos.QuitarFondoVaritaMagica(imagenActual, x, y, tolerancia, soloContiguo);
                AplicarCambioImagen(resultado);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void BtnDeshacer_Click(object sender, RoutedEventArgs e)
        {
            if (historialDeshacer.Count == 0) return;
            // Popping without pushing the current image means an undone step is dropped and cannot
            // be redone.
            imagenActual = historialDeshacer.Pop();
            imgPreview.Source = imagenActual;
            txtInfoImagen.Text = imagenActual.PixelWidth + " × " + imagenActual.PixelHeight + " px";
            ActualizarEstadoBotones();
        }

        private void BtnRestaurar_Click(object sender, RoutedEventArgs e)
        {
            if (imagenOriginal == null) return;
            // Goes through AplicarCambioImagen, so the image being replaced is stacked and the
            // restore can be undone.
            AplicarCambioImagen(imagenOriginal);
        }

        private void BtnRecortar_Click(object sender, RoutedEventArgs e)
        {
            if (imagenActual == null) return;
            // The cropped result becomes the new current image and a new undo step.
            AplicarCambioImagen(ProcesadorVinilos.RecortarTransparencia(imagenActual));
        }

        private void TxtHexColor_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Handles both typing and swatch clicks. Only a complete, valid colour updates
            // colorEfecto, and partial input keeps the last valid colour.
            string hex = txtHexColor.Text?.Trim() ?? "";
            // A missing prefix is added, so typing "FF0000" is read as "#FF0000".
            if (!hex.StartsWith("#")) hex = "#" + hex;
            // Only #RRGGBB passes this check: "#FF00" while typing, or an eight-digit alpha form,
            // is ignored without changing the colour.
            if (hex.Length != 7) return;
            try
            {
                // Non-hex characters of the right length, such as "#GG0000", make the converter
                // throw; the empty catch keeps the previous colour.
                object conv = ColorConverter.ConvertFromString(hex);
                if (conv is Color c)
                {
                    colorEfecto = c;
                    previewColor.Background = new SolidColorBrush(c);
                }
            }
            catch { /* hex parcial mientras se escribe */ }
        }

        private void BtnTenir_Click(object sender, RoutedEventArgs e)
        {
            if (imagenActual == null) return;
            // Uses whatever colour is current at click time; the result is recorded as an undoable
            // step.
            AplicarCambioImagen(ProcesadorVinilos.TenirSilueta(imagenActual, colorEfecto));
        }

        private void BtnBorde_Click(object sender, RoutedEventArgs e)
        {
            if (imagenActual == null) return;
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            try
            {
                // The slider value is truncated, so 6.9 becomes a 6 px outline; the wait cursor is
                // handled as for the magic wand.
                AplicarCambioImagen(ProcesadorVinilos.AnadirContorno(imagenActual, colorEfecto, (int)sliderGrosorBorde.Value));
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        private void BtnGuardarLib_Click(object sender, RoutedEventArgs e)
        {
            if (imagenActual == null) return;
            try
            {
                // Only the saved copy is cropped: imagenActual and the undo history stay as they
                // are.
                BitmapSource guardar = ProcesadorVinilos.RecortarTransparencia(imagenActual);
                // The raw text box content is passed on, unlike the insert path, which trims it
                // and supplies a default.
                EditorSkinsBiblioteca.GuardarEnMisVinilos(guardar, txtNombreVinilo.Text);
                MessageBox.Show(L("Vinilo guardado en 'Mis Vinilos'. Ya puedes reutilizarlo en cualquier coche.",
                                  "Vinyl saved to 'My Vinyls'. You can reuse it on any car.",
                                  "Vinyle enregistré dans 'Mes Vinyles'.",
                                  "Adesivo salvato in 'I Miei Adesivi'.",
                                  "Vinyl in 'Meine Vinyls' gespeichert."),
                    "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any failure while cropping or saving is reported and leaves the editing state
                // unchanged.
                MessageBox.Show(ex.Message, "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BtnInsertar_Click(object sender, RoutedEventArgs e)
        {
            if (imagenActual == null) return;
            // The returned image is a cropped copy, so the caller gets the image without
            // transparent margins.
            ImagenResultado = ProcesadorVinilos.RecortarTransparencia(imagenActual);
            // A blank name becomes "Vinilo"; otherwise the text is trimmed, so "  logo  " becomes
            // "logo".
            NombreResultado = string.IsNullOrWhiteSpace(txtNombreVinilo.Text) ? "Vinilo" : txtNombreVinilo.Text.Trim();
            // ImagenResultado and NombreResultado are set before the result is signalled, so the
            // caller can read them as soon as ShowDialog returns true.
            DialogResult = true;
            Close();
        }
    }
}
