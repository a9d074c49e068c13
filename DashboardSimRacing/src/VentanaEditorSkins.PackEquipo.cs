/*
 * Builds a team livery pack from one editor composition. A modal dialog collects a team name,
 * three layer choices, a driver list and a ZIP option, and the click handler then parses the list
 * and loops once per driver. In each pass the chosen number, name and accent layers get a new
 * Imagen, RenderizarComposicionFinal2048 flattens the whole canvas into a frozen bitmap, and the
 * bitmap goes to the exporter for the active simulator. When ZIP is on, each exported file or
 * folder is mirrored into a temporary directory laid out per simulator, and that directory is
 * zipped at the end. The changed layer images are shared editor state, so the handler keeps the
 * originals and restores them in its finally block, together with the cursor and temp cleanup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DashboardSimRacing
{
    /// <summary>
    /// Ventana del editor de skins: lienzo y capas de vinilo.
    /// </summary>
    public partial class VentanaEditorSkins : Window
    {
        private void BtnPackEquipo_Click(object sender, RoutedEventArgs e)
        {
            // Both licence checks must pass. Either one returning false stops the handler before
            // any dialog appears.
            if (!EditorSkins3D.ExigirLicenciaPro(idiomaActual)) return;
            if (!VerificarLicenciaPro()) return;
            // The `as` cast gives null when nothing is selected or the item is another type. The
            // value is then handed to every exporter and used in the default ZIP file name.
            CocheSimuladorInfo? cocheSeleccionado = ComboCoche.SelectedItem as CocheSimuladorInfo;
            string nombreSim = ObtenerNombreSimulador(simuladorActual);

            // ACC y Le Mans Ultimate permiten generar el pack sin coche seleccionado.
            if (cocheSeleccionado == null && simuladorActual != SimuladorEditor.ACC && simuladorActual != SimuladorEditor.LeMansUltimate)
            {
                MessageBox.Show(L("Selecciona primero un coche de " + nombreSim + " antes de generar un Pack de Equipo.", "Select a " + nombreSim + " car first before generating a Team Pack.", "Sélectionnez d'abord une voiture de " + nombreSim + ".", "Seleziona prima un'auto di " + nombreSim + ".", "Wähle zuerst ein Auto für " + nombreSim + " aus."), "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The dialog is owned by this window and centred on it. Its only content is the
            // StackPanel filled below, which is attached just before ShowDialog.
            Window dlg = CrearDialogoOscuro("👥 " + L("Generador de Pack de Equipo — " + nombreSim, "Team Pack Generator — " + nombreSim, "Pack Équipe — " + nombreSim, "Pack Team — " + nombreSim, "Team-Pack — " + nombreSim), 540, 620);
            StackPanel sp = new StackPanel { Margin = new Thickness(16) };

            // The returned TextBox is read after the dialog closes. Its text feeds the ZIP file
            // name and the team name used in skin names and metadata.
            var campoNombreEquipo = CrearCampoTexto(sp, L("Nombre del Equipo / Prefijo de carpeta:", "Team Name / Folder Prefix:", "Nom de l'Équipe :", "Nome del Team:", "Teamname / Präfix:"), "FENSAVEX_Racing");

            // Capas seleccionadas: al generar el pack se recupera la capa elegida en cada combo y se
            // regenera con el dorsal, el nombre y el color de cada piloto.
            ComboBox comboDorsales = AñadirSelectorCapaVinilo(sp, L("Capa de Dorsal (se regenera con cada número):", "Number Plate Layer (regenerated per driver):", "Calque Numéro :", "Livello Numero:", "Startnummern-Ebene:"), c => (c.Nombre ?? "").StartsWith("#") || (c.Nombre ?? "").IndexOf("dorsal", StringComparison.OrdinalIgnoreCase) >= 0);
            ComboBox comboPilotos = AñadirSelectorCapaVinilo(sp, L("Capa de Nombre Piloto (se regenera con cada nombre):", "Driver Name Layer (regenerated per driver):", "Calque Pilote :", "Livello Pilota:", "Fahrernamen-Ebene:"), c => (c.Nombre ?? "").StartsWith("Txt:", StringComparison.OrdinalIgnoreCase));
            ComboBox comboAccentos = AñadirSelectorCapaVinilo(sp, L("Capa de Color de Acento (opcional, ej. retrovisores/franja):", "Accent Color Layer (optional, e.g. mirrors/stripe):", "Calque Couleur Accent :", "Livello Colore Accento:", "Akzentfarben-Ebene:"), c => false);

            sp.Children.Add(new TextBlock { Text = L("Lista de pilotos (1 por línea: Dorsal, Nombre, #ColorOpcional):", "Driver list (1 per line: Number, Driver Name, #OptionalHexColor):", "Liste des pilotes (1 par ligne : Numéro, Nom, #Couleur) :", "Lista piloti (1 per riga: Numero, Nome, #Colore):", "Fahrerliste (1 pro Zeile: Nummer, Name, #Farbe):"), Foreground = BrushHex("#38BDF8"), FontSize = 11.5, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4) });
            TextBox txtPilotos = new TextBox { Height = 145, AcceptsReturn = true, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = BrushHex("#0F172A"), Foreground = Brushes.White, BorderBrush = BrushHex("#334155"), FontFamily = new FontFamily("Consolas"), FontSize = 12, Padding = new Thickness(8) };
            // Sample rows in the expected format. The third field goes through ColorConverter, so
            // named colours work as well as #RRGGBB.
            txtPilotos.Text = "47, Dani, #06B6D4\r\n12, Carlos, #EF4444\r\n88, Alex, #F59E0B";
            sp.Children.Add(txtPilotos);

            CheckBox chkZip = new CheckBox { Content = "📦 " + L("Empaquetar todo el Pack en un archivo .ZIP listo para ligas / Discord", "Also package the whole Pack into a .ZIP ready for leagues / Discord", "Créer aussi un fichier .ZIP prêt pour les ligues / Discord", "Crea anche un file .ZIP pronto per leghe / Discord", "Zusätzlich als .ZIP-Paket für Ligen / Discord verpacken"), IsChecked = true, Foreground = Brushes.White, Margin = new Thickness(0, 12, 0, 14) };
            sp.Children.Add(chkZip);

            Button btnGenerar = new Button { Content = "🚀 " + L("GENERAR PACK DE EQUIPO", "GENERATE TEAM PACK", "GÉNÉRER LE PACK", "GENERA PACK TEAM", "TEAM-PACK GENERIEREN"), Height = 38, Background = BrushHex("#10B981"), Foreground = BrushHex("#0F172A"), FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            btnGenerar.Click += (s, ev) =>
            {
                dlg.DialogResult = true;
            };
            sp.Children.Add(btnGenerar);

            dlg.Content = sp;
            if (dlg.ShowDialog() != true) return;

            List<(string dorsal, string nombre, Color? color)> pilotos = new List<(string, string, Color?)>();
            // Splits on CRLF and LF and drops empty entries. Lines holding only spaces survive the
            // split and are skipped by the check below. Example: "47, Dani, #06B6D4" gives dorsal
            // "47", name "Dani" and that colour, while a bare "12" gives name "Piloto 12" and no
            // colour.
            foreach (string line in (txtPilotos.Text ?? "").Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                string trim = line.Trim();
                if (string.IsNullOrWhiteSpace(trim)) continue;
                // Only the first three comma fields are read. "12, Carlos, Jr, #EF4444" gives name
                // "Carlos" and colour text "Jr", which fails to parse and leaves the colour null.
                string[] parts = trim.Split(',');
                string dorsal = parts.Length >= 1 ? parts[0].Trim() : "01";
                string nombreCompleto = parts.Length >= 2 ? parts[1].Trim() : "Piloto " + dorsal;
                Color? color = null;
                if (parts.Length >= 3)
                {
                    // A parse failure is swallowed and leaves null. That driver then falls back to
                    // the editor's active colour and gets no accent tint.
                    try { color = (Color)ColorConverter.ConvertFromString(parts[2].Trim()); } catch { }
                }
                pilotos.Add((dorsal, nombreCompleto, color));
            }

            // Reached when every line was blank. Nothing has been changed or exported yet.
            if (pilotos.Count == 0)
            {
                MessageBox.Show(L("Añade al menos un piloto en la lista.", "Add at least one driver to the list.", "Ajoutez au moins un pilote.", "Aggiungi almeno un pilota.", "Füge mindestens einen Fahrer hinzu."), "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string rutaZipDestino = null;
            if (chkZip.IsChecked == true)
            {
                // Any character other than an ASCII letter, digit, underscore or hyphen becomes an
                // underscore. For example, "FENSAVEX Racing" becomes "FENSAVEX_Racing", giving a default
                // name like FENSAVEX_Racing_<car id>_Pack.zip, or the simulator name in place of the
                // car id when no car is selected.
                string nTeam = Regex.Replace((campoNombreEquipo.Text ?? "TeamPack").Trim(), @"[^a-zA-Z0-9_\-]", "_");
                Microsoft.Win32.SaveFileDialog sfdZip = new Microsoft.Win32.SaveFileDialog { Title = L("Guardar Pack de Equipo (.ZIP)", "Save Team Pack (.ZIP)", "Enregistrer Pack Équipe (.ZIP)", "Salva Pack Team (.ZIP)", "Team-Pack speichern (.ZIP)"), Filter = "Paquete ZIP (*.zip)|*.zip", FileName = nTeam + "_" + (cocheSeleccionado?.Id ?? nombreSim) + "_Pack.zip" };
                // Cancelling the save dialog abandons the whole pack before any export runs.
                if (sfdZip.ShowDialog() != true) return;
                rutaZipDestino = sfdZip.FileName;
            }

            // Combo index 0 is treated as no layer, and index k maps to capas[k - 1]. The combos'
            // item order must therefore stay aligned with capas.
            CapaVinilo? capaDorsalSel = comboDorsales.SelectedIndex > 0 ? capas[comboDorsales.SelectedIndex - 1] : null;
            CapaVinilo? capaPilotoSel = comboPilotos.SelectedIndex > 0 ? capas[comboPilotos.SelectedIndex - 1] : null;
            CapaVinilo? capaAccentoSel = comboAccentos.SelectedIndex > 0 ? capas[comboAccentos.SelectedIndex - 1] : null;
            // The original images are captured before any change. This lets the finally block
            // restore them, and it lets each accent tint start from the untinted source.
            BitmapSource? imgDorsalOriginal = capaDorsalSel?.Imagen;
            BitmapSource? imgPilotoOriginal = capaPilotoSel?.Imagen;
            BitmapSource? imgAccentoOriginal = capaAccentoSel?.Imagen;

            // Unlike the ZIP name, this keeps spaces and other characters. It goes as-is into skin
            // names and exporter metadata.
            string nombreEquipo = string.IsNullOrWhiteSpace(campoNombreEquipo.Text) ? "FENSAVEX_Team" : campoNombreEquipo.Text.Trim();
            string rutaJuego = configSimuladores.ObtenerRuta(simuladorActual);
            // The staging folder exists only when a ZIP target was chosen, and the GUID in "N"
            // form gives each run its own folder. Every later copy into the pack is gated on this
            // path being non-empty.
            string tempDir = !string.IsNullOrEmpty(rutaZipDestino) ? Path.Combine(Path.GetTempPath(), "FENSAVEX_TeamPack_" + Guid.NewGuid().ToString("N")) : null;

            Mouse.OverrideCursor = Cursors.Wait;
            // Advances together with iter in the loop header. After a full loop it equals
            // pilotos.Count, which the status text and the final message report.
            int n = 0;
            try
            {
                if (!string.IsNullOrEmpty(tempDir)) Directory.CreateDirectory(tempDir);
                for (int iter = 0; iter < pilotos.Count; iter++, n++)
                {
                    var piloto = pilotos[iter];
                    // A driver without a valid colour uses the editor's current colorActivo for
                    // plate and name.
                    Color colorActivoPiloto = piloto.color ?? colorActivo;

                    // 1) Regenerar las capas seleccionadas con los datos de ESTE piloto (placa, nombre y
                    //    color de acento). Las capas no seleccionadas se mantienen como están.
                    if (capaDorsalSel != null)
                    {
                        // The plate is regenerated from scratch on every pass, so nothing from an
                        // earlier driver survives. The driver's name is passed along with the
                        // number.
                        capaDorsalSel.Imagen = EditorSkinsBiblioteca.GenerarPlacaDorsal(piloto.dorsal, piloto.nombre, "GT3 Moderno", Colors.White, colorActivoPiloto, Color.FromRgb(15, 23, 42));
                    }
                    if (capaPilotoSel != null)
                    {
                        // Picks black text on light colours by comparing the channel sum with 380.
                        // #F59E0B gives 245+158+11 = 414, so black; #EF4444 gives 239+68+68 = 375,
                        // so white.
                        Color colorTxtPiloto = colorActivoPiloto.R + colorActivoPiloto.G + colorActivoPiloto.B > 380 ? Colors.Black : Colors.White;
                        capaPilotoSel.Imagen = EditorSkinsBiblioteca.GenerarTextoVinilo(piloto.nombre.ToUpperInvariant(), "Impact", colorActivoPiloto, colorTxtPiloto, 4, true, true);
                    }
                    // The tint is applied to the captured original, not the previous pass's
                    // result; a driver who gave no colour gets the original back.
                    if (capaAccentoSel != null && imgAccentoOriginal != null)
                    {
                        capaAccentoSel.Imagen = piloto.color.HasValue ? ProcesadorVinilos.TenirSilueta(imgAccentoOriginal, piloto.color.Value) : imgAccentoOriginal;
                    }

                    // 2) Render final y exportación al simulador activo.
                    BitmapSource texturaFinal = RenderizarComposicionFinal2048();
                    // The driver name loses every character outside a-z, A-Z and 0-9. Team
                    // "FENSAVEX_Racing", number "47" and name "Dani Pérez" give
                    // "FENSAVEX_Racing_47_DaniPrez".
                    string nombreSkin = $"{nombreEquipo}_{piloto.dorsal}_{Regex.Replace(piloto.nombre, "[^a-zA-Z0-9]", "")}";

                    string rutaExportada = "";
                    switch (simuladorActual)
                    {
                        case SimuladorEditor.AssettoCorsa:
                            // ExportarAssettoCorsa1Click returns a display string, not a bare
                            // path. The skin folder is therefore rebuilt here with the same
                            // sanitising regex it applies, and the two rules must match or
                            // Directory.Exists finds nothing to copy.
                            rutaExportada = ExportarAssettoCorsa1Click(cocheSeleccionado!, texturaFinal, nombreSkin, piloto.nombre, nombreEquipo, piloto.dorsal);
                            if (!string.IsNullOrEmpty(tempDir))
                            {
                                string skinFolderOrigen = Path.Combine(cocheSeleccionado!.RutaCarpeta, "skins", Regex.Replace(nombreSkin, @"[^a-zA-Z0-9_\-]", "_"));
                                if (Directory.Exists(skinFolderOrigen))
                                {
                                    // Nested under content/cars/<car id>/skins/ so that the ZIP
                                    // reproduces the game's folder tree.
                                    string tempSkinFolderDestino = Path.Combine(tempDir, "content", "cars", cocheSeleccionado!.Id, "skins", Path.GetFileName(skinFolderOrigen));
                                    CopiarDirectorioPack(skinFolderOrigen, tempSkinFolderDestino);
                                }
                            }
                            break;
                        case SimuladorEditor.ACC:
                            // This exporter returns a livery folder. The pack copies it under
                            // Customs/Liveries, keyed by the folder's own name.
                            rutaExportada = EditorSkinsJuegos.ExportarACC(rutaJuego, cocheSeleccionado!, texturaFinal, nombreSkin, nombreEquipo, piloto.dorsal, "decals.png", "Brillo");
                            if (!string.IsNullOrEmpty(tempDir) && Directory.Exists(rutaExportada))
                            {
                                string carName = Path.GetFileName(rutaExportada);
                                CopiarDirectorioPack(rutaExportada, Path.Combine(tempDir, "Customs", "Liveries", carName));
                                // The car JSON is looked for two levels above the livery folder,
                                // in a sibling Cars directory. When present, it is copied into
                                // Customs/Cars so the pack carries the livery and its car file
                                // together.
                                string carOriginalJson = Path.Combine(Directory.GetParent(rutaExportada)!.Parent!.FullName, "Cars", carName + ".json");
                                if (File.Exists(carOriginalJson))
                                {
                                    string tempCarsDir = Path.Combine(tempDir, "Customs", "Cars");
                                    Directory.CreateDirectory(tempCarsDir);
                                    File.Copy(carOriginalJson, Path.Combine(tempCarsDir, carName + ".json"), true);
                                }
                            }
                            break;
                        case SimuladorEditor.AssettoCorsaRally:
                            rutaExportada = EditorSkinsJuegos.ExportarACR(rutaJuego, cocheSeleccionado!, texturaFinal, nombreSkin, false, true, "Brillo", "Blanco");
                            if (!string.IsNullOrEmpty(tempDir) && Directory.Exists(rutaExportada))
                            {
                                // Grouped under the car id, then under the exported folder's own
                                // name.
                                CopiarDirectorioPack(rutaExportada, Path.Combine(tempDir, cocheSeleccionado!.Id, Path.GetFileName(rutaExportada)));
                            }
                            break;
                        case SimuladorEditor.rFactor2:
                            // Built from the current layers. A null result is passed to the
                            // exporter unchanged.
                            BitmapSource? texturaPBR = GenerarMapaPBRDesdeCapas();
                            rutaExportada = EditorSkinsJuegos.ExportarRF2(rutaJuego, cocheSeleccionado!, texturaFinal, nombreSkin, texturaPBR);
                            if (!string.IsNullOrEmpty(tempDir) && File.Exists(rutaExportada))
                            {
                                File.Copy(rutaExportada, Path.Combine(tempDir, Path.GetFileName(rutaExportada)), true);
                            }
                            break;
                        case SimuladorEditor.AMS2:
                            // Each driver gets a sequential livery number starting at 51: the
                            // first driver gets "51", the third "53".
                            rutaExportada = EditorSkinsJuegos.ExportarAMS2(rutaJuego, cocheSeleccionado!, texturaFinal, nombreSkin, (50 + iter + 1).ToString());
                            if (!string.IsNullOrEmpty(tempDir) && File.Exists(rutaExportada))
                            {
                                File.Copy(rutaExportada, Path.Combine(tempDir, Path.GetFileName(rutaExportada)), true);
                            }
                            break;
                        case SimuladorEditor.LeMansUltimate:
                            // Falls back to the current region map when the layers yield no PBR
                            // map.
                            BitmapSource? mapPBR = GenerarMapaPBRDesdeCapas() ?? regionMapActual;
                            rutaExportada = EditorSkinsJuegos.ExportarLMU(rutaJuego, cocheSeleccionado!, texturaFinal, nombreSkin, mapPBR);
                            if (!string.IsNullOrEmpty(tempDir) && File.Exists(rutaExportada))
                            {
                                // Stored in the ZIP as the skin name plus ".tga", whatever file
                                // name the exporter produced.
                                File.Copy(rutaExportada, Path.Combine(tempDir, nombreSkin + ".tga"), true);
                            }
                            break;
                        case SimuladorEditor.iRacing:
                            // Keyed by the driver's number rather than the skin name, with "car_"
                            // passed as the prefix.
                            rutaExportada = EditorSkinsJuegos.ExportarIRacing(rutaJuego, cocheSeleccionado!, texturaFinal, piloto.dorsal, "car_");
                            if (!string.IsNullOrEmpty(tempDir) && File.Exists(rutaExportada))
                            {
                                File.Copy(rutaExportada, Path.Combine(tempDir, Path.GetFileName(rutaExportada)), true);
                            }
                            break;
                    }
                }

                if (!string.IsNullOrEmpty(rutaZipDestino) && !string.IsNullOrEmpty(tempDir))
                {
                    // ZipFile.CreateFromDirectory throws when the destination already exists. A
                    // file picked for overwrite in the save dialog is therefore deleted first.
                    if (File.Exists(rutaZipDestino)) File.Delete(rutaZipDestino);
                    // Archive entries are relative to tempDir, so the archive's top level holds
                    // the per-simulator layouts built above.
                    System.IO.Compression.ZipFile.CreateFromDirectory(tempDir, rutaZipDestino);
                }

                string zipInfo = !string.IsNullOrEmpty(rutaZipDestino) ? "\n📦 ZIP: " + rutaZipDestino : "";
                TxtEstado.Text = $"👥 {L("Pack de Equipo generado", "Team Pack generated", "Pack Équipe généré", "Pack Team generato", "Team-Pack erstellt")}: {n} skins";
                MessageBox.Show(L($"¡Pack de Equipo completado!\n\nSe han exportado {n} skins para {nombreSim}.{zipInfo}", $"Team Pack completed!\n\nExported {n} skins for {nombreSim}.{zipInfo}", $"Pack Équipe terminé !\n\n{n} skins exportés pour {nombreSim}.{zipInfo}", $"Pack Team completato!\n\nEsportate {n} skin per {nombreSim}.{zipInfo}", $"Team-Pack abgeschlossen!\n\n{n} Skins für {nombreSim} exportiert.{zipInfo}"), "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // An exception thrown inside the loop ends the batch at that driver. Skins already
                // exported stay on disk, and the ZIP step is skipped.
                MessageBox.Show(ex.Message, "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Restaurar imágenes originales para que el editor quede como el usuario lo dejó antes del lote.
                if (capaDorsalSel != null) capaDorsalSel.Imagen = imgDorsalOriginal;
                if (capaPilotoSel != null) capaPilotoSel.Imagen = imgPilotoOriginal;
                if (capaAccentoSel != null) capaAccentoSel.Imagen = imgAccentoOriginal;
                // Imagen was replaced directly on the model objects, so the visible layer elements
                // are rebuilt from the restored images.
                ReconstruirVisualesCapas();
                if (!string.IsNullOrEmpty(tempDir) && Directory.Exists(tempDir))
                {
                    // Cleanup errors are ignored so that a locked temp file cannot raise a second
                    // error after the result is shown.
                    try { Directory.Delete(tempDir, true); } catch { }
                }
                // Runs after success and after failure, so the wait cursor set before the try is
                // always cleared.
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Recursive copy: it creates the destination, overwrites files with the same name, then
        /// descends into each subfolder. Files already in the destination that are absent from the
        /// source are left in place.
        /// </summary>
        private static void CopiarDirectorioPack(string origen, string destino)
        {
            Directory.CreateDirectory(destino);
            foreach (string file in Directory.GetFiles(origen))
            {
                File.Copy(file, Path.Combine(destino, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(origen))
            {
                CopiarDirectorioPack(dir, Path.Combine(destino, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// Writes one Assetto Corsa skin folder inside the car's folder: companion files from a
        /// guide skin, the texture, ui_skin.json, a thumbnail and a preview. It returns
        /// "&lt;folder&gt; (&lt;texture file&gt; + preview.jpg)".
        /// </summary>
        private string ExportarAssettoCorsa1Click(CocheSimuladorInfo coche, BitmapSource texturaFinal, string nombreSkin, string piloto, string equipo, string dorsal)
        {
            // A name that is empty after trimming also comes out empty from the regex, and falls
            // back to FENSAVEX_Custom_Skin.
            string skinLimpio = Regex.Replace(nombreSkin.Trim(), @"[^a-zA-Z0-9_\-]", "_");
            if (string.IsNullOrWhiteSpace(skinLimpio)) skinLimpio = "FENSAVEX_Custom_Skin";

            string carpetaSkinDestino = Path.Combine(coche.RutaCarpeta, "skins", skinLimpio);
            Directory.CreateDirectory(carpetaSkinDestino);

            // Texture file name priority: the current KN5 piece's texture name, then the file name
            // of the loaded base texture, then body.dds.
            string texturaFile = !string.IsNullOrWhiteSpace(piezaKN5Actual?.NombreTextura) ? piezaKN5Actual.NombreTextura : (!string.IsNullOrWhiteSpace(rutaTexturaBaseActual) ? Path.GetFileName(rutaTexturaBaseActual) : "body.dds");

            SkinGuiaItem? itemGuia = ComboGuiaSkin.SelectedItem as SkinGuiaItem;
            // A selected guide skin supplies companion files unless it is the KN5 base entry.
            // Without one, the folder of the base texture is used.
            string? carpetaOrigenGuia = (itemGuia != null && !itemGuia.EsBaseKN5) ? itemGuia.RutaCarpetaSkin : null;

            if (string.IsNullOrWhiteSpace(carpetaOrigenGuia) && !string.IsNullOrWhiteSpace(rutaTexturaBaseActual))
            {
                carpetaOrigenGuia = Path.GetDirectoryName(rutaTexturaBaseActual);
            }

            if (!string.IsNullOrWhiteSpace(carpetaOrigenGuia) && Directory.Exists(carpetaOrigenGuia))
            {
                foreach (string archivoGuia in Directory.GetFiles(carpetaOrigenGuia!))
                {
                    string nombreArchivo = Path.GetFileName(archivoGuia);
                    // Copies every guide file except those this method writes itself, so the
                    // guide's own texture, metadata, thumbnail and previews are not carried over.
                    // Individual copy failures are ignored.
                    if (!nombreArchivo.Equals(texturaFile, StringComparison.OrdinalIgnoreCase) &&
                        !nombreArchivo.Equals("ui_skin.json", StringComparison.OrdinalIgnoreCase) &&
                        !nombreArchivo.Equals("livery.png", StringComparison.OrdinalIgnoreCase) &&
                        !nombreArchivo.Equals("preview.jpg", StringComparison.OrdinalIgnoreCase) &&
                        !nombreArchivo.Equals("preview.png", StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Copy(archivoGuia, Path.Combine(carpetaSkinDestino, nombreArchivo), true); } catch { }
                    }
                }
            }

            string rutaArchivoDestino = Path.Combine(carpetaSkinDestino, texturaFile);
            // The format follows the target file's extension: .png is saved as PNG and any other
            // extension as DDS.
            if (Path.GetExtension(rutaArchivoDestino).Equals(".png", StringComparison.OrdinalIgnoreCase))
            {
                ProcesadorVinilos.GuardarComoPNG(texturaFinal, rutaArchivoDestino);
            }
            else
            {
                ProcesadorVinilos.GuardarComoDDS(texturaFinal, rutaArchivoDestino, true);
            }

            // Serialised with the property names exactly as written. Country is always "ESP",
            // while the other fields are trimmed inputs.
            var uiMetadata = new { skinname = nombreSkin.Trim(), drivername = piloto.Trim(), country = "ESP", team = equipo.Trim(), number = dorsal.Trim() };
            File.WriteAllText(Path.Combine(carpetaSkinDestino, "ui_skin.json"), System.Text.Json.JsonSerializer.Serialize(uiMetadata, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));

            // Scales the square LIENZO_SIZE render down to a 128 x 128 thumbnail.
            BitmapSource liveryThumb = new TransformedBitmap(texturaFinal, new ScaleTransform(128.0 / LIENZO_SIZE, 128.0 / LIENZO_SIZE));
            ProcesadorVinilos.GuardarComoPNG(liveryThumb, Path.Combine(carpetaSkinDestino, "livery.png"));

            string previewPath = Path.Combine(carpetaSkinDestino, "preview.jpg");
            // The preview combines the current KN5 result and piece with the new texture.
            EditorSkins3D.GenerarPreviewJpg(resultadoKN5Actual, piezaKN5Actual, texturaFinal, previewPath);

            return carpetaSkinDestino + " (" + texturaFile + " + preview.jpg)";
        }

        /// <summary>
        /// Flattens the composition onto one square canvas in a fixed order. First the base image
        /// or a dark fill, then the tint and painted bitmap inside the cutout mask, then the vinyl
        /// layers, then the top details masked again.
        /// </summary>
        private BitmapSource RenderizarComposicionFinal2048()
        {
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext dc = drawingVisual.RenderOpen())
            {
                Rect lienzoRect = new Rect(0, 0, LIENZO_SIZE, LIENZO_SIZE);

                BitmapSource? baseExport = imagenBaseOriginalExport ?? ImagenBaseCoche.Source as BitmapSource;
                if (baseExport != null)
                {
                    // imagenBaseOriginalExport takes precedence over whatever ImagenBaseCoche is
                    // currently showing.
                    dc.DrawImage(baseExport, lienzoRect);
                }
                else
                {
                    dc.DrawRectangle(BrushHex("#111827"), null, lienzoRect);
                }

                // The mask is used only when it exists, reports itself valid and has an opacity
                // image. Otherwise everything is drawn unclipped.
                bool tieneMascaraRecorte = mascaraFondoActual != null && mascaraFondoActual.TieneMascaraValida && mascaraFondoActual.MascaraOpacidad != null;
                if (tieneMascaraRecorte)
                {
                    dc.PushOpacityMask(new ImageBrush(mascaraFondoActual!.MascaraOpacidad!) { Stretch = Stretch.Fill });
                }

                // A tint at or below 0.001 opacity is not drawn at all.
                if (tinteOpacidadActual > 0.001)
                {
                    SolidColorBrush brushTinte = new SolidColorBrush(tinteColorActual) { Opacity = tinteOpacidadActual };
                    dc.DrawRectangle(brushTinte, null, lienzoRect);
                }

                dc.DrawImage(motorPintura.Bitmap, lienzoRect);

                if (tieneMascaraRecorte)
                {
                    // Matches the push above, so the vinyl layers that follow are not clipped by
                    // the mask.
                    dc.Pop();
                }

                // Iterates from the end, so capas[0] is drawn last and appears on top.
                for (int i = capas.Count - 1; i >= 0; i--)
                {
                    CapaVinilo capa = capas[i];
                    if (capa.Visible && capa.Imagen != null)
                    {
                        // The transform works about the layer centre: move the centre to the
                        // origin, scale (a negative factor flips), skew, rotate, then move back. A
                        // layer with X = 100 and Width = 200 has cx = 200.
                        double cx = capa.X + capa.Width / 2.0;
                        double cy = capa.Y + capa.Height / 2.0;
                        TransformGroup tg = new TransformGroup();
                        tg.Children.Add(new TranslateTransform(-cx, -cy));
                        tg.Children.Add(new ScaleTransform(capa.Escala * (capa.VoltearH ? -1 : 1), capa.Escala * (capa.VoltearV ? -1 : 1)));
                        tg.Children.Add(new SkewTransform(capa.Inclinacion, 0));
                        tg.Children.Add(new RotateTransform(capa.Rotacion));
                        tg.Children.Add(new TranslateTransform(cx, cy));
                        // Opacity is pushed before the transform, and the two Pops below remove
                        // them in reverse order.
                        dc.PushOpacity(capa.Opacidad);
                        dc.PushTransform(tg);
                        dc.DrawImage(capa.Imagen, new Rect(capa.X, capa.Y, capa.Width, capa.Height));
                        dc.Pop();
                        dc.Pop();
                    }
                }

                if (detallesSuperiorActual != null)
                {
                    if (tieneMascaraRecorte)
                    {
                        dc.PushOpacityMask(new ImageBrush(mascaraFondoActual!.MascaraOpacidad!) { Stretch = Stretch.Fill });
                    }

                    dc.DrawImage(detallesSuperiorActual, lienzoRect);

                    if (tieneMascaraRecorte)
                    {
                        dc.Pop();
                    }
                }
            }

            // At 96 DPI one device-independent unit is one pixel, so the output is exactly
            // LIENZO_SIZE pixels square. Freeze makes the bitmap immutable and usable from other
            // threads.
            RenderTargetBitmap rtb = new RenderTargetBitmap(LIENZO_SIZE, LIENZO_SIZE, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(drawingVisual);
            rtb.Freeze();
            return rtb;
        }

        private Window CrearDialogoOscuro(string titulo, double ancho, double alto)
        {
            // The window is owned by this editor and cannot be resized. The caller adds content
            // and shows it modally.
            Window w = new Window { Title = titulo, Width = ancho, Height = alto, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, Background = BrushHex("#162032"), Owner = this };
            return w;
        }

        private TextBox CrearCampoTexto(Panel contenedor, string etiqueta, string valorInicial)
        {
            // Appends the label and then the box to the container, so fields stack in call order.
            contenedor.Children.Add(new TextBlock { Text = etiqueta, Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 4, 0, 3) });
            TextBox txt = new TextBox { Text = valorInicial, Height = 30, Background = BrushHex("#0F172A"), Foreground = Brushes.White, BorderBrush = BrushHex("#334155"), VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(8, 0, 8, 0), Margin = new Thickness(0, 0, 0, 4) };
            contenedor.Children.Add(txt);
            return txt;
        }

        private static SolidColorBrush BrushHex(string hex)
        {
            // Parses through ColorConverter, so an invalid string throws. Here it is called only
            // with fixed literals.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        }

        private static string BitmapABase64Png(BitmapSource? bmp)
        {
            // A null bitmap yields an empty string instead of an exception.
            if (bmp == null) return "";
            PngBitmapEncoder enc = new PngBitmapEncoder();
            // Encodes a single PNG frame in memory and returns plain Base64, without a data-URI
            // prefix.
            enc.Frames.Add(BitmapFrame.Create(bmp));
            using (MemoryStream ms = new MemoryStream())
            {
                enc.Save(ms);
                return Convert.ToBase64String(ms.ToArray());
            }
        }
    }
}
