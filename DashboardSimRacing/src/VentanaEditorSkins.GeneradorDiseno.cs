/*
 * Holds the handlers behind the livery editor's dialogs and its generate button, as nested classes
 * whose fields keep the controls and values each handler reads. Team colour profiles are saved by
 * upsert on a case-insensitive name or deleted, then written through GuardarPerfilesAdn, with RecargarComboAdn
 * called afterwards. Generation first removes the layers made by the previous attempt. It copies
 * the inputs it needs on the UI thread and renders the zone map, painted livery and wear on a
 * worker thread. It then adds livery, logo and wear layers and records them for the next attempt.
 * The texture, text-sticker and driver-sticker helpers rebuild a preview from their controls and
 * apply the result.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
#pragma warning disable CA1416

namespace DashboardSimRacing
{
    public partial class VentanaEditorSkins : System.Windows.Window, System.Windows.Markup.IComponentConnector, System.Windows.Markup.IStyleConnector
    {
        private sealed partial class ContextoGeneradorDiseno
        {
            /// <summary>
            /// Asks for a profile name in a modal dialog, then stores the current three colours,
            /// design index and checked logos as a team profile. A name that matches an existing
            /// profile, ignoring case, replaces that entry in place; any other name is appended.
            /// </summary>
            internal void BtnGuardarAdn_Click(object s, System.Windows.RoutedEventArgs ev)
            {
                System.Windows.Window dlgNom = this.ventana.CrearDialogoOscuro(this.ventana.L("Guardar ADN de Equipo", "Save Team DNA", "Sauver ADN d'Équipe", "Salva DNA Team", "Team-DNA speichern"), 380d, 175d);
                System.Windows.Controls.StackPanel panel = new System.Windows.Controls.StackPanel
                {
                    Margin = new System.Windows.Thickness(16d)
                };
                // Combo index 0 is not a profile, so index n maps to perfilesAdn[n - 1]; with
                // nothing chosen, the field is prefilled with a default team name.
                string nombreInicial = this.cmbAdn.SelectedIndex > 0 ? this.perfilesAdn[this.cmbAdn.SelectedIndex - 1].Nombre : "Mi Equipo GT3";
                System.Windows.Controls.TextBox txtNombre = this.ventana.CrearCampoTexto(panel, this.ventana.L("Nombre del perfil de equipo:", "Team profile name:", "Nom du profil :", "Nome profilo team:", "Name des Team-Profils:"), nombreInicial);
                System.Windows.Controls.Button boton = new System.Windows.Controls.Button
                {
                    Content = ("✔ " + this.ventana.L("Guardar perfil", "Save profile", "Enregistrer", "Salva profilo", "Profil speichern")),
                    Height = 32d,
                    Margin = new System.Windows.Thickness(0d, 10d, 0d, 0d),
                    Background = VentanaEditorSkins.BrushHex("#10B981"),
                    Foreground = VentanaEditorSkins.BrushHex("#0F172A"),
                    FontWeight = System.Windows.FontWeights.Bold,
                    BorderThickness = new System.Windows.Thickness(0d),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                System.Windows.Controls.Button btnOk = boton;
                // Only this button sets DialogResult to true. Closing the dialog any other way
                // leaves ShowDialog returning false or null, and GetValueOrDefault turns both into
                // an early return.
                btnOk.Click += delegate (object s2, System.Windows.RoutedEventArgs ev2)
                {
                    dlgNom.DialogResult = true;
                    dlgNom.Close();
                };
                panel.Children.Add(btnOk);
                dlgNom.Content = panel;
                if (!dlgNom.ShowDialog().GetValueOrDefault()) return;

                // A blank or whitespace-only name saves nothing, and the dialog has already
                // closed.
                string nombre = txtNombre.Text?.Trim();
                if (string.IsNullOrWhiteSpace(nombre)) return;
                // X2 formats each byte as two uppercase hex digits, so R=255, G=128, B=0 becomes
                // "#FF8000"; alpha is not stored. Comparing IsChecked with true leaves out
                // unchecked and indeterminate logo boxes alike.
                var perfil = new VentanaEditorSkins.PerfilAdnEquipo
                {
                    Nombre = nombre,
                    ColorBaseHex = $"#{this.colBase.R:X2}{this.colBase.G:X2}{this.colBase.B:X2}",
                    Color2Hex = $"#{this.colSec1.R:X2}{this.colSec1.G:X2}{this.colSec1.B:X2}",
                    Color3Hex = $"#{this.colSec2.R:X2}{this.colSec2.G:X2}{this.colSec2.B:X2}",
                    DisenoIndex = cmbDiseno3D.SelectedIndex,
                    LogosNombres = checksLogos.Where(x => x.Item1.IsChecked == true).Select(x => x.Item2.Nombre).ToList()
                };
                // Saving "gt3 team" over an existing "GT3 Team" keeps one entry, and the new
                // casing wins because the whole object is replaced.
                int idx = this.perfilesAdn.FindIndex(p => p.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) this.perfilesAdn[idx] = perfil; else this.perfilesAdn.Add(perfil);

                this.ventana.GuardarPerfilesAdn(this.perfilesAdn);
                this.RecargarComboAdn(nombre);
                this.txtEstadoGen.Text = "💾 " + this.ventana.L("ADN guardado", "DNA saved", "ADN enregistré", "DNA salvato", "DNA gespeichert") + ": " + nombre;
            }
            /// <summary>
            /// Deletes the profile selected in cmbAdn, persists the shortened list and calls RecargarComboAdn
            /// with null.
            /// </summary>
            internal void BtnBorrarAdn_Click(object s, System.Windows.RoutedEventArgs ev)
            {
                if (this.cmbAdn.SelectedIndex <= 0) return;
                int idx = this.cmbAdn.SelectedIndex - 1;
                // Guards against the combo holding more entries than perfilesAdn, which would
                // otherwise throw on RemoveAt.
                if (idx < 0 || idx >= this.perfilesAdn.Count) return;
                // The name is read before removal so the status line can still show it.
                string nom = this.perfilesAdn[idx].Nombre;
                this.perfilesAdn.RemoveAt(idx);
                this.ventana.GuardarPerfilesAdn(this.perfilesAdn);
                this.RecargarComboAdn(null);
                this.txtEstadoGen.Text = "🗑 " + this.ventana.L("ADN eliminado", "DNA deleted", "ADN supprimé", "DNA eliminato", "DNA gelöscht") + ": " + nom;
            }
            /// <summary>
            /// Builds a livery for the current car from the chosen design, colours and logos, with
            /// an optional wear layer. Each call replaces the layers that the previous call
            /// generated. Because the method is async void, every failure is caught here and shown
            /// in txtEstadoGen rather than propagated.
            /// </summary>
            internal async void BtnCrear_Click(object s, System.Windows.RoutedEventArgs ev)
            {
                // The button stays disabled across the await, so a second click cannot start an
                // overlapping generation.
                this.btnCrear.IsEnabled = false;
                System.Windows.Input.Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
                this.txtEstadoGen.Text = this.ventana.L("Generando pintura 3D y colocando logos...", "Generating 3D paint and placing logos...", "Génération en cours...", "Generazione in corso...", "Erstelle Design...");
                try
                {
                    // Se eliminan las capas autogeneradas en el intento previo antes de crear la nueva librea
                    this.ventana.GuardarEstadoUndo();
                    foreach (var c in this.capasGeneradasUltimoIntento)
                    {
                        this.ventana.capas.Remove(c);
                    }
                    this.capasGeneradasUltimoIntento.Clear();

                    // The combo's layout is: index 0 cycles through designs, 1..numDis picks one
                    // design, and anything above numDis is a plain base with no painted livery.
                    int dpIndex = cmbDiseno3D.SelectedIndex;
                    int numDis = EditorSkinsKN5.NombresDisenosLibrea3D.Length;
                    int estiloElegido = 0;
                    int variante = 0;
                    bool soloLiso = false;

                    if (dpIndex == 0)
                    {
                        // Auto mode walks every design before moving to the next variant. With six
                        // designs, for example, attempt 13 gives style 13 % 6 = 1 and variant 13 /
                        // 6 = 2.
                        estiloElegido = intentoIndex % numDis;
                        variante = intentoIndex / numDis;
                    }
                    else if (dpIndex > numDis)
                    {
                        soloLiso = true;
                        variante = intentoIndex;
                    }
                    else
                    {
                        // The clamp also covers SelectedIndex -1 (no selection): -1 - 1 = -2
                        // clamps to design 0.
                        estiloElegido = Math.Clamp(dpIndex - 1, 0, numDis - 1);
                        variante = intentoIndex;
                    }

                    // Takes the value before the increment, so this run uses the current attempt
                    // number as the seed for logos and wear, and the next click moves on to a new
                    // combination.
                    int capturedIntentoActual = intentoIndex++;

                    // The body tint depends on the mode: a transparent tint at zero strength plus
                    // a base silhouette colour in clean-silhouette mode, full strength in direct
                    // solid-paint mode, and 0.85 otherwise.
                    if (this.ventana.EstaEnModoSiluetaLimpia())
                    {
                        this.ventana.AplicarTinteCarroceria(Colors.Transparent, 0);
                        this.ventana.AplicarColorSiluetaBase(colBase);
                    }
                    else if (this.ventana.EsModoPinturaSolidaDirecta())
                    {
                        this.ventana.AplicarTinteCarroceria(colBase, 1.0);
                    }
                    else
                    {
                        this.ventana.AplicarTinteCarroceria(colBase, 0.85);
                    }
                    // By the time this throws, the previous attempt's layers are already gone and
                    // the tint has already changed. Only the status text reports the error.
                    if (this.ventana.piezaKN5Actual == null || this.ventana.piezaKN5Actual.UVDanadoOProtegido)
                    {
                        throw new InvalidOperationException(
                            this.ventana.L("Este coche no tiene un modelo 3D .kn5 válido para generar la librea.", "This car has no valid .kn5 3D model to generate the livery.",
                                       "Cette voiture n'a pas de modèle 3D .kn5 valide.", "Questa auto non ha un modello 3D .kn5 valido.", "Dieses Auto hat kein gültiges .kn5-3D-Modell."));
                    }
                    var piezaLocal = this.ventana.piezaKN5Actual;
                    // The zone map is reused only when the cached piece is the current one, so
                    // analysis runs once per car model.
                    EditorSkinsKN5.MapaZonasCoche cacheLocal = (piezaCacheZonas == piezaLocal) ? mapaCacheZonas : null;
                    // Colours and the slider value are copied into locals here because WPF
                    // controls may only be read on the UI thread; the worker lambda touches locals
                    // only.
                    Color cB = this.colBase;
                    Color c2 = this.colSec1;
                    Color c3 = this.colSec2;
                    // The slider is rounded to whole hours and later passed as a fraction of a
                    // day, e.g. 12 h becomes 0.5.
                    int horas = (int)Math.Round(this.sliderDesgaste24h.Value);

                    (EditorSkinsKN5.MapaZonasCoche mapa, System.Windows.Media.Imaging.BitmapSource libreaData, System.Windows.Media.Imaging.BitmapSource desgasteData) =
                        await System.Threading.Tasks.Task.Run(() =>
                        {
                            // The map is always built because logo placement below needs it, even
                            // in plain-base mode.
                            var m = cacheLocal ?? EditorSkinsKN5.AnalizarZonasCoche3D(piezaLocal, LIENZO_SIZE);

                            System.Windows.Media.Imaging.BitmapSource lData = soloLiso ? null :
                                EditorSkinsKN5.GenerarLibreaPintada3D(piezaLocal, LIENZO_SIZE, cB, c2, c3, estiloElegido, variante);

                            System.Windows.Media.Imaging.BitmapSource dData = horas > 0 ?
                                EditorSkinsKN5.GenerarCapaDesgaste24H(piezaLocal, LIENZO_SIZE, horas / 24.0, capturedIntentoActual) : null;

                            return (m, lData, dData);
                        });

                    // The cache is updated only after a successful run, so an exception in the
                    // worker leaves the previous cache in place.
                    this.piezaCacheZonas = piezaLocal;
                    this.mapaCacheZonas = mapa;

                    if (libreaData != null)
                    {
                        string nombreDiseno = this.NombreDiseno(estiloElegido);
                        var capaLibrea = new VentanaEditorSkins.CapaVinilo
                        {
                            Nombre = $"🎨 {nombreDiseno}",
                            Imagen = libreaData,
                            Width = LIENZO_SIZE,
                            Height = LIENZO_SIZE,
                            X = 0,
                            Y = 0
                        };
                        // The livery goes to the end of the list, while logos and wear are
                        // inserted at index 0.
                        this.ventana.capas.Add(capaLibrea);
                        this.capasGeneradasUltimoIntento.Add(capaLibrea);
                    }

                    var logosIds = this.checksLogos.Where(x => x.Item1.IsChecked == true).Select(x => x.Item2).ToList();
                    // Plain-base mode passes the fixed style 5 instead of a design index. The
                    // attempt number seeds logo placement, and the language code comes from the
                    // same L selector used for labels.
                    var logosGenerados = EditorSkinsBiblioteca.GenerarLogosLibreaProfesional(mapa, logosIds, soloLiso ? 5 : estiloElegido, capturedIntentoActual, this.ventana.L("es", "en", "fr", "it", "de"));

                    for (int i = 0; i < logosGenerados.Count; i++)
                    {
                        var cap = logosGenerados[i];
                        var vCapa = new VentanaEditorSkins.CapaVinilo
                        {
                            Nombre = cap.Nombre,
                            Imagen = cap.Imagen,
                            Width = cap.Ancho,
                            Height = cap.Alto,
                            X = cap.X,
                            Y = cap.Y,
                            Rotacion = cap.Rotacion,
                            VoltearH = cap.VoltearH
                        };
                        // Inserting each logo at index 0 reverses their order: logos A then B end
                        // up as [B, A, ..., livery].
                        this.ventana.capas.Insert(0, vCapa);
                        this.capasGeneradasUltimoIntento.Add(vCapa);
                    }

                    if (desgasteData != null)
                    {
                        var capaWear = new VentanaEditorSkins.CapaVinilo
                        {
                            Nombre = $"🏁 {this.ventana.L("Desgaste", "Wear", "Usure", "Usura", "Abnutzung")} {horas}h",
                            Imagen = desgasteData,
                            Width = LIENZO_SIZE,
                            Height = LIENZO_SIZE,
                            X = 0d,
                            Y = 0d
                        };
                        // Inserted after the logos, the wear layer ends up first in the list, e.g.
                        // [wear, B, A, ..., livery].
                        this.ventana.capas.Insert(0, capaWear);
                        this.capasGeneradasUltimoIntento.Add(capaWear);
                    }
                    // Visuals are rebuilt only after every layer change, then the selection is
                    // cleared and a 3D refresh is requested.
                    this.ventana.ReconstruirVisualesCapas();
                    this.ventana.SeleccionarCapa(null);
                    this.ventana.SolicitarActualizacion3DEnVivo();

                    string etiquetaEstilo = soloLiso ? this.ventana.L("Base lisa", "Solid base", "Base unie", "Base uniforme", "Uni-Basis") : this.NombreDiseno(estiloElegido);
                    this.txtEstadoGen.Text = $"✔ {etiquetaEstilo} ({logosGenerados.Count} {this.ventana.L("logos", "logos", "logos", "loghi", "Logos")})";
                    // The button changes to its "recreate" label and colours only after the first
                    // successful run.
                    if (!this.yaCreado)
                    {
                        this.yaCreado = true;
                        this.btnCrear.Content = this.ventana.L("Volver a crear", "Recreate", "Recréer", "Ricrea", "Neu erstellen");
                        this.btnCrear.Background = VentanaEditorSkins.BrushHex("#0284C7");
                        this.btnCrear.Foreground = System.Windows.Media.Brushes.White;
                    }
                }
                catch (Exception ex)
                {
                    this.ventana.ReconstruirVisualesCapas();
                    this.txtEstadoGen.Text = "⚠ " + ex.Message;
                }
                finally
                {
                    // Runs on success and on failure alike, so the wait cursor never sticks and
                    // the button always comes back.
                    System.Windows.Input.Mouse.OverrideCursor = null;
                    this.btnCrear.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Pairs a colour swatch with a getter and setter for one colour value, so one palette
        /// handler can serve several colours.
        /// </summary>
        private sealed class ContextoBotonColor
        {
            public System.Windows.Controls.Border swatch;
            public System.Func<System.Windows.Media.Color> getCol;
            public string texto;
            public System.Action<System.Windows.Media.Color> setCol;
            public VentanaEditorSkins.ContextoGeneradorDiseno generador;
            internal void ActualizarMuestra()
            {
                this.swatch.Background = new SolidColorBrush(this.getCol());
            }
            /// <summary>
            /// A null result from the palette means nothing was picked, and both the stored colour
            /// and the swatch stay unchanged.
            /// </summary>
            internal void Boton_Click(object s, System.Windows.RoutedEventArgs ev)
            {
                System.Windows.Media.Color? elegido = this.generador.ventana.AbrirPaletaColoresGrande(this.texto, this.getCol());
                if (elegido.HasValue)
                {
                    this.setCol(elegido.Value);
                    this.swatch.Background = new SolidColorBrush(elegido.Value);
                }
            }
        }

        /// <summary>
        /// Case-insensitive name predicate for finding a profile by seleccionarNombre.
        /// </summary>
        private sealed class ContextoBuscarPerfil
        {
            public string seleccionarNombre;
            internal bool CoincideNombre(VentanaEditorSkins.PerfilAdnEquipo p)
            {
                return p.Nombre.Equals(this.seleccionarNombre, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Closes dlgNom with a true result, and matches profiles by nombre ignoring case.
        /// </summary>
        private sealed class ContextoDialogoNombre
        {
            public System.Windows.Window dlgNom;
            public string nombre;
            internal void BtnOk_Click(object s2, System.Windows.RoutedEventArgs ev2)
            {
                this.dlgNom.DialogResult = true;
                this.dlgNom.Close();
            }
            internal bool CoincideNombre(VentanaEditorSkins.PerfilAdnEquipo p)
            {
                return p.Nombre.Equals(this.nombre, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Holds copied inputs and produces the zone map, painted livery and wear layer off the UI
        /// thread. The livery is null when soloLiso is set, and the wear layer is null at zero
        /// hours.
        /// </summary>
        private sealed class ContextoTrabajoGeneracion
        {
            public EditorSkinsKN5.MapaZonasCoche cacheLocal;
            public PiezaPintableKN5 piezaLocal;
            public bool soloLiso;
            public System.Windows.Media.Color cB;
            public System.Windows.Media.Color c2;
            public System.Windows.Media.Color c3;
            public int estilo3D;
            public int variante;
            public int horasDesgaste;
            public int intentoActual;
            internal (EditorSkinsKN5.MapaZonasCoche mapa, System.Windows.Media.Imaging.BitmapSource libreaData, System.Windows.Media.Imaging.BitmapSource desgasteData) Generar()
            {
                var m = this.cacheLocal ?? EditorSkinsKN5.AnalizarZonasCoche3D(this.piezaLocal, LIENZO_SIZE);

                System.Windows.Media.Imaging.BitmapSource lData = this.soloLiso ? null :
                    EditorSkinsKN5.GenerarLibreaPintada3D(this.piezaLocal, LIENZO_SIZE, this.cB, this.c2, this.c3, this.estilo3D, this.variante);

                System.Windows.Media.Imaging.BitmapSource dData = this.horasDesgaste > 0 ?
                    EditorSkinsKN5.GenerarCapaDesgaste24H(this.piezaLocal, LIENZO_SIZE, this.horasDesgaste / 24.0, this.intentoActual) : null;

                return (m, lData, dData);
            }
        }

        /// <summary>
        /// Drives the procedural texture dialog: a live preview plus three ways to apply the
        /// pattern, all using the same rounded scale and angle.
        /// </summary>
        private sealed class ContextoTexturaProcedural
        {
            public System.Windows.Controls.Slider slEscala;
            public System.Windows.Controls.Slider slAngulo;
            public System.Windows.Controls.TextBlock lblEscala;
            public VentanaEditorSkins ventana;
            public System.Windows.Controls.TextBlock lblAngulo;
            public System.Windows.Controls.Image imgPrev;
            public System.Windows.Controls.ComboBox cmbTipo;
            public System.Windows.Window dlg;
            public System.Windows.Controls.CheckBox chkLienzoCompleto;
            /// <summary>
            /// Redraws the 360x150 preview and both labels. The scale is rounded to whole pixels
            /// and the angle to whole degrees, so 12.6 shows as 13 px.
            /// </summary>
            internal void ActualizarVistaPrevia()
            {
                int escala = (int)Math.Round(this.slEscala.Value);
                double ang = Math.Round(this.slAngulo.Value);
                this.lblEscala.Text = $"{this.ventana.L("Escala de trama", "Pattern scale", "Échelle", "Scala", "Skalierung")}: {escala} px";
                this.lblAngulo.Text = $"{this.ventana.L("Ángulo", "Angle", "Angle", "Angolo", "Winkel")}: {ang}°";
                this.imgPrev.Source = VentanaEditorSkins.GenerarTexturaProcedural(this.cmbTipo.SelectedIndex, 360, 150, escala, ang, this.ventana.colorActivo);
            }
            internal void CmbTipo_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs ev)
            {
                this.ActualizarVistaPrevia();
            }
            internal void SlEscala_ValueChanged(object s, System.Windows.RoutedPropertyChangedEventArgs<double> ev)
            {
                this.ActualizarVistaPrevia();
            }
            internal void SlAngulo_ValueChanged(object s, System.Windows.RoutedPropertyChangedEventArgs<double> ev)
            {
                this.ActualizarVistaPrevia();
            }
            /// <summary>
            /// Sets a 512x512 texture as the bucket-fill pattern and switches to the paint-bucket
            /// tool. Type index 0 is carbon and 1 is brushed aluminium; any other index, including
            /// -1, is hex.
            /// </summary>
            internal void BtnRelleno_Click(object s, System.Windows.RoutedEventArgs ev)
            {
                int idxT = this.cmbTipo.SelectedIndex;
                int escala = (int)Math.Round(this.slEscala.Value);
                double ang = Math.Round(this.slAngulo.Value);
                this.ventana.texturaRellenoActiva = VentanaEditorSkins.GenerarTexturaProcedural(idxT, 512, 512, escala, ang, this.ventana.colorActivo);
                this.ventana.nombreTexturaRellenoActiva = idxT == 0 ? "Carbono 3K" : ((idxT == 1) ? "Aluminio Cepillado" : "Trama Hexagonal");
                this.ventana.SeleccionarHerramienta(HerramientaEditor.BotePintura);
                this.ventana.TxtEstado.Text = $"🪣 {this.ventana.L("Relleno con textura activo", "Texture fill active", "Remplissage texture actif", "Riempimento texture attivo", "Textur-Füllung aktiv")}: {this.ventana.nombreTexturaRellenoActiva} — {this.ventana.L("Haz clic en cualquier pieza del coche (elige un color para volver a relleno sólido)", "Click any car panel (pick a color to return to solid fill)", "Cliquez sur une pièce (choisissez une couleur pour revenir)", "Clicca su una parte dell'auto (scegli un colore per tornare)", "Klicke auf ein Autoteil (Farbe wählen für Vollton)")}";
                this.dlg.Close();
            }
            /// <summary>
            /// Adds the texture as a new layer. The full-canvas option renders 1024 px and
            /// stretches it over LIENZO_SIZE at 0,0. Otherwise it renders 768 px at 700x700 and
            /// passes null coordinates, leaving placement to InsertarNuevaCapaVinilo.
            /// </summary>
            internal void BtnNuevaCapa_Click(object s, System.Windows.RoutedEventArgs ev)
            {
                int idxT = this.cmbTipo.SelectedIndex;
                int escala = (int)Math.Round(this.slEscala.Value);
                double ang = Math.Round(this.slAngulo.Value);
                bool completo = this.chkLienzoCompleto.IsChecked == true;
                int sz = (completo ? 1024 : 768);
                var texFill = VentanaEditorSkins.GenerarTexturaProcedural(idxT, sz, sz, escala, ang, this.ventana.colorActivo);
                string nom = (idxT == 0 ? "Carbono 3K" : ((idxT == 1) ? "Aluminio Cepillado" : "Trama Hexagonal"));
                if (completo)
                {
                    this.ventana.InsertarNuevaCapaVinilo(texFill, "▦ " + nom, 0d, 0d, LIENZO_SIZE, LIENZO_SIZE);
                }
                else
                {
                    this.ventana.InsertarNuevaCapaVinilo(texFill, "▦ " + nom, null, null, 700d, 700d);
                }
                // Sets the finish on whichever layer is selected after insertion, using the same
                // type mapping as the texture name.
                if (this.ventana.capaSeleccionada != null)
                {
                    this.ventana.capaSeleccionada.Acabado = ((idxT == 0) ? AcabadoCapaPBR.Fibra : ((idxT == 1) ? AcabadoCapaPBR.Cromo : AcabadoCapaPBR.Neopreno));
                    this.ventana.SeleccionarCapa(this.ventana.capaSeleccionada);
                }
                this.dlg.Close();
            }
            /// <summary>
            /// Retextures the selected layer's shape, which requires capaSeleccionada to be
            /// non-null.
            /// </summary>
            internal void BtnAplicarCapa_Click(object s, System.Windows.RoutedEventArgs ev)
            {
                int idxT = this.cmbTipo.SelectedIndex;
                int escala = (int)Math.Round(this.slEscala.Value);
                double ang = Math.Round(this.slAngulo.Value);
                this.ventana.GuardarEstadoUndo();
                // The texture is rendered at the layer's own pixel size, so the texture and the
                // silhouette it is applied to have matching dimensions.
                var texFill = VentanaEditorSkins.GenerarTexturaProcedural(idxT, this.ventana.capaSeleccionada.Imagen.PixelWidth, this.ventana.capaSeleccionada.Imagen.PixelHeight, escala, ang, this.ventana.colorActivo);
                this.ventana.capaSeleccionada.Imagen = VentanaEditorSkins.AplicarTexturaSobreSiluetaCapa(this.ventana.capaSeleccionada.Imagen, texFill);
                this.ventana.capaSeleccionada.Acabado = ((idxT == 0) ? AcabadoCapaPBR.Fibra : ((idxT == 1) ? AcabadoCapaPBR.Cromo : AcabadoCapaPBR.Neopreno));
                // Refreshes the layer visual, re-selects the layer and requests the 3D update, in
                // that order, after the image and finish have changed.
                this.ventana.ActualizarVisualCapa(this.ventana.capaSeleccionada);
                this.ventana.SeleccionarCapa(this.ventana.capaSeleccionada);
                this.ventana.SolicitarActualizacion3DEnVivo();
                this.dlg.Close();
            }
        }

        /// <summary>
        /// Holds the text-sticker dialog state. Each handler re-renders the text with the current
        /// colour and outline, and the last render stays in ultimoRender.
        /// </summary>
        private sealed class ContextoTextoVinilo
        {
            public System.Windows.Media.Imaging.BitmapSource ultimoRender;
            public System.Windows.Controls.TextBox txtInput;
            public System.Windows.Controls.ComboBox cmbFuente;
            public VentanaEditorSkins ventana;
            public System.Windows.Media.Color colorBorde;
            public System.Windows.Controls.Slider sliderBorde;
            public System.Windows.Controls.CheckBox chkNegrita;
            public System.Windows.Controls.CheckBox chkCursiva;
            public System.Windows.Controls.Image imgPrev;
            public System.Windows.Window dlg;
            internal void ActualizarVistaPrevia()
            {
                // With no font selected, Impact is used. The fill colour is read from colorActivo
                // at the time of each render.
                this.ultimoRender = EditorSkinsBiblioteca.GenerarTextoVinilo(this.txtInput.Text, this.cmbFuente.SelectedItem?.ToString() ?? "Impact", this.ventana.colorActivo, this.colorBorde, this.sliderBorde.Value, this.chkNegrita.IsChecked == true, this.chkCursiva.IsChecked == true);
                this.imgPrev.Source = this.ultimoRender;
            }
            internal void TxtInput_TextChanged(object s, System.Windows.Controls.TextChangedEventArgs ev)
            {
                this.ActualizarVistaPrevia();
            }
            internal void CmbFuente_SelectionChanged(object s, System.Windows.Controls.SelectionChangedEventArgs ev)
            {
                this.ActualizarVistaPrevia();
            }
            internal void ChkNegrita_Checked(object s, System.Windows.RoutedEventArgs ev)
            {
                this.ActualizarVistaPrevia();
            }
            internal void ChkNegrita_Unchecked(object s, System.Windows.RoutedEventArgs ev)
            {
                this.ActualizarVistaPrevia();
            }
            internal void ChkCursiva_Checked(object s, System.Windows.RoutedEventArgs ev)
            {
                this.ActualizarVistaPrevia();
            }
            internal void ChkCursiva_Unchecked(object s, System.Windows.RoutedEventArgs ev)
            {
                this.ActualizarVistaPrevia();
            }
            internal void SliderBorde_ValueChanged(object s, System.Windows.RoutedPropertyChangedEventArgs<double> ev)
            {
                this.ActualizarVistaPrevia();
            }
            /// <summary>
            /// Confirms the dialog with a true result; the rendered sticker remains in
            /// ultimoRender.
            /// </summary>
            internal void BtnAceptar_Click(object s, System.Windows.RoutedEventArgs ev)
            {
                this.dlg.DialogResult = true;
                this.dlg.Close();
            }
        }

        private sealed partial class ContextoPegatinaPiloto
        {
            public System.Windows.Controls.ComboBox cmbBandera;
            public System.Windows.Controls.ComboBox cmbSangre;
            public System.Windows.Media.Imaging.BitmapSource ultimoRender;
            public System.Windows.Controls.TextBox txtPiloto;
            public System.Windows.Controls.ComboBox cmbEstilo;
            public VentanaEditorSkins ventana;
            public System.Windows.Controls.Image imgPrev;
            public System.Windows.Window dlg;
            /// <summary>
            /// Rebuilds the driver-name sticker preview from the name, flag, style and active
            /// colour.
            /// </summary>
            internal void ActualizarVistaPrevia()
            {
                // Takes the first two characters of the flag item's text, or "ES" with nothing
                // selected. Any item text shorter than two characters makes Substring throw.
                string r = (this.cmbBandera.SelectedItem?.ToString() ?? "ES").Substring(0, 2);
                // Index 8 of cmbSangre yields an empty string; any other choice passes the item's
                // text, or empty when nothing is selected.
                string s = ((this.cmbSangre.SelectedIndex == 8) ? "" : (this.cmbSangre.SelectedItem?.ToString() ?? ""));
                this.ultimoRender = VentanaEditorSkins.GenerarPegatinaPiloto(this.txtPiloto.Text, r, s, this.cmbEstilo.SelectedIndex, this.ventana.colorActivo);
                this.imgPrev.Source = this.ultimoRender;
            }
        }
    }
}
