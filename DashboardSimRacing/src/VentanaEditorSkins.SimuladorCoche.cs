/*
 * Code-behind for the livery editor window: it switches the active simulator and car, builds the
 * list of guide templates and existing skins, moves the selected layer to a clicked UV point, and
 * gates paid features behind a license dialog. Control runs from the game combo to
 * CambiarSimuladorAsync, which resolves the game folder and car list, then to
 * CargarCocheActualAsync or CargarCocheACAsync, which fill ComboGuiaSkin and finish in
 * CargarTexturaYSiluetaActualAsync. The counters tokenCargaSim and tokenCargaCoche let a newer
 * load make an older one's awaited results be dropped. While actualizandoCombosCoche is set, combo
 * changes made by code don't re-enter the selection handlers. lienzoModificado decides whether the
 * user is asked before paint and layers are thrown away.
 */
using Microsoft.Win32;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Ink;

namespace DashboardSimRacing
{
    public partial class VentanaEditorSkins : Window
    {
        // ══════════════════════════════════════════════════════════
        // COLOCAR CAPA SELECCIONADA (clic en la silueta 3D)
        // ══════════════════════════════════════════════════════════
        private void ColocarCapaSeleccionadaEnUV(double u, double v)
        {
            // With no layer selected, the click only updates the status text, and no undo state is
            // pushed.
            if (capaSeleccionada == null)
            {
                TxtEstado.Text = "🎯 " + L(
                    "Selecciona primero una capa (logo, dorsal o pegatina) en el panel derecho para colocarla en el 3D.",
                    "Select a layer (logo, number or sticker) in the right panel first to place it in 3D.",
                    "Sélectionnez d'abord un calque dans le panneau droit pour le placer en 3D.",
                    "Seleziona prima un livello nel pannello destro per posizionarlo in 3D.",
                    "Wähle zuerst rechts eine Ebene aus, um sie in 3D zu platzieren.");
                return;
            }
            // The undo snapshot is taken before X and Y change, so undo returns the layer to its
            // previous spot.
            GuardarEstadoUndo();
            // UV coordinates are scaled onto a 2048×2048 texture and clamped to its edges. For
            // example, u = 0.25 gives texX = 512, and u = 1.2 clamps to 2048.
            double texX = Math.Clamp(u * 2048.0, 0, 2048.0);
            double texY = Math.Clamp(v * 2048.0, 0, 2048.0);
            // The click point becomes the layer's centre, not its corner. With texX = 512 and
            // Width = 200, X = 412. Near an edge the clamp keeps the centre on the texture, but
            // half of the layer can still lie outside it.
            capaSeleccionada.X = texX - capaSeleccionada.Width * 0.5;
            capaSeleccionada.Y = texY - capaSeleccionada.Height * 0.5;
            ActualizarVisualCapa(capaSeleccionada);
            ActualizarMarcoCapaSeleccionada();
            // The visual, the selection frame and the live 3D preview are refreshed in that order
            // after the position changes.
            SolicitarActualizacion3DEnVivo();
            TxtEstado.Text = $"🎯 {capaSeleccionada.Nombre} → UV ({(int)texX}, {(int)texY})";
        }

