/*
 * Declares the option sets for layer finishes, editor tools and target simulators as plain enums
 * without behavior.
 */
namespace DashboardSimRacing;

// Enum de acabados PBR (Brillo, Satinado, Mate, Metalico, Cromo, Carbono, Fibra, Neopreno)
public enum AcabadoCapaPBR { Brillo, Satinado, Mate, Metalico, Cromo, Carbono, Fibra, Neopreno }
// Enum de herramientas del editor (SeleccionarCapa, SeleccionRectangular, Pincel, Aerografo, Goma,
// BotePintura, Cuentagotas, Linea, Rectangulo, Circulo)
public enum HerramientaEditor
{ SeleccionarCapa, SeleccionRectangular, Pincel, Aerografo, Goma, BotePintura, Cuentagotas, Linea, Rectangulo, Circulo }
/// <summary>
/// Values count from zero in declared order, so inserting a member renumbers those after it.
/// </summary>
public enum SimuladorEditor
{
    AssettoCorsa, ACC, iRacing, AMS2, LeMansUltimate, rFactor2, AssettoCorsaRally
}
