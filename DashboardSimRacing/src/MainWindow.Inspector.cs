/*
 * Builds the help windows and wires each dashboard canvas element to the editor. A left click
 * either selects the element and starts a drag or, while a race or simulation is running, fires
 * its stored touch-button action; a right click deletes it. Selecting fills the inspector from the
 * element's own properties, and the action combo, command box and RGB sliders write back into
 * dicAcciones or into the element's colours. argInspector is raised while the inspector is filled
 * or cleared so the write-back handlers ignore those changes, and actSliders does the same for
 * slider and hex updates. editSecundario chooses whether the sliders follow the primary or the
 * secondary colour.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

using System.Xml.Serialization;
using Pfim;
using System.Speech.Synthesis;
using System.Threading;
using Microsoft.Win32;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        // --- MENÚS DE AYUDA E INFORMACIÓN ---
        private void MenuAyudaGuia_Click(object sender, RoutedEventArgs e)
        {
            // The guide window is built entirely in code with a fixed dark background. Each set of
            // texts passed to TextoGuiaPorIdioma is given in the order Spanish, English, French,
            // Italian, German, so a new or edited string has to keep its position in every call.
            Window ventanaGuia = new Window
            {
                Title = TextoGuiaPorIdioma("Manual del Usuario - FENSAVEX Studio Pro", "User Manual - FENSAVEX Studio Pro", "Manuel Utilisateur - FENSAVEX Studio Pro", "Manuale Utente - FENSAVEX Studio Pro", "Benutzerhandbuch - FENSAVEX Studio Pro"),
                Width = 760,
                Height = 780,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = new SolidColorBrush(Color.FromRgb(22, 26, 34)),
                Foreground = Brushes.White
            };

            // Automatic vertical scrolling lets the long guide text run past the 780-pixel window
            // height, and the padding keeps the text off the window edges.
            ScrollViewer scrollGuia = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Padding = new Thickness(25)
            };

            // Wrapping keeps each line within the 760-pixel width. Each language's guide is one
            // string built by concatenation, with "\n" giving the line and paragraph breaks.
            TextBlock txtGuia = new TextBlock
            {
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                LineHeight = 22,
                Text = TextoGuiaPorIdioma(
                "🏁 MANUAL DE USUARIO DE FENSAVEX STUDIO PRO 🏁\n\n" +

                "--- CÓMO FUNCIONA EL PROGRAMA ---\n\n" +

                "📂 CATEGORÍAS Y LIENZO CENTRAL:\n" +
                "A la izquierda tienes las categorías (Plantillas, Agujas, Widgets, " +
                "Ingeniero IA, Editor de Skins...). Despliega una, haz clic en el elemento que quieras y arrástralo hacia el recuadro central (el Lienzo).\n\n" +

                "🛠️ EL INSPECTOR (Panel Derecho):\n" +
                "Cuando haces clic en un elemento del lienzo, aparece un recuadro azul a su alrededor y el panel derecho se activa para ajustar tamaño, colores, " +
                "textos y acciones.\n\n" +

                "⚙️ LOS BOTONES PRINCIPALES:\n" +
                "• Probar Dashboard: Inyecta telemetría simulada en vivo para comprobar agujas, gráficas, HUD y avisos antes de entrar a pista.\n" +
                "• Cámara Retrovisor: Activa el encuadre de captura para ajustar el espejo virtual del juego.\n" +
                "• Enviar a + ▶ START: Envía el dashboard a Monitor 1, Monitor 2, Tablet/Móvil (WiFi) o Overlay OBS (Transparente) y conecta la telemetría real (pulsa ESC para volver al editor).\n\n" +

                "\n--- GUÍA PASO A PASO: FUNCIONES AVANZADAS ---\n\n" +

                "1️⃣ BOTONES TÁCTILES (BUTTON BOX)\nConvierte tu pantalla táctil o tablet en una botonera real.\n" +
                "• Arrastra un botón al lienzo, selecciónalo y en el panel derecho elige 'Tecla de Teclado', 'Botón de vJoy' o 'Acción interna de SimHub'.\n" +
                "• Escribe el comando (por ejemplo 'L' para las luces o 'RADIO' para hablar con el Ingeniero IA).\n\n" +

                "2️⃣ CÁMARA RETROVISOR (ESPEJO VIRTUAL)\n" +
                "• Pon tu simulador en modo 'Ventana sin bordes' (Borderless).\n" +
                "• Pulsa '📷 Cámara Retrovisor', arrastra el widget 'Retrovisor Digital' al lienzo y usa las FLECHAS del teclado y las teclas '+' y '-' para encuadrar el espejo. Escribe el nombre del juego debajo del monitor izquierdo y pulsa Guardar.\n\n" +

                "3️⃣ INGENIERO DE PISTA IA (RADIO DE VOZ Y ÓRDENES AL COCHE)\n" +
                "• Pega tu API Key de Google AI Studio en 'Configuración Global IA' (abajo a la derecha).\n" +
                "• Pulsa la tecla 'V' (o un botón táctil con el comando RADIO) para hablar con tu ingeniero.\n" +
                "• Órdenes directas por voz al coche: Puedes decir 'Enciende luces', 'Activa limpiaparabrisas', 'Activa limitador', 'Sube tracción', 'Baja tracción', 'Sube ABS', 'Baja ABS', 'Adelanta frenada', 'Atrasa frenada' o 'Cambia mapa motor'.\n" +
                "• Consultas abiertas: Pregúntale por estrategia, vueltas de combustible o temperaturas y te responderá por voz analizando la telemetría en tiempo real.\n\n" +

                "4️⃣ PANEL TELEMETRÍA & COACH IA + VISOR HUD IN-GAME (Categoría 14)\n" +
                "Arrastra el botón '🧠 Panel Telemetría y Coach IA' al lienzo para abrir el laboratorio de telemetría:\n" +
                "• Tecla [F9] o clic en el botón de Modo: Alterna entre MODO ENTRENAMIENTO y MODO CARRERA.\n" +
                "• Tecla [F10]: Pasa el panel entre pantallas y congela la gráfica para analizar.\n" +
                "• Tecla [F11] o clic en 'AI CORE': Muestra u oculta el Visor HUD sobre el juego.\n" +
                "• Tecla [F8] o Entrada a Boxes (PIT): Abre la Pantalla Camaleónica de Pit Stop.\n\n" +

                "5️⃣ MODO OVERLAY OBS (TRANSPARENTE)\n" +
                "• En 'Enviar a:', selecciona 'Overlay OBS (Transparente)' y pulsa '▶ START' para capturarlo en OBS con fondo transparente.\n\n" +

                "6️⃣ EDITOR DE SKINS Y LIMITACIONES POR SIMULADOR\n" +
                "• Puedes abrir y probar el Editor de Skins libremente; la licencia Pro se solicita al guardar, exportar al juego, generar packs de equipo o exportar PNG/ficha 3D.\n" +
                "• Vista 3D y Skin Aleatoria: Dependen de la geometría y texturas '.kn5' de Assetto Corsa. En otros simuladores sin '.kn5' cargado, esas funciones no están disponibles igual.\n\n" +

                "7️⃣ ¿POR QUÉ LA GASOLINA O EL TIEMPO DELTA TARDAN EN MARCAR EN PISTA?\n" +
                "En simuladores como ACC o iRacing, debes completar 2 o 3 vueltas limpias sin salirte de pista para calcular la media exacta de consumo y el delta.",

                "🏁 FENSAVEX STUDIO PRO USER MANUAL 🏁\n\n" +

                "--- HOW THE PROGRAM WORKS ---\n\n" +

                "📂 CATEGORIES & CENTRAL CANVAS:\n" +
                "On the left are the categories (Templates, Gauges, Widgets, AI Engineer, Skin Editor...). Expand one, click an item, and drag it onto the central canvas.\n\n" +

                "🛠️ THE INSPECTOR (Right Panel):\n" +
                "Clicking an element on the canvas shows a blue selection box and activates the right panel to adjust size, colors, text, and actions.\n\n" +

                "⚙️ MAIN BUTTONS:\n" +
                "• Test Dashboard: Injects live simulated telemetry to verify gauges, graphs, HUD, and alerts before driving.\n" +
                "• Rearview Camera: Enables screen capture framing to adjust the virtual mirror.\n" +
                "• Send to + ▶ START: Sends the dashboard to Monitor 1, Monitor 2, Tablet/Mobile (WiFi), or OBS Overlay (Transparent) and connects live telemetry (press ESC to return to the editor).\n\n" +

                "\n--- STEP-BY-STEP GUIDE: ADVANCED FEATURES ---\n\n" +

                "1️⃣ TOUCH BUTTONS (BUTTON BOX)\nTurns a touch screen or tablet into a button box.\n" +
                "• Drag a button to the canvas, select it, and choose 'Keyboard Key', 'vJoy Button', or 'SimHub Internal Action' in the right panel.\n" +
                "• Enter the command (for example 'L' for lights or 'RADIO' to talk to the AI Engineer).\n\n" +

                "2️⃣ REARVIEW CAMERA (VIRTUAL MIRROR)\n" +
                "• Set your simulator to 'Borderless Window' mode.\n" +
                "• Click '📷 Rearview Camera', drag the 'Digital Rearview' widget onto the canvas, and use the ARROW keys plus '+' and '-' to frame the mirror. Type the game name below the left monitor and click Save.\n\n" +

                "3️⃣ AI RACE ENGINEER (VOICE RADIO & CAR COMMANDS)\n" +
                "• Paste your Google AI Studio API Key under 'Global AI Settings' (bottom right).\n" +
                "• Press 'V' (or a touch button with the RADIO command) to speak with your engineer.\n" +
                "• Direct voice commands: Say commands such as lights, wipers, pit limiter, TC up/down, ABS up/down, brake bias forward/rear, or engine map.\n" +
                "• Open questions: Ask about strategy, fuel laps, or temperatures for voice answers based on live telemetry.\n\n" +

                "4️⃣ AI TELEMETRY & COACH PANEL + IN-GAME HUD (Category 14)\n" +
                "Drag '🧠 AI Telemetry & Coach Panel' onto the canvas to open the telemetry lab:\n" +
                "• Key [F9] or Mode button: Switches between TRAINING MODE and RACE MODE.\n" +
                "• Key [F10]: Moves the panel between screens and freezes the graph for analysis.\n" +
                "• Key [F11] or 'AI CORE': Shows or hides the in-game HUD overlay.\n" +
                "• Key [F8] or Pit Entry (PIT): Opens the Pit Stop screen.\n\n" +

                "5️⃣ OBS OVERLAY MODE (TRANSPARENT)\n" +
                "• In 'Send to:', choose 'OBS Overlay (Transparent)' and click '▶ START' for transparent window capture in OBS.\n\n" +

                "6️⃣ SKIN EDITOR & SIMULATOR LIMITATIONS\n" +
                "• You can freely open and test the Skin Editor; Pro license is checked when saving, exporting to game, creating team packs, or exporting 3D PNG/sheet.\n" +
                "• 3D Preview & Random Livery: Rely on Assetto Corsa '.kn5' geometry and textures. In other sims without a loaded '.kn5', those features are not available the same way.\n\n" +

                "7️⃣ WHY FUEL OR DELTA TAKES TIME TO SHOW ON TRACK?\n" +
                "In sims like ACC or iRacing, complete 2 or 3 clean laps without going off-track so fuel usage per lap and delta stabilize.",

                "🏁 MANUEL UTILISATEUR FENSAVEX STUDIO PRO 🏁\n\n" +

                "--- FONCTIONNEMENT ---\n\n" +

                "📂 CATÉGORIES ET TOILE CENTRALE :\n" +
                "À gauche se trouvent les catégories (Modèles, Jauges, Widgets, Ingénieur IA, Éditeur de Skins...). Dépliez-en une et glissez un élément sur la toile centrale.\n\n" +

                "🛠️ L'INSPECTEUR (Panneau droit) :\n" +
                "Cliquez sur un élément de la toile pour régler sa taille, ses couleurs, ses textes et ses actions.\n\n" +

                "⚙️ BOUTONS PRINCIPAUX :\n" +
                "• Tester le Dashboard : Simule la télémétrie en direct.\n" +
                "• Caméra Rétroviseur : Cadre la capture du rétroviseur virtuel.\n" +
                "• Envoyer vers + ▶ START : Envoie vers Écran 1, Écran 2, Tablette/Mobile (WiFi) ou Overlay OBS (Transparent) (appuyez sur ÉCHAP pour revenir à l'éditeur).\n\n" +

                "\n--- FONCTIONS AVANCÉES ---\n\n" +

                "1️⃣ BOUTONS TACTILES (BUTTON BOX)\n• Déposez un bouton, sélectionnez-le et choisissez Touche Clavier, Bouton vJoy ou Action SimHub (ex. 'L' ou 'RADIO').\n\n" +

                "2️⃣ CAMÉRA RÉTROVISEUR\n• Utilisez le mode sans bordure, activez la caméra, placez le widget et ajustez avec les FLÈCHES, '+' et '-'.\n\n" +

                "3️⃣ INGÉNIEUR IA (RADIO ET COMMANDES)\n• Ajoutez votre clé API Google AI Studio, appuyez sur 'V' pour parler et posez vos questions ou donnez des ordres vocaux.\n\n" +

                "4️⃣ PANNEAU TÉLÉMÉTRIE & COACH IA + HUD (Catégorie 14)\n• [F9] : Mode Entraînement / Course | [F10] : Changer d'écran / figer le graphique | [F11] : HUD | [F8] : Stand / Pit.\n\n" +

                "5️⃣ MODE OVERLAY OBS (TRANSPARENT)\n• Sélectionnez 'Overlay OBS (Transparent)' dans 'Envoyer vers' puis cliquez sur '▶ START'.\n\n" +

                "6️⃣ ÉDITEUR DE SKINS ET LIMITES PAR SIMULATEUR\n• L'essai de l'éditeur est libre ; la licence Pro est demandée à l'enregistrement, l'export, le pack équipe ou l'export 3D.\n• Vue 3D et Livrée Aléatoire : Reposent sur les fichiers '.kn5' d'Assetto Corsa.\n\n" +

                "7️⃣ CARBURANT ET DELTA\n• Effectuez 2 à 3 tours propres pour stabiliser la consommation moyenne et le delta.",

                "🏁 MANUALE UTENTE FENSAVEX STUDIO PRO 🏁\n\n" +

                "--- COME FUNZIONA IL PROGRAMMA ---\n\n" +

                "📂 CATEGORIE E TELA CENTRALE:\n" +
                "A sinistra trovi le categorie (Modelli, Strumenti, Widget, Ingegnere IA, Editor di Skin...). Trascina l'elemento scelto sulla tela centrale.\n\n" +

                "🛠️ L'ISPETTORE (Pannello destro):\n" +
                "Selezionando un elemento sulla tela puoi modificarne dimensioni, colori, testi e azioni.\n\n" +

                "⚙️ PULSANTI PRINCIPALI:\n" +
                "• Prova Dashboard: Avvia la telemetria simulata.\n" +
                "• Telecamera Specchietto: Regola l'inquadratura dello specchietto virtuale.\n" +
                "• Invia a + ▶ START: Invia a Schermo 1, Schermo 2, Tablet/Mobile (WiFi) o Overlay OBS (Trasparente) (premi ESC per tornare all'editor).\n\n" +

                "\n--- FUNZIONI AVANZATE ---\n\n" +

                "1️⃣ PULSANTI TOUCH (BUTTON BOX)\n• Trascina un pulsante e imposta Tasto Tastiera, Pulsante vJoy o Azione SimHub (es. 'L' o 'RADIO').\n\n" +

                "2️⃣ TELECAMERA SPECCHIETTO\n• Usa la finestra senza bordi, attiva la telecamera, inserisci il widget e regola con FRECCE, '+' e '-'.\n\n" +

                "3️⃣ INGEGNERE DI PISTA IA\n• Inserisci la chiave API Google AI Studio, premi 'V' per parlare e chiedi strategia o invia comandi vocali.\n\n" +

                "4️⃣ PANNELLO TELEMETRIA & COACH IA + HUD (Categoria 14)\n• [F9]: Modalità Allenamento / Gara | [F10]: Cambia schermo / congela grafico | [F11]: HUD | [F8]: Pit Stop.\n\n" +

                "5️⃣ MODALITÀ OVERLAY OBS (TRASPARENTE)\n• Scegli 'Overlay OBS (Trasparente)' in 'Invia a' e premi '▶ START' per la cattura finestra trasparente su OBS.\n\n" +

                "6️⃣ EDITOR DI SKIN E LIMITI PER SIMULATORE\n• Puoi provare l'editor liberamente; la licenza Pro viene richiesta per salvare, esportare, creare pack team o esportare PNG/scheda 3D.\n• Vista 3D e Livrea Casuale: Si basano su geometria e texture '.kn5' di Assetto Corsa.\n\n" +

                "7️⃣ CARBURANTE E DELTA\n• Completa 2 o 3 giri puliti per calcolare consumo medio e delta.",

                "🏁 FENSAVEX STUDIO PRO BENUTZERHANDBUCH 🏁\n\n" +

                "--- SO FUNKTIONIERT DAS PROGRAMM ---\n\n" +

                "📂 KATEGORIEN & LEINWAND:\n" +
                "Links findest du die Kategorien (Vorlagen, Anzeigen, Widgets, KI-Ingenieur, Skin-Editor...). Ziehe Elemente auf die zentrale Leinwand.\n\n" +

                "🛠️ DER INSPEKTOR (Rechter Bereich):\n" +
                "Nach Auswahl eines Elements lassen sich Größe, Farben, Texte und Aktionen anpassen.\n\n" +

                "⚙️ HAUPTSCHALTFLÄCHEN:\n" +
                "• Dashboard testen: Startet simulierte Live-Telemetrie.\n" +
                "• Rückspiegel-Kamera: Legt den Aufnahmebereich für den virtuellen Spiegel fest.\n" +
                "• Senden an + ▶ START: Sendet an Bildschirm 1, Bildschirm 2, Tablet/Handy (WiFi) oder OBS-Overlay (Transparent) (mit ESC zurück zum Editor).\n\n" +

                "\n--- ERWEITERTE FUNKTIONEN ---\n\n" +

                "1️⃣ TOUCH-TASTEN (BUTTON BOX)\n• Lege eine Taste ab und wähle Tastaturtaste, vJoy-Taste oder SimHub-Aktion (z.B. 'L' oder 'RADIO').\n\n" +

                "2️⃣ RÜCKSPIEGEL-KAMERA\n• Nutze randloses Fenster, aktiviere die Kamera, platziere das Widget und richte es mit PFEILTASTEN, '+' und '-' aus.\n\n" +

                "3️⃣ KI-RENNINGENIEUR\n• Trage deinen Google AI Studio API-Schlüssel ein, drücke 'V' zum Sprechen und nutze Sprachbefehle oder Fragen.\n\n" +

                "4️⃣ TELEMETRIE- & COACH-PANEL + HUD (Kategorie 14)\n• [F9]: Trainings-/Rennmodus | [F10]: Bildschirm wechseln / Grafik einfrieren | [F11]: HUD | [F8]: Boxenstopp.\n\n" +

                "5️⃣ SKIN-EDITOR & SIMULATOR-EINSCHRÄNKUNGEN\n• Der Editor kann frei getestet werden; beim Speichern, Exportieren, Team-Pack oder 3D-Export greift die Pro-Lizenz.\n• 3D-Ansicht & Zufalls-Skin: Basieren auf '.kn5'-Geometrie und -Texturen von Assetto Corsa.\n\n" +

                "6️⃣ KRAFTSTOFF & DELTA\n• Fahre 2–3 saubere Runden, damit Verbrauch pro Runde und Delta stabil berechnet werden."
            )
            };

            // The TextBlock goes inside the ScrollViewer, which becomes the window content.
            // ShowDialog is modal, so the editor does not respond until the guide is closed.
            scrollGuia.Content = txtGuia;
            ventanaGuia.Content = scrollGuia;
            ventanaGuia.ShowDialog();
        }

        /// <summary>
        /// Shows a fixed version string in a plain message box. It does not go through
        /// TextoGuiaPorIdioma, so it reads the same in every language.
        /// </summary>
        private void MenuAyudaAcercaDe_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("FENSAVEX Studio Pro v1.0");
        }


        // --- MOTOR CENTRAL DE EVENTOS ---
        private void ConfigurarEventosElemento(FrameworkElement e)
        {
            // --- FUNCIONALIDAD LEGACY: LIENZO Y PLANTILLAS ---
            // Rol:
            // - Convierte el Canvas en superficie de edición para plantillas, agujas y widgets.
            // - Permite selección, movimiento y borrado con clic izquierdo/derecho.
            e.MouseLeftButtonDown += (s, ev) =>
            {
                // Bloqueamos edición mientras la simulación está activa
                if (enModoCarrera || simActiva)
                {
                    // CAPTAMOS EL CLIC SIN SELECCIONAR (Funcionalidad Botones Táctiles en vida)
                    string accionGuardada = dicAcciones.ContainsKey(e) ? dicAcciones[e].Comando : "";
                    // When the element has no entry in dicAcciones, the command falls back to an
                    // empty string and the type to 0. EjecutarAccionBotonTactil is still called
                    // with those values, so every element forwards its click while live, not only
                    // buttons.
                    int tipoPulsador = dicAcciones.ContainsKey(e) ? dicAcciones[e].Tipo : 0;
                    EjecutarAccionBotonTactil(e, accionGuardada, tipoPulsador);
                    // Marking the event handled keeps the click from bubbling up to the canvas, so
                    // no selection or drag starts while live.
                    ev.Handled = true;
                    return;
                }

                // Selecting first fills the inspector and the frame. ptInicio is taken relative to
                // LienzoDashboard rather than to the element, so later pointer positions can be
                // compared in the same canvas coordinates while modoInt is "Mover".
                SeleccionarElemento(e);
                modoInt = "Mover";
                ptInicio = ev.GetPosition(LienzoDashboard);
                // The capture is taken on the canvas rather than on the element. Move and release
                // events therefore keep reaching the canvas even when the pointer moves faster
                // than the element being dragged.
                LienzoDashboard.CaptureMouse();
                // Handled stops the press from also reaching the canvas's own mouse-down handling
                // as it bubbles up.
                ev.Handled = true; 
            };
            
            // Right click removes the element at once, with no confirmation. While a race or
            // simulation runs it does nothing and leaves the event unhandled.
            e.MouseRightButtonDown += (s, ev) => 
            { 
                if (enModoCarrera || simActiva) return;

                LienzoDashboard.Children.Remove(e); 
                // The selection reference, the blue frame and the inspector are reset only when
                // the deleted element was the selected one; deleting any other element leaves the
                // current selection as it is.
                if (elementoSeleccionadoActual == e) 
                { 
                    elementoSeleccionadoActual = null; 
                    MarcoSeleccion.Visibility = Visibility.Hidden; 
                    LimpiarInspector(); 
                } 
                ev.Handled = true; 
            };
        }

        /// <summary>
        /// The guard skips changes made while argInspector is set, changes with nothing selected,
        /// and the -1 index a combo reports when it has no selection. The action entry is created
        /// on the first edit, so elements never given an action have no dictionary entry.
        /// </summary>
        private void ComboTipoAccion_SelectionChanged(object s, SelectionChangedEventArgs e) 
        { 
            if (argInspector || elementoSeleccionadoActual == null || ComboTipoAccion.SelectedIndex < 0) return; 
            if (!dicAcciones.ContainsKey(elementoSeleccionadoActual)) 
                dicAcciones[elementoSeleccionadoActual] = new AccionBoton(); 
            
            // Tipo stores the raw combo index. Reordering the combo's items would change the
            // meaning of the values already held in dicAcciones.
            dicAcciones[elementoSeleccionadoActual].Tipo = ComboTipoAccion.SelectedIndex; 
        }

        /// <summary>
        /// Every keystroke copies the whole text into Comando. Like the combo handler, it creates
        /// the entry on first use, so typing a command on an element with no action creates one
        /// whose Tipo is whatever a new AccionBoton starts with.
        /// </summary>
        private void InputComandoBoton_TextChanged(object s, TextChangedEventArgs e) 
        { 
            if (argInspector || elementoSeleccionadoActual == null) return; 
            if (!dicAcciones.ContainsKey(elementoSeleccionadoActual)) 
                dicAcciones[elementoSeleccionadoActual] = new AccionBoton(); 
            
            dicAcciones[elementoSeleccionadoActual].Comando = InputComandoBoton.Text; 
        }

        // =========================================================
        // 5. INSPECTOR DE ATRIBUTOS ESTILO EXPRESSION
        // =========================================================
        private void LimpiarInspector() 
        { 
            // argInspector is held for the whole reset. Setting SelectedIndex and Text below
            // raises SelectionChanged and TextChanged, and without the flag those handlers would
            // write type 0 and an empty command into the entry of any element still selected.
            argInspector = true; 
            InputInspectorTexto.Text = ""; 
            InputInspectorTag.Text = ""; 
            InputAncho.Text = ""; 
            InputAlto.Text = ""; 
            InputX.Text = ""; 
            InputY.Text = ""; 
            InputRotacion.Text = ""; 
            InputInspectorColorHex.Text = "";
            InputInspectorColorSecundarioHex.Text = "";
            // The RGB sliders and colour previews are not reset here, so after a clear they keep
            // showing the last selected element's colour.
            ComboTipoAccion.SelectedIndex = 0; 
            InputComandoBoton.Text = ""; 
            argInspector = false; 
        }

        private void SeleccionarElemento(FrameworkElement e)
        {
            // --- FUNCIONALIDAD LEGACY: INSPECTOR EXPRESSION-STYLE ---
            // Rol:
            // - Lee la selección actual del lienzo y muestra posición, tamaño, rotación, texto, colores y tag.
            argInspector = true;
            // The element is stored before ActualizarMarcoSeleccion runs, so the frame is drawn
            // around the new selection.
            elementoSeleccionadoActual = e;
            ActualizarMarcoSeleccion();

            // Lines have no meaningful Width or Height, so those boxes show N/A. The position is
            // the top-left corner of the box around both endpoints: with X1 = 120.6 and X2 = 40.2,
            // the X box shows 40.
            if (e is Line lineaSeleccionada)
            {
                InputAncho.Text = "N/A";
                InputAlto.Text = "N/A";
                // Math.Round uses banker's rounding, so 2.5 displays as 2 and 3.5 as 4.
                InputX.Text = Math.Round(Math.Min(lineaSeleccionada.X1, lineaSeleccionada.X2)).ToString();
                InputY.Text = Math.Round(Math.Min(lineaSeleccionada.Y1, lineaSeleccionada.Y2)).ToString();
            }
            else
            {
                // COORDENADAS EXACTAS ANTI-SALTOS
                if (double.IsNaN(e.Width) || e.Width <= 0) e.Width = (e.ActualWidth > 0 ? e.ActualWidth : 80);
                // With the width check before it, this writes the rendered size back onto an
                // auto-sized element as an explicit Width and Height. If the element has not been
                // laid out yet, the fallback is 80 by 30. For example, ActualWidth 143.7 becomes
                // Width 143.7 and the box shows 144, so later edits start from the size that is
                // shown.
                if (double.IsNaN(e.Height) || e.Height <= 0) e.Height = (e.ActualHeight > 0 ? e.ActualHeight : 30);

                InputAncho.Text = Math.Round(e.Width).ToString();
                InputAlto.Text = Math.Round(e.Height).ToString();
                
                // If Canvas.Left or Canvas.Top was never set on the element, GetLeft and GetTop
                // return NaN, and the box shows NaN.
                InputX.Text = Math.Round(Canvas.GetLeft(e)).ToString();
                InputY.Text = Math.Round(Canvas.GetTop(e)).ToString(); 
            }

            // Only a RotateTransform set directly as the RenderTransform is read. Any other
            // transform, including a TransformGroup that holds a rotation, shows 0.
            InputRotacion.Text = Math.Round((e.RenderTransform as RotateTransform)?.Angle ?? 0).ToString();
            // A null Tag is shown as an empty string, and the same string is searched below for
            // "BotonTactil".
            InputInspectorTag.Text = (e.Tag ?? "").ToString();

            // EXTRACCIÓN DE COLORES REALES
            Color colorPrincipal = Colors.Transparent; 
            // These defaults stay whenever no solid brush is found. Gradient or image brushes
            // therefore show as a transparent primary colour and a white secondary colour.
            Color colorSecundario = Colors.White;      

            string rutaTag = (e.Tag ?? "").ToString(); 
            FrameworkElement elementoInterno = e;

            // One Viewbox layer is unwrapped so a scaled widget is read through its child. The Tag
            // and any action are still read from the outer element.
            if (elementoInterno is Viewbox vb) { if (vb.Child is FrameworkElement feVb) elementoInterno = feVb; }

            if (elementoInterno is Grid g)
            {
                TextBlock? tbPrincipal = null;
                // The main text comes from the first child when that child is a TextBlock,
                // otherwise from the first TextBlock found among the children. A Grid with no
                // TextBlock clears the text box.
                if (g.Children.Count >= 2 && g.Children[0] is TextBlock tb1) tbPrincipal = tb1;
                else if (g.Children.Count == 1 && g.Children[0] is TextBlock tb2) tbPrincipal = tb2;
                else { foreach (var c in g.Children) { if (c is TextBlock tb3) { tbPrincipal = tb3; break; } } }

                if (tbPrincipal != null) InputInspectorTexto.Text = tbPrincipal.Text; else InputInspectorTexto.Text = "";

                foreach (UIElement child in g.Children)
                {
                    // Children are scanned in order, and later matches overwrite earlier ones.
                    // TextBlocks other than the first child supply the secondary colour, except in
                    // elements whose Tag contains "BotonTactil"; those take the secondary colour
                    // only from a Border.
                    if (child is TextBlock tc && child != g.Children[0]) { if (!rutaTag.Contains("BotonTactil") && tc.Foreground is SolidColorBrush sbTex) colorSecundario = sbTex.Color; }
                    if (child is Border b) 
                    { 
                        // Borders exactly 16 wide are skipped. Any other Border, including one
                        // with automatic (NaN) width, supplies the primary colour from its
                        // background and the secondary colour from its border brush, overriding
                        // any TextBlock colour found before it.
                        if (b.Width != 16 && b.Background is SolidColorBrush sbBack) colorPrincipal = sbBack.Color; 
                        if (b.Width != 16 && b.BorderBrush is SolidColorBrush sbBord) colorSecundario = sbBord.Color; 
                    }
                }
            }
            else if (elementoInterno is TextBlock tbSimple)
            {
                InputInspectorTexto.Text = tbSimple.Text;
                // For a bare TextBlock, the foreground gives the secondary colour and the
                // background gives the primary colour. A TextBlock with no background keeps the
                // transparent default.
                if (tbSimple.Foreground is SolidColorBrush sbFore) colorSecundario = sbFore.Color;
                if (tbSimple.Background is SolidColorBrush sbBackground) colorPrincipal = sbBackground.Color; 
            }
            else if (elementoInterno is Line lineaSimple)
            {
                // A Line's stroke gives the primary colour. A Line has no source for a secondary
                // colour, so that stays white.
                if (lineaSimple.Stroke is SolidColorBrush lineStroke) colorPrincipal = lineStroke.Color;
            }

            // These assignments raise the combo and text handlers, which return early because
            // argInspector is still set, so reading an action never rewrites it.
            if (dicAcciones.ContainsKey(e)) { ComboTipoAccion.SelectedIndex = dicAcciones[e].Tipo; InputComandoBoton.Text = dicAcciones[e].Comando; }
            else { ComboTipoAccion.SelectedIndex = 0; InputComandoBoton.Text = ""; }

            // --- RELLENAR LOS CAMPOS DE COLOR DEL INSPECTOR ---
            actSliders = true;
            if (InputInspectorColorHex != null)
            {
                // Color.ToString gives #AARRGGBB. The transparent default shows as #00FFFFFF, and
                // Color.FromRgb(255, 128, 0) would show as #FFFF8000.
                InputInspectorColorHex.Text = colorPrincipal.ToString();
                VistaPreviaColor.Background = new SolidColorBrush(colorPrincipal);
            }
            if (InputInspectorColorSecundarioHex != null)
            {
                InputInspectorColorSecundarioHex.Text = colorSecundario.ToString();
                VistaPreviaColorSecundario.Background = new SolidColorBrush(colorSecundario);
            }

            // Sincronizar sliders RGB al abrir el objeto
            Color colorSync = editSecundario ? colorSecundario : colorPrincipal;
            // Setting the slider values raises SliderColor_ValueChanged, which returns at once
            // because actSliders and argInspector are set, so selecting an element never recolours
            // it. The sliders carry only RGB: a transparent primary colour puts all three at 255,
            // and its alpha is not shown.
            if (SliderR != null) SliderR.Value = colorSync.R;
            if (SliderG != null) SliderG.Value = colorSync.G;
            if (SliderB != null) SliderB.Value = colorSync.B;
            if (TxtValR != null) TxtValR.Text = colorSync.R.ToString();
            if (TxtValG != null) TxtValG.Text = colorSync.G.ToString();
            if (TxtValB != null) TxtValB.Text = colorSync.B.ToString();

            actSliders = false;
            // Both flags are cleared only after every field is filled, so user edits from this
            // point on are written back.
            argInspector = false;
        }

        /// <summary>
        /// Any change to one of the three sliders rebuilds the colour from the current values of
        /// all three. It then updates the matching hex box and preview and applies the colour to
        /// the selected element straight away.
        /// </summary>
        private void SliderColor_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Returns early while the inspector is being filled, while this handler writes its own
            // hex updates, or while any of the three sliders is missing.
            if (argInspector || actSliders || SliderR == null || SliderG == null || SliderB == null) return;

            // The cast drops any fractional part, so a slider value of 127.9 becomes 127.
            byte r = (byte)SliderR.Value;
            byte g = (byte)SliderG.Value;
            byte b = (byte)SliderB.Value;

            if (TxtValR != null) TxtValR.Text = r.ToString();
            if (TxtValG != null) TxtValG.Text = g.ToString();
            if (TxtValB != null) TxtValB.Text = b.ToString();

            Color nuevoColor = Color.FromRgb(r, g, b);
            string hex = nuevoColor.ToString(); 

            // actSliders is raised while the hex box and preview are written, so handlers that
            // check it, this one included, skip the changes those writes cause.
            actSliders = true; 

            // editSecundario chooses which colour the sliders edit. SeleccionarElemento uses the
            // same flag to choose which colour they show.
            if (editSecundario == true)
            {
                if (InputInspectorColorSecundarioHex != null) InputInspectorColorSecundarioHex.Text = hex;
                if (VistaPreviaColorSecundario != null) VistaPreviaColorSecundario.Background = new SolidColorBrush(nuevoColor);
            }
            else
            {
                if (InputInspectorColorHex != null) InputInspectorColorHex.Text = hex;
                if (VistaPreviaColor != null) VistaPreviaColor.Background = new SolidColorBrush(nuevoColor);
            }

            // AplicarColorSeleccion then receives a new brush and the same editSecundario value,
            // so it changes the colour whose hex box was just updated.
            actSliders = false;

            // Aplicar el color al elemento del dashboard en tiempo real
            AplicarColorSeleccion(new SolidColorBrush(nuevoColor), editSecundario);
        }
    }
}
