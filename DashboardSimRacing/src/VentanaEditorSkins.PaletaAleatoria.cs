/*
 * Builds two dialogs for the livery editor window and keeps its undo history. The colour picker is
 * a modal window. A palette-button grid and three RGB sliders all write into one shared
 * ContextoSelectorRgb object, and the caller reads the chosen colour back from it once ShowDialog
 * returns. The livery generator is a modeless window. Its controls and per-session state are
 * stored on a ContextoGeneradorDiseno object, and all the generator's work happens later in that
 * object's event handlers. The undo helpers snapshot paint bytes, cloned vinyl layers and tint
 * settings onto a bounded undo list, and clear the redo list on every new snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace DashboardSimRacing {
    public partial class VentanaEditorSkins : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector {
        /// <summary>
        /// Opens a modal RGB picker seeded with colorInicial and returns the picked colour, or null
        /// if the user closes the window without pressing the apply button. Every control and the
        /// result live on the paleta object, so the button and slider handlers can update the
        /// preview and the chosen colour without going through this method.
        /// </summary>
        private System.Windows.Media.Color? AbrirPaletaColoresGrande(
            string titulo, System.Windows.Media.Color colorInicial) {
            ContextoSelectorRgb paleta = new ContextoSelectorRgb();
            Window window1 = new Window();
            window1.Title = titulo;
            window1.Width = 460.0;
            window1.Height = 520.0;
            window1.Owner = this;
            window1.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            window1.Background = (Brush)VentanaEditorSkins.BrushHex("#0F172A");
            window1.Foreground = System.Windows.Media.Brushes.White;
            window1.ResizeMode = ResizeMode.NoResize;
            // The dialog window is stored on paleta so its handlers can reach it, for example to
            // close the window after accepting.
            paleta.dlgCol = window1;
            // elegido holds the working colour and starts as colorInicial. aceptado starts false,
            // so any way of closing the window other than the accept handler yields null.
            paleta.elegido = colorInicial;
            paleta.aceptado = false;
            paleta.root = new StackPanel() {
                Margin = new Thickness(14.0)
            };
            // The preview border is built with the initial colour so it is correct before Sinc
            // runs. lblHex sits inside it as its only child.
            paleta.preview = new Border() {
                Height = 44.0,
                CornerRadius = new CornerRadius(6.0),
                Background = new SolidColorBrush(paleta.elegido),
                BorderBrush = System.Windows.Media.Brushes.White,
                BorderThickness = new Thickness(1.0),
                Margin = new Thickness(0.0, 0.0, 0.0, 10.0)
            };
            paleta.lblHex = new TextBlock() {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                FontWeight = System.Windows.FontWeights.Bold,
                FontSize = 13.0
            };
            paleta.preview.Child = paleta.lblHex;
            paleta.root.Children.Add(paleta.preview);
            paleta.actualizandoSliders = false;
            // The slider and value-label fields stay null until the FilaSlider calls below. The
            // palette buttons are created first but can only be clicked once ShowDialog runs, and
            // by then these fields are filled.
            paleta.slR = null;
            paleta.slG = null;
            paleta.slB = null;
            paleta.tbR = null;
            paleta.tbG = null;
            paleta.tbB = null;
            // Palette swatches are laid out nine per row. UniformGrid adds as many rows as the
            // entry count needs.
            UniformGrid uniformGrid = new UniformGrid();
            uniformGrid.Columns = 9;
            uniformGrid.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
            // Each swatch gets its own ContextoMuestraColor that holds its colour, so its Click
            // handler knows which colour was picked without reading the button's brush.
            foreach (string hexColor in PaletaProColores.Colores72) {
                ContextoMuestraColor botonColor = new ContextoMuestraColor();
                botonColor.selector = paleta;
                // ColorConverter.ConvertFromString throws on a string it cannot parse, which would
                // abort this method before the window appears.
                botonColor.cLocal = (System.Windows.Media.Color)ColorConverter.ConvertFromString(hexColor);
                Button button1 = new Button();
                button1.Height = 26.0;
                button1.Margin = new Thickness(1.5);
                button1.Background = new SolidColorBrush(botonColor.cLocal);
                button1.BorderBrush = (Brush)VentanaEditorSkins.BrushHex("#334155");
                button1.BorderThickness = new Thickness(1.0);
                // The tooltip shows the swatch's source string exactly as it appears in the
                // palette list.
                button1.ToolTip = hexColor;
                button1.Cursor = System.Windows.Input.Cursors.Hand;
                button1.Click += new RoutedEventHandler(botonColor.Muestra_Click);
                Button element = button1;
                uniformGrid.Children.Add(element);
            }
            paleta.root.Children.Add(uniformGrid);
            (Slider slider, TextBlock textBlock) = paleta.CrearFilaCanal("R", System.Windows.Media.Color.FromRgb(248, 113, 113), paleta.elegido.R);
            paleta.slR = slider;
            paleta.tbR = textBlock;
            (paleta.slG, paleta.tbG) = paleta.CrearFilaCanal("G", System.Windows.Media.Color.FromRgb(74, 222, 128), paleta.elegido.G);
            (paleta.slB, paleta.tbB) = paleta.CrearFilaCanal("B", System.Windows.Media.Color.FromRgb(96, 165, 250), paleta.elegido.B);
            // One handler instance serves all three sliders, so SliderCambiado must work out the
            // new colour from the slider fields rather than from which sender fired.
            RoutedPropertyChangedEventHandler<double> changedEventHandler = new RoutedPropertyChangedEventHandler<double>(paleta.Slider_ValueChanged);
            paleta.slR.ValueChanged += changedEventHandler;
            paleta.slG.ValueChanged += changedEventHandler;
            paleta.slB.ValueChanged += changedEventHandler;
            // Sinc is called only after all three sliders and their handlers exist, so the first
            // sync can reach every control.
            paleta.AplicarColor(paleta.elegido, true);
            Button button2 = new Button();
            button2.Content = "✔ " + L("Aplicar color", "Apply color", "Appliquer", "Applica colore", "Farbe anwenden");
            button2.Height = 34.0;
            button2.Margin = new Thickness(0.0, 12.0, 0.0, 0.0);
            button2.Background = (Brush)VentanaEditorSkins.BrushHex("#10B981");
            button2.Foreground = (Brush)VentanaEditorSkins.BrushHex("#0F172A");
            button2.FontWeight = System.Windows.FontWeights.Bold;
            button2.BorderThickness = new Thickness(0.0);
            button2.Cursor = System.Windows.Input.Cursors.Hand;
            Button btnAceptar = button2;
            // The apply button's handler is on paleta and is the path that can set aceptado to
            // true.
            btnAceptar.Click += new RoutedEventHandler(paleta.BtnAceptar_Click);
            paleta.root.Children.Add(btnAceptar);
            paleta.dlgCol.Content = paleta.root;
            // ShowDialog blocks until the window closes, so the fields read on the next line
            // already hold the final choice.
            paleta.dlgCol.ShowDialog();
            return !paleta.aceptado ? new System.Windows.Media.Color?() : new System.Windows.Media.Color?(paleta.elegido);
        }

        /// <summary>
        /// Opens the smart livery generator, but only for an Assetto Corsa car whose loaded .kn5
        /// piece exists and is not flagged as having damaged or protected UVs. Otherwise it shows
        /// an information box and returns. The window is modeless, so the method returns as soon as
        /// the controls are built and the handlers are wired.
        /// </summary>
        private void AbrirGeneradorSkinAleatoria() {
            ContextoGeneradorDiseno generador = new ContextoGeneradorDiseno();
            generador.ventana = this;
            if (this.simuladorActual != SimuladorEditor.AssettoCorsa) {
                System.Windows.MessageBox.Show(L("El Generador Inteligente 3D solo está disponible para Assetto Corsa (los demás simuladores cifran sus modelos 3D).", "The 3D Smart Generator is only available for Assetto Corsa (other sims encrypt their 3D models).", "Le Générateur Intelligent 3D est réservé à Assetto Corsa.", "Il Generatore Intelligente 3D è disponibile solo per Assetto Corsa.", "Der 3D-Generator ist nur für Assetto Corsa verfügbar."), "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else if (this.piezaKN5Actual is null || this.piezaKN5Actual.UVDanadoOProtegido) {
                System.Windows.MessageBox.Show(L("Selecciona primero un coche de Assetto Corsa con modelo 3D .kn5 válido y sin UV protegido.", "Select an Assetto Corsa car with a valid, unprotected .kn5 3D model first.", "Sélectionnez d'abord une voiture Assetto Corsa avec un modèle .kn5 valide.", "Seleziona prima un'auto di Assetto Corsa con modello .kn5 valido.", "Wähle zuerst ein Assetto Corsa-Auto mit gültigem .kn5-3D-Modell."), "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            else {
                Window window1 = new Window();
                window1.Title = L("Generador Inteligente de Skin", "Smart Livery Generator", "Générateur de Livrée Intelligent", "Generatore Livrea Intelligente", "Intelligenter Lackierungs-Generator");
                window1.Width = 460.0;
                window1.Height = 620.0;
                window1.Owner = this;
                // The window is placed manually 30 px right of and 40 px below the editor's
                // top-left corner, but never closer than 20 px to the screen origin. For example,
                // an editor at Left = -100 gives Max(20, -70) = 20.
                window1.WindowStartupLocation = WindowStartupLocation.Manual;
                window1.Left = Math.Max(20.0, this.Left + 30.0);
                window1.Top = Math.Max(20.0, this.Top + 40.0);
                window1.Background = (Brush)VentanaEditorSkins.BrushHex("#0F172A");
                window1.Foreground = System.Windows.Media.Brushes.White;
                window1.ResizeMode = ResizeMode.CanResizeWithGrip;
                Window dlgW = window1;
                // LastChildFill makes the scroll viewer, which is added last, take whatever space
                // the two bottom-docked children leave. Those children must be added before it, or
                // the scroll viewer would not be the last child.
                DockPanel contenedorDlg = new DockPanel() {
                    LastChildFill = true,
                    Margin = new Thickness(12.0)
                };
                // Generator state is reset for every new window: no layers from a previous
                // attempt, nothing created yet, the attempt index at zero and the zone caches
                // empty.
                generador.capasGeneradasUltimoIntento = new List<VentanaEditorSkins.CapaVinilo>();
                generador.yaCreado = false;
                generador.intentoIndex = 0;
                generador.piezaCacheZonas = null;
                generador.mapaCacheZonas = null;
                generador.txtEstadoGen = new TextBlock() {
                    Foreground = (Brush)VentanaEditorSkins.BrushHex("#38BDF8"),
                    FontSize = 11.0,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new Thickness(0.0, 6.0, 0.0, 0.0)
                };
                // The status text is the first child docked to the bottom, so it sits at the very
                // bottom with the Create button stacked above it.
                DockPanel.SetDock(generador.txtEstadoGen, Dock.Bottom);
                contenedorDlg.Children.Add(generador.txtEstadoGen);
                generador.btnCrear = new Button();
                generador.btnCrear.Content = L("Crear", "Create", "Créer", "Crea", "Erstellen");
                generador.btnCrear.Height = 38.0;
                generador.btnCrear.Margin = new Thickness(0.0, 10.0, 0.0, 0.0);
                generador.btnCrear.Background = (Brush)VentanaEditorSkins.BrushHex("#10B981");
                generador.btnCrear.Foreground = (Brush)VentanaEditorSkins.BrushHex("#0F172A");
                generador.btnCrear.FontWeight = System.Windows.FontWeights.Bold;
                generador.btnCrear.FontSize = 13.0;
                generador.btnCrear.BorderThickness = new Thickness(0.0);
                generador.btnCrear.Cursor = System.Windows.Input.Cursors.Hand;
                DockPanel.SetDock(generador.btnCrear, Dock.Bottom);
                contenedorDlg.Children.Add(generador.btnCrear);
                ScrollViewer scrollDlg = new ScrollViewer() {
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto
                };
                StackPanel stackDlg = new StackPanel();
                // Colour 1 takes the editor's active colour. Colour 2 is chosen from that colour's
                // brightness, and colour 3 is always the fixed amber.
                generador.colBase = this.colorActivo;
                // The byte channels are added as int, so the sum ranges from 0 to 765 without
                // overflow. White (255,255,255) sums to 765, which is above 380, so colour 2
                // becomes red. A dark navy such as (15,23,42) sums to 80, so colour 2 becomes
                // white.
                generador.colSec1 = this.colorActivo.R + this.colorActivo.G + this.colorActivo.B > 380 ? System.Windows.Media.Color.FromRgb(220, 38, 38) : System.Windows.Media.Colors.White;
                generador.colSec2 = System.Windows.Media.Color.FromRgb(245, 158, 11);
                stackDlg.Children.Add(new TextBlock() {
                    Text = "🧬 " + L("ADN de Equipo (clonar diseño a otros coches):", "Team DNA (clone livery to other cars):", "ADN d'Équipe (cloner sur d'autres voitures) :", "DNA Team (clona su altre auto):", "Team-DNA (Design auf andere Autos klonen):"),
                    Foreground = (Brush)VentanaEditorSkins.BrushHex("#38BDF8"),
                    FontSize = 11.5,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
                });
                // The saved DNA profiles are loaded once per window onto generador. The combo box
                // that lists them is filled later by RefrescarComboAdn.
                generador.perfilesAdn = CargarPerfilesAdn();
                Grid grid1 = new Grid();
                grid1.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
                // In the three-column row, the star column lets the profile combo take all the
                // width the two auto-sized buttons do not need.
                grid1.ColumnDefinitions.Add(new ColumnDefinition() {
                    Width = new GridLength(1.0, GridUnitType.Star)
                });
                grid1.ColumnDefinitions.Add(new ColumnDefinition() {
                    Width = GridLength.Auto
                });
                grid1.ColumnDefinitions.Add(new ColumnDefinition() {
                    Width = GridLength.Auto
                });
                generador.cmbAdn = new ComboBox();
                generador.cmbAdn.Height = 30.0;
                generador.cmbAdn.Background = (Brush)VentanaEditorSkins.BrushHex("#E2E8F0");
                generador.cmbAdn.Foreground = (Brush)VentanaEditorSkins.BrushHex("#0F172A");
                generador.cmbAdn.Margin = new Thickness(0.0, 0.0, 6.0, 0.0);
                Button button1 = new Button();
                button1.Content = "💾 " + L("Guardar", "Save", "Sauver", "Salva", "Speichern");
                button1.Height = 30.0;
                button1.Padding = new Thickness(8.0, 0.0, 8.0, 0.0);
                button1.Margin = new Thickness(0.0, 0.0, 4.0, 0.0);
                button1.Background = (Brush)VentanaEditorSkins.BrushHex("#0284C7");
                button1.Foreground = System.Windows.Media.Brushes.White;
                button1.FontWeight = System.Windows.FontWeights.SemiBold;
                button1.FontSize = 11.0;
                button1.BorderThickness = new Thickness(0.0);
                button1.Cursor = System.Windows.Input.Cursors.Hand;
                Button btnGuardarAdn = button1;
                Button button2 = new Button();
                button2.Content = "🗑";
                button2.Width = 30.0;
                button2.Height = 30.0;
                button2.Background = (Brush)VentanaEditorSkins.BrushHex("#991B1B");
                button2.Foreground = System.Windows.Media.Brushes.White;
                button2.BorderThickness = new Thickness(0.0);
                button2.Cursor = System.Windows.Input.Cursors.Hand;
                button2.ToolTip = L("Eliminar perfil ADN seleccionado", "Delete selected DNA profile", "Supprimer le profil ADN", "Elimina profilo DNA", "Ausgewähltes DNA-Profil löschen");
                Button btnBorrarAdn = button2;
                Grid.SetColumn(generador.cmbAdn, 0);
                Grid.SetColumn(btnGuardarAdn, 1);
                Grid.SetColumn(btnBorrarAdn, 2);
                grid1.Children.Add(generador.cmbAdn);
                grid1.Children.Add(btnGuardarAdn);
                grid1.Children.Add(btnBorrarAdn);
                stackDlg.Children.Add(grid1);
                stackDlg.Children.Add(new TextBlock() {
                    Text = L("Colores de la librea:", "Livery colors:", "Couleurs de la livrée :", "Colori della livrea:", "Lackierungsfarben:"),
                    Foreground = (Brush)VentanaEditorSkins.BrushHex("#CBD5E1"),
                    FontSize = 11.5,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
                });
                // The updater list is created before the FilaColor rows are built, so the rows
                // have a list to work with from the start.
                generador.actualizadoresColor = new List<Action>();
                UniformGrid uniformGrid = new UniformGrid();
                uniformGrid.Columns = 3;
                uniformGrid.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
                // Each FilaColor row gets a getter and setter bound to one of generador's three
                // colour fields, so edits in the row write straight into the values the generator
                // will use.
                uniformGrid.Children.Add(generador.CrearBotonColor(L("Base", "Base", "Base", "Base", "Basis"), new Func<System.Windows.Media.Color>(generador.ObtenerColBase), new Action<System.Windows.Media.Color>(generador.AsignarColBase)));
                uniformGrid.Children.Add(generador.CrearBotonColor(L("Color 2", "Color 2", "Couleur 2", "Colore 2", "Farbe 2"), new Func<System.Windows.Media.Color>(generador.ObtenerColSec1), new Action<System.Windows.Media.Color>(generador.AsignarColSec1)));
                uniformGrid.Children.Add(generador.CrearBotonColor(L("Color 3", "Color 3", "Couleur 3", "Colore 3", "Farbe 3"), new Func<System.Windows.Media.Color>(generador.ObtenerColSec2), new Action<System.Windows.Media.Color>(generador.AsignarColSec2)));
                stackDlg.Children.Add(uniformGrid);
                stackDlg.Children.Add(new TextBlock() {
                    Text = L("Diseño de pintura de carrocería (proyección 3D):", "Car body paint design (3D projection):", "Design de carrosserie (projection 3D) :", "Design carrozzeria (proiezione 3D):", "Karosserie-Design (3D-Projektion):"),
                    Foreground = (Brush)VentanaEditorSkins.BrushHex("#CBD5E1"),
                    FontSize = 11.5,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
                });
                generador.cmbDiseno3D = new ComboBox();
                generador.cmbDiseno3D.Height = 32.0;
                generador.cmbDiseno3D.Background = (Brush)VentanaEditorSkins.BrushHex("#E2E8F0");
                generador.cmbDiseno3D.Foreground = (Brush)VentanaEditorSkins.BrushHex("#0F172A");
                generador.cmbDiseno3D.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
                // Item 0 is the random option. Items 1 to N are the N named designs, with item k
                // being design k-1. The final item, N+1, is the plain base-colour option. Any code
                // that reads SelectedIndex has to follow this offset.
                generador.cmbDiseno3D.Items.Add("🎲 " + L("Aleatorio (rotar los 6 diseños)", "Random (cycle all 6 designs)", "Aléatoire (6 designs)", "Casuale (ruota i 6 design)", "Zufällig (alle 6 Designs)"));
                for (int index = 0; index < EditorSkinsKN5.NombresDisenosLibrea3D.Length; ++index) {
                    generador.cmbDiseno3D.Items.Add(generador.NombreDiseno(index));
                }
                generador.cmbDiseno3D.Items.Add(L("Solo color base liso (sin diseño 3D)", "Solid base color only (no 3D design)", "Couleur de base unie uniquement", "Solo colore base uniforme", "Nur einfarbige Basisfarbe"));
                // Random is preselected, so Create works without the user touching this combo.
                generador.cmbDiseno3D.SelectedIndex = 0;
                stackDlg.Children.Add(generador.cmbDiseno3D);
                DockPanel dockPanel1 = new DockPanel();
                dockPanel1.Margin = new Thickness(0.0, 0.0, 0.0, 4.0);
                generador.lblHorasDesgaste = new TextBlock() {
                    Text = L("0h (Nuevo)", "0h (Brand new)", "0h (Neuf)", "0h (Nuovo)", "0h (Neu)"),
                    Foreground = (Brush)VentanaEditorSkins.BrushHex("#F59E0B"),
                    FontSize = 11.0,
                    FontWeight = System.Windows.FontWeights.Bold
                };
                // The hour label is docked to the right before the caption is added, so the
                // caption fills the remaining width to its left.
                DockPanel.SetDock(generador.lblHorasDesgaste, Dock.Right);
                dockPanel1.Children.Add(generador.lblHorasDesgaste);
                dockPanel1.Children.Add(new TextBlock() {
                    Text = "🏁 " + L("Modo 24h (Desgaste y suciedad):", "24h Race Mode (Wear & dirt):", "Mode 24h (Usure et saleté) :", "Modalità 24h (Usura e sporco):", "24h-Modus (Abnutzung & Schmutz):"),
                    Foreground = (Brush)VentanaEditorSkins.BrushHex("#CBD5E1"),
                    FontSize = 11.5,
                    FontWeight = System.Windows.FontWeights.SemiBold
                });
                stackDlg.Children.Add(dockPanel1);
                // The wear slider runs from 0 to 24 hours with a tick every 6. Snapping is off, so
                // fractional hour values reach SliderDesgasteCambiado.
                generador.sliderDesgaste24h = new Slider();
                generador.sliderDesgaste24h.Minimum = 0.0;
                generador.sliderDesgaste24h.Maximum = 24.0;
                generador.sliderDesgaste24h.Value = 0.0;
                generador.sliderDesgaste24h.TickFrequency = 6.0;
                generador.sliderDesgaste24h.IsSnapToTickEnabled = false;
                generador.sliderDesgaste24h.Margin = new Thickness(0.0, 0.0, 0.0, 12.0);
                generador.sliderDesgaste24h.ValueChanged += new RoutedPropertyChangedEventHandler<double>(generador.SliderDesgaste_ValueChanged);
                stackDlg.Children.Add(generador.sliderDesgaste24h);
                stackDlg.Children.Add(new TextBlock() {
                    Text = L("Logos de 'Mis Vinilos' a incluir:", "Logos from 'My Vinyls' to include:", "Logos de 'Mes Vinyles' à inclure :", "Loghi da 'I Miei Adesivi':", "Logos aus 'Meine Vinyls':"),
                    Foreground = (Brush)VentanaEditorSkins.BrushHex("#CBD5E1"),
                    FontSize = 11.5,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Margin = new Thickness(0.0, 0.0, 0.0, 6.0)
                });
                // When no vinyls are saved, only a notice is shown and checksLogos stays an empty
                // list rather than null.
                List<ViniloPersonalGuardado> viniloPersonalGuardadoList = EditorSkinsBiblioteca.CargarMisVinilos();
                generador.checksLogos = new List<(CheckBox, ViniloPersonalGuardado)>();
                StackPanel stackPanel1 = new StackPanel();
                if (viniloPersonalGuardadoList.Count == 0) {
                    stackPanel1.Children.Add(new TextBlock() {
                        Text = L("No tienes vinilos guardados en 'Mis Vinilos'.", "No saved vinyls in 'My Vinyls'.", "Aucun vinyle enregistré.", "Nessun adesivo salvato.", "Keine eigenen Vinyls gespeichert."),
                        Foreground = (Brush)VentanaEditorSkins.BrushHex("#94A3B8"),
                        FontSize = 11.0,
                        Margin = new Thickness(8.0)
                    });
                }
                else {
                    // Each saved vinyl becomes a checkbox that starts checked. Its pair with the
                    // vinyl is recorded in checksLogos, so the generator can read which logos are
                    // ticked without searching the visual tree.
                    foreach (ViniloPersonalGuardado personalGuardado in viniloPersonalGuardadoList) {
                        Image image = new Image();
                        image.Source = (ImageSource)personalGuardado.Miniatura;
                        image.Width = 42.0;
                        image.Height = 30.0;
                        image.Stretch = System.Windows.Media.Stretch.Uniform;
                        RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
                        Border border1 = new Border();
                        border1.Width = 46.0;
                        border1.Height = 34.0;
                        border1.Background = (Brush)VentanaEditorSkins.BrushHex("#090E1A");
                        border1.BorderBrush = (Brush)VentanaEditorSkins.BrushHex("#334155");
                        border1.BorderThickness = new Thickness(1.0);
                        border1.CornerRadius = new CornerRadius(4.0);
                        border1.Margin = new Thickness(4.0, 0.0, 8.0, 0.0);
                        border1.Child = image;
                        Border border2 = border1;
                        StackPanel stackPanel2 = new StackPanel();
                        stackPanel2.Orientation = System.Windows.Controls.Orientation.Horizontal;
                        stackPanel2.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        stackPanel2.Children.Add(border2);
                        stackPanel2.Children.Add(new TextBlock() {
                            Text = personalGuardado.Nombre,
                            Foreground = System.Windows.Media.Brushes.White,
                            FontSize = 11.5,
                            MaxWidth = 300.0,
                            TextTrimming = TextTrimming.CharacterEllipsis,
                            VerticalAlignment = System.Windows.VerticalAlignment.Center
                        });
                        CheckBox element = new CheckBox();
                        element.Content = stackPanel2;
                        element.IsChecked = new bool?(true);
                        element.VerticalContentAlignment = System.Windows.VerticalAlignment.Center;
                        element.Margin = new Thickness(4.0, 3.0, 4.0, 3.0);
                        element.Cursor = System.Windows.Input.Cursors.Hand;
                        generador.checksLogos.Add((element, personalGuardado));
                        stackPanel1.Children.Add(element);
                    }
                }
                // The logo list has a fixed 290 px height and its own scroll viewer, so a long
                // vinyl list scrolls inside this box.
                stackDlg.Children.Add(new Border() {
                    Height = 290.0,
                    Background = (Brush)VentanaEditorSkins.BrushHex("#1E293B"),
                    BorderBrush = (Brush)VentanaEditorSkins.BrushHex("#334155"),
                    BorderThickness = new Thickness(1.0),
                    CornerRadius = new CornerRadius(6.0),
                    Margin = new Thickness(0.0, 0.0, 0.0, 6.0),
                    Child = new ScrollViewer() {
                        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                        Content = stackPanel1
                    }
                });
                // The combo is filled while its SelectionChanged handler is not yet attached, so
                // any selection set during this first fill does not reach CmbAdnSeleccionCambiada.
                generador.actualizandoComboAdn = false;
                generador.RecargarComboAdn(null);
                generador.cmbAdn.SelectionChanged += new SelectionChangedEventHandler(generador.CmbAdn_SelectionChanged);
                btnGuardarAdn.Click += new RoutedEventHandler(generador.BtnGuardarAdn_Click);
                btnBorrarAdn.Click += new RoutedEventHandler(generador.BtnBorrarAdn_Click);
                // All handlers are attached only after every control they use has been assigned on
                // generador.
                generador.btnCrear.Click += new RoutedEventHandler(generador.BtnCrear_Click);
                scrollDlg.Content = stackDlg;
                contenedorDlg.Children.Add(scrollDlg);
                dlgW.Content = contenedorDlg;
                // Show rather than ShowDialog leaves the editor usable while the generator window
                // is open.
                dlgW.Show();
            }
        }

        /// <summary>
        /// Opens the generator window from its toolbar button. The guard checks happen inside the
        /// called method.
        /// </summary>
        private void BtnSkinAleatoria_Click(object sender, RoutedEventArgs e) => this.AbrirGeneradorSkinAleatoria();

        /// <summary>
        /// Builds one history entry from the current editor state. The vinyl layers are cloned one
        /// by one, so later edits to the live layers do not change the snapshot.
        /// </summary>
        private VentanaEditorSkins.EstadoHistorial CapturarEstado() {
            // Paint bytes are copied from the paint engine only when the cache is empty. Otherwise
            // the cached array is reused, so snapshots taken in a row can share the same byte
            // array until cachePinturaUndo is set back to null.
            if (this.cachePinturaUndo is null)
                this.cachePinturaUndo = this.motorPintura.ClonarBytes();
            return new VentanaEditorSkins.EstadoHistorial() {
                PinturaBytes = this.cachePinturaUndo,
                Capas = this.capas.Select(c => c.Clonar()).ToList(),
                TinteColor = this.tinteColorActual,
                TinteOpacidad = this.tinteOpacidadActual,
                ColorSiluetaBase = this.colorSiluetaBaseActual
            };
        }

        /// <summary>
        /// Pushes a snapshot onto the undo list and starts a new branch of history.
        /// </summary>
        private void GuardarEstadoUndo() {
            this.pilaDeshacer.Add(this.CapturarEstado());
            // Entries are added one at a time, so dropping index 0 once is enough to keep the list
            // at MAX_HISTORIAL entries. The oldest entry is always the one lost.
            if (this.pilaDeshacer.Count > MAX_HISTORIAL)
                this.pilaDeshacer.RemoveAt(0);
            // A new edit makes the old redo entries invalid, so they are cleared before the
            // buttons refresh their enabled state.
            this.pilaRehacer.Clear();
            this.ActualizarBotonesHistorial();
            // Saving an undo point also marks the canvas as modified.
            this.lienzoModificado = true;
        }
    }
}
