/*
 * Holds the main window's shared state and the helpers the rest of the class relies on. It imports
 * Win32 functions for synthetic key presses, key-state polling and window placement. It looks up
 * engineer phrases with a fallback to English, and builds a Spanish speech recognizer that
 * combines a fixed command grammar with free dictation. Translation entries that embed the pilot
 * and engineer names are rebuilt whenever those inputs change or a language is picked from the
 * menu. Picking a language also refreshes the canvas widgets and re-translates the dashboard
 * canvas.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Windows.Threading;
using vJoyInterfaceWrap;
using System.Windows.Media.Media3D;
using Pfim;
using System.Xml.Linq;
using System.Speech.Recognition;
using System.Globalization;
using System.Windows.Controls.Primitives;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        #region 3. VARIABLES DE ESTADO
        private bool teclaRadioPulsadaAnteriormente = false;
        
        private vJoyInterfaceWrap.vJoy joystick;
        private bool vJoyIniciado = false;
        private FrameworkElement elementoSeleccionadoActual;
        private Point ptInicio; // Posición inicial del elemento/marco
        private Point ptDrag;   // Posición inicial de los datos/textos
        private Point ratonInicioDrag;    // Posición inicial donde clicaste el ratón
        
        private bool argInspector = false;
        private bool dragEnCurso = false;
        private bool actSliders = false;
        
        private bool editSecundario = false;
        private bool simActiva = false;
        private bool enModoCarrera = false;
        
        private bool camaraActiva = false;
        private bool camaraArrastrando = false;
        private bool esVersionPro = false;
        
        private double wIni, hIni, lIni, tIni, rotacionInicial;
        private double posicionOriginalIzquierda;
        private double posicionOriginalArriba;
        private ElementoVisual elCopiado;
        private Line lineaDbg;
        private int contadorSilencioIngeniero = 0;

        private DispatcherTimer simTimer;
        private DispatcherTimer timerRetrovisor;
        private int contadorFrames = 0;
        private WriteableBitmap videoStreamWpf;

        // Memoria RAM ACC
        private MemoryMappedFile mmf;
        private MemoryMappedViewAccessor accessor;

        private double sRpm, sMaxRpm, sSpd, sThr, sBrk, sClu, sStr, sTmp;
        private int sGear, sTick;
        private double sFuel, sMaxFuel, sFuelPerLap, sFuelLaps, sFuelAdd;
        private double sLapTime, sLastLap, sBestLap, sPB, sPred, sDelta, sSessBestDelta, sSec1, sSec2, sSec3, sGapA, sGapB;
        private double sBBias, sAbsLvl, sTcLvl, sTc2Lvl, sEngBrk, sEngMap, sMguk;
        private double sPsiFL, sPsiFR, sPsiRL, sPsiRR, sTireFL, sTireFR, sTireRL, sTireRR, sBrakeFL, sBrakeFR, sBrakeRL, sBrakeRR, sWearFL, sWearFR, sWearRL, sWearRR;
        private double sTimeLeft, sTimeOfDay, sPos, sLap, sTotalLaps, sAirT, sTrackT, sWaterT, sOilT;
        private int sPit, sAbsAct, sTcAct, sHL, sHB, sIndL, sIndR, sHaz, sWip, sIgn, sFY, sFB, sFG, sFW, sFBlk, sSpotL, sSpotR, sCoches;
        private int sRadarC1, sRadarC2, sRadarC3, sRadarC4;
        private double sRadX1, sRadY1, sRadX2, sRadY2, sRadX3, sRadY3, sRadX4, sRadY4, sTempFL, sTempFR, sTempRL, sTempRR;
        private double sMiX, sMiY; // 🟢 EL GPS DE COORDENADAS
        #endregion

        /// <summary>
        /// keybd_event injects a keyboard event for a virtual-key code: flag 0 sends key down and
        /// flag 0x0002 (KEYEVENTF_KEYUP) sends key up.
        /// </summary>
        [DllImport("user32.dll")]
        static extern void keybd_event(byte bVk, byte bScan, int dwFlags, int dwExtraInfo);

        /// <summary>
        /// GetAsyncKeyState reports the current physical state of a key; the high bit of the result
        /// is set while the key is held down.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern short GetAsyncKeyState(int vKey);

        /// <summary>
        /// DeleteObject releases a GDI handle, such as an HBITMAP, which garbage collection does
        /// not free.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// SetWindowPos moves, resizes or changes the Z order of a window by its native handle.
        /// </summary>
        [DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// GetWindowLong and SetWindowLong read and write a window attribute chosen by index, for
        /// example the style or extended style bits.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hwnd, int index);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hwnd, int index, int newStyle);

        /// <summary>
        /// Simulates one tap of a key: it sends key down, waits, then sends key up, with scan code
        /// 0 so only the virtual-key code is used.
        /// </summary>
        public void PulsarTecla(byte codigoTecla) {
            // The 50 ms sleep blocks the calling thread, so calling this on the UI thread stalls
            // rendering and timers for that time; without the gap some games miss a press and
            // release that arrive together.
            keybd_event(codigoTecla, 0, 0x0, 0); System.Threading.Thread.Sleep(50); keybd_event(codigoTecla, 0, 0x0002, 0);
        }

        // MULTI-IDIOMA INGENIERO IA
        private string ObtenerFraseIA(string clave)
        {
            // An unknown key returns the key text itself, so callers still get something to show
            // or speak.
            if (!frasesIngeniero.ContainsKey(clave))
            {
                return clave;
            }
            // If the phrase has no entry for the current language, the English entry is used
            // instead.
            if (!frasesIngeniero[clave].ContainsKey(idiomaActual))
            {
                return frasesIngeniero[clave]["en"];
            }
            return frasesIngeniero[clave][idiomaActual];
        }

        private SpeechRecognitionEngine reconocedorVoz;
        private bool escuchandoRadio = false;

        private void IniciarMotorReconocimiento()
        {
            // The language and name wiring runs outside the try, so it happens even when the
            // microphone or recognizer cannot be set up.
            InicializarIdiomasMenu14IA();

            try
            {
                // The engine is fixed to Spanish; if no recognizer for es-ES is installed, the
                // constructor throws and the catch below takes over.
                reconocedorVoz = new SpeechRecognitionEngine(new CultureInfo("es-ES"));
                // Throws when no audio input device is available, which also lands in the catch
                // below.
                reconocedorVoz.SetInputToDefaultAudioDevice();

                // Each entry must be spoken as a whole phrase. Several wordings are listed for the
                // same action, for example "sube traccion", "mas traccion" and "sube el tc".
                var acciones = new[]
                {
                    "enciende luces", "apaga luces", "luces", "faros",
                    "activa limpiaparabrisas", "apaga limpiaparabrisas", "limpiaparabrisas", "limpias",
                    "activa limitador", "quita limitador", "limitador", "pit limiter",
                    "contacto", "ignicion", "arranca el motor",
                    "sube traccion", "subir traccion", "mas traccion", "sube el tc",
                    "baja traccion", "bajar traccion", "menos traccion", "baja el tc",
                    "sube abs", "subir abs", "mas abs",
                    "baja abs", "bajar abs", "menos abs",
                    "adelanta frenada", "sube reparto de frenada", "freno delante",
                    "atrasa frenada", "baja reparto de frenada", "freno detras",
                    "cambia mapa motor", "sube mapa motor", "mapa motor",
                    "modo entrenamiento", "modo carrera",
                    "mostrar ayudas", "ocultar ayudas",
                    "pasar a pantalla principal", "volver a monitor secundario"
                };

                // The grammar culture matches the engine's es-ES culture so the phrases are
                // evaluated with Spanish pronunciation rules.
                Grammar gAcciones = new Grammar(new GrammarBuilder(new Choices(acciones))
                {
                    Culture = new CultureInfo("es-ES")
                });
                // 127 is the highest grammar priority in System.Speech, so when an utterance fits
                // both a command and dictation, the command grammar is chosen.
                gAcciones.Priority = 127;

                reconocedorVoz.LoadGrammar(gAcciones);
                // Dictation lets speech that is not a listed command still come through as free
                // text.
                reconocedorVoz.LoadGrammar(new DictationGrammar());

                // Handlers are only attached here; this method does not start recognition.
                reconocedorVoz.SpeechRecognized += ReconocedorVoz_SpeechRecognized;
                reconocedorVoz.RecognizeCompleted += ReconocedorVoz_RecognizeCompleted;
            }
            catch (Exception ex)
            {
                // A failure is only written to the console. reconocedorVoz can stay null, or hold
                // an engine with no grammars if the failure happened after construction.
                Console.WriteLine($"No se pudo iniciar el micrófono: {ex.Message}");
            }
        }

        private void InicializarIdiomasMenu14IA()
        {
            // Runs once right away so the name-dependent entries exist before the user edits
            // anything.
            SincronizarTraduccionesMenu14IA();

            // Every keystroke in either name box rebuilds the translation entries, so the table
            // follows the text as it is typed.
            if (InputNombrePiloto != null)
            {
                InputNombrePiloto.TextChanged += (s, e) => SincronizarTraduccionesMenu14IA();
            }

            if (InputNombreIngeniero != null)
            {
                InputNombreIngeniero.TextChanged += (s, e) => SincronizarTraduccionesMenu14IA();
            }

            if (MenuIdioma != null)
            {
                // Only MenuItem entries get the handler; any other item in the menu, such as a
                // separator, is skipped.
                foreach (object item in MenuIdioma.Items)
                {
                    if (item is MenuItem opcion)
                    {
                        opcion.Click += (s, e) =>
                        {
                            // Rebuilds the name-based entries first, then refreshes the canvas
                            // widgets, then translates the canvas into idiomaActual, so the
                            // translation step sees the current names.
                            SincronizarTraduccionesMenu14IA();
                            ActualizarWidgetsMenu14EnLienzo(null);
                            if (LienzoDashboard != null)
                            {
                                TraducirElementoUI(LienzoDashboard, idiomaActual);
                            }
                        };
                    }
                }
            }
        }

        private void SincronizarTraduccionesMenu14IA()
        {
            // Does nothing until the translation table exists.
            if (tablaTraducciones == null) return;

            // A blank or whitespace-only name falls back to a fixed default; a typed name is
            // trimmed.
            string piloto = InputNombrePiloto != null && !string.IsNullOrWhiteSpace(InputNombrePiloto.Text)
                ? InputNombrePiloto.Text.Trim()
                : "Jallera";
            // The engineer name is trimmed and upper-cased with the invariant culture, so " ana "
            // produces the key "ANA (Ingeniero):". The keys embed the names, so a rename adds new
            // entries and the entries built from older names remain in the table.
            string ingeniero = InputNombreIngeniero != null && !string.IsNullOrWhiteSpace(InputNombreIngeniero.Text)
                ? InputNombreIngeniero.Text.Trim().ToUpperInvariant()
                : "BONO";

            // TÍTULOS DE ROL (INGENIERO)
            tablaTraducciones[ingeniero + " (Ingeniero):"] = new string[] { ingeniero + " (Engineer):", ingeniero + " (Ingénieur) :", ingeniero + " (Ingegnere):", ingeniero + " (Ingenieur):" };

            // FRASES SIMULADAS EN PANTALLA
            tablaTraducciones["Copiado " + piloto + ", vamos a subir el Brake Bias al 56%."] = new string[] { "Copy " + piloto + ", let's raise the Brake Bias to 56%.", "Bien reçu " + piloto + ", on monte la répartition de freinage à 56%.", "Ricevuto " + piloto + ", alziamo il Brake Bias al 56%.", "Verstanden " + piloto + ", wir stellen die Bremsbalance auf 56%." };
            // Keys are the Spanish source text, and each array holds English, French, Italian and
            // German in that order, the same order as the other entries here.
            tablaTraducciones["💡 LIVE COACH ADVICE"] = new string[] { "💡 LIVE COACH ADVICE", "💡 CONSEIL LIVE COACH", "💡 CONSIGLIO LIVE COACH", "💡 LIVE-COACH-HINWEIS" };
            tablaTraducciones["Frena 5m antes en Curva 3"] = new string[] { "Brake 5m earlier in Turn 3", "Freinez 5m plus tôt au Virage 3", "Frena 5m prima in Curva 3", "Bremse 5m früher in Kurve 3" };

            // SISTEMA DE VOZ (ESCUCHANDO / ANALIZANDO)
            tablaTraducciones["ESCUCHANDO..."] = new string[] { "LISTENING...", "À L'ÉCOUTE...", "IN ASCOLTO...", "HÖRE ZU..." };
            // These entries cover the status texts of the voice system: listening, analysing, and
            // the audio and AI network errors.
            tablaTraducciones["ANALIZANDO..."] = new string[] { "ANALYZING...", "ANALYSE EN COURS...", "ANALISI IN CORSO...", "ANALYSIERE..." };
            tablaTraducciones["ERROR DE AUDIO"] = new string[] { "AUDIO ERROR", "ERREUR AUDIO", "ERRORE AUDIO", "AUDIOFEHLER" };
            tablaTraducciones["ERROR DE RED IA"] = new string[] { "AI NETWORK ERROR", "ERREUR RÉSEAU IA", "ERRORE RETE IA", "KI-NETZWERKFEHLER" };
        }

        private bool ganchoTraduccionLienzoActivo = false;
        private Point ptInicioCamara;

        #region Sesión 14: Modo Carrera multi-ventana IA
        private bool panelEnPantallaPrincipalIA = false;
        private bool graficaCongeladaIA = false;
        private bool enModoCarreraAnteriorIA = false;

        private bool teclaF9PulsadaAnt = false;
        private bool teclaF10PulsadaAnt = false;
        private bool teclaF11PulsadaAnt = false;
        private bool teclaEscPulsadaAnt = false;
        #endregion

        #region Sesión 15: Coaching IA de frenada (F10)
        private const int MAX_MUESTRAS_IA = 60;
        private double frenoAnteriorIA = 0;
        private double segundosCoastVueltaIA = 0;
        private double gapAheadAnteriorIA = 0;
        private int acumuladorFallosFrenoIA = 0;
        private int acumuladorFallosTcIA = 0;
        #endregion

        #region Sesión 17: Coaching IA level-up (sorpasos, banderas, radiosastres)
        private bool pitStopManualF8IA = false;
        private bool pitStopOverlayActivoIA = false;
        private bool teclaF8PulsadaAnt = false;
        private Viewbox panelPitStopOverlayIA = null;
        private DispatcherTimer timerGuardianPitIA = null;
        private int ticksSalidaPitIA = 0;
        private double segundosEnPitLaneIA = 0;
        private double segundosParadoBoxIA = 0;

        // Referencias a los TextBlocks dinámicos del overlay (se actualizan en cada tick del guardián).
        private Border pitHeaderBorder;
        private Border pitSpeedBox;
        private TextBlock pitTxtBanner, pitTxtVel, pitTxtVelEstado, pitTxtCronoLane, pitTxtCronoStop;
        private TextBlock pitTxtLitrosAdd, pitTxtLitrosSub, pitTxtTanque, pitTxtConsumo, pitTxtAutonomia, pitTxtFuelVeredicto;
        private TextBlock pitTxtRuedaFL, pitTxtAjFL, pitTxtWearFL;
        private TextBlock pitTxtRuedaFR, pitTxtAjFR, pitTxtWearFR;
        private TextBlock pitTxtRuedaRL, pitTxtAjRL, pitTxtWearRL;
        private TextBlock pitTxtRuedaRR, pitTxtAjRR, pitTxtWearRR;
        private Rectangle pitBarWearFL, pitBarWearFR, pitBarWearRL, pitBarWearRR;
        private TextBlock pitTxtCompuestoVeredicto, pitTxtTempAgua, pitTxtTempAceite, pitTxtTempFrenos, pitTxtConductos, pitTxtBiasSalida, pitTxtRadioNotas;
        #endregion

        #region Sesión 18: HUD de pedales sobre el juego (F12)
        private Window ventanaHudIA = null;
        private DispatcherTimer timerGuardianHudIA = null;
        private TextBlock hudTxtAccion, hudTxtObjetivo, hudTxtLinea;
        private Border hudMarcoCentral;
        private Rectangle hudAlaIzq, hudAlaDer, hudBarraFrenoReal, hudBarraGasReal;
        private Canvas hudCanvasLinea, hudCanvasPedales;
        private Ellipse hudPuntoIdeal, hudPuntoCoche;
        private Line hudMarcaFrenoIdeal, hudMarcaGasIdeal;
        #endregion
    }
}
