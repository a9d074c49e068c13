/*
 * Looks up the display text for a UI key in one of five languages, with Spanish as the fallback. T
 * normalizes the language code and, for any code other than Spanish, reads the key's row from a
 * four-column table indexed by language position. Spanish, unknown codes and keys absent from that
 * table all go to the separate Spanish table. When neither table has the key, the key itself comes
 * back, so a missing entry shows up on screen as its raw name instead of throwing. Both tables
 * compare keys ignoring case, and some values keep "{0}" placeholders and "\n" breaks that T
 * leaves untouched for the caller.
 */
using System;
using System.Collections.Generic;

namespace DashboardSimRacing
{
    /// <summary>
    /// Diccionario de traducciones de la ventana "Editor de Diseños y Pintura de Coches".
    /// Idiomas admitidos: "es","en","fr","it","de".
    /// </summary>
    public static class EditorSkinsIdiomas
    {
        /// <summary>
        /// Devuelve el texto correspondiente a la clave en el idioma indicado.
        /// Cualquier código de idioma que no sea reconocido cae a español (es)
        /// </summary>
        public static string T(string clave, string idioma)
        {
            // A null or empty key returns an empty string before any lookup. This matters because
            // Dictionary.TryGetValue throws ArgumentNullException on a null key, so without this
            // guard a null key would crash instead of falling back.
            if (string.IsNullOrEmpty(clave)) return "";
            // A null or empty language becomes "es". Otherwise the code is lowercased with
            // invariant rules, so "EN" or "De" still match the lowercase switch arms whatever the
            // current culture is. Only exact two-letter codes match: "en-US" becomes "en-us", hits
            // no arm and ends up in the Spanish fallback.
            string cod = string.IsNullOrEmpty(idioma) ? "es" : idioma.ToLowerInvariant();

            // Spanish has no column in the four-column table, so "es" skips this block. A key
            // missing from that table also skips it and goes straight to the Spanish lookup below.
            // Example: T("deshacer", "IT") normalizes to "it", finds the row ignoring case and
            // returns fila[2], "Annulla".
            if (cod != "es" && textos.TryGetValue(clave, out string[] fila))
            {
                // fila[0]=en  fila[1]=fr  fila[2]=it  fila[3]=de
                string trad = cod switch
                {
                    "en" => fila[0],
                    "fr" => fila[1],
                    "it" => fila[2],
                    "de" => fila[3],
                    // cualquier idioma no reconocido
                    _    => textosEs.TryGetValue(clave, out string es) ? es : clave
                };
                // The result here is a translated string for en/fr/it/de. For any other code, for
                // example "pt", it is the Spanish text, or the key itself when the Spanish table
                // lacks it. T does not substitute placeholders, so "ESTADO_CONECTADO" comes back
                // with "{0}" still in it.
                return trad;
            }

            // Reached for "es" and for keys that have no row in the four-column table, whatever
            // the language. When the Spanish table also lacks the key, the key is returned as is.
            // Example: T("NUEVA_CLAVE", "en") returns "NUEVA_CLAVE".
            return textosEs.TryGetValue(clave, out string fallback) ? fallback : clave;
        }

