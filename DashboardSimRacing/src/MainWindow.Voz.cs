/*
 * Turns recognized driver speech into dashboard actions and into spoken, translated engineer
 * replies. ReconocedorVoz_SpeechRecognized echoes a confident transcript into the AI subtitle
 * widgets. It then lets ProcesarOrdenDirectaVoz handle Spanish keyword commands: a mode toggle, or
 * a key code that is first tried as a matching dashboard button and otherwise sent with
 * PulsarTecla. Any other phrase goes to the AI on a background task, together with a telemetry
 * context. HablarIngeniero takes a Spanish message, shows it, and speaks its translation in a
 * voice chosen for idiomaActual. GenerarTraduccionesFraseVozIA builds the English, French, Italian
 * and German texts, and RegistrarYTraducirFraseVozIA caches them in tablaTraducciones and returns
 * the one for the current language.
 */
using System;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Speech.Synthesis;
using System.Speech.Recognition;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {

        /// <summary>
        /// Rewrites the header and body of every AI, subtitle and coach widget on the canvas. Both
        /// texts are rebuilt from Spanish originals, so calling this after a language change
        /// renders the widgets in the new language. A null or empty argument keeps the last stored
        /// message. Every matching widget receives the same body text, coach widgets included.
        /// </summary>
        private void ActualizarWidgetsMenu14EnLienzo(string nuevoMensajeEs = null)
        {
            // Returns before anything is stored, so a message passed before the canvas exists is
            // lost.
            if (LienzoDashboard == null) return;
            // The stored message persists across calls and becomes the body for later calls that
            // pass no text.
            if (!string.IsNullOrEmpty(nuevoMensajeEs)) ultimoMensajeIngenieroEs = nuevoMensajeEs;
            SincronizarTraduccionesMenu14IA();

            // Trimmed and upper-cased, with "BONO" as the default when the box is missing or
            // blank; e.g. " marc " gives the header "MARC (Ingeniero):".
            string nombreIngeniero = (InputNombreIngeniero != null && !string.IsNullOrWhiteSpace(InputNombreIngeniero.Text)) ? InputNombreIngeniero.Text.Trim().ToUpperInvariant() : "BONO";
            // The pilot name is used only in the default engineer body, and only when no message
            // has ever been stored.
            string nombrePiloto = (InputNombrePiloto != null && !string.IsNullOrWhiteSpace(InputNombrePiloto.Text)) ? InputNombrePiloto.Text.Trim() : "Leo";

            string prefijoRes = nombreIngeniero + " (Ingeniero):";
            string prefijoCoach = "💡 LIVE COACH ADVICE";

            // Only direct children of the canvas are inspected; widgets nested deeper are not
            // reached.
            foreach (UIElement uie in LienzoDashboard.Children)
            {
                if (uie is FrameworkElement fw && fw.Tag != null)
                {
                    string t = fw.Tag.ToString();
                    // Tags are matched by substring, so one widget can qualify through several of
                    // these words.
                    if (t.Contains("FENSAVEX_AI") || t.Contains("Subtitles") || t.Contains("LiveCoach") || t.Contains("IA_"))
                    {
                        // The radio status widget matches "IA_" but its Border is recoloured by
                        // CambiarColorTestigoMicro, so its text is left alone.
                        if (t.Contains("RadioStatus")) continue;

                        Viewbox vb = fw as Viewbox;
                        // A widget is either a Viewbox wrapping a Grid or a bare Grid; any other
                        // shape leaves grid null and the widget is skipped.
                        Grid grid = vb != null ? vb.Child as Grid : fw as Grid;
                        if (grid != null && grid.Children.Count > 0)
                        {
                            foreach (UIElement inner in grid.Children)
                            {
                                // Only StackPanels with at least two children are used; child 0 is
                                // treated as the header and child 1 as the body, and children that
                                // are not TextBlocks are ignored.
                                if (inner is StackPanel inside && inside.Children.Count >= 2)
                                {
                                    TextBlock header = inside.Children[0] as TextBlock;
                                    if (header != null)
                                    {
                                        string originalHeader = t.Contains("LiveCoach") ? prefijoCoach : prefijoRes;
                                        // The Spanish source is recorded against the TextBlock
                                        // itself, so each refresh replaces that control's entry
                                        // instead of adding another one.
                                        textosOriginalesEs[header] = originalHeader;
                                        header.Text = RegistrarYTraducirFraseVozIA(originalHeader);
                                    }
                                    TextBlock body = inside.Children[1] as TextBlock;
                                    if (body != null)
                                    {
                                        // Precedence is the latest stored message, then a fixed
                                        // coach sample for LiveCoach widgets, then a fixed
                                        // engineer sample that includes the pilot name.
                                        string originalBody = !string.IsNullOrEmpty(ultimoMensajeIngenieroEs) ? ultimoMensajeIngenieroEs : (t.Contains("LiveCoach") ? "Frena 5m antes en Curva 3" : "Copiado " + nombrePiloto + ", vamos a subir el Brake Bias al 56%.");
                                        textosOriginalesEs[body] = originalBody;
                                        body.Text = RegistrarYTraducirFraseVozIA(originalBody);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        // =============================================================================
        // 🎤 MICRÓFONO CON COMANDOS DIRECTOS
        // =============================================================================
        private void ReconocedorVoz_SpeechRecognized(object sender, SpeechRecognizedEventArgs e)
        {
            // Results at or below 0.35 confidence (System.Speech reports 0 to 1) are dropped
            // entirely: no subtitle, no command and no AI call.
            if (e.Result.Confidence > 0.35f)
            {
                string loQueDijoElPiloto = e.Result.Text;
                // idiomaActual values other than en, fr, it and de get the Spanish prefix. The
                // prefixed transcript normally matches no known phrase, so the translators return
                // it unchanged and it is shown as spoken.
                string prefixUsuario = idiomaActual == "en" ? "YOU: " : idiomaActual == "fr" ? "VOUS : " : idiomaActual == "it" ? "TU: " : idiomaActual == "de" ? "DU: " : "TÚ: ";
                ActualizarWidgetsMenu14EnLienzo(prefixUsuario + loQueDijoElPiloto);
                // A recognized command ends the handling here, so the AI is never consulted for
                // it.
                if (ProcesarOrdenDirectaVoz(loQueDijoElPiloto)) return;

                // The context is built on this thread before the task starts, so the AI call
                // receives a finished string.
                string contextoCoche = GenerarContextoTelemetria();
                // The echoed transcript is replaced by a placeholder on the UI thread until the AI
                // reply arrives.
                Application.Current.Dispatcher.Invoke(() => { ActualizarWidgetsMenu14EnLienzo("ANALIZANDO..."); });
                // The task is fire-and-forget; exceptions raised inside it are not observed by
                // this handler.
                Task.Run(() => { ConsultarInteligenciaArtificial(loQueDijoElPiloto, contextoCoche); });
            }
        }

        /// <summary>
        /// Returns true when the phrase triggered a mode change or a key or button action, and
        /// false so the caller falls back to the AI.
        /// </summary>
        private bool ProcesarOrdenDirectaVoz(string fraseOriginal)
        {
            if (string.IsNullOrWhiteSpace(fraseOriginal)) return false;
            // Lower-cases the phrase and strips acute accents from the vowels so keywords can be
            // written without them; e.g. "Sube la TRACCIÓN" becomes "sube la traccion". Other
            // diacritics are left untouched.
            string f = fraseOriginal.ToLowerInvariant().Replace("á", "a").Replace("é", "e").Replace("í", "i").Replace("ó", "o").Replace("ú", "u");

            // Mode phrases are checked before actuator phrases, so "modo carrera" wins even if the
            // phrase also mentions lights. The toggle runs only when the mode differs, but the
            // confirmation is spoken every time.
            if (f.Contains("modo entrenamiento")) { Application.Current.Dispatcher.Invoke(() => { if (!modoEntrenamientoIA) AlternarModoIngenieroIA(); HablarIngeniero("Copiado. Modo entrenamiento y ayudas activadas."); }); return true; }
            if (f.Contains("modo carrera")) { Application.Current.Dispatcher.Invoke(() => { if (modoEntrenamientoIA) AlternarModoIngenieroIA(); HablarIngeniero("Copiado. Modo carrera activo. Pantalla bloqueada y estrategia en vivo."); }); return true; }
            // Either phrase just toggles, so saying "mostrar ayudas" while the HUD is visible
            // hides it. The spoken text reads hudVisibleManualIA after the toggle.
            if (f.Contains("mostrar ayudas") || f.Contains("ocultar ayudas")) { Application.Current.Dispatcher.Invoke(() => { AlternarHudAyudaIA(); HablarIngeniero(hudVisibleManualIA ? "Visor de ayudas activado en pantalla." : "Visor de ayudas oculto."); }); return true; }
            // Only "secundario" passes true; "pantalla principal" passes false.
            if (f.Contains("pantalla principal") || f.Contains("monitor secundario")) { Application.Current.Dispatcher.Invoke(() => { AlternarPantallaIngenieroIA(f.Contains("secundario")); }); return true; }

            // Zero means no actuator matched, and the method then returns false.
            byte teclaEnviar = 0;
            // Left empty for brake bias, which skips the button search and always sends the key.
            string tagBotonBuscar = "";
            string confirmacionVoz = "";

            // Keywords are substrings, and the first branch in this order wins. Tracked levels
            // change here before any key or button acts: TC and ABS step by 1 and are clamped to
            // 0–12 (12 stays 12). Brake bias moves by 0.5 and is rounded to one decimal with no
            // clamp (56.0 becomes 56.5). The engine map cycles through (x % 4) + 1, so 4 becomes 1
            // and 2 becomes 3.
            if (f.Contains("luces") || f.Contains("faros")) { teclaEnviar = 0x4C; tagBotonBuscar = "LUZ"; confirmacionVoz = "Copiado, accionando luces."; }
            else if (f.Contains("limpiaparabrisas") || f.Contains("limpias")) { teclaEnviar = 0x57; tagBotonBuscar = "WIPER"; confirmacionVoz = "Copiado, accionando limpiaparabrisas."; }
            else if (f.Contains("limitador") || f.Contains("pit limiter")) { teclaEnviar = 0x50; tagBotonBuscar = "PIT"; confirmacionVoz = "Copiado, limitador de boxes."; }
            else if (f.Contains("contacto") || f.Contains("ignicion") || f.Contains("arranca")) { teclaEnviar = 0x49; tagBotonBuscar = "IGN"; confirmacionVoz = "Copiado, accionando contacto."; }
            else if ((f.Contains("sube") || f.Contains("subir") || f.Contains("mas")) && (f.Contains("traccion") || f.Contains("tc"))) { teclaEnviar = 0x54; tagBotonBuscar = "TC"; sTcLvl = Math.Min(12, sTcLvl + 1); confirmacionVoz = "Copiado, subiendo un punto el control de tracción."; }
            else if ((f.Contains("baja") || f.Contains("bajar") || f.Contains("menos")) && (f.Contains("traccion") || f.Contains("tc"))) { teclaEnviar = 0x59; tagBotonBuscar = "TC"; sTcLvl = Math.Max(0, sTcLvl - 1); confirmacionVoz = "Copiado, bajando un punto el control de tracción."; }
            else if ((f.Contains("sube") || f.Contains("subir") || f.Contains("mas")) && f.Contains("abs")) { teclaEnviar = 0x41; tagBotonBuscar = "ABS"; sAbsLvl = Math.Min(12, sAbsLvl + 1); confirmacionVoz = "Copiado, subiendo un punto el ABS."; }
            else if ((f.Contains("baja") || f.Contains("bajar") || f.Contains("menos")) && f.Contains("abs")) { teclaEnviar = 0x5A; tagBotonBuscar = "ABS"; sAbsLvl = Math.Max(0, sAbsLvl - 1); confirmacionVoz = "Copiado, bajando un punto el ABS."; }
            else if (f.Contains("adelanta frenada") || f.Contains("sube reparto") || f.Contains("freno delante")) { teclaEnviar = 0x42; sBBias = Math.Round(sBBias + 0.5, 1); confirmacionVoz = "Copiado, adelantando reparto de frenada medio punto."; }
            else if (f.Contains("atrasa frenada") || f.Contains("baja reparto") || f.Contains("freno detras")) { teclaEnviar = 0x4E; sBBias = Math.Round(sBBias - 0.5, 1); confirmacionVoz = "Copiado, atrasando reparto de frenada medio punto."; }
            else if (f.Contains("mapa motor")) { teclaEnviar = 0x4D; tagBotonBuscar = "MAP"; sEngMap = (sEngMap % 4) + 1; confirmacionVoz = "Copiado, cambiando mapa de motor."; }

            if (teclaEnviar != 0)
            {
                // Runs synchronously on the UI thread because it walks dashboard elements and
                // writes TextBlocks; the caller waits until it finishes.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    bool matched = false;
                    if (!string.IsNullOrEmpty(tagBotonBuscar))
                    {
                        // Only Viewbox keys that wrap a Grid are examined. A button matches when
                        // one of its TextBlocks, upper-cased, contains the tag and its entry has
                        // Tipo > 0; e.g. "PIT LIMITER" matches "PIT". The first match fires and
                        // stops both loops.
                        foreach (var kvp in dicAcciones)
                        {
                            if (kvp.Key is Viewbox vb && vb.Child is Grid gridBtn)
                            {
                                foreach (UIElement el in gridBtn.Children)
                                {
                                    if (el is TextBlock tb && tb.Text.ToUpperInvariant().Contains(tagBotonBuscar) && kvp.Value.Tipo > 0)
                                    {
                                        EjecutarAccionBotonTactil(kvp.Key, kvp.Value.Comando, kvp.Value.Tipo);
                                        matched = true;
                                        break;
                                    }
                                }
                            }
                            // The inner break leaves only the TextBlock loop, so the outer loop is
                            // stopped here as well.
                            if (matched) break;
                        }
                    }
                    // The key is pressed only when no button handled the command, so one command
                    // never fires both a button and a key. The key press runs on the thread pool.
                    if (!matched) { byte tKey = teclaEnviar; Task.Run(() => { PulsarTecla(tKey); }); }

                    // Diagnostic TextBlocks are looked up by tag and skipped when absent. They
                    // show the phrase as spoken, upper-cased, rather than the normalized copy.
                    TextBlock accionSt = BuscarElementoPorTagIA(LienzoDashboard, "IAG_DiagFallo") as TextBlock;
                    if (accionSt != null) accionSt.Text = "🎙️ ORDEN DE VOZ EJECUTADA: \"" + fraseOriginal.ToUpperInvariant() + "\"";
                    TextBlock confirmUI = BuscarElementoPorTagIA(LienzoDashboard, "IAG_DiagConsejo") as TextBlock;
                    if (confirmUI != null) confirmUI.Text = "⚡ ACCIÓN ENVIADA AL SIMULADOR: " + confirmacionVoz;
                    // The Spanish confirmation is translated and spoken by HablarIngeniero.
                    HablarIngeniero(confirmacionVoz);
                });
                return true;
            }
            return false;
        }

        /// <summary>
        /// When recognition ends, the listening flag is cleared, which unblocks HablarIngeniero,
        /// and the microphone indicator returns to its idle colours.
        /// </summary>
        private void ReconocedorVoz_RecognizeCompleted(object sender, RecognizeCompletedEventArgs e) { escuchandoRadio = false; CambiarColorTestigoMicro(false); }
        /// <summary>
        /// Recolours the radio status widget: red border on a dark red fill while listening, sky
        /// blue on a dark blue fill otherwise. The tag must equal "IA_RadioStatus" exactly, the
        /// widget must be a Viewbox over a Grid, and only a Border that is the Grid's first child
        /// is changed.
        /// </summary>
        private void CambiarColorTestigoMicro(bool activo)
        {
            // Invoke lets recognizer callbacks on other threads call this safely with respect to
            // WPF thread affinity.
            Application.Current.Dispatcher.Invoke(() =>
            {
                foreach (UIElement comp in LienzoDashboard.Children)
                {
                    if (comp is FrameworkElement fw)
                    {
                        if (fw.Tag?.ToString() == "IA_RadioStatus")
                        {
                            Viewbox vb = fw as Viewbox;
                            if (vb != null && vb.Child is Grid grid && grid.Children.Count > 0)
                            {
                                Border border = grid.Children[0] as Border;
                                if (border != null)
                                {
                                    border.BorderBrush = activo ? Brushes.Red : Brushes.DeepSkyBlue;
                                    border.Background = activo ? new SolidColorBrush(Color.FromRgb(40, 15, 15)) : new SolidColorBrush(Color.FromRgb(15, 25, 40));
                                }
                            }
                        }
                    }
                }
            });
        }



        /// <summary>
        /// Writes only when the text differs.
        /// </summary>
        private void ActualizarTextoOptimizado(TextBlock elemento, string nuevoTexto) { if (elemento.Text != nuevoTexto) elemento.Text = nuevoTexto; }
        /// <summary>
        /// Changes of 0.1 or less are ignored and are measured against the displayed value; e.g.
        /// 50.0 to 50.08 is skipped, but a later 50.16 is 0.16 away from 50.0 and is applied.
        /// </summary>
        private void ActualizarBarraOptimizada(ProgressBar barra, double nuevoValor) { if (Math.Abs(barra.Value - nuevoValor) > 0.1) barra.Value = nuevoValor; }
        /// <summary>
        /// Takes a Spanish message. While the microphone is listening, every message is suppressed
        /// except those containing "Interferencias", so the engineer does not talk over the driver.
        /// </summary>
        private void HablarIngeniero(string mensajeTexto)
        {
            if (escuchandoRadio && !mensajeTexto.Contains("Interferencias")) return;
            string traduccionVoz = RegistrarYTraducirFraseVozIA(mensajeTexto);
            ActualizarWidgetIngenieroUI(traduccionVoz);
            // The canvas widgets receive the Spanish text because ActualizarWidgetsMenu14EnLienzo
            // translates it itself.
            ActualizarWidgetsMenu14EnLienzo(mensajeTexto);

            // Any failure outside voice selection shows "ERROR DE AUDIO" in the widgets, and that
            // text also replaces the stored latest message.
            try
            {
                // Cancels queued or playing speech so the newest message interrupts the previous
                // one instead of waiting behind it.
                sintetizadorVoz.SpeakAsyncCancelAll();
                sintetizadorVoz.Rate = 1;
                sintetizadorVoz.Volume = 100;
                // An unset language defaults to "es". Unknown codes map to the es-ES culture for
                // the hint fallback, but the installed-voice scan still looks for the unknown
                // code.
                string lang = string.IsNullOrEmpty(idiomaActual) ? "es" : idiomaActual.ToLowerInvariant();
                string culturaDestino = lang == "en" ? "en-US" : lang == "fr" ? "fr-FR" : lang == "it" ? "it-IT" : lang == "de" ? "de-DE" : "es-ES";
                try
                {
                    VoiceInfo safeVoice = null;
                    // Keeps the last enabled voice of the language and stops at the first male
                    // one, so a male voice is preferred and otherwise the last match is used.
                    foreach (var installed in sintetizadorVoz.GetInstalledVoices())
                    {
                        if (installed.Enabled && installed.VoiceInfo.Culture.TwoLetterISOLanguageName.Equals(lang, StringComparison.OrdinalIgnoreCase))
                        {
                            safeVoice = installed.VoiceInfo;
                            if (installed.VoiceInfo.Gender == VoiceGender.Male) break;
                        }
                    }
                    // With no installed match, selection falls back to hints for a male voice in
                    // the target culture. Any failure in this block is swallowed, and the message
                    // is then spoken with the voice already selected.
                    if (safeVoice != null) sintetizadorVoz.SelectVoice(safeVoice.Name);
                    else sintetizadorVoz.SelectVoiceByHints(VoiceGender.Male, VoiceAge.NotSet, 0, new System.Globalization.CultureInfo(culturaDestino));
                }
                catch { }
                // SpeakAsync returns at once; a later call cancels it at the SpeakAsyncCancelAll
                // step.
                sintetizadorVoz.SpeakAsync(traduccionVoz);
            }
            catch (Exception) { ActualizarWidgetsMenu14EnLienzo("ERROR DE AUDIO"); }
        }

        /// <summary>
        /// Returns the translations in the order English, French, Italian, German, matching the
        /// indexes used by RegistrarYTraducirFraseVozIA. The lookup order is the cached table by
        /// exact key, then exact fixed phrases, then substring and prefix templates, then four
        /// copies of the Spanish text.
        /// </summary>
        private string[] GenerarTraduccionesFraseVozIA(string msgEs)
        {
            string pilotoVoz = (InputNombrePiloto != null && !string.IsNullOrWhiteSpace(InputNombrePiloto.Text)) ? InputNombrePiloto.Text.Trim() : "Leo";
            string[] diccionario;
            // A cached entry wins over everything below, so an exact Spanish text keeps the
            // translation first computed for it, including any pilot name or numbers embedded at
            // that time.
            if (tablaTraducciones != null && tablaTraducciones.TryGetValue(msgEs, out diccionario)) return diccionario;

            // Frases base
            if (msgEs == "Sistema de telemetría activo. Listos para salir a pista.") return new string[] { "Telemetry system active. Ready to hit the track.", "Système de télémétrie actif. Prêt à prendre la piste.", "Sistema di telemetria attivo. Pronti a scendere in pista.", "Telemetriesystem aktiv. Bereit für die Strecke." };
            // These phrases match only on exact equality; any difference in wording or punctuation
            // from the caller's Spanish string falls through to the fallback.
            if (msgEs == "Piloto, necesitas introducir tu clave API en el inspector para que podamos hablar.") return new string[] { "Driver, you need to enter your API key in the inspector so we can talk.", "Pilote, vous devez entrer votre clé API dans l'inspecteur pour communiquer.", "Pilota, devi inserire la tua chiave API nell'ispettore per poter parlare.", "Fahrer, bitte gib deinen API-Schlüssel im Inspektor ein, damit wir funken können." };
            if (msgEs == "Canal de radio saturado. Dame unos segundos para enfriar el sistema.") return new string[] { "Radio channel busy. Give me a few seconds to cool down the system.", "Canal radio saturé. Donnez-moi quelques secondes pour refroidir le système.", "Canale radio saturo. Dammi qualche secondo per raffreddare il sistema.", "Funkkanal ausgelastet. Gib mir ein paar Sekunden zum Abkühlen." };
            if (msgEs == "Interferencias en la radio. Repite el mensaje por favor.") return new string[] { "Radio interference. Please repeat the message.", "Interférences radio. Répétez le message s'il vous plaît.", "Interferenze radio. Ripeti il messaggio per favore.", "Funkstörung. Bitte wiederhole die Nachricht." };
            if (msgEs == "Error de radio. No logro conectar con el satélite.") return new string[] { "Radio error. Unable to connect to the satellite.", "Erreur radio. Impossible de se connecter au satellite.", "Errore radio. Impossibile connettersi al satellite.", "Funkfehler. Keine Verbindung zum Satelliten." };
            if (msgEs == "Fallo interno en el sistema de comunicaciones.") return new string[] { "Internal failure in the communications system.", "Panne interne du système de communication.", "Guasto interno nel sistema di comunicazione.", "Interner Fehler im Kommunikationssystem." };
            if (msgEs == "Modo carrera activo. El salto a pantalla principal está bloqueado por seguridad.") return new string[] { "Race mode active. Moving to the main screen is locked for safety.", "Mode course actif. Le passage à l'écran principal est verrouillé par sécurité.", "Modalità gara attiva. Il passaggio allo schermo principale è bloccato per sicurezza.", "Rennmodus aktiv. Wechsel auf den Hauptbildschirm ist aus Sicherheitsgründen gesperrt." };
            if (msgEs == "Las ayudas visuales en pantalla están desactivadas en modo carrera.") return new string[] { "On-screen visual assists are disabled in race mode.", "Les aides visuelles à l'écran sont désactivées en mode course.", "Gli aiuti visivi su schermo sono disattivati in modalità gara.", "Visuelle Fahrhilfen sind im Rennmodus deaktiviert." };
            if (msgEs == "Copiado. Modo entrenamiento y ayudas activadas.") return new string[] { "Copy that. Training mode and visual assists activated.", "Bien reçu. Mode entraînement et aides activés.", "Ricevuto. Modalità allenamento e aiuti attivati.", "Verstanden. Trainingsmodus und Fahrhilfen aktiviert." };
            if (msgEs == "Copiado. Modo carrera activo. Pantalla bloqueada y estrategia en vivo.") return new string[] { "Copy that. Race mode active. Screen locked and live strategy enabled.", "Bien reçu. Mode course actif. Écran verrouillé et stratégie en direct.", "Ricevuto. Modalità gara attiva. Schermo bloccato e strategia live.", "Verstanden. Rennmodus aktiv. Bildschirm gesperrt und Live-Strategie aktiv." };
            if (msgEs == "Visor de ayudas activado en pantalla.") return new string[] { "Heads-up display assists enabled on screen.", "Visor d'aides activé à l'écran.", "Visore aiuti attivato sullo schermo.", "HUD-Fahrhilfen auf dem Bildschirm aktiviert." };
            if (msgEs == "Visor de ayudas oculto.") return new string[] { "Heads-up display assists hidden.", "Visor d'aides masqué.", "Visore aiuti nascosto.", "HUD-Fahrhilfen ausgeblendet." };
            // These eleven phrases mirror, one for one, the actuator confirmations built in
            // ProcesarOrdenDirectaVoz.
            if (msgEs == "Copiado, accionando luces.") return new string[] { "Copy that, toggling headlights.", "Bien reçu, activation des phares.", "Ricevuto, azionamento luci.", "Verstanden, schalte Licht um." };
            if (msgEs == "Copiado, accionando limpiaparabrisas.") return new string[] { "Copy that, toggling wipers.", "Bien reçu, activation des essuie-glaces.", "Ricevuto, azionamento tergicristalli.", "Verstanden, schalte Scheibenwischer um." };
            if (msgEs == "Copiado, limitador de boxes.") return new string[] { "Copy that, pit lane limiter.", "Bien reçu, limiteur de stand.", "Ricevuto, limitatore box.", "Verstanden, Boxengassen-Begrenzer." };
            if (msgEs == "Copiado, accionando contacto.") return new string[] { "Copy that, toggling ignition.", "Bien reçu, activation du contact.", "Ricevuto, azionamento contatto.", "Verstanden, schalte Zündung." };
            if (msgEs == "Copiado, subiendo un punto el control de tracción.") return new string[] { "Copy that, increasing traction control by one click.", "Bien reçu, augmentation du contrôle de traction d'un cran.", "Ricevuto, aumento di un punto il controllo trazione.", "Verstanden, erhöhe Traktionskontrolle um eine Stufe." };
            if (msgEs == "Copiado, bajando un punto el control de tracción.") return new string[] { "Copy that, decreasing traction control by one click.", "Bien reçu, diminution du contrôle de traction d'un cran.", "Ricevuto, abbasso di un punto il controllo trazione.", "Verstanden, senke Traktionskontrolle um eine Stufe." };
            if (msgEs == "Copiado, subiendo un punto el ABS.") return new string[] { "Copy that, increasing ABS by one click.", "Bien reçu, augmentation de l'ABS d'un cran.", "Ricevuto, aumento di un punto l'ABS.", "Verstanden, erhöhe ABS um eine Stufe." };
            if (msgEs == "Copiado, bajando un punto el ABS.") return new string[] { "Copy that, decreasing ABS by one click.", "Bien reçu, diminution de l'ABS d'un cran.", "Ricevuto, abbasso di un punto l'ABS.", "Verstanden, senke ABS um eine Stufe." };
            if (msgEs == "Copiado, adelantando reparto de frenada medio punto.") return new string[] { "Copy that, moving brake bias forward half a percent.", "Bien reçu, répartition de freinage avancée d'un demi-point.", "Ricevuto, sposto il bilanciamento freni in avanti di mezzo punto.", "Verstanden, Bremsbalance um einen halben Punkt nach vorne." };
            if (msgEs == "Copiado, atrasando reparto de frenada medio punto.") return new string[] { "Copy that, moving brake bias rearward half a percent.", "Bien reçu, répartition de freinage reculée d'un demi-point.", "Ricevuto, sposto il bilanciamento freni indietro di mezzo punto.", "Verstanden, Bremsbalance um einen halben Punkt nach hinten." };
            if (msgEs == "Copiado, cambiando mapa de motor.") return new string[] { "Copy that, switching engine map.", "Bien reçu, changement de cartographie moteur.", "Ricevuto, cambio mappa motore.", "Verstanden, wechsle Motorkennfeld." };

            // Consejos de entrenamiento
            if (msgEs.Contains("estás soltando el freno demasiado rápido"))
                return new string[] { pilotoVoz + ", you are releasing the brake too quickly into the apex. Hold twenty percent brake to load the front end.", pilotoVoz + ", vous relâchez le frein trop vite à la corde. Gardez vingt pour cent de frein pour charger l'avant.", pilotoVoz + ", stai rilasciando il freno troppo velocemente all'apice. Mantieni il venti percento di freno per caricare l'anteriore.", pilotoVoz + ", du löst die Bremse am Scheitelpunkt zu schnell. Halte zwanzig Prozent Bremsdruck für mehr Vorderachsgrip." };
            // Matched by substring, and the seconds come from segundosCoastVueltaIA at call time,
            // not from the Spanish text. ToString("0.0") uses the current culture, so 2.34 reads
            // "2.3", or "2,3" in a comma-decimal culture.
            if (msgEs.Contains("Atento en mitad de curva, dejas correr el coche"))
                return new string[] { "Careful mid-corner, you are coasting for " + segundosCoastVueltaIA.ToString("0.0") + " seconds without throttle or brake. Brake five meters later.",  "Attention à mi-virage, vous laissez rouler la voiture " + segundosCoastVueltaIA.ToString("0.0") + " secondes sans gaz ni frein. Freinez cinq mètres plus tard.",  "Attento a centro curva, lasci scorrere l'auto per " + segundosCoastVueltaIA.ToString("0.0") + " secondi senza gas né freno. Ritarda la frenata di cinque metri.",  "Achtung in der Kurvenmitte, du rollst " + segundosCoastVueltaIA.ToString("0.0") + " Sekunden ohne Gas und Bremse. Bremse fünf Meter später." };
            if (msgEs.Contains("El control de tracción te está cortando potencia"))
                return new string[] { "Traction control is cutting power on exit. Unwind the steering wheel a bit more before going full throttle.", "Le contrôle de traction coupe la puissance en sortie. Redressez un peu plus le volant avant d'accélérer à fond.", "Il controllo trazione taglia potenza in uscita. Raddrizza un po' di più il volante prima di dare tutto gas.", "Die Traktionskontrolle regelt am Ausgang Leistung weg. Öffne die Lenkung etwas mehr, bevor du Vollgas gibst." };
            // The pilot name is inserted into every language.
            if (msgEs.Contains("Buen paso por curva"))
                return new string[] { "Good cornering pace " + pilotoVoz + ". Clean braking transition, use all the outside kerb on exit.", "Bon passage en courbe " + pilotoVoz + ". Transition de freinage propre, utilisez tout le vibreur extérieur en sortie.", "Buona percorrenza in curva " + pilotoVoz + ". Transizione di frenata pulita, sfrutta tutto il cordolo esterno in uscita.", "Gutes Kurventempo " + pilotoVoz + ". Sauberer Bremsübergang, nutze am Ausgang den gesamten äußeren Kerb." };

            // Telemetría de carrera
            if (msgEs.Contains("frenos delanteros por encima de setecientos grados"))
                return new string[] { "Warning " + pilotoVoz + ", front brakes are over seven hundred degrees. Lift a few meters earlier on the straight.", "Attention " + pilotoVoz + ", freins avant à plus de sept cents degrés. Soulagez quelques mètres plus tôt en ligne droite.", "Attenzione " + pilotoVoz + ", freni anteriori oltre settecento gradi. Alza il piede qualche metro prima in rettilineo.", "Achtung " + pilotoVoz + ", Vorderbremsen über siebenhundert Grad. Geh auf der Geraden ein paar Meter früher vom Gas." };
            // Matched by prefix, and the gap is read from sGapA, not parsed from the message, so
            // the two can differ if sGapA has changed since the Spanish text was built.
            if (msgEs.StartsWith("Rival de delante a "))
                return new string[] { "Car ahead at " + sGapA.ToString("0.0") + " seconds. You are in attack range, prioritize exit traction.", "Voiture devant à " + sGapA.ToString("0.0") + " secondes. Vous êtes à portée d'attaque, privilégiez la motricité en sortie.", "Auto davanti a " + sGapA.ToString("0.0") + " secondi. Sei in zona d'attacco, dai priorità alla trazione in uscita.", "Vordermann bei " + sGapA.ToString("0.0") + " Sekunden. Du bist in Schlagdistanz, priorisiere die Traktion am Ausgang." };
            if (msgEs.StartsWith("Coche de detrás muy encima"))
                return new string[] { "Car behind very close, at " + sGapB.ToString("0.0") + " seconds. Defend the inside line under braking.", "Voiture derrière très proche, à " + sGapB.ToString("0.0") + " secondes. Protégez l'intérieur au freinage.", "Auto dietro molto vicina, a " + sGapB.ToString("0.0") + " secondi. Difendi la linea interna in frenata.", "Hintermann sehr nah, bei " + sGapB.ToString("0.0") + " Sekunden. Verteidige beim Anbremsen die Innenbahn." };
            if (msgEs.StartsWith("Ritmo de carrera constante"))
                return new string[] { "Steady race pace and temperatures under control. Keep looking after the rear tyres.", "Rythme de course régulier et températures sous contrôle. Continuez à ménager les pneus arrière.", "Passo gara costante e temperature sotto controllo. Continua a gestire le gomme posteriori.", "Konstantes Renntempo und Temperaturen im grünen Bereich. Schone weiter die Hinterreifen." };
            // The fuel amount uses sFuelAdd only when it is above 0.5; otherwise 25 litres is
            // quoted.
            if (msgEs.StartsWith("Entrando a calle de boxes."))
            {
                // Math.Round rounds half to even, so 18.6 reads "19" and 12.5 reads "12".
                double sFA = sFuelAdd > 0.5 ? sFuelAdd : 25.0;
                return new string[] {  "Entering pit lane. Watch the sixty kilometers per hour speed limit. Ready to add " + Math.Round(sFA).ToString() + " liters and adjust pressures.",  "Entrée dans la voie des stands. Surveillez la limite de soixante kilomètres heure. Prêt à ajouter " + Math.Round(sFA).ToString() + " litres et ajuster les pressions.",  "Ingresso in corsia box. Attenzione al limite di sessanta chilometri orari. Pronti ad aggiungere " + Math.Round(sFA).ToString() + " litri e regolare le pressioni.",  "Boxeneinfahrt. Achte auf das Tempolimit von sechzig km/h. Bereit zum Nachtanken von " + Math.Round(sFA).ToString() + " Litern und Druckanpassung." }; }
            // Unknown text comes back as four copies of the Spanish, so every language shows it
            // unchanged; this array is also cached by the caller.
            return new string[] { msgEs, msgEs, msgEs, msgEs };
        }

        /// <summary>
        /// Returns null or whitespace input unchanged without caching it. Otherwise it builds or
        /// reuses the four translations, stores them under the Spanish text, and picks the one for
        /// idiomaActual; "es" and any unrecognized code return the original.
        /// </summary>
        private string RegistrarYTraducirFraseVozIA(string mensajeOriginal)
        {
            if (string.IsNullOrWhiteSpace(mensajeOriginal)) return mensajeOriginal;
            SincronizarTraduccionesMenu14IA();
            string[] traducciones = GenerarTraduccionesFraseVozIA(mensajeOriginal);
            // The entry is written after the lookup, so the next call for this text is served from
            // the cache inside GenerarTraduccionesFraseVozIA.
            if (tablaTraducciones != null) tablaTraducciones[mensajeOriginal] = traducciones;
            // The case indexes follow the array order produced by GenerarTraduccionesFraseVozIA.
            switch (idiomaActual)
            {
                case "en": return traducciones[0];
                case "fr": return traducciones[1];
                case "it": return traducciones[2];
                case "de": return traducciones[3];
                default: return mensajeOriginal;
            }
        }
    }
}
