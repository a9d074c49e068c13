/*
 * Plain mutable holder pairing an integer action kind with its command string.
 */
namespace DashboardSimRacing
{
    public class AccionBoton
    {
        public int Tipo = 0;
        public string Comando = "";
    }
}