        /// <summary>
        /// Clave -> [en, fr, it, de].
        /// </summary>
        private static readonly Dictionary<string, string[]> textos =
            new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            // ==================== CABECERA PRINCIPAL ====================
            { "TITULO_VENTANA",        new[] {
                "FENSAVEX Studio Pro - Car Livery & Skin Studio",
                "FENSAVEX Studio Pro - Studio de Livrées & Skins",
                "FENSAVEX Studio Pro - Studio Livree e Skin",
                "FENSAVEX Studio Pro - Fahrzeug-Lackierstudio" } },
            { "JUEGO:",                new[] { "GAME:", "JEU :", "GIOCO:", "SPIEL:" } },
            { "CARPETA_JUEGO",         new[] { "Game Folder...", "Dossier Jeu...", "Cartella Gioco...", "Spielordner..." } },
            { "COCHE:",                new[] { "CAR:", "VOITURE :", "AUTO:", "FAHRZEUG:" } },
            { "TEXTURA_BASE:",         new[] { "BASE SKIN:", "SKIN DE BASE :", "SKIN BASE:", "BASIS-SKIN:" } },
            { "CARGAR_UV",             new[] { "Load UV / Image...", "Charger UV / Image...", "Carica UV / Immagine...", "UV / Bild laden..." } },
            { "DESHACER",              new[] { "Undo", "Annuler", "Annulla", "Rückgängig" } },
            { "REHACER",               new[] { "Redo", "Rétablir", "Ripeti", "Wiederholen" } },
            { "ABRIR_PROYECTO",        new[] { "Open .dsrskin", "Ouvrir .dsrskin", "Apri .dsrskin", "Öffnen .dsrskin" } },
            { "GUARDAR_PROYECTO",      new[] { "Save Project", "Enregistrer", "Salva Progetto", "Projekt speichern" } },
            { "EXPORTAR_1CLICK",       new[] { "EXPORT TO GAME", "EXPORTER AU JEU", "ESPORTA NEL GIOCO", "INS SPIEL EXPORTIEREN" } },
            { "SALIR",                 new[] { "✕ EXIT", "✕ QUITTER", "✕ ESCI", "✕ BEENDEN" } },

