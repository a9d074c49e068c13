/*
 * Translates Spanish dashboard messages into English, French, Italian or German, and runs a live
 * mirror that copies a screen rectangle into a WPF image on a timer. Translation first looks the
 * whole Spanish string up in two tables. If neither table has it, the code rewrites known Spanish
 * prefixes, suffixes and phrases inside messages that carry live numbers. The mirror shares
 * several pieces of state with the window's controls: the capture rectangle, a timer, a frame
 * counter and a reusable WriteableBitmap. Starting creates the timer once, each tick copies the
 * rectangle's pixels into the bitmap, and stopping halts the ticks. The rectangle is read from and
 * written to a small comma-separated text file, and values loaded there take effect at the next
 * tick because each capture reads the rectangle afresh.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Controls;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the display text for a Spanish message in language code lang ("en", "fr", "it"
        /// or "de"). Whole-string matches in the tables win over the pattern rules below. Among the
        /// pattern rules, the first block whose test matches and whose language branch fires
        /// returns the result. A message that matches nothing comes back in Spanish.
        /// </summary>
        private string ObtenerTextoIdioma(string claveEs, string lang)
        {
            // Spanish, an empty code or an empty message need no work and are returned as given,
            // before any table is touched.
            if (lang == "es" || string.IsNullOrEmpty(lang) || string.IsNullOrEmpty(claveEs)) return claveEs;

            // The second table is consulted only when the first misses. A TryGetValue miss leaves
            // trad null, so the check below then falls through to the pattern rules.
            if (!tablaTraducciones.TryGetValue(claveEs, out string[] trad))
            {
                tablaTraduccionesInspector.TryGetValue(claveEs, out trad);
            }

            if (trad != null)
            {
                // Each table entry is an array ordered English, French, Italian, German. A found
                // entry with a code outside these four, such as "pt", does not return here and
                // continues into the pattern rules.
                switch (lang)
                {
                    case "en": return trad[0];
                    case "fr": return trad[1];
                    case "it": return trad[2];
                    case "de": return trad[3];
                }
            }

            // Traducciones de prefijos dinámicos (Guías de frenado con máquinas de estado)
            if (claveEs.StartsWith("BAJAR "))
                return (lang == "en" ? "LOWER " : (lang == "fr" ? "BAISSER " : (lang == "it" ? "ABBASSA " : "SENKEN "))) + claveEs.Substring(6);

            // Both "BAJAR " and "SUBIR " are six characters, so Substring(6) keeps only what
            // follows. For example, "BAJAR 2 CLICS" with "en" becomes "LOWER 2 CLICS", and the
            // tail is not translated. In both ternaries, any code other than en, fr or it receives
            // the German word.
            if (claveEs.StartsWith("SUBIR "))
                return (lang == "en" ? "RAISE " : (lang == "fr" ? "MONTER " : (lang == "it" ? "ALZA " : "ERHÖHEN "))) + claveEs.Substring(6);

            if (claveEs.StartsWith("EN VIVO: GAS"))
            {
                // Replace acts on every occurrence anywhere in the string. With "en", "EN VIVO:
                // GAS 80% FRENO 20%" becomes "LIVE: THROTTLE 80% BRAKE 20%", and the numbers pass
                // through untouched.
                if (lang == "en") return claveEs.Replace("EN VIVO: GAS", "LIVE: THROTTLE").Replace("FRENO", "BRAKE");
                if (lang == "fr") return claveEs.Replace("EN VIVO: GAS", "DIRECT : GAZ").Replace("FRENO", "FREIN");
                if (lang == "it") return claveEs.Replace("EN VIVO: GAS", "LIVE: GAS");
                if (lang == "de") return claveEs.Replace("EN VIVO: GAS", "LIVE: GAS").Replace("FRENO", "BREMSE");
            }

            if (claveEs.StartsWith("VÉRTICE:"))
            {
                // Only the label is swapped; whatever follows the colon, such as a speed or a
                // distance, is kept exactly as given.
                if (lang == "en") return claveEs.Replace("VÉRTICE:", "APEX:");
                if (lang == "fr") return claveEs.Replace("VÉRTICE:", "CORDE :");
                if (lang == "it") return claveEs.Replace("VÉRTICE:", "APICE:");
                if (lang == "de") return claveEs.Replace("VÉRTICE:", "SCHEITEL:");
            }

            // Traducciones de estados de secuenciador
            if (claveEs.EndsWith("ÓPTIMO") || claveEs.EndsWith("TRACCIÓN") || claveEs.EndsWith("FRENADA"))
            {
                // A message qualifies by ending in one of the three words, but all three
                // replacements run over the whole text, so earlier occurrences are translated too.
                // Messages ending in a bracketed form such as "(ÓPTIMO)" end with a parenthesis,
                // so they skip this block and reach the next one.
                if (lang == "en") return claveEs.Replace("ÓPTIMO", "OPTIMAL").Replace("TRACCIÓN", "TRACTION").Replace("FRENADA", "BRAKING");
                if (lang == "fr") return claveEs.Replace("ÓPTIMO", "OPTIMAL").Replace("TRACCIÓN", "TRACTION").Replace("FRENADA", "FREINAGE");
                if (lang == "it") return claveEs.Replace("ÓPTIMO", "OTTIMO").Replace("TRACCIÓN", "TRAZIONE").Replace("FRENADA", "FRENATA");
                if (lang == "de") return claveEs.Replace("ÓPTIMO", "OPTIMAL").Replace("TRACCIÓN", "TRAKTION").Replace("FRENADA", "BREMSEN");
            }

            if (claveEs.EndsWith("(ÓPTIMO)") || claveEs.EndsWith("(LISTO)") || claveEs.EndsWith("(¡ALTA!)"))
            {
                // Here the brackets are part of the search text, so a bare word elsewhere in the
                // message is left alone. For example, "ERS (LISTO)" with "fr" becomes "ERS
                // (PRÊT)".
                if (lang == "en") return claveEs.Replace("(ÓPTIMO)", "(OPTIMAL)").Replace("(LISTO)", "(READY)").Replace("(¡ALTA!)", "(HIGH!)");
                if (lang == "fr") return claveEs.Replace("(ÓPTIMO)", "(OPTIMAL)").Replace("(LISTO)", "(PRÊT)").Replace("(¡ALTA!)", "(ÉLEVÉE !)");
                if (lang == "it") return claveEs.Replace("(ÓPTIMO)", "(OTTIMO)").Replace("(LISTO)", "(PRONTO)").Replace("(¡ALTA!)", "(ALTA!)");
                if (lang == "de") return claveEs.Replace("(ÓPTIMO)", "(OPTIMAL)").Replace("(LISTO)", "(BEREIT)").Replace("(¡ALTA!)", "(HOCH!)");
            }

            // Modo Examen / HUD
            if (claveEs.Contains("CLIC EN 'AI CORE'") || claveEs.Contains("SALIR AL EDITOR"))
            {
                // Either phrase lets a message in, and each Replace does nothing when its phrase
                // is absent. A message holding only the exit phrase therefore still gets that part
                // translated.
                if (lang == "en") return claveEs.Replace("CLIC EN 'AI CORE' O [F11] PARA HUD", "CLICK 'AI CORE' OR [F11] FOR HUD").Replace("SALIR AL EDITOR", "EXIT TO EDITOR");
                if (lang == "fr") return claveEs.Replace("CLIC EN 'AI CORE' O [F11] PARA HUD", "CLIC 'AI CORE' OU [F11] POUR HUD").Replace("SALIR AL EDITOR", "QUITTER L'ÉDITEUR");
                if (lang == "it") return claveEs.Replace("CLIC EN 'AI CORE' O [F11] PARA HUD", "CLIC SU 'AI CORE' O [F11] PER HUD").Replace("SALIR AL EDITOR", "TORNA ALL'EDITOR");
                if (lang == "de") return claveEs.Replace("CLIC EN 'AI CORE' O [F11] PARA HUD", "KLICK 'AI CORE' ODER [F11] FÜR HUD").Replace("SALIR AL EDITOR", "ZURÜCK ZUM EDITOR");
            }

            if (claveEs.StartsWith("HUD [F11]:"))
            {
                // The "HUD [F11]:" label itself is kept. Only the state words that appear are
                // swapped, and any other text in the line stays as it was.
                if (lang == "en") return claveEs.Replace("ACTIVO", "ACTIVE").Replace("OCULTO", "HIDDEN").Replace("Pausa ON", "Pause ON");
                if (lang == "fr") return claveEs.Replace("ACTIVO", "ACTIF").Replace("OCULTO", "MASQUÉ").Replace("Pausa ON", "Pause ON");
                if (lang == "it") return claveEs.Replace("ACTIVO", "ATTIVO").Replace("OCULTO", "NASCOSTO").Replace("Pausa ON", "Pausa ON");
                if (lang == "de") return claveEs.Replace("ACTIVO", "AKTIV").Replace("OCULTO", "AUS").Replace("Pausa ON", "Pause AN");
            }

            if (claveEs.StartsWith("⚠️ EXCESO DE TIEMPO MUERTO"))
            {
                // Each alert block translates the headline and its fixed explanatory sentence
                // separately, and text between or after them is copied unchanged. If the sentence
                // differs from the searched wording by even one character, only the headline
                // changes.
                if (lang == "en") return claveEs.Replace("⚠️ EXCESO DE TIEMPO MUERTO", "⚠️ EXCESSIVE COASTING").Replace("Dejas correr el coche sin gas ni freno en mitad de la curva.", "Coasting without throttle or brake mid-corner.");
                if (lang == "fr") return claveEs.Replace("⚠️ EXCESO DE TIEMPO MUERTO", "⚠️ EXCÈS DE TEMPS MORT").Replace("Dejas correr el coche sin gas ni freno en mitad de la curva.", "Voiture en roue libre sans gaz ni frein à mi-virage.");
                if (lang == "it") return claveEs.Replace("⚠️ EXCESO DE TIEMPO MUERTO", "⚠️ ECCESSO DI TEMPO MORTO").Replace("Dejas correr el coche sin gas ni freno en mitad de la curva.", "Lasci scorrere l'auto senza gas né freno a centro curva.");
                if (lang == "de") return claveEs.Replace("⚠️ EXCESO DE TIEMPO MUERTO", "⚠️ ZU VIEL ROLLZEIT").Replace("Dejas correr el coche sin gas ni freno en mitad de la curva.", "Fahrzeug rollt ohne Gas und Bremse in der Kurvenmitte.");
            }

            if (claveEs.StartsWith("🔥 RIVAL DELANTE EN ZONA DE ATAQUE"))
            {
                if (lang == "en") return claveEs.Replace("🔥 RIVAL DELANTE EN ZONA DE ATAQUE", "🔥 CAR AHEAD IN ATTACK RANGE").Replace("Estás pegado a su rebufo.", "Right in their slipstream.");
                if (lang == "fr") return claveEs.Replace("🔥 RIVAL DELANTE EN ZONA DE ATAQUE", "🔥 RIVAL DEVANT EN ZONE D'ATTAQUE").Replace("Estás pegado a su rebufo.", "Vous êtes dans son aspiration.");
                if (lang == "it") return claveEs.Replace("🔥 RIVAL DELANTE EN ZONA DE ATAQUE", "🔥 RIVALE DAVANTI IN ZONA ATTACCO").Replace("Estás pegado a su rebufo.", "Sei incollato alla sua scia.");
                if (lang == "de") return claveEs.Replace("🔥 RIVAL DELANTE EN ZONA DE ATAQUE", "🔥 VORDERMANN IN ANGRIFFSZONE").Replace("Estás pegado a su rebufo.", "Direkt im Windschatten.");
            }

            if (claveEs.StartsWith("📈 RECORTANDO AL COCHE DE DELANTE"))
            {
                if (lang == "en") return claveEs.Replace("📈 RECORTANDO AL COCHE DE DELANTE", "📈 CATCHING CAR AHEAD").Replace("Eres más rápido en el tramo técnico.", "You are faster in the technical section.");
                if (lang == "fr") return claveEs.Replace("📈 RECORTANDO AL COCHE DE DELANTE", "📈 VOUS RATTRAPEZ LA VOITURE DEVANT").Replace("Eres más rápido en el tramo técnico.", "Plus rapide dans le secteur technique.");
                if (lang == "it") return claveEs.Replace("📈 RECORTANDO AL COCHE DE DELANTE", "📈 RECUPERANDO SULL'AUTO DAVANTI").Replace("Eres más rápido en el tramo técnico.", "Sei più veloce nel tratto tecnico.");
                if (lang == "de") return claveEs.Replace("📈 RECORTANDO AL COCHE DE DELANTE", "📈 AUFHOLJAGD AUF VORDERMANN").Replace("Eres más rápido en el tramo técnico.", "Du bist im technischen Sektor schneller.");
            }

            if (claveEs.StartsWith("💡 PROYECCIÓN IA:"))
            {
                // The lap count sits between the two replaced phrases and is kept.
                // "...adelantamiento en 3 vueltas. Cuida las gomas traseras." with "en" ends as
                // "...Overtake opportunity in 3 laps. Manage rear tyres."
                if (lang == "en") return claveEs.Replace("💡 PROYECCIÓN IA: A este ritmo tendrás opción de adelantamiento en", "💡 AI PROJECTION: Overtake opportunity in").Replace("vueltas. Cuida las gomas traseras.", "laps. Manage rear tyres.");
                if (lang == "fr") return claveEs.Replace("💡 PROYECCIÓN IA: A este ritmo tendrás opción de adelantamiento en", "💡 PROJECTION IA : Opportunité de dépassement dans").Replace("vueltas. Cuida las gomas traseras.", "tours. Ménagez les pneus arrière.");
                if (lang == "it") return claveEs.Replace("💡 PROYECCIÓN IA: A este ritmo tendrás opción de adelantamiento en", "💡 PROIEZIONE IA: Opportunità di sorpasso in").Replace("vueltas. Cuida las gomas traseras.", "giri. Gestisci le gomme posteriori.");
                if (lang == "de") return claveEs.Replace("💡 PROYECCIÓN IA: A este ritmo tendrás opción de adelantamiento en", "💡 KI-PROJEKTION: Überholchance in").Replace("vueltas. Cuida las gomas traseras.", "Runden. Hinterreifen schonen.");
            }

            if (claveEs.StartsWith("🛡️ PRESIÓN POR DETRÁS"))
            {
                if (lang == "en") return claveEs.Replace("🛡️ PRESIÓN POR DETRÁS", "🛡️ PRESSURE FROM BEHIND").Replace("El rival trasero busca el interior en frenada.", "Car behind looking for the inside under braking.");
                if (lang == "fr") return claveEs.Replace("🛡️ PRESIÓN POR DETRÁS", "🛡️ PRESSION PAR DERRIÈRE").Replace("El rival trasero busca el interior en frenada.", "Le rival derrière cherche l'intérieur au freinage.");
                if (lang == "it") return claveEs.Replace("🛡️ PRESIÓN POR DETRÁS", "🛡️ PRESSIONE DA DIETRO").Replace("El rival trasero busca el interior en frenada.", "Il rivale dietro cerca l'interno in staccata.");
                if (lang == "de") return claveEs.Replace("🛡️ PRESIÓN POR DETRÁS", "🛡️ DRUCK VON HINTEN").Replace("El rival trasero busca el interior en frenada.", "Hintermann sucht beim Bremsen die Innenbahn.");
            }

            if (claveEs.StartsWith("📊 GESTIÓN DE STINT ESTABLE:"))
            {
                // The fuel lap count lies between the long lead phrase and "vueltas.", which is
                // replaced on its own. The number in between is carried over unchanged.
                if (lang == "en") return claveEs.Replace("📊 GESTIÓN DE STINT ESTABLE: Posición consolidada | Combustible para", "📊 STEADY STINT MANAGEMENT: Position consolidated | Fuel for").Replace("vueltas.", "laps.");
                if (lang == "fr") return claveEs.Replace("📊 GESTIÓN DE STINT ESTABLE: Posición consolidada | Combustible para", "📊 GESTION DE RELAIS STABLE : Position consolidée | Carburant pour").Replace("vueltas.", "tours.");
                if (lang == "it") return claveEs.Replace("📊 GESTIÓN DE STINT ESTABLE: Posición consolidada | Combustible para", "📊 GESTIONE STINT STABILE: Posizione consolidata | Carburante per").Replace("vueltas.", "giri.");
                if (lang == "de") return claveEs.Replace("📊 GESTIÓN DE STINT ESTABLE: Posición consolidada | Combustible para", "📊 STABILES STINT-MANAGEMENT: Position gesichert | Kraftstoff für").Replace("vueltas.", "Runden.");
            }

            if (claveEs.StartsWith("• Frenos"))
            {
                // One chain covers the optimal, hot and cold brake lines, each with its own
                // advice. All six phrases are tried because only the ones present in the message
                // change.
                if (lang == "en") return claveEs.Replace("• Frenos: Temperatura óptima", "• Brakes: Optimal temp").Replace("Mantener conductos.", "Keep ducts.").Replace("• Frenos calientes", "• Hot brakes").Replace("Abrir conductos +1 clic.", "Open ducts +1 click.").Replace("• Frenos fríos", "• Cold brakes").Replace("Cerrar conductos -1 clic.", "Close ducts -1 click.");
                if (lang == "fr") return claveEs.Replace("• Frenos: Temperatura óptima", "• Freins : Temp. optimale").Replace("Mantener conductos.", "Garder écopes.").Replace("• Frenos calientes", "• Freins chauds").Replace("Abrir conductos +1 clic.", "Ouvrir écopes +1 clic.").Replace("• Frenos fríos", "• Freins froids").Replace("Cerrar conductos -1 clic.", "Fermer écopes -1 clic.");
                if (lang == "it") return claveEs.Replace("• Frenos: Temperatura óptima", "• Freni: Temp. ottimale").Replace("Mantener conductos.", "Mantieni condotti.").Replace("• Frenos calientes", "• Freni caldi").Replace("Abrir conductos +1 clic.", "Apri condotti +1 clic.").Replace("• Frenos fríos", "• Freni freddi").Replace("Cerrar conductos -1 clic.", "Chiudi condotti -1 clic.");
                if (lang == "de") return claveEs.Replace("• Frenos: Temperatura óptima", "• Bremsen: Optimale Temp.").Replace("Mantener conductos.", "Kanäle halten.").Replace("• Frenos calientes", "• Heiße Bremsen").Replace("Abrir conductos +1 clic.", "Kanäle +1 Klick öffnen.").Replace("• Frenos fríos", "• Kalte Bremsen").Replace("Cerrar conductos -1 clic.", "Kanäle -1 Klick schließen.");
            }

            if (claveEs.StartsWith("• Combustible:") || claveEs.StartsWith("• Parada Box:"))
            {
                // Fuel and pit-stop lines share one chain, and litres or lap figures between the
                // phrases survive. For example, "• Combustible: 42 L en tanque" with "en" becomes
                // "• Fuel: 42 L in tank".
                if (lang == "en") return claveEs.Replace("• Combustible:", "• Fuel:").Replace("en tanque", "in tank").Replace("vueltas est.", "est. laps").Replace("Ritmo OK.", "Pace OK.").Replace("• Parada Box: Añadir", "• Pit Stop: Add").Replace("Restan", "Remaining").Replace("vueltas de gas.", "fuel laps.");
                if (lang == "fr") return claveEs.Replace("• Combustible:", "• Carburant :").Replace("en tanque", "dans réservoir").Replace("vueltas est.", "tours est.").Replace("Ritmo OK.", "Rythme OK.").Replace("• Parada Box: Añadir", "• Arrêt Stand : Ajouter").Replace("Restan", "Reste").Replace("vueltas de gas.", "tours de carb.");
                if (lang == "it") return claveEs.Replace("• Combustible:", "• Carburante:").Replace("en tanque", "nel serbatoio").Replace("vueltas est.", "giri stim.").Replace("Ritmo OK.", "Passo OK.").Replace("• Parada Box: Añadir", "• Pit Stop: Aggiungi").Replace("Restan", "Restano").Replace("vueltas de gas.", "giri di benzina.");
                if (lang == "de") return claveEs.Replace("• Combustible:", "• Kraftstoff:").Replace("en tanque", "im Tank").Replace("vueltas est.", "Runden gesch.").Replace("Ritmo OK.", "Tempo OK.").Replace("• Parada Box: Añadir", "• Boxenstopp: Nachtanken").Replace("Restan", "Noch").Replace("vueltas de gas.", "Runden Sprit.");
            }

            if (claveEs.StartsWith("🎙️ ORDEN DE VOZ EJECUTADA:") || claveEs.StartsWith("⚡ ACCIÓN ENVIADA AL SIMULADOR:"))
            {
                // Only the leading label is translated; the command or action name after the colon
                // keeps its original wording.
                if (lang == "en") return claveEs.Replace("🎙️ ORDEN DE VOZ EJECUTADA:", "🎙️ VOICE COMMAND EXECUTED:").Replace("⚡ ACCIÓN ENVIADA AL SIMULADOR:", "⚡ ACTION SENT TO SIMULATOR:");
                if (lang == "fr") return claveEs.Replace("🎙️ ORDEN DE VOZ EJECUTADA:", "🎙️ COMMANDE VOCALE EXÉCUTÉE :").Replace("⚡ ACCIÓN ENVIADA AL SIMULADOR:", "⚡ ACTION ENVOYÉE AU SIMULATEUR :");
                if (lang == "it") return claveEs.Replace("🎙️ ORDEN DE VOZ EJECUTADA:", "🎙️ COMANDO VOCALE ESEGUITO:").Replace("⚡ ACCIÓN ENVIADA AL SIMULADOR:", "⚡ AZIONE INVIATA AL SIMULATORE:");
                if (lang == "de") return claveEs.Replace("🎙️ ORDEN DE VOZ EJECUTADA:", "🎙️ SPRACHBEFEHL AUSGEFÜHRT:").Replace("⚡ ACCIÓN ENVIADA AL SIMULADOR:", "⚡ AKTION AN SIMULATOR GESENDET:");
            }

            if (claveEs.StartsWith("🟡 PREPARAR FRENADA EN "))
            {
                // The distance between the prefix and the bracketed note is kept. "🟡 PREPARAR
                // FRENADA EN 150 M (SEGÚN TU VELOCIDAD)" with "it" gives "🟡 PREPARA FRENATA TRA
                // 150 M (IN BASE ALLA VELOCITÀ)".
                if (lang == "en") return claveEs.Replace("🟡 PREPARAR FRENADA EN ", "🟡 PREPARE TO BRAKE IN ").Replace(" (SEGÚN TU VELOCIDAD)", " (BASED ON SPEED)");
                if (lang == "fr") return claveEs.Replace("🟡 PREPARAR FRENADA EN ", "🟡 PRÉPARER FREINAGE DANS ").Replace(" (SEGÚN TU VELOCIDAD)", " (SELON VITESSE)");
                if (lang == "it") return claveEs.Replace("🟡 PREPARAR FRENADA EN ", "🟡 PREPARA FRENATA TRA ").Replace(" (SEGÚN TU VELOCIDAD)", " (IN BASE ALLA VELOCITÀ)");
                if (lang == "de") return claveEs.Replace("🟡 PREPARAR FRENADA EN ", "🟡 BREMSEN VORBEREITEN IN ").Replace(" (SEGÚN TU VELOCIDAD)", " (NACH TEMPO)");
            }

            if (claveEs.StartsWith("VELOCIDAD: "))
            {
                // Only fixed coaching phrases are recognised here, including gear advice whose 86
                // km/h target is part of the search text. A speed line carrying any other advice
                // gets its label translated while the advice stays in Spanish.
                if (lang == "en") return claveEs.Replace("VELOCIDAD: ", "SPEED: ").Replace("BAJAR A 2ª MARCHA (OBJETIVO: 86 KM/H)", "DOWNSHIFT TO 2ND GEAR (TARGET: 86 KM/H)").Replace("REFERENCIA DE FRENADO APROXIMÁNDOSE", "BRAKING MARKER APPROACHING").Replace("APROVECHA EL ANCHO DE PISTA SIN ACTIVAR TC", "USE FULL TRACK WIDTH WITHOUT TRIGGERING TC");
                if (lang == "fr") return claveEs.Replace("VELOCIDAD: ", "VITESSE : ").Replace("BAJAR A 2ª MARCHA (OBJETIVO: 86 KM/H)", "PASSER LA 2E VITESSE (CIBLE : 86 KM/H)").Replace("REFERENCIA DE FRENADO APROXIMÁNDOSE", "REPÈRE DE FREINAGE EN APPROCHE").Replace("APROVECHA EL ANCHO DE PISTA SIN ACTIVAR TC", "UTILISEZ LA LARGEUR DE PISTE SANS DÉCLENCHER LE TC");
                if (lang == "it") return claveEs.Replace("VELOCIDAD: ", "VELOCITÀ: ").Replace("BAJAR A 2ª MARCHA (OBJETIVO: 86 KM/H)", "SCALA IN 2ª MARCIA (TARGET: 86 KM/H)").Replace("REFERENCIA DE FRENADO APROXIMÁNDOSE", "PUNTO DI STACCATA IN AVVICINAMENTO").Replace("APROVECHA EL ANCHO DE PISTA SIN ACTIVAR TC", "SFRUTTA LARGHEZZA PISTA SENZA ATTIVARE IL TC");
                if (lang == "de") return claveEs.Replace("VELOCIDAD: ", "TEMPO: ").Replace("BAJAR A 2ª MARCHA (OBJETIVO: 86 KM/H)", "IN 2. GANG SCHALTEN (ZIEL: 86 KM/H)").Replace("REFERENCIA DE FRENADO APROXIMÁNDOSE", "BREMSPUNKT NÄHERT SICH").Replace("APROVECHA EL ANCHO DE PISTA SIN ACTIVAR TC", "STRECKENBREITE OHNE TC-EINGRIFF NUTZEN");
            }

            if (claveEs.EndsWith("L / Vuelta"))
            {
                // Consumption figures end in litres per lap, so "3.2 L / Vuelta" becomes "3.2 L /
                // Lap". This singular form never ends in " Vueltas", so it cannot also match the
                // plural rule below.
                if (lang == "en") return claveEs.Replace("L / Vuelta", "L / Lap");
                if (lang == "fr") return claveEs.Replace("L / Vuelta", "L / Tour");
                if (lang == "it") return claveEs.Replace("L / Vuelta", "L / Giro");
                if (lang == "de") return claveEs.Replace("L / Vuelta", "L / Runde");
            }

            if (claveEs.EndsWith(" Vueltas"))
            {
                // The leading space is part of the test, so "12 Vueltas" becomes "12 Laps". A
                // message ending in "Vueltas" with no space before it is not touched.
                if (lang == "en") return claveEs.Replace(" Vueltas", " Laps");
                if (lang == "fr") return claveEs.Replace(" Vueltas", " Tours");
                if (lang == "it") return claveEs.Replace(" Vueltas", " Giri");
                if (lang == "de") return claveEs.Replace(" Vueltas", " Runden");
            }

            if (claveEs.StartsWith("⚠️ ORDEN DE BOX: Desgaste acusado"))
            {
                // The wear detail between the opening label and the closing order passes through
                // unchanged. The closing order must match word for word to be translated.
                if (lang == "en") return claveEs.Replace("⚠️ ORDEN DE BOX: Desgaste acusado", "⚠️ PIT ORDER: Heavy tyre wear").Replace("CAMBIAR LOS 4 NEUMÁTICOS AHORA.", "CHANGE ALL 4 TYRES NOW.");
                if (lang == "fr") return claveEs.Replace("⚠️ ORDEN DE BOX: Desgaste acusado", "⚠️ ORDRE DE STAND :orte usure").Replace("CAMBIAR LOS 4 NEUMÁTICOS AHORA.", "CHANGER LES 4 PNEUS MAINTENANT.");
                if (lang == "it") return claveEs.Replace("⚠️ ORDEN DE BOX: Desgaste acusado", "⚠️ ORDINE BOX: Usura elevata").Replace("CAMBIAR LOS 4 NEUMÁTICOS AHORA.", "CAMBIA TUTTE LE 4 GOMME ORA.");
                if (lang == "de") return claveEs.Replace("⚠️ ORDEN DE BOX: Desgaste acusado", "⚠️ BOXENBEFEHL: Hoher Verschleiß").Replace("CAMBIAR LOS 4 NEUMÁTICOS AHORA.", "ALLE 4 REIFEN JETZT WECHSELN.");
            }

            if (claveEs.StartsWith("✔ ESTADO GOMAS"))
            {
                // The fixed advice sentence is replaced as a whole. Any tyre percentages placed
                // around it are kept.
                if (lang == "en") return claveEs.Replace("✔ ESTADO GOMAS", "✔ TYRE STATUS").Replace("Vida óptima. Mantener neumáticos si buscas ganar tiempo en parada.", "Optimal life. Keep tyres to save time in the pit stop.");
                if (lang == "fr") return claveEs.Replace("✔ ESTADO GOMAS", "✔ ÉTAT PNEUS").Replace("Vida óptima. Mantener neumáticos si buscas ganar tiempo en parada.", "Vie optimale. Gardez les pneus pour gagner du temps au stand.");
                if (lang == "it") return claveEs.Replace("✔ ESTADO GOMAS", "✔ STATO GOMME").Replace("Vida óptima. Mantener neumáticos si buscas ganar tiempo en parada.", "Vita ottimale. Mantieni le gomme per risparmiare tempo ai box.");
                if (lang == "de") return claveEs.Replace("✔ ESTADO GOMAS", "✔ REIFENZUSTAND").Replace("Vida óptima. Mantener neumáticos si buscas ganar tiempo en parada.", "Optimaler Zustand. Reifen behalten, um Boxenzeit zu sparen.");
            }

            // Reached when no block applied, or when lang is a code that none of the language
            // branches handle; the Spanish text is shown.
            return claveEs;
        }

        /// <summary>
        /// Creates the DispatcherTimer only on the first call, so later restarts reuse it without
        /// attaching a second Tick handler, which would capture twice per interval. DispatcherTimer
        /// ticks run on the UI thread, which lets the capture update controls directly. A 40 ms
        /// interval means 1000 / 40 = 25 ticks per second.
        /// </summary>
        private void IniciarCamaraRetrovisor()
        {
            if (timerRetrovisor == null)
            {
                timerRetrovisor = new DispatcherTimer();
                timerRetrovisor.Interval = TimeSpan.FromMilliseconds(40); // ~25 FPS limpios
                timerRetrovisor.Tick += (s, ev) => CapturarEspejo();
            }
            // The counter restarts so the button counts frames for this session only. The image is
            // made visible and fully opaque in case it was hidden or faded before.
            contadorFrames = 0;
            timerRetrovisor.Start();
            MonitorVideoUI.Visibility = Visibility.Visible;
            MonitorVideoUI.Opacity = 1.0;
        }

        /// <summary>
        /// Leaves the image control visible with its last frame and keeps the WriteableBitmap for
        /// the next start. When the camera was never started, the timer is left alone and only the
        /// caption resets.
        /// </summary>
        private void DetenerCamaraRetrovisor()
        {
            if (timerRetrovisor != null) timerRetrovisor.Stop();
            BtnActivarCamara.Content = "📷 CÁMARA RETROVISOR";
        }

        /// <summary>
        /// Grabs one frame per tick, with every step inside try. Any exception is shown on the
        /// button instead, and since the timer keeps running, the next tick tries again.
        /// </summary>
        private void CapturarEspejo()
        {
            try
            {
                // Sizes below 10 pixels are raised to 10 and written back into the shared
                // rectangle, because a Bitmap cannot be built with zero size. A 0-by-0 area loaded
                // from file therefore becomes 10 by 10 and is later saved that way.
                if (areaCaptura.Width < 10) areaCaptura.Width = 10;
                if (areaCaptura.Height < 10) areaCaptura.Height = 10;

                contadorFrames++;
                // The caption changes on every tick, which shows that ticks are arriving even when
                // the captured area looks static.
                BtnActivarCamara.Content = "🎥 Grabando... " + contadorFrames.ToString();

                // A new Bitmap is made and disposed each frame. Its default pixel format is 32
                // bits per pixel with alpha, which matches the format requested from LockBits
                // below, so no conversion is needed.
                using (Bitmap bmp = new Bitmap(areaCaptura.Width, areaCaptura.Height))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // Omitimos CopyPixelOperation.CaptureBlt para cortar la redibuja concurrente de ventanas fantasma
                        g.CopyFromScreen(areaCaptura.Left, areaCaptura.Top, 0, 0, bmp.Size);
                    }

                    // Locking exposes the raw pixel rows. In memory, 32bppArgb stores each pixel's
                    // bytes as blue, green, red, alpha, which is exactly WPF's Bgra32 layout, so
                    // rows copy straight across.
                    BitmapData bitmapData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

                    // The WPF bitmap is rebuilt and rebound to the image only when none exists yet
                    // or the capture size changed, for example from 640x360 to 800x450. Otherwise
                    // the same buffer is overwritten each frame.
                    if (videoStreamWpf == null || videoStreamWpf.PixelWidth != bmp.Width || videoStreamWpf.PixelHeight != bmp.Height)
                    {
                        videoStreamWpf = new WriteableBitmap(bmp.Width, bmp.Height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null);
                        MonitorVideoUI.Source = videoStreamWpf;
                    }

                    // The buffer length passed is Height × Stride, e.g. 360 rows × 2560 bytes for
                    // a 640-pixel row at 4 bytes per pixel. WritePixels copies the data, so the
                    // GDI+ bits can be unlocked right after.
                    videoStreamWpf.WritePixels(new System.Windows.Int32Rect(0, 0, bmp.Width, bmp.Height), bitmapData.Scan0, bitmapData.Height * bitmapData.Stride, bitmapData.Stride);
                    bmp.UnlockBits(bitmapData);
                }
            }
            catch (Exception err)
            {
                // The message stays on the button only until the next tick, which rewrites the
                // caption with the frame count before capturing.
                BtnActivarCamara.Content = "ERROR: " + err.Message;
            }
        }

        /// <summary>
        /// Expects the file to hold "X,Y,Width,Height" as written by the save method, e.g.
        /// "100,200,640,360". A missing file, or any field count other than four, keeps the current
        /// rectangle.
        /// </summary>
        private void CargarConfiguracionCamara()
        {
            try
            {
                if (System.IO.File.Exists(archivoConfigCamara))
                {
                    string[] p = System.IO.File.ReadAllText(archivoConfigCamara).Split(',');
                    if (p.Length == 4)
                    {
                        // Fields are assigned one at a time, so a bad number partway through
                        // leaves the earlier ones changed before the exception is swallowed.
                        // Negative values parse, which allows areas on monitors placed left of or
                        // above the primary one.
                        areaCaptura.X = int.Parse(p[0]);
                        areaCaptura.Y = int.Parse(p[1]);
                        areaCaptura.Width = int.Parse(p[2]);
                        areaCaptura.Height = int.Parse(p[3]);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the rectangle in the same order the loader reads, replacing the whole file. A
        /// failed write is ignored, and the file keeps whatever it held before.
        /// </summary>
        private void GuardarConfiguracionCamara()
        {
            try
            {
                System.IO.File.WriteAllText(archivoConfigCamara, $"{areaCaptura.X},{areaCaptura.Y},{areaCaptura.Width},{areaCaptura.Height}");
            }
            catch { }
        }
    }
}
