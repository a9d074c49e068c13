/*
 * Plain data models for a car model's paintable parts, with no behavior of their own. Each
 * PiezaPintableKN5 groups one texture's name, size, shader, triangle total and ranking score with
 * the MallaUVKN5 meshes that use it. ResultadoKN5 carries the load outcome, the list of pieces, a
 * flat list of meshes and the embedded texture bytes keyed by name.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;

namespace DashboardSimRacing
{
    /// <summary>
    /// Modelo universal para almacenar piezas pintables extraídas del archivo .kn5
    /// </summary>
    public class PiezaPintableKN5
    {
        public string NombreTextura { get; set; }   // Nombre del .dds o .png
        public string NombreMostrado { get; set; }  // Nombre completo real (Ej: BODY_01)
        public string ShaderPrincipal { get; set; } // Para saber si es transparente
        public int Ancho { get; set; }              // Para el cálculo de Entropía
        public int Alto { get; set; }               // Para el cálculo de Entropía
        public int TotalTriangulos { get; set; }    // Acumulado de todas sus mallas 3D
        public int PuntuacionCarroceria { get; set; } // Para el ranking de piezas principales
        public bool UVDanadoOProtegido { get; set; }  // Bandera para saber si Unipack encriptó sus coordenadas
        public byte[] BytesTexturaEmbebida { get; set; } // Almacena el contenido de la imagen

        // Todas las piezas físicas necesarias para forzar el pintado UV
        public List<MallaUVKN5> Mallas { get; set; } = new List<MallaUVKN5>();
    }

    /// <summary>
    /// Representa una pieza 3D individual dentro del KN5
    /// </summary>
    public class MallaUVKN5
    {
        public string Nombre { get; set; }
        public string NombreMaterial { get; set; }
        public string NombreTextura { get; set; }
        public string Shader { get; set; }
        /// <summary>
        /// Meshes count as visible unless set otherwise, while EsTransparente starts false.
        /// </summary>
        public bool EsVisible { get; set; } = true;
        public bool EsTransparente { get; set; }

        public float[] UVs { get; set; }
        public float[] Posiciones3D { get; set; }
        public float[] Normales3D { get; set; }
        /// <summary>
        /// Indices are 16-bit, so one mesh can refer to at most 65,536 distinct vertices (0 to
        /// 65535).
        /// </summary>
        public ushort[] Indices { get; set; }
    }

    /// <summary>
    /// Contenedor del resultado del motor de álgebra lineal de texturas (KN5)
    /// </summary>
    public class ResultadoKN5
    {
        /// <summary>
        /// Exito stays false until something sets it, so a freshly built result reads as a failed
        /// load.
        /// </summary>
        public bool Exito { get; set; }
        public bool EstaEncriptado { get; set; }
        public string RutaArchivoKN5 { get; set; }
        public string MensajeError { get; set; }

        public List<PiezaPintableKN5> Piezas { get; set; } = new List<PiezaPintableKN5>();

        public List<MallaUVKN5> TodasLasMallas3D { get; set; } = new List<MallaUVKN5>();

        // Mapa directo de texturas embebidas
        public Dictionary<string, byte[]> TexturasEmbebidas { get; set; } = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    }
}
