/*
 * Holds the dashboard designer's window state and builds it in the constructor. The field
 * initializers run first and create several lookup tables. Two translation tables are keyed by
 * Spanish text and carry English, French, Italian and German at indexes 0 to 3. A phrase table for
 * the engineer is keyed by message id and then by language code. Other fields seed the coach,
 * track-map and rival buffers. The constructor then loads the XAML, runs the camera-profile,
 * licence and recognition setup, reads a stored API key, tries to claim vJoy device 1, sets bitmap
 * scaling, creates the 50 ms timer and reapplies a saved language other than "es"; empty catch
 * blocks around the vJoy and language steps let the constructor finish even when those steps fail.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using System.Drawing;
using System.Net.Sockets;
using System.Linq;
using System.Collections.Generic;
using vJoyInterfaceWrap;
using Pfim;
using System.Speech.Synthesis;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// vJoy device id passed to GetVJDStatus, AcquireVJD and ResetVJD in the constructor. The
        /// wrapper takes it as a uint. Changing this one value changes which device all three calls
        /// address, so the status check, the acquisition and the reset always refer to the same
        /// device.
        /// </summary>
        private uint id_joystick = 1;
        /// <summary>
        /// Created during field initialization. C# runs field initializers before the constructor
        /// body, so this object already exists when InitializeComponent runs and before any setup
        /// call below.
        /// </summary>
        private ServidorTablet servidorWiFi = new ServidorTablet();
        /// <summary>
        /// modoInt and esqActiva start as empty strings rather than null. Nothing in the
        /// constructor assigns them, so a read before another assignment gets "" and no
        /// NullReferenceException on string members.
        /// </summary>
        private string modoInt = "";
        private string esqActiva = ""; 
        /// <summary>
        /// Language code of the current interface. It starts as "es", which matches the Spanish
        /// keys of both translation tables. The constructor calls AplicarIdioma only when the saved
        /// code is something other than "es". A saved "es", a missing file or an empty file
        /// therefore leads to no call at all.
        /// </summary>
        private string idiomaActual = "es";
        /// <summary>
        /// Seeded as WindowState.Maximized instead of the enum's default value, Normal. A read
        /// before any later assignment therefore yields Maximized, not Normal.
        /// </summary>
        private WindowState estadoOriginal = WindowState.Maximized;
        /// <summary>
        /// Maps canvas elements to their AccionBoton. FrameworkElement inherits DependencyObject's
        /// sealed, reference-based Equals and GetHashCode, so keys match by instance. Two
        /// identical-looking buttons, such as an element and its duplicate, need separate entries.
        /// An element taken off the canvas stays referenced here until its key is removed.
        /// </summary>
        private Dictionary<FrameworkElement, AccionBoton> dicAcciones = new Dictionary<FrameworkElement, AccionBoton>();
        
        /// <summary>
        /// A System.Drawing.Rectangle in integer pixels. Left and top are 0, width is 640 and
        /// height is 360. Right is 0 + 640 = 640 and Bottom is 0 + 360 = 360, a 16:9 area. This is
        /// an integer GDI type, not a WPF Rect of doubles.
        /// </summary>
        private Rectangle areaCaptura = new Rectangle(0, 0, 640, 360);
        /// <summary>
        /// Built from AppDomain.CurrentDomain.BaseDirectory, the folder the application was loaded
        /// from. The file therefore resolves to the same place whatever the current working
        /// directory is. This differs from the relative apikey_config.txt read in the constructor.
        /// </summary>
        private string archivoConfigCamara = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config_retrovisor.txt");
        /// <summary>
        /// Starts at 8000, the value any reader sees before another value is stored in it.
        /// </summary>
        private double maxRpmHistorico = 8000;
        /// <summary>
        /// Ten slots, indexes 0 to 9, each starting at 0.0. The parallel sRivalesY has the same
        /// length. Code reading both with one index relies on the lengths staying equal, and an
        /// index of 10 or more throws IndexOutOfRangeException.
        /// </summary>
        private double[] sRivalesX = new double[10];
        /// <summary>
        /// Same length as sRivalesX, also zero-filled at creation, so both arrays agree at every
        /// index before any value is written.
        /// </summary>
        private double[] sRivalesY = new double[10];
        /// <summary>
        /// Starts empty. It holds WPF Points with double coordinates, unlike the integer rectangle
        /// above. The gpsMin and gpsMax fields on the next line are its natural companions for
        /// scaling.
        /// </summary>
        private PointCollection puntosCircuito = new PointCollection();
        /// <summary>
        /// Bounds are seeded inverted: the minimums start at 999999 and the maximums at -999999.
        /// The first coordinate compared against them with &lt; and &gt; replaces all four. Until
        /// that happens, MaxX - MinX is -999999 - 999999 = -1999998, so a width or height computed
        /// too early is negative, not zero.
        /// </summary>
        private double gpsMinX = 999999, gpsMaxX = -999999, gpsMinY = 999999, gpsMaxY = -999999;

        /// <summary>
        /// Nested lookup. The outer key is a message id ("BoxAdvice", "BrakeAdvice", "TempWarning")
        /// and the inner key is a language code. Only "es" and "en" are present, and both levels
        /// use the default case-sensitive comparer. "fr", "it", "de" and "EN" are therefore missing
        /// keys: the indexer throws KeyNotFoundException for them, while TryGetValue returns false.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> frasesIngeniero = new Dictionary<string, Dictionary<string, string>>
        {
            { "BoxAdvice", new Dictionary<string, string> { { "es", "Box en esta vuelta." }, { "en", "Box this lap." } } },
            { "BrakeAdvice", new Dictionary<string, string> { { "es", "Frena 5 metros antes." }, { "en", "Brake 5 meters earlier." } } },
            { "TempWarning", new Dictionary<string, string> { { "es", "Temperatura alta." }, { "en", "Water temp high." } } }
        };

        /// <summary>
        /// Created with the window during field initialization. SpeechSynthesizer implements
        /// IDisposable. Until a voice or output is selected, it speaks with the system default
        /// voice through the default audio device.
        /// </summary>
        private SpeechSynthesizer sintetizadorVoz = new SpeechSynthesizer();
        /// <summary>
        /// Starts as an empty string rather than null, so equality and Length checks against it
        /// work before any message has been stored.
        /// </summary>
        private string ultimoMensajeIngenieroEs = "";
        /// <summary>
        /// Keyed by element instance, because DependencyObject seals Equals and GetHashCode to
        /// reference identity. Two controls with the same text therefore get separate entries. The
        /// dictionary holds strong references to its keys, so elements recorded here stay alive
        /// until their entries are removed.
        /// </summary>
        private Dictionary<DependencyObject, string> textosOriginalesEs = new Dictionary<DependencyObject, string>();
        /// <summary>
        /// Interface text table. Each key is the exact Spanish text, and each value holds four
        /// translations in a fixed order: 0 English, 1 French, 2 Italian, 3 German. For example,
        /// "GAS" yields THROTTLE, GAZ, GAS, GAS. OrdinalIgnoreCase lets "sector 1" find "SECTOR 1",
        /// but accents, spacing, punctuation and emoji must match exactly. Each entry is an Add
        /// call, so a key repeated within this table, ignoring case, throws ArgumentException while
        /// the window is being constructed.
        /// </summary>
        private Dictionary<string, string[]> tablaTraducciones = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            // --- MENÚ PRINCIPAL ---
            { "1. PLANTILLAS COMPLETAS", new string[] { "1. FULL TEMPLATES", "1. MODÈLES COMPLETS", "1. MODELLI COMPLETI", "1. VOLLSTÄNDIGE VORLAGEN" } },
            { "2. FORMAS Y TEXTOS", new string[] { "2. SHAPES & TEXTS", "2. FORMES ET TEXTES", "2. FORME E TESTI", "2. FORMEN & TEXTE" } },
            { "3. MOTOR Y RPM", new string[] { "3. ENGINE & RPM", "3. MOTEUR ET TR/MIN", "3. MOTORE E GIRI", "3. MOTOR & DREHZAHL" } },
            { "4. VELOCIDAD Y PEDALES", new string[] { "4. SPEED & PEDALS", "4. VITESSE ET PÉDALES", "4. VELOCITÀ E PEDALI", "4. TEMPO & PEDALE" } },
            { "5. TIEMPOS Y RIVALES", new string[] { "5. TIMING & OPPONENTS", "5. TEMPS ET ADVERSAIRES", "5. TEMPI E AVVERSARI", "5. ZEITEN & GEGNER" } },
            { "6. COMBUSTIBLE", new string[] { "6. FUEL", "6. CARBURANT", "6. CARBURANTE", "6. KRAFTSTOFF" } },
            { "7. SETUP Y VEHÍCULO", new string[] { "7. SETUP & CAR", "7. SETUP ET VÉHICULE", "7. SETUP E VEICOLO", "7. SETUP & FAHRZEUG" } },
            { "8. NEUMÁTICOS Y FRENOS", new string[] { "8. TYRES & BRAKES", "8. PNEUS ET FREINS", "8. GOMME E FRENI", "8. REIFEN & BREMSEN" } },
            { "9. SESIÓN Y CARRERA", new string[] { "9. SESSION & RACE", "9. SESSION ET COURSE", "9. SESSIONE E GARA", "9. SITZUNG & RENNEN" } },
            { "10. BANDERAS Y AVISOS", new string[] { "10. FLAGS & ALERTS", "10. DRAPEAUX ET ALERTES", "10. BANDIERE E AVVISI", "10. FLAGGEN & WARNUNGEN" } },
            { "11. RADARES Y MAPAS", new string[] { "11. RADARS & MAPS", "11. RADARS ET CARTES", "11. RADAR E MAPPE", "11. RADARE & KARTEN" } },
            { "12. LUCES Y TESTIGOS", new string[] { "12. LIGHTS & INDICATORS", "12. FEUX ET TÉMOINS", "12. LUCI E SPIE", "12. LICHTER & ANZEIGEN" } },
            { "13. BOTONES TÁCTILES", new string[] { "13. TOUCH BUTTONS", "13. BOUTONS TACTILES", "13. PULSANTI TOUCH", "13. TOUCH-TASTEN" } },
            { "14. INGENIERO IA", new string[] { "14. AI ENGINEER", "14. INGÉNIEUR IA", "14. INGEGNERE IA", "14. KI-RENNINGENIEUR" } },

            // --- EDITOR (Elementos de la izquierda) ---
            { "Plantilla GT3 Profesional", new string[] { "Pro GT3 Template", "Modèle GT3 Pro", "Modello GT3 Pro", "Pro GT3-Vorlage" } },
            { "Plantilla F1 Moderna", new string[] { "Modern F1 Template", "Modèle F1 Moderne", "Modello F1 Moderno", "Moderne F1-Vorlage" } },
            { "Plantilla All-In-One (AIO)", new string[] { "All-In-One (AIO) Template", "Modèle Tout-En-Un (AIO)", "Modello Tutto-In-Uno (AIO)", "All-In-One (AIO) Vorlage" } },
            { "Caja con Marco (Fondo)", new string[] { "Framed Box (Background)", "Boîte avec Cadre (Fond)", "Riquadro con Cornice (Sfondo)", "Rahmenbox (Hintergrund)" } },
            { "Texto Simple", new string[] { "Simple Text", "Texte Simple", "Testo Semplice", "Einfacher Text" } },
            { "Línea Decorativa", new string[] { "Decorative Line", "Ligne Décorative", "Linea Decorativa", "Dekorative Linie" } },
            { "Subir Imagen PNG/JPG", new string[] { "Upload PNG/JPG Image", "Importer Image PNG/JPG", "Carica Immagine PNG/JPG", "PNG/JPG-Bild hochladen" } },
            { "Tacómetro 1 (Carbono)", new string[] { "Tachometer 1 (Carbon)", "Compte-tours 1 (Carbone)", "Contagiri 1 (Carbonio)", "Drehzahlmesser 1 (Carbon)" } },
            { "Tacómetro 2 (Blanco)", new string[] { "Tachometer 2 (White)", "Compte-tours 2 (Blanc)", "Contagiri 2 (Bianco)", "Drehzahlmesser 2 (Weiß)" } },
            { "Tacómetro Digital (Carbono)", new string[] { "Digital Tach (Carbon)", "Compte-tours Num. (Carbone)", "Contagiri Digitale (Carbonio)", "Digital-Drehzahl (Carbon)" } },
            { "Tacómetro Digital (Blanco)", new string[] { "Digital Tach (White)", "Compte-tours Num. (Blanc)", "Contagiri Digitale (Bianco)", "Digital-Drehzahl (Weiß)" } },
            { "Barra LEDs (Redondos)", new string[] { "LED Bar (Round)", "Barre LED (Ronde)", "Barra LED (Rotondi)", "LED-Leiste (Rund)" } },
            { "Barra LEDs (Rectos)", new string[] { "LED Bar (Straight)", "Barre LED (Droite)", "Barra LED (Dritti)", "LED-Leiste (Gerade)" } },
            { "Barra LEDs (Motec)", new string[] { "LED Bar (MoTeC)", "Barre LED (MoTeC)", "Barra LED (MoTeC)", "LED-Leiste (MoTeC)" } },
            { "Temp. Agua (Blanco)", new string[] { "Water Temp (White)", "Temp. Eau (Blanc)", "Temp. Acqua (Bianco)", "Wassertemp. (Weiß)" } },
            { "Temp. Agua (Negro)", new string[] { "Water Temp (Black)", "Temp. Eau (Noir)", "Temp. Acqua (Nero)", "Wassertemp. (Schwarz)" } },
            { "Velocímetro 1 (Carbono)", new string[] { "Speedometer 1 (Carbon)", "Compteur 1 (Carbone)", "Tachimetro 1 (Carbonio)", "Tacho 1 (Carbon)" } },
            { "Velocímetro 2 (Blanco)", new string[] { "Speedometer 2 (White)", "Compteur 2 (Blanc)", "Tachimetro 2 (Bianco)", "Tacho 2 (Weiß)" } },
            { "Velocímetro Digital (Carbono)", new string[] { "Digital Speedo (Carbon)", "Compteur Num. (Carbone)", "Tachimetro Dig. (Carbonio)", "Digitaltacho (Carbon)" } },
            { "Velocímetro Digital (Blanco)", new string[] { "Digital Speedo (White)", "Compteur Num. (Blanc)", "Tachimetro Dig. (Bianco)", "Digitaltacho (Weiß)" } },
            { "Acelerador (Verde)", new string[] { "Throttle (Green)", "Accélérateur (Vert)", "Acceleratore (Verde)", "Gaspedal (Grün)" } },
            { "Freno (Rojo)", new string[] { "Brake (Red)", "Frein (Rouge)", "Freno (Rosso)", "Bremse (Rot)" } },
            { "Embrague (Azul)", new string[] { "Clutch (Blue)", "Embrayage (Bleu)", "Frizione (Blu)", "Kupplung (Blau)" } },
            { "Tiempo Vuelta Actual", new string[] { "Current Lap Time", "Temps Tour Actuel", "Tempo Giro Attuale", "Aktuelle Rundenzeit" } },
            { "Última Vuelta", new string[] { "Last Lap Time", "Dernier Tour", "Ultimo Giro", "Letzte Runde" } },
            { "Mejor Vuelta Sesión", new string[] { "Session Best Lap", "Meilleur Tour Session", "Miglior Giro Sessione", "Sitzungs-Bestzeit" } },
            { "Mejor Vuelta Personal", new string[] { "Personal Best Lap", "Meilleur Tour Perso", "Miglior Giro Personale", "Persönliche Bestzeit" } },
            { "Vuelta Prevista", new string[] { "Predicted Lap Time", "Tour Prévu", "Giro Previsto", "Prognostizierte Runde" } },
            { "Delta a Vuelta Actual", new string[] { "Current Lap Delta", "Delta Tour Actuel", "Delta Giro Attuale", "Delta Aktuelle Runde" } },
            { "Delta a Mejor Sesión", new string[] { "Session Best Delta", "Delta Meilleur Session", "Delta Miglior Sessione", "Delta Sitzungs-Bestzeit" } },
            { "Delta Coche Delante", new string[] { "Gap Ahead", "Écart Devant", "Distacco Davanti", "Abstand Vordermann" } },
            { "Delta Coche Detrás", new string[] { "Gap Behind", "Écart Derrière", "Distacco Dietro", "Abstand Hintermann" } },
            { "Tiempo Sector 1", new string[] { "Sector 1 Time", "Temps Secteur 1", "Tempo Settore 1", "Sektor 1 Zeit" } },
            { "Tiempo Sector 2", new string[] { "Sector 2 Time", "Temps Secteur 2", "Tempo Settore 2", "Sektor 2 Zeit" } },
            { "Tiempo Sector 3", new string[] { "Sector 3 Time", "Temps Secteur 3", "Tempo Settore 3", "Sektor 3 Zeit" } },
            { "Barra Combustible", new string[] { "Fuel Bar", "Barre Carburant", "Barra Carburante", "Kraftstoffleiste" } },
            { "Reloj Combustible (Blanco)", new string[] { "Fuel Gauge (White)", "Jauge Carburant (Blanc)", "Indicatore Carb. (Bianco)", "Tankuhr (Weiß)" } },
            { "Reloj Combustible (Negro)", new string[] { "Fuel Gauge (Black)", "Jauge Carburant (Noir)", "Indicatore Carb. (Nero)", "Tankuhr (Schwarz)" } },
            { "Litros Restantes", new string[] { "Remaining Fuel (L)", "Litres Restants", "Litri Rimanenti", "Restkraftstoff (L)" } },
            { "Vueltas Estimadas", new string[] { "Estimated Laps", "Tours Estimés", "Giri Stimati", "Geschätzte Runden" } },
            { "Consumo Medio", new string[] { "Avg Fuel Usage", "Conso Moyenne", "Consumo Medio", "Durchschn. Verbrauch" } },
            { "A Añadir (Refuel)", new string[] { "Fuel to Add (Refuel)", "À Ajouter (Ravito)", "Da Aggiungere (Refuel)", "Nachtanken (Refuel)" } },
            { "Brake Bias (Frenada)", new string[] { "Brake Bias", "Répartition Freinage", "Bilanciamento Freni", "Bremsbalance" } },
            { "ABS Nivel", new string[] { "ABS Level", "Niveau ABS", "Livello ABS", "ABS-Stufe" } },
            { "TC Nivel", new string[] { "TC Level", "Niveau TC", "Livello TC", "TC-Stufe" } },
            { "TC2 / TC Cut", new string[] { "TC2 / TC Cut", "TC2 / TC Cut", "TC2 / TC Cut", "TC2 / TC Cut" } },
            { "Freno Motor", new string[] { "Engine Braking", "Frein Moteur", "Freno Motore", "Motorbremse" } },
            { "Mapa Motor", new string[] { "Engine Map", "Cartographie Moteur", "Mappa Motore", "Motorkennfeld" } },
            { "Modo MGU-K", new string[] { "MGU-K Mode", "Mode MGU-K", "Modalità MGU-K", "MGU-K Modus" } },
            { "Anti-Roll Bar Frontal", new string[] { "Front Anti-Roll Bar", "Barre Anti-Roulis Avant", "Barra Antirollio Ant.", "Stabilisator Vorne" } },
            { "Anti-Roll Bar Trasera", new string[] { "Rear Anti-Roll Bar", "Barre Anti-Roulis Arrière", "Barra Antirollio Post.", "Stabilisator Hinten" } },
            { "Diferencial", new string[] { "Differential", "Différentiel", "Differenziale", "Differential" } },
            { "🔥 Estrés Neumáticos (Temperaturas)", new string[] { "🔥 Tyre Stress (Temperatures)", "🔥 Stress Pneus (Températures)", "🔥 Stress Gomme (Temperature)", "🔥 Reifenbelastung (Temp.)" } },
            { "🏁 Esquema 4 Neumáticos (Completo)", new string[] { "🏁 4-Tyre Layout (Full)", "🏁 Schéma 4 Pneus (Complet)", "🏁 Schema 4 Gomme (Completo)", "🏁 4-Reifen-Schema (Komplett)" } },
            { "🛑 Esquema 4 Frenos (Completo)", new string[] { "🛑 4-Brake Layout (Full)", "🛑 Schéma 4 Freins (Complet)", "🛑 Schema 4 Freni (Completo)", "🛑 4-Bremsen-Schema (Komplett)" } },
            { "Presión Neumático FL", new string[] { "Tyre Pressure FL", "Pression Pneu AVG", "Pressione Gomma AS", "Reifendruck VL" } },
            { "Presión Neumático FR", new string[] { "Tyre Pressure FR", "Pression Pneu AVD", "Pressione Gomma AD", "Reifendruck VR" } },
            { "Presión Neumático RL", new string[] { "Tyre Pressure RL", "Pression Pneu ARG", "Pressione Gomma PS", "Reifendruck HL" } },
            { "Presión Neumático RR", new string[] { "Tyre Pressure RR", "Pression Pneu ARD", "Pressione Gomma PD", "Reifendruck HR" } },
            { "Temp. Freno FL", new string[] { "Brake Temp FL", "Temp. Frein AVG", "Temp. Freno AS", "Bremstemp. VL" } },
            { "Temp. Freno FR", new string[] { "Brake Temp FR", "Temp. Frein AVD", "Temp. Freno AD", "Bremstemp. VR" } },
            { "Temp. Freno RL", new string[] { "Brake Temp RL", "Temp. Frein ARG", "Temp. Freno PS", "Bremstemp. HL" } },
            { "Temp. Freno RR", new string[] { "Brake Temp RR", "Temp. Frein ARD", "Temp. Freno PD", "Bremstemp. HR" } },
            { "Desgaste Neumático FL", new string[] { "Tyre Wear FL", "Usure Pneu AVG", "Usura Gomma AS", "Reifenverschleiß VL" } },
            { "Desgaste Neumático FR", new string[] { "Tyre Wear FR", "Usure Pneu AVD", "Usura Gomma AD", "Reifenverschleiß VR" } },
            { "Desgaste Neumático RL", new string[] { "Tyre Wear RL", "Usure Pneu ARG", "Usura Gomma PS", "Reifenverschleiß HL" } },
            { "Desgaste Neumático RR", new string[] { "Tyre Wear RR", "Usure Pneu ARD", "Usura Gomma PD", "Reifenverschleiß HR" } },
            { "Tiempo Sesión", new string[] { "Session Time", "Temps Session", "Tempo Sessione", "Sitzungszeit" } },
            { "Hora del Día", new string[] { "Time of Day", "Heure du Jour", "Ora del Giorno", "Tageszeit" } },
            { "Posición Actual", new string[] { "Current Position", "Position Actuelle", "Posizione Attuale", "Aktuelle Position" } },
            { "Vueltas Completadas", new string[] { "Completed Laps", "Tours Complétés", "Giri Completati", "Absolvierte Runden" } },
            { "Total Vueltas", new string[] { "Total Laps", "Total Tours", "Giri Totali", "Gesamtrunden" } },
            { "Temp. Ambiente", new string[] { "Air Temperature", "Temp. Ambiante", "Temp. Ambiente", "Lufttemperatur" } },
            { "Temp. Pista", new string[] { "Track Temperature", "Temp. Piste", "Temp. Pista", "Streckentemperatur" } },
            { "Estado Pista (Grip)", new string[] { "Track Status (Grip)", "État Piste (Grip)", "Stato Pista (Grip)", "Streckenzustand (Grip)" } },
            { "🏁 CAJA BANDERAS (SMART FLAGS)", new string[] { "🏁 SMART FLAGS BOX", "🏁 BOÎTE DRAPEAUX (SMART)", "🏁 BOX BANDIERE (SMART)", "🏁 SMART-FLAGGEN-BOX" } },
            { "🚥 LEDs Banderas (Vertical)", new string[] { "🚥 Flag LEDs (Vertical)", "🚥 LED Drapeaux (Vertical)", "🚥 LED Bandiere (Verticale)", "🚥 Flaggen-LEDs (Vertikal)" } },
            { "Radar Proximidad (Helicorsa)", new string[] { "Proximity Radar (Helicorsa)", "Radar Proximité (Helicorsa)", "Radar Prossimità (Helicorsa)", "Näherungsradar (Helicorsa)" } },
            { "Spotter Coche Izquierda", new string[] { "Car Left Spotter", "Spotter Voiture Gauche", "Spotter Auto Sinistra", "Spotter Fahrzeug Links" } },
            { "Spotter Coche Derecha", new string[] { "Car Right Spotter", "Spotter Voiture Droite", "Spotter Auto Destra", "Spotter Fahrzeug Rechts" } },
            { "Retrovisor Digital (Captura)", new string[] { "Digital Rearview (Capture)", "Rétroviseur Num. (Capture)", "Specchietto Dig. (Cattura)", "Digitaler Rückspiegel" } },
            { "Mapa de Pista Dinámico", new string[] { "Dynamic Track Map", "Carte de Piste Dynamique", "Mappa Pista Dinamica", "Dynamische Streckenkarte" } },
            { "DRS Disponible", new string[] { "DRS Available", "DRS Disponible", "DRS Disponibile", "DRS Verfügbar" } },
            { "DRS Activo", new string[] { "DRS Active", "DRS Actif", "DRS Attivo", "DRS Aktiv" } },
            { "Luz de Cruce", new string[] { "Low Beam Light", "Feux de Croisement", "Luce Anabbagliante", "Abblendlicht" } },
            { "Luz Larga", new string[] { "High Beam Light", "Feux de Route", "Luce Abbagliante", "Fernlicht" } },
            { "Intermitente Izquierdo", new string[] { "Left Turn Signal", "Clignotant Gauche", "Freccia Sinistra", "Blinker Links" } },
            { "Intermitente Derecho", new string[] { "Right Turn Signal", "Clignotant Droit", "Freccia Destra", "Blinker Rechts" } },
            { "Intermitentes (Hazards)", new string[] { "Hazard Lights", "Feux de Détresse", "Quattro Frecce (Hazard)", "Warnblinker (Hazards)" } },
            { "Limpiaparabrisas (Wipers)", new string[] { "Wipers", "Essuie-glaces", "Tergicristalli", "Scheibenwischer" } },
            { "Ignición / Arranque", new string[] { "Ignition / Starter", "Contact / Démarreur", "Accensione / Avviamento", "Zündung / Starter" } },
            { "Limitador Pit Lane", new string[] { "Pit Lane Limiter", "Limiteur Stands", "Limitatore Pit Lane", "Boxengassen-Begrenzer" } },
            { "Aviso de Batería", new string[] { "Battery Warning", "Alerte Batterie", "Avviso Batteria", "Batteriewarnung" } },
            { "Presión de Aceite", new string[] { "Oil Pressure", "Pression d'Huile", "Pressione Olio", "Öldruck" } },
            { "ABS Activo", new string[] { "ABS Active", "ABS Actif", "ABS Attivo", "ABS Aktiv" } },
            { "Control de Tracción (TC)", new string[] { "Traction Control (TC)", "Contrôle de Traction (TC)", "Controllo Trazione (TC)", "Traktionskontrolle (TC)" } },
            { "Aviso Neumáticos", new string[] { "Tyre Warning", "Alerte Pneus", "Avviso Gomme", "Reifenwarnung" } },
            { "Aviso de Frenos", new string[] { "Brake Warning", "Alerte Freins", "Avviso Freni", "Bremswarnung" } },
            { "Temp. Agua / Refrigerante", new string[] { "Water / Coolant Temp", "Temp. Eau / Liquide", "Temp. Acqua / Refr.", "Wasser- / Kühlmitteltemp." } },
            { "Combustible Bajo", new string[] { "Low Fuel Warning", "Carburant Faible", "Carburante Basso", "Kraftstoff Niedrig" } },
            { "Botón Pulsador (Momentáneo)", new string[] { "Push Button (Momentary)", "Bouton Poussoir (Momentané)", "Pulsante (Momentaneo)", "Drucktaster (Momentan)" } },
            { "Botón Interruptor (Toggle)", new string[] { "Toggle Switch Button", "Bouton Interrupteur (Toggle)", "Interruttore (Toggle)", "Kippschalter (Toggle)" } },
            { "🧠 Panel Telemetría y Coach IA", new string[] { "🧠 AI Telemetry & Coach Panel", "🧠 Panneau Télémetrie & Coach IA", "🧠 Pannello Telemetria & Coach IA", "🧠 KI-Telemetrie & Coach-Panel" } },
            { "Testigo Radio IA (Mic)", new string[] { "AI Radio Indicator (Mic)", "Témoin Radio IA (Mic)", "Spia Radio IA (Mic)", "KI-Funk-Anzeige (Mikro)" } },
            { "Subtítulos de Ingeniero", new string[] { "Engineer Subtitles", "Sous-titres Ingénieur", "Sottotitoli Ingegnere", "Ingenieur-Untertitel" } },
            { "Asesor Live Coach (Setup)", new string[] { "Live Coach Advisor (Setup)", "Conseiller Live Coach (Setup)", "Consulente Live Coach (Setup)", "Live-Coach-Berater (Setup)" } },
            { "👤 TU NOMBRE (PILOTO):", new string[] { "👤 YOUR NAME (DRIVER):", "👤 VOTRE NOM (PILOTE) :", "👤 TUO NOME (PILOTA):", "👤 DEIN NAME (FAHRER):" } },
            { "🎧 NOMBRE DEL INGENIERO:", new string[] { "🎧 ENGINEER NAME:", "🎧 NOM DE L'INGÉNIEUR :", "🎧 NOME INGEGNERE:", "🎧 NAME DES INGENIEURS:" } },
            { "MONITOR RETROVISOR", new string[] { "REARVIEW MONITOR", "MONITEUR RÉTROVISEUR", "MONITOR SPECCHIETTO", "RÜCKSPIEGEL-MONITOR" } },
            { "PERFILES DE JUEGO:", new string[] { "GAME PROFILES:", "PROFILS DE JEU :", "PROFILI DI GIOCO:", "SPIELPROFILE:" } },
            { "💾 Guardar", new string[] { "💾 Save", "💾 Enregistrer", "💾 Salva", "💾 Speichern" } },
            { "15. EDITOR DE SKINS", new string[] { "15. SKIN EDITOR", "15. ÉDITEUR DE SKINS", "15. EDITOR DI SKIN", "15. SKIN-EDITOR" } },
            { "🎨 Abrir Editor de Skins", new string[] { "🎨 Open Skin Editor", "🎨 Ouvrir l'Éditeur de Skins", "🎨 Apri Editor di Skin", "🎨 Skin-Editor öffnen" } },

            // --- INTELLIGENZA ARTIFICIALE (AI & TELEMETRÍA TÁCTICA) ---
            { "AI CORE", new string[] { "AI CORE", "IA CORE", "IA CORE", "KI-KERN" } },
            { "FENSAVEX TELEMETRY LAB & RACE ENGINEER", new string[] { "FENSAVEX TELEMETRY LAB & RACE ENGINEER", "LABO TÉLÉMÉTRIE & INGÉNIEUR IA", "LAB TELEMETRIA & INGEGNERE IA", "FENSAVEX TELEMETRIE-LABOR & KI-INGENIEUR" } },
            { "TELEMETRÍA PREDICTIVA • ANÁLISIS DE CURVA EN VIVO", new string[] { "PREDICTIVE TELEMETRY • LIVE CORNER ANALYSIS", "TÉLÉMÉTRIE PRÉDICTIVE • ANALYSE VIRAGE LIVE", "TELEMETRIA PREDITTIVA • ANALISI CURVA LIVE", "PRÄDIKTIVE TELEMETRIE • LIVE-KURVENANALYSE" } },
            { "MODO ENTRENAMIENTO", new string[] { "TRAINING MODE", "MODE ENTRAÎNEMENT", "MODALITÀ ALLENAMENTO", "TRAININGSMODUS" } },
            { "MODO ENTRENAMIENTO [F9]", new string[] { "TRAINING MODE [F9]", "MODE ENTRAÎNEMENT [F9]", "MOD. ALLENAMENTO [F9]", "TRAININGSMODUS [F9]" } },
            { "MODO CARRERA [F9]", new string[] { "RACE MODE [F9]", "MODE COURSE [F9]", "MODALITÀ GARA [F9]", "RENNMODUS [F9]" } },
            { "Coach + HUD Ayudas + Pausa ON", new string[] { "Coach + HUD Assists + Pause ON", "Coach + Aides HUD + Pause ON", "Coach + Aiuti HUD + Pausa ON", "Coach + HUD-Hilfen + Pause AN" } },
            { "Estrategia Vivo • Pausa OFF", new string[] { "Live Strategy • Pause OFF", "Stratégie Live • Pause OFF", "Strategia Live • Pausa OFF", "Live-Strategie • Pause AUS" } },
            { "Estrategia Vivo • HUD y Pausa OFF", new string[] { "Live Strategy • HUD & Pause OFF", "Stratégie Live • HUD et Pause OFF", "Strategia Live • HUD e Pausa OFF", "Live-Strategie • HUD & Pause AUS" } },
            { "🖥️ PASAR A PANTALLA 1 [F10]", new string[] { "🖥️ MOVE TO SCREEN 1 [F10]", "🖥️ PASSER À L'ÉCRAN 1 [F10]", "🖥️ PASSA A SCHERMO 1 [F10]", "🖥️ AUF BILDSCHIRM 1 [F10]" } },
            { "↩ VOLVER A MONITOR 2 [F10]", new string[] { "↩ BACK TO MONITOR 2 [F10]", "↩ RETOUR ÉCRAN 2 [F10]", "↩ TORNA A MONITOR 2 [F10]", "↩ ZURÜCK ZU MONITOR 2 [F10]" } },
            { "🔒 BLOQUEADO EN CARRERA", new string[] { "🔒 LOCKED IN RACE", "🔒 VERROUILLÉ EN COURSE", "🔒 BLOCCATO IN GARA", "🔒 IM RENNEN GESPERRT" } },
            { "Analizar gráfica en pausa", new string[] { "Analyze graph on pause", "Analyser graphique en pause", "Analizza grafico in pausa", "Grafik in Pause analysieren" } },
            { "Gráfica congelada para análisis", new string[] { "Graph frozen for analysis", "Graphique figé pour analyse", "Grafico bloccato per analisi", "Grafik für Analyse eingefroren" } },
            { "Seguridad Online Activa", new string[] { "Online Safety Active", "Sécurité En Ligne Active", "Sicurezza Online Attiva", "Online-Sicherheit Aktiv" } },
            { "RADIOGRAFÍA DE CURVA // PEDALES", new string[] { "CORNER X-RAY // PEDALS", "RADIOGRAPHIE VIRAGE // PÉDALES", "RADIOGRAFIA CURVA // PEDALI", "KURVEN-ANALYSE // PEDALE" } },
            { "GAS", new string[] { "THROTTLE", "GAZ", "GAS", "GAS" } },
            { "FRENO", new string[] { "BRAKE", "FREIN", "FRENO", "BREMSE" } },
            { "TRAIL IDEAL", new string[] { "IDEAL TRAIL", "TRAIL IDÉAL", "TRAIL IDEALE", "IDEAL-TRAIL" } },
            { "COASTING", new string[] { "COASTING", "COASTING", "COASTING", "ROLLPHASE" } },
            { "SUAVIDAD FRENADA", new string[] { "BRAKE SMOOTHNESS", "DOUCEUR FREINAGE", "FLUIDITÀ FRENATA", "BREMS-SANFTHEIT" } },
            { "EFICIENCIA TRACCIÓN", new string[] { "TRACTION EFFICIENCY", "EFFICACITÉ TRACTION", "EFFICIENZA TRAZIONE", "TRAKTIONS-EFFIZIENZ" } },
            { "TIEMPO MUERTO", new string[] { "COASTING TIME", "TEMPS MORT", "TEMPO MORTO", "ROLLZEIT (COAST)" } },
            { "SECTOR 1", new string[] { "SECTOR 1", "SECTEUR 1", "SETTORE 1", "SEKTOR 1" } },
            { "SECTOR 2", new string[] { "SECTOR 2", "SECTEUR 2", "SETTORE 2", "SEKTOR 2" } },
            { "SECTOR 3", new string[] { "SECTOR 3", "SECTEUR 3", "SETTORE 3", "SEKTOR 3" } },
            { "VUELTA ÓPTIMA IA", new string[] { "AI OPTIMAL LAP", "TOUR OPTIMAL IA", "GIRO OTTIMALE IA", "KI-OPTIMALRUNDE" } },
            { "✔ RÉCORD S1", new string[] { "✔ BEST S1", "✔ RECORD S1", "✔ RECORD S1", "✔ BESTZEIT S1" } },
            { "⚠ FRENADA BRUSCA", new string[] { "⚠ HARSH BRAKING", "⚠ FREINAGE BRUSQUE", "⚠ FRENATA BRUSCA", "⚠ HARTES BREMSEN" } },
            { "⚡ INTRUSIÓN TC", new string[] { "⚡ TC INTRUSION", "⚡ INTRUSION TC", "⚡ INTRUSIONE TC", "⚡ TC-EINGRIFF" } },
            { "🎯 MARGEN -0.47s", new string[] { "🎯 GAIN -0.47s", "🎯 MARGE -0.47s", "🎯 MARGINE -0.47s", "🎯 POTENZIAL -0.47s" } },
            { "🎧 ANÁLISIS EN VIVO DEL INGENIERO IA // DONDE MEJORAR TU TIEMPO", new string[] { "🎧 LIVE AI ENGINEER ANALYSIS // WHERE TO IMPROVE LAP TIME", "🎧 ANALYSE EN DIRECT INGÉNIEUR IA // OÙ GAGNER DU TEMPS", "🎧 ANALISI LIVE INGEGNERE IA // DOVE MIGLIORARE IL TEMPO", "🎧 LIVE-ANALYSE KI-INGENIEUR // WO DU ZEIT GEWINNST" } },
            { "🎧 COACH DE PILOTAJE IA // DIAGNÓSTICO DE TÉCNICA Y TRAZADA", new string[] { "🎧 AI DRIVING COACH // TECHNIQUE & LINE DIAGNOSTICS", "🎧 COACH PILOTAGE IA // DIAGNOSTIC TECHNIQUE ET TRAJECTOIRE", "🎧 COACH DI GUIDA IA // DIAGNOSI TECNICA E TRAIETTORIA", "🎧 KI-FAHRCOACH // TECHNIK- & LINIENDIAGNOSE" } },
            { "🏁 MURO DE BOXES IA // ESTRATEGIA DE CARRERA Y RITMO DE RIVALES", new string[] { "🏁 AI PIT WALL // RACE STRATEGY & OPPONENT PACE", "🏁 MUR DES STANDS IA // STRATÉGIE COURSE ET RYTHME RIVAUX", "🏁 MURETTO BOX IA // STRATEGIA GARA E PASSO AVVERSARI", "🏁 KI-BOXENMAUER // RENNSTRATEGIE & GEGNERTEMPO" } },
            { "⚠️ FALLO DETECTADO (SECTOR 2): Sueltas el freno de golpe del 95% al 0% antes del vértice y dejas 0.35s de tiempo muerto.", new string[] { "⚠️ ISSUE DETECTED (SECTOR 2): You release the brake abruptly from 95% to 0% before the apex, leaving 0.35s of coasting.", "⚠️ DÉFAUT DÉTECTÉ (SECTEUR 2) : Relâchement brusque du frein de 95% à 0% avant la corde et 0.35s de temps mort.", "⚠️ ERRORE RILEVATO (SETTORE 2): Rilasci il freno di colpo dal 95% allo 0% prima dell'apice lasciando 0.35s di tempo morto.", "⚠️ FEHLER ERKANNT (SEKTOR 2): Du löst die Bremse abrupt von 95% auf 0% vor dem Scheitelpunkt (0.35s Rollzeit)." } },
            { "💡 CÓMO SER MÁS RÁPIDO: Mantén un 20% de presión de freno hasta tocar el vértice (línea azul punteada) para cargar el morro y acelerar 4 metros antes.", new string[] { "💡 HOW TO BE FASTER: Hold 20% brake pressure until the apex (cyan dashed line) to load the front end and get on throttle 4m earlier.", "💡 COMMENT ALLER PLUS VITE : Gardez 20% de frein jusqu'à la corde (ligne cyan pointillée) pour charger l'avant et accélérer 4m plus tôt.", "💡 COME ESSERE PIÙ VELOCE: Mantieni il 20% di freno fino all'apice (linea ciano tratteggiata) per caricare l'anteriore e accelerare 4m prima.", "💡 SO WIRST DU SCHNELLER: Halte 20% Bremsdruck bis zum Scheitelpunkt (türkise Linie) für mehr Vorderachsgrip und gib 4m früher Gas." } },
            { "⚠️ FRENADA ESCALONADA DETECTADA: Sueltas el pedal de freno demasiado rápido antes de girar al vértice.", new string[] { "⚠️ ABRUPT BRAKE RELEASE: You drop off the brake pedal too quickly before turning into the apex.", "⚠️ FREINAGE BRUSQUE DÉTECTÉ : Vous relâchez la pédale de frein trop vite avant de braquer vers la corde.", "⚠️ RILASCIO FRENO BRUSCO: Rilasci il pedale del freno troppo velocemente prima di inserire in curva.", "⚠️ ABRUPTES BREMSENLÖSEN: Du lässt das Bremspedal vor dem Einlenken zu schnell los." } },
            { "💡 CORRECCIÓN: Mantén un 15-25% de freno siguiendo la línea azul punteada (Trail Braking) para meter el morro sin subvirar.", new string[] { "💡 FIX: Trail 15-25% brake along the cyan dashed line (Trail Braking) to rotate the front without understeer.", "💡 CORRECTION : Gardez 15-25% de frein suivant la ligne pointillée (Trail Braking) pour inscrire l'avant sans sous-virer.", "💡 CORREZIONE: Mantieni il 15-25% di freno seguendo la linea tratteggiata (Trail Braking) per inserire il muso senza sottosterzo.", "💡 KORREKTUR: Halte 15-25% Bremse entlang der türkisen Linie (Trail Braking), um Untersteuern zu vermeiden." } },
            { "💡 CORRECCIÓN: Retrasa la frenada 5 metros y enlaza el final del freno directamente con el primer toque de acelerador.", new string[] { "💡 FIX: Brake 5 meters later and link the end of braking directly into initial throttle application.", "💡 CORRECTION : Freinez 5 mètres plus tard et enchaînez la fin du freinage directement avec le filet de gaz.", "💡 CORREZIONE: Ritarda la frenata di 5 metri e collega la fine del freno direttamente col primo tocco di gas.", "💡 KORREKTUR: Bremse 5 Meter später und verbinde das Bremsende direkt mit dem ersten Gasstoß." } },
            { "⚡ PÉRDIDA DE TRACCIÓN EN SALIDA: El control de tracción (TC) está cortando potencia al abrir gas.", new string[] { "⚡ EXIT TRACTION LOSS: Traction Control (TC) is cutting engine power on corner exit.", "⚡ PERTE DE MOTRICITÉ EN SORTIE : Le contrôle de traction (TC) coupe la puissance à la réaccélération.", "⚡ PERDITA DI TRAZIONE IN USCITA: Il controllo trazione (TC) sta tagliando potenza in apertura gas.", "⚡ TRAKTIONSVERLUST AM AUSGANG: Die Traktionskontrolle (TC) regelt beim Herausbeschleunigen Leistung weg." } },
            { "💡 CORRECCIÓN: Espera a abrir 15 grados más la dirección antes de pisar el 100% del acelerador o sube 1 clic el TC.", new string[] { "💡 FIX: Unwind steering 15 degrees more before applying 100% throttle, or raise TC by +1 click.", "💡 CORRECTION : Ouvrez le volant de 15 degrés supplémentaires avant de mettre 100% de gaz ou montez le TC +1.", "💡 CORREZIONE: Raddrizza lo sterzo di altri 15 gradi prima di dare il 100% di gas o alza il TC di +1 clic.", "💡 KORREKTUR: Öffne die Lenkung 15 Grad weiter vor 100% Vollgas oder erhöhe TC um +1 Klick." } },
            { "✔ TÉCNICA DE CURVA SÓLIDA: Buena transición de Trail Braking y mínima intrusión de ayudas electrónicas.", new string[] { "✔ SOLID CORNERING TECHNIQUE: Clean Trail Braking transition and minimal electronic assist intrusion.", "✔ TECHNIQUE DE VIRAGE SOLIDE : Bonne transition de Trail Braking et intrusion minimale des aides.", "✔ TECNICA DI CURVA SOLIDA: Ottima transizione di Trail Braking e minima intrusione elettronica.", "✔ SOLIDE KURVENTECHNIK: Sauberer Trail-Braking-Übergang und minimaler Regeleingriff." } },
            { "💡 OBJETIVO: Aprovecha 30 cm más los pianos exteriores en salida para rebajar las últimas 3 décimas hacia tu vuelta óptima.", new string[] { "💡 TARGET: Use 30 cm more of the exit kerbs to shave off the final 3 tenths toward your optimal lap.", "💡 OBJECTIF : Utilisez 30 cm de plus sur les vibreurs de sortie pour gagner les 3 derniers dixièmes.", "💡 OBIETTIVO: Sfrutta 30 cm in più sui cordoli esterni in uscita per limare gli ultimi 3 decimi.", "💡 ZIEL: Nutze am Ausgang 30 cm mehr Kerb, um die letzten 3 Zehntel zur Optimalrunde zu holen." } },
            { "💡 TÁCTICA: Prepara salida con tracción limpia en el Sector 2 y vigila la temperatura del agua y frenos delanteros.", new string[] { "💡 TACTICS: Set up a clean traction exit in Sector 2 and watch water and front brake temperatures.", "💡 TACTIQUE : Préparez une sortie propre dans le Secteur 2 et surveillez la température d'eau et des freins.", "💡 TATTICA: Prepara un'uscita pulita nel Settore 2 e controlla le temperature di acqua e freni anteriori.", "💡 TAKTIK: Bereite in Sektor 2 einen sauberen Ausgang vor und achte auf Wasser- und Bremstemperatur." } },
            { "💡 DEFENSA: Protege la cuerda interior en la frenada fuerte y prioriza salir rápido a la recta principal.", new string[] { "💡 DEFENSE: Cover the inside line under heavy braking and prioritize a fast exit onto the main straight.", "💡 DÉFENSE : Protégez l'intérieur au gros freinage et privilégiez la relance vers la ligne droite.", "💡 DIFESA: Copri l'interno in staccata e dai priorità a un'uscita rapida sul rettilineo principale.", "💡 VERTEIDIGUNG: Decke beim Anbremsen die Innenbahn ab und priorisiere den Ausgang auf die Gerade." } },
            { "💡 ESTRATEGIA: Mantén ritmo constante sin abusar del ABS para llegar al final del stint con neumáticos por encima del 60%.", new string[] { "💡 STRATEGY: Keep a steady pace without overusing ABS to finish the stint with tyres above 60%.", "💡 STRATÉGIE : Gardez un rythme régulier sans abuser de l'ABS pour finir le relais avec des pneus > 60%.", "💡 STRATEGIA: Mantieni un passo costante senza abusare dell'ABS per finire lo stint con gomme oltre il 60%.", "💡 STRATEGIA: Fahre konstant ohne ABS-Überlastung, um den Stint mit über 60% Reifenleben zu beenden." } },
            { "⚙️ RECOMENDADOR DE SETUP IA", new string[] { "⚙️ AI SETUP ADVISOR", "⚙️ CONSEILLER SETUP IA", "⚙️ CONSULENTE SETUP IA", "⚙️ KI-SETUP-BERATER" } },
            { "SECO • ÓPTIMO", new string[] { "DRY • OPTIMUM", "SEC • OPTIMAL", "ASCIUTTO • OTTIMO", "TROCKEN • OPTIMAL" } },
            { "AERODINÁMICA", new string[] { "AERODYNAMICS", "AÉRODYNAMIQUE", "AERODINAMICA", "AERODYNAMIK" } },
            { "MEDIA-ALTA", new string[] { "MED-HIGH", "MOYEN-HAUT", "MEDIO-ALTA", "MITTEL-HOCH" } },
            { "Alerón +1 clic (Más apoyo S2)", new string[] { "Wing +1 click (More S2 grip)", "Aileron +1 clic (Appui S2)", "Ala +1 clic (Più carico S2)", "Flügel +1 Klick (Mehr Grip S2)" } },
            { "MOTOR & EB", new string[] { "ENGINE & EB", "MOTEUR & EB", "MOTORE & EB", "MOTOR & EB" } },
            { "Potencia máx. y retención M2", new string[] { "Max power & medium EB", "Puissance max & frein mot. M2", "Potenza max e freno mot. M2", "Max. Leistung & Motorbremse M2" } },
            { "REPARTO FRENO", new string[] { "BRAKE BIAS", "RÉPARTITION FREIN", "BILANC. FRENI", "BREMSBALANCE" } },
            { "Atrasar -0.5% al girar", new string[] { "Move -0.5% rear on turn-in", "Reculer -0.5% en entrée", "Sposta -0.5% dietro in curva", "-0.5% nach hinten beim Einlenken" } },
            { "TC & ABS IDEAL", new string[] { "IDEAL TC & ABS", "TC & ABS IDÉAL", "TC & ABS IDEALE", "IDEAL TC & ABS" } },
            { "Ajuste ideal para grip actual", new string[] { "Ideal for current track grip", "Réglage idéal pour ce grip", "Ideale per il grip attuale", "Ideal für aktuellen Grip" } },
            { "🛞 AJUSTE DE PRESIONES EN BOX (OBJETIVO 27.5 PSI)", new string[] { "🛞 PIT TYRE PRESSURE ADJUST (TARGET 27.5 PSI)", "🛞 AJUSTEMENT PRESSION STANDS (CIBLE 27.5 PSI)", "🛞 REGOLAZIONE PRESSIONI BOX (TARGET 27.5 PSI)", "🛞 BOXEN-REIFENDRUCK (ZIEL 27.5 PSI)" } },
            { "FL • IZQ", new string[] { "FL • LEFT", "AVG • GAU", "AS • SIN", "VL • LINKS" } },
            { "FR • DER", new string[] { "FR • RIGHT", "AVD • DRO", "AD • DES", "VR • RECHTS" } },
            { "RL • IZQ", new string[] { "RL • LEFT", "ARG • GAU", "PS • SIN", "HL • LINKS" } },
            { "RR • DER", new string[] { "RR • RIGHT", "ARD • DRO", "PD • DES", "HR • RECHTS" } },
            { "✔ PRESIÓN OK", new string[] { "✔ PRESSURE OK", "✔ PRESSION OK", "✔ PRESSIONE OK", "✔ DRUCK OK" } },
            { "🛑 CONDUCTOS DE FRENO & ESTRATEGIA STINT", new string[] { "🛑 BRAKE DUCTS & STINT STRATEGY", "🛑 ÉCOPES DE FREIN & STRATÉGIE RELAIS", "🛑 CONDOTTI FRENI & STRATEGIA STINT", "🛑 BREMSKANÄLE & STINT-STRATEGIE" } },
            { "• Frenos: Temperatura óptima (580°C). Mantener conductos.", new string[] { "• Brakes: Optimal temp (580°C). Keep ducts.", "• Freins : Température optimale (580°C). Garder écopes.", "• Freni: Temperatura ottimale (580°C). Mantieni condotti.", "• Bremsen: Optimale Temp. (580°C). Kanäle halten." } },
            { "• Combustible: Ritmo estable. Ventana de Box abierta.", new string[] { "• Fuel: Steady pace. Pit window open.", "• Carburant : Rythme stable. Fenêtre de stand ouverte.", "• Carburante: Passo stabile. Finestra Box aperta.", "• Kraftstoff: Stabiles Tempo. Boxenfenster offen." } },
            { "⏸ GRÁFICA EN PAUSA (ANÁLISIS)", new string[] { "⏸ GRAPH PAUSED (ANALYSIS)", "⏸ GRAPHIQUE EN PAUSE (ANALYSE)", "⏸ GRAFICO IN PAUSA (ANALISI)", "⏸ GRAFIK PAUSIERT (ANALYSE)" } },
            { "TRAZADA IDEAL [F11: OCULTAR HUD] // MANTENER EXTERIOR", new string[] { "IDEAL LINE [F11: HIDE HUD] // HOLD OUTSIDE", "TRAJECTOIRE [F11 : MASQUER HUD] // TENIR EXTÉRIEUR", "TRAIETTORIA [F11: NASCONDI HUD] // TIENI ESTERNO", "IDEALLINIE [F11: HUD AUS] // AUSSEN HALTEN" } },
            { "🟢 ZONA DE ACELERACIÓN A FONDO", new string[] { "🟢 FULL THROTTLE ACCELERATION ZONE", "🟢 ZONE D'ACCÉLÉRATION À FOND", "🟢 ZONA DI ACCELERAZIONE A FONDO", "🟢 VOLLGAS-BESCHLEUNIGUNGSZONE" } },
            { "VELOCIDAD ACTUAL: 242 KM/H  |  PRÓX. VÉRTICE: 2ª MARCHA (86 KM/H)", new string[] { "CURRENT SPEED: 242 KM/H  |  NEXT APEX: 2ND GEAR (86 KM/H)", "VITESSE ACTUELLE : 242 KM/H  |  PROCH. CORDE : 2E RAPP. (86 KM/H)", "VELOCITÀ ATTUALE: 242 KM/H  |  PROSS. APICE: 2ª MARCIA (86 KM/H)", "AKTUELLE GESCHW.: 242 KM/H  |  SCHEITEL: 2. GANG (86 KM/H)" } },
            { "🔴 ¡FRENAR AHORA! // PICO DE PRESIÓN 95%", new string[] { "🔴 BRAKE NOW! // 95% PEAK PRESSURE", "🔴 FREINEZ MAINTENANT ! // PIC PRESSION 95%", "🔴 FRENA ORA! // PICCO PRESSIONE 95%", "🔴 JETZT BREMSEN! // 95% SPITZENDRUCK" } },
            { "TRAZADA [F11]: MANTÉN EXTERIOR Y PREPARA GIRO AL VÉRTICE", new string[] { "LINE [F11]: HOLD OUTSIDE & PREPARE TURN-IN TO APEX", "TRAJECTOIRE [F11] : RESTEZ À L'EXTÉRIEUR ET PRÉPAREZ LA CORDE", "TRAIETTORIA [F11]: TIENI L'ESTERNO E PREPARA INSERIMENTO", "LINIE [F11]: AUSSEN HALTEN & EINLENKEN VORBEREITEN" } },
            { "🔵 TRAIL BRAKING // SUELTA EL FRENO SUAVE AL VÉRTICE", new string[] { "🔵 TRAIL BRAKING // RELEASE BRAKE SMOOTHLY TO APEX", "🔵 TRAIL BRAKING // RELÂCHEZ DOUCEMENT VERS LA CORDE", "🔵 TRAIL BRAKING // RILASCIA IL FRENO DOLCEMENTE ALL'APICE", "🔵 TRAIL BRAKING // BREMSE SANFT ZUM SCHEITEL LÖSEN" } },
            { "MANTÉN ~25% DE FRENO PARA METER EL MORRO  |  VÉRTICE: 86 KM/H", new string[] { "HOLD ~25% BRAKE TO ROTATE FRONT END  |  APEX: 86 KM/H", "GARDEZ ~25% DE FREIN POUR INSCRIRE L'AVANT  |  CORDE : 86 KM/H", "MANTIENI ~25% FRENO PER INSERIRE IL MUSO  |  APICE: 86 KM/H", "HALTE ~25% BREMSE FÜR VORDERACHSGRIP  |  SCHEITEL: 86 KM/H" } },
            { "🎯 TRAZADA [F11]: ¡TÍRATE AL VÉRTICE INTERIOR AHORA! (APEX)", new string[] { "🎯 LINE [F11]: TURN IN TO THE INSIDE APEX NOW!", "🎯 TRAJECTOIRE [F11] : PLONGEZ À LA CORDE MAINTENANT !", "🎯 TRAIETTORIA [F11]: INSERISCI VERSO L'APICE INTERNO ORA!", "🎯 LINIE [F11]: JETZT ZUM INNEREN SCHEITELPUNKT EINLENKEN!" } },
            { "TRAZADA [F11]: COLOCA EL COCHE EN EL LADO EXTERIOR DE LA PISTA", new string[] { "LINE [F11]: POSITION CAR ON THE OUTSIDE OF THE TRACK", "TRAJECTOIRE [F11] : PLACEZ LA VOITURE À L'EXTÉRIEUR DE LA PISTE", "TRAIETTORIA [F11]: POSIZIONA L'AUTO SULLATO ESTERNO DELLA PISTA", "LINIE [F11]: FAHRZEUG AM ÄUSSEREN STRECKENRAND POSITIONIEREN" } },
            { "🟢 ZONA DE ACELERACIÓN // SALIDA LIMPIA A FONDO", new string[] { "🟢 ACCELERATION ZONE // CLEAN FULL-THROTTLE EXIT", "🟢 ZONE D'ACCÉLÉRATION // SORTIE PROPRE À FOND", "🟢 ZONA DI ACCELERAZIONE // USCITA PULITA A TUTTO GAS", "🟢 BESCHLEUNIGUNGSZONE // SAUBERER VOLLGAS-AUSGANG" } },
            { "TRAZADA [F11]: APROVECHA PIANO EXTERIOR Y ENDEREZA VOLANTE", new string[] { "LINE [F11]: USE OUTSIDE KERB & UNWIND STEERING", "TRAJECTOIRE [F11] : UTILISEZ LE VIBREUR EXTÉRIEUR ET DÉBRAQUEZ", "TRAIETTORIA [F11]: SFRUTTA CORDOLO ESTERNO E RADDRIZZA STERZO", "LINIE [F11]: ÄUSSEREN KERB NUTZEN & LENKUNG ÖFFNEN" } },
            { "⚠️ PIT LANE MODE ACTIVE // ASISTENTE DE PARADA EN BOX [F8]", new string[] { "⚠️ PIT LANE MODE ACTIVE // PIT STOP ASSISTANT [F8]", "⚠️ MODE PIT LANE ACTIF // ASSISTANT D'ARRÊT AU STAND [F8]", "⚠️ MODALITÀ PIT LANE ATTIVA // ASSISTENTE PIT STOP [F8]", "⚠️ BOXENGASSEN-MODUS AKTIV // BOXENSTOPP-ASSISTENT [F8]" } },
            { "PANTALLA CAMALEÓNICA AUTOMÁTICA • SE OCULTA SOLA AL SALIR A PISTA", new string[] { "AUTO CHAMELEON SCREEN • HIDES AUTOMATICALLY ON TRACK EXIT", "ÉCRAN CAMÉLÉON AUTO • SE MASQUE EN SORTANT EN PISTE", "SCHERMO CAMALEONTE AUTO • SI NASCONDE ALL'USCITA BOX", "AUTO-CHAMÄLEON-ANZEIGE • BLENDET BEI BOXENAUSFAHRT AUS" } },
            { "✔ LÍMITE PIT OK (MAX 60)", new string[] { "✔ PIT LIMIT OK (MAX 60)", "✔ LIMITE STAND OK (MAX 60)", "✔ LIMITE PIT OK (MAX 60)", "✔ BOXENLIMIT OK (MAX 60)" } },
            { "🚨 ¡FRENA! EXCESO VELOCIDAD", new string[] { "🚨 BRAKE! SPEEDING IN PIT", "🚨 FREINEZ ! EXCÈS VITESSE", "🚨 FRENA! ECCESSO VELOCITÀ", "🚨 BREMSEN! ZU SCHNELL" } },
            { "🔧 COCHE DETENIDO EN BOX", new string[] { "🔧 CAR STOPPED IN PIT BOX", "🔧 VOITURE ARRÊTÉE AU STAND", "🔧 AUTO FERMA NELLA PIAZZOLA", "🔧 FAHRZEUG STEHT AN DER BOX" } },
            { "TIEMPO PIT LANE", new string[] { "PIT LANE TIME", "TEMPS PIT LANE", "TEMPO PIT LANE", "BOXENGASSEN-ZEIT" } },
            { "PARADO EN BOX", new string[] { "STATIONARY TIME", "ARRÊT AU STAND", "FERMO AI BOX", "STANDZEIT BOX" } },
            { "⛽ ESTRATEGIA DE REPOSTAJE IA", new string[] { "⛽ AI REFUELING STRATEGY", "⛽ STRATÉGIE RAVITAILLEMENT IA", "⛽ STRATEGIA RIFORNIMENTO IA", "⛽ KI-TANKSTRATEGIE" } },
            { "COMBUSTIBLE EXACTO A AÑADIR", new string[] { "EXACT FUEL TO ADD", "CARBURANT EXACT À AJOUTER", "CARBURANTE ESATTO DA AGGIUNGERE", "EXAKTE NACHTANKMENGE" } },
            { "Incluye +1.5 L de reserva de seguridad IA", new string[] { "Includes +1.5 L AI safety margin", "Inclut +1.5 L de marge de sécurité IA", "Include +1.5 L di riserva sicurezza IA", "Inklusive +1.5 L KI-Sicherheitsreserve" } },
            { "Combustible suficiente hasta bandera a cuadros", new string[] { "Enough fuel to reach the checkered flag", "Carburant suffisant jusqu'au drapeau à damier", "Carburante sufficiente fino alla bandiera a scacchi", "Genug Kraftstoff bis zur Zielflagge" } },
            { "EN TANQUE AHORA", new string[] { "IN TANK NOW", "DANS LE RÉSERVOIR", "NEL SERBATOIO ORA", "AKTUELL IM TANK" } },
            { "CONSUMO POR VUELTA", new string[] { "FUEL PER LAP", "CONSO PAR TOUR", "CONSUMO AL GIRO", "VERBRAUCH / RUNDE" } },
            { "VUELTAS EN TANQUE", new string[] { "LAPS IN TANK", "TOURS RESTANTS", "GIRI NEL SERBATOIO", "RUNDEN IM TANK" } },
            { "💡 ORDEN DE BOX: Repostar para completar el stint sin ahorro de mapa.", new string[] { "💡 PIT ORDER: Refuel to complete the stint without fuel-saving map.", "💡 ORDRE DE STAND : Ravitailler pour finir le relais sans économie.", "💡 ORDINE BOX: Rifornire per finire lo stint senza mappa risparmio.", "💡 BOXENBEFEHL: Nachtanken, um Stint ohne Sparmodus zu beenden." } },
            { "🛞 CORRECCIÓN DE PRESIONES Y DESGASTE", new string[] { "🛞 TYRE PRESSURE & WEAR CORRECTION", "🛞 CORRECTION PRESSION ET USURE PNEUS", "🛞 CORREZIONE PRESSIONI E USURA GOMME", "🛞 REIFENDRUCK- & VERSCHLEISSKORREKTUR" } },
            { "FL • DEL. IZQUIERDA", new string[] { "FL • FRONT LEFT", "AVG • AVANT GAUCHE", "AS • ANT. SINISTRA", "VL • VORNE LINKS" } },
            { "FR • DEL. DERECHA", new string[] { "FR • FRONT RIGHT", "AVD • AVANT DROIT", "AD • ANT. DESTRA", "VR • VORNE RECHTS" } },
            { "RL • TRAS. IZQUIERDA", new string[] { "RL • REAR LEFT", "ARG • ARRIÈRE GAUCHE", "PS • POST. SINISTRA", "HL • HINTEN LINKS" } },
            { "RR • TRAS. DERECHA", new string[] { "RR • REAR RIGHT", "ARD • ARRIÈRE DROIT", "PD • POST. DESTRA", "HR • HINTEN RECHTS" } },
            { "VIDA GOMA", new string[] { "TYRE LIFE", "VIE PNEU", "VITA GOMMA", "REIFENLEBEN" } },
            { "✔ RECOMENDACIÓN DE GOMAS: Vida media > 75%. Puedes mantener neumáticos si buscas ganar posición en box.", new string[] { "✔ TYRE ADVICE: Avg life > 75%. Keep current tyres to gain track position in the pits.", "✔ CONSEIL PNEUS : Usure > 75%. Gardez les pneus pour gagner une place au stand.", "✔ CONSIGLIO GOMME: Vita media > 75%. Mantieni le gomme per guadagnare posizione ai box.", "✔ REIFEN-TIPP: Zustand > 75%. Reifen behalten, um Zeit in der Box zu gewinnen." } },
            { "🛠️ CHEQUEO MECÁNICO & SALIDA", new string[] { "🛠️ MECHANICAL CHECK & EXIT", "🛠️ CONTRÔLE MÉCANIQUE & SORTIE", "🛠️ CONTROLLO MECCANICO & USCITA", "🛠️ MECHANIK-CHECK & AUSFAHRT" } },
            { "TEMP. AGUA MOTOR", new string[] { "ENGINE WATER TEMP", "TEMP. EAU MOTEUR", "TEMP. ACQUA MOTORE", "KÜHLWASSERTEMP." } },
            { "TEMP. ACEITE MOTOR", new string[] { "ENGINE OIL TEMP", "TEMP. HUILE MOTEUR", "TEMP. OLIO MOTORE", "MOTORÖLTEMP." } },
            { "PICOS TEMP. FRENOS", new string[] { "PEAK BRAKE TEMP", "PIC TEMP. FREINS", "PICCO TEMP. FRENI", "SPITZENTEMP. BREMSE" } },
            { "⚙️ AJUSTES RECOMENDADOS PRÓXIMO STINT", new string[] { "⚙️ RECOMMENDED NEXT STINT SETTINGS", "⚙️ RÉGLAGES CONSEILLÉS PROCHAIN RELAIS", "⚙️ REGOLAZIONI CONSIGLIATE PROSSIMO STINT", "⚙️ EMPFOHLENE EINSTELLUNGEN NÄCHSTER STINT" } },
            { "CONDUCTOS FRENO", new string[] { "BRAKE DUCTS", "ÉCOPES DE FREIN", "CONDOTTI FRENI", "BREMSKANÄLE" } },
            { "REPARTO FRENADA", new string[] { "BRAKE BIAS", "RÉPARTITION FREIN", "BILANCIAMENTO FRENI", "BREMSBALANCE" } },
            { "ABRIR +1 CLIC", new string[] { "OPEN +1 CLICK", "OUVRIR +1 CLIC", "APRI +1 CLIC", "+1 KLICK ÖFFNEN" } },
            { "CERRAR -1 CLIC", new string[] { "CLOSE -1 CLICK", "FERMER -1 CLIC", "CHIUDI -1 CLIC", "-1 KLICK SCHLIESSEN" } },
            { "MANTENER OK", new string[] { "KEEP OK", "MAINTENIR OK", "MANTIENI OK", "BEIBEHALTEN OK" } },
            { "MANTENER", new string[] { "KEEP", "MAINTENIR", "MANTIENI", "HALTEN" } },
            { "🎧 INSTRUCCIONES DEL INGENIERO EN BOX", new string[] { "🎧 PIT ENGINEER INSTRUCTIONS", "🎧 CONSIGNES DE L'INGÉNIEUR AU STAND", "🎧 ISTRUZIONI INGEGNERE AI BOX", "🎧 ANWEISUNGEN DES BOXENINGENIEURS" } },
            { "Mantén el limitador hasta cruzar la bandera verde de salida de boxes. Cuidado con la línea blanca con neumáticos fríos en la Curva 1.", new string[] { "Hold pit limiter until the green exit line. Watch the white exit line on cold tyres into Turn 1.", "Gardez le limiteur jusqu'à la ligne verte. Attention à la ligne blanche avec les pneus froids au Virage 1.", "Mantieni il limitatore fino alla linea verde. Attenzione alla linea bianca con gomme fredde in Curva 1.", "Begrenzer bis zur grünen Linie halten. Vorsicht auf der weißen Linie mit kalten Reifen in Kurve 1." } }
        };
        /// <summary>
        /// Second table with the same comparer, the same four-slot value layout and the same
        /// language order as tablaTraducciones; its keys are the element inspector's labels.
        /// Lookups in one table never consult the other, so a label must be entered in the table
        /// that is actually searched for it. Every value here also has exactly four entries, so any
        /// index from 0 to 3 is valid for each key.
        /// </summary>
        private Dictionary<string, string[]> tablaTraduccionesInspector = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "INSPECTOR DE ELEMENTO", new string[] { "ELEMENT INSPECTOR", "INSPECTEUR D'ÉLÉMENT", "ISPETTORE ELEMENTO", "ELEMENT-INSPEKTOR" } },
            { "TAMAÑO Y POSICIÓN", new string[] { "SIZE & POSITION", "TAILLE ET POSITION", "DIMENSIONE E POSIZIONE", "GRÖSSE & POSITION" } },
            { "Ancho:", new string[] { "Width:", "Largeur :", "Larghezza:", "Breite:" } },
            { "Alto:", new string[] { "Height:", "Hauteur :", "Altezza:", "Höhe:" } },
            { "Ángulo:", new string[] { "Angle:", "Angle :", "Angolo:", "Winkel:" } },
            { "DATOS (SIMHUB BINDING)", new string[] { "DATA (SIMHUB BINDING)", "DONNÉES (SIMHUB BINDING)", "DATI (SIMHUB BINDING)", "DATEN (SIMHUB BINDING)" } },
            { "Etiqueta / Tag (Variable):", new string[] { "Label / Tag (Variable):", "Étiquette / Tag (Variable) :", "Etichetta / Tag (Variabile):", "Label / Tag (Variable):" } },
            { "Texto estático (Opcional):", new string[] { "Static Text (Optional):", "Texte statique (Optionnel) :", "Testo statico (Opzionale):", "Statischer Text (Optional):" } },
            { "ACCIÓN DEL BOTÓN (BUTTON BOX)", new string[] { "BUTTON ACTION (BUTTON BOX)", "ACTION DU BOUTON (BUTTON BOX)", "AZIONE PULSANTE (BUTTON BOX)", "TASTENAKTION (BUTTON BOX)" } },
            { "Tipo de Acción al Pulsar:", new string[] { "Action Type on Press:", "Type d'Action à l'Appui :", "Tipo di Azione al Tocco:", "Aktionstyp beim Drücken:" } },
            { "Ninguna (Solo visual)", new string[] { "None (Visual only)", "Aucune (Visuel seul)", "Nessuna (Solo visivo)", "Keine (Nur visuell)" } },
            { "Tecla de Teclado (Keystroke)", new string[] { "Keyboard Key (Keystroke)", "Touche Clavier (Keystroke)", "Tasto Tastiera (Keystroke)", "Tastaturtaste (Keystroke)" } },
            { "Botón de vJoy (Joystick)", new string[] { "vJoy Button (Joystick)", "Bouton vJoy (Joystick)", "Pulsante vJoy (Joystick)", "vJoy-Taste (Joystick)" } },
            { "Acción interna de SimHub", new string[] { "SimHub Internal Action", "Action interne SimHub", "Azione interna SimHub", "Interne SimHub-Aktion" } },
            { "Comando / Tecla (Ej: P, vJoy1):", new string[] { "Command / Key (Ex: P, vJoy1):", "Commande / Touche (Ex: P, vJoy1) :", "Comando / Tasto (Es: P, vJoy1):", "Befehl / Taste (z.B. P, vJoy1):" } },
            { "COLOR Y ESTILO", new string[] { "COLOR & STYLE", "COULEUR ET STYLE", "COLORE E STILE", "FARBE & STIL" } },
            { "Fondo / Principal", new string[] { "Background / Primary", "Fond / Principal", "Sfondo / Principale", "Hintergrund / Primär" } },
            { "Texto / Borde", new string[] { "Text / Border", "Texte / Bordo", "Testo / Bordo", "Text / Rahmen" } },
            { "BARRAS RGB:", new string[] { "RGB SLIDERS:", "BARRES RVB :", "BARRE RGB:", "RGB-REGLER:" } },
            { "Hex / Código (#ARGB):", new string[] { "Hex / Code (#ARGB):", "Hex / Code (#ARGB) :", "Hex / Codice (#ARGB):", "Hex / Code (#ARGB):" } },
            { "Hex Texto (#ARGB):", new string[] { "Text Hex (#ARGB):", "Hex Texte (#ARGB) :", "Hex Testo (#ARGB):", "Text-Hex (#ARGB):" } },
            { "ACCIONES DE CAPA", new string[] { "LAYER ACTIONS", "ACTIONS DE CALQUE", "AZIONI LIVELLO", "EBENEN-AKTIONEN" } },
            { "Traer al Frente", new string[] { "Bring to Front", "Mettre au Premier Plan", "Porta in Primo Piano", "In den Vordergrund" } },
            { "Enviar al Fondo", new string[] { "Send to Back", "Mettre à l'Arrière-plan", "Porta in Secondo Piano", "In den Hintergrund" } },
            { "Centrar Horiz.", new string[] { "Center Horiz.", "Centrer Horiz.", "Centra Orizz.", "Horiz. Zentrieren" } },
            { "Centrar Vert.", new string[] { "Center Vert.", "Centrer Vert.", "Centra Vert.", "Vert. Zentrieren" } },
            { "Duplicar", new string[] { "Duplicate", "Dupliquer", "Duplica", "Duplizieren" } },
            { "Eliminar", new string[] { "Delete", "Supprimer", "Elimina", "Löschen" } },
            { "CONFIGURACIÓN GLOBAL IA", new string[] { "GLOBAL AI SETTINGS", "CONFIGURATION GLOBALE IA", "CONFIGURAZIONE GLOBALE IA", "GLOBALE KI-EINSTELLUNGEN" } },
            { "🔑 CLAVE API DE GOOGLE:", new string[] { "🔑 GOOGLE API KEY:", "🔑 CLÉ API GOOGLE :", "🔑 CHIAVE API GOOGLE:", "🔑 GOOGLE API-SCHLÜSSEL:" } }
        };
        /// <summary>
        /// Starts true. It is a plain bool, so only two modes can be represented, and flipping it
        /// toggles between them.
        /// </summary>
        private bool modoEntrenamientoIA = true;
        /// <summary>
        /// Also starts true. It is separate from modoEntrenamientoIA, so the two can be changed
        /// independently of each other.
        /// </summary>
        private bool hudVisibleManualIA = true;
        /// <summary>
        /// The five history lists on these lines all start empty: two hold doubles and three hold
        /// bools. They have no fixed capacity and grow with every Add unless trimmed. If they are
        /// appended to together, one index addresses the same sample in each list.
        /// </summary>
        private List<double> histGasIA = new List<double>();
        /// <summary>
        /// Same element type as histGasIA, so the two double series can be compared index by index
        /// when they are kept the same length.
        /// </summary>
        private List<double> histFrenoIA = new List<double>();
        /// <summary>
        /// Boolean series that starts empty alongside the other histories. Its length stays in step
        /// with theirs only if every append adds to all of them.
        /// </summary>
        private List<bool> histCoastIA = new List<bool>();
        private List<bool> histAbsIA = new List<bool>();
        private List<bool> histTcIA = new List<bool>();
        /// <summary>
        /// Seeded at 88 rather than 0, so any display or comparison that reads it before a sample
        /// has been recorded sees 88.
        /// </summary>
        private double suavidadFrenoMediaIA = 88;
        /// <summary>
        /// Seeded at 92 for the same reason, so it is non-zero from the first read.
        /// </summary>
        private double eficienciaTraccionIA = 92;
        /// <summary>
        /// Starts at 999, far above the 89 seeded into mejorVelVerticeIA. Any real speed compared
        /// against it with &lt; replaces it. For example, a first reading of 86 is less than 999
        /// and becomes the value.
        /// </summary>
        private double velMinVerticeIA = 999;
        /// <summary>
        /// Seeded at 89, so a comparison against it before any better value is stored uses 89 as
        /// the reference.
        /// </summary>
        private double mejorVelVerticeIA = 89;
        /// <summary>
        /// Counter seeded at 140 instead of 0. A countdown that tests for zero or below has 140
        /// steps to go from startup before that test first succeeds.
        /// </summary>
        private int ticksCooldownVozCoachIA = 140;
        /// <summary>
        /// -1 lies outside any non-negative type index, so the first real type compared against it
        /// differs and is not treated as a repeat.
        /// </summary>
        private int ultimoTipoAvisoVozIA = -1;

        /// <summary>
        /// Before this body runs, every field initializer above has already executed. The
        /// translation tables, the phrase table, the synthesizer and the ServidorTablet instance
        /// therefore all exist before InitializeComponent is called.
        /// </summary>
        public MainWindow()
        {
            // Loads the XAML and assigns the named elements. InputApiKey and LienzoDashboard, used
            // further down, are null until this returns, so this call must stay first.
            InitializeComponent();
            // Runs right after the XAML load and before VerificarLicencia. It sits outside any
            // try, so an exception from it ends the constructor and none of the later steps run.
            CargarListaPerfilesCamara();
            // Runs before the API key is read and before vJoy is set up. Like the calls around it,
            // it is not wrapped in try/catch, unlike the vJoy and language steps below.
            VerificarLicencia();
            // The relative path resolves against the current working directory, not BaseDirectory
            // as the camera file does. If the app is started from another folder, File.Exists
            // returns false and InputApiKey keeps its XAML text. ReadAllText keeps any trailing
            // newline in the file. An IOException here, such as from a locked file, is not caught.
            if (File.Exists("apikey_config.txt")) { InputApiKey.Text = File.ReadAllText("apikey_config.txt"); }
            // Called after InputApiKey has been filled. It is outside any try, so an exception
            // from it ends the constructor before the vJoy step.
            IniciarMotorReconocimiento();

            // The empty catch swallows any exception from the vJoy block, including one thrown
            // while creating the wrapper or querying the driver. This block then does not set
            // vJoyIniciado, and construction continues with the scaling, timer and language steps.
            try
            {
                // joystick is assigned as soon as construction succeeds, even if the driver later
                // turns out to be disabled or the device cannot be claimed. Only vJoyIniciado
                // records a successful setup.
                joystick = new vJoy();
                // vJoyEnabled reports whether the vJoy driver is enabled. When it returns false,
                // no status check, acquisition or reset happens, and vJoyIniciado is not set by
                // this block.
                if (joystick.vJoyEnabled())
                {
                    // Reads the state of device id_joystick, which is 1, before deciding whether
                    // to acquire it.
                    VjdStat status = joystick.GetVJDStatus(id_joystick);
                    // The && and || short-circuit, so AcquireVJD is called only when the status is
                    // not VJD_STAT_OWN and is VJD_STAT_FREE. Traced: OWN makes the test false and
                    // reaches the else branch without trying to acquire. FREE with AcquireVJD
                    // returning true makes the test false and reaches the else branch. FREE with
                    // AcquireVJD returning false writes the message. Any other status, such as
                    // busy or missing, also writes the message.
                    if (status != VjdStat.VJD_STAT_OWN && (status != VjdStat.VJD_STAT_FREE || !joystick.AcquireVJD(id_joystick))) {
                        // Only a console line is written on this path; no dialog appears and
                        // vJoyIniciado is left unset. The else branch that follows sets
                        // vJoyIniciado and calls ResetVJD, which returns the device's axes and
                        // buttons to their default state before first use.
                        Console.WriteLine("vJoy: El dispositivo 1 ya está en uso o no se puede adquirir.");
                    } else { vJoyIniciado = true; joystick.ResetVJD(id_joystick); }
                }
            } catch { }

            // Requests high-quality bitmap resampling for content scaled within LienzoDashboard.
            // Scaled images on the canvas render smoother at some extra rendering cost compared
            // with the faster modes.
            RenderOptions.SetBitmapScalingMode(LienzoDashboard, BitmapScalingMode.HighQuality);

            // The timer is built only while simTimer is null, so SimTimer_Tick is attached once
            // and not again if this line runs a second time. At 50 ms it fires 1000 / 50 = 20
            // times per second. A new DispatcherTimer is not enabled, so nothing ticks until Start
            // is called. It is created on the UI thread, so Tick runs on that dispatcher and may
            // touch controls directly.
            if (simTimer == null) { simTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) }; simTimer.Tick += SimTimer_Tick; }
            // Separate try from the vJoy block, so a language-file problem cannot undo the setup
            // above. The empty catch leaves the interface in its starting language whenever
            // reading the file or applying the language throws.
            try
            {
                // Per-user file under the roaming application-data folder,
                // %AppData%\FENSAVEXStudioPro\idioma_config.txt. Unlike the camera profile file, it
                // does not depend on where the program is installed. The FENSAVEXStudioPro folder is
                // not created here.
                string rutaIdioma = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENSAVEXStudioPro", "idioma_config.txt");
                // When the file does not exist, the block is skipped and AplicarIdioma is not
                // called.
                if (System.IO.File.Exists(rutaIdioma))
                {
                    // Trim strips spaces and line breaks, so a file containing "en\r\n" yields
                    // "en".
                    string idiomaGuardado = System.IO.File.ReadAllText(rutaIdioma).Trim();
                    // Empty or whitespace-only content and "es" are both skipped; "es" needs no
                    // call because idiomaActual already starts as "es". The comparison is
                    // case-sensitive, so a file containing "ES" is not skipped and "ES" is passed
                    // on unchanged.
                    if (!string.IsNullOrEmpty(idiomaGuardado) && idiomaGuardado != "es")
                    {
                        // Last step of the constructor, so it runs after the XAML, the API key,
                        // the vJoy attempt and the timer are all in place. Any exception it throws
                        // is swallowed by the catch that follows.
                        AplicarIdioma(idiomaGuardado);
                    }
                }
            }
            catch { }
        }
    }
}
