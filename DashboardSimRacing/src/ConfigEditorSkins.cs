/*
 * Stores one game-folder path per supported simulator and describes detected cars and their skin
 * files. ObtenerRuta and EstablecerRuta map a SimuladorEditor value to the matching path property,
 * so callers can read or write the folder of whichever simulator is selected without branching
 * themselves. The two records are plain property bags with no validation.
 */
namespace DashboardSimRacing
{
    public class ConfigEditorSkins
    {
        /// <summary>
        /// Every path starts as an empty string, which the getter below also returns for unmapped
        /// enum values. A caller therefore sees the same result for an unset path and an unknown
        /// simulator.
        /// </summary>
        public string RutaAC { get; set; } = "";
        public string RutaACC { get; set; } = "";
        public string RutaIRacing { get; set; } = "";
        public string RutaAMS2 { get; set; } = "";
        public string RutaLMU { get; set; } = "";
        public string RutaRF2 { get; set; } = "";
        public string RutaACR { get; set; } = "";
        public string IRacingCustomerId { get; set; } = "123456"; // Customer ID por defecto para iRacing

        // Ayudante para obtener la ruta dinámica según el simulador seleccionado
        public string ObtenerRuta(SimuladorEditor sim)
        {
            // Seven enum values map one-to-one onto the seven path properties. Any other value
            // returns an empty string instead of throwing.
            switch (sim)
            {
                case SimuladorEditor.AssettoCorsa: return RutaAC;
                case SimuladorEditor.ACC: return RutaACC;
                case SimuladorEditor.iRacing: return RutaIRacing;
                case SimuladorEditor.AMS2: return RutaAMS2;
                case SimuladorEditor.LeMansUltimate: return RutaLMU;
                case SimuladorEditor.rFactor2: return RutaRF2;
                case SimuladorEditor.AssettoCorsaRally: return RutaACR;
                default: return "";
            }

        }

        /// <summary>
        /// Mirrors ObtenerRuta case for case. A value with no case is ignored silently and no
        /// property changes. The path is stored as given, without trimming or validation.
        /// </summary>
        public void EstablecerRuta(SimuladorEditor sim, string ruta)
        {
            switch (sim)
            {
                case SimuladorEditor.AssettoCorsa: RutaAC = ruta; break;
                case SimuladorEditor.ACC: RutaACC = ruta; break;
                case SimuladorEditor.iRacing: RutaIRacing = ruta; break;
                case SimuladorEditor.AMS2: RutaAMS2 = ruta; break;
                case SimuladorEditor.LeMansUltimate: RutaLMU = ruta; break;
                case SimuladorEditor.rFactor2: RutaRF2 = ruta; break;
                case SimuladorEditor.AssettoCorsaRally: RutaACR = ruta; break;
            }
        }
    }

    /// <summary>
    /// Describes one detected car. Only the two template paths and AccCarModelType have defaults;
    /// the other strings start as null until set.
    /// </summary>
    public class CocheSimuladorInfo
    {
        public string Id { get; set; }                 // Ruta relativa o nombre interno
        public string NombreMostrado { get; set; }        // Etiqueta en la lista
        public string RutaCarpeta { get; set; }           // Ruta absoluta de la carpeta
        public string RutaPlantillaOficial { get; set; } = ""; // Ruta de la plantilla base (opcional)
        public string RutaPlantillaVentanas { get; set; } = ""; // Recorte de ventanas (opcional)
        public int AccCarModelType { get; set; } = -1;       // Valor car_model_type (-1 = sin asignar)
    }

    /// <summary>
    /// Pairs a skin file's name with its path. Both properties start as null until set.
    /// </summary>
    public class ArchivoSkinSimInfo
    {
        public string Nombre { get; set; }
        public string RutaArchivo { get; set; }
    }
}
