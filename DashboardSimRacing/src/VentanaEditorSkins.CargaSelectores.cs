/*
 * Sets up the skin editor once its window loads, and builds two modal pickers that add the user's
 * choice as a new layer through InsertarNuevaCapaVinilo. The Loaded handler binds the canvas
 * bitmap and the layer list, and creates a short timer that pushes the final composition to the 3D
 * view. It also hooks undo snapshots to the layer sliders and applies the initial colour, tool and
 * view. Only after that does it read the simulator config off the UI thread and switch to the
 * default simulator. The vinyl picker builds one tab per catalogue category plus a tab of the
 * user's saved vinyls, which can be deleted while it stays open, and the number-plate dialog
 * rebuilds its preview on every input change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Windows.Media.Media3D;
using IOPath = System.IO.Path;

namespace DashboardSimRacing
{
    /// <summary>
    /// Editor de texturas / livery: carga inicial, selector de vinilos y placas dorsales.
    /// </summary>
    public partial class VentanaEditorSkins : Window
    {
        /// <summary>
        /// Runs the whole first-time setup in a fixed order: UI bindings and handlers first, then
        /// initial colour, tool, history buttons and view, and last the awaited config load. Being
        /// async void, it returns to WPF at the first await, and any exception after that point
        /// surfaces on the dispatcher rather than to a caller.
        /// </summary>
        private async void VentanaEditorSkins_Loaded(object sender, RoutedEventArgs e)
        {
            // The image control shows the paint engine's bitmap directly, and the layer list is
            // bound to the capas collection, so later changes to either show up without
            // reassigning.
            ImagenPinturaLibre.Source = motorPintura.Bitmap;
            ListaCapas.ItemsSource = capas;
            
            // Each tick stops the timer before doing its work, so every Start produces at most one
            // push to the 3D view, 220 ms later.
            timerSync3D = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(220) };
            timerSync3D.Tick += (s, ev) =>
            {
                timerSync3D.Stop();
                // Only Assetto Corsa with an open 3D view gets the live texture, so the costly
                // 2048 render is skipped in every other case.
                if (simuladorActual == SimuladorEditor.AssettoCorsa && EditorSkins3D.EstaVista3DAbierta)
                {
                    EditorSkins3D.ActualizarTexturaEnVivo(RenderizarComposicionFinal2048());
                }
            };
            
            // Stopping the timer on close keeps a pending tick from rendering for a window that no
            // longer exists.
            Closed += (s, ev) => 
            {
                timerSync3D?.Stop();
            };

            ConstruirPaleta72();

            AplicarTraducciones();

            // Grabar estado de Undo si se manipulan los controles numéricos avanzados de la capa
            SliderEscala.PreviewMouseLeftButtonDown += (s, ev) => { if (capaSeleccionada != null) GuardarEstadoUndo(); };
            SliderRotacion.PreviewMouseLeftButtonDown += (s, ev) => { if (capaSeleccionada != null) GuardarEstadoUndo(); };
            SliderInclinacion.PreviewMouseLeftButtonDown += (s, ev) => { if (capaSeleccionada != null) GuardarEstadoUndo(); };
            SliderOpacidadCapa.PreviewMouseLeftButtonDown += (s, ev) => { if (capaSeleccionada != null) GuardarEstadoUndo(); };

            BtnEliminarSkin.Click += BtnEliminarSkin_Click;
            if (BtnGuiaDescargar != null)
                BtnGuiaDescargar.Click += BtnGuiaDescargar_Click;
            // Each change of guide skin re-evaluates whether the delete-skin button applies to the
            // new selection.
            ComboGuiaSkin.SelectionChanged += (s, ev) => ActualizarEstadoBotonEliminarSkin();

            colorSiluetaUV = Colors.Black;
            ComboColorUV.SelectedIndex = 3;

            // The loading flag is cleared before the initial colour, tool and history calls below,
            // and vistaInicialAjustada is set only after CentrarVista has run.
            cargandoUI = false;
            EstablecerColorActivo(colorActivo);
            SeleccionarHerramienta(HerramientaEditor.Pincel);
            ActualizarBotonesHistorial();
            CentrarVista();
            vistaInicialAjustada = true;

            // Carga diferida de la configuración de simuladores y del simulador inicial
            ConfigEditorSkins cfg = await Task.Run(() => EditorSkinsJuegos.CargarConfig(rutaConfig));
            configSimuladores = cfg;
            await CambiarSimuladorAsync(SimuladorEditor.AssettoCorsa);
        }

        /// <summary>
        /// Builds and shows a modal library dialog. ShowDialog blocks until a card is clicked,
        /// which inserts a layer and closes the dialog, or until the user closes the window, which
        /// inserts nothing.
        /// </summary>
        private void AbrirSelectorVinilos()
        {
            // The catalogue and the secondary colour, which contrasts with the active colour, are
            // taken when the dialog opens, while colorActivo is read inside the tab builder as each
            // card is created.
            List<ViniloBibliotecaItem> catalogo = EditorSkinsBiblioteca.ObtenerCatalogo();
            Color colorSec = ColorContrasteBiblioteca();

            Window dlg = new Window
            {
                Title = T("Editor Selector Vinilos"),
                Width = 780,
                Height = 560,
                Background = BrushHex("#0F172A"),
                Foreground = Brushes.WhiteSmoke,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.CanResize
            };

            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            TabControl tabs = new TabControl { Background = Brushes.Transparent, BorderBrush = BrushHex("#334155") };
            
            // Pestañas de la biblioteca
            tabs.Items.Add(CrearPestañaVinilos(T("Carreras"), "Carreras"));
            tabs.Items.Add(CrearPestañaVinilos(T("Colores"), "Colores"));
            tabs.Items.Add(CrearPestañaVinilos(T("Equipos"), "Equipos"));
            tabs.Items.Add(CrearPestañaVinilos(T("Licencias"), "Licencias"));
            tabs.Items.Add(CrearPestañaVinilos(T("Lineas"), "Líneas"));
            tabs.Items.Add(CrearPestañaVinilos(T("Logos"), "Logos"));
            tabs.Items.Add(CrearPestañaVinilos(T("Números"), "Números"));
            tabs.Items.Add(CrearPestañaVinilos(T("Sereis"), "Series"));
            tabs.Items.Add(CrearPestañaVinilos(T("Simuladores"), "Simuladores"));

            // Imágenes del usuario (Mis Vinilos Propios)
            ScrollViewer svMisPropios = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            WrapPanel wrapPropios = new WrapPanel { Margin = new Thickness(8) };
            // Safe to call before the local function's declaration because wrapPropios and dlg are
            // both assigned above, and C# requires captured variables to be assigned at the call.
            ActualizarListaMisVinilosPropios();
            svMisPropios.Content = wrapPropios;
            tabs.Items.Add(new TabItem { Header = T("Mis Vinilos Propios"), Content = svMisPropios });

            Grid.SetRow(tabs, 0);
            root.Children.Add(tabs);

            dlg.Content = root;
            // Modal: the method does not return until the dialog is closed, so the local functions
            // below only run while it is open.
            dlg.ShowDialog();

            // Builds one tab for a category, filtering the catalogue by Categoria. Each card
            // renders its bitmap once with the current primary and secondary colours, and that
            // same bitmap becomes the inserted layer. The preview therefore matches exactly what
            // is inserted.
            TabItem CrearPestañaVinilos(string titulo, string categoria)
            {
                WrapPanel wrap = new WrapPanel { Margin = new Thickness(8) };
                foreach (var item in catalogo.Where(x => x.Categoria == categoria))
                {
                    BitmapSource bmp = item.CrearImagen(colorActivo, colorSec);
                    
                    Button card = new Button
                    {
                        Width = 175,
                        Height = 135,
                        Margin = new Thickness(6),
                        Background = BrushHex("#1E293B"),
                        BorderBrush = BrushHex("#334155"),
                        BorderThickness = new Thickness(1),
                        Cursor = Cursors.Hand
                    };
                    
                    StackPanel sp = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                    sp.Children.Add(new System.Windows.Controls.Image
                    {
                        Source = bmp,
                        Width = 148,
                        Height = 90,
                        Stretch = Stretch.Uniform
                    });
                    sp.Children.Add(new TextBlock
                    {
                        Text = item.Nombre,
                        Foreground = Brushes.White,
                        FontSize = 11,
                        FontWeight = FontWeights.SemiBold,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 6, 0, 0)
                    });
                    
                    card.Content = sp;

                    card.Click += (s, ev) =>
                    {
                        // Inserting before Close means the layer is added while the dialog is
                        // still open, and only then does ShowDialog return.
                        InsertarNuevaCapaVinilo(bmp, item.Nombre);
                        dlg.Close();
                    };
                    wrap.Children.Add(card);
                }

                return new TabItem
                {
                    Header = titulo,
                    Content = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = wrap }
                };
            }

            // Clears and rebuilds the saved-vinyl cards from EditorSkinsBiblioteca. The delete
            // buttons call it again after removing a file, so the tab refreshes without reopening
            // the dialog.
            void ActualizarListaMisVinilosPropios()
            {
                wrapPropios.Children.Clear();
                var lista = EditorSkinsBiblioteca.CargarMisVinilos();
                // With no saved vinyls, the panel shows a hint in the UI language instead of cards
                // and stops there.
                if (lista.Count == 0)
                {
                    wrapPropios.Children.Add(new TextBlock
                    {
                        Text = L("Todavía no has guardado ningún vinilo propio. Usa 'Taller de Vinilos Propios' para importar logos y guardarlos aquí.",
                                 "No saved custom vinyls yet. Use 'Custom Vinyl Workshop' to import logos and save them here.",
                                 "Aucun vinyle enregistré. Utilisez l'Atelier Vinyles Perso.",
                                 "Nessun adesivo salvato. Usa l'Officina Adesivi Personalizzati.",
                                 "Noch keine eigenen Vinyls gespeichert. Nutze die Vinyl-Werkstatt."),
                        Foreground = BrushHex("#94A3B8"),
                        FontSize = 12,
                        Margin = new Thickness(16),
                        TextWrapping = TextWrapping.Wrap
                    });
                    return;
                }

                foreach (var v in lista)
                {
                    // Card and delete button share one Grid cell. The delete button is added
                    // second, so it draws on top in the corner and takes its own clicks instead of
                    // triggering the card.
                    Grid cardWrapper = new Grid { Width = 175, Height = 145, Margin = new Thickness(6) };
                    
                    Button card = new Button
                    {
                        Background = BrushHex("#1E293B"),
                        BorderBrush = BrushHex("#334155"),
                        BorderThickness = new Thickness(1),
                        Cursor = Cursors.Hand
                    };
                    
                    StackPanel sp = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
                    sp.Children.Add(new System.Windows.Controls.Image
                    {
                        Source = v.Miniatura,
                        Width = 140,
                        Height = 92,
                        Stretch = Stretch.Uniform
                    });
                    sp.Children.Add(new TextBlock
                    {
                        Text = v.Nombre,
                        Foreground = Brushes.White,
                        FontSize = 11,
                        TextAlignment = TextAlignment.Center,
                        Margin = new Thickness(0, 6, 0, 0)
                    });
                    card.Content = sp;
                    
                    card.Click += (s, ev) =>
                    {
                        // The saved thumbnail itself is what gets inserted as the layer, at
                        // whatever size Miniatura has.
                        InsertarNuevaCapaVinilo(v.Miniatura, v.Nombre);
                        dlg.Close();
                    };
                    
                    Button btnDel = new Button
                    {
                        Content = "✕",
                        Width = 22,
                        Height = 22,
                        HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                        VerticalAlignment = System.Windows.VerticalAlignment.Top,
                        Margin = new Thickness(4),
                        Background = BrushHex("#991B1B"),
                        Foreground = Brushes.White,
                        BorderThickness = new Thickness(0),
                        Cursor = Cursors.Hand
                    };
                    
                    btnDel.Click += (s, ev) =>
                    {
                        // Deletion goes by file path, and unlike a card click it leaves the dialog
                        // open.
                        EditorSkinsBiblioteca.EliminarDeMisVinilos(v.RutaArchivo);
                        ActualizarListaMisVinilosPropios();
                    };
                    
                    cardWrapper.Children.Add(card);
                    cardWrapper.Children.Add(btnDel);
                    
                    wrapPropios.Children.Add(cardWrapper);
                }
            }
        }

        /// <summary>
        /// Shows a modal plate generator with the form in the left column and a live preview in the
        /// right. The last preview render is what gets inserted, and only if the dialog is
        /// confirmed through the insert button.
        /// </summary>
        private void MostrarVentanaIDP2()
        {
            Window dlg = new Window
            {
                Title = T("IDP2Titulo"),
                Width = 800,
                Height = 480,
                Background = BrushHex("#0F172A"),
                Foreground = Brushes.WhiteSmoke,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = this,
                ResizeMode = ResizeMode.NoResize
            };

            Grid root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Panel formulario
            StackPanel sp = new StackPanel { Margin = new Thickness(16) };
            sp.Children.Add(new TextBlock { Text = L("Número del piloto:", "Driver number:", "Numéro du pilote:", "Numero del pilota:", "Startnummer:"), Foreground = BrushHex("#94A3B8"), Margin = new Thickness(0, 0, 0, 3) });
            TextBox txtNum = new TextBox { Text = "17", Height = 30, Background = BrushHex("#E2E8F0"), Foreground = BrushHex("#0F172A"), Margin = new Thickness(0, 0, 0, 8), HorizontalContentAlignment = HorizontalAlignment.Center, FontSize = 15, FontWeight = FontWeights.Bold };
            sp.Children.Add(txtNum);

            sp.Children.Add(new TextBlock { Text = L("Nombre del piloto:", "Driver name:", "Nom du pilote:", "Nome del pilota:", "Fahrername:"), Foreground = BrushHex("#94A3B8"), Margin = new Thickness(0, 0, 0, 3) });
            TextBox txtPiloto = new TextBox { Text = "Conductor", Height = 28, Background = BrushHex("#E2E8F0"), Foreground = BrushHex("#0F172A"), Margin = new Thickness(0, 0, 0, 8) };
            sp.Children.Add(txtPiloto);

            sp.Children.Add(new TextBlock { Text = L("Estilo tipográfico:", "Typographic style:", "Style typographique:", "Stile tipografico:", "Typografischer Stil:"), Foreground = BrushHex("#94A3B8"), Margin = new Thickness(0, 0, 0, 3) });
            ComboBox cmbEstilo = new ComboBox { Height = 28, Background = BrushHex("#E2E8F0"), Foreground = BrushHex("#0F172A") };
            cmbEstilo.Items.Add(L("GT3 Moderno (G.T. Walsheim Pro)", "Modern GT3 (G.T. Walsheim Pro)", "GT3 Moderne (G.T. Walsheim Pro)", "GT3 Moderno (G.T. Walsheim Pro)", "GT3 Modern (G.T. Walsheim Pro)"));
            cmbEstilo.Items.Add(L("P2 Rally (40s Zelda Script)", "P2 Rally (40s Zelda Script)", "P2 Rallye (Script années 40)", "P2 Rally (Script anni '40)", "P2 Rally (40er Zelda Script)"));
            cmbEstilo.Items.Add(L("Barra Lateral Izq. (NASCAR #10A53E)", "Left Sidebar (NASCAR #10A53E)", "Barre latérale (NASCAR #10A53E)", "Barra laterale (NASCAR #10A53E)", "Linke Seitenleiste (NASCAR #10A53E)"));
            cmbEstilo.SelectedIndex = 0;
            cmbEstilo.Margin = new Thickness(0, 0, 0, 12);
            sp.Children.Add(cmbEstilo);

            sp.Children.Add(new TextBlock { Text = T("PaletaFondo"), Foreground = BrushHex("#94A3B8"), Margin = new Thickness(0, 0, 0, 3) });
            StackPanel spColores = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };

            // Captured locals rather than fields: the colour buttons' getters and setters and
            // actualizarPreview all share these same variables, so a click updates what the next
            // render reads.
            Color colFondo = Colors.White;
            Color colBanda = Colors.Red;
            Color colNum = Colors.Black;

            // Fixed cycle for the colour buttons; order matters because each click moves to the
            // next entry and wraps around.
            Color[] paletaRapida = new[]
            {
                Colors.White, Colors.Black, Colors.Red, Colors.Blue, Colors.Green, Colors.Gold,
                Colors.Yellow, Colors.Orange, Colors.Cyan, Colors.Magenta, Colors.Gray,
                BrushHex("#FF50F0").Color, BrushHex("#0066CC").Color, BrushHex("#BF0500").Color, BrushHex("#10A53E").Color
            };

            // Preview
            Border bp = new Border { Width = 340, Height = 340, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Background = BrushHex("#010101"), BorderThickness=new Thickness(1), BorderBrush=BrushHex("#334155") };
            System.Windows.Controls.Image imgPrev = new System.Windows.Controls.Image { Width = 316, Height = 316, Stretch = Stretch.Uniform };
            RenderOptions.SetBitmapScalingMode(imgPrev, BitmapScalingMode.HighQuality);
            bp.Child = imgPrev;
            // The preview goes in column 1, while the form panel stays in column 0 by default.
            Grid.SetColumn(bp, 1);
            root.Children.Add(bp);
            root.Children.Add(sp);

            // Holds the most recent plate render, and every input change overwrites it.
            BitmapSource ultimoRender = null;

            Action actualizarPreview = () =>
            {
                // The style is passed as the selected item's display text, which is translated.
                // "GT3 Moderno" is used only when nothing is selected.
                ultimoRender = EditorSkinsBiblioteca.GenerarPlacaDorsal(txtNum.Text, txtPiloto.Text, cmbEstilo.SelectedItem?.ToString() ?? "GT3 Moderno", colFondo, colBanda, colNum);
                imgPrev.Source = ultimoRender;
            };

            // Controles dinámicos de selección mediante botones
            Func<string, Func<Color>, Action<Color>, Button> CrearSelectCol = (etiqueta, obtenerActual, asignarColor) =>
            {
                Button btn = new Button
                {
                    Height = 28,
                    Padding = new Thickness(8, 0, 8, 0),
                    Background = BrushHex("#1E293B"),
                    BorderBrush = BrushHex("#475569"),
                    BorderThickness = new Thickness(1),
                    Foreground = Brushes.White,
                    Cursor = Cursors.Hand
                };
                DockPanel dp = new DockPanel { LastChildFill = true };
                Border swatch = new Border
                {
                    Width = 16, Height = 16,
                    CornerRadius = new System.Windows.CornerRadius(3),
                    Background = new SolidColorBrush(obtenerActual()),
                    BorderBrush = Brushes.White,
                    BorderThickness = new Thickness(1),
                    Margin = new Thickness(0, 0, 6, 0)
                };
                TextBlock txtLabel = new TextBlock { Text = etiqueta, FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
                dp.Children.Add(swatch);
                dp.Children.Add(txtLabel);
                btn.Content = dp;

                btn.Click += (s, ev) =>
                {
                    Color actual = obtenerActual();
                    // The match compares only R, G and B, so alpha is ignored. Example: the band
                    // starts as Red at index 2, so one click gives Blue at index 3. The last
                    // entry, index 14, wraps to (14+1)%15 = 0, White. A colour not in the array
                    // gives -1, which also lands on 0.
                    int idx = Array.FindIndex(paletaRapida, c => c.R == actual.R && c.G == actual.G && c.B == actual.B);
                    Color proximo = paletaRapida[(idx + 1) % paletaRapida.Length];
                    asignarColor(proximo);
                    // The swatch gets a new brush because the one built at creation holds the old
                    // colour.
                    swatch.Background = new SolidColorBrush(proximo);
                    actualizarPreview();
                };
                return btn;
            };

            sp.Children.Add(CrearSelectCol(T("PaletaFondo"), () => colFondo, c => colFondo = c));
            sp.Children.Add(CrearSelectCol(T("PaletaBanda"), () => colBanda, c => colBanda = c));
            sp.Children.Add(CrearSelectCol(T("PaletaNum"), () => colNum, c => colNum = c));

            txtNum.TextChanged += (s, ev) => actualizarPreview();
            txtPiloto.TextChanged += (s, ev) => actualizarPreview();
            cmbEstilo.SelectionChanged += (s, ev) => actualizarPreview();
            // One render before the dialog opens, so the preview is never blank and ultimoRender
            // is already set if the user confirms without changing anything.
            actualizarPreview();

            Button btnInsertar = new Button { Content = T("BtnIDP2Insertar"), Height = 36, Background = BrushHex("#2563EB"), Foreground = Brushes.White, FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0), Margin = new Thickness(0, 10, 0, 0), Cursor = Cursors.Hand };
            btnInsertar.Click += (s, ev) =>
            {
                // Setting DialogResult to true is what lets the check after ShowDialog pass.
                // Closing the window any other way leaves it not true, and nothing is inserted.
                dlg.DialogResult = true;
                dlg.Close();
            };
            sp.Children.Add(btnInsertar);

            dlg.Content = root;
            // Both conditions are needed: confirmation, and a render that is not null.
            if (dlg.ShowDialog() == true && ultimoRender != null)
            {
                InsertarNuevaCapaVinilo(ultimoRender, T("CapaPlantillaIDP2"));
                EnmarcarIndicadorMensajeAuxiliar(T("PlantillaInsertada"));
            }
        }
    }
}
