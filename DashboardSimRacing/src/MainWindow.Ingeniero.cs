/*
 * Builds a race-engineer prompt from the car's live telemetry fields, sends it with the driver's
 * message to a generative AI endpoint, and speaks the reply. GenerarContextoTelemetria produces
 * the context string that ConsultarInteligenciaArtificial receives as its second argument. That
 * method reads the API key from the UI, posts a hand-built JSON body, pulls the first text field
 * out of the raw response and passes it to HablarIngeniero. All UI access, both reading the key
 * and speaking, goes through the application dispatcher. Web errors are turned into spoken
 * messages by matching keywords in the server's reply.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Windows;

namespace DashboardSimRacing
{
    public partial class MainWindow
    {
        // Construye el contexto del ingeniero con la telemetría actual del coche
        private string GenerarContextoTelemetria()
        {
            // Null, empty or whitespace-only entries fall back to fixed default names, so the
            // prompt always carries a name.
            string nombrePiloto = string.IsNullOrWhiteSpace(InputNombrePiloto.Text) ? "Marco" : InputNombrePiloto.Text;
            string nombreIngeniero = string.IsNullOrWhiteSpace(InputNombreIngeniero.Text) ? "Jefe" : InputNombreIngeniero.Text;
            // Spanish is the default, and any idiomaActual value not matched below keeps this
            // rule.
            string reglaIdioma = "Responde EXCLUSIVAMENTE en ESPAÑOL.";

            switch (idiomaActual)
            {
                case "en":
                    reglaIdioma = "CRITICAL RULE: You MUST reply EXCLUSIVELY in ENGLISH (using real race engineer radio terms like 'Copy that', 'Box this lap', 'Push now').";
                    break;
                case "fr":
                    reglaIdioma = "RÈGLE CRITIQUE : Tu DOIS répondre EXCLUSIVEMENT en FRANÇAIS (ton radio d'ingénieur de course concis).";
                    break;
                case "it":
                    reglaIdioma = "REGOLA CRITICA: DEVI rispondere ESCLUSIVAMENTE in ITALIANO (tono radio da ingegnere di pista conciso).";
                    break;
                case "de":
                    reglaIdioma = "WICHTIGE REGEL: Du MUSST AUSSCHLIESSLICH auf DEUTSCH antworten (kurzer, präziser Renningenieur-Boxenfunk).";
                    break;
            }

            // Math.Round without digits rounds to the nearest integer, with midpoints going to
            // even, so a tyre at 92.5 °C reads 92, while fuel of 23.46 rounded to one digit reads
            // 23.5. The delta uses the current culture's decimal separator, so -0.1234 becomes
            // -0.123 or -0,123.
            return $"Eres {nombreIngeniero}, el ingeniero de pista y estratega jefe de mi coche en una carrera de SimRacing. Mi nombre es {nombrePiloto}. "
                + "REGLAS ESTRICTAS PARA TU COMPORTAMIENTO:\n"
                + $"- {reglaIdioma}\n"
                + "- Responde de forma hiper-concisa, directa y con tono de radio de boxes real.\n"
                + "- Nunca saludes, no te despidas, ni des explicaciones largas. Ve directo al grano.\n"
                + "- Si te pregunto por la estrategia o boxes, cruza los datos de consumo por vuelta con las vueltas que quedan para decirme exactamente en qué vuelta entrar.\n"
                + "- Avisa de inmediato si el desgaste de algún neumático es crítico o si las temperaturas de frenos/motor son un peligro.\n\n"
                + "TELEMETRÍA EN TIEMPO REAL DEL COCHE:\n"
                + $"Sesión: Vuelta {Math.Round(sLap)} de {Math.Round(sTotalLaps)}. Tiempo restante: {FormatearTiempo(sTimeLeft)}.\n"
                + $"Ritmo: Mejor vuelta {FormatearTiempo(sBestLap)}. Última vuelta {FormatearTiempo(sLastLap)}. Delta actual {sDelta.ToString("0.000")}.\n"
                + $"Combustible: {Math.Round(sFuel, 1)} Litros en el tanque. Consumo medio: {Math.Round(sFuelPerLap, 2)} L/vuelta. Tienes gasolina para {Math.Round(sFuelLaps, 1)} vueltas más.\n"
                + $"Neumáticos (FL, FR, RL, RR) Temp: {Math.Round(sTireFL)}°C, {Math.Round(sTireFR)}°C, {Math.Round(sTireRL)}°C, {Math.Round(sTireRR)}°C.\n"
                + $"Neumáticos Vida Restante: {Math.Round(sWearFL)}%, {Math.Round(sWearFR)}%, {Math.Round(sWearRL)}%, {Math.Round(sWearRR)}%.\n"
                + $"Frenos Temp: {Math.Round(sBrakeFL)}°C, {Math.Round(sBrakeFR)}°C, {Math.Round(sBrakeRL)}°C, {Math.Round(sBrakeRR)}°C.\n"
                + $"Motor: Agua {Math.Round(sWaterT)}°C. Electrónica: ABS {sAbsLvl}, TC {sTcLvl}, Reparto Freno {sBBias}%.";
        }

        // Envía el mensaje del piloto al servicio de IA y hace hablar al ingeniero con la respuesta
        private async void ConsultarInteligenciaArtificial(string mensajePiloto, string contexto)
        {
            // This sets the process-wide protocol for every later ServicePointManager-based
            // request, not only this one.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            string apiKey = "";
            // The key is read from the text box through the dispatcher so the control is accessed
            // on the UI thread.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                apiKey = InputApiKey.Text.Trim();
            }));

            // When the key is missing, the method speaks a prompt and returns without sending any
            // request.
            if (string.IsNullOrEmpty(apiKey))
            {
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    HablarIngeniero("Piloto, necesitas introducir tu clave API en el inspector para que podamos hablar.");
                }));
                return;
            }

            string url = "https://generativelanguage.googleapis.com/v1beta/models/gemini-3.6-flash:generateContent?key=" + apiKey;

            string prompt = contexto + " Mensaje del piloto: " + mensajePiloto;
            // The prompt is placed inside a JSON string literal by concatenation. Double quotes
            // become single quotes, backslashes are dropped, and line breaks and tabs become
            // spaces to keep the body well formed.
            prompt = prompt.Replace("\"", "'").Replace("\\", "").Replace("\r", " ").Replace("\n", " ").Replace("\t", " ");
            string cuerpoJson = "{\"contents\": [{\"parts\": [{\"text\": \"" + prompt + "\"}]}]}";

            try
            {
                using (WebClient cliente = new WebClient())
                {
                    cliente.Headers[HttpRequestHeader.ContentType] = "application/json";
                    cliente.Encoding = Encoding.UTF8;

                    // A non-success HTTP status raises a WebException, which the first catch block
                    // handles.
                    string respuesta = await cliente.UploadStringTaskAsync(url, "POST", cuerpoJson);

                    // Extrae el primer campo "text" de la respuesta
                    string marcador = "\"text\": \"";
                    // Only the first occurrence of the marker is used. If it is absent, nothing is
                    // spoken and no error is raised.
                    int inicio = respuesta.IndexOf(marcador);
                    if (inicio != -1)
                    {
                        inicio += marcador.Length;
                        int fin = inicio;
                        // The loop looks for the first quote not preceded by a backslash, which
                        // ends the JSON string. fin-1 is always in range because inicio already
                        // points past the marker. If no such quote exists, fin reaches the end and
                        // the rest of the response is taken.
                        for (; fin < respuesta.Length; fin++)
                        {
                            if (respuesta[fin] == '"' && respuesta[fin - 1] != '\\')
                            {
                                break;
                            }
                        }

                        string textoIngeniero = respuesta.Substring(inicio, fin - inicio);
                        // Escaped newlines become spaces, escaped quotes are restored and
                        // asterisks are removed before the text is spoken.
                        textoIngeniero = textoIngeniero.Replace("\\n", " ").Replace("\\\"", "\"").Replace("*", "");

                        Application.Current.Dispatcher.Invoke(new Action(() =>
                        {
                            HablarIngeniero(textoIngeniero);
                        }));
                    }
                }
            }
            catch (WebException ex)
            {
                string errorReal = ex.Message;
                // When the server sent a body, it replaces the exception message so its status
                // codes and error words can be matched.
                if (ex.Response != null)
                {
                    using (StreamReader lector = new StreamReader(ex.Response.GetResponseStream()))
                    {
                        errorReal = lector.ReadToEnd();
                    }
                }

                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    // The quota check runs before the unavailability check, and each returns
                    // early. Only the fallback branch also updates the widget.
                    if (errorReal.Contains("429") || errorReal.Contains("quota") || errorReal.Contains("RESOURCE_EXHAUSTED"))
                    {
                        HablarIngeniero("Canal de radio saturado. Dame unos segundos para enfriar el sistema.");
                        return;
                    }
                    if (errorReal.Contains("503") || errorReal.Contains("high demand") || errorReal.Contains("UNAVAILABLE"))
                    {
                        HablarIngeniero("Interferencias en la radio. Repite el mensaje por favor.");
                        return;
                    }
                    HablarIngeniero("Error de radio. No logro conectar con el satélite.");
                    ActualizarWidgetIngenieroUI("ERROR DE RED IA");
                }));
            }
            catch (Exception)
            {
                // Any exception that is not a WebException gets a generic spoken message, and the
                // widget is not updated.
                Application.Current.Dispatcher.Invoke(new Action(() =>
                {
                    HablarIngeniero("Fallo interno en el sistema de comunicaciones.");
                }));
            }
        }
    }
}
