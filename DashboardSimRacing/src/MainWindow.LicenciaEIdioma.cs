/*
 * Handles part of the main window: a licence check that sets the Pro flag from a key file in
 * roaming AppData, a machine identifier built from the registry MachineGuid with a name-based
 * fallback, saving the API key text as it is typed, restoring the windowed layout when Enter is
 * pressed in race mode, and switching the interface language. A language switch sets idiomaActual,
 * stores the code in AppData, relabels menus and fixed controls directly, then walks the side
 * panels through TraducirElementoUI. That walker remembers each element's Spanish text in
 * textosOriginalesEs, maps already-translated text back through the two translation tables, and on
 * its first run hooks canvas drops and the simulation timer so later widgets and the AI HUD are
 * translated again.
 */
using Microsoft.Win32;
using System.Xml.Serialization;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using Pfim;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        private void VerificarLicencia()
        {
            // Cleared before the try, so a missing file, a failed validation or any exception from
            // reading or validating leaves the non-Pro state; the empty catch swallows those
            // exceptions.
            esVersionPro = false;
            try
            {
                // The key file is looked up directly in the user's roaming ApplicationData folder,
                // not in a subfolder.
                string rutaLicencia = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "fensavex_licencia.key");
                // The && short-circuits, so the file is read only when it exists; the validation
                // rules belong to VentanaLicencia.
                if (File.Exists(rutaLicencia) && VentanaLicencia.ValidarArchivoLicencia(File.ReadAllText(rutaLicencia)))
                {
                    esVersionPro = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// Returns an identifier for this machine, preferring the Windows MachineGuid registry
        /// value and falling back to machine and user names.
        /// </summary>
        private string ObtenerIDEquipo()
        {
            try
            {
                // OpenSubKey returns null when the key is missing, and the using block disposes
                // the handle on every path out.
                using (RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        object val = key.GetValue("MachineGuid");
                        if (val != null)
                        {
                            // Strips hyphens, upper-cases and keeps the first 12 characters, so a
                            // GUID written as aaaaaaaa-bbbb-... becomes AAAAAAAABBBB. A value
                            // shorter than 12 characters after stripping makes Substring throw,
                            // and the catch then sends control to the fallback.
                            return val.ToString().Replace("-", "").ToUpper().Substring(0, 12);
                        }
                    }
                }
            }
            catch { }
            // Fallback when the registry yields nothing or throws: machine name and user name
            // joined, spaces removed and upper-cased, with no length limit, so its form differs
            // from the 12-character registry ID.
            return (Environment.MachineName + Environment.UserName).Replace(" ", "").ToUpper();
        }

        private void InputApiKey_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Rewrites the file with the trimmed text on each change, so it mirrors the box; the
            // relative name resolves against the process's current directory, and I/O errors are
            // swallowed so typing continues.
            try { File.WriteAllText("apikey_config.txt", InputApiKey.Text.Trim()); } catch { }
        }
        

        // Manejo de teclado global y salida del modo carrera con tecla ENTER
        private void Window_KeyDown(object s, KeyEventArgs e)
        {
            // Space outside a text box forwards to the delete handler with null sender and
            // arguments, so that handler runs without any menu item being involved.
            if (e.Key == Key.Space && !(e.OriginalSource is TextBoxBase))
            {
                MenuContextualEliminar_Click(null, null);
            }
            else if (e.Key == Key.Enter && enModoCarrera)
            {
                // This branch runs only while enModoCarrera is set; the WiFi server is stopped
                // first, before the window leaves full screen.
                servidorWiFi.Detener();
                // Regresar de modo pantalla completa a modo normal
                this.WindowStyle = WindowStyle.SingleBorderWindow;
                // Moving to Normal before setting Left and Top lets the saved position apply to a
                // normal window; estadoOriginal is reapplied afterwards, so a window that was
                // maximized before race mode returns maximized.
                this.WindowState = WindowState.Normal;
                this.ResizeMode = ResizeMode.CanResize;
                this.Left = posicionOriginalIzquierda;
                this.Top = posicionOriginalArriba;
                this.WindowState = estadoOriginal;
                
                // Side and top panels are shown again; each is null-checked, so a missing element
                // does not throw.
                if (PanelIzquierdo != null) PanelIzquierdo.Visibility = Visibility.Visible;
                if (PanelDerecho != null) PanelDerecho.Visibility = Visibility.Visible;
                if (PanelSuperior != null) PanelSuperior.Visibility = Visibility.Visible;
                
                if (PanelCentral != null) { 
                    // PanelCentral goes back to a single cell at column 1, row 1, with both spans
                    // reset to 1.
                    Grid.SetColumn(PanelCentral, 1); 
                    Grid.SetRow(PanelCentral, 1); 
                    Grid.SetColumnSpan(PanelCentral, 1);
                    Grid.SetRowSpan(PanelCentral, 1);
                }
                // Restores a 20-unit margin around the canvas viewbox.
                if (ViewboxLienzo != null) ViewboxLienzo.Margin = new Thickness(20);
                
                // Cleared last, so a further Enter press falls through this branch and does
                // nothing.
                enModoCarrera = false;
            }
        }

        private void MenuIdioma_Click(object sender, RoutedEventArgs e)
        {
            // The menu item's Tag carries the language code; items without a Tag are ignored.
            if (sender is MenuItem mi && mi.Tag != null)
            {
                AplicarIdioma(mi.Tag.ToString());
            }
        }

        private void AplicarIdioma(string lang)
        {
            // Set first because the drop and timer hooks installed by TraducirElementoUI read
            // idiomaActual later, when they fire.
            idiomaActual = lang;
            
            // Guardar el idioma seleccionado de manera persistente en AppData
            try {
                // Stored in a folder under roaming AppData; CreateDirectory does nothing if the
                // folder exists, and any I/O failure is swallowed, so the interface still
                // switches.
                string appData = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "FENSAVEXStudioPro");
                System.IO.Directory.CreateDirectory(appData);
                System.IO.File.WriteAllText(System.IO.Path.Combine(appData, "idioma_config.txt"), lang);
            } catch { }

            // 1. Menú Principal
            switch (lang)
            {
                // Any code other than en, fr, it or de, null included, falls to the Spanish
                // default branch.
                case "en":
                    MenuArchivo.Header = "_File";
                    MenuItemAbrir.Header = "Open Project...";
                    MenuItemGuardar.Header = "Save Project...";
                    MenuItemExportar.Header = "Export to SimHub...";
                    MenuItemSalir.Header = "Exit";
                    MenuEditar.Header = "_Edit";
                    MenuItemCopiar.Header = "Copy";
                    MenuItemPegar.Header = "Paste";
                    MenuItemDuplicar.Header = "Duplicate";
                    MenuItemEliminar.Header = "Delete";
                    MenuAyuda.Header = "_Help";
                    MenuItemGuia.Header = "Quick Guide...";
                    MenuItemAcercaDe.Header = "About FENSAVEX Studio Pro";
                    MenuIdioma.Header = "🌐 _Language";
                    
                    BtnLimpiar.Content = "Clear Canvas";
                    LblRes.Content = "Resolution:";
                    BtnCuadricula.Content = "Toggle Grid";
                    LblVar.Content = "Extra variables:";
                    // Toggle labels are chosen from simActiva and camaraActiva so the text matches
                    // the current state; a running simulation shows the stop text. Only the camera
                    // button and the send label are null-checked.
                    BtnSimulacion.Content = simActiva ? "⏹ STOP SIMULATION" : "▶ TEST DASHBOARD";
                    if (BtnActivarCamara != null) BtnActivarCamara.Content = camaraActiva ? "📷 STOP CAMERA" : "📷 REARVIEW CAMERA";
                    if (LblEnviar != null) LblEnviar.Content = "Send to:";
                    break;
                case "fr":
                    MenuArchivo.Header = "_Fichier";
                    MenuItemAbrir.Header = "Ouvrir le projet...";
                    MenuItemGuardar.Header = "Enregistrer le projet...";
                    MenuItemExportar.Header = "Exporter vers SimHub...";
                    MenuItemSalir.Header = "Quitter";
                    MenuEditar.Header = "_Édition";
                    MenuItemCopiar.Header = "Copier";
                    MenuItemPegar.Header = "Coller";
                    MenuItemDuplicar.Header = "Dupliquer";
                    MenuItemEliminar.Header = "Supprimer";
                    MenuAyuda.Header = "_Aide";
                    MenuItemGuia.Header = "Guide d'utilisation...";
                    MenuItemAcercaDe.Header = "À propos de FENSAVEX Studio Pro";
                    MenuIdioma.Header = "🌐 _Langue";
                    
                    BtnLimpiar.Content = "Effacer la toile";
                    LblRes.Content = "Résolution :";
                    BtnCuadricula.Content = "Afficher la grille";
                    LblVar.Content = "Variables extra :";
                    BtnSimulacion.Content = simActiva ? "⏹ ARRÊTER LA SIMULATION" : "▶ TESTER LE DASHBOARD";
                    if (BtnActivarCamara != null) BtnActivarCamara.Content = camaraActiva ? "📷 ARRÊTER CAMÉRA" : "📷 CAMÉRA RÉTROVISEUR";
                    if (LblEnviar != null) LblEnviar.Content = "Envoyer vers :";
                    break;
                case "it":
                    MenuArchivo.Header = "_File";
                    MenuItemAbrir.Header = "Apri progetto...";
                    MenuItemGuardar.Header = "Salva progetto...";
                    MenuItemExportar.Header = "Esporta in SimHub...";
                    MenuItemSalir.Header = "Esci";
                    MenuEditar.Header = "_Modifica";
                    MenuItemCopiar.Header = "Copia";
                    MenuItemPegar.Header = "Incolla";
                    MenuItemDuplicar.Header = "Duplica";
                    MenuItemEliminar.Header = "Elimina";
                    MenuAyuda.Header = "_Aiuto";
                    MenuItemGuia.Header = "Guida rapida...";
                    MenuItemAcercaDe.Header = "Informazioni su FENSAVEX Studio Pro";
                    MenuIdioma.Header = "🌐 _Lingua";
                    
                    BtnLimpiar.Content = "Pulisci tela";
                    LblRes.Content = "Risoluzione:";
                    BtnCuadricula.Content = "Mostra griglia";
                    LblVar.Content = "Variabili extra:";
                    BtnSimulacion.Content = simActiva ? "⏹ FERMA SIMULAZIONE" : "▶ PROVA DASHBOARD";
                    if (BtnActivarCamara != null) BtnActivarCamara.Content = camaraActiva ? "📷 FERMA TELECAMERA" : "📷 TELECAMERA SPECCHIETTO";
                    if (LblEnviar != null) LblEnviar.Content = "Invia a:";
                    break;
                case "de":
                    MenuArchivo.Header = "_Datei";
                    MenuItemAbrir.Header = "Projekt öffnen...";
                    MenuItemGuardar.Header = "Projekt speichern...";
                    MenuItemExportar.Header = "Nach SimHub exportieren...";
                    MenuItemSalir.Header = "Beenden";
                    MenuEditar.Header = "_Bearbeiten";
                    MenuItemCopiar.Header = "Kopieren";
                    MenuItemPegar.Header = "Einfügen";
                    MenuItemDuplicar.Header = "Duplizieren";
                    MenuItemEliminar.Header = "Löschen";
                    MenuAyuda.Header = "_Hilfe";
                    MenuItemGuia.Header = "Kurzanleitung...";
                    MenuItemAcercaDe.Header = "Über FENSAVEX Studio Pro";
                    MenuIdioma.Header = "🌐 _Sprache";
                    
                    BtnLimpiar.Content = "Leinwand leeren";
                    LblRes.Content = "Auflösung:";
                    BtnCuadricula.Content = "Raster anzeigen";
                    LblVar.Content = "Extra-Variablen:";
                    BtnSimulacion.Content = simActiva ? "⏹ SIMULATION STOPPEN" : "▶ DASHBOARD TESTEN";
                    if (BtnActivarCamara != null) BtnActivarCamara.Content = camaraActiva ? "📷 KAMERA STOPPEN" : "📷 RÜCKSPIEGEL-KAMERA";
                    if (LblEnviar != null) LblEnviar.Content = "Senden an:";
                    break;
                case "es":
                default:
                    MenuArchivo.Header = "_Archivo";
                    MenuItemAbrir.Header = "Abrir Proyecto...";
                    MenuItemGuardar.Header = "Guardar Proyecto...";
                    MenuItemExportar.Header = "Exportar a SimHub...";
                    MenuItemSalir.Header = "Salir";
                    MenuEditar.Header = "_Editar";
                    MenuItemCopiar.Header = "Copiar";
                    MenuItemPegar.Header = "Pegar";
                    MenuItemDuplicar.Header = "Duplicar";
                    MenuItemEliminar.Header = "Eliminar";
                    MenuAyuda.Header = "_Ayuda";
                    MenuItemGuia.Header = "Guía de Edición y Uso";
                    MenuItemAcercaDe.Header = "Acerca de FENSAVEX Studio Pro";
                    MenuIdioma.Header = "🌐 _Idioma / Language";
                    
                    BtnLimpiar.Content = "Limpiar Lienzo";
                    LblRes.Content = "Resolución:";
                    BtnCuadricula.Content = "Ver Cuadrícula";
                    LblVar.Content = "Variables extra:";
                    BtnSimulacion.Content = simActiva ? "⏹ DETENER SIMULACIÓN" : "▶ PROBAR DASHBOARD";
                    if (BtnActivarCamara != null) BtnActivarCamara.Content = camaraActiva ? "📷 DETENER CÁMARA" : "📷 CÁMARA RETROVISOR";
                    if (LblEnviar != null) LblEnviar.Content = "Enviar a:";
                    break;
            }

            // Textos de las opciones de pantalla según el idioma
            string scrn = "Pantalla", primary = "Principal", sec = "Secundaria", tablet = "Tablet / Móvil (WiFi)";
            // Spanish values are set both in the declarations and in the default branch, so an
            // unknown code yields Spanish texts.
            switch (lang) {
                case "en": scrn = "Screen"; primary = "Primary"; sec = "Secondary"; tablet = "Tablet / Mobile (WiFi)"; break;
                case "fr": scrn = "Écran"; primary = "Principal"; sec = "Secondaire"; tablet = "Tablette / Mobile (WiFi)"; break;
                case "it": scrn = "Schermo"; primary = "Principale"; sec = "Secondario"; tablet = "Tablet / Mobile (WiFi)"; break;
                case "de": scrn = "Bildschirm"; primary = "Primär"; sec = "Sekundär"; tablet = "Tablet / Handy (WiFi)"; break;
                case "es":
                default: scrn = "Pantalla"; primary = "Principal"; sec = "Secundaria"; tablet = "Tablet / Móvil (WiFi)"; break;
            }

            // Actualizar ComboPantallas
            if (ComboPantallas != null && ComboPantallas.Items.Count >= 3)
            {
                // The selection is saved and reapplied because replacing an entry in Items can
                // drop it. Entries may be ComboBoxItem objects, whose Content is changed, or plain
                // strings, which are replaced in place; with de, the first entry becomes
                // Bildschirm 1 (Primär). With fewer than three items nothing changes.
                int idx = ComboPantallas.SelectedIndex;
                if (ComboPantallas.Items[0] is ComboBoxItem i0) i0.Content = $"{scrn} 1 ({primary})"; else ComboPantallas.Items[0] = $"{scrn} 1 ({primary})";
                if (ComboPantallas.Items[1] is ComboBoxItem i1) i1.Content = $"{scrn} 2 ({sec})"; else ComboPantallas.Items[1] = $"{scrn} 2 ({sec})";
                if (ComboPantallas.Items[2] is ComboBoxItem i2) i2.Content = $"{tablet}"; else ComboPantallas.Items[2] = $"{tablet}";
                ComboPantallas.SelectedIndex = idx;
            }

            // Realizar traducción profunda de los controles en los paneles laterales (escaneo ultra-profundo de árbol XAML)
            TraducirElementoUI(PanelIzquierdo, lang);
            // Walking PanelDerecho also translates the canvas and the AI HUD, through the check at
            // the end of TraducirElementoUI.
            TraducirElementoUI(PanelDerecho, lang);
        }
        
        /// <summary>
        /// Tells whether on-screen text is a known rendering of a Spanish key: the key itself, or
        /// what ObtenerTextoIdioma returns for en, fr, it or de, compared ignoring case. Null or
        /// empty arguments give false. TraducirElementoUI uses false to detect that a TextBlock was
        /// rewritten by other code.
        /// </summary>
        private bool EsTraduccionConocidaDe(string claveEs, string textoEnPantalla)
        {
            if (string.IsNullOrEmpty(claveEs) || string.IsNullOrEmpty(textoEnPantalla)) return false;
            if (string.Equals(claveEs, textoEnPantalla, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(ObtenerTextoIdioma(claveEs, "en"), textoEnPantalla, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(ObtenerTextoIdioma(claveEs, "fr"), textoEnPantalla, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(ObtenerTextoIdioma(claveEs, "it"), textoEnPantalla, StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(ObtenerTextoIdioma(claveEs, "de"), textoEnPantalla, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
        
        /// <summary>
        /// Maps displayed text back to its Spanish key. Text that is already a key in either table
        /// is returned as is; otherwise the values of tablaTraducciones, then of
        /// tablaTraduccionesInspector, are scanned, and the first case-insensitive match returns
        /// its key. Null or empty input comes back unchanged.
        /// </summary>
        private string RecuperarClaveEspanolSiYaEstabaTraducido(string textoActual)
        {
            if (string.IsNullOrEmpty(textoActual)) return textoActual;
            
            if (tablaTraducciones.ContainsKey(textoActual) || tablaTraduccionesInspector.ContainsKey(textoActual)) return textoActual;
            
            foreach (var kvp in tablaTraducciones)
            {
                for (int i = 0; i < kvp.Value.Length; i++)
                {
                    if (string.Equals(kvp.Value[i], textoActual, StringComparison.OrdinalIgnoreCase))
                    {
                        return kvp.Key;
                    }
                }
            }
            
            // Searched only after the main table finds no match, so for text present in both
            // tables the main table's key wins.
            foreach (var kvp in tablaTraduccionesInspector)
            {
                for (int i = 0; i < kvp.Value.Length; i++)
                {
                    if (string.Equals(kvp.Value[i], textoActual, StringComparison.OrdinalIgnoreCase))
                    {
                        return kvp.Key;
                    }
                }
            }
            
            // Text found in neither table is returned unchanged and is stored as its own key.
            return textoActual;
        }

        /// <summary>
        /// Escanea recursivamente cualquier tipo de contenedor, encabezado y control (Expander, ScrollViewer, Viewbox, Border, Panel, Button, ComboBox, RadioButton, TextBlock, Label).
        /// </summary>
        private void TraducirElementoUI(DependencyObject obj, string lang)
        {
            // A null child, such as empty Content, ends the recursion here.
            if (obj == null) return;
            
            // Instanciar gancho automático de traducción en Lienzo, temporizador de simulación y HUDs dinámicos de la IA
            if (!ganchoTraduccionLienzoActivo && LienzoDashboard != null)
            {
                // The hooks are installed once, on the first call that finds LienzoDashboard. The
                // flag is set before the timer check, so the timer hook is attached only if
                // simTimer exists at that moment.
                ganchoTraduccionLienzoActivo = true;
                
                // 1. Escuchar cuando se suelta un nuevo widget o variable dinámica en el lienzo
                LienzoDashboard.Drop += (s, e) => {
                    // BeginInvoke defers the pass until the current drop handling finishes, so a
                    // widget added by the drop is already in the canvas when it is walked;
                    // idiomaActual is read when the pass runs, so the current language applies.
                    Dispatcher.BeginInvoke(new Action(() => {
                        TraducirElementoUI(LienzoDashboard, idiomaActual);
                        if (ventanaHudIA != null && ventanaHudIA.Content is DependencyObject hudDyn)
                        {
                            TraducirElementoUI(hudDyn, idiomaActual);
                        }
                    }));
                };

                // 2. Reforzar traducción con un reloj de inspección liviano en el timer de telemetría
                if (simTimer != null)
                {
                    simTimer.Tick += (s, e) => {
                        // Skipped for Spanish; otherwise each tick walks the canvas and HUD again,
                        // so text rewritten during simulation is translated once more.
                        if (idiomaActual != "es")
                        {
                            TraducirElementoUI(LienzoDashboard, idiomaActual);
                            if (ventanaHudIA != null && ventanaHudIA.Content is DependencyObject hudDyn)
                            {
                                TraducirElementoUI(hudDyn, idiomaActual);
                            }
                        }
                    };
                }
            }

            // Each element's Spanish key is captured once in textosOriginalesEs, and later calls
            // translate from that key, so switching from en to de never translates from English
            // text. Only string headers change; the content is walked, then the method returns and
            // skips the container checks below.
            if (obj is Expander exp)
            {
                if (exp.Header is string ht)
                {
                    if (!textosOriginalesEs.ContainsKey(exp)) textosOriginalesEs[exp] = RecuperarClaveEspanolSiYaEstabaTraducido(ht.Trim());
                    exp.Header = ObtenerTextoIdioma(textosOriginalesEs[exp], lang);
                }
                
                if (exp.Content is DependencyObject child)
                {
                    TraducirElementoUI(child, lang);
                }
                return;
            }
            else if (obj is Button btn)
            {
                // Only string content is translated; a button with element content is neither
                // translated nor descended into.
                if (btn.Content is string bc)
                {
                    if (!textosOriginalesEs.ContainsKey(btn)) textosOriginalesEs[btn] = RecuperarClaveEspanolSiYaEstabaTraducido(bc.Trim());
                    btn.Content = ObtenerTextoIdioma(textosOriginalesEs[btn], lang);
                }
            }
            else if (obj is RadioButton rb)
            {
                // RadioButton derives from ToggleButton, not Button, so it needs its own branch.
                if (rb.Content is string rc)
                {
                    if (!textosOriginalesEs.ContainsKey(rb)) textosOriginalesEs[rb] = RecuperarClaveEspanolSiYaEstabaTraducido(rc.Trim());
                    rb.Content = ObtenerTextoIdioma(textosOriginalesEs[rb], lang);
                }
            }
            else if (obj is ComboBox cb)
            {
                // Only ComboBoxItem entries with string content change; plain string items are
                // left as they are.
                foreach (var item in cb.Items)
                {
                    if (item is ComboBoxItem cbi && cbi.Content is string sc)
                    {
                        if (!textosOriginalesEs.ContainsKey(cbi)) textosOriginalesEs[cbi] = RecuperarClaveEspanolSiYaEstabaTraducido(sc.Trim());
                        cbi.Content = ObtenerTextoIdioma(textosOriginalesEs[cbi], lang);
                    }
                }
            }
            else if (obj is TextBlock tb)
            {
                if (!string.IsNullOrWhiteSpace(tb.Text))
                {
                    // TextBlocks alone have their stored key checked again on each pass. If the
                    // current text is not a known rendering of that key, other code has rewritten
                    // it, and the key is captured again from the new text. A block showing its
                    // key's en rendering keeps its key.
                    string actual = tb.Text.Trim();
                    if (!textosOriginalesEs.ContainsKey(tb)) {
                        textosOriginalesEs[tb] = RecuperarClaveEspanolSiYaEstabaTraducido(actual);
                    } else if (!EsTraduccionConocidaDe(textosOriginalesEs[tb], actual)) {
                        textosOriginalesEs[tb] = RecuperarClaveEspanolSiYaEstabaTraducido(actual);
                    }
                    string deseada = ObtenerTextoIdioma(textosOriginalesEs[tb], lang);
                    // Assigned only when the text differs, so timer passes cause no redundant Text
                    // updates.
                    if (tb.Text != deseada) tb.Text = deseada;
                }
            }
            else if (obj is Label lbl)
            {
                if (lbl.Content is string lc)
                {
                    // As with buttons, only string content is translated, starting from the key
                    // captured on the first visit.
                    if (!textosOriginalesEs.ContainsKey(lbl)) textosOriginalesEs[lbl] = RecuperarClaveEspanolSiYaEstabaTraducido(lc.Trim());
                    lbl.Content = ObtenerTextoIdioma(textosOriginalesEs[lbl], lang);
                }
            }

            // Only ScrollViewer content, Viewbox and Border children and Panel children are
            // descended into; elements inside other wrappers, such as a plain ContentControl, are
            // not reached.
            if (obj is ScrollViewer sv)
            {
                if (sv.Content is DependencyObject v1)
                {
                    TraducirElementoUI(v1, lang);
                }
            }
            else if (obj is Viewbox vb)
            {
                if (vb.Child is DependencyObject vc)
                {
                    TraducirElementoUI(vc, lang);
                }
            }
            else if (obj is Border bd)
            {
                if (bd.Child is DependencyObject bc)
                {
                    TraducirElementoUI(bc, lang);
                }
            }
            else if (obj is Panel p)
            {
                // Each child is walked in order, so nested panels are covered to any depth.
                foreach (UIElement child in p.Children)
                {
                    TraducirElementoUI(child, lang);
                }
            }
            
            // Reaching PanelDerecho pulls in the canvas and the AI HUD window's content, which lie
            // outside the side panels' trees, so the call from AplicarIdioma covers them too.
            if (obj == PanelDerecho)
            {
                if (LienzoDashboard != null)
                {
                    TraducirElementoUI(LienzoDashboard, lang);
                }
                
                if (ventanaHudIA != null && ventanaHudIA.Content is DependencyObject hudDyn2)
                {
                    TraducirElementoUI(hudDyn2, lang);
                }
            }
        }
    }
}