            // ==================== BARRA VERTICAL IZQUIERDA ====================
            { "SEC_HERRAMIENTAS",      new[] { "STUDIO TOOLS", "OUTILS STUDIO", "STRUMENTI STUDIO", "STUDIO-WERKZEUGE" } },
            { "HERR_SELECCIONAR_CAPA", new[] { "Move / Transform Layer", "Déplacer / Transformer", "Sposta / Trasforma", "Ebene bewegen" } },
            { "HERR_SELECCION_RECT",   new[] { "Select Area (Copy/Cut/Del)", "Sélection Zone (Copier/Suppr)", "Selezione Area (Copia/Elim.)", "Bereich wählen (Kop./Entf.)" } },
            { "HERR_PINCEL",           new[] { "Brush / Pencil", "Pinceau / Crayon", "Pennello / Matita", "Pinsel / Stift" } },
            { "HERR_AEROGRAFO",        new[] { "Airbrush (Soft)", "Aérographe (Doux)", "Aerografo (Morbido)", "Airbrush (Weich)" } },
            { "HERR_GOMA",             new[] { "Eraser", "Gomme", "Gomma", "Radiergummi" } },
            { "HERR_BOTE",             new[] { "Paint Bucket (Fill)", "Pot de peinture", "Secchiello (Riempi)", "Füllwerkzeug" } },
            { "HERR_CUENTAGOTAS",      new[] { "Eyedropper (Pick Color)", "Pipette (Couleur)", "Contagocce (Colore)", "Pipette (Farbe)" } },
            { "HERR_LINEA",            new[] { "Line / Racing Stripe", "Ligne / Bande Racing", "Linea / Striscia Racing", "Linie / Rennstreifen" } },
            { "HERR_RECTANGULO",       new[] { "Rectangle", "Rectangle", "Rettangolo", "Rechteck" } },
            { "HERR_CIRCULO",          new[] { "Circle / Ellipse", "Cercle / Ellipse", "Cerchio / Ellisse", "Kreis / Ellipse" } },
            { "SEC_SELECCION",         new[] { "AREA SELECTION", "SÉLECTION DE ZONE", "SELEZIONE AREA", "BEREICHSAUSWAHL" } },
            { "BTN_COPIAR_SEL",        new[] { "Copy", "Copier", "Copia", "Kopieren" } },
            { "BTN_CORTAR_SEL",        new[] { "Cut", "Couper", "Taglia", "Ausschneiden" } },
            { "BTN_PEGAR_SEL",         new[] { "Paste as Layer", "Coller en calque", "Incolla livello", "Als Ebene einfügen" } },
            { "BTN_BORRAR_SEL",        new[] { "Erase Area", "Effacer zone", "Cancella area", "Bereich löschen" } },
            { "BTN_DESELECCIONAR",     new[] { "Clear Sel.", "Désélect.", "Deselez.", "Aufheben" } },
            { "SEC_AJUSTES_HERR",      new[] { "BRUSH & TOOL SETTINGS", "RÉGLAGES OUTIL", "IMPOSTAZIONI STRUMENTO", "WERKZEUG-OPTIONEN" } },
            { "TAMANO:",               new[] { "Size:", "Taille :", "Dimensione:", "Größe:" } },
            { "OPACIDAD:",             new[] { "Opacity:", "Opacité :", "Opacità:", "Deckkraft:" } },
            { "TOLERANCIA:",           new[] { "Fill Tolerance:", "Tolérance :", "Tolleranza:", "Toleranz:" } },
            { "LIMPIAR_PINTURA",       new[] { "Clear Freehand Paint", "Effacer peinture libre", "Pulisci pittura libera", "Freihand leeren" } },
            { "SEC_COLOR",             new[] { "COLOR STUDIO", "STUDIO COULEUR", "STUDIO COLORE", "FARB-STUDIO" } },
            { "PALETA_PRO",            new[] { "Extended Palette (72 Colors)", "Palette Étendue (72 Couleurs)", "Palette Estesa (72 Colori)", "Erweiterte Palette (72 Farben)" } },
            { "COLOR_ACTIVO:",         new[] { "Active Color (HEX):", "Couleur active (HEX) :", "Colore attivo (HEX):", "Aktive Farbe (HEX):" } },
            { "APLICAR_PINTURA_BASE",  new[] { "Tint Full Body", "Peindre carrosserie", "Vernicia carrozzeria", "Karosserie färben" } },
            { "QUITAR_TINTE_BASE",     new[] { "Original Base (Clean)", "Base d'origine", "Base originale", "Original-Basis" } },
            { "SEC_GT7",               new[] { "DECALS, NUMBERS & TEXT", "VINYLES, NUMÉROS & TEXTE", "ADESIVI, NUMERI E TESTO", "DECALS, NUMMERN & TEXT" } },
            { "BTN_ANADIR_TEXTO",      new[] { "+ Text / Driver Name", "+ Texte / Nom Pilote", "+ Testo / Nome Pilota", "+ Text / Fahrername" } },
            { "BTN_ANADIR_DORSAL",     new[] { "+ Race Number Plate", "+ Plaque Numéro", "+ Tabella Numero Gara", "+ Startnummerntafel" } },
            { "BTN_BIBLIOTECA_RACING", new[] { "★ Racing Decal Library", "★ Bibliothèque Racing", "★ Libreria Adesivi Racing", "★ Racing-Decal-Bibliothek" } },
            { "BTN_TALLER_VINILOS",    new[] { "✂ Custom Vinyl Workshop", "✂ Atelier Vinyles Perso", "✂ Officina Adesivi Pers.", "✂ Vinyl-Werkstatt (Freistellen)" } },
            { "SEC_CAPAS",             new[] { "DESIGN LAYERS", "CALQUES DU DESIGN", "LIVELLI DEL DESIGN", "DESIGN-EBENEN" } },
            { "CAPA_SUBIR",            new[] { "▲ Up", "▲ Haut", "▲ Su", "▲ Hoch" } },
            { "CAPA_BAJAR",            new[] { "▼ Down", "▼ Bas", "▼ Giù", "▼ Runter" } },
            { "CAPA_DUPLICAR",         new[] { "Duplicate", "Dupliquer", "Duplica", "Duplizieren" } },
            { "CAPA_ELIMINAR",         new[] { "Delete", "Supprimer", "Elimina", "Löschen" } },
            { "SEC_PROPIEDADES_CAPA",  new[] { "SELECTED LAYER", "CALQUE SÉLECTIONNÉ", "LIVELLO SELEZIONATO", "GEWÄHLTE EBENE" } },
            { "ROTACION:",             new[] { "Rotation:", "Rotation :", "Rotazione:", "Drehung:" } },
            { "ESCALA:",               new[] { "Scale:", "Échelle :", "Scala:", "Skalierung:" } },
            { "INCLINACION:",          new[] { "Skew (Slant):", "Inclinaison :", "Inclinazione:", "Neigung (Skew):" } },
            { "VOLTEAR_H",             new[] { "Flip H ↔", "Miroir H ↔", "Rifletti O ↔", "Spiegeln H ↔" } },
            { "VOLTEAR_V",             new[] { "Flip V ↕", "Miroir V ↕", "Rifletti V ↕", "Spiegeln V ↕" } },
            { "CLONAR_SIMETRIA",       new[] { "Mirror Clone (L ↔ R)", "Cloner Symétrie (G ↔ D)", "Clona Simmetria (S ↔ D)", "Symmetrie-Klon (L ↔ R)" } },
            { "APLICAR_COLOR_CAPA",    new[] { "Apply Active Color to Layer", "Appliquer couleur au calque", "Applica colore al livello", "Farbe auf Ebene anwenden" } },
            { "AJUSTAR_PANTALLA",      new[] { "Fit to Screen", "Ajuster à l'écran", "Adatta allo schermo", "An Bildschirm anpassen" } },
            { "REJILLA",               new[] { "Grid", "Grille", "Griglia", "Raster" } },
            { "ATASCO_CONTROLES",      new[] {
                "Left Click: Active Tool  |  Right/Middle Drag: Pan  |  Wheel: Center Zoom  |  Ctrl+Z / Ctrl+Y: Undo/Redo",
                "Clic gauche : Outil  |  Clic droit : Déplacer  |  Molette : Zoom centré  |  Ctrl+Z / Ctrl+Y",
                "Clic sinistro: Strumento  |  Clic destro: Sposta  |  Rotella: Zoom centrale  |  Ctrl+Z / Ctrl+Y",
                "Linksklick: Werkzeug  |  Rechtsklick: Verschieben  |  Mausrad: Zentral-Zoom  |  Strg+Z / Strg+Y" } },

