/*
 * Holds one shared array of hex colour strings that is built once and read by index or
 * enumeration; there are no methods here.
 */
namespace DashboardSimRacing
{
    public static class PaletaProColores
    {
        /// <summary>
        /// Each entry is a six-digit #RRGGBB string with no alpha part, so valid indexes run from 0
        /// to 71; the first ten entries step from white down to black.
        /// </summary>
        public static readonly string[] Colores72 =
        {
            "#FFFFFF","#F1F5F9","#CBD5E1","#94A3B8","#64748B","#475569","#334155","#1E293B","#111827","#000000",
            "#D4AF37","#B87333","#FECACA","#FED7AA","#FEF08A","#D9F99D","#A7F3D0","#99F6E4","#A5F3FC","#BAE6FD",
            "#BFDBFE","#DDD6FE","#F5D0FE","#FBCFE8","#FF3B30","#FF7A00","#FFE600","#B8FF00","#00FF87","#00F5D4",
            "#00E5FF","#00A8FF","#3B82F6","#8B5CF6","#D946EF","#FF2E93","#DC2626","#EA580C","#EAB308","#84CC16",
            "#10B981","#14B8A6","#06B6D4","#0284C7","#2563EB","#7C3AED","#C026D3","#DB2777","#B91C1C","#C2410C",
            "#CA8A04","#65A30D","#059669","#0D9488","#0891B2","#0369A1","#1D4ED8","#6D28D9","#A21CAF","#BE185D",
            "#7F1D1D","#7C2D12","#713F12","#365314","#064E3B","#134E4A","#164E63","#0C4A6E","#1E3A8A","#4C1D95",
            "#701A75","#831843"
        };
    }
}
