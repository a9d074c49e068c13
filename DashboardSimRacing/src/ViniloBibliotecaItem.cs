/*
 * Two plain data classes: a library entry produces its image on demand by passing the two colours
 * to its stored delegate, and a saved personal decal only holds its values.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DashboardSimRacing
{
    public class ViniloBibliotecaItem
    {
        public string Id { get; set; }
        public string Nombre { get; set; }
        public string Categoria { get; set; }
        public Func<Color, Color, BitmapSource> Generador { get; set; }
        
        /// <summary>
        /// Defaults to true, and CrearImagen passes the colours through whatever this flag says.
        /// </summary>
        public bool AdmiteColorPersonalizado { get; set; } = true;

        public BitmapSource CrearImagen(Color colorPrincipal, Color colorSecundario)
        {
            // Yields null instead of throwing when no Generador is set, so callers must handle a
            // missing image.
            return Generador?.Invoke(colorPrincipal, colorSecundario);
        }
    }

    public class ViniloPersonalGuardado
    {
        public string Nombre { get; set; }
        public string RutaArchivo { get; set; }
        public BitmapSource Miniatura { get; set; }
    }
}