            // ==================== TALLER DE VINILOS ====================
            { "TALLER_TITULO",         new[] { "FENSAVEX Custom Vinyl Workshop", "Atelier Vinyles Personnalisés FENSAVEX", "Officina Adesivi Personalizzati FENSAVEX", "FENSAVEX Eigene-Vinyl-Werkstatt" } },
            { "TALLER_IMPORTAR",       new[] { "Import Image (PNG/JPG)", "Importer Image (PNG/JPG)", "Importa Immagine (PNG/JPG)", "Bild importieren (PNG/JPG)" } },
            { "TALLER_QUITAFONDOS",    new[] { "Magic Wand: Click background to remove", "Baguette magique : Cliquez sur le fond à effacer", "Bacchetta magica: Clicca sullo sfondo da rimuovere", "Zauberstab: Hintergrund zum Entfernen anklicken" } },
            { "TALLER_TOLERANCIA",     new[] { "Removal Tolerance:", "Tolérance d'effacement :", "Tolleranza rimozione:", "Entfernungs-Toleranz:" } },
            { "TALLER_TENIR",          new[] { "Tint to Single Color (Silhouette)", "Teinter en une couleur", "Tingi colore unico", "Einfarbig färben (Silhouette)" } },
            { "TALLER_BORDE",          new[] { "Add Outline / Stroke", "Ajouter contour", "Aggiungi contorno", "Kontur hinzufügen" } },
            { "TALLER_GUARDAR_LIB",    new[] { "Save to 'My Vinyls'", "Enregistrer dans 'Mes Vinyles'", "Salva in 'I Miei Adesivi'", "In 'Meine Vinyls' speichern" } },
            { "TALLER_INSERTAR",       new[] { "Insert on Car", "Insérer sur la voiture", "Inserisci sull'auto", "Auf Fahrzeug einfügen" } },
            { "TALLER_RESTAURAR",      new[] { "Restore Original", "Restaurer l'original", "Ripristina originale", "Original wiederherstellen" } },