        // ══════════════════════════════════════════════════════════
        // LICENCIA PRO
        // ══════════════════════════════════════════════════════════
        private bool VerificarLicenciaPro()
        {
            // Once Pro is active the check is silent. Otherwise the user is asked, and the license
            // dialog opens only on Yes.
            if (esVersionPro) return true;
            var res = MessageBox.Show(T("PRO_MENSAJE"), T("PRO_TITULO"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (res == MessageBoxResult.Yes)
            {
                // Owner = this keeps the license dialog modal over this window.
                var ventanaLic = new VentanaLicencia(idiomaActual) { Owner = this };
                // Only a dialog result of true unlocks the features. Cancelling, closing, or
                // answering No falls through to return false.
                if (ventanaLic.ShowDialog() == true)
                {
                    // The local flag and LicenciaProActivada are both set, so later calls return
                    // at the first check without asking again.
                    esVersionPro = true;
                    LicenciaProActivada = true;
                    MessageBox.Show(T("PRO_ACTIVADO"), "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Information);
                    return true;
                }
            }
            return false;
        }

        // ══════════════════════════════════════════════════════════
        // SELECTOR DE JUEGO + COCHE
        // ══════════════════════════════════════════════════════════
        private string ObtenerNombreSimulador(SimuladorEditor sim) => sim switch
        {
            SimuladorEditor.AssettoCorsa => "Assetto Corsa",
            SimuladorEditor.ACC => "Assetto Corsa Competizione",
            SimuladorEditor.iRacing => "iRacing",
            SimuladorEditor.AMS2 => "Automobilista 2",
            SimuladorEditor.LeMansUltimate => "Le Mans Ultimate",
            SimuladorEditor.rFactor2 => "rFactor 2",
            SimuladorEditor.AssettoCorsaRally => "Assetto Corsa Rally",
            _ => "Simulador"
        };

        /// <summary>
        /// Async void because it is a WPF event handler. It returns early while the UI is loading
        /// or while code is changing the combos.
        /// </summary>
        private async void ComboJuego_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cargandoUI || actualizandoCombosCoche) return;
            // The combo index maps directly onto the SimuladorEditor enum, and the clamp keeps it
            // within 0–6. A cleared selection (-1) therefore becomes value 0.
            var nuevoSim = (SimuladorEditor)Math.Clamp(ComboJuego.SelectedIndex, 0, 6);
            if (nuevoSim == simuladorActual) return;
            // ConfirmarYLimpiarAlCambiar already clears the canvas when it returns true. On false
            // the previous game is re-selected with the guard flag raised, so this handler doesn't
            // fire again for the revert.
            if (!ConfirmarYLimpiarAlCambiar())
            {
                actualizandoCombosCoche = true;
                ComboJuego.SelectedIndex = (int)simuladorActual;
                actualizandoCombosCoche = false;
                return;
            }
            await CambiarSimuladorAsync(nuevoSim);
        }

        /// <summary>
        /// Only the AssettoCorsa value enables the 3D view, random skin, piece combo and UV
        /// silhouette controls, and dimmed buttons get opacity 0.42. For the other simulators the
        /// 3D model state is dropped and the silhouette is hidden. AplicarCapasExtraPlantilla may
        /// later re-enable the silhouette controls when a template supplies a wireframe.
        /// </summary>
        private void ActualizarControlesSegunSimulador()
        {
            bool ac = simuladorActual == SimuladorEditor.AssettoCorsa;
            ComboPiezaKN5.IsEnabled = ac;
            BtnVista3D.IsEnabled = ac;
            BtnVista3D.Opacity = ac ? 1 : 0.42;
            BtnSkinAleatoria.IsEnabled = ac;
            BtnSkinAleatoria.Opacity = ac ? 1 : 0.42;
            ChkSiluetaUV.IsEnabled = ac;
            ComboColorUV.IsEnabled = ac;
            SliderOpacidadUV.IsEnabled = ac;
            if (ac)
            {
                OcultarTarjetaGuia();
                return;
            }
            // These fields hold the previous simulator's 3D model and piece. They are cleared so
            // no later step reuses them.
            resultadoKN5Actual = null;
            piezaKN5Actual = null;
            colorSiluetaBaseActual = null;
            ComboPiezaKN5.ItemsSource = null;
            ImagenSiluetaUV.Source = null;
            ImagenSiluetaUV.Visibility = Visibility.Collapsed;
        }

        private async System.Threading.Tasks.Task CambiarSimuladorAsync(SimuladorEditor sim)
        {
            // Each call takes a new token. After every await it compares its token with the
            // current one and stops if another switch started meanwhile. Example: two quick
            // switches take tokens 1 and 2, and the first returns at its next check.
            int miToken = ++tokenCargaSim;
            simuladorActual = sim;
            ActualizarControlesSegunSimulador();
            string nombreSim = ObtenerNombreSimulador(sim);
            TxtEstado.Text = L(
                "Detectando " + nombreSim + " y cargando coches...",
                "Detecting " + nombreSim + " and loading cars...",
                "Détection de " + nombreSim + "...",
                "Rilevamento " + nombreSim + "...",
                "Erkenne " + nombreSim + "...");
            // Folder lookup runs on the thread pool. A saved path is kept only if it exists and
            // passes EsCarpetaValida. Otherwise auto-detection runs, and a non-empty result is
            // stored and written to the config file. The returned path may still be empty.
            string ruta = await System.Threading.Tasks.Task.Run(() =>
            {
                string rutaGuardada = configSimuladores.ObtenerRuta(sim);
                if (string.IsNullOrWhiteSpace(rutaGuardada) || !EditorSkinsJuegos.EsCarpetaValida(sim, rutaGuardada))
                {
                    rutaGuardada = EditorSkinsJuegos.DetectarRutaAutomatica(sim);
                    if (!string.IsNullOrWhiteSpace(rutaGuardada))
                    {
                        configSimuladores.EstablecerRuta(sim, rutaGuardada);
                        EditorSkinsJuegos.GuardarConfig(rutaConfig, configSimuladores);
                    }
                }
                return rutaGuardada;
            });
            if (miToken != tokenCargaSim) return;
            // The car list is built off the UI thread as well, and the token is checked again
            // afterwards.
            var coches = await CargarListaCochesSimAsync(sim, ruta);
            if (miToken != tokenCargaSim) return;
            // The first car is selected with the guard flag raised, so ComboCoche_SelectionChanged
            // doesn't start a load. The explicit CargarCocheActualAsync call below performs the
            // only load.
            actualizandoCombosCoche = true;
            ComboCoche.ItemsSource = coches;
            if (coches.Count > 0) ComboCoche.SelectedIndex = 0;
            actualizandoCombosCoche = false;
            if (coches.Count > 0)
            {
                await CargarCocheActualAsync(coches[0]);
            }
            else
            {
                // With no cars, the guide list is emptied. The AssettoCorsa value clears the base
                // texture and shows a status message. Other simulators get a blank canvas and the
                // guide card, so painting can still start from a loaded template.
                ComboGuiaSkin.ItemsSource = null;
                if (sim == SimuladorEditor.AssettoCorsa)
                {
                    ImagenBaseCoche.Source = null;
                    baseTexturaBytes = null;
                    OcultarTarjetaGuia();
                    TxtEstado.Text = T("ESTADO_SIN_AC");
                }
                else
                {
                    CargarLienzoBlancoParaSim(nombreSim);
                    MostrarTarjetaGuia(nombreSim);
                    TxtEstado.Text = L(
                        "No se encontró la carpeta de " + nombreSim + ". Pulsa 'Carpeta Juego...' para indicarla o carga tu plantilla (.PSD / .PNG / .TGA / .DDS).",
                        nombreSim + " folder not found. Click 'Game Folder...' to locate it or load your template (.PSD / .PNG / .TGA / .DDS).",
                        "Dossier " + nombreSim + " introuvable. Cliquez sur 'Dossier Jeu...' ou chargez un modèle.",
                        "Cartella " + nombreSim + " non trovata. Clicca 'Cartella Gioco...' o carica un modello.",
                        nombreSim + "-Ordner nicht gefunden. Klicke 'Spielordner...' oder lade eine Vorlage.");
                }
            }
        }

        /// <summary>
        /// The returned list is built on the thread pool. For the AssettoCorsa value this method
        /// scans the folder itself, and every other simulator is handed to its EditorSkinsJuegos
        /// helper.
        /// </summary>
        private async System.Threading.Tasks.Task<List<DashboardSimRacing.CocheSimuladorInfo>> CargarListaCochesSimAsync(SimuladorEditor sim, string ruta)
        {
            return await System.Threading.Tasks.Task.Run(() =>
            {
                switch (sim)
                {
                    case SimuladorEditor.AssettoCorsa:
                        var lista = new List<DashboardSimRacing.CocheSimuladorInfo>();
                        // An invalid or empty path yields an empty list before any directory is
                        // enumerated.
                        if (!EditorSkinsJuegos.EsCarpetaValida(sim, ruta)) return lista;
                        // Each subfolder of content\cars counts as one car. The folder name is the
                        // Id, and the display name comes from ui_car.json, falling back to the Id
                        // when no name can be read.
                        foreach (string dir in Directory.GetDirectories(Path.Combine(ruta, "content", "cars")))
                        {
                            string id = Path.GetFileName(dir);
                            string? nom = LeerNombreCocheAC(dir);
                            lista.Add(new DashboardSimRacing.CocheSimuladorInfo { Id = id, NombreMostrado = nom ?? id, RutaCarpeta = dir });
                        }
                        // Sorting uses the default string comparer on the display name.
                        return lista.OrderBy(c => c.NombreMostrado).ToList();
                    case SimuladorEditor.ACC: return EditorSkinsJuegos.ObtenerCochesACC(ruta);
                    case SimuladorEditor.iRacing: return EditorSkinsJuegos.ObtenerCochesIRacing(ruta);
                    case SimuladorEditor.AMS2: return EditorSkinsJuegos.ObtenerCochesAMS2(ruta);
                    case SimuladorEditor.LeMansUltimate: return EditorSkinsJuegos.ObtenerCochesLMU(ruta);
                    case SimuladorEditor.rFactor2: return EditorSkinsJuegos.ObtenerCochesRF2(ruta);
                    case SimuladorEditor.AssettoCorsaRally: return EditorSkinsJuegos.ObtenerCochesACR(ruta);
                    default: return new List<DashboardSimRacing.CocheSimuladorInfo>();
                }
            });
        }

        private async void BtnRutaJuego_Click(object sender, RoutedEventArgs e)
        {
            string nombreSim = ObtenerNombreSimulador(simuladorActual);
            // The hint is appended to the dialog title and to the error message to show which
            // folder is expected.
            string pista = simuladorActual switch
            {
                SimuladorEditor.AssettoCorsa => "content\\cars",
                SimuladorEditor.ACC => "Documentos\\Assetto Corsa Competizione",
                SimuladorEditor.iRacing => "Documentos\\iRacing\\paint",
                SimuladorEditor.AMS2 => "Automobilista 2 (Steam)",
                SimuladorEditor.LeMansUltimate => "Le Mans Ultimate (Steam)",
                SimuladorEditor.rFactor2 => "rFactor 2 (Steam)",
                SimuladorEditor.AssettoCorsaRally => "Assetto Corsa Rally",
                _ => nombreSim
            };
            var dlg = new Microsoft.Win32.OpenFolderDialog
            {
                Title = L(
                    $"Selecciona la carpeta de {nombreSim} ({pista})",
                    $"Select the {nombreSim} folder ({pista})",
                    $"Sélectionnez le dossier {nombreSim} ({pista})",
                    $"Seleziona la cartella di {nombreSim} ({pista})",
                    $"Wähle den Ordner von {nombreSim} ({pista})")
            };
            if (dlg.ShowDialog() == true)
            {
                // The chosen folder is first passed through NormalizarCarpetaElegida, and only
                // that result is validated and stored.
                string? carpetaElegida = EditorSkinsJuegos.NormalizarCarpetaElegida(simuladorActual, dlg.FolderName);
                if (EditorSkinsJuegos.EsCarpetaValida(simuladorActual, carpetaElegida))
                {
                    // A valid folder is persisted to the config file, and the whole simulator load
                    // runs again. That reload goes through CambiarSimuladorAsync directly, without
                    // the unsaved-changes prompt.
                    configSimuladores.EstablecerRuta(simuladorActual, carpetaElegida);
                    EditorSkinsJuegos.GuardarConfig(rutaConfig, configSimuladores);
                    await CambiarSimuladorAsync(simuladorActual);
                }
                else
                    MessageBox.Show(L(
                        $"La carpeta elegida no parece ser válida para {nombreSim} ({pista}).",
                        $"The selected folder does not appear valid for {nombreSim} ({pista}).",
                        $"Le dossier choisi ne semble pas valide pour {nombreSim}.",
                        $"La cartella selezionata non sembra valida per {nombreSim}.",
                        $"Der gewählte Ordner scheint für {nombreSim} ungültig zu sein."),
                        "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private string? LeerNombreCocheAC(string rutaCoche)
        {
            string rutaUi = Path.Combine(rutaCoche, "ui", "ui_car.json");
            if (!File.Exists(rutaUi)) return null;
            try
            {
                string json = File.ReadAllText(rutaUi);
                try
                {
                    // Trailing commas are accepted. A parse error, or a non-string "name" making
                    // GetString throw, jumps to the regex fallback.
                    using var doc = System.Text.Json.JsonDocument.Parse(json, new System.Text.Json.JsonDocumentOptions { AllowTrailingCommas = true });
                    if (doc.RootElement.TryGetProperty("name", out var nombreProp))
                    {
                        var n = nombreProp.GetString()?.Trim();
                        // A file that parses but has a blank or missing name returns null without
                        // trying the regex.
                        if (!string.IsNullOrWhiteSpace(n)) return n;
                    }
                }
                catch
                {
                    // The regex takes the first "name": "…" pair anywhere in the text, whatever
                    // its nesting. The value stops at the first double quote, so an escaped quote
                    // cuts the name short.
                    var m = System.Text.RegularExpressions.Regex.Match(json, "\"name\"\\s*:\\s*\"([^\"]+)\"");
                    if (m.Success) return m.Groups[1].Value.Trim();
                }
            }
            catch { }
            return null;
        }

        private async void ComboCoche_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cargandoUI || actualizandoCombosCoche) return;
            // Ignores selections that are not car entries, such as a cleared selection.
            if (!(ComboCoche.SelectedItem is DashboardSimRacing.CocheSimuladorInfo cocheSel)) return;
            // Re-selecting the car already loaded does nothing, so its paint isn't cleared.
            if (ReferenceEquals(cocheSel, cocheActualCargado)) return;
            // On cancel, the previously loaded car is restored under the guard flag so no load is
            // triggered.
            if (!ConfirmarYLimpiarAlCambiar())
            {
                actualizandoCombosCoche = true;
                ComboCoche.SelectedItem = cocheActualCargado;
                actualizandoCombosCoche = false;
                return;
            }
            await CargarCocheActualAsync(cocheSel);
        }

        /// <summary>
        /// Si hay pintura u overlays sin guardar, pregunta antes de cambiar de coche
        /// y limpia el lienzo. Devuelve false si el usuario cancela el cambio.
        /// </summary>
        private bool ConfirmarYLimpiarAlCambiar()
        {
            // When nothing is modified there is no prompt, but the canvas is still cleared, along
            // with any layers and undo history.
            if (lienzoModificado)
            {
                var r = MessageBox.Show(
                    L("Tienes pintura o capas sin guardar en el coche actual. ¿Quieres limpiar el lienzo y cambiar de coche?",
                      "You have unsaved paint or layers on the current car. Clear the canvas and switch cars?",
                      "Vous avez des modifications sur cette voiture. Effacer la toile et changer de voiture ?",
                      "Hai modifiche sull'auto attuale. Pulire la tela e cambiare auto?",
                      "Du hast ungespeicherte Änderungen am aktuellen Auto. Leinwand leeren und Auto wechseln?"),
                    "FENSAVEX Studio Pro", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (r != MessageBoxResult.Yes) return false;
            }
            LimpiarTrabajoLienzo();
            return true;
        }

        /// <summary>
        /// Resets all per-car editing state: paint, layers, selection, body tint, base silhouette
        /// colour and both undo and redo stacks. The layer list is emptied before the visuals are
        /// rebuilt and the selection is set to null, so neither step sees stale layers.
        /// lienzoModificado is reset last, after every clearing step.
        /// </summary>
        private void LimpiarTrabajoLienzo()
        {
            motorPintura.LimpiarTodo();
            // The paint undo cache is dropped together with the stacks so that undo can't bring
            // back the previous car's paint.
            cachePinturaUndo = null;
            capas.Clear();
            capaSeleccionada = null;
            ReconstruirVisualesCapas();
            SeleccionarCapa(null);
            LimpiarSeleccionRectangular();
            AplicarTinteCarroceria(Colors.Transparent, 0);
            colorSiluetaBaseActual = null;
            pilaDeshacer.Clear();
            pilaRehacer.Clear();
            ActualizarBotonesHistorial();
            lienzoModificado = false;
        }

        /// <summary>
        /// Stores the original image for export and the 2048 BGRA bytes for painting. It then shows
        /// either the background-stripped image with a shared opacity mask, or the original image
        /// with no mask.
        /// </summary>
        private void AplicarImagenBaseConMascara(
            BitmapSource? imgOriginal,
            byte[]? bgra2048,
            EditorSkinsPlantillas.ResultadoMascaraFondo? mascara)
        {
            imagenBaseOriginalExport = imgOriginal;
            baseTexturaBytes = bgra2048;
            mascaraFondoActual  = mascara;

            // The mask is used only when its valid flag is set and a stripped image exists. A
            // partial result falls back to the unmasked path.
            if (mascara != null && mascara.TieneMascaraValida && mascara.ImagenBaseSinFondo != null)
            {
                ImagenBaseCoche.Source = mascara.ImagenBaseSinFondo;
                // One ImageBrush is shared by the tint, free paint and top-detail layers.
                // Stretch.Fill scales the mask to each element, so paint outside the mask's opaque
                // area is hidden on all three.
                var maskBrush = new ImageBrush(mascara.MascaraOpacidad)
                {
                    Stretch = Stretch.Fill
                };
                CapaTinteBase.OpacityMask = maskBrush;
                ImagenPinturaLibre.OpacityMask = maskBrush;
                ImagenDetallesSuperior.OpacityMask = maskBrush;
            }
            else
            {
                // Masks are removed from all three layers so that a previous car's mask doesn't
                // clip the new base.
                ImagenBaseCoche.Source = imgOriginal;
                CapaTinteBase.OpacityMask = null;
                ImagenPinturaLibre.OpacityMask = null;
                ImagenDetallesSuperior.OpacityMask = null;
            }
        }

        /// <summary>
        /// Stores the template's detail overlay, wireframe and region map and shows the detail
        /// overlay only when one exists. The region map is optional and resets to null when
        /// omitted.
        /// </summary>
        private void AplicarCapasExtraPlantilla(
            BitmapSource? detalles,
            BitmapSource? wireframe,
            BitmapSource? regionMap = null)
        {
            detallesSuperiorActual = detalles;
            wireframePSDActual = wireframe;
            regionMapActual = regionMap;

            ImagenDetallesSuperior.Source = detalles;
            ImagenDetallesSuperior.Visibility = detalles != null ? Visibility.Visible : Visibility.Collapsed;

            // For the AssettoCorsa value, the UV silhouette is handled by the 3D model path, so
            // only other simulators derive it from the template wireframe.
            if (simuladorActual != SimuladorEditor.AssettoCorsa)
            {
                bool tieneWire = wireframe != null;
                // The wireframe is tinted with the current UV colour. Without a wireframe, the
                // silhouette and its controls are disabled.
                ImagenSiluetaUV.Source = tieneWire ? ProcesadorVinilos.TenirSilueta(wireframe!, colorSiluetaUV) : null;
                ChkSiluetaUV.IsEnabled = tieneWire;
                ComboColorUV.IsEnabled = tieneWire;
                SliderOpacidadUV.IsEnabled = tieneWire;
                // The silhouette is shown only if a wireframe exists and the checkbox is ticked.
                ImagenSiluetaUV.Visibility = tieneWire && ChkSiluetaUV.IsChecked == true
                    ? Visibility.Visible : Visibility.Collapsed;
                // The slider value is read as a percentage, so 60 gives an opacity of 0.6.
                ImagenSiluetaUV.Opacity = SliderOpacidadUV.Value / 100.0;
            }
        }

        private void ComboFondoLienzo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The null check covers the handler running before FondoLienzoColor is available.
            if (cargandoUI || FondoLienzoColor == null) return;
            // The background colour comes from the selected item's Tag as a hex string. Items
            // without a string Tag leave the fill unchanged.
            if (ComboFondoLienzo.SelectedItem is ComboBoxItem item && item.Tag is string hex)
                FondoLienzoColor.Fill = BrushHex(hex);
        }

        private async Task CargarCocheActualAsync(DashboardSimRacing.CocheSimuladorInfo? coche)
        {
            // The car is recorded before any await, so ComboCoche_SelectionChanged treats it as
            // loaded even if a newer load replaces this one.
            cocheActualCargado = coche;
            if (simuladorActual == SimuladorEditor.AssettoCorsa)
            {
                await CargarCocheACAsync(coche);
                return;
            }
            // tokenCargaCoche is shared with CargarCocheACAsync, so a load by either path makes
            // the other's pending result be dropped.
            int miToken = ++tokenCargaCoche;
            string rutaSim = configSimuladores.ObtenerRuta(simuladorActual);
            // All three lookups run on the thread pool and come back as a tuple. Item1 is the
            // cached template path, Item2 the official template path found on disk, and Item3 the
            // existing skins.
            var resPlantilla = await System.Threading.Tasks.Task.Run(() =>
            {
                return (
                    EditorSkinsPlantillas.BuscarPlantillaEnCache(simuladorActual, coche.Id),
                    EditorSkinsPlantillas.BuscarPlantillaOficialEnDisco(simuladorActual, rutaSim, coche),
                    EditorSkinsJuegos.ObtenerSkinsExistentesSim(simuladorActual, rutaSim, coche)
                );
            });
            if (miToken != tokenCargaCoche) return;
            // A blank-canvas entry always sits at index 0, so the guide list is never empty and
            // index 0 is the fallback selection.
            var skinsPseudo = new List<SkinGuiaItem>
            {
                new SkinGuiaItem
                {
                    Nombre = L("Lienzo Blanco (Usa 'Cargar UV...')",
                               "Blank Canvas (Use 'Load UV...')",
                               "Toile Blanche ('Charger UV...')",
                               "Tela Bianca ('Carica UV...')",
                               "Weiße Leinwand ('UV laden...')"),
                    EsLienzoBlancoSim = true
                }
            };

            // ═══════════════════════════════════════════════════════
            // 1. La plantilla guardada (caché) y la plantilla UV oficial
            // tienen preferencia sobre los vinilos existentes.
            // ═══════════════════════════════════════════════════════
            int incideIdxCache = -1;
            // The index variables stay -1 until their kind of entry is added. The windows template
            // is added without an index and so is never chosen automatically.
            int incideIdxUV = -1;
            int incideIdxVinilo = -1;

            // Entries go in this order: blank canvas, cache, official template, windows template,
            // then skins. For example, blank, cache, windows, skin A, skin B puts the cache at
            // index 1 and the first skin at index 3.
            if (!string.IsNullOrEmpty(resPlantilla.Item1))
            {
                incideIdxCache = skinsPseudo.Count;
                skinsPseudo.Add(new SkinGuiaItem
                {
                    Nombre = L("★ Plantilla Guardada (Caché)",
                               "★ Saved Template (Cache)",
                               "★ Modèle Enregistré (Cache)",
                               "★ Modello Salvato (Cache)",
                               "★ Gespeicherte Vorlage (Cache)"),
                    RutaArchivoDirecto = resPlantilla.Item1,
                    EsPlantillaCache = true
                });
            }

            if (!string.IsNullOrEmpty(resPlantilla.Item2))
            {
                incideIdxUV = skinsPseudo.Count;
                skinsPseudo.Add(new SkinGuiaItem
                {
                    Nombre = "📐 " + System.IO.Path.GetFileName(resPlantilla.Item2) + " (Templates)",
                    RutaArchivoDirecto = resPlantilla.Item2
                });
            }

            // The windows entry is added only for the AssettoCorsaRally value, and only when the
            // car has a windows template path and that file exists.
            if (simuladorActual == SimuladorEditor.AssettoCorsaRally
                && !string.IsNullOrWhiteSpace(coche.RutaPlantillaVentanas)
                && System.IO.File.Exists(coche.RutaPlantillaVentanas))
            {
                skinsPseudo.Add(new SkinGuiaItem
                {
                    Nombre = "🪟 " + System.IO.Path.GetFileName(coche.RutaPlantillaVentanas) + " (Cristales)",
                    RutaArchivoDirecto = coche.RutaPlantillaVentanas,
                    EsPlantillaVentanasACR = true
                });
            }

            foreach (var skin in resPlantilla.Item3)
            {
                // Only the first skin's index is kept, because the initial selection uses just
                // that skin.
                if (incideIdxVinilo < 0) incideIdxVinilo = skinsPseudo.Count;
                skinsPseudo.Add(new SkinGuiaItem
                {
                    Nombre = skin.Nombre,
                    RutaArchivoDirecto = skin.RutaArchivo
                });
            }

            // ═══════════════════════════════════════════════════════
            // 2. Selección inicial: ★ Caché, luego plantilla UV, luego vinilos
            // ═══════════════════════════════════════════════════════
            int seleccionInicial = 0;
            // Priority is cache, then official template, then first existing skin, else the blank
            // canvas. For the ACC value skins are never auto-selected. Example: no cache, no
            // template and two skins give the list blank, skin1, skin2. Selection is index 1, or
            // index 0 for ACC.
            if (incideIdxCache >= 0)
                seleccionInicial = incideIdxCache;
            else if (incideIdxUV >= 0)
                seleccionInicial = incideIdxUV;
            else if (simuladorActual != SimuladorEditor.ACC && incideIdxVinilo >= 0)
                seleccionInicial = incideIdxVinilo;

            // The list and selection are set under the guard flag, so
            // ComboGuiaSkin_SelectionChanged doesn't load. The explicit call below performs the
            // single load.
            actualizandoCombosCoche = true;
            ComboGuiaSkin.ItemsSource = skinsPseudo;
            ComboGuiaSkin.SelectedIndex = seleccionInicial;
            actualizandoCombosCoche = false;
            await CargarTexturaYSiluetaActualAsync();
        }

        /// <summary>
        /// Path for the AssettoCorsa value: it reads the car's 3D model and pieces, then lists two
        /// model-based guide entries followed by the car's skin folders.
        /// </summary>
        private async Task CargarCocheACAsync(DashboardSimRacing.CocheSimuladorInfo? coche)
        {
            int miToken = ++tokenCargaCoche;
            OcultarTarjetaGuia();
            TxtEstado.Text = L(
                "Cargando modelo 3D de " + coche.NombreMostrado + "...",
                "Loading 3D model for " + coche.NombreMostrado + "...",
                "Chargement du modèle 3D (" + coche.NombreMostrado + ")...",
                "Caricamento modello 3D (" + coche.NombreMostrado + ")...",
                "Lade 3D-Modell für " + coche.NombreMostrado + "...");
            // The model is read on the thread pool. A load started in the meantime makes this
            // result be dropped before any state is touched.
            var resultado = await System.Threading.Tasks.Task.Run(() => EditorSkinsKN5.LeerCocheKN5(coche.RutaCarpeta));
            if (miToken != tokenCargaCoche) return;
            actualizandoCombosCoche = true;
            // try/finally lowers the guard flag even if filling the combos throws, so the
            // selection handlers don't stay disabled.
            try
            {
                resultadoKN5Actual = resultado;
                piezaKN5Actual = null;
                colorSiluetaBaseActual = null;
                ImagenSiluetaUV.Source = null;
                // The first piece becomes current and is selected under the guard, so
                // ComboPiezaKN5_SelectionChanged doesn't fire. A failed read or a model with no
                // pieces leaves the piece combo empty and piezaKN5Actual null.
                if (resultadoKN5Actual.Exito && resultadoKN5Actual.Piezas.Count > 0)
                {
                    ComboPiezaKN5.ItemsSource = resultadoKN5Actual.Piezas;
                    ComboPiezaKN5.SelectedIndex = 0;
                    piezaKN5Actual = resultadoKN5Actual.Piezas[0];
                }
                else
                    ComboPiezaKN5.ItemsSource = null;
                var skinsPseudo = new List<SkinGuiaItem>();
                // The white silhouette and model-texture entries exist only when the model was
                // read. Otherwise the list holds just skin folders.
                if (resultadoKN5Actual.Exito)
                {
                    skinsPseudo.Add(new SkinGuiaItem
                    {
                        Nombre = L("Silueta Blanca (Limpia)", "Clean White Silhouette", "Silhouette Blanche", "Sagoma Bianca", "Weiße Silhouette"),
                        EsBaseKN5 = true, EsSiluetaBlanca = true
                    });
                    skinsPseudo.Add(new SkinGuiaItem
                    {
                        Nombre = L("Textura 3D (.kn5)", "3D Texture (.kn5)", "Texture 3D (.kn5)", "Texture 3D (.kn5)", "3D-Textur (.kn5)"),
                        EsBaseKN5 = true, EsSiluetaBlanca = false
                    });
                }
                string carpetaSkins = Path.Combine(coche.RutaCarpeta, "skins");
                if (Directory.Exists(carpetaSkins))
                {
                    // Skin folders are ordered by full path with the default string comparer.
                    foreach (var dirSkin in Directory.GetDirectories(carpetaSkins).OrderBy(d => d))
                        skinsPseudo.Add(new SkinGuiaItem { Nombre = Path.GetFileName(dirSkin), RutaCarpetaSkin = dirSkin, EsBaseKN5 = false });
                }
                // The default is index 0: the white silhouette after a successful read, otherwise
                // the first skin folder.
                int idx = 0;
                // When the model failed or the first piece's UV is flagged damaged or protected,
                // the first skin folder with a usable texture is chosen. Example: entries white,
                // texture, A (no texture), B (texture) give index 3. If no folder qualifies, idx
                // stays 0.
                if (!resultadoKN5Actual.Exito || (piezaKN5Actual != null && piezaKN5Actual.UVDanadoOProtegido))
                {
                    for (int i = 0; i < skinsPseudo.Count; i++)
                    {
                        if (!skinsPseudo[i].EsBaseKN5)
                        {
                            // Without a piece, only the general body texture is searched. With
                            // one, a file matching the piece's texture name is tried first,
                            // falling back to the body texture.
                            string? bmpCheck = piezaKN5Actual == null
                                ? BuscarTexturaCarroceriaSoloReal(skinsPseudo[i].RutaCarpetaSkin!)
                                : (BuscarArchivoEnSkinParaPieza(skinsPseudo[i].RutaCarpetaSkin!, piezaKN5Actual.NombreTextura)
                                   ?? BuscarTexturaCarroceriaSoloReal(skinsPseudo[i].RutaCarpetaSkin!));
                            if (!string.IsNullOrEmpty(bmpCheck)) { idx = i; break; }
                        }
                    }
                }
                ComboGuiaSkin.ItemsSource = skinsPseudo;
                if (skinsPseudo.Count > 0) ComboGuiaSkin.SelectedIndex = idx;
            }
            finally { actualizandoCombosCoche = false; }
            await CargarTexturaYSiluetaActualAsync();
        }

        private async void ComboPiezaKN5_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the AssettoCorsa value has pieces. Other simulators, and selections made by
            // code, are ignored.
            if (cargandoUI || actualizandoCombosCoche || simuladorActual != SimuladorEditor.AssettoCorsa) return;
            piezaKN5Actual = ComboPiezaKN5.SelectedItem as PiezaPintableKN5;
            // The base silhouette colour belongs to the old piece and is cleared before the new
            // one loads.
            colorSiluetaBaseActual = null;
            await CargarTexturaYSiluetaActualAsync();
        }

        private async void ComboGuiaSkin_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cargandoUI || actualizandoCombosCoche) return;
            // En Assetto Corsa Rally, al cambiar entre carrocería y cristales con pintura
            // existente, preguntamos si limpiar; si el usuario cancela, no limpiamos.
            if (simuladorActual == SimuladorEditor.AssettoCorsaRally && lienzoModificado)
            {
                var r = MessageBox.Show(
                    L("¿Quieres limpiar la pintura actual al cambiar entre Carrocería y Cristales?",
                      "Clear current paint when switching between Body and Windows?",
                      "Effacer la peinture actuelle en changeant entre Carrosserie et Vitres ?",
                      "Pulire la vernice attuale cambiando tra Carrozzeria e Vetri?",
                      "Aktuelle Lackierung beim Wechsel zwischen Karosserie und Scheiben löschen?"),
                    "FENSAVEX Studio Pro", MessageBoxButton.YesNo, MessageBoxImage.Question);
                // Answering No keeps the paint, but the new template still loads. Unlike a car
                // switch, there is no revert. Other simulators switch guide entries without
                // asking.
                if (r == MessageBoxResult.Yes)
                    LimpiarTrabajoLienzo();
            }
            // The base silhouette colour is cleared so the new guide entry doesn't inherit it.
            colorSiluetaBaseActual = null;
            await CargarTexturaYSiluetaActualAsync();
        }

        private bool EstaEnModoSiluetaLimpia()
        {
            // True only for the AssettoCorsa value with the white silhouette entry selected and a
            // piece whose UV is not flagged damaged or protected. Any other case returns false.
            if (simuladorActual == SimuladorEditor.AssettoCorsa &&
                ComboGuiaSkin.SelectedItem is SkinGuiaItem guiaSel &&
                guiaSel.EsSiluetaBlanca &&
                piezaKN5Actual != null)
                return !piezaKN5Actual.UVDanadoOProtegido;
            return false;
        }

        private bool EsModoPinturaSolidaDirecta()
        {
            // True when the blank-canvas entry is selected and no base texture path is set.
            if (ComboGuiaSkin.SelectedItem is SkinGuiaItem ski && ski.EsLienzoBlancoSim && string.IsNullOrEmpty(rutaTexturaBaseActual)) return true;
            // Also true when the current piece's texture is at most 16 pixels on both sides with
            // no base texture path. For example, 16×16 qualifies and 32×16 doesn't.
            return piezaKN5Actual != null && piezaKN5Actual.Ancho <= 16 && piezaKN5Actual.Alto <= 16 && string.IsNullOrEmpty(rutaTexturaBaseActual);
        }
    }
}
