/*
 * The load and save methods share one profile-file path, which is rebuilt on each access. A saved
 * list therefore round-trips through the same file. The image decoder stands alone and keeps no
 * state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Windows.Media.Media3D;

namespace DashboardSimRacing
{
    public partial class VentanaEditorSkins : Window
    {
        private static BitmapSource Base64PngABitmap(string base64)
        {
            // Blank input gives null, so callers must handle null. Malformed Base64 makes the next
            // line throw FormatException, which is not caught here.
            if (string.IsNullOrWhiteSpace(base64)) return null;
            var data = Convert.FromBase64String(base64);
            using (var ms = new MemoryStream(data))
            {
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad decodes every pixel during EndInit, so the image stays usable after the
                // using block disposes the stream.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.StreamSource = ms;
                img.EndInit();
                // A frozen image cannot be changed and can be used from other threads.
                img.Freeze();
                return img;
            }
        }

        private string RutaArchivoAdn => System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "FENSAVEXStudioPro", "adn_equipos.json");

        private List<PerfilAdnEquipo> CargarPerfilesAdn()
        {
            // A file holding the JSON literal null deserializes to null and falls through to an
            // empty list, as any exception also does.
            try { if (File.Exists(RutaArchivoAdn)) { var l = JsonSerializer.Deserialize<List<PerfilAdnEquipo>>(File.ReadAllText(RutaArchivoAdn)); if (l != null) return l; } } catch { }
            return new List<PerfilAdnEquipo>();
        }

        private void GuardarPerfilesAdn(List<PerfilAdnEquipo> perfiles)
        {
            try
            {
                string dir = System.IO.Path.GetDirectoryName(RutaArchivoAdn);
                // The first save needs the folder created; CreateDirectory does nothing if the
                // folder already exists.
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The file is overwritten whole each time.
                File.WriteAllText(RutaArchivoAdn, JsonSerializer.Serialize(perfiles, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }
    }
}