            // ==================== BIBLIOTECA RACING ====================
            { "BIB_TITULO",            new[] { "Racing Decal & Plate Studio", "Bibliothèque Racing & Plaques", "Libreria Racing e Tabelle", "Racing-Bibliothek & Nummern" } },
            { "TAB_FORMAS_RACING",     new[] { "Stripes & Shapes", "Bandes & Formes", "Strisce e Forme", "Streifen & Formen" } },
            { "TAB_TECNICOS",          new[] { "Tech & Safety", "Technique & Sécurité", "Tecnici e Sicurezza", "Technik & Sicherheit" } },
            { "TAB_SPONSORS",          new[] { "Fictional Sponsors", "Sponsors Fictifs", "Sponsor Fittizi", "Fiktive Sponsoren" } },
            { "TAB_MIS_VINILOS",       new[] { "My Saved Vinyls", "Mes Vinyles", "I Miei Adesivi", "Meine Vinyls" } },
            { "DORSAL_NUMERO:",        new[] { "Car Number:", "Numéro :", "Numero Gara:", "Startnummer:" } },
            { "DORSAL_PILOTO:",        new[] { "Driver Name:", "Nom Pilote :", "Nome Pilota:", "Fahrername:" } },
            { "DORSAL_ESTILO:",        new[] { "Plate Style:", "Style Plaque :", "Stile Tabella:", "Tafel-Stil:" } },
            { "TEXTO_CONTENIDO:",      new[] { "Text:", "Texte :", "Testo:", "Text:" } },
            { "TEXTO_FUENTE:",         new[] { "Font:", "Police :", "Carattere:", "Schriftart:" } },
            { "TEXTO_BORDE:",          new[] { "Outline:", "Contour :", "Contorno:", "Kontur:" } },
            { "BTN_INSERTAR_LIENZO",   new[] { "Add to Car", "Ajouter sur la voiture", "Aggiungi all'auto", "Auf Auto setzen" } },

            // ==================== EXPORTADOR 1-CLICK ====================
            { "EXP_TITULO",            new[] { "Export Livery to Simulator", "Exporter la livrée vers le jeu", "Esporta Livrea nel Simulatore", "Lackierung ins Spiel exportieren" } },
            { "EXP_NOMBRE_SKIN",       new[] { "Livery Name (Folder):", "Nom de la livrée :", "Nome Livrea (Cartella):", "Design-Name (Ordner):" } },
            { "EXP_PILOTO",            new[] { "Driver Name:", "Pilote :", "Pilota:", "Fahrer:" } },
            { "EXP_EQUIPO",            new[] { "Team Name:", "Équipe :", "Scuderia / Team:", "Teamname:" } },
            { "EXP_DORSAL",            new[] { "Number:", "Numéro :", "Numero:", "Nummer:" } },
            { "EXP_EXITO",             new[] {
                "Livery exported successfully!\nOpen Assetto Corsa / Content Manager and select your new skin.",
                "Livrée exportée avec succès !\nOuvrez Assetto Corsa / Content Manager pour la voir.",
                "Livrea esportata con successo!\nApri Assetto Corsa / Content Manager per usarla.",
                "Design erfolgreich exportiert!\nÖffne Assetto Corsa / Content Manager, um es auszuwählen." } },

