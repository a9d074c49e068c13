/*
 * Provides the event handlers behind the livery editor's management actions: deleting an installed
 * livery, importing a downloaded package, showing or hiding the template guidance card, opening a
 * community page, launching the 3D preview and showing the help window. The handlers share window
 * state: the current simulator in simuladorActual, the install path from configSimuladores, the
 * selections in ComboCoche and ComboGuiaSkin, the lienzoModificado flag and the loaded .kn5
 * result. Delete and import follow the same order. They act on disk through EditorSkinsJuegos,
 * reload the selected car with CargarCocheActualAsync, call ActualizarEstadoBotonEliminarSkin, and
 * then report in TxtEstado. Every user-facing string goes through L, which takes Spanish, English,
 * French, Italian and German variants in that order.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace DashboardSimRacing
{
    public partial class VentanaEditorSkins : Window
    {
        /// <summary>
        /// Deletes the livery selected in ComboGuiaSkin for the selected car. The steps are a
        /// deletability check, a Yes/No confirmation, the disk deletion, clearing the canvas,
        /// reloading the car and refreshing the delete button.
        /// </summary>
        private async void BtnEliminarSkin_Click(object sender, RoutedEventArgs e)
        {
            SkinGuiaItem seleccionada = ComboGuiaSkin.SelectedItem as SkinGuiaItem;
            CocheSimuladorInfo coche = ComboCoche.SelectedItem as CocheSimuladorInfo;
            // If EsSkinEliminable rejects the pair, the handler returns without a message here.
            // Its out value error is later passed as the last argument to EliminarSkinSimulador.
            if (!EsSkinEliminable(seleccionada, coche, out string error)) return;

            // seleccionada is known non-null past the check, so its name can be concatenated into
            // all five language variants. Any answer other than Yes, including closing the box,
            // aborts before anything is touched.
            if (MessageBox.Show(L("¿Seguro que quieres eliminar permanentemente el diseño '" + seleccionada.Nombre + "'?\n\nSe borrarán su carpeta/archivo y su .json/.xml asociado en el simulador. Asegúrate de tener el juego cerrado.", "Permanently delete the livery '" + seleccionada.Nombre + "'?\n\nIts folder/file and associated .json/.xml will be removed from the simulator. Make sure the game is closed.", "Supprimer définitivement la livrée '" + seleccionada.Nombre + "' ?\n\nSon dossier/fichier et son .json/.xml associé seront supprimés. Assurez-vous que le jeu est fermé.", "Eliminare definitivamente la livrea '" + seleccionada.Nombre + "'?\n\nLa cartella/file e il relativo .json/.xml verranno rimossi. Assicurati che il gioco sia chiuso.", "Lackierung '" + seleccionada.Nombre + "' dauerhaft löschen?\n\nOrdner/Datei und zugehörige .json/.xml werden entfernt. Stelle sicher, dass das Spiel geschlossen ist."),
                "FENSAVEX Studio Pro", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

            try
            {
                // The game path is read at click time from configSimuladores for the active
                // simulator. The string returned by the deletion becomes the status text after the
                // trash icon.
                string ruta = configSimuladores.ObtenerRuta(simuladorActual);
                string borrado = EditorSkinsJuegos.EliminarSkinSimulador(simuladorActual, ruta, coche, error);

                // The canvas is cleared before the car is reloaded. When no car is selected, the
                // reload is skipped and only the canvas is cleared.
                LimpiarTrabajoLienzo();
                if (coche != null) await CargarCocheActualAsync(coche);

                // Recomputed after the reload because the guide selection may now point elsewhere
                // or at nothing. Any exception from the deletion or reload lands in the catch and
                // is shown as a warning, with no status update.
                ActualizarEstadoBotonEliminarSkin();
                TxtEstado.Text = "🗑️ " + L("Diseño eliminado", "Livery deleted", "Livrée supprimée", "Livrea eliminata", "Lackierung gelöscht") + ": " + borrado;
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Imports a downloaded livery into the active simulator. The user picks a ZIP, an image or
        /// a folder in a small dark dialog, the copy runs on a worker thread, the car is reloaded,
        /// and the imported livery is selected when it can be matched.
        /// </summary>
        private async void BtnImportarSkin_Click(object sender, RoutedEventArgs e)
        {
            CocheSimuladorInfo coche = ComboCoche.SelectedItem as CocheSimuladorInfo;
            string nombreSim = ObtenerNombreSimulador(simuladorActual);
            
            // ACC and Le Mans Ultimate accept a null car, so the import goes to the simulator as a
            // whole. Every other simulator needs a car first. For example, iRacing with no car
            // selected only shows this notice and returns.
            if (coche == null && simuladorActual != SimuladorEditor.ACC && simuladorActual != SimuladorEditor.LeMansUltimate)
            {
                MessageBox.Show(L("Selecciona primero un coche de " + nombreSim + " antes de importar una skin.", "Select a " + nombreSim + " car first before importing a skin.", "Sélectionnez d'abord une voiture de " + nombreSim + ".", "Seleziona prima un'auto di " + nombreSim + ".", "Wähle zuerst ein Auto für " + nombreSim + " aus."), "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Used in the dialog and the success message, e.g. "ACC" with no car, or "iRacing — "
            // followed by the car's display name.
            string destinoTexto = coche != null ? nombreSim + " — " + coche.NombreMostrado : nombreSim;
            Window dlg = CrearDialogoOscuro(L("Importar Skin (1-Click)", "Import Skin (1-Click)", "Importer Skin (1-Clic)", "Importa Skin (1-Click)", "Skin importieren (1-Klick)"), 440, 235);
            StackPanel p = new StackPanel { Margin = new Thickness(16) };
            p.Children.Add(new TextBlock { Text = L("Destino: " + destinoTexto + "\nElige el paquete .ZIP o la carpeta descargada:", "Target: " + destinoTexto + "\nChoose the downloaded .ZIP package or folder:", "Destination : " + destinoTexto + "\nChoisissez le fichier .ZIP ou le dossier téléchargé :", "Destinazione: " + destinoTexto + "\nScegli il file .ZIP o la cartella scaricata:", "Ziel: " + destinoTexto + "\nWähle das heruntergeladene .ZIP-Paket oder den Ordner:"), Foreground = BrushHex("#CBD5E1"), FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,14) });
            
            // Captured by both button lambdas below. It is set only when a picker is confirmed,
            // and each lambda then sets DialogResult to true and closes the dialog, so the later
            // check sees either a path or null.
            string rutaElegida = null;
            Button btnSelZip = new Button { Content = "📦 " + L("Seleccionar archivo (.ZIP / .DDS / .TGA / .PNG)", "Select file (.ZIP / .DDS / .TGA / .PNG)", "Sélectionner un fichier (.ZIP / .DDS / .TGA / .PNG)", "Seleziona file (.ZIP / .DDS / .TGA / .PNG)", "Datei wählen (.ZIP / .DDS / .TGA / .PNG)"), Height = 38, Margin = new Thickness(0,0,0,10), Background = BrushHex("#0284C7"), Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            btnSelZip.Click += (s,ev) =>
            {
                // Each Filter string is pipe-separated description/pattern pairs. The first pair
                // allows .zip, .dds, .tga, .png and .xml together, followed by ZIP only and all
                // files.
                OpenFileDialog ofd = new OpenFileDialog {
                    Title = L("Seleccionar skin descargada para " + nombreSim, "Select downloaded skin for " + nombreSim, "Sélectionner un skin pour " + nombreSim, "Seleziona skin per " + nombreSim, "Skin-Datei für " + nombreSim + " wählen"),
                    Filter = L("Skins y paquetes (*.zip;*.dds;*.tga;*.png;*.xml)|*.zip;*.dds;*.tga;*.png;*.xml|Archivos ZIP (*.zip)|*.zip|Todos (*.*)|*.*", "Skins & packages (*.zip;*.dds;*.tga;*.png;*.xml)|*.zip;*.dds;*.tga;*.png;*.xml|ZIP files (*.zip)|*.zip|All files (*.*)|*.*", "Skins et packs (*.zip;*.dds;*.tga;*.png;*.xml)|*.zip;*.dds;*.tga;*.png;*.xml|Fichiers ZIP (*.zip)|*.zip|Tous (*.*)|*.*", "Skin e pacchetti (*.zip;*.dds;*.tga;*.png;*.xml)|*.zip;*.dds;*.tga;*.png;*.xml|File ZIP (*.zip)|*.zip|Tutti (*.*)|*.*", "Skins & Pakete (*.zip;*.dds;*.tga;*.png;*.xml)|*.zip;*.dds;*.tga;*.png;*.xml|ZIP-Dateien (*.zip)|*.zip|Alle (*.*)|*.*")
                };
                if (ofd.ShowDialog() == true) { rutaElegida = ofd.FileName; dlg.DialogResult = true; dlg.Close(); }
            };
            p.Children.Add(btnSelZip);

            Button btnSelFolder = new Button { Content = "📁 " + L("Seleccionar carpeta descomprimida de skin", "Select unzipped skin folder", "Sélectionner un dossier de skin", "Seleziona cartella skin estratta", "Entpackten Skin-Ordner wählen"), Height = 38, Background = BrushHex("#1E293B"), Foreground = Brushes.White, BorderBrush = BrushHex("#475569"), BorderThickness = new Thickness(1), FontWeight = FontWeights.SemiBold, Cursor = Cursors.Hand };
            btnSelFolder.Click += (s,ev) =>
            {
                // The folder picker returns FolderName, which becomes rutaElegida the same way a
                // file path does.
                Microsoft.Win32.OpenFolderDialog ofd = new Microsoft.Win32.OpenFolderDialog { Title = L("Seleccionar carpeta de skin para " + nombreSim, "Select skin folder for " + nombreSim, "Sélectionner le dossier du skin (" + nombreSim + ")", "Seleziona cartella skin (" + nombreSim + ")", "Skin-Ordner für " + nombreSim + " wählen") };
                if (ofd.ShowDialog() == true) { rutaElegida = ofd.FolderName; dlg.DialogResult = true; dlg.Close(); }
            };
            p.Children.Add(btnSelFolder);
            dlg.Content = p;

            // Closing the dialog without choosing leaves DialogResult unset and rutaElegida null,
            // so either condition ends the handler silently.
            if (dlg.ShowDialog() != true || string.IsNullOrWhiteSpace(rutaElegida)) return;
            
            // The wait cursor is set here and cleared in the finally block, whether the import
            // succeeds or throws.
            Mouse.OverrideCursor = Cursors.Wait; 
            TxtEstado.Text = L("Importando skin en " + nombreSim + "...", "Importing skin to " + nombreSim + "...", "Importation vers " + nombreSim + "...", "Importazione in " + nombreSim + "...", "Importiere Skin nach " + nombreSim + "...");
            
            try
            {
                // The path and the current simulator are copied into locals before Task.Run. The
                // worker therefore uses the values from the moment of the click, even if
                // simuladorActual changes while it runs.
                string rutaSim = configSimuladores.ObtenerRuta(simuladorActual);
                SimuladorEditor simActual = simuladorActual;
                // ImportarSkinSimulador runs off the UI thread. Its result provides Resumen for
                // the messages and RutaDestinoPrincipal for locating the new item. Execution
                // returns to the UI context before the car is reloaded.
                var res = await System.Threading.Tasks.Task.Run(() => EditorSkinsJuegos.ImportarSkinSimulador(simActual, rutaSim, coche, rutaElegida));
                if (coche != null) await CargarCocheActualAsync(coche);
                
                // When the canvas has unsaved changes, the current guide selection is left
                // untouched and only the list is refreshed by the reload above.
                if (!lienzoModificado)
                {
                    List<SkinGuiaItem> items = ComboGuiaSkin.ItemsSource as List<SkinGuiaItem>;
                    if (items != null && !string.IsNullOrWhiteSpace(res.RutaDestinoPrincipal))
                    {
                        // Both sides are normalised to full paths without trailing separators and
                        // compared case-insensitively. For example, a destination of
                        // "C:\Skins\car\red\" becomes "C:\Skins\car\red". That matches an item
                        // whose folder is "c:\skins\car\red", or an item whose direct file is
                        // "C:\Skins\car\red\car.dds" by prefix.
                        string destinoFull = Path.GetFullPath(res.RutaDestinoPrincipal).TrimEnd('\\', '/');
                        SkinGuiaItem f = items.FirstOrDefault(x => 
                            (!string.IsNullOrWhiteSpace(x.RutaCarpetaSkin) && Path.GetFullPath(x.RutaCarpetaSkin).TrimEnd('\\', '/').Equals(destinoFull, StringComparison.OrdinalIgnoreCase)) || 
                            (!string.IsNullOrWhiteSpace(x.RutaArchivoDirecto) && Path.GetFullPath(x.RutaArchivoDirecto).StartsWith(destinoFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                        );
                        // The first matching item wins. With no match, the selection stays as the
                        // reload left it.
                        if (f != null) ComboGuiaSkin.SelectedItem = f;
                    }
                }
                
                ActualizarEstadoBotonEliminarSkin();
                TxtEstado.Text = "📥 " + L("Skin importada", "Skin imported", "Skin importé", "Skin importata", "Skin importiert") + ": " + res.Resumen;
                // The success box repeats the summary and the destination folder. Any exception
                // from the import or reload instead writes a warning icon and the message to
                // TxtEstado and shows a warning box.
                MessageBox.Show(
                    L($"¡Skin importada correctamente en {destinoTexto}!\n\nInstalado: {res.Resumen}\nCarpeta: {res.RutaDestinoPrincipal}",
                       $"Skin imported successfully into {destinoTexto}!\n\nInstalled: {res.Resumen}\nFolder: {res.RutaDestinoPrincipal}",
                       $"Skin importé avec succès dans {destinoTexto} !\n\nInstallé : {res.Resumen}\nDossier : {res.RutaDestinoPrincipal}",
                       $"Skin importata correttamente in {destinoTexto}!\n\nInstallato: {res.Resumen}\nCartella: {res.RutaDestinoPrincipal}",
                       $"Skin erfolgreich nach {destinoTexto} importiert!\n\nInstalliert: {res.Resumen}\nOrdner: {res.RutaDestinoPrincipal}"),
                    "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { TxtEstado.Text = "⚠ " + ex.Message; MessageBox.Show(ex.Message, "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { Mouse.OverrideCursor = null; }
        }

        /// <summary>
        /// Shows the template guidance card for a car. Assetto Corsa never shows it: the card is
        /// hidden instead. For other simulators, the title and description come from
        /// EditorSkinsPlantillas for the simulator, car name and current language.
        /// </summary>
        private void MostrarTarjetaGuia(string nombreCoche)
        {
            if (simuladorActual == SimuladorEditor.AssettoCorsa)
            {
                OcultarTarjetaGuia();
                return;
            }
            var (titulo, desc) = EditorSkinsPlantillas.ObtenerTextoGuia(simuladorActual, nombreCoche, idiomaActual);
            TxtGuiaTitulo.Text = titulo;
            TxtGuiaDescripcion.Text = desc;
            PanelGuiaPlantilla.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Collapsed rather than Hidden, so the card gives its layout space back to the rest of the
        /// window.
        /// </summary>
        private void OcultarTarjetaGuia()
        {
            PanelGuiaPlantilla.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The blank-template choice only dismisses the card. No template is loaded from here.
        /// </summary>
        private void BtnGuiaBlanco_Click(object sender, RoutedEventArgs e)
        {
            OcultarTarjetaGuia();
        }

        /// <summary>
        /// Opens a paint or community page chosen by the active simulator. Simulators without their
        /// own arm, Assetto Corsa among them, fall through to the default page.
        /// </summary>
        private void BtnGuiaDescargar_Click(object sender, RoutedEventArgs e)
        {
            string url = simuladorActual switch
            {
                SimuladorEditor.AMS2 => "https://forum.reizastudios.com/",
                SimuladorEditor.ACC => "https://www.assettocorsa.net/forum/",
                SimuladorEditor.iRacing => "https://www.iracing.com/paint-shop/",
                SimuladorEditor.rFactor2 => "https://docs.studio-397.com/users-guide/how-to-paint-a-car-with-the-new-material-system",
                SimuladorEditor.LeMansUltimate => "https://community.lemansultimate.com/",
                SimuladorEditor.AssettoCorsaRally => "https://assettocorsa.gg/",
                _ => "https://www.assettocorsa.net/"
            };
            // UseShellExecute must be true on .NET 8 for a web address to open in the default
            // browser, because the default of false would try to run it as an executable. A
            // failure to launch is shown as a warning.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception ex) { MessageBox.Show(ex.Message, "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        /// <summary>
        /// Opens the 3D preview. This only works for Assetto Corsa, and only after a .kn5 model has
        /// loaded successfully. Each failed precondition shows an information box and returns.
        /// </summary>
        private void BtnVista3D_Click(object sender, RoutedEventArgs e)
        {
            if (simuladorActual != SimuladorEditor.AssettoCorsa)
            {
                MessageBox.Show(L("La Vista 3D en tiempo real solo está disponible para Assetto Corsa (los demás simuladores cifran sus modelos 3D).", "Real-time 3D Preview is only available for Assetto Corsa (other sims encrypt their 3D models).", "La vue 3D en temps réel est réservée à Assetto Corsa.", "La vista 3D in tempo reale è disponibile solo per Assetto Corsa.", "Die 3D-Echtzeitansicht ist nur für Assetto Corsa verfügbar."), "FENSAVEX Studio Pro - 3D", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // resultadoKN5Actual is null when no model was read. Exito being false means a read
            // was attempted but did not produce a usable model.
            if (resultadoKN5Actual == null || !resultadoKN5Actual.Exito)
            {
                MessageBox.Show(L("Selecciona primero un coche con modelo 3D .kn5 válido.", "Select a car with a valid .kn5 3D model first.", "Sélectionnez d'abord une voiture avec un modèle .kn5 valide.", "Seleziona prima un'auto con un modello .kn5 valido.", "Wähle zuerst ein Auto mit gültigem .kn5-3D-Modell."), "FENSAVEX Studio Pro - 3D", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // The full 2048 composition is rendered synchronously on the UI thread under a wait
            // cursor. The finally block restores the cursor even if rendering throws.
            Mouse.OverrideCursor = Cursors.Wait;
            BitmapSource skin;
            try { skin = RenderizarComposicionFinal2048(); } finally { Mouse.OverrideCursor = null; }
            // Falls back to the literal "Assetto Corsa" as the title when no car object is
            // selected.
            string nombreCoche = (ComboCoche.SelectedItem as CocheSimuladorInfo)?.NombreMostrado ?? "Assetto Corsa";
            // The preview receives the rendered snapshot plus RenderizarComposicionFinal2048 and
            // ColocarCapaSeleccionadaEnUV as delegates. It can call back into this window later
            // instead of holding only the one image.
            EditorSkins3D.AbrirVista3D(this, resultadoKN5Actual, piezaKN5Actual, skin, nombreCoche, idiomaActual, RenderizarComposicionFinal2048, ColocarCapaSeleccionadaEnUV);
        }

        /// <summary>
        /// Builds the help window in code: an owned, centred, dark window holding a scrollable text
        /// block in the current language.
        /// </summary>
        private void BtnAyudaEditor_Click(object sender, RoutedEventArgs e)
        {
            Window ayudaWin = new Window
            {
                Title = "❓ " + L("Ayuda del Editor de Skins", "Skin Editor Help", "Aide Éditeur de Skins", "Guida Editor Skin", "Skin-Editor Hilfe"),
                Width = 760, Height = 690, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Background = BrushHex("#0F172A"), Foreground = Brushes.White, Owner = this
            };
            // The 24-unit padding sits inside the scroll area. The vertical bar appears only when
            // the guide is taller than the 690-unit window.
            ScrollViewer scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(24) };
            // L picks one of five complete guides with the same three sections: why the 3D and
            // random features need Assetto Corsa .kn5 files, what each tool does, and the
            // shortcuts. Editing one language means editing all five.
            TextBlock txt = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap, FontSize = 13.5, LineHeight = 21,
                Text = L(
"🎨 EDITOR DE SKINS — GUÍA COMPLETA\n\n" +
"1. POR QUÉ LA VISTA 3D Y 'SKIN ALEATORIA' SOLO FUNCIONAN EN ASSETTO CORSA:\n" +
"• La Vista 3D, el mapeo UV en la carrocería y la generación aleatoria vinculada a piezas 3D leen la geometría y texturas embebidas de los archivos '.kn5' de Assetto Corsa.\n" +
"• En los demás simuladores (ACC, iRacing, AMS2, LMU, rFactor 2, AC Rally) o en mods con '.kn5' encriptado o sin UV válido, esas funciones 3D/azar se desactivan y debes trabajar sobre la plantilla o mapa UV del coche.\n\n" +
"2. QUÉ HACE CADA FUNCIÓN Y BOTÓN:\n" +
"• Lienzo y capas: Mueve, escala, rota, inclina, ajusta opacidad, voltea (H/V), clona simetría, aplica color activo a la capa, usa Auto-Contraste y elige el acabado PBR de la capa seleccionada al exportar.\n" +
"• Simetría en vivo: Dibuja en espejo. Mantén ALT + Clic izquierdo en el lienzo para mover la línea guía cian al eje de la pieza.\n" +
"• Pegatina de Piloto y Dorsal: Crean capas listas para colocar con bandera, nombre/texto y estilos.\n" +
"• Extraer Paleta de Foto: Saca los 5 colores dominantes de una foto o logo para cargarlos con 1 clic en el Color Activo.\n" +
"• Clic directo en 3D: En la Vista 3D (Assetto Corsa), marca 'Colocar Capa (Clic 3D)' o mantén CTRL + Clic sobre la carrocería para llevar la capa seleccionada a esas coordenadas UV.\n" +
"• Guardar / Exportar / Pack Equipo: Puedes probar todo el editor libremente; al guardar (.dsrskin), exportar al juego, crear pack de equipo o sacar PNG/ficha 3D se comprueba la licencia Pro.\n\n" +
"3. ATAJOS DEL EDITOR:\n" +
"• ALT + Clic izquierdo (en el lienzo): Colocar línea guía de simetría.\n" +
"• CTRL + Clic (en la Vista 3D): Colocar capa seleccionada en el punto 3D.\n" +
"• Rueda del ratón: Zoom | Clic derecho / Rueda / Espacio + arrastrar: Desplazar.\n" +
"• Ctrl + Z / Ctrl + Y: Deshacer / Rehacer | Ctrl + C / Ctrl + X / Ctrl + V: Zona seleccionada | Supr: Borrar | Esc: Deseleccionar.",
"🎨 SKIN EDITOR — COMPLETE GUIDE\n\n" +
"1. WHY 3D PREVIEW AND 'RANDOM LIVERY' ONLY WORK IN ASSETTO CORSA:\n" +
"• 3D Preview, body UV mapping, and 3D-linked random livery generation read geometry and textures from Assetto Corsa '.kn5' files.\n" +
"• In other simulators (ACC, iRacing, AMS2, LMU, rFactor 2, AC Rally) or encrypted/protected '.kn5' mods, those 3D models are not available the same way, so 3D/random features are disabled and you work from the car template or UV map.\n\n" +
"2. WHAT EACH FUNCTION AND BUTTON DOES:\n" +
"• Canvas & layers: Move, scale, rotate, skew, adjust opacity, flip (H/V), clone symmetry, apply active color to layer, use Auto-Contrast, and set PBR finish for the selected layer on export.\n" +
"• Live Symmetry: Mirrors strokes. Hold ALT + Left Click on the canvas to move the cyan guide line to the panel axis.\n" +
"• Driver Sticker & Number Plate: Create ready-to-place layers with flag, name/text and styles.\n" +
"• Extract Palette from Photo: Extracts the 5 dominant colors from a photo or logo to load into Active Color with 1 click.\n" +
"• 3D Click-to-Place: In 3D Preview (Assetto Corsa), enable 'Place Layer (3D Click)' or hold CTRL + Click on the car body to move the selected layer to that UV spot.\n" +
"• Save / Export / Team Pack: You can freely test the editor; saving (.dsrskin), exporting to game, generating team packs, or exporting 3D PNG/sheet checks the Pro license.\n\n" +
"3. EDITOR SHORTCUTS:\n" +
"• ALT + Left Click (on canvas): Move symmetry guide line.\n" +
"• CTRL + Click (in 3D Preview): Place selected layer at the 3D hit point.\n" +
"• Mouse wheel: Zoom | Right click / Wheel / Space + drag: Pan.\n" +
"• Ctrl + Z / Ctrl + Y: Undo / Redo | Ctrl + C / Ctrl + X / Ctrl + V: Selection | Del: Delete | Esc: Deselect.",
"🎨 ÉDITEUR DE SKINS — GUIDE COMPLET\n\n" +
"1. POURQUOI LA VUE 3D ET 'LIVRÉE ALÉATOIRE' FONCTIONNENT SUR ASSETTO CORSA :\n" +
"• La Vue 3D, le mappage UV et la génération aléatoire liée aux pièces 3D lisent la géométrie et les textures des fichiers '.kn5' d'Assetto Corsa.\n" +
"• Sur les autres simulateurs ou avec un '.kn5' protégé, ces fonctions 3D/aléatoires sont désactivées et vous travaillez sur le modèle ou la carte UV.\n\n" +
"2. FONCTIONS ET BOUTONS :\n" +
"• Toile et calques : Déplacer, redimensionner, pivoter, incliner, régler l'opacité, retourner (H/V), cloner en symétrie, appliquer la couleur active, auto-contraste et finition PBR à l'export.\n" +
"• Symétrie en direct : Miroir en temps réel. Maintenez ALT + Clic gauche sur la toile pour déplacer l'axe cyan.\n" +
"• Sticker Pilote et Plaque : Crée des calques avec drapeau, nom/texte et styles.\n" +
"• Extraire Palette : Extrait les 5 couleurs dominantes d'une photo ou d'un logo en 1 clic.\n" +
"• Clic direct 3D : Dans la Vue 3D, activez 'Placer Calque (Clic 3D)' ou maintenez CTRL + Clic sur la carrosserie.\n" +
"• Enregistrer / Exporter / Pack Équipe : Essai libre de l'éditeur ; la licence Pro est vérifiée à l'enregistrement, l'export, le pack équipe ou l'export 3D.\n\n" +
"3. RACCOURCIS :\n" +
"• ALT + Clic gauche (toile) : Déplacer l'axe de symétrie.\n" +
"• CTRL + Clic (Vue 3D) : Placer le calque sélectionné au point 3D.\n" +
"• Molette : Zoom | Clic droit / Molette / Espace + glisser : Déplacer.\n" +
"• Ctrl + Z / Ctrl + Y : Annuler / Rétablir | Ctrl + C / X / V : Sélection | Suppr : Supprimer | Échap : Désélectionner.",
"🎨 EDITOR DI SKIN — GUIDA COMPLETA\n\n" +
"1. PERCHÉ VISTA 3D E 'LIVREA CASUALE' FUNZIONANO SOLO IN ASSETTO CORSA:\n" +
"• Vista 3D, mappatura UV e generazione casuale legata alle parti 3D leggono geometria e texture dei file '.kn5' di Assetto Corsa.\n" +
"• Negli altri simulatori o con '.kn5' protetto, queste funzioni sono disattivate e si lavora sul modello o sulla mappa UV.\n\n" +
"2. FUNZIONI E PULSANTI:\n" +
"• Tela e livelli: Sposta, scala, ruota, inclina, regola opacità, rifletti (O/V), clona simmetria, applica colore attivo, auto-contrasto e finitura PBR all'esportazione.\n" +
"• Simmetria dal vivo: Disegna a specchio. Tieni premuto ALT + Clic sinistro sulla tela per spostare la linea guida ciano.\n" +
"• Adesivo Pilota e Numero: Crea livelli con bandiera, nome/testo e stili.\n" +
"• Estrai Palette da Foto: Estrae i 5 colori dominanti da foto o logo in 1 clic.\n" +
"• Clic diretto 3D: Nella Vista 3D, attiva 'Posiziona Livello (Clic 3D)' oppure tieni CTRL + Clic sulla carrozzeria.\n" +
"• Salva / Esporta / Pack Team: Puoi provare l'editor liberamente; salvataggio, esportazione, pack team o export 3D richiedono licenza Pro.\n\n" +
"3. SCORCIATOIE:\n" +
"• ALT + Clic sinistro (tela): Sposta asse di simmetria.\n" +
"• CTRL + Clic (Vista 3D): Posiziona livello selezionato nel punto 3D.\n" +
"• Rotella: Zoom | Clic destro / Rotella / Spazio + trascina: Sposta.\n" +
"• Ctrl + Z / Ctrl + Y: Annulla / Ripeti | Ctrl + C / X / V: Selezione | Canc: Elimina | Esc: Deseleziona.",
"🎨 SKIN-EDITOR — VOLLSTÄNDIGE ANLEITUNG\n\n" +
"1. WARUM 3D-ANSICHT UND 'ZUFALLS-SKIN' NUR IN ASSETTO CORSA FUNKTIONIEREN:\n" +
"• 3D-Ansicht, UV-Mapping und 3D-basierte Zufallsgenerierung lesen Geometrie und Texturen aus '.kn5'-Dateien von Assetto Corsa.\n" +
"• In anderen Simulationen oder bei geschützten '.kn5'-Dateien sind diese 3D-/Zufallsfunktionen deaktiviert und du arbeitest mit Vorlage oder UV-Map.\n\n" +
"2. FUNKTIONEN UND SCHALTFLÄCHEN:\n" +
"• Leinwand & Ebenen: Verschieben, skalieren, drehen, neigen, Deckkraft ändern, spiegeln (H/V), Symmetrie klonen, aktive Farbe anwenden, Autokontrast und PBR-Finish beim Export.\n" +
"• Live-Symmetrie: Spiegelt Striche. Halte ALT + Linksklick auf der Leinwand, um die cyanfarbene Linie zu verschieben.\n" +
"• Fahrer-Aufkleber & Startnummer: Erstellt Ebenen mit Flagge, Name/Text und Stilen.\n" +
"• Farbpalette aus Foto: Extrahiert die 5 dominanten Farben aus Bild oder Logo mit 1 Klick.\n" +
"• 3D-Direktklick: In der 3D-Ansicht 'Ebene platzieren (3D-Klick)' aktivieren oder STRG + Klick auf die Karosserie.\n" +
"• Speichern / Exportieren / Team-Pack: Freier Test möglich; Speichern, Export, Team-Pack oder 3D-Export prüfen die Pro-Lizenz.\n\n" +
"3. TASTENKÜRZEL:\n" +
"• ALT + Linksklick (Leinwand): Symmetrielinie verschieben.\n" +
"• STRG + Klick (3D-Ansicht): Gewählte Ebene an 3D-Punkt setzen.\n" +
"• Mausrad: Zoom | Rechtsklick / Rad / Leertaste + ziehen: Verschieben.\n" +
"• Strg + Z / Strg + Y: Rückgängig / Wiederholen | Strg + C / X / V: Auswahl | Entf: Löschen | Esc: Auswahl aufheben.")
            };
            scroll.Content = txt;
            ayudaWin.Content = scroll;
            // ShowDialog is modal. Because Owner is this window, the editor is blocked until the
            // help window is closed.
            ayudaWin.ShowDialog();
        }
    }
}
