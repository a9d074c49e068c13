/*
 * Loads a base texture onto a square canvas of LIENZO_SIZE pixels and manages the UV wireframe
 * overlay drawn above it. For simulators other than Assetto Corsa, the texture comes from a
 * directly selected or cached template file, or a blank canvas is used. For Assetto Corsa, it
 * comes from a white silhouette generated from the current KN5 part, a texture file in the skin
 * folder, or the part's embedded texture. Decoding, scaling and background detection run on
 * Task.Run, and an incrementing token drops results from loads that a newer load has overtaken.
 * The file-dialog handler also writes the chosen template into a per-car cache and selects it in
 * the guide combo.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;

namespace DashboardSimRacing
{
    public partial class VentanaEditorSkins : Window
    {
        /// <summary>
        /// Builds a fully opaque near-white Bgra32 canvas in memory and applies it in the same
        /// order as a loaded template: base with mask, extra layers, cleared tint, then centring.
        /// Stride is width times four because Bgra32 stores B, G, R, A per pixel, so a 2048 canvas
        /// would give a stride of 8192 and a buffer of 2048 × 8192 bytes.
        /// </summary>
        private void CargarLienzoBlancoParaSim(string etiqueta)
        {
            int stride = LIENZO_SIZE * 4;
            byte[] pixels = new byte[LIENZO_SIZE * stride];
            for (int i = 0; i < pixels.Length; i += 4)
            {
                pixels[i] = 248; pixels[i + 1] = 248; pixels[i + 2] = 248; pixels[i + 3] = 255;
            }
            BitmapSource libreDeNubes = BitmapSource.Create(LIENZO_SIZE, LIENZO_SIZE, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
            // Freezing makes the bitmap immutable, so it can be shared with other threads and
            // needs no change tracking.
            libreDeNubes.Freeze();
            rutaTexturaBaseActual = "";
            // A null mask means no background area, and the null extra layers below clear any
            // detail, wireframe or region overlay left from a previous template.
            AplicarImagenBaseConMascara(libreDeNubes, pixels, null);
            AplicarCapasExtraPlantilla(null, null, null);
            AplicarTinteCarroceria(Colors.Transparent, 0);
            CentrarVista();
            TxtInfoLienzo.Text = $"{LIENZO_SIZE} × {LIENZO_SIZE} px ({etiqueta})";
        }

        /// <summary>
        /// Each call increments tokenCargaTextura and keeps its own value. After every await, a
        /// mismatch means a newer call has started, so this one returns without touching the UI.
        /// For example, call A gets 5 and awaits, then call B gets 6, and when A resumes its 5 ≠ 6
        /// makes it stop.
        /// </summary>
        private async Task CargarTexturaYSiluetaActualAsync()
        {
            int miToken = ++tokenCargaTextura;
            var skinSel = ComboGuiaSkin.SelectedItem as SkinGuiaItem;

            // Branch for the other simulators, which have no KN5 geometry: only a template file on
            // disk can supply the image.
            if (simuladorActual != SimuladorEditor.AssettoCorsa)
            {
                string nombreSim = ObtenerNombreSimulador(simuladorActual);
                string nombreCocheSim = (ComboCoche.SelectedItem as CocheSimuladorInfo)?.NombreMostrado ?? nombreSim;

                // A direct file is tried only when its path is set and the file still exists. In
                // every other case control falls through to the blank canvas below.
                if (skinSel != null && !string.IsNullOrWhiteSpace(skinSel.RutaArchivoDirecto) && File.Exists(skinSel.RutaArchivoDirecto))
                {
                    OcultarTarjetaGuia();
                    TxtEstado.Text = L("Cargando plantilla " + skinSel.Nombre + "...", "Loading template " + skinSel.Nombre + "...", "Chargement de " + skinSel.Nombre + "...", "Caricamento di " + skinSel.Nombre + "...", "Lade Vorlage " + skinSel.Nombre + "...");
                    try
                    {
                        // The decode runs on the thread pool. EsPlantillaCache is passed so the
                        // loader knows whether the path points to a cached template.
                        EditorSkinsPlantillas.ResultadoPlantillaCapas plantilla = await Task.Run(() => CargarPlantillaConCapasDesdeRuta(skinSel.RutaArchivoDirecto, skinSel.EsPlantillaCache));
                        if (miToken != tokenCargaTextura) return;
                        
                        BitmapSource img = plantilla?.ImagenBase;
                        if (img != null)
                        {
                            rutaTexturaBaseActual = skinSel.RutaArchivoDirecto;
                            // Scaling to the canvas size and detecting the background run together
                            // off the UI thread. The template's own UV wireframe is handed to the
                            // detection.
                            var (pixels, mascaraFondo) = await Task.Run(() => {
                                byte[] p = ProcesadorVinilos.ConvertirABgra32Escalado(img, LIENZO_SIZE, LIENZO_SIZE);
                                var m = EditorSkinsPlantillas.DetectarYRecortarFondo(p, LIENZO_SIZE, plantilla.ImagenWireframeUV);
                                return (p, m);
                            });
                            if (miToken != tokenCargaTextura) return;

                            AplicarImagenBaseConMascara(img, pixels, mascaraFondo);
                            AplicarCapasExtraPlantilla(plantilla.ImagenDetallesSuperior, plantilla.ImagenWireframeUV, plantilla.ImagenRegionMap);
                            AplicarTinteCarroceria(Colors.Transparent, 0);
                            CentrarVista();
                            TxtInfoLienzo.Text = $"{LIENZO_SIZE} × {LIENZO_SIZE} px ({skinSel.Nombre})";
                            string capasInfo = plantilla.TieneCapasSeparadas ? " [Capas protegidas]" : "";
                            TxtEstado.Text = $"{nombreSim}: {skinSel.Nombre} ({img.PixelWidth}×{img.PixelHeight} px){capasInfo}";
                            return;
                        }
                    }
                    catch (Exception ex) { TxtEstado.Text = ex.Message; }
                }
                // Reached when there is no direct file, when the template has no base image, or
                // when loading threw. The status text set just below replaces any exception
                // message written by the catch.
                CargarLienzoBlancoParaSim(nombreSim);
                MostrarTarjetaGuia(nombreCocheSim);
                TxtEstado.Text = L(nombreSim + " — " + nombreCocheSim + ": carga una plantilla (.PSD / .PNG / .TGA / .DDS) una sola vez para recordarla automáticamente.", nombreSim + " — " + nombreCocheSim + ": load a template (.PSD / .PNG / .TGA / .DDS) once to cache it automatically.", nombreSim + " — " + nombreCocheSim + " : chargez un modèle (.PSD / .PNG / .TGA / .DDS) une seule fois.", nombreSim + " — " + nombreCocheSim + ": carica un modello (.PSD / .PNG / .TGA / .DDS) una volta.", nombreSim + " — " + nombreCocheSim + ": lade einmalig eine Vorlage (.PSD / .PNG / .TGA / .DDS).");
                return;
            }

            // Assetto Corsa path: the guide card is hidden, and template-only layers are cleared
            // because the overlay here comes from the KN5 part.
            OcultarTarjetaGuia();
            AplicarCapasExtraPlantilla(null, null, null);
            
            // The fields are copied into locals before any await, so the background lambdas work
            // on one consistent part and set of colours even if the fields change meanwhile.
            PiezaPintableKN5 pieza = piezaKN5Actual;
            // With no chosen silhouette colour, the same near-white used by the blank canvas is
            // the default.
            Color colorBase = colorSiluetaBaseActual ?? Color.FromRgb(248, 248, 248);
            Color colorUV = colorSiluetaUV;
            
            try
            {
                BitmapSource imagenBase = null;
                BitmapSource siluetaUV = null;
                string nombreCoche = "";
                bool rescatadoDesdeSkin = false; // Bandera de control
                
                // Cleared here and set again only when the image is read from a file in the skin
                // folder. Embedded or generated textures leave it empty.
                rutaTexturaBaseActual = "";

                if (pieza != null)
                {
                    // A white silhouette is generated only when the guide item asks for one and
                    // the part's UV data is usable. The colour template and the UV map are
                    // produced in one background task.
                    if ((skinSel != null && skinSel.EsSiluetaBlanca) && !pieza.UVDanadoOProtegido)
                    {
                        var tuple = await Task.Run(() => (
                            EditorSkinsKN5.GenerarPlantillaColor(pieza, LIENZO_SIZE, colorBase),
                            EditorSkinsKN5.GenerarMapaUV(pieza, LIENZO_SIZE, colorUV, 2)
                        ));
                        if (miToken != tokenCargaTextura) return;
                        imagenBase = tuple.Item1;
                        siluetaUV = tuple.Item2;
                        nombreCoche = pieza.NombreTextura + " [Blanca]";
                    }
                    else
                    {
                        // For a real skin, the file named like the part's texture is tried first.
                        // The size-based folder heuristic is used only when the part's UV is
                        // damaged or protected.
                        if (skinSel != null && !skinSel.EsBaseKN5)
                        {
                            string archivoSkin = BuscarArchivoEnSkinParaPieza(skinSel.RutaCarpetaSkin, pieza.NombreTextura);
                            if (string.IsNullOrEmpty(archivoSkin) && pieza.UVDanadoOProtegido)
                            {
                                archivoSkin = BuscarTexturaCarroceriaSoloReal(skinSel.RutaCarpetaSkin);
                            }
                            
                            if (!string.IsNullOrEmpty(archivoSkin))
                            {
                                imagenBase = await Task.Run(() => CargarImagenDesdeRuta(archivoSkin));
                                if (miToken != tokenCargaTextura) return;
                                rutaTexturaBaseActual = archivoSkin;
                                rescatadoDesdeSkin = true;
                                nombreCoche = System.IO.Path.GetFileName(archivoSkin) + " [" + skinSel.Nombre + "]";
                            }
                        }
                        // The texture embedded in the KN5 is the last source, used only if no skin
                        // file was loaded. nombreCoche then reports the embedded texture name.
                        if (imagenBase == null && pieza.BytesTexturaEmbebida != null)
                        {
                            imagenBase = await Task.Run(() => EditorSkinsKN5.DecodificarTexturaBytes(pieza.BytesTexturaEmbebida));
                            if (miToken != tokenCargaTextura) return;
                            nombreCoche = pieza.NombreTextura + " (.kn5)";
                        }
                        
                        // Generamos la silueta nativa inicial, pero solo será visible si ChkSiluetaUV está marcado.
                        if (!pieza.UVDanadoOProtegido)
                        {
                            siluetaUV = await Task.Run(() => EditorSkinsKN5.GenerarMapaUV(pieza, LIENZO_SIZE, colorUV, 2));
                            if (miToken != tokenCargaTextura) return;
                        }
                    }

                    // The overlay is shown only when a map exists and the checkbox is ticked. The
                    // slider value is divided by 100, so 40 gives an opacity of 0.4.
                    ImagenSiluetaUV.Source = siluetaUV;
                    ImagenSiluetaUV.Visibility = (siluetaUV != null && (ChkSiluetaUV.IsChecked ?? false)) ? Visibility.Visible : Visibility.Collapsed;
                    ImagenSiluetaUV.Opacity = SliderOpacidadUV.Value / 100.0;
                }
                else
                {
                    // With no paintable part there is no UV to draw, so only the skin-folder
                    // heuristic can supply an image.
                    ImagenSiluetaUV.Source = null;
                    if (skinSel != null && !skinSel.EsBaseKN5)
                    {
                        string fallback = BuscarTexturaCarroceriaSoloReal(skinSel.RutaCarpetaSkin);
                        if (!string.IsNullOrEmpty(fallback))
                        {
                            imagenBase = await Task.Run(() => CargarImagenDesdeRuta(fallback));
                            if (miToken != tokenCargaTextura) return;
                            rutaTexturaBaseActual = fallback;
                            rescatadoDesdeSkin = true;
                            nombreCoche = System.IO.Path.GetFileName(fallback);
                        }
                    }
                }

                if (imagenBase != null)
                {
                    // Unlike the template paths, background detection gets no wireframe here and
                    // works from the pixels alone.
                    var (pixels, mascaraFondo) = await Task.Run(() => {
                        byte[] p = ProcesadorVinilos.ConvertirABgra32Escalado(imagenBase, LIENZO_SIZE, LIENZO_SIZE);
                        var m = EditorSkinsPlantillas.DetectarYRecortarFondo(p, LIENZO_SIZE, null);
                        return (p, m);
                    });
                    if (miToken != tokenCargaTextura) return;

                    AplicarImagenBaseConMascara(imagenBase, pixels, mascaraFondo);
                    AplicarTinteCarroceria(Colors.Transparent, 0);
                    CentrarVista();
                    // N0 inserts thousands separators for the current culture, for example 12345
                    // triangles becomes "12,345 tris" in English. This text appears only in the
                    // plain status message below.
                    string infoUV = (pieza != null ? $" | UV: {pieza.TotalTriangulos:N0} tris" : "");
                    TxtInfoLienzo.Text = $"{LIENZO_SIZE} × {LIENZO_SIZE} px ({nombreCoche})";
                    
                    // For a protected UV, the message depends on the source. A file rescued from
                    // the skin gets an info line. A texture of at most 16×16, such as a 1×1 solid
                    // colour, is treated as plain paint. Anything else gets the warning.
                    if (pieza != null && pieza.UVDanadoOProtegido)
                    {
                        if (rescatadoDesdeSkin)
                        {
                            TxtEstado.Text = L($"ℹ Mod con UV protegido: rescatada la textura real '{nombreCoche}' ({imagenBase.PixelWidth}×{imagenBase.PixelHeight} px) para editar encima.", $"ℹ Protected UV mod: loaded real skin texture '{nombreCoche}' ({imagenBase.PixelWidth}×{imagenBase.PixelHeight} px) for editing.", "ℹ Mod UV protégé : texture réelle '" + nombreCoche + "' chargée pour l'édition.", "ℹ Mod UV protetta: caricata la texture reale '" + nombreCoche + "' per modificare.", "ℹ Geschützte UV-Mod: echte Textur '" + nombreCoche + "' zum Bearbeiten geladen.");
                        }
                        else if (imagenBase.PixelWidth <= 16 && imagenBase.PixelHeight <= 16)
                        {
                            TxtEstado.Text = L("ℹ Mod con UV protegido y pintura lisa (1×1): usa 'Teñir Carrocería' para cambiar el color completo o 'Cargar UV...' si tienes plantilla.", "ℹ Protected UV solid-paint mod (1×1): use 'Tint Body' to change full body color or 'Load UV...' with an external template.", "ℹ Mod UV protégé peinture unie (1×1) : utilisez 'Teinter Carrosserie' ou 'Charger UV...'.", "ℹ Mod UV protetta tinta unita (1×1): usa 'Tinta Carrozzeria' o 'Carica UV...'.", "ℹ Geschützte UV-Mod mit Uni-Lack (1×1): nutze 'Karosserie färben' oder 'UV laden...'.");
                        }
                        else
                        {
                            TxtEstado.Text = L("⚠ Este mod tiene el mapa UV protegido/encriptado en el .kn5. Puedes pintar sobre la textura cargada o usar 'Cargar UV...'.", "⚠ This mod has a protected/encrypted UV map in its .kn5. You can paint over the loaded texture or use 'Load UV...'.", "⚠ Ce mod a une carte UV protégée/chiffrée dans le .kn5. Peignez dessus ou utilisez 'Charger UV...'.", "⚠ Questa mod ha la mappa UV protetta nel .kn5. Dipingi sopra o usa 'Carica UV...'.", "⚠ Diese Mod hat eine geschützte UV-Map in der .kn5. Male darüber oder nutze 'UV laden...'.");
                        }
                    }
                    else
                    {
                        TxtEstado.Text = $"{nombreCoche} ({imagenBase.PixelWidth}×{imagenBase.PixelHeight} px){infoUV}";
                    }
                    // The live 3D update is requested only after an image was actually applied.
                    SolicitarActualizacion3DEnVivo();
                }
                else
                {
                    // No source produced an image, so both the displayed base and its pixel bytes
                    // are cleared.
                    ImagenBaseCoche.Source = null;
                    baseTexturaBytes = null;
                    // The encrypted-KN5 message takes priority over the generic "no texture" text.
                    if (resultadoKN5Actual != null && resultadoKN5Actual.EstaEncriptado)
                    {
                        TxtEstado.Text = L("Este mod tiene el archivo .kn5 encriptado por su autor. Usa 'Cargar UV...' para abrir su plantilla.", "This mod has an encrypted .kn5 file. Use 'Load UV...' to open its template.", "Ce mod a un fichier .kn5 chiffré. Utilisez 'Charger UV...'.", "Questa mod ha un file .kn5 crittografato. Usa 'Carica UV...'.", "Diese Mod hat eine verschlüsselte .kn5-Datei. Nutze 'UV laden...'.");
                    }
                    else
                    {
                        TxtEstado.Text = T("ESTADO_SIN_TEXTURA");
                    }
                }
            }
            catch (Exception ex) { TxtEstado.Text = ex.Message; }
        }

        /// <summary>
        /// This is async void because it is started without awaiting from the colour handler. Other
        /// simulators only recolour the stored PSD wireframe on the UI thread, while Assetto Corsa
        /// regenerates the map from the KN5 part in the background.
        /// </summary>
        private async void RenderizarSiluetaUVAsync()
        {
            if (simuladorActual != SimuladorEditor.AssettoCorsa)
            {
                ImagenSiluetaUV.Source = wireframePSDActual != null ? ProcesadorVinilos.TenirSilueta(wireframePSDActual, colorSiluetaUV) : null;
                ImagenSiluetaUV.Visibility = (ImagenSiluetaUV.Source != null && (ChkSiluetaUV.IsChecked ?? false)) ? Visibility.Visible : Visibility.Collapsed;
                ImagenSiluetaUV.Opacity = SliderOpacidadUV.Value / 100.0;
                return;
            }

            PiezaPintableKN5 pieza = piezaKN5Actual;
            // A missing part or an unusable UV leaves no overlay, matching the loader's rules.
            if (pieza == null || pieza.UVDanadoOProtegido)
            {
                ImagenSiluetaUV.Source = null;
                return;
            }
            
            Color colorUV = colorSiluetaUV;
            BitmapSource siluetaUV = await Task.Run(() => EditorSkinsKN5.GenerarMapaUV(pieza, LIENZO_SIZE, colorUV, 2));
            
            // If another part was selected while the map was being generated, the result belongs
            // to the old part and is discarded.
            if (pieza != piezaKN5Actual) return;
            
            ImagenSiluetaUV.Source = siluetaUV;
            ImagenSiluetaUV.Visibility = (ChkSiluetaUV.IsChecked ?? false) ? Visibility.Visible : Visibility.Collapsed;
            ImagenSiluetaUV.Opacity = SliderOpacidadUV.Value / 100.0;
        }

        /// <summary>
        /// cargandoUI suppresses reactions while the window is filling its controls. Visibility
        /// needs both a source and a ticked checkbox.
        /// </summary>
        private void ChkSiluetaUV_Changed(object sender, RoutedEventArgs e)
        {
            if (cargandoUI) return;
            ImagenSiluetaUV.Visibility = (ImagenSiluetaUV.Source != null && (ChkSiluetaUV.IsChecked ?? false)) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void ComboColorUV_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cargandoUI) return;
            // Each colour item carries its colour as a string in Tag, parsed by ColorConverter,
            // such as "#FF0000". Items without a string Tag are ignored.
            if (ComboColorUV.SelectedItem is ComboBoxItem item)
            {
                string colorHex = item.Tag as string;
                if (colorHex != null)
                {
                    colorSiluetaUV = (Color)ColorConverter.ConvertFromString(colorHex);
                    // The overlay is redrawn with the new colour, and the stored colour is also
                    // picked up by later loads.
                    RenderizarSiluetaUVAsync();
                }
            }
        }

        private void SliderOpacidadUV_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (cargandoUI) return;
            // Only opacity changes here, so the overlay is not regenerated.
            ImagenSiluetaUV.Opacity = SliderOpacidadUV.Value / 100.0;
        }

        /// <summary>
        /// Lookup order: the exact texture name, then the same base name with .dds, .png and .jpg
        /// in that order. For example, if "paint.tga" is missing but "paint.dds" exists, the .dds
        /// path is returned. Null is returned for an empty name or a missing folder.
        /// </summary>
        private string BuscarArchivoEnSkinParaPieza(string carpetaSkin, string nombreTexturaPieza)
        {
            if (string.IsNullOrWhiteSpace(carpetaSkin) || !Directory.Exists(carpetaSkin) || string.IsNullOrWhiteSpace(nombreTexturaPieza)) return null;
            string rutaExacta = Path.Combine(carpetaSkin, nombreTexturaPieza);
            if (File.Exists(rutaExacta)) return rutaExacta;

            string baseNombre = Path.GetFileNameWithoutExtension(nombreTexturaPieza);
            foreach (string ext in new[] { ".dds", ".png", ".jpg" })
            {
                string ruta = Path.Combine(carpetaSkin, baseNombre + ext);
                if (File.Exists(ruta)) return ruta;
            }
            return null;
        }

        /// <summary>
        /// Heuristic for the main body texture: only top-level .dds or .png files are considered,
        /// with names containing none of the listed words, ignoring case. Files of 16384 bytes or
        /// less are dropped and the largest remaining file wins. For example, "body.dds" at 4 MB
        /// beats "paint.png" at 1 MB, while "wheel_rims.dds" is rejected whatever its size.
        /// </summary>
        private string BuscarTexturaCarroceriaSoloReal(string carpetaSkin)
        {
            if (string.IsNullOrWhiteSpace(carpetaSkin) || !Directory.Exists(carpetaSkin)) return null;
            string[] prohibidas = { "livery", "preview", "crew", "driver", "helmet", "glove", "suit", "rim", "wheel", "tire", "tyre", "brake", "detail", "decal", "badge", "plate", "interior", "cockpit", "glass", "window", "nm", "normal", "map" };
            
            var candidatos = Directory.GetFiles(carpetaSkin)
                .Where(f => {
                    string ext = Path.GetExtension(f).ToLowerInvariant();
                    if (ext != ".dds" && ext != ".png") return false;
                    string nombreBase = Path.GetFileNameWithoutExtension(f).ToLowerInvariant();
                    // Matching is by substring, so short entries such as "nm" or "map" also reject
                    // any name that merely contains those letters.
                    return !prohibidas.Any(p => nombreBase.Contains(p));
                })
                .Select(f => new System.IO.FileInfo(f))
                .Where(f => f.Length > 16384)
                .OrderByDescending(f => f.Length)
                .FirstOrDefault();

            // Null when no file passes the filters.
            return candidatos?.FullName;
        }

        /// <summary>
        /// Lets the user pick any template or texture file. It replaces the canvas base and its
        /// extra layers, and for other simulators it stores the template in the per-car cache.
        /// </summary>
        private async void BtnCargarUV_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Title = T("CARGAR_UV"), Filter = "Plantillas y texturas (*.psd;*.psb;*.zip;*.png;*.jpg;*.jpeg;*.dds;*.tga)|*.psd;*.psb;*.zip;*.png;*.jpg;*.jpeg;*.dds;*.tga|Archivos comprimidos (*.zip)|*.zip|Photoshop (*.psd;*.psb)|*.psd;*.psb|Todos (*.*)|*.*" };
            // The starting folder depends on the simulator, its configured install path and the
            // selected car, and is used only if it exists.
            string carpetaInicial = EditorSkinsPlantillas.ObtenerCarpetaInicialParaAbrir(simuladorActual, configSimuladores.ObtenerRuta(simuladorActual), ComboCoche.SelectedItem as CocheSimuladorInfo);
            if (!string.IsNullOrWhiteSpace(carpetaInicial) && Directory.Exists(carpetaInicial)) dlg.InitialDirectory = carpetaInicial;
            if (dlg.ShowDialog() != true) return;

            // The wait cursor is reset in finally, so every return or exception restores it.
            Mouse.OverrideCursor = Cursors.Wait;
            string nombreCargando = System.IO.Path.GetFileName(dlg.FileName);
            TxtEstado.Text = L("Cargando plantilla '" + nombreCargando + "'...", "Loading template '" + nombreCargando + "'...", "Chargement de '" + nombreCargando + "'...", "Caricamento di '" + nombreCargando + "'...", "Lade Vorlage '" + nombreCargando + "'...");
            try
            {
                ++tokenCargaTextura;
                var plantilla = await Task.Run(() => CargarPlantillaConCapasDesdeRuta(dlg.FileName, false));
                BitmapSource img = plantilla?.ImagenBase;
                // A file that yields no base image leaves the canvas and the current work
                // untouched.
                if (img == null) return;

                rutaTexturaBaseActual = dlg.FileName;
                // Clearing the silhouette colour makes later KN5 silhouettes fall back to the
                // default near-white.
                colorSiluetaBaseActual = null;
                var (pixels, mascaraFondo) = await Task.Run(() => {
                    byte[] p = ProcesadorVinilos.ConvertirABgra32Escalado(img, LIENZO_SIZE, LIENZO_SIZE);
                    var m = EditorSkinsPlantillas.DetectarYRecortarFondo(p, LIENZO_SIZE, plantilla.ImagenWireframeUV);
                    return (p, m);
                });
                // The canvas work is cleared only after decoding and scaling have succeeded, so a
                // failed load throws before any existing work is lost.
                LimpiarTrabajoLienzo();

                AplicarImagenBaseConMascara(img, pixels, mascaraFondo);
                AplicarCapasExtraPlantilla(plantilla.ImagenDetallesSuperior, plantilla.ImagenWireframeUV, plantilla.ImagenRegionMap);
                
                AplicarTinteCarroceria(Colors.Transparent, 0);
                OcultarTarjetaGuia();
                CentrarVista();
                string nombreArchivo = System.IO.Path.GetFileName(dlg.FileName);
                TxtInfoLienzo.Text = $"{LIENZO_SIZE} × {LIENZO_SIZE} px ({nombreArchivo})";

                // Caching applies only to the other simulators and needs a selected car. Otherwise
                // the plain status and live update at the end run.
                if (simuladorActual != SimuladorEditor.AssettoCorsa)
                {
                    if (ComboCoche.SelectedItem is CocheSimuladorInfo cocheActual)
                    {
                        SimuladorEditor simCache = simuladorActual;
                        string cocheId = cocheActual.Id;
                        // The simulator and car id are captured in locals so the background save
                        // uses the values from the moment of loading.
                        await Task.Run(() => {
                            EditorSkinsPlantillas.GuardarPlantillaEnCacheConCapas(simCache, cocheId, img, plantilla.ImagenDetallesSuperior, plantilla.ImagenWireframeUV, plantilla.ImagenRegionMap);
                        });
                        // The cached path is looked up again after saving. A guide entry is added
                        // or selected only if the cache now holds a file.
                        string capaCache = EditorSkinsPlantillas.BuscarPlantillaEnCache(simCache, cocheId);
                        if (!string.IsNullOrEmpty(capaCache))
                        {
                            if (ComboGuiaSkin.ItemsSource is List<SkinGuiaItem> lista)
                            {
                                // actualizandoCombosCoche is raised while the guide combo is
                                // changed and selected, and lowered afterwards.
                                actualizandoCombosCoche = true;
                                var itemCache = lista.FirstOrDefault(x => x.EsPlantillaCache);
                                if (itemCache == null)
                                {
                                    itemCache = new SkinGuiaItem { Nombre = L("★ Plantilla Guardada (Caché)", "★ Saved Template (Cache)", "★ Modèle Enregistré (Cache)", "★ Modello Salvato (Cache)", "★ Gespeicherte Vorlage (Cache)"), RutaArchivoDirecto = capaCache, EsPlantillaCache = true };
                                    // Inserted at index 1, after the first entry, or at index 0
                                    // when the list is empty: Math.Min(1, 0) gives 0.
                                    lista.Insert(Math.Min(1, lista.Count), itemCache);
                                    // A List<T> raises no change notifications, so the ItemsSource
                                    // is reset to null and assigned again to make the combo
                                    // rebuild its items.
                                    ComboGuiaSkin.ItemsSource = null;
                                    ComboGuiaSkin.ItemsSource = lista;
                                }
                                ComboGuiaSkin.SelectedItem = itemCache;
                                actualizandoCombosCoche = false;
                            }
                        }
                        TxtEstado.Text = L($"✔ Plantilla '{nombreArchivo}' cargada y guardada en caché para {cocheActual.NombreMostrado} ({img.PixelWidth}×{img.PixelHeight} px).", $"✔ Template '{nombreArchivo}' loaded and cached for {cocheActual.NombreMostrado} ({img.PixelWidth}×{img.PixelHeight} px).", $"✔ Modèle '{nombreArchivo}' chargé et mémorisé pour {cocheActual.NombreMostrado}.", $"✔ Modello '{nombreArchivo}' caricato e salvato per {cocheActual.NombreMostrado}.", $"✔ Vorlage '{nombreArchivo}' geladen und für {cocheActual.NombreMostrado} gespeichert.");
                        // The cached branch ends here, before the live 3D update at the bottom.
                        return;
                    }
                }

                TxtEstado.Text = $"{nombreArchivo} ({img.PixelWidth}×{img.PixelHeight} px)";
                SolicitarActualizacion3DEnVivo();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning); }
            finally { Mouse.OverrideCursor = null; }
        }
    }
}