            // ==================== DIÁLOGOS ====================
            { "PRO_TITULO",            new[] { "FENSAVEX Studio Pro - PRO License Required", "FENSAVEX Studio Pro - Licence PRO Requise", "FENSAVEX Studio Pro - Licenza PRO Richiesta", "FENSAVEX Studio Pro - PRO-Lizenz erforderlich" } },
            { "PRO_MENSAJE",           new[] {
                "You can freely design and test all tools in the Skin Studio.\n\nTo save your projects and export finished liveries into your simulators, you need a lifetime FENSAVEX Studio Pro license (licencias-skins.example).\n\nDo you already have a license key?",
                "Vous pouvez créer et tester librement tous les outils.\n\nPour enregistrer vos projets et exporter vos livrées dans vos simulateurs, une licence à vie FENSAVEX Studio Pro est requise (licencias-skins.example).\n\nAvez-vous déjà une clé de licence ?",
                "Puoi progettare e provare liberamente tutti gli strumenti.\n\nPer salvare i tuoi progetti ed esportare le livree nei simulatori è necessaria la licenza a vita FENSAVEX Studio Pro (licencias-skins.example).\n\nHai già una chiave di licenza?",
                "Du kannst alle Werkzeuge frei testen und designs erstellen.\n\nZum Speichern deiner Projekte und Exportieren in deine Simulatoren benötigst du eine FENSAVEX Studio Pro Lizenz (licencias-skins.example).\n\nHast du bereits einen Lizenzschlüssel?" } },
            { "PRO_ACTIVADO",          new[] {
                "PRO License activated! You can now save projects and export liveries directly to your simulators.",
                "Licence PRO activée ! Vous pouvez maintenant enregistrer et exporter vos livrées.",
                "Licenza PRO attivata! Ora puoi salvare ed esportare le tue livree nei simulatori.",
                "PRO-Lizenz aktiviert! Du kannst jetzt Projekte speichern und Designs exportieren." } },

            // ==================== MENSAJES DE ESTADO ====================
            { "ESTADO_LISTO",          new[] {
                "Ready. Select a car to load its clean base texture.",
                "Prêt. Sélectionnez une voiture pour charger sa texture.",
                "Pronto. Seleziona un'auto per caricare la texture base.",
                "Bereit. Wähle ein Auto, um die Basis-Textur zu laden." } },
            { "ESTADO_SIN_AC",         new[] {
                "Assetto Corsa not found automatically. Click 'Game Folder...' to locate it.",
                "Assetto Corsa introuvable. Cliquez sur 'Dossier Jeu...' pour le choisir.",
                "Assetto Corsa non trovato. Clicca 'Cartella Gioco...' per selezionarlo.",
                "Assetto Corsa nicht gefunden. Klicke auf 'Spielordner...'." } },
            { "ESTADO_CONECTADO",      new[] {
                "Assetto Corsa connected ({0} cars detected).",
                "Assetto Corsa connecté ({0} voitures détectées).",
                "Assetto Corsa connesso ({0} auto rilevate).",
                "Assetto Corsa verbunden ({0} Fahrzeuge erkannt)." } },
            { "ESTADO_SIN_TEXTURA",    new[] {
                "This car has no loose body texture in its skins. Use 'Load UV / Image...' to open one.",
                "Aucune texture de carrosserie trouvée. Utilisez 'Charger UV / Image...'.",
                "Nessuna texture carrozzeria trovata. Usa 'Carica UV / Immagine...'.",
                "Keine Karosserie-Textur gefunden. Nutze 'UV / Bild laden...'." } },
        };

