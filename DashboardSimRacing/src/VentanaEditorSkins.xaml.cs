/*
 * Sets up a livery-painting window around a 2048×2048 paint engine, undo and redo lists, a layer
 * collection, and flags for panning, drawing, selection and layer dragging. The constructors fix
 * the language and paid-feature flag before InitializeComponent runs. Window_Loaded, a shorter
 * twin of VentanaEditorSkins_Loaded that the window does not wire, shows the simulator controls,
 * resets the engine, builds the palette, applies localized texts and binds the layer list. It then
 * waits briefly and brings the window forward.
 * SolicitarActualizacion3DEnVivo restarts a timer so that a burst of edits triggers a single 3D
 * preview refresh.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace DashboardSimRacing
{
    public partial class VentanaEditorSkins : Window
    {
        private const int LIENZO_SIZE = 2048;
        private const int MAX_HISTORIAL = 14;

        private readonly string idiomaActual;
        public bool LicenciaProActivada { get; private set; }
        private bool esVersionPro;
        private bool cargandoUI = true;
        private bool actualizandoColor = false;
        private bool actualizandoPropsCapa = false;
        private bool actualizandoCombosCoche = false;
        private int tokenCargaSim = 0;
        private int tokenCargaCoche = 0;
        private int tokenCargaTextura = 0;
        private SimuladorEditor simuladorActual = SimuladorEditor.iRacing;
        private ConfigEditorSkins configSimuladores = new ConfigEditorSkins();
        private string rutaTexturaBaseActual = "";
        private Color colorSiluetaUV = Colors.Black;
        private EditorSkinsPlantillas.ResultadoMascaraFondo? mascaraFondoActual = null;
        private BitmapSource? imagenBaseOriginalExport = null;
        private BitmapSource? detallesSuperiorActual = null;
        private BitmapSource? wireframePSDActual = null;
        private BitmapSource? regionMapActual = null;
        private CocheSimuladorInfo? cocheActualCargado = null;
        private bool lienzoModificado = false;
        private ResultadoKN5? resultadoKN5Actual = null;
        private PiezaPintableKN5? piezaKN5Actual = null;
        private Color? colorSiluetaBaseActual = null;
        private System.Windows.Threading.DispatcherTimer? timerSync3D;
        private byte[] baseTexturaBytes = Array.Empty<byte>();
        private byte[]? cachePinturaUndo = null;
        private BitmapSource? texturaRellenoActiva = null;
        private string nombreTexturaRellenoActiva = "";
        private readonly LienzoPinturaMotor motorPintura = new LienzoPinturaMotor(LIENZO_SIZE, LIENZO_SIZE);
        private Color colorActivo = Color.FromRgb(0, 229, 255);
        private HerramientaEditor herramientaActiva = HerramientaEditor.Pincel;
        private readonly List<EstadoHistorial> pilaDeshacer = new List<EstadoHistorial>();
        private readonly List<EstadoHistorial> pilaRehacer = new List<EstadoHistorial>();
        private readonly ObservableCollection<CapaVinilo> capas = new ObservableCollection<CapaVinilo>();

        // PAN / ZOOM
        private bool arrastrandoPan = false;
        private bool espacioPulsado = false;
        private Point panMouseInicio;
        private double panXInicio;
        private double panYInicio;
        private bool vistaInicialAjustada = false;

        // DIBUJO
        private bool dibujando = false;
        private Point puntoInicioDibujo;
        private Point puntoAnteriorDibujo;
        private Shape? formaPreview = null;

        // SELECCIÓN
        private Int32Rect? seleccionActual = null;
        private Rectangle? rectSeleccionVisual = null;
        private BitmapSource? portapapelesRecorte = null;

        // CAPAS / TINTE
        private CapaVinilo? capaSeleccionada = null;
        private bool arrastrandoCapa = false;
        private Point capaMouseInicioLienzo;
        private double capaXInicio;
        private double capaYInicio;
        private Color tinteColorActual = Colors.Transparent;
        private Border? marcoCapaSeleccionada = null;
        private double tinteOpacidadActual = 0;
        /// <summary>
        /// Starts at the canvas's horizontal midpoint, 2048 / 2.0 = 1024.0. Dividing by 2.0 keeps
        /// the value a double.
        /// </summary>
        private double ejeSimetriaX = LIENZO_SIZE / 2.0;
        /// <summary>
        /// Built once per window from the per-user application data folder plus a fixed subfolder
        /// and file name.
        /// </summary>
        private readonly string rutaConfig = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENSAVEXStudioPro", "skin_editor_config.json");

        /// <summary>
        /// Defaults to Spanish with paid features disabled.
        /// </summary>
        public VentanaEditorSkins()
        : this("es", false)
        {
        }

        public VentanaEditorSkins(string idioma, bool versionPro)
        {
            // A null or blank language falls back to "es". Lowercasing lets an input such as "EN"
            // match the "en" case in L.
            idiomaActual = string.IsNullOrWhiteSpace(idioma) ? "es" : idioma.ToLowerInvariant();
            esVersionPro = versionPro;
            // Both the public property and the private flag begin with the same value passed by
            // the caller.
            LicenciaProActivada = versionPro;
            InitializeComponent();
        }

        private string T(string clave)
            => EditorSkinsIdiomas.T(clave, idiomaActual);

        /// <summary>
        /// Chooses one of five literal translations by the current language code. Any code other
        /// than en, fr, it or de returns the Spanish text, so "pt" yields the es argument.
        /// </summary>
        private string L(string es, string en, string fr, string it, string de)
        {
            return idiomaActual switch
            {
                "en" => en,
                "fr" => fr,
                "it" => it,
                "de" => de,
                _ => es,
            };
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Held true for the whole setup. The finally block clears it even when an
                // exception is caught and shown.
                cargandoUI = true;

                ActualizarControlesSegunSimulador();
                TxtInfoLienzo.Text = $"{LIENZO_SIZE} × {LIENZO_SIZE} px";

                // The engine is cleared and then Confirmar is called, before its bitmap is first
                // shown on the canvas.
                motorPintura.Limpiar();
                motorPintura.Confirmar();
                ImagenPinturaLibre.Source = motorPintura.Bitmap;
                ConstruirPaleta72();
                AplicarTraducciones();

                // Binding the ObservableCollection means later additions and removals in capas
                // appear in the list without reassigning ItemsSource.
                ListaCapas.ItemsSource = capas;

                // Awaiting on the UI thread resumes on it, so the window properties below can be
                // set directly after the 250 ms pause.
                await Task.Delay(250);

                Opacity = 1.0;
                // Setting Topmost true, calling Activate, then setting it false raises the window
                // above others without leaving it pinned on top.
                Topmost = true;
                Activate();
                Topmost = false;

                TxtEstado.Text = T("EDITOR_SKINS_LISTO");
            }
            catch (Exception ex)
            {
                // The localized prefix is joined directly to the exception message, so any spacing
                // must come from the translated text.
                MessageBox.Show(
                    T("ERROR_ABRIR_EDITOR_DASHBOARD") + ex.Message,
                    T("ERROR_GENERICO"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                cargandoUI = false;
            }
        }

        private void SolicitarActualizacion3DEnVivo()
        {
            // Live 3D refresh applies only to Assetto Corsa, the one simulator with a 3D view.
            // Other simulators return immediately.
            if (simuladorActual != SimuladorEditor.AssettoCorsa)
                return;

            // Returns if the timer has not been created yet or if no 3D view is open.
            if (timerSync3D == null || !EditorSkins3D.EstaVista3DAbierta)
                return;

            // Stop followed by Start resets the timer's interval, so repeated edits keep pushing
            // the tick back and only the last edit in a burst leads to a refresh.
            timerSync3D.Stop();
            timerSync3D.Start();
        }

    }
}
