/*
 * Sets the editor window's texts in five languages, builds the grid of clickable colour swatches,
 * and decides whether the selected saved livery can be deleted. AplicarTraducciones writes labels,
 * buttons and combo items through five-argument L calls (Spanish, English, French, Italian, German
 * order) or T keys, then calls AplicarAyudasToolTip for the longer hover help. ConstruirPaleta72
 * turns each hex string from PaletaProColores.Colores72 into a button that passes its colour to
 * EstablecerColorActivo. EsSkinEliminable holds the deletion rules, and
 * ActualizarEstadoBotonEliminarSkin shows its answer on the delete button by enabling or dimming
 * it and switching its tooltip.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Shape = System.Windows.Shapes.Shape;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using Path = System.IO.Path;

namespace DashboardSimRacing
{
    public partial class VentanaEditorSkins : Window
    {
        /// <summary>
        /// Relabels the window's controls in one pass; the argument order in each L call is
        /// Spanish, English, French, Italian, German, so a new language string must go in the
        /// matching slot of every call.
        /// </summary>
        private void AplicarTraducciones()
        {
            // The same five-slot call, given language codes instead of text, supplies the code
            // stored in EditorSkinsJuegos.IdiomaActual; it is written before any control text.
            EditorSkinsJuegos.IdiomaActual = L("es", "en", "fr", "it", "de");

            Title = T("TITULO_VENTANA");
            LblJuego.Text = T("JUEGO:");
            BtnRutaJuego.Content = T("CARPETA_JUEGO");
            LblCoche.Text = T("COCHE:");
            LblPiezaKN5.Text = L("PIEZA 3D:", "3D PART:", "PIÈCE 3D :", "PARTE 3D:", "3D-TEIL:");
            LblBaseSkin.Text = T("TEXTURA_BASE:");
            BtnCargarUV.Content = L("Cargar UV...", "Load UV...", "Charger UV...", "Carica UV...", "UV laden...");

            // Icons are joined outside the translated text, so they stay the same in every
            // language and translators only handle the words.
            BtnDeshacer.Content = "↩ " + T("DESHACER");
            BtnRehacer.Content = "↪ " + T("REHACER");
            BtnAbrirProyecto.Content = "📂 " + T("ABRIR_PROYECTO");
            BtnGuardarProyecto.Content = "💾 " + T("GUARDAR_PROYECTO");
            BtnImportarSkin.Content = "📥 " + L("Importar Skin", "Import Skin", "Importer Skin", "Importa Skin", "Skin importieren");
            BtnImportarSkin.ToolTip = L("Importar skin descargada (.ZIP o carpeta) en 1 clic", "Import downloaded skin (.ZIP or folder) in 1 click", "Importer un skin téléchargé (.ZIP ou dossier) en 1 clic", "Importa una skin scaricata (.ZIP o cartella) in 1 clic", "Heruntergeladenen Skin (.ZIP oder Ordner) mit 1 Klick importieren");
            BtnVista3D.Content = "🚗 " + L("Vista 3D", "3D Preview", "Vue 3D", "Vista 3D", "3D-Ansicht");
            // Controls with a null check are skipped when the field is null; the others are
            // written without a check.
            if (BtnAyudaEditor != null) BtnAyudaEditor.Content = "❓ " + L("Ayuda", "Help", "Aide", "Guida", "Hilfe");
            if (BtnPackEquipo != null) BtnPackEquipo.Content = "👥 " + L("Pack Equipo", "Team Pack", "Pack Équipe", "Pack Team", "Team-Pack");
            BtnExportar.Content = "🚀 " + T("EXPORTAR_1CLICK");
            BtnSalir.Content = T("SALIR");

            HdrHerramientas.Text = T("SEC_HERRAMIENTAS");
            BtnHerrMover.Content = "✥ " + L("Mover Capa", "Move Layer", "Déplacer", "Sposta", "Bewegen");
            BtnHerrSelRect.Content = "⬚ " + L("Selec. Zona", "Select Area", "Sélect. Zone", "Selez. Area", "Auswahl");
            BtnHerrPincel.Content = "✏ " + L("Pincel", "Brush", "Pinceau", "Pennello", "Pinsel");
            BtnHerrAerografo.Content = "💨 " + L("Aerógrafo", "Airbrush", "Aérographe", "Aerografo", "Airbrush");
            BtnHerrGoma.Content = "⌫ " + L("Goma", "Eraser", "Gomme", "Gomma", "Radierer");
            BtnHerrBote.Content = "🪣 " + L("Relleno", "Fill Bucket", "Remplir", "Riempi", "Füllen");
            BtnHerrCuentagotas.Content = "💧 " + L("Cuentagotas", "Eyedropper", "Pipette", "Contagocce", "Pipette");
            BtnHerrLinea.Content = "╱ " + L("Línea", "Line", "Ligne", "Linea", "Linie");
            BtnHerrRect.Content = "▭ " + L("Rectángulo", "Rectangle", "Rectangle", "Rettangolo", "Rechteck");
            BtnHerrCirculo.Content = "◯ " + L("Círculo", "Circle", "Cercle", "Cerchio", "Kreis");

            HdrSeleccion.Text = T("SEC_SELECCION");
            BtnSelCopiar.Content = T("BTN_COPIAR_SEL");
            BtnSelCortar.Content = T("BTN_CORTAR_SEL");
            BtnSelBorrar.Content = T("BTN_BORRAR_SEL");
            BtnSelPegar.Content = T("BTN_PEGAR_SEL");
            BtnSelLimpiar.Content = T("BTN_DESELECCIONAR");

            HdrAjustesHerr.Text = T("SEC_AJUSTES_HERR");
            LblTamano.Text = T("TAMANO:");
            LblOpacidadHerr.Text = T("OPACIDAD:");
            LblTolerancia.Text = T("TOLERANCIA:");
            ChkRellenarFormas.Content = L("Rellenar formas", "Fill shapes", "Remplir formes", "Riempi forme", "Formen füllen");
            
            // The arrow in the label appears in all five variants, so only the side abbreviations
            // differ per language.
            if (ChkSimetriaVivo != null) ChkSimetriaVivo.Content = "🪞 " + L("Simetría en vivo (Izq ↔ Der)", "Live Symmetry (Left ↔ Right)", "Symétrie en direct (G ↔ D)", "Simmetria dal vivo (Sin ↔ Des)", "Live-Symmetrie (Links ↔ Rechts)");

            BtnLimpiarPintura.Content = T("LIMPIAR_PINTURA");

            HdrColor.Text = T("SEC_COLOR");
            LblPaletaPro.Text = T("PALETA_PRO");
            LblColorActivo.Text = T("COLOR_ACTIVO:");
            BtnTenirCarroceria.Content = T("APLICAR_PINTURA_BASE");
            if (BtnExtraerPaleta != null) BtnExtraerPaleta.Content = "🎨 " + L("Extraer Paleta de Foto", "Extract Palette from Photo", "Extraire Palette (Photo)", "Estrai Palette da Foto", "Farbpalette aus Foto");
            BtnBaseOriginal.Content = T("QUITAR_TINTE_BASE");

            HdrGT7.Text = T("SEC_GT7");
            BtnAnadirTexto.Content = T("BTN_ANADIR_TEXTO");
            BtnAnadirDorsal.Content = T("BTN_ANADIR_DORSAL");
            if (BtnPegatinaPiloto != null) BtnPegatinaPiloto.Content = "🏁 " + L("Pegatina Piloto", "Driver Sticker", "Sticker Pilote", "Adesivo Pilota", "Fahrer-Aufkleber");
            BtnBibliotecaRacing.Content = T("BTN_BIBLIOTECA_RACING");
            BtnSkinAleatoria.Content = "🎲 " + L("Skin Aleatoria", "Random Livery", "Livrée Aléatoire", "Livrea Casuale", "Zufalls-Skin");
            BtnSkinAleatoria.ToolTip = L("Generador inteligente de skins con proyección 3D y tus logos", "Smart livery generator with 3D projection and your logos", "Générateur intelligent de livrées avec projection 3D et vos logos", "Generatore intelligente di livree con proiezione 3D e i tuoi loghi", "Intelligenter Lackierungs-Generator mit 3D-Projektion und deinen Logos");
            BtnTallerVinilos.Content = T("BTN_TALLER_VINILOS");
            if (BtnTexturaProcedural != null) BtnTexturaProcedural.Content = "▦ " + L("Texturas Procedurales", "Procedural Textures", "Textures Procédurales", "Texture Procedurali", "Prozedurale Texturen");

            HdrCapas.Text = T("SEC_CAPAS");
            BtnCapaSubir.Content = T("CAPA_SUBIR");
            BtnCapaBajar.Content = T("CAPA_BAJAR");
            BtnCapaDuplicar.Content = T("CAPA_DUPLICAR");
            BtnCapaEliminar.Content = T("CAPA_ELIMINAR");

            HdrPropiedadesCapa.Text = T("SEC_PROPIEDADES_CAPA");
            LblEscala.Text = T("ESCALA:");
            LblRotacion.Text = T("ROTACION:");
            LblInclinacion.Text = T("INCLINACION:");
            LblOpacidadCapa.Text = T("OPACIDAD:");
            if (LblAcabadoCapa != null) LblAcabadoCapa.Text = L("Material (PBR):", "Material (PBR):", "Matériau (PBR) :", "Materiale (PBR):", "Material (PBR):");
            // Items are relabelled by position, so the combo's item order must stay gloss, satin,
            // matte, metallic, chrome, carbon fiber; with fewer than six items the whole block is
            // skipped and no item is relabelled.
            if (ComboAcabadoCapa != null && ComboAcabadoCapa.Items.Count >= 6)
            {
                ((ComboBoxItem)ComboAcabadoCapa.Items[0]).Content = L("Brillo (Por defecto)", "Gloss (Default)", "Brillant (Défaut)", "Lucido (Predefinito)", "Glanz (Standard)");
                ((ComboBoxItem)ComboAcabadoCapa.Items[1]).Content = L("Satinado", "Satin", "Satiné", "Satinato", "Satin");
                ((ComboBoxItem)ComboAcabadoCapa.Items[2]).Content = L("Mate", "Matte", "Mat", "Opaco", "Matt");
                ((ComboBoxItem)ComboAcabadoCapa.Items[3]).Content = L("Metálico", "Metallic", "Métallisé", "Metallizzato", "Metallic");
                ((ComboBoxItem)ComboAcabadoCapa.Items[4]).Content = L("Cromo", "Chrome", "Chrome", "Cromo", "Chrom");
                ((ComboBoxItem)ComboAcabadoCapa.Items[5]).Content = L("Fibra de Carbono", "Carbon Fiber", "Fibre de Carbone", "Fibra di Carbonio", "Carbonfaser");
            }
            BtnVoltearH.Content = T("VOLTEAR_H");
            BtnVoltearV.Content = T("VOLTEAR_V");
            BtnClonarSimetria.Content = T("CLONAR_SIMETRIA");
            BtnColorCapa.Content = T("APLICAR_COLOR_CAPA");
            if (BtnAutoContraste != null) BtnAutoContraste.Content = "⚡ " + L("Auto-Contraste (1-Click)", "Auto-Contrast (1-Click)", "Auto-Contraste (1-Clic)", "Auto-Contrasto (1-Click)", "Auto-Kontrast (1-Klick)");

            BtnGuiaBlanco.Content = L("Pintar en Lienzo Blanco", "Paint on Blank Canvas", "Peindre sur Toile Blanche", "Dipingi su Tela Bianca", "Auf weißer Leinwand malen");
            BtnGuiaCargar.Content = "📂 " + L("Cargar Plantilla (.ZIP / .PSD / .PNG / .TGA / .DDS)", "Load Template (.ZIP / .PSD / .PNG / .TGA / .DDS)", "Charger Modèle (.ZIP / .PSD / .PNG / .TGA / .DDS)", "Carica Modello (.ZIP / .PSD / .PNG / .TGA / .DDS)", "Vorlage laden (.ZIP / .PSD / .PNG / .TGA / .DDS)");
            BtnCentrarVista.Content = L("Ajustar", "Fit View", "Ajuster", "Adatta", "Anpassen");
            
            ChkSiluetaUV.Content = L("Silueta UV", "UV Wireframe", "Silhouette UV", "Sagoma UV", "UV-Gitter");
            ChkMostrarRejilla.Content = T("REJILLA");
            LblFondoLienzo.Text = L("Fondo:", "Bg:", "Fond :", "Sfondo:", "Hintergr.:");
            // Positional relabelling again: items 0 to 3 must be dark, gray, white and green; with
            // fewer than four items none are touched.
            if (ComboFondoLienzo.Items.Count >= 4) 
            { 
                ((ComboBoxItem)ComboFondoLienzo.Items[0]).Content = L("Oscuro", "Dark", "Sombre", "Scuro", "Dunkel"); 
                ((ComboBoxItem)ComboFondoLienzo.Items[1]).Content = L("Gris", "Gray", "Gris", "Grigio", "Grau"); 
                ((ComboBoxItem)ComboFondoLienzo.Items[2]).Content = L("Blanco", "White", "Blanc", "Bianco", "Weiß"); 
                ((ComboBoxItem)ComboFondoLienzo.Items[3]).Content = L("Verde", "Green", "Vert", "Verde", "Grün"); 
            }

            // Each variant keeps the same three segments separated by "|", and the Ctrl/Strg
            // shortcut names are localised only in German.
            TxtAtajos.Text = L("Clic Izq: Herramienta  |  Clic Der / Rueda / Espacio+Izq: Arrastrar  |  Rueda: Zoom  |  Ctrl+Z / Ctrl+Y", 
                               "Left Click: Tool  |  Right / Wheel / Space+Left: Pan  |  Wheel: Zoom  |  Ctrl+Z / Ctrl+Y", 
                               "Clic G: Outil  |  Clic D / Molette / Espace+G: Déplacer  |  Molette: Zoom  |  Ctrl+Z / Ctrl+Y", 
                               "Clic Sin: Strumento  |  Clic Des / Rotella / Spazio+Sin: Trascina  |  Rotella: Zoom  |  Ctrl+Z / Ctrl+Y", 
                               "Linksklick: Werkzeug  |  Rechts / Rad / Leertaste+Links: Verschieben  |  Rad: Zoom  |  Strg+Z / Strg+Y");

            // The status bar is reset to its ready text whenever translations are applied.
            TxtEstado.Text = T("ESTADO_LISTO");

            // UV wireframe colour items are matched by index: cyan, white, yellow, black; the
            // block is skipped when fewer than four items exist.
            if (ComboColorUV.Items.Count >= 4)
            {
                ((ComboBoxItem)ComboColorUV.Items[0]).Content = L("Cian", "Cyan", "Cyan", "Ciano", "Cyan");
                ((ComboBoxItem)ComboColorUV.Items[1]).Content = L("Blanco", "White", "Blanc", "Bianco", "Weiß");
                ((ComboBoxItem)ComboColorUV.Items[2]).Content = L("Amarillo", "Yellow", "Jaune", "Giallo", "Gelb");
                ((ComboBoxItem)ComboColorUV.Items[3]).Content = L("Negro", "Black", "Noir", "Nero", "Schwarz");
            }

            // Tooltips are set last, after all button contents have their translated text.
            AplicarAyudasToolTip();
        }

        /// <summary>
        /// Gives selected controls longer translated help texts with a custom show delay and
        /// duration.
        /// </summary>
        private void AplicarAyudasToolTip()
        {
            // Local helper so each tooltip gets the same timing; a null element is ignored, so
            // optional controls need no check at the call site.
            void SetTip(FrameworkElement el, string texto)
            {
                if (el == null) return;
                el.ToolTip = texto;
                // 300 ms before the tip opens and 15000 ms (15 s) before it closes, instead of the
                // WPF default of 5 s, so the longer two-sentence tips stay visible.
                System.Windows.Controls.ToolTipService.SetInitialShowDelay(el, 300);
                System.Windows.Controls.ToolTipService.SetShowDuration(el, 15000);
            }

            // The "\n" in each variant splits the tip into a description line and a tip line.
            SetTip(ChkSimetriaVivo, L("Dibuja en espejo automáticamente mientras pintas.\nTruco: mantén pulsado ALT + Clic izquierdo en el lienzo para mover la línea guía cian al centro de cualquier pieza.",
                "Mirrors your brush strokes in real time.\nTip: hold ALT + Left Click on the canvas to move the cyan guide line to the center of any car panel.",
                "Dessine en miroir en temps réel.\nAstuce : maintenez ALT + Clic gauche sur la toile pour déplacer la ligne guide cyan.",
                "Disegna a specchio in tempo reale.\nSuggerimento: tieni premuto ALT + Clic sinistro sulla tela per spostare la linea guida ciano.",
                "Spiegelt Pinselstriche in Echtzeit.\nTipp: Halte ALT + Linksklick auf der Leinwand, um die cyanfarbene Hilfslinie zu verschieben."));

            SetTip(BtnPegatinaPiloto, L("Crea una pegatina de ventanilla o techo con bandera vectorial, nombre del piloto y grupo sanguíneo (estilos GT3, Rally y F1).",
                "Generates a window/roof driver sticker with vector flag, driver name and blood type (GT3, Rally & F1 styles).",
                "Crée un sticker pilote avec drapeau vectoriel, nom et groupe sanguin (styles GT3, Rallye et F1).",
                "Crea un adesivo pilota con bandiera vettoriale, nome e gruppo sanguigno (stili GT3, Rally e F1).",
                "Erstellt einen Fahrer-Aufkleber mit Vektor-Flagge, Name und Blutgruppe (GT3-, Rallye- & F1-Stil)."));

            SetTip(BtnAnadirDorsal, L("Genera una placa de dorsal de competición lista para colocar en las puertas o el capó.",
                "Generates a racing number plate ready to place on the doors or hood.",
                "Génère une plaque de numéro de course prête à placer sur les portes ou le capot.",
                "Genera una targa numero gara pronta per portiere o cofano.",
                "Erstellt eine Rennstartnummerntafel für Türen oder Motorhaube."));

            SetTip(BtnExtraerPaleta, L("Sube una foto de un coche real, casco o logo para extraer sus 5 colores dominantes y cargarlos con 1 clic.",
                "Upload a photo of a real car, helmet or logo to extract its 5 dominant colors and load them in 1 click.",
                "Importez une photo de voiture, casque ou logo pour extraire ses 5 couleurs dominantes en 1 clic.",
                "Carica una foto di un'auto, casco o logo per estrarre i 5 colori dominanti in 1 clic.",
                "Lade ein Foto von Auto, Helm oder Logo hoch, um die 5 dominanten Farben mit 1 Klick zu extrahieren."));

            SetTip(BtnTenirCarroceria, L("Pinta toda la base de la carrocería con el Color Activo respetando las sombras del mapa UV.",
                "Tints the entire car body base with the Active Color while preserving UV shading.",
                "Teinte toute la base de la carrosserie avec la Couleur Active en conservant les ombres.",
                "Tinge l'intera base della carrozzeria con il Colore Attivo mantenendo le ombre.",
                "Färbt die gesamte Karosseriebasis mit der aktiven Farbe ein und behält Schatten bei."));

            // ComboAcabadoCapa gets its own tip here, while its items were relabelled earlier in
            // AplicarTraducciones.
            SetTip(ComboAcabadoCapa, L("Define el acabado físico (brillo, mate, metálico, cromo o fibra de carbono) solo para la capa seleccionada al exportar.",
                "Sets the physical PBR finish (gloss, matte, metallic, chrome or carbon fiber) for the selected layer on export.",
                "Définit la finition PBR (brillant, mat, métallisé, chrome ou carbone) uniquement pour le calque sélectionné.",
                "Imposta la finitura PBR (lucido, opaco, metallizzato, cromo o carbonio) solo per il livello selezionato.",
                "Legt das PBR-Finish (Glanz, Matt, Metallic, Chrom oder Carbon) nur für die ausgewählte Ebene fest."));

            SetTip(ChkRellenarFormas, L("Si está marcado, los rectángulos y círculos se dibujan rellenos; si no, solo el contorno.",
                "When checked, rectangles and circles are drawn filled; otherwise outline only.",
                "Si coché, les rectangles et cercles sont remplis ; sinon contour uniquement.",
                "Se selezionato, rettangoli e cerchi vengono riempiti; altrimenti solo contorno.",
                "Wenn aktiviert, werden Rechtecke und Kreise gefüllt gezeichnet; sonst nur Umriss."));

            SetTip(BtnLimpiarPintura, L("Borra toda la pintura libre hecha con pincel, aerógrafo o formas (no borra tus capas de logos).",
                "Clears all freehand brush, airbrush and shape strokes (keeps your logo layers intact).",
                "Efface toute la peinture libre (conserve vos calques de logos).",
                "Cancella tutta la pittura a mano libera (mantiene i livelli dei loghi).",
                "Löscht alle Freihand-Pinselstriche und Formen (Logo-Ebenen bleiben erhalten)."));

            // Describes the 3D showroom shortcuts; the quoted button name inside each variant is
            // translated by hand to match that language.
            SetTip(BtnVista3D, L("Abre el showroom 3D en vivo.\nTruco: activa 'Colocar Capa (Clic 3D)' o mantén CTRL + Clic sobre el coche para plantar ahí tu capa seleccionada.",
                "Opens the live 3D showroom.\nTip: enable 'Place Layer (3D Click)' or hold CTRL + Click on the car to drop your selected layer right there.",
                "Ouvre le showroom 3D en direct.\nAstuce : activez 'Placer Calque (Clic 3D)' ou maintenez CTRL + Clic sur la voiture.",
                "Apre lo showroom 3D dal vivo.\nSuggerimento: attiva 'Posiziona Livello (Clic 3D)' o tieni premuto CTRL + Clic sull'auto.",
                "Öffnet den Live-3D-Showroom.\nTipp: Aktiviere 'Ebene platzieren (3D-Klick)' oder halte STRG + Klick auf dem Auto."));

            SetTip(BtnPackEquipo, L("Genera y exporta automáticamente un pack de skins para varios pilotos en 1 clic (+ ZIP listo para ligas).",
                "Automatically generates and exports a multi-driver team skin pack in 1 click (+ league-ready ZIP).",
                "Génère et exporte un pack de skins d'équipe en 1 clic (+ ZIP prêt pour les ligues).",
                "Genera ed esporta un pack di skin per più piloti in 1 clic (+ ZIP pronto per le leghe).",
                "Erstellt und exportiert ein Team-Skin-Pack für mehrere Fahrer mit 1 Klick (+ Liga-ZIP)."));
        }

        /// <summary>
        /// Rebuilds the swatch grid from PaletaProColores.Colores72, one button per hex string.
        /// </summary>
        private void ConstruirPaleta72()
        {
            // Clearing first means a second call replaces the swatches instead of appending
            // another full set.
            GridPaleta72.Children.Clear();
            foreach (string c in PaletaProColores.Colores72)
            {
                // Height is fixed at 19 while width is left to the grid's layout; Tag keeps the
                // hex string for the click handler and ToolTip shows it on hover.
                var b = new Button
                {
                    Height = 19,
                    Margin = new Thickness(1),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(c)),
                    BorderBrush = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                    BorderThickness = new Thickness(0.8),
                    Cursor = Cursors.Hand,
                    Tag = c,
                    ToolTip = c
                };
                // The handler reads the colour back from the sender's Tag and parses it again on
                // each click, so the swatch's Tag is the single source of its colour.
                b.Click += (s, e) =>
                {
                    if (s is Button btn && btn.Tag is string hex)
                        EstablecerColorActivo((Color)ColorConverter.ConvertFromString(hex));
                };
                GridPaleta72.Children.Add(b);
            }
        }

        /// <summary>
        /// Closes the window with no extra checks.
        /// </summary>
        private void BtnSalir_Click(object sender, RoutedEventArgs e) => Close();
        /// <summary>
        /// Returns true only when the selected livery is a user-saved one; rutaObjetivo then holds
        /// the skin folder (ACTools) or the skin file path, and on every false return it is "".
        /// </summary>
        private bool EsSkinEliminable(SkinGuiaItem? item, CocheSimuladorInfo? coche, out string rutaObjetivo)
        {
            // Set before any check because an out parameter must be assigned on every return path,
            // so the early false returns all leave it empty.
            rutaObjetivo = "";
            // A null selection or any of the four template or base flags marks the item as
            // protected, whatever simulator is active.
            if (item == null || item.EsBaseKN5 || item.EsLienzoBlancoSim || item.EsPlantillaCache || item.EsPlantillaVentanasACR)
                return false;

            // For ACTools a livery is a folder: an existing RutaCarpetaSkin alone decides, and the
            // emoji and LiveryTemplates checks below do not apply to this branch.
            if (simuladorActual == SimuladorEditor.AssettoCorsa)
            {
                if (!string.IsNullOrWhiteSpace(item.RutaCarpetaSkin) && Directory.Exists(item.RutaCarpetaSkin))
                {
                    rutaObjetivo = item.RutaCarpetaSkin;
                    return true;
                }
                return false;
            }

            // Items whose name starts with "📐" are refused; "?? \"\"" turns a null name into an
            // empty string so StartsWith does not throw, and Ordinal compares the emoji's exact
            // code units.
            if ((item.Nombre ?? "").StartsWith("📐", StringComparison.Ordinal))
                return false;

            // The file must exist now; a stale path from an earlier listing yields false rather
            // than a delete target.
            if (string.IsNullOrWhiteSpace(item.RutaArchivoDirecto) || !File.Exists(item.RutaArchivoDirecto))
                return false;

            // GetFullPath resolves relative parts and "..", so "skins\..\a.png" and the absolute
            // form of "a.png" compare equal in the checks below.
            string ruta = Path.GetFullPath(item.RutaArchivoDirecto);
            // A substring match anywhere in the full path, ignoring case, so
            // "D:\Sim\liverytemplates\car\base.png" is protected as well.
            if (ruta.IndexOf("LiveryTemplates", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
            // With no car selected, coche?. gives null, both template comparisons are skipped, and
            // a file that passed the earlier checks is deletable.
            if (!string.IsNullOrWhiteSpace(coche?.RutaPlantillaOficial) &&
                ruta.Equals(Path.GetFullPath(coche.RutaPlantillaOficial), StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.IsNullOrWhiteSpace(coche?.RutaPlantillaVentanas) &&
                ruta.Equals(Path.GetFullPath(coche.RutaPlantillaVentanas), StringComparison.OrdinalIgnoreCase))
                return false;

            // The path passed back is the original RutaArchivoDirecto, not the normalised one used
            // for the comparisons.
            rutaObjetivo = item.RutaArchivoDirecto;
            return true;
        }

        /// <summary>
        /// Syncs the delete button with the current game and car selections through
        /// EsSkinEliminable.
        /// </summary>
        private void ActualizarEstadoBotonEliminarSkin()
        {
            // Returns without doing anything when the button field is null.
            if (BtnEliminarSkin == null) return;
            // "as" yields null when nothing is selected or the item is of another type; a null
            // item makes EsSkinEliminable return false, while a null car only skips the template
            // comparisons.
            var item = ComboGuiaSkin.SelectedItem as SkinGuiaItem;
            var coche = ComboCoche.SelectedItem as CocheSimuladorInfo;
            // Only the decision is needed here, so the target path is discarded.
            bool permitido = EsSkinEliminable(item, coche, out _);

            BtnEliminarSkin.IsEnabled = permitido;
            // Besides disabling, the button is dimmed to 35% opacity so the protected state is
            // visible.
            BtnEliminarSkin.Opacity = permitido ? 1.0 : 0.35;
            // When refused, the tooltip tells the user to pick a saved livery in the base skin
            // list and notes that official templates are protected.
            BtnEliminarSkin.ToolTip = permitido
                ? L("Eliminar el diseño seleccionado del simulador", "Delete selected livery from the simulator", "Supprimer la livrée sélectionnée du simulateur", "Elimina la livrea selezionata dal simulatore", "Ausgewählte Lackierung aus dem Simulator löschen")
                : L("Selecciona un diseño guardado en 'SKIN BASE' para poder eliminarlo (las plantillas oficiales están protegidas)", "Select a saved livery in 'BASE SKIN' to delete it (official templates are protected)", "Sélectionnez une livrée dans 'SKIN BASE' pour la supprimer (les modèles officiels sont protégés)", "Seleziona una livrea in 'SKIN BASE' per eliminarla (i modelli ufficiali sono protetti)", "Wähle eine Lackierung in 'SKIN BASE' zum Löschen aus (offizielle Vorlagen sind geschützt)");
        }
    }
}