        // Textos en español.
        private static readonly Dictionary<string, string> textosEs =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "TITULO_VENTANA",        "FENSAVEX Studio Pro - Estudio de Pintura y Skins" },
            { "JUEGO:",                "JUEGO:" },
            { "CARPETA_JUEGO",         "Carpeta Juego..." },
            { "COCHE:",                "COCHE:" },
            { "TEXTURA_BASE:",         "SKIN BASE:" },
            { "CARGAR_UV",             "Cargar UV / Imagen..." },
            { "DESHACER",              "Deshacer" },
            { "REHACER",               "Rehacer" },
            { "ABRIR_PROYECTO",        "Abrir .dsrskin" },
            { "GUARDAR_PROYECTO",      "Guardar Proyecto" },
            { "EXPORTAR_1CLICK",       "EXPORTAR AL JUEGO" },
            { "SALIR",                 "✕ SALIR" },
            { "SEC_HERRAMIENTAS",      "HERRAMIENTAS DE ESTUDIO" },
            { "HERR_SELECCIONAR_CAPA", "Mover / Transformar Capa" },
            { "HERR_SELECCION_RECT",   "Seleccionar Zona (Copiar/Borrar)" },
            { "HERR_PINCEL",           "Pincel / Lápiz" },
            { "HERR_AEROGRAFO",        "Aerógrafo (Suave)" },
            { "HERR_GOMA",             "Goma de Borrar" },
            { "HERR_BOTE",             "Bote de Pintura (Relleno)" },
            { "HERR_CUENTAGOTAS",      "Cuentagotas (Tomar Color)" },
            { "HERR_LINEA",            "Línea / Franja Racing" },
            { "HERR_RECTANGULO",       "Rectángulo" },
            { "HERR_CIRCULO",          "Círculo / Elipse" },
            { "SEC_SELECCION",         "ZONA SELECCIONADA" },
            { "BTN_COPIAR_SEL",        "Copiar" },
            { "BTN_CORTAR_SEL",        "Cortar" },
            { "BTN_PEGAR_SEL",         "Pegar como Capa" },
            { "BTN_BORRAR_SEL",        "Borrar Zona" },
            { "BTN_DESELECCIONAR",     "Quitar Sel." },
            { "SEC_AJUSTES_HERR",      "AJUSTES DE HERRAMIENTA" },
            { "TAMANO:",               "Tamaño:" },
            { "OPACIDAD:",             "Opacidad:" },
            { "TOLERANCIA:",           "Tolerancia relleno:" },
            { "LIMPIAR_PINTURA",       "Limpiar Pintura Libre" },
            { "SEC_COLOR",             "ESTUDIO DE COLOR" },
            { "PALETA_PRO",            "Paleta Extendida (72 Colores)" },
            { "COLOR_ACTIVO:",         "Color Activo (HEX):" },
            { "APLICAR_PINTURA_BASE",  "Teñir Carrocería" },
            { "QUITAR_TINTE_BASE",     "Base Original (Limpia)" },
            { "SEC_GT7",               "VINILOS, DORSALES Y TEXTO" },
            { "BTN_ANADIR_TEXTO",      "+ Texto / Nombre Piloto" },
            { "BTN_ANADIR_DORSAL",     "+ Placa de Dorsal" },
            { "BTN_BIBLIOTECA_RACING", "★ Biblioteca Racing" },
            { "BTN_TALLER_VINILOS",    "✂ Taller de Vinilos Propios" },
            { "SEC_CAPAS",             "CAPAS DEL DISEÑO" },
            { "CAPA_SUBIR",            "▲ Subir" },
            { "CAPA_BAJAR",            "▼ Bajar" },
            { "CAPA_DUPLICAR",         "Duplicar" },
            { "CAPA_ELIMINAR",         "Eliminar" },
            { "SEC_PROPIEDADES_CAPA",  "CAPA SELECCIONADA" },
            { "ROTACION:",             "Rotación:" },
            { "ESCALA:",               "Escala:" },
            { "INCLINACION:",          "Inclinación (Skew):" },
            { "VOLTEAR_H",             "Voltear H ↔" },
            { "VOLTEAR_V",             "Voltear V ↕" },
            { "CLONAR_SIMETRIA",       "Clonar Simetría (Izq ↔ Der)" },
            { "APLICAR_COLOR_CAPA",    "Aplicar Color Activo a Capa" },
            { "AJUSTAR_PANTALLA",      "Ajustar a pantalla" },
            { "REJILLA",               "Rejilla" },
            { "ATASCO_CONTROLES",      "Clic Izq: Herramienta  |  Clic Der/Rueda: Mover  |  Rueda: Zoom al centro  |  Ctrl+Z / Ctrl+Y: Deshacer/Rehacer" },
            { "TALLER_TITULO",         "FENSAVEX Taller de Vinilos Propios" },
            { "TALLER_IMPORTAR",       "Importar Imagen (PNG/JPG)" },
            { "TALLER_QUITAFONDOS",    "Varita mágica: Haz clic en el fondo para borrarlo" },
            { "TALLER_TOLERANCIA",     "Tolerancia borrado:" },
            { "TALLER_TENIR",          "Teñir a un solo color (Silueta)" },
            { "TALLER_BORDE",          "Añadir Contorno / Borde" },
            { "TALLER_GUARDAR_LIB",    "Guardar en 'Mis Vinilos'" },
            { "TALLER_INSERTAR",       "Insertar en el Coche" },
            { "TALLER_RESTAURAR",      "Restaurar Original" },
            { "BIB_TITULO",            "Biblioteca Racing y Generador de Dorsales" },
            { "TAB_FORMAS_RACING",     "Franjas y Formas" },
            { "TAB_TECNICOS",          "Técnicos y Seguridad" },
            { "TAB_SPONSORS",          "Patrocinadores Ficticios" },
            { "TAB_MIS_VINILOS",       "Mis Vinilos Guardados" },
            { "DORSAL_NUMERO:",        "Número:" },
            { "DORSAL_PILOTO:",        "Nombre Piloto:" },
            { "DORSAL_ESTILO:",        "Estilo Placa:" },
            { "TEXTO_CONTENIDO:",      "Texto:" },
            { "TEXTO_FUENTE:",         "Tipografía:" },
            { "TEXTO_BORDE:",          "Contorno:" },
            { "BTN_INSERTAR_LIENZO",   "Añadir al Coche" },
            { "EXP_TITULO",            "Exportar Diseño al Simulador" },
            { "EXP_NOMBRE_SKIN",       "Nombre del Skin (Carpeta):" },
            { "EXP_PILOTO",            "Nombre del Piloto:" },
            { "EXP_EQUIPO",            "Nombre del Equipo:" },
            { "EXP_DORSAL",            "Dorsal:" },
            { "EXP_EXITO",             "¡Skin exportado correctamente!\nAbre Assetto Corsa o Content Manager y selecciona tu nuevo coche pintado." },
            { "PRO_TITULO",            "FENSAVEX Studio Pro - Licencia PRO Requerida" },
            { "PRO_MENSAJE",           "Puedes diseñar y probar libremente todas las herramientas del Editor de Skins.\n\nPara guardar tus proyectos y exportar los diseños acabados a tus simuladores necesitas una licencia PRO de por vida (licencias-skins.example).\n\n¿Ya tienes una clave de licencia?" },
            { "PRO_ACTIVADO",          "¡Licencia PRO activada! Ya puedes guardar proyectos y exportar tus diseños directamente al simulador." },
            { "ESTADO_LISTO",          "Listo. Selecciona un coche para cargar su textura base limpia." },
            { "ESTADO_SIN_AC",         "No se encontró Assetto Corsa automáticamente. Pulsa 'Carpeta Juego...' para seleccionarla." },
            { "ESTADO_CONECTADO",      "Assetto Corsa conectado ({0} coches detectados)." },
            { "ESTADO_SIN_TEXTURA",    "Este coche no tiene textura de carrocería suelta en sus skins. Usa 'Cargar UV / Imagen...'." },
        };
    }
}
