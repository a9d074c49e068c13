/*
 * Runs a license activation dialog and checks saved license files offline. When the user
 * activates, the typed key and a machine identifier are sent as a GET request to a remote
 * validator. Only an "OK" reply leads to a file in the roaming AppData folder holding key|machine
 * id|signature, where the signature is a truncated SHA-256 over a fixed secret, the key and the
 * id. ValidarArchivoLicencia can later rebuild that signature from the current machine id and
 * compare, with no network call. Each visible text comes from nested language switches, and any
 * unrecognised language falls back to Spanish.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace DashboardSimRacing
{
    public partial class VentanaLicencia : Window
    {
        /// <summary>
        /// Validator endpoint; the activation handler appends the key and machine id as the query
        /// parameters clave and pcid.
        /// </summary>
        private const string URL_VALIDADOR = "https://script.google.com/macros/s/YOUR_SCRIPT_ID/exec";
        /// <summary>
        /// Leading segment of the signed string in CalcularFirmaLocal; changing it makes every
        /// previously saved license file fail ValidarArchivoLicencia.
        /// </summary>
        private const string SECRETO_FIRMA_LOCAL = "YOUR_LOCAL_SIGNING_SECRET"; 

        // Un único cliente HTTP compartido por todas las peticiones
        private static readonly HttpClient httpClient = new HttpClient() { Timeout = TimeSpan.FromSeconds(15) };

        /// <summary>
        /// Lower-cased language code fixed at construction; ObtenerTexto reads it for every
        /// message.
        /// </summary>
        private readonly string idiomaActual;
        /// <summary>
        /// Machine id computed once per window, so the id sent to the validator is the same one
        /// written into the saved file.
        /// </summary>
        private readonly string idEquipoActual;

        /// <summary>
        /// InitializeComponent must run first because AplicarIdioma writes to the named controls it
        /// creates. A null or blank language becomes "es", and "EN" becomes "en".
        /// </summary>
        public VentanaLicencia(string idioma = "es")
        {
            InitializeComponent();
            idiomaActual = string.IsNullOrWhiteSpace(idioma) ? "es" : idioma.ToLowerInvariant();
            idEquipoActual = ObtenerIDEquipo();
            AplicarIdioma(idiomaActual); 
        }

        /// <summary>
        /// Prefers the registry MachineGuid, reduced to its first 12 characters after removing
        /// dashes and upper-casing. For example, "a1b2c3d4-e5f6-..." yields "A1B2C3D4E5F6". If the
        /// key or value is missing, or reading throws, the id is MachineName plus UserName with
        /// spaces removed and upper-cased. For example, "DESK 1" and "user" yield "DESK1USER". A
        /// file saved under one source no longer validates if the other source is used later.
        /// </summary>
        public static string ObtenerIDEquipo()
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        object guidObj = key.GetValue("MachineGuid");
                        if (guidObj != null)
                        {
                            string guidLimpio = guidObj.ToString().Replace("-", "").ToUpperInvariant();
                            return guidLimpio.Substring(0, Math.Min(12, guidLimpio.Length));
                        }
                    }
                }
            }
            catch { }
            return (Environment.MachineName + Environment.UserName).Replace(" ", "").ToUpperInvariant();
        }

        /// <summary>
        /// Both inputs are trimmed and upper-cased before hashing, so the case of the key does not
        /// change the signature. The 32-byte hash becomes 64 hex characters, of which only the
        /// first 16 are kept and compared.
        /// </summary>
        private static string CalcularFirmaLocal(string clave, string idEquipo)
        {
            string cadena = $"{SECRETO_FIRMA_LOCAL}|{clave.Trim().ToUpperInvariant()}|{idEquipo.Trim().ToUpperInvariant()}";
            using (SHA256 sha256 = SHA256.Create())
            {
                byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(cadena));
                // BitConverter.ToString renders bytes as "AB-CD-..."; removing the dashes leaves a
                // plain hex string.
                string hash = BitConverter.ToString(hashBytes).Replace("-", "").ToUpperInvariant();
                return hash.Substring(0, 16);
            }
        }

        /// <summary>
        /// Returns true only when the content splits into exactly three '|'-separated parts, the
        /// middle part matches the current machine id, and the last part matches the signature
        /// recomputed for that id. Empty or whitespace content returns false before any parsing.
        /// </summary>
        public static bool ValidarArchivoLicencia(string contenidoArchivo)
        {
            if (string.IsNullOrWhiteSpace(contenidoArchivo)) return false;

            // Formato del archivo: clave|pcid|firma
            string[] partes = contenidoArchivo.Trim().Split('|');
            // "KEY|ID" or "KEY|ID|SIG|EXTRA" are rejected here. An empty key such as "|ID|SIG"
            // still has three parts and continues.
            if (partes.Length != 3) return false;

            string clave = partes[0].Trim().ToUpperInvariant();
            string pcid = partes[1].Trim().ToUpperInvariant();
            string firma = partes[2].Trim().ToUpperInvariant();

            string pcidEquipoActual = ObtenerIDEquipo();
            if (!string.Equals(pcid, pcidEquipoActual, StringComparison.OrdinalIgnoreCase)) return false;

            // The signature is rebuilt from the freshly read machine id rather than the stored
            // one, although the check above has already required the two to be equal.
            string firmaCalculada = CalcularFirmaLocal(clave, pcidEquipoActual);
            return string.Equals(firma, firmaCalculada, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// UseShellExecute lets the shell hand the URL to the default browser. Any failure to start
        /// it shows the browser message.
        /// </summary>
        private void BotonComprar_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string urlCompra = "https://buy.stripe.com/YOUR_PAYMENT_LINK_ID";
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = urlCompra,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                // "err_browser" has no case of its own in ObtenerTexto; it resolves through the
                // default branch, which holds the browser-failure text.
                MessageBox.Show(ObtenerTexto("err_browser"), "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Disables the key box and button while the request is pending so a second click cannot
        /// start a parallel activation. The finally block restores both on every path.
        /// </summary>
        private async void BotonActivar_Click(object sender, RoutedEventArgs e)
        {
            string clave = CajaClave.Text.Trim().ToUpperInvariant();
            // Because the text was trimmed first, a key of only spaces is caught here as empty.
            if (string.IsNullOrWhiteSpace(clave))
            {
                MessageBox.Show(ObtenerTexto("err_vacia"), "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            BotonActivar.IsEnabled = false;
            CajaClave.IsEnabled = false;
            TxtEstado.Text = ObtenerTexto("verificando");

            try
            {
                // Escaping keeps characters such as '&' or '+' in the key from breaking the query
                // string.
                string urlValidacion = $"{URL_VALIDADOR}?clave={Uri.EscapeDataString(clave)}&pcid={Uri.EscapeDataString(idEquipoActual)}";
                
                // The reply is trimmed and upper-cased, so "ok\n" from the server still matches
                // "OK".
                string respuesta = (await httpClient.GetStringAsync(urlValidacion)).Trim().ToUpperInvariant();

                if (respuesta == "OK")
                {
                    // The signature uses the same normalised key and id that were sent to the
                    // validator. This is what lets ValidarArchivoLicencia accept the file later on
                    // this machine.
                    string firmaLocal = CalcularFirmaLocal(clave, idEquipoActual);
                    // Guardamos con el separador '|'
                    string contenidoFinal = $"{clave}|{idEquipoActual}|{firmaLocal}";

                    string rutaGuardado = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "fensavex_licencia.key"
                    );
                    // WriteAllText overwrites any earlier file. An exception here is caught by the
                    // same handler as network errors and shows the connection message.
                    File.WriteAllText(rutaGuardado, contenidoFinal);

                    // The "ok" text carries a {0} placeholder that receives the machine id.
                    MessageBox.Show(string.Format(ObtenerTexto("ok"), idEquipoActual), "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Setting DialogResult requires the window to have been opened with
                    // ShowDialog, and in WPF it already closes the dialog.
                    this.DialogResult = true;
                    this.Close();
                }
                else if (respuesta == "USADA_OTRO_PC")
                {
                    MessageBox.Show(ObtenerTexto("err_otro_pc"), "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (respuesta == "REVOCADA")
                {
                    MessageBox.Show(ObtenerTexto("err_revocada"), "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else if (respuesta == "NO_EXISTE")
                {
                    MessageBox.Show(ObtenerTexto("err_no_existe"), "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                else
                {
                    // Any reply other than the four recognised words, including an empty body, is
                    // treated as a server-side problem.
                    MessageBox.Show(ObtenerTexto("err_servidor"), "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception)
            {
                // Catches HTTP failures, the 15-second timeout, and file errors alike.
                MessageBox.Show(ObtenerTexto("err_conexion"), "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The status text is cleared in finally so that "verifying" never stays visible
                // after an error.
                TxtEstado.Text = "";
                BotonActivar.IsEnabled = true;
                CajaClave.IsEnabled = true;
            }
        }

        /// <summary>
        /// Sets the title, labels and button captions for en, fr, it or de. Any other code,
        /// including "es", gets the Spanish texts.
        /// </summary>
        private void AplicarIdioma(string lang)
        {
            switch (lang)
            {
                case "en":
                    this.Title = "PRO Activation";
                    TxtTitulo.Text = "PRO LICENSE ACTIVATION";
                    TxtSubComprar.Text = "Don't have a license yet?";
                    BotonComprar.Content = "BUY PRO LICENSE (14,95€)";
                    TxtEtiquetaClave.Text = "Enter your activation key:";
                    BotonActivar.Content = "ACTIVATE LICENSE";
                    break;
                case "fr":
                    this.Title = "Activation PRO";
                    TxtTitulo.Text = "ACTIVATION LICENCE PRO";
                    TxtSubComprar.Text = "Pas encore de licence ?";
                    BotonComprar.Content = "ACHETER LICENCE PRO (14,95€)";
                    TxtEtiquetaClave.Text = "Entrez votre clé d'activation :";
                    BotonActivar.Content = "ACTIVER LA LICENCE";
                    break;
                case "it":
                    this.Title = "Attivazione PRO";
                    TxtTitulo.Text = "ATTIVAZIONE LICENZA PRO";
                    TxtSubComprar.Text = "Non hai ancora una licenza?";
                    BotonComprar.Content = "ACQUISTA LICENZA PRO (14,95€)";
                    TxtEtiquetaClave.Text = "Inserisci la chiave di attivazione:";
                    BotonActivar.Content = "ATTIVA LICENZA";
                    break;
                case "de":
                    this.Title = "PRO-Aktivierung";
                    TxtTitulo.Text = "PRO-LIZENZ AKTIVIEREN";
                    TxtSubComprar.Text = "Noch keine Lizenz?";
                    BotonComprar.Content = "PRO-LIZENZ KAUFEN (14,95€)";
                    TxtEtiquetaClave.Text = "Aktivierungsschlüssel eingeben:";
                    BotonActivar.Content = "LIZENZ AKTIVIEREN";
                    break;
                default: // "es"
                    this.Title = "Activación PRO";
                    TxtTitulo.Text = "ACTIVACIÓN DE LICENCIA PRO";
                    TxtSubComprar.Text = "¿Aún no tienes tu licencia?";
                    BotonComprar.Content = "COMPRAR LICENCIA PRO (14,95€)";
                    TxtEtiquetaClave.Text = "Introduce tu clave de activación:";
                    BotonActivar.Content = "ACTIVAR LICENCIA";
                    break;
            }
        }

        /// <summary>
        /// Selects the language first and then the message code. An unknown language uses Spanish,
        /// and an unknown code returns the browser-failure text of that language.
        /// </summary>
        private string ObtenerTexto(string codigo)
        {
            switch (idiomaActual)
            {
                case "en":
                    switch (codigo)
                    {
                        case "verificando": return "Verifying license online...";
                        // The {0} is filled by string.Format in the activation handler; removing
                        // it from any language would drop the machine id from the success message.
                        case "ok": return "PRO license activated successfully!\n\nLinked to PC ID: {0}\n\nThank you for choosing FENSAVEX Studio Pro.";
                        case "err_vacia": return "Please enter your license key.";
                        case "err_otro_pc": return "This license key is already activated on another PC.";
                        case "err_revocada": return "This license key has been revoked.";
                        case "err_no_existe": return "The license key entered is not valid.";
                        case "err_servidor": return "Could not verify the license right now. Please try again in a few seconds.";
                        case "err_conexion": return "Internet connection is required to activate your license.";
                        default: return "Could not open the browser automatically. Please visit licencias.example to purchase your license.";
                    }
                case "fr":
                    switch (codigo)
                    {
                        case "verificando": return "Vérification de la licence en ligne...";
                        case "ok": return "Licence PRO activée avec succès !\n\nLiée à l'ID PC : {0}\n\nMerci pour votre confiance en FENSAVEX Studio Pro.";
                        case "err_vacia": return "Veuillez saisir votre clé de licence.";
                        case "err_otro_pc": return "Cette clé de licence est déjà activée sur un autre PC.";
                        case "err_revocada": return "Cette clé de licence a été révoquée.";
                        case "err_no_existe": return "La clé de licence saisie n'est pas valide.";
                        case "err_servidor": return "Impossible de vérifier la licence pour le moment. Réessayez dans quelques secondes.";
                        case "err_conexion": return "Une connexion Internet est requise pour activer votre licence.";
                        default: return "Impossible d'ouvrir le navigateur automatiquement. Veuillez visiter licencias.example pour acheter votre licence.";
                    }
                case "it":
                    switch (codigo)
                    {
                        case "verificando": return "Verifica della licenza online...";
                        case "ok": return "Licenza PRO attivata con successo!\n\nCollegata all'ID PC: {0}\n\nGrazie per aver scelto FENSAVEX Studio Pro.";
                        case "err_vacia": return "Inserisci la tua chiave di licenza.";
                        case "err_otro_pc": return "Questa chiave di licenza è già attivata su un altro PC.";
                        case "err_revocada": return "Questa chiave di licenza è stata revocata.";
                        case "err_no_existe": return "La chiave di licenza inserita non è valida.";
                        case "err_servidor": return "Impossibile verificare la licenza al momento. Riprova tra qualche secondo.";
                        case "err_conexion": return "È necessaria una connessione Internet per attivare la licenza.";
                        default: return "Impossibile aprire automaticamente il browser. Visita licencias.example per acquistare la licenza.";
                    }
                case "de":
                    switch (codigo)
                    {
                        case "verificando": return "Lizenz wird online überprüft...";
                        case "ok": return "PRO-Lizenz erfolgreich aktiviert!\n\nVerknüpft mit PC-ID: {0}\n\nVielen Dank für dein Vertrauen in FENSAVEX Studio Pro.";
                        case "err_vacia": return "Bitte gib deinen Lizenzschlüssel ein.";
                        case "err_otro_pc": return "Dieser Lizenzschlüssel ist bereits auf einem anderen PC aktiviert.";
                        case "err_revocada": return "Dieser Lizenzschlüssel wurde gesperrt.";
                        case "err_no_existe": return "Der eingegebene Lizenzschlüssel ist ungültig.";
                        case "err_servidor": return "Die Lizenz konnte gerade nicht geprüft werden. Bitte versuche es in einigen Sekunden erneut.";
                        case "err_conexion": return "Für die Aktivierung ist eine Internetverbindung erforderlich.";
                        default: return "Der Browser konnte nicht automatisch geöffnet werden. Bitte besuche licencias.example für deine Lizenz.";
                    }
                // Reached for "es" and for any language code without its own case, matching the
                // fallback in AplicarIdioma.
                default: // "es"
                    switch (codigo)
                    {
                        case "verificando": return "Verificando licencia online...";
                        // Like the other languages' "ok" texts, this one must keep exactly one {0}
                        // placeholder for string.Format.
                        case "ok": return "¡Licencia PRO activada con éxito!\n\nTu programa ha quedado vinculado al equipo: {0}\n\nGracias por confiar en FENSAVEX Studio Pro.";
                        case "err_vacia": return "Por favor, introduce tu clave de licencia.";
                        case "err_otro_pc": return "Esta clave de licencia ya está activada en otro equipo.";
                        case "err_revocada": return "Esta clave de licencia ha sido revocada.";
                        case "err_no_existe": return "La clave de licencia introducida no es válida.";
                        case "err_servidor": return "No se pudo verificar la licencia en este momento. Inténtalo de nuevo en unos segundos.";
                        case "err_conexion": return "Se necesita conexión a internet para activar tu licencia.";
                        default: return "No se pudo abrir el navegador de forma automática. Por favor, visita licencias.example para adquirir tu licencia.";
                    }
            }
        }
    }
}
