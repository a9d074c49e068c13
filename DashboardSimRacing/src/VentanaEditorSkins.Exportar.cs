/*
 * Runs a livery export in three stages: it checks the licence, builds a modal dialog whose fields
 * depend on the active simulator, and then acts on the confirmed choices. The local text boxes,
 * combo boxes and check boxes are created inside the simulator switch and read again only after
 * ShowDialog returns, so each later branch relies on the same switch having created the controls
 * it reads. One composed bitmap is rendered once and then either written to a single file chosen
 * by the user or handed to the simulator-specific exporter. A status line and a message box report
 * the exporter's result text, and any exception becomes a warning box.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace DashboardSimRacing
{
    public partial class VentanaEditorSkins : Window
    {
        private void BtnExportar_Click(object sender, RoutedEventArgs e)
        {
            // Bloquear la exportación si no hay licencia activa
            if (!EditorSkins3D.ExigirLicenciaPro(idiomaActual)) return;

            // A second licence gate that runs after the static check above; both must pass, and
            // either one failing ends the handler before any dialog is built.
            if (!VerificarLicenciaPro()) return;

            // May be null when no car is selected; the Assetto Corsa install path rejects that,
            // and the standalone-file default below depends on it.
            CocheSimuladorInfo cocheSeleccionado = ComboCoche.SelectedItem as CocheSimuladorInfo;
            string nombreSim = ObtenerNombreSimulador(simuladorActual);

            // The Assetto Corsa Rally dialog is given 570 instead of 470 pixels of height because
            // its branch adds two extra combo boxes and a check box.
            Window dlg = CrearDialogoOscuro(T("EXP_TITULO") + " — " + nombreSim, 480, simuladorActual == SimuladorEditor.AssettoCorsaRally ? 570 : 470);

            StackPanel panel = new StackPanel { Margin = new Thickness(16) };
            // Every field starts as null and only the branch for the current simulator assigns
            // some of them; the export code later dereferences only the fields that its own
            // simulator's branch created.
            TextBox txtNombreSkin = null, txtPiloto = null, txtEquipo = null, txtDorsal = null, txtIrCustomerId = null, txtAmsLiverySlot = null;
            // cbAccFile is reused as the target-file selector for ACC, iRacing and AC Rally, and
            // cbAccPaintType serves both ACC and AC Rally, so their meaning depends on
            // simuladorActual.
            System.Windows.Controls.ComboBox cbAccFile = null, cbAccPaintType = null, cbAcrRimColor = null;
            CheckBox chkAcrStickers = null;

            // Campos específicos dependiendo del simulador seleccionado
            switch (simuladorActual)
            {
                case SimuladorEditor.AssettoCorsa:
                    // Each field is pre-filled with an example value, so confirming the dialog
                    // without typing still exports with those values.
                    txtNombreSkin = CrearCampoTexto(panel, T("EXP_NOMBRE_SKIN"), "FENSAVEX_Custom_47");
                    txtPiloto = CrearCampoTexto(panel, T("EXP_PILOTO"), "Alex");
                    txtEquipo = CrearCampoTexto(panel, T("EXP_EQUIPO"), "FENSAVEX Racing Team");
                    txtDorsal = CrearCampoTexto(panel, T("EXP_DORSAL"), "47");
                    break;

                case SimuladorEditor.ACC:
                    txtNombreSkin = CrearCampoTexto(panel, T("EXP_NOMBRE_SKIN"), "FENSAVEX_ACC_47");
                    txtEquipo = CrearCampoTexto(panel, T("EXP_EQUIPO"), "FENSAVEX Racing Team");
                    txtDorsal = CrearCampoTexto(panel, T("EXP_DORSAL"), "47");

                    panel.Children.Add(new TextBlock { Text = L("Archivo destino en ACC:", "ACC target file:", "Fichier cible ACC :", "File destino ACC:", "ACC Zieldatei:"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 4, 0, 3) });
                    cbAccFile = new System.Windows.Controls.ComboBox { Height = 30, Background = BrushHex("#E2E8F0"), Foreground = BrushHex("#0F172A"), Margin = new Thickness(0, 0, 0, 4) };
                    // The selected item's full display string, including the text in brackets, is
                    // what gets passed to the ACC exporter later, so changing these labels changes
                    // that argument.
                    cbAccFile.Items.Add("decals.png (Carrocería / Diseño principal)");
                    cbAccFile.Items.Add("sponsors.png (Capa de patrocinadores)");
                    cbAccFile.SelectedIndex = 0;
                    panel.Children.Add(cbAccFile);

                    panel.Children.Add(new TextBlock { Text = L("Acabado de pintura (PBR):", "Paint finish (PBR):", "Finition peinture :", "Finitura vernice:", "Lack-Finish:"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 4, 0, 3) });
                    cbAccPaintType = new System.Windows.Controls.ComboBox { Height = 30, Background = BrushHex("#E2E8F0"), Foreground = BrushHex("#0F172A"), Margin = new Thickness(0, 0, 0, 4) };
                    // These finish names are sent as plain strings through
                    // SelectedItem.ToString(), so their spelling has to match whatever the
                    // exporter compares against.
                    foreach (var t in new[] { "Brillo", "Satinado", "Mate", "Metálico", "Cromo" })
                        cbAccPaintType.Items.Add(t);
                    cbAccPaintType.SelectedIndex = 0;
                    panel.Children.Add(cbAccPaintType);
                    break;

                case SimuladorEditor.iRacing:
                    // Pre-filled from the saved configuration when an ID exists, otherwise from a
                    // sample number; the value typed here is written back to the configuration on
                    // export.
                    txtIrCustomerId = CrearCampoTexto(panel, L("Tu iRacing Customer ID (número de cuenta):", "Your iRacing Customer ID:", "Votre Customer ID iRacing :", "Tuo Customer ID iRacing:", "Deine iRacing Customer ID:"), configSimuladores.IRacingCustomerId ?? "123456");

                    panel.Children.Add(new TextBlock { Text = L("Tipo de archivo .TGA:", ".TGA file type:", "Type de fichier .TGA :", "Tipo file .TGA:", ".TGA Dateityp:"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 4, 0, 3) });
                    // There is no skin name box for iRacing, so the standalone-file name falls
                    // back to the car id or to the fixed default.
                    cbAccFile = new System.Windows.Controls.ComboBox { Height = 30, Background = BrushHex("#E2E8F0"), Foreground = BrushHex("#0F172A"), Margin = new Thickness(0, 0, 0, 4) };
                    cbAccFile.Items.Add("car_<ID>.tga (Pintura principal)");
                    cbAccFile.Items.Add("car_num_<ID>.tga (Pintura con dorsal custom)");
                    cbAccFile.Items.Add("car_decal_<ID>.tga (Calcas / Sponsors)");
                    cbAccFile.SelectedIndex = 0;
                    panel.Children.Add(cbAccFile);
                    break;

                case SimuladorEditor.AMS2:
                    txtNombreSkin = CrearCampoTexto(panel, T("EXP_NOMBRE_SKIN"), "FENSAVEX_AMS2_47");
                    // The slot is read as raw text and handed on without parsing, so whatever is
                    // typed here reaches the AMS2 exporter as-is.
                    txtAmsLiverySlot = CrearCampoTexto(panel, L("Número de Slot Livery (ID en XML, ej. 51):", "Livery Slot ID (XML, e.g. 51):", "Numéro de Slot Livery (ex. 51) :", "Numero Slot Livery (es. 51):", "Livery Slot-ID (z.B. 51):"), "51");
                    break;

                case SimuladorEditor.LeMansUltimate:
                    txtNombreSkin = CrearCampoTexto(panel, T("EXP_NOMBRE_SKIN"), "FENSAVEX_LMU_47");
                    panel.Children.Add(new TextBlock { Text = L("Se guardará como customskin.tga dentro de UserData\\Liveries (sobrescribe la librea activa del Showroom).", "Will be saved as customskin.tga inside UserData\\Liveries (overwrites the active Showroom livery).", "Enregistré en customskin.tga dans UserData\\Liveries (remplace la livrée active du Showroom).", "Salvato come customskin.tga in UserData\\Liveries (sostituisce la livrea attiva dello Showroom).", "Wird als customskin.tga in UserData\\Liveries gespeichert (überschreibt die aktive Showroom-Lackierung)."), Foreground = BrushHex("#94A3B8"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 4) });
                    break;

                case SimuladorEditor.rFactor2:
                    txtNombreSkin = CrearCampoTexto(panel, L("Nombre del skin (se añadirá 'alt_' automáticamente):", "Skin name ('alt_' prefix added automatically):", "Nom du skin ('alt_' ajouté automatiquement) :", "Nome skin (prefisso 'alt_' automatico):", "Skin-Name ('alt_' automatisch):"), "alt_FENSAVEX47");
                    break;

                case SimuladorEditor.AssettoCorsaRally:
                    txtNombreSkin = CrearCampoTexto(panel, T("EXP_NOMBRE_SKIN"), "FENSAVEX_Rally_47");

                    panel.Children.Add(new TextBlock { Text = L("Archivo destino en AC Rally:", "AC Rally target file:", "Fichier cible AC Rally :", "File destino AC Rally:", "AC Rally Zieldatei:"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 4, 0, 3) });
                    cbAccFile = new System.Windows.Controls.ComboBox { Height = 30, Background = BrushHex("#E2E8F0"), Foreground = BrushHex("#0F172A"), Margin = new Thickness(0, 0, 0, 4) };
                    cbAccFile.Items.Add("body_livery_albedo.dds (Carrocería)");
                    cbAccFile.Items.Add("window_livery_albedo.dds (Cristales / Visera)");

                    // Pre-selects the window texture when the chosen guide is flagged as a window
                    // template, or when the current base texture path contains "window" in any
                    // letter case. For example, a base path ending in "window_livery_albedo.dds"
                    // selects index 1 even if no guide is selected.
                    bool esVentanas = (ComboGuiaSkin.SelectedItem as SkinGuiaItem)?.EsPlantillaVentanasACR == true || rutaTexturaBaseActual.IndexOf("window", StringComparison.OrdinalIgnoreCase) >= 0;
                    cbAccFile.SelectedIndex = esVentanas ? 1 : 0;
                    panel.Children.Add(cbAccFile);

                    panel.Children.Add(new TextBlock { Text = L("Acabado de pintura (BaseCoat):", "Paint finish (BaseCoat):", "Finition peinture :", "Finitura vernice:", "Lack-Finish:"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 4, 0, 3) });
                    cbAccPaintType = new System.Windows.Controls.ComboBox { Height = 30, Background = BrushHex("#E2E8F0"), Foreground = BrushHex("#0F172A"), Margin = new Thickness(0, 0, 0, 4) };
                    foreach (var t in new[] { "Brillo", "Satinado", "Mate", "Metálico", "Cromo" }) cbAccPaintType.Items.Add(t);
                    cbAccPaintType.SelectedIndex = 0;
                    panel.Children.Add(cbAccPaintType);

                    panel.Children.Add(new TextBlock { Text = L("Color de llantas (RimParams):", "Rim color (RimParams):", "Couleur jantes :", "Colore cerchi:", "Felgenfarbe:"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 4, 0, 3) });
                    cbAcrRimColor = new System.Windows.Controls.ComboBox { Height = 30, Background = BrushHex("#E2E8F0"), Foreground = BrushHex("#0F172A"), Margin = new Thickness(0, 0, 0, 4) };
                    foreach (var t in new[] { "Blanco", "Negro", "Antracita", "Plata", "Dorado" }) cbAcrRimColor.Items.Add(t);
                    cbAcrRimColor.SelectedIndex = 0;
                    panel.Children.Add(cbAcrRimColor);

                    // Starts checked; later only an explicit unchecked state turns stickers off.
                    chkAcrStickers = new CheckBox { Content = L("Mostrar dorsales y pegatinas del rally (UseStickers)", "Show in-game rally plates & stickers (UseStickers)", "Afficher plaques et stickers du jeu (UseStickers)", "Mostra adesivi e numeri ufficiali (UseStickers)", "Offizielle Rallye-Aufkleber anzeigen (UseStickers)"), IsChecked = true, Foreground = Brushes.White, Margin = new Thickness(0, 8, 0, 4) };
                    panel.Children.Add(chkAcrStickers);
                    break;
            }

            // Checkbox común para exportar solo como archivo local
            CheckBox chkSoloArchivo = new CheckBox {
                Content = L("Exportar solo como archivo (.dds / .png / .tga) en mi PC", "Export as standalone file (.dds / .png / .tga)", "Exporter en fichier seul (.dds / .png / .tga)", "Esporta solo file (.dds / .png / .tga)", "Nur als Datei exportieren (.dds / .png / .tga)"),
                IsChecked = (cocheSeleccionado == null && simuladorActual != SimuladorEditor.ACC && simuladorActual != SimuladorEditor.iRacing),
                Foreground = Brushes.White,
                Margin = new Thickness(0, 12, 0, 14)
            };
            // Defaults to checked only when no car is selected and the simulator is neither ACC
            // nor iRacing. For example, AMS2 without a car starts checked, while ACC without a car
            // starts unchecked and goes to the install path.
            panel.Children.Add(chkSoloArchivo);

            Button btnFab = new Button
            {
                Content = "🚀 " + T("EXPORTAR_1CLICK"),
                Height = 36,
                Background = BrushHex("#10B981"),
                Foreground = BrushHex("#0F172A"),
                FontWeight = FontWeights.Bold,
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand
            };
            // Only this button yields a true result; closing the window any other way leaves the
            // result not true, and the handler returns at the check below.
            btnFab.Click += (s, ev) =>
            {
                dlg.DialogResult = true;
                dlg.Close();
            };
            panel.Children.Add(btnFab);

            dlg.Content = panel;

            // Blocks until the dialog closes; the controls keep their values afterwards, which
            // lets the code below read them.
            bool? dialogResult = dlg.ShowDialog();
            if (dialogResult != true) return;

            // The wait cursor covers the rendering and the export; the finally block clears it on
            // every exit, including the early return from the file branch.
            Mouse.OverrideCursor = Cursors.Wait;
            try
            {
                // Rendered once before the branch, so the saved file and the installed skin come
                // from the same bitmap.
                BitmapSource composicionFinal = RenderizarComposicionFinal2048();

                // Determinar si se exporta solo archivo local, o se empaqueta directamente en el simulador
                bool exportarSoloArchivo = chkSoloArchivo.IsChecked == true;
                // Stays empty if simuladorActual matches none of the cases below, and it is then
                // shown as an empty result.
                string textoResultado = "";

                if (exportarSoloArchivo)
                {
                    // The cursor is reset so the save dialog shows a normal pointer, then set to
                    // wait again only if the user confirms a path.
                    Mouse.OverrideCursor = null;
                    // The fallback chain replaces only null values: it moves on to the car id and
                    // then to "FENSAVEX_Skin" only when the simulator has no skin name field, as for
                    // iRacing, or when no car is selected.
                    string baseFile = txtNombreSkin?.Text?.Trim() ?? cocheSeleccionado?.Id ?? "FENSAVEX_Skin";
                    SaveFileDialog sfd = new SaveFileDialog
                    {
                        Title = T("EXP_TITULO"),
                        Filter = "DirectDraw Surface (*.dds)|*.dds|PNG Image (*.png)|*.png|Targa 24-bit iRacing/LMU (*.tga)|*.tga",
                        FilterIndex = simuladorActual == SimuladorEditor.iRacing || simuladorActual == SimuladorEditor.LeMansUltimate ? 3 : (simuladorActual == SimuladorEditor.ACC ? 2 : 1),
                        FileName = baseFile
                    };
                    if (sfd.ShowDialog() == true)
                    {
                        Mouse.OverrideCursor = Cursors.Wait;
                        // The format follows the extension of the chosen path, not the selected
                        // filter, so a name typed as ".png" under the DDS filter still saves as
                        // PNG.
                        string ext = Path.GetExtension(sfd.FileName).ToLowerInvariant();
                        if (ext == ".png")
                        {
                            ProcesadorVinilos.GuardarComoPNG(composicionFinal, sfd.FileName);
                        }
                        else if (ext == ".tga")
                        {
                            EditorSkinsJuegos.GuardarComoTGA(composicionFinal, sfd.FileName);
                        }
                        else
                        {
                            // Any extension other than .png or .tga, including none, falls through
                            // to DDS.
                            ProcesadorVinilos.GuardarComoDDS(composicionFinal, sfd.FileName, true);
                        }
                        TxtEstado.Text = $"Exportado: {sfd.FileName}";
                    }
                    // Returning here skips the success message box; only the status line reports
                    // the saved path, and cancelling the save dialog leaves even that unchanged.
                    return;
                }

                // Looked up once for the simulator; the Assetto Corsa branch does not use it,
                // while each of the other exporters receives it as the first argument.
                string rutaSimulador = configSimuladores.ObtenerRuta(simuladorActual);

                // Exportación 1-Click directa en el simulador instalado
                switch (simuladorActual)
                {
                    case SimuladorEditor.AssettoCorsa:
                        // Assetto Corsa is the only install path that rejects a missing car up
                        // front; the exception is caught below and its message is shown as a
                        // warning.
                        if (cocheSeleccionado == null) throw new InvalidOperationException(T("ESTADO_SIN_AC"));
                        // The text boxes created in this simulator's dialog branch are read here
                        // by direct dereference.
                        textoResultado = ExportarAssettoCorsa1Click(cocheSeleccionado, composicionFinal, txtNombreSkin.Text, txtPiloto.Text, txtEquipo.Text, txtDorsal.Text);
                        break;

                    case SimuladorEditor.ACC:
                        // The combo selections pass through null-conditional ToString calls, so a
                        // missing combo would arrive as null rather than throwing.
                        textoResultado = EditorSkinsJuegos.ExportarACC(
                            rutaSimulador,
                            cocheSeleccionado, composicionFinal, txtNombreSkin.Text, txtEquipo.Text, txtDorsal.Text,
                            cbAccFile?.SelectedItem?.ToString(), cbAccPaintType?.SelectedItem?.ToString());
                        break;

                    case SimuladorEditor.iRacing:
                        // The trimmed ID is saved to the configuration file before the export
                        // runs, so the next dialog pre-fills it even if the export then fails. The
                        // exporter itself receives the untrimmed text.
                        configSimuladores.IRacingCustomerId = txtIrCustomerId.Text.Trim();
                        EditorSkinsJuegos.GuardarConfig(rutaConfig, configSimuladores);
                        textoResultado = EditorSkinsJuegos.ExportarIRacing(
                            rutaSimulador,
                            cocheSeleccionado, composicionFinal, txtIrCustomerId.Text, cbAccFile?.SelectedItem?.ToString());
                        break;

                    case SimuladorEditor.AMS2:
                        textoResultado = EditorSkinsJuegos.ExportarAMS2(
                            rutaSimulador,
                            cocheSeleccionado, composicionFinal, txtNombreSkin.Text, txtAmsLiverySlot.Text);
                        break;

                        case SimuladorEditor.LeMansUltimate:
                        // When GenerarMapaPBRDesdeCapas returns null, the current region map is
                        // passed instead.
                        textoResultado = EditorSkinsJuegos.ExportarLMU(
                            rutaSimulador,
                            cocheSeleccionado, composicionFinal, txtNombreSkin.Text,
                            GenerarMapaPBRDesdeCapas() ?? regionMapActual);
                        break;

                    case SimuladorEditor.rFactor2:
                        // Unlike the Le Mans Ultimate branch, the generated map is passed here
                        // with no fallback, so a null result reaches the exporter as null.
                        textoResultado = EditorSkinsJuegos.ExportarRF2(
                            rutaSimulador,
                            cocheSeleccionado, composicionFinal, txtNombreSkin.Text, GenerarMapaPBRDesdeCapas());
                        break;

                    case SimuladorEditor.AssettoCorsaRally:
                        // Index 1 is the window texture entry, so any other selection exports the
                        // body livery.
                        bool soloVentanas = cbAccFile != null && cbAccFile.SelectedIndex == 1;
                        textoResultado = EditorSkinsJuegos.ExportarACR(
                            rutaSimulador,
                            cocheSeleccionado, composicionFinal, txtNombreSkin.Text, soloVentanas,
                            chkAcrStickers == null || chkAcrStickers.IsChecked != false,
                            cbAccPaintType?.SelectedItem?.ToString(), cbAcrRimColor?.SelectedItem?.ToString());
                        break;
                }

                // Each case assigns the string before it is read, and the default case makes that
                // hold for any simulator value.
                string textoExito;
                switch (simuladorActual)
                {
                    case SimuladorEditor.AssettoCorsa: textoExito = T("EXP_EXITO"); break;
                    case SimuladorEditor.ACC: textoExito = L("¡Skin exportado correctamente a Assetto Corsa Competizione!\nAbre ACC y selecciona tu diseño personalizado en el garaje.", "Skin exported successfully to Assetto Corsa Competizione!\nOpen ACC and select your custom livery in the garage.", "Livrée exportée avec succès vers Assetto Corsa Competizione !\nOuvrez ACC et sélectionnez votre livrée dans le garage.", "Livrea esportata correttamente in Assetto Corsa Competizione!\nApri ACC e seleziona la tua livrea personalizzata nel garage.", "Skin erfolgreich nach Assetto Corsa Competizione exportiert!\nÖffne ACC und wähle dein benutzerdefiniertes Design in der Garage."); break;
                    case SimuladorEditor.iRacing: textoExito = L("¡Skin exportado correctamente a iRacing!\nAbre iRacing (o pulsa Ctrl+R dentro del simulador) para recargar tu diseño.", "Skin exported successfully to iRacing!\nOpen iRacing (or press Ctrl+R in the sim) to reload your paint.", "Peinture exportée avec succès vers iRacing !\nOuvrez iRacing (ou appuyez sur Ctrl+R) pour recharger votre livrée.", "Livrea esportata correttamente in iRacing!\nApri iRacing (o premi Ctrl+R nel simulatore) per ricaricare il design.", "Skin erfolgreich nach iRacing exportiert!\nÖffne iRacing (oder drücke Strg+R im Simulator), um dein Design neu zu laden."); break;
                    case SimuladorEditor.AMS2: textoExito = L("¡Skin exportado correctamente a Automobilista 2!\nAbre AMS2 y selecciona el slot de livery asignado para ver tu coche pintado.", "Skin exported successfully to Automobilista 2!\nOpen AMS2 and select the assigned livery slot to see your painted car.", "Livrée exportée avec succès vers Automobilista 2 !\nOuvrez AMS2 et sélectionnez l'emplacement attribué pour voir votre voiture.", "Livrea esportata correttamente in Automobilista 2!\nApri AMS2 e seleziona lo slot livrea assegnato per vedere la tua auto.", "Skin erfolgreich nach Automobilista 2 exportiert!\nÖffne AMS2 und wähle den zugewiesenen Livery-Slot aus."); break;
                    case SimuladorEditor.LeMansUltimate: textoExito = L("¡Skin exportado correctamente a Le Mans Ultimate!\nAbre LMU → Editar librea, elige este coche y recarga en el Showroom para verlo en 3D.", "Skin exported successfully to Le Mans Ultimate!\nOpen LMU → Edit Livery, select this car and reload in the Showroom to preview it in 3D.", "Livrée exportée avec succès vers Le Mans Ultimate !\nOuvrez LMU → Modifier la livrée, choisissez cette voiture et rechargez dans le Showroom.", "Livrea esportata correttamente in Le Mans Ultimate!\nApri LMU → Modifica livrea, scegli questa auto e ricarica nello Showroom per vederla in 3D.", "Skin erfolgreich nach Le Mans Ultimate exportiert!\nÖffne LMU → Lackierung bearbeiten, wähle dieses Auto und lade im Showroom neu."); break;
                    case SimuladorEditor.rFactor2: textoExito = L("¡Skin exportado correctamente a rFactor 2!\nAbre rFactor 2 → Personalizar / Tuning y selecciona tu diseño 'alt_'.", "Skin exported successfully to rFactor 2!\nOpen rFactor 2 → Customize / Tuning and select your 'alt_' skin.", "Skin exporté avec succès vers rFactor 2 !\nOuvrez rFactor 2 → Personnaliser et sélectionnez votre skin 'alt_'.", "Skin esportata correttamente in rFactor 2!\nApri rFactor 2 → Personalizza e seleziona la tua livrea 'alt_'.", "Skin erfolgreich nach rFactor 2 exportiert!\nÖffne rFactor 2 → Anpassen und wähle dein 'alt_'-Design."); break;
                    case SimuladorEditor.AssettoCorsaRally: textoExito = L("¡Skin exportado correctamente a Assetto Corsa Rally!\nSi es una librea nueva, cierra y vuelve a abrir el juego para verla. Si ya existía, cambia de librea y vuelve a seleccionarla.", "Skin exported successfully to Assetto Corsa Rally!\nRestart the game if this is a new livery; otherwise switch liveries and back to reload.", "Livrée exportée avec succès vers Assetto Corsa Rally !\nRedémarrez le jeu s'il s'agit d'une nouvelle livrée, sinon changez de livrée puis revenez dessus.", "Livrea esportata correttamente in Assetto Corsa Rally!\nRiavvia il gioco se è una nuova livrea, altrimenti cambia livrea e riselezionala.", "Skin erfolgreich nach Assetto Corsa Rally exportiert!\nStarte das Spiel neu, wenn es eine neue Lackierung ist, oder wechsle kurz die Lackierung."); break;
                    default: textoExito = T("EXP_EXITO"); break;
                }

                // The status line keeps the simulator name with the exporter's own result text,
                // while the box below puts the localized success text first.
                TxtEstado.Text = $"Exportado ({nombreSim}): {textoResultado}";
                MessageBox.Show($"{textoExito}\n\n{textoResultado}", "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any exception from rendering, configuration saving or an exporter ends here;
                // only its message is shown, and the status line keeps its earlier text.
                MessageBox.Show(ex.Message, "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }
    }
}
