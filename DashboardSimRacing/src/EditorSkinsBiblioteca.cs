/*
 * Builds a decal library and renders each decal into a frozen, transparent bitmap through one
 * shared rasterizer, Renderizar. Catalogue items carry generator lambdas that take two colours.
 * Number plates and outlined text logos have their own generators and share DibujarTextoCentrado
 * to fit text into boxes. A per-user folder stores saved PNGs under names that avoid clashes and
 * reloads them newest first. Two placement routines read a map of the car's UV zones and return
 * layer descriptors (position, size, rotation, mirroring) instead of pixels. They size each layer
 * from the zone's pixels per metre and its usable box, after cropping transparent margins off the
 * logos.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DashboardSimRacing
{
    /// <summary>
    /// Biblioteca profesional de vinilos/decoración para el Estudio de Skins (estilo Sports Car GT 3.0):
    /// formas coloreables, logos técnicos FIA/cortacorrientes, placa de dorsal generada y texto
    /// con contorno/negrita. Todo se rasteriza a PNG (con transparencia) para poder aplicarlo
    /// sobre la zona UV detectada del coche.
    /// </summary>
    public static class EditorSkinsBiblioteca
    {
        /// <summary>Carpeta permanente "Mis Vinilos" del usuario.</summary>
        public static readonly string CarpetaMisVinilos = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "FENSAVEXStudioPro", "MisVinilos");

        /// <summary>Guarda un PNG en la carpeta permanente "Mis Vinilos" y devuelve la ruta.</summary>
        public static string GuardarEnMisVinilos(System.Windows.Media.Imaging.BitmapSource imagen, string nombreBase)
        {
            // CreateDirectory does nothing when the folder already exists. The first save
            // therefore works without a separate setup step, and later saves pay no penalty.
            Directory.CreateDirectory(CarpetaMisVinilos);
            // A null, empty or whitespace-only name becomes "vinilo". Any other name only loses
            // its leading and trailing whitespace, so inner spaces stay in the file name.
            string baseSegura = string.IsNullOrWhiteSpace(nombreBase) ? "vinilo" : nombreBase.Trim();
            // Every character the file system rejects in a file name is replaced with an
            // underscore. On Windows, for example, "Logo:GT/3" becomes "Logo_GT_3", so a
            // user-typed name cannot point outside the folder or make the save fail.
            foreach (char c in Path.GetInvalidFileNameChars())
                baseSegura = baseSegura.Replace(c, '_');
            // The first candidate is the bare name with a .png extension. A numeric suffix is
            // added only if that name is already taken.
            string ruta = Path.Combine(CarpetaMisVinilos, baseSegura + ".png");
            int contador = 1;
            // The loop probes suffixes in order. If "logo.png" exists it tries "logo_1.png", then
            // "logo_2.png", and so on, stopping at the first free name, so an earlier decal with
            // the same name is kept.
            while (File.Exists(ruta))
            {
                ruta = Path.Combine(CarpetaMisVinilos, $"{baseSegura}_{contador}.png");
                contador++;
            }
            // The returned path is the one actually written. It may carry a numeric suffix, so
            // callers must store this value rather than rebuild the path from nombreBase.
            ProcesadorVinilos.GuardarComoPNG(imagen, ruta);
            return ruta;
        }

        /// <summary>
        /// Returns one entry per PNG in the folder, carrying its name, path and loaded thumbnail. A
        /// folder that was never created yields an empty list instead of an exception, because
        /// folder creation happens only on the first save.
        /// </summary>
        public static List<ViniloPersonalGuardado> CargarMisVinilos()
        {
            var resultado = new List<ViniloPersonalGuardado>();
            if (!Directory.Exists(CarpetaMisVinilos)) return resultado;
            // The key is each file's last write time, taken in descending order, so the most
            // recently saved or modified decal comes first.
            foreach (string archivo in Directory.GetFiles(CarpetaMisVinilos, "*.png").OrderByDescending(File.GetLastWriteTime))
            {
                // Each file is loaded inside its own try block. A corrupt or locked PNG is dropped
                // from the list without stopping the files after it from loading.
                try
                {
                    var miniatura = ProcesadorVinilos.CargarImagenArchivo(archivo);
                    // The display name is the file name without extension. Suffixes such as "_1"
                    // added by GuardarEnMisVinilos therefore show up in the name and keep
                    // same-named decals apart.
                    resultado.Add(new ViniloPersonalGuardado
                    {
                        Nombre = Path.GetFileNameWithoutExtension(archivo),
                        RutaArchivo = archivo,
                        Miniatura = miniatura
                    });
                }
                catch { /* archivo corrupto o ilegible: se omite */ }
            }
            return resultado;
        }

        /// <summary>
        /// Blank paths and paths to files that no longer exist are ignored. Any IO or permission
        /// exception from the delete is swallowed, so the call never throws and gives no signal
        /// when nothing was removed.
        /// </summary>
        public static void EliminarDeMisVinilos(string rutaArchivo)
        {
            try { if (!string.IsNullOrWhiteSpace(rutaArchivo) && File.Exists(rutaArchivo)) File.Delete(rutaArchivo); }
            catch { }
        }
    /// <summary>Devuelve la lista de decoraciones predefinidas disponibles en la biblioteca.</summary>
        public static List<ViniloBibliotecaItem> ObtenerCatalogo()
        {
            // A fresh list with new generator delegates is built on every call, and nothing is
            // cached. Each Generador receives (c1, c2) as its primary and secondary colour and
            // renders on its own fixed canvas size. Every item here that sets
            // AdmiteColorPersonalizado = false draws with fixed colours and ignores both
            // arguments.
            return new List<ViniloBibliotecaItem>
            {
                new ViniloBibliotecaItem
                {
                    // Ids are matched as strings elsewhere. GenerarCapasSkinAleatoria treats
                    // "franja_doble", "franja_asimetrica", "flecha_techo" and "marco_capo" as
                    // centre stripes and places them lengthwise, so renaming one of these Ids
                    // changes where it lands on the car.
                    Id = "franja_doble",
                    Nombre = "Franja Doble Racing",
                    Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(512, 512, dc =>
                    {
                        var b1 = new SolidColorBrush(c1);
                        var b2 = new SolidColorBrush(c2);
                        // The two wide c1 bands span x 130–240 and 272–382, leaving a 32 px gap
                        // centred on x 256. The 14 px c2 pinstripes at 106–120 and 392–406 sit 10
                        // px outside each band. The whole design mirrors about the canvas centre
                        // (106 from the left edge, 512 − 406 = 106 from the right).
                        dc.DrawRectangle(b1, null, new Rect(130, 10, 110, 492));
                        dc.DrawRectangle(b1, null, new Rect(272, 10, 110, 492));
                        dc.DrawRectangle(b2, null, new Rect(106, 10, 14, 492));
                        dc.DrawRectangle(b2, null, new Rect(392, 10, 14, 492));
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "franja_asimetrica",
                    Nombre = "Franja Asimétrica Le Mans",
                    Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(512, 512, dc =>
                    {
                        var b1 = new SolidColorBrush(c1);
                        var b2 = new SolidColorBrush(c2);
                        // Three vertical bands run from y 10 to 502, leaving 10 px transparent at
                        // top and bottom. A wide c1 band covers x 120–285, a c2 band 305–351 and a
                        // narrow c1 band 368–390, so the gaps of 20 and 17 px make the layout
                        // deliberately uneven.
                        dc.DrawRectangle(b1, null, new Rect(120, 10, 165, 492));
                        dc.DrawRectangle(b2, null, new Rect(305, 10, 46, 492));
                        dc.DrawRectangle(b1, null, new Rect(368, 10, 22, 492));
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "franja_triple",
                    Nombre = "Franja Triple GT",
                    Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(640, 260, dc =>
                    {
                        var b1 = new SolidColorBrush(c1);
                        var b2 = new SolidColorBrush(c2);
                        // The three parallelograms share one slope: each edge rises 190 px over a
                        // 180 px run. A constant 25 px transparent gap separates them; the first's
                        // right edge ends at x 160 at the base and 340 at the top, and the
                        // second's left edge starts at 185 and 365.
                        dc.DrawGeometry(b1, null, Geometry.Parse("M 40,220 L 220,30 L 340,30 L 160,220 Z"));
                        dc.DrawGeometry(b2, null, Geometry.Parse("M 185,220 L 365,30 L 445,30 L 265,220 Z"));
                        dc.DrawGeometry(b1, null, Geometry.Parse("M 290,220 L 470,30 L 520,30 L 340,220 Z"));
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "diagonales_velocidad",
                    Nombre = "Cortes Diagonales Speed",
                    Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(640, 260, dc =>
                    {
                        var b1 = new SolidColorBrush(c1);
                        var b2 = new SolidColorBrush(c2);
                        // The five slanted bands alternate c1 and c2 and narrow from left to
                        // right. Their base widths are 140, 70, 50, 32 and 20 px (for example 160
                        // − 20 = 140 for the first), which gives a sense of speed fading out to
                        // the right.
                        dc.DrawGeometry(b1, null, Geometry.Parse("M 20,240 L 170,20 L 310,20 L 160,240 Z"));
                        dc.DrawGeometry(b2, null, Geometry.Parse("M 190,240 L 340,20 L 410,20 L 260,240 Z"));
                        dc.DrawGeometry(b1, null, Geometry.Parse("M 290,240 L 440,20 L 490,20 L 340,240 Z"));
                        dc.DrawGeometry(b2, null, Geometry.Parse("M 370,240 L 520,20 L 552,20 L 402,240 Z"));
                        dc.DrawGeometry(b1, null, Geometry.Parse("M 432,240 L 582,20 L 602,20 L 452,240 Z"));
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "chevron_doble",
                    Nombre = "Doble Chevron Aero",
                    Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(512, 320, dc =>
                    {
                        var b1 = new SolidColorBrush(c1);
                        var b2 = new SolidColorBrush(c2);
                        // Each chevron is a six-point outline whose two arms are 100 px wide (x 30
                        // to 130 at the top) and meet at a point. The c2 chevron is the same
                        // outline moved 180 px to the right.
                        dc.DrawGeometry(b1, null, Geometry.Parse("M 30,280 L 160,160 L 30,40 L 130,40 L 260,160 L 130,280 Z"));
                        dc.DrawGeometry(b2, null, Geometry.Parse("M 210,280 L 340,160 L 210,40 L 310,40 L 440,160 L 310,280 Z"));
                    })
                },
                new ViniloBibliotecaItem
                {   Id = "triple_chevron", Nombre = "Triple Chevron Rally", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(640, 260, dc => { var b1=new SolidColorBrush(c1); var b2=new SolidColorBrush(c2);
                        // The same chevron outline repeats three times, 155 px apart (20, 175, 330
                        // on the left edge), alternating c1, c2, c1 on the 640 × 260 canvas.
                        dc.DrawGeometry(b1, null, Geometry.Parse("M 20,235 L 135,130 L 20,25 L 105,25 L 220,130 L 105,235 Z"));
                        dc.DrawGeometry(b2, null, Geometry.Parse("M 175,235 L 290,130 L 175,25 L 260,25 L 375,130 L 260,235 Z"));
                        dc.DrawGeometry(b1, null, Geometry.Parse("M 330,235 L 445,130 L 330,25 L 415,25 L 530,130 L 415,235 Z")); }) },
                new ViniloBibliotecaItem
                {   Id = "cuadros_bandera", Nombre = "Franja a Cuadros", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(640, 240, dc => { var b1=new SolidColorBrush(c1); var b2=new SolidColorBrush(c2); int cell=40;
                        // The grid is 6 rows × 16 columns of 40 px cells, filling 640 × 240
                        // exactly. Cells alternate c1 and c2 by the parity of r + c, and each
                        // draws with a cloned brush so its opacity can change without touching the
                        // shared brush. Opacity is 1 − c/18: column 0 is opaque and column 15
                        // gives about 0.17, so the 0.15 floor is not reached with 16 columns.
                        for(int r=0;r<6;r++)for(int c=0;c<16;c++){ bool par=(r+c)%2==0; var sb = par? b1.Clone() : b2.Clone(); double op = 1.0 - c/18.0; sb.Opacity = Math.Clamp(op,0.15,1.0);
                        dc.DrawRectangle(sb,null,new Rect(c*cell,r*cell,cell,cell)); } }) },
                new ViniloBibliotecaItem
                {   Id = "cuadros_diagonal", Nombre = "Cuadros en Perspectiva", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(640, 260, dc => { dc.PushTransform(new SkewTransform(-22, 0, 320, 130)); var b1=new SolidColorBrush(c1); var b2=new SolidColorBrush(c2); int cell=42;
                        // The skew pushed before the loops (−22° about 320,130) leans the whole
                        // grid. Columns 0–8 draw every cell, while columns 9–12 draw only
                        // even-parity cells (the c1 ones), so the board thins toward the right.
                        // Opacity falls as 1 − c/15, reaching exactly the 0.2 floor at column 12.
                        // Each cell is 40 px, leaving a 2 px gap in the 42 px pitch.
                        for(int r=0;r<5;r++)for(int c=0;c<13;c++){ if((r+c)%2==0||c<=8){ bool pa=(r+c)%2==0; var sb=(pa?b1:b2).Clone(); sb.Opacity=Math.Clamp(1.0-c/15.0,0.2,1); dc.DrawRectangle(sb,null,new Rect(60+c*cell,24+r*cell,cell-2,cell-2)); }}
                        // Pops the skew pushed at the start of the lambda. It must stay after the
                        // loops so every cell is drawn skewed.
                        dc.Pop(); }) },
                new ViniloBibliotecaItem
                {   Id = "swoosh_lateral", Nombre = "Curva Swoosh Lateral", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(640, 260, dc => { var b1=new SolidColorBrush(c1); var b2=new SolidColorBrush(c2);
                        // Each ribbon is a closed shape built from two cubic Bézier curves joined
                        // by a straight drop down the right edge at x 620. The upper curve runs
                        // toward the top right, and the path returns along a lower curve. The c2
                        // ribbon is drawn second, lower and thinner than the c1 one.
                        dc.DrawGeometry(b1,null,Geometry.Parse("M 20,210 C 180,190 360,90 620,30 L 620,85 C 400,150 220,230 20,240 Z"));
                        dc.DrawGeometry(b2,null,Geometry.Parse("M 90,235 C 250,215 410,145 620,100 L 620,130 C 430,178 270,242 90,252 Z")); }) },
                new ViniloBibliotecaItem
                {   Id = "zarpazos_racing", Nombre = "Zarpazos Competición", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(512, 420, dc => { var pen=new Pen(new SolidColorBrush(c2),8){LineJoin=PenLineJoin.Miter}; var br=new SolidColorBrush(c1);
                        // The three claw shapes share one c1 fill and one 8 px c2 pen. A pen is
                        // centred on the path, so 4 px of the outline falls outside each claw. A
                        // mitre join keeps the sharp tip where each claw's two curves meet.
                        dc.DrawGeometry(br,pen,Geometry.Parse("M 45,355 C 145,230 260,125 450,45 C 330,145 215,245 105,375 Z"));
                        dc.DrawGeometry(br,pen,Geometry.Parse("M 115,385 C 215,260 325,155 485,80 C 375,180 265,280 175,398 Z"));
                        dc.DrawGeometry(br,pen,Geometry.Parse("M 195,400 C 285,290 375,200 495,140 C 405,225 315,315 245,408 Z")); }) },
                new ViniloBibliotecaItem
                {   Id = "poligono_camo", Nombre = "Bloques Geométricos Aero", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(640, 320, dc => { var b1=new SolidColorBrush(c1); var b2=new SolidColorBrush(c2); var b3=new SolidColorBrush(Color.FromArgb(170,c1.R,c1.G,c1.B));
                        // b3 is c1 with alpha 170 of 255, so the third block lets whatever is
                        // below it show through. The last block reuses c2 and is drawn after the
                        // others, so it sits on top of anything it overlaps.
                        dc.DrawGeometry(b1,null,Geometry.Parse("M 20,260 L 160,60 L 310,140 L 180,290 Z"));
                        dc.DrawGeometry(b2,null,Geometry.Parse("M 185,95 L 380,30 L 450,185 L 270,220 Z"));
                        dc.DrawGeometry(b3,null,Geometry.Parse("M 350,150 L 580,55 L 620,210 L 420,285 Z"));
                        dc.DrawGeometry(b2,null,Geometry.Parse("M 110,275 L 275,230 L 340,305 L 165,305 Z")); }) },
                new ViniloBibliotecaItem
                {   Id = "triangulos_shard", Nombre = "Fragmentos Triangulares", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(640, 280, dc => { var b1=new SolidColorBrush(c1); var b2=new SolidColorBrush(c2);
                        // Four triangles alternate c1 and c2 from left to right. Each has one
                        // near-horizontal base and a tall apex, and they shrink toward the right
                        // edge.
                        dc.DrawGeometry(b1,null,Geometry.Parse("M 20,250 L 240,40 L 190,250 Z"));
                        dc.DrawGeometry(b2,null,Geometry.Parse("M 215,250 L 380,20 L 330,220 Z"));
                        dc.DrawGeometry(b1,null,Geometry.Parse("M 355,205 L 540,55 L 485,255 Z"));
                        dc.DrawGeometry(b2,null,Geometry.Parse("M 510,245 L 625,110 L 605,260 Z")); }) },
                new ViniloBibliotecaItem
                {   Id = "trama_carbono", Nombre = "Trama Fibra de Carbono", Categoria = "Formas", AdmiteColorPersonalizado = false,
                    Generador = (c1, c2) => Renderizar(512, 320, dc => { dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(18,22,28)),null,new Rect(0,0,512,320));
                        // The two gradients run at 45° and 135°, so neighbouring tiles catch light
                        // from opposite diagonals and look like crossing fibres.
                        var h = new LinearGradientBrush(Color.FromRgb(58,66,78),Color.FromRgb(26,30,38),45); var a = new LinearGradientBrush(Color.FromRgb(42,48,58),Color.FromRgb(16,19,24),135);
                        // Each weave cell is 32 × 16 px and is split into two halves, one per
                        // gradient.
                        int cw=32; int ch=16;
                        // Odd rows shift by half a cell. For y = 16, y/ch % 2 is 1, giving an
                        // offset of 16 px; for y = 0 or 32 it is 0. This produces the staggered
                        // brick pattern.
                        for(int y=0;y<320;y+=ch){ int off = (y/ch%2)*(cw/2);
                          // x starts at −32 and runs to 512 + 32, so shifted rows still cover both
                          // edges. Each half tile is 15 × 15 px (cw/2 − 1, ch − 1), leaving a 1 px
                          // dark seam between tiles.
                          for(int x=-cw; x<512+cw; x+=cw){ dc.DrawRectangle(h,null,new Rect(x+off,y,cw/2-1,ch-1)); dc.DrawRectangle(a,null,new Rect(x+off+cw/2,y,cw/2-1,ch-1)); } } }) },
                new ViniloBibliotecaItem
                {   Id = "degradado_velocidad", Nombre = "Banda Degradada Racing", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(640, 220, dc => { var g1=new LinearGradientBrush(c1, Color.FromArgb(0,c1.R,c1.G,c1.B), 0); var g2 = new LinearGradientBrush(c2, Color.FromArgb(0,c2.R,c2.G,c2.B), 0);
                        // Both brushes fade horizontally (angle 0) from the chosen colour to the
                        // same colour at alpha 0, so each band fades out to the right. The thick
                        // c1 band is 620 px long and the thin c2 band stops at 540 px.
                        dc.DrawRectangle(g1,null,new Rect(10,26,620,110)); dc.DrawRectangle(g2,null,new Rect(10,152,540,36)); }) },
                new ViniloBibliotecaItem
                {   Id = "lineas_cineticas", Nombre = "Líneas Cinéticas Laterales", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(640, 220, dc => { var b1=new SolidColorBrush(c1); var b2=new SolidColorBrush(c2);
                        // The four tapered streaks alternate c1 and c2. Each starts further right
                        // than the one above (left edges at 10, 60, 120, 185) and gets shorter, so
                        // the stack narrows toward the bottom.
                        dc.DrawGeometry(b1,null,Geometry.Parse("M 10,36 L 620,18 L 595,54 L 10,58 Z"));
                        dc.DrawGeometry(b2,null,Geometry.Parse("M 60,82 L 580,68 L 555,100 L 60,104 Z"));
                        dc.DrawGeometry(b1,null,Geometry.Parse("M 120,126 L 540,114 L 515,142 L 120,146 Z"));
                        dc.DrawGeometry(b2,null,Geometry.Parse("M 185,168 L 485,160 L 465,184 L 185,186 Z")); }) },
                new ViniloBibliotecaItem
                {   Id = "flecha_techo", Nombre = "Flecha Techo / Capó", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(512, 420, dc => { var b1=new SolidColorBrush(c1); var b2=new SolidColorBrush(c2);
                        // Three nested arrowheads point up, all centred on x 256 and alternating
                        // c1, c2, c1. Their half-widths at the base shrink from 222 to 178 to 114
                        // px (for example 478 − 256 = 222).
                        dc.DrawGeometry(b1, null, Geometry.Parse("M 256,24 L 478,240 L 408,240 L 256,98 L 104,240 L 34,240 Z"));
                        dc.DrawGeometry(b2, null, Geometry.Parse("M 256,144 L 434,320 L 372,320 L 256,208 L 140,320 L 78,320 Z"));
                        dc.DrawGeometry(b1, null, Geometry.Parse("M 256,256 L 370,372 L 320,372 L 256,308 L 192,372 L 142,372 Z")); }) },
                new ViniloBibliotecaItem
                {   Id = "marco_capo", Nombre = "V de Capó / Toma de Aire", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(512, 420, dc => { var pen=new Pen(new SolidColorBrush(c2),14){LineJoin=PenLineJoin.Miter};
                        // The trapezoid is 432 px wide at the top (x 40–472) and narrows to 224 px
                        // at the bottom (144–368). It is filled with c1 and outlined with a 14 px
                        // c2 pen whose mitre joins keep the corners sharp.
                        dc.DrawGeometry(new SolidColorBrush(c1), pen, Geometry.Parse("M 40,32 L 472,32 L 368,388 L 144,388 Z")); }) },
                new ViniloBibliotecaItem
                {   Id = "rayo_veloz", Nombre = "Rayo Competición", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(420, 512, dc => { var pen=new Pen(new SolidColorBrush(c2),14){LineJoin=PenLineJoin.Miter};
                        // The lightning bolt is one six-point polygon with a c1 fill and a 14 px
                        // c2 outline. Its vertices zig-zag from the top at 260,20 down to the tip
                        // at 145,492.
                        dc.DrawGeometry(new SolidColorBrush(c1), pen, Geometry.Parse("M 260,20 L 60,275 L 195,275 L 145,492 L 365,220 L 225,220 Z")); }) },
                new ViniloBibliotecaItem
                {   Id = "estrella_racing", Nombre = "Estrella Racing", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(512, 512, dc => { var pen=new Pen(new SolidColorBrush(c2),14){LineJoin=PenLineJoin.Miter};
                        // The star has ten vertices that alternate between outer tips and inner
                        // notches. It is symmetric about x 256 (28 and 484, 116 and 396), with a
                        // c1 fill and a 14 px c2 outline.
                        dc.DrawGeometry(new SolidColorBrush(c1), pen, Geometry.Parse("M 256,28 L 316,184 L 484,194 L 354,298 L 396,462 L 256,368 L 116,462 L 158,298 L 28,194 L 196,184 Z")); }) },
                new ViniloBibliotecaItem
                {   Id = "panal_hex", Nombre = "Malla Hexagonal", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(512, 340, dc => { var pen=new Pen(new SolidColorBrush(c1),10){LineJoin=PenLineJoin.Miter};
                        // rH is the hexagon circumradius. Columns step 1.5·rH + 8 = 71 px and rows
                        // step √3·rH + 8 ≈ 80.75 px; the extra 8 px leaves a gap between outlines.
                        // Each hexagon is drawn with radius rH − 4 = 38.
                        double rH=42; double wH=rH*1.5+8; double hH=Math.Sqrt(3)*rH+8;
                        // Odd columns shift down half a row (≈ 40.4 px) so the cells interlock.
                        // Centres past x 475 or y 305 are skipped so outlines stay inside 512 ×
                        // 340. Column 6 (cx = 56 + 6·71 = 482) is dropped entirely, and row 3 of
                        // odd columns (cy ≈ 336.6) is dropped. Only outlines in c1 are drawn; c2
                        // is unused.
                        for(int c=0;c<7;c++){ for(int r=0;r<4;r++){ double cx=56+c*wH; double cy=54+r*hH+(c%2==1?hH/2:0); if(cx>475||cy>305) continue; var hex=CrearHexagono(cx,cy,rH-4); dc.DrawGeometry(null,pen,hex);} } }) },
                new ViniloBibliotecaItem
                {   Id = "escudo_gt", Nombre = "Escudo Equipo", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(440, 512, dc => { var pen=new Pen(new SolidColorBrush(c2),18){LineJoin=PenLineJoin.Round};
                        // The shield has straight upper sides, then two cubic curves that meet at
                        // the bottom point 220,488. The 18 px c2 outline uses round joins, which
                        // soften the corners.
                        dc.DrawGeometry(new SolidColorBrush(c1), pen, Geometry.Parse("M 220,26 L 404,96 L 382,292 C 368,392 296,458 220,488 C 144,458 72,392 58,292 L 36,96 Z")); }) },
                new ViniloBibliotecaItem
                {   Id = "corte_aero", Nombre = "Cuña Aero", Categoria = "Formas",
                    Generador = (c1, c2) => Renderizar(640, 220, dc => { dc.DrawGeometry(new SolidColorBrush(c1),null,Geometry.Parse("M 10,190 L 630,20 L 630,190 Z")); dc.DrawGeometry(new SolidColorBrush(c2),null,Geometry.Parse("M 140,190 L 630,58 L 630,96 L 265,190 Z")); }) },
                new ViniloBibliotecaItem
                {
                    Id = "fia_tow",
                    Nombre = "Flecha TOW (FIA)",
                    Categoria = "Tecnicos",
                    Generador = (c1, c2) => Renderizar(512, 300, dc =>
                    {
                        // If c1 has alpha 0, for example Colors.Transparent, the arrow falls back
                        // to a fixed red. Any visible alpha keeps the user's colour, so the
                        // sticker stays visible when no colour is chosen.
                        Color rojo = c1.A > 0 ? c1 : Color.FromRgb(220, 38, 38);
                        // A 10 px white mitred outline keeps the arrow readable on any body
                        // colour.
                        var pen = new Pen(Brushes.White, 10) { LineJoin = PenLineJoin.Miter };
                        dc.DrawGeometry(new SolidColorBrush(rojo), pen,
                            Geometry.Parse("M 28,110 L 310,110 L 310,36 L 484,150 L 310,264 L 310,190 L 28,190 Z"));
                        // "TOW" is fitted into the arrow shaft, which runs from y 110 to 190 (box
                        // 40,108 280 × 86). The 3 px black contour becomes a 6 px pen in
                        // DibujarTextoCentrado, half of it hidden under the white fill.
                        DibujarTextoCentrado(dc, "TOW", "Impact", 72, Brushes.White, Colors.Black, 3,
                            new Rect(40, 108, 280, 86), true);
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "fia_tow_triangulo",
                    Nombre = "Triángulo TOW Compacto",
                    Categoria = "Tecnicos",
                    Generador = (c1, c2) => Renderizar(360, 360, dc =>
                    {
                        // Uses the same transparent-colour fallback as the TOW arrow, with its own
                        // default red.
                        Color rojo = c1.A > 0 ? c1 : Color.FromRgb(239, 68, 68);
                        var pen = new Pen(Brushes.White, 12) { LineJoin = PenLineJoin.Miter };
                        dc.DrawGeometry(new SolidColorBrush(rojo), pen,
                            Geometry.Parse("M 180,26 L 334,316 L 26,316 Z"));
                        // The text box sits in the lower part of the triangle, where it is widest.
                        // The 220 px box width keeps the word clear of the sloping sides.
                        DibujarTextoCentrado(dc, "TOW", "Impact", 68, Brushes.White, Colors.Black, 3,
                            new Rect(70, 210, 220, 82), true);
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "fia_cortacorrientes",
                    Nombre = "Cortacorrientes (FIA)",
                    Categoria = "Tecnicos",
                    AdmiteColorPersonalizado = false,
                    Generador = (c1, c2) => Renderizar(420, 420, dc =>
                    {
                        // The 16 px white outline is mitred so the triangle corners stay sharp.
                        // The fill colour is fixed and c1 and c2 are ignored.
                        var pen = new Pen(Brushes.White, 16) { LineJoin = PenLineJoin.Miter };
                        var azul = new SolidColorBrush(Color.FromRgb(0, 102, 204));
                        dc.DrawGeometry(azul, pen, Geometry.Parse("M 210,30 L 390,360 L 30,360 Z"));
                        // Rayo símbolo eléctrico
                        var rojo = new SolidColorBrush(Color.FromRgb(235, 30, 30));
                        // The bolt is drawn after the triangle, so it sits on top of it. It has
                        // only a thin 4 px white edge to separate it from the blue.
                        dc.DrawGeometry(rojo, new Pen(Brushes.White, 4),
                            Geometry.Parse("M 225,112 L 148,236 L 204,236 L 178,334 L 274,200 L 214,200 Z"));
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "fia_extintor",
                    Nombre = "Extintor 'E' (FIA)",
                    Categoria = "Tecnicos",
                    AdmiteColorPersonalizado = false,
                    Generador = (c1, c2) => Renderizar(420, 420, dc =>
                    {
                        var rojo = new SolidColorBrush(Color.FromRgb(220, 28, 28));
                        // The ring pen is centred on radius 178, so its 26 px width reaches out to
                        // radius 191 and stays inside the 420 px canvas (half-size 210).
                        dc.DrawEllipse(Brushes.White, new Pen(rojo, 26), new Point(210, 210), 178, 178);
                        // The letter starts at size 240 and is scaled down only if its glyph
                        // bounds exceed the 420 × 280 box. Colors.Transparent with thickness 0
                        // turns the contour off.
                        DibujarTextoCentrado(dc, "E", "Arial Black", 240, rojo, Colors.Transparent, 0, new Rect(0, 68, 420, 280), true);
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "fia_high_voltage",
                    Nombre = "High Voltage (Híbrido)",
                    Categoria = "Tecnicos",
                    AdmiteColorPersonalizado = false,
                    Generador = (c1, c2) => Renderizar(420, 420, dc =>
                    {
                        // Yellow triangle with an 18 px black outline. Both colours are fixed and
                        // the generator's arguments are ignored.
                        var amarillo = new SolidColorBrush(Color.FromRgb(250, 204, 21));
                        var pen = new Pen(Brushes.Black, 18) { LineJoin = PenLineJoin.Miter };
                        dc.DrawGeometry(amarillo, pen, Geometry.Parse("M 210,32 L 388,358 L 32,358 Z"));
                        // The bolt is filled black with no outline and is drawn after the triangle
                        // so it sits on top.
                        dc.DrawGeometry(Brushes.Black, null,
                            Geometry.Parse("M 222,124 L 154,242 L 206,242 L 184,332 L 268,208 L 212,208 Z"));
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "cierre_capo",
                    Nombre = "Cierre de Capó (Pin)",
                    Categoria = "Tecnicos",
                    AdmiteColorPersonalizado = false,
                    Generador = (c1, c2) => Renderizar(320, 320, dc =>
                    {
                        // A diagonal gradient fakes a brushed-metal disc. A dark centre circle of
                        // radius 34 and a vertical bar 32 × 180 (y 70–250) then sit on top of it.
                        var metal = new LinearGradientBrush(Color.FromRgb(226, 232, 240), Color.FromRgb(71, 85, 105), 45);
                        dc.DrawEllipse(metal, new Pen(Brushes.Black, 8), new Point(160, 160), 118, 118);
                        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(30, 41, 59)), null, new Point(160, 160), 34, 34);
                        dc.DrawRoundedRectangle(Brushes.Silver, new Pen(Brushes.Black, 5), new Rect(144, 70, 32, 180), 12, 12);
                        // Four dots sit 92 px from the centre on both axes (160 ± 92 gives 68 and
                        // 252) and act as rivets around the pin.
                        dc.DrawEllipse(Brushes.Black, null, new Point(160, 68), 10, 10);
                        dc.DrawEllipse(Brushes.Black, null, new Point(160, 252), 10, 10);
                        dc.DrawEllipse(Brushes.Black, null, new Point(68, 160), 10, 10);
                        dc.DrawEllipse(Brushes.Black, null, new Point(252, 160), 10, 10);
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "cierre_aerocatch",
                    Nombre = "Cierre AeroCatch",
                    Categoria = "Tecnicos",
                    AdmiteColorPersonalizado = false,
                    Generador = (c1, c2) => Renderizar(440, 220, dc =>
                    {
                        // Two fixed colours; neither generator argument is used.
                        var negro = new SolidColorBrush(Color.FromRgb(24, 31, 44));
                        var gris = new SolidColorBrush(Color.FromRgb(148, 163, 184));
                        // A corner radius of 75 on a 160 px tall rectangle rounds the ends into an
                        // almost pill shape. The smaller inner panel sits on top of it.
                        dc.DrawRoundedRectangle(negro, new Pen(gris, 6), new Rect(20, 30, 400, 160), 75, 75);
                        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(51, 65, 85)), new Pen(Brushes.Black, 4), new Rect(75, 62, 270, 96), 30, 30);
                        // Two larger fasteners sit at the ends (x 56 and 384, y 110). Four smaller
                        // ones follow, at x 150 and 290 on the top and bottom edges.
                        dc.DrawEllipse(Brushes.Silver, new Pen(Brushes.Black, 3), new Point(56, 110), 10, 10);
                        dc.DrawEllipse(Brushes.Silver, new Pen(Brushes.Black, 3), new Point(384, 110), 10, 10);
                        dc.DrawEllipse(Brushes.Silver, new Pen(Brushes.Black, 3), new Point(150, 46), 7, 7);
                        dc.DrawEllipse(Brushes.Silver, new Pen(Brushes.Black, 3), new Point(290, 46), 7, 7);
                        dc.DrawEllipse(Brushes.Silver, new Pen(Brushes.Black, 3), new Point(150, 174), 7, 7);
                        dc.DrawEllipse(Brushes.Silver, new Pen(Brushes.Black, 3), new Point(290, 174), 7, 7);
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "tapa_combustible",
                    Nombre = "Tapa Combustible Racing",
                    Categoria = "Tecnicos",
                    AdmiteColorPersonalizado = false,
                    Generador = (c1, c2) => Renderizar(360, 360, dc =>
                    {
                        // The steel gradient is reused for the outer disc and the centre handle,
                        // so both shade the same way.
                        var acero = new LinearGradientBrush(Color.FromRgb(203, 213, 225), Color.FromRgb(71, 85, 105), 45);
                        dc.DrawEllipse(acero, new Pen(Brushes.Black, 10), new Point(180, 180), 152, 152);
                        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(30, 41, 59)), new Pen(Brushes.Silver, 6), new Point(180, 180), 104, 104);
                        dc.DrawRoundedRectangle(acero, new Pen(Brushes.Black, 5), new Rect(106, 158, 148, 44), 12, 12);
                        // Eight bolts at 45° steps on a radius of 128: i = 0 lands at 308,180 and
                        // i = 2 at 180,308. That ring lies between the inner disc (radius 104) and
                        // the outer edge (radius 152).
                        for (int i = 0; i < 8; i++)
                        {
                            double ang = i * Math.PI / 4;
                            dc.DrawEllipse(Brushes.Black, null, new Point(180 + Math.Cos(ang) * 128, 180 + Math.Sin(ang) * 128), 8, 8);
                        }
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "jack_point",
                    Nombre = "Punto Gato (JACK)",
                    Categoria = "Tecnicos",
                    Generador = (c1, c2) => Renderizar(420, 260, dc =>
                    {
                        // Same transparent-colour fallback as the TOW stickers, here to a fixed
                        // yellow.
                        Color amarillo = c1.A > 0 ? c1 : Color.FromRgb(234, 179, 8);
                        // The dark fill has alpha 220 of 255, so the plate is slightly see-through
                        // over the livery.
                        var relleno = new SolidColorBrush(Color.FromArgb(220, 15, 23, 42));
                        dc.DrawRoundedRectangle(relleno, new Pen(new SolidColorBrush(amarillo), 10), new Rect(14, 14, 392, 232), 16, 16);
                        // The word fills the top box. The downward triangle below it (apex
                        // 210,224) marks the lifting point.
                        DibujarTextoCentrado(dc, "JACK", "Impact", 84, new SolidColorBrush(amarillo), Colors.Transparent, 0, new Rect(20, 22, 380, 100), true);
                        dc.DrawGeometry(new SolidColorBrush(amarillo), null, Geometry.Parse("M 120,145 L 300,145 L 210,224 Z"));
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "sello_gt3",
                    Nombre = "Sello Categoría GT3",
                    Categoria = "Tecnicos",
                    Generador = (c1, c2) => Renderizar(440, 220, dc =>
                    {
                        // Unlike the TOW and JACK stickers there is no transparent fallback here.
                        // c1 is used as given for both the border and the left block.
                        var acento = new SolidColorBrush(c1);
                        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(15, 23, 42)), new Pen(acento, 12), new Rect(14, 16, 412, 188), 20, 20);
                        dc.DrawRectangle(acento, null, new Rect(14, 16, 120, 188));
                        // "PRO" is fitted into the left accent block, with a 2 px black contour to
                        // separate it from the accent colour.
                        DibujarTextoCentrado(dc, "PRO", "Impact", 54, Brushes.White, Colors.Black, 2, new Rect(18, 66, 112, 88), true);
                        // The final true argument selects italics for "GT3".
                        DibujarTextoCentrado(dc, "GT3", "Impact", 124, Brushes.White, Colors.Transparent, 0, new Rect(148, 36, 260, 148), true, true);
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "sello_rally",
                    Nombre = "Sello Categoría RALLY",
                    Categoria = "Tecnicos",
                    Generador = (c1, c2) => Renderizar(480, 220, dc =>
                    {
                        // The outer parallelogram has a dark fill and an accent outline. The
                        // narrower parallelogram drawn next fills its left end with the same
                        // accent.
                        var acento = new SolidColorBrush(c1);
                        dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(15, 23, 42)), new Pen(acento, 10),
                            Geometry.Parse("M 42,20 L 462,20 L 438,200 L 18,200 Z"));
                        dc.DrawGeometry(acento, null, Geometry.Parse("M 42,20 L 106,20 L 82,200 L 18,200 Z"));
                        // The italic "RALLY" fills the area to the right of the accent block, with
                        // a 3 px contour.
                        DibujarTextoCentrado(dc, "RALLY", "Impact", 112, Brushes.White, Colors.Black, 3, new Rect(106, 38, 330, 144), true, true);
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "bandera_espana",
                    Nombre = "Bandera España",
                    Categoria = "Tecnicos",
                    AdmiteColorPersonalizado = false,
                    Generador = (c1, c2) => Renderizar(450, 270, dc =>
                    {
                        // Three horizontal bands of 60, 120 and 60 px fill y 15–255, with a 15 px
                        // transparent margin around them.
                        var rojo = new SolidColorBrush(Color.FromRgb(170, 21, 27));
                        var oro = new SolidColorBrush(Color.FromRgb(241, 191, 0));
                        dc.DrawRectangle(rojo, null, new Rect(15, 15, 420, 60));
                        dc.DrawRectangle(oro, null, new Rect(15, 75, 420, 120));
                        dc.DrawRectangle(rojo, null, new Rect(15, 195, 420, 60));
                        // The white frame is drawn last with an 8 px pen centred on the outer
                        // edge, so it covers 4 px of each band's border.
                        dc.DrawRectangle(null, new Pen(Brushes.White, 8), new Rect(15, 15, 420, 240));
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "bandera_italia",
                    Nombre = "Bandera Italia",
                    Categoria = "Tecnicos",
                    AdmiteColorPersonalizado = false,
                    Generador = (c1, c2) => Renderizar(450, 270, dc =>
                    {
                        // Three vertical 140 px bands fill x 15–435. The white frame drawn last
                        // trims their outer edges the same way as on the other flags.
                        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0, 146, 70)), null, new Rect(15, 15, 140, 240));
                        dc.DrawRectangle(Brushes.White, null, new Rect(155, 15, 140, 240));
                        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(206, 43, 55)), null, new Rect(295, 15, 140, 240));
                        dc.DrawRectangle(null, new Pen(Brushes.White, 8), new Rect(15, 15, 420, 240));
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "bandera_francia",
                    Nombre = "Bandera Francia",
                    Categoria = "Tecnicos",
                    AdmiteColorPersonalizado = false,
                    Generador = (c1, c2) => Renderizar(450, 270, dc =>
                    {
                        // Same three-band layout as the previous flag, with different fixed
                        // colours.
                        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(0, 85, 164)), null, new Rect(15, 15, 140, 240));
                        dc.DrawRectangle(Brushes.White, null, new Rect(155, 15, 140, 240));
                        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(239, 65, 53)), null, new Rect(295, 15, 140, 240));
                        dc.DrawRectangle(null, new Pen(Brushes.White, 8), new Rect(15, 15, 420, 240));
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "bandera_alemania",
                    Nombre = "Bandera Alemania",
                    Categoria = "Tecnicos",
                    AdmiteColorPersonalizado = false,
                    Generador = (c1, c2) => Renderizar(450, 270, dc =>
                    {
                        // Three horizontal 80 px bands fill y 15–255, followed by the same white
                        // frame.
                        dc.DrawRectangle(Brushes.Black, null, new Rect(15, 15, 420, 80));
                        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(221, 0, 0)), null, new Rect(15, 95, 420, 80));
                        dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(255, 206, 0)), null, new Rect(15, 175, 420, 80));
                        dc.DrawRectangle(null, new Pen(Brushes.White, 8), new Rect(15, 15, 420, 240));
                    })
                },
                new ViniloBibliotecaItem
                {
                    Id = "bandera_japon",
                    Nombre = "Bandera Japón",
                    Categoria = "Tecnicos",
                    AdmiteColorPersonalizado = false,
                    Generador = (c1, c2) => Renderizar(450, 270, dc =>
                    {
                        // White field with a 6 px gray border instead of the white frame, since a
                        // white frame would not show against this field.
                        dc.DrawRectangle(Brushes.White, new Pen(Brushes.Gray, 6), new Rect(15, 15, 420, 240));
                        // The disc of radius 68 sits at 225,135, the exact middle of the 420 × 240
                        // field (15 + 210, 15 + 120).
                        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(188, 0, 45)), null, new Point(225, 135), 68, 68);
                    })
                }
            };
        }

        /// <summary>
        /// Genera una placa de dorsal profesional en bucle de supercoche o GT3,
        /// con el número grande y, opcionalmente, el nombre del piloto/escudería.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource GenerarPlacaDorsal(string numero, string piloto, string estilo, Color colorAcento, Color colorNumero)
        {
            // This overload has no background colour argument and uses white for it, then forwards
            // everything else.
            return GenerarPlacaDorsal(numero, piloto, estilo, Colors.White, colorAcento, colorNumero);
        }

        public static System.Windows.Media.Imaging.BitmapSource GenerarPlacaDorsal(string numero, string piloto, string estilo, Color colorFondo, Color colorAcento, Color colorNumero)
        {
            // A blank number falls back to "47". Otherwise it is trimmed and upper-cased. A null
            // piloto becomes an empty string, which the styles below treat as "no driver name".
            string num = string.IsNullOrWhiteSpace(numero) ? "47" : numero.Trim().ToUpperInvariant();
            string driver = (piloto ?? "").Trim().ToUpperInvariant();

            // Every plate is drawn on a 512 × 512 canvas. Areas a style does not paint stay
            // transparent.
            return Renderizar(512, 512, dc =>
            {
                // Each colour with alpha 0 falls back to a default: white background, a fixed
                // accent and a fixed number colour. Some styles pass the raw colorAcento as the
                // number's contour colour. With a transparent accent, those styles draw no
                // contour, because DibujarTextoCentrado skips contours whose colour has alpha 0.
                var fondo = new SolidColorBrush(colorFondo.A > 0 ? colorFondo : Colors.White);
                var acento = new SolidColorBrush(colorAcento.A > 0 ? colorAcento : Color.FromRgb(239, 68, 68));
                var texto = new SolidColorBrush(colorNumero.A > 0 ? colorNumero : Color.FromRgb(15, 23, 42));
                // sombra is fixed and serves as the dark band and outline colour in most styles,
                // whatever colours were passed in.
                var sombra = new SolidColorBrush(Color.FromRgb(15, 23, 42));

                // The style is matched as an exact, case-sensitive string. Any other value,
                // including null, falls through to the default layout.
                switch (estilo)
                {
                    case "WEC / Hypercar":
                        // Hypercar style: a rounded plate with an accent header, a dark wedge
                        // under the header and a dark footer band for the driver name.
                        dc.DrawRoundedRectangle(fondo, new Pen(sombra, 12), new Rect(22, 46, 468, 420), 20, 20);
                        dc.DrawRectangle(acento, null, new Rect(22, 46, 468, 72));
                        dc.DrawGeometry(sombra, null, Geometry.Parse("M 22,118 L 195,118 L 165,146 L 22,146 Z"));
                        DibujarTextoCentrado(dc, "HYPERCAR", "Impact", 38, Brushes.White, Colors.Black, 2, new Rect(34, 58, 444, 50), true);
                        // Number size is 235 for up to two characters and 185 for three or more.
                        // DibujarTextoCentrado can still shrink it to fit 452 × 232, so "1234" may
                        // end up smaller than 185.
                        DibujarTextoCentrado(dc, num, "Impact", num.Length > 2 ? 185 : 235, texto, Colors.Transparent, 0, new Rect(30, 148, 452, 232), true);
                        dc.DrawRectangle(sombra, null, new Rect(22, 392, 468, 74));
                        // An empty driver name shows a placeholder instead of leaving the footer
                        // band blank.
                        DibujarTextoCentrado(dc, string.IsNullOrEmpty(driver) ? "ENDURANCE CREW" : driver, "Segoe UI", 34, acento, Colors.Transparent, 0, new Rect(30, 405, 452, 48), true);
                        break;

                    case "Resistencia / Endurance":
                        // Endurance style: the accent colour draws the border, a dark header is
                        // followed by a thin 14 px accent stripe, and the number is drawn in a
                        // heavier typeface.
                        dc.DrawRoundedRectangle(fondo, new Pen(acento, 14), new Rect(24, 44, 464, 424), 16, 16);
                        dc.DrawRectangle(sombra, null, new Rect(24, 44, 464, 78));
                        dc.DrawRectangle(acento, null, new Rect(24, 122, 464, 14));
                        DibujarTextoCentrado(dc, "24H ENDURANCE", "Impact", 40, Brushes.White, Colors.Transparent, 0, new Rect(32, 58, 448, 52), true);
                        DibujarTextoCentrado(dc, num, "Arial Black", num.Length > 2 ? 175 : 220, texto, Colors.Transparent, 0, new Rect(32, 145, 448, 228), true);
                        // The driver line is drawn only when a name was given. This style has no
                        // footer band, so nothing is left empty.
                        if (!string.IsNullOrEmpty(driver))
                            DibujarTextoCentrado(dc, driver, "Segoe UI", 34, acento, Colors.Black, 2, new Rect(32, 386, 448, 56), true);
                        break;

                    case "Rally Puerta":
                        // Door rally style: an accent header inset by 5 px inside the outline, and
                        // a dark footer with a placeholder team name.
                        dc.DrawRoundedRectangle(fondo, new Pen(sombra, 10), new Rect(20, 44, 472, 424), 18, 18);
                        dc.DrawRectangle(acento, null, new Rect(25, 49, 462, 92));
                        DibujarTextoCentrado(dc, "FENSAVEX RALLY CHAMPIONSHIP", "Segoe UI", 30, Brushes.White, Colors.Black, 2, new Rect(30, 74, 452, 50), true);
                        DibujarTextoCentrado(dc, num, "Impact", num.Length > 2 ? 185 : 230, texto, Colors.Transparent, 0, new Rect(30, 146, 452, 235), true);
                        dc.DrawRectangle(sombra, null, new Rect(25, 386, 462, 77));
                        DibujarTextoCentrado(dc, string.IsNullOrEmpty(driver) ? "RALLY TEAM" : driver, "Segoe UI", 38, Brushes.White, Colors.Transparent, 0, new Rect(30, 400, 452, 54), true);
                        break;

                    case "WRC Moderno":
                        // Modern rally style: a trapezoid plate whose lower edge is shifted left.
                        // Every text item is in italics (final true argument).
                        dc.DrawGeometry(fondo, new Pen(sombra, 10), Geometry.Parse("M 42,46 L 486,46 L 470,466 L 26,466 Z"));
                        dc.DrawGeometry(acento, null, Geometry.Parse("M 42,46 L 486,46 L 480,132 L 36,132 Z"));
                        DibujarTextoCentrado(dc, "WRC RALLY1", "Impact", 44, Brushes.White, Colors.Black, 2, new Rect(46, 62, 426, 56), true, true);
                        DibujarTextoCentrado(dc, num, "Impact", num.Length > 2 ? 185 : 235, texto, Colors.Transparent, 0, new Rect(36, 144, 440, 230), true, true);
                        // The accent footer is another trapezoid that follows the plate's slanted
                        // lower corners.
                        dc.DrawGeometry(acento, null, Geometry.Parse("M 32,390 L 474,390 L 470,466 L 26,466 Z"));
                        DibujarTextoCentrado(dc, string.IsNullOrEmpty(driver) ? "CO-PILOT / DRIVER" : driver, "Segoe UI", 32, Brushes.White, Colors.Black, 2, new Rect(36, 404, 434, 48), true, true);
                        break;

                    case "Círculo Clásico":
                        // Classic circle: the 22 px accent ring is centred on radius 226 and so
                        // reaches radius 237, inside the 256 half-canvas. A 6 px dark ring sits at
                        // radius 204.
                        dc.DrawEllipse(fondo, new Pen(acento, 22), new Point(256, 256), 226, 226);
                        dc.DrawEllipse(null, new Pen(sombra, 6), new Point(256, 256), 204, 204);
                        DibujarTextoCentrado(dc, num, "Impact", num.Length > 2 ? 190 : 240, texto, Colors.Transparent, 0, new Rect(40, 110, 432, 260), true);
                        if (!string.IsNullOrEmpty(driver))
                            DibujarTextoCentrado(dc, driver, "Segoe UI", 34, acento, Colors.Transparent, 0, new Rect(70, 368, 372, 52), true);
                        break;

                    case "Óvalo / Retro":
                        // Oval: a 234 × 178 ellipse with a dark outline, plus a thinner accent
                        // ellipse inside it.
                        dc.DrawEllipse(fondo, new Pen(sombra, 12), new Point(256, 256), 234, 178);
                        dc.DrawEllipse(null, new Pen(acento, 8), new Point(256, 256), 216, 162);
                        // The number gets a 4 px contour in the raw accent colour and is drawn in
                        // italics.
                        DibujarTextoCentrado(dc, num, "Impact", num.Length > 2 ? 175 : 215, texto, colorAcento, 4, new Rect(50, 128, 412, 205), true, true);
                        if (!string.IsNullOrEmpty(driver))
                            DibujarTextoCentrado(dc, driver, "Segoe UI", 30, sombra, Colors.Transparent, 0, new Rect(80, 336, 352, 44), true);
                        break;

                    case "FIA Blanco Clásico":
                        dc.DrawRectangle(fondo, new Pen(sombra, 12), new Rect(26, 56, 460, 400));
                        dc.DrawRectangle(acento, null, new Rect(26, 56, 460, 76));
                        DibujarTextoCentrado(dc, "GT SERIES", "Impact", 44, Brushes.White, Colors.Transparent, 0, new Rect(30, 68, 452, 54), true);
                        DibujarTextoCentrado(dc, num, "Arial Black", num.Length > 2 ? 175 : 220, texto, Colors.Transparent, 0, new Rect(30, 145, 452, 240), true);
                        if (!string.IsNullOrEmpty(driver))
                            DibujarTextoCentrado(dc, driver, "Segoe UI", 34, sombra, Colors.Transparent, 0, new Rect(30, 392, 452, 50), true);
                        break;

                    case "Neón Nocturno":
                        // Neon style: this background is fixed and ignores colorFondo. The accent
                        // draws the 16 px border.
                        dc.DrawRoundedRectangle(new SolidColorBrush(Color.FromRgb(11, 17, 32)), new Pen(acento, 16), new Rect(24, 46, 464, 420), 26, 26);
                        // A thin accent strip slants upward from left (y 135–155) to right (y
                        // 105–125) under the header text.
                        dc.DrawGeometry(acento, null, Geometry.Parse("M 24,135 L 488,105 L 488,125 L 24,155 Z"));
                        DibujarTextoCentrado(dc, "FENSAVEX ENDURANCE", "Segoe UI", 30, Brushes.White, Colors.Transparent, 0, new Rect(36, 62, 440, 44), true);
                        // The number gets a 6 px contour in the raw accent colour, which gives the
                        // glow effect on the dark background.
                        DibujarTextoCentrado(dc, num, "Impact", num.Length > 2 ? 195 : 245, texto, colorAcento, 6, new Rect(30, 148, 452, 240), true);
                        if (!string.IsNullOrEmpty(driver))
                            DibujarTextoCentrado(dc, driver, "Segoe UI", 36, acento, Colors.Transparent, 0, new Rect(36, 396, 440, 52), true);
                        break;

                    case "Touring / TCR":
                        // Touring style: a vertical 28 px accent strip on the left edge, with the
                        // dark header starting at x 50, just after it.
                        dc.DrawRoundedRectangle(fondo, new Pen(sombra, 10), new Rect(22, 52, 468, 408), 14, 14);
                        dc.DrawRectangle(acento, null, new Rect(22, 52, 28, 408));
                        dc.DrawRectangle(sombra, null, new Rect(50, 52, 440, 68));
                        DibujarTextoCentrado(dc, "TOURING CUP", "Impact", 38, Brushes.White, Colors.Transparent, 0, new Rect(60, 62, 420, 48), true);
                        DibujarTextoCentrado(dc, num, "Impact", num.Length > 2 ? 185 : 230, texto, Colors.Transparent, 0, new Rect(56, 134, 428, 235), true);
                        if (!string.IsNullOrEmpty(driver))
                            DibujarTextoCentrado(dc, driver, "Segoe UI", 34, acento, Colors.Black, 2, new Rect(56, 384, 428, 56), true);
                        break;

                    case "Drift Estilo":
                        // Drift style: a skewed quadrilateral plate with an accent header that
                        // follows its slanted top edge. Every text item is italic.
                        dc.DrawGeometry(fondo, new Pen(acento, 12), Geometry.Parse("M 56,54 L 486,32 L 456,476 L 26,450 Z"));
                        dc.DrawGeometry(acento, null, Geometry.Parse("M 56,54 L 486,32 L 482,118 L 50,140 Z"));
                        DibujarTextoCentrado(dc, "DRIFT SERIES", "Impact", 40, Brushes.White, Colors.Black, 3, new Rect(62, 58, 412, 56), true, true);
                        // The number gets a 5 px contour in the raw accent colour.
                        DibujarTextoCentrado(dc, num, "Impact", num.Length > 2 ? 185 : 235, texto, colorAcento, 5, new Rect(46, 148, 420, 232), true, true);
                        if (!string.IsNullOrEmpty(driver))
                            DibujarTextoCentrado(dc, driver, "Segoe UI", 34, sombra, Colors.Transparent, 0, new Rect(44, 394, 416, 52), true, true);
                        break;

                    case "Solo Número (Sin Placa)":
                        // No plate is drawn, only the number and the driver. The 14 px contour (a
                        // 28 px pen) keeps the number readable directly on the body paint.
                        DibujarTextoCentrado(dc, num, "Impact", num.Length > 2 ? 235 : 300, texto, colorAcento, 14, new Rect(10, 60, 492, 340), true);
                        if (!string.IsNullOrEmpty(driver))
                            DibujarTextoCentrado(dc, driver, "Impact", 52, acento, Colors.Black, 6, new Rect(10, 405, 492, 76), true);
                        break;

                    default: // GT3 / Supercoche
                        // Default (GT3) plate: a rounded rectangle with 22 px corners.
                        dc.DrawRoundedRectangle(fondo, new Pen(sombra, 12), new Rect(24, 42, 464, 428), 22, 22);
                        // The dark header path uses quadratic curves with 22 px control offsets to
                        // match the plate's rounded top corners.
                        dc.DrawGeometry(sombra, null, Geometry.Parse("M 24,64 Q 24,42 46,42 L 466,42 Q 488,42 488,64 L 488,136 L 24,136 Z"));
                        // The accent wedge covers the right part of the header. Its left edge
                        // slants from x 310 at the top to 265 at the bottom.
                        dc.DrawGeometry(acento, null, Geometry.Parse("M 310,42 L 466,42 Q 488,42 488,64 L 488,136 L 265,136 Z"));
                        // The left and right labels are fitted into separate boxes over the dark
                        // and accent parts of the header.
                        DibujarTextoCentrado(dc, "FENSAVEX GT3", "Impact", 46, Brushes.White, Colors.Transparent, 0, new Rect(40, 62, 240, 58), true);
                        DibujarTextoCentrado(dc, "PRO", "Impact", 44, Brushes.White, Colors.Transparent, 0, new Rect(310, 62, 160, 58), true);
                        DibujarTextoCentrado(dc, num, "Impact", num.Length > 2 ? 190 : 240, texto, Colors.Transparent, 0, new Rect(30, 148, 452, 235), true);
                        dc.DrawRectangle(acento, null, new Rect(30, 396, 452, 62));
                        DibujarTextoCentrado(dc, string.IsNullOrEmpty(driver) ? "FENSAVEX RACING TEAM" : driver, "Segoe UI", 34, Brushes.White, Colors.Black, 2, new Rect(34, 404, 444, 48), true);
                        break;
                }
            });
        }

        /// <summary>
        /// Genera un logo de texto con la fuente Impact por defecto, con soporte para
        /// negrita, cursiva y contorno ajustable.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource GenerarTextoVinilo(string texto, string familiaFuente, Color colorRelleno, Color colorBorde, double grosorBorde, bool negrita = true, bool cursiva = false)
        {
            // Blank or whitespace-only text is replaced with a default so that a bitmap is still
            // produced.
            if (string.IsNullOrWhiteSpace(texto)) texto = "FENSAVEX RACING";

            // A blank font name falls back to a default family. Bold is on and italic off by
            // default.
            var typeface = new Typeface(new FontFamily(string.IsNullOrWhiteSpace(familiaFuente) ? "Impact" : familiaFuente), cursiva ? FontStyles.Italic : FontStyles.Normal, negrita ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            // The text is laid out once at a fixed size of 140. The canvas is then sized from the
            // resulting outline, so longer text gives a wider bitmap rather than smaller letters.
            var ft = new FormattedText(texto, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, 140, new SolidColorBrush(colorRelleno), 1.0);
            // The outline is built at the origin, but its bounds can start at positive X and Y
            // offsets. The translate below removes those offsets so the glyphs sit exactly inside
            // the margin.
            Geometry geo = ft.BuildGeometry(new Point(0, 0));
            Rect bounds = geo.Bounds;
            // If the outline is empty or at most one pixel in either direction, a blank 256 × 128
            // canvas is returned instead of an unusably small bitmap.
            if (bounds.IsEmpty || bounds.Width <= 1 || bounds.Height <= 1)
                return Renderizar(256, 128, dc => { });

            // Margen en el lienzo de exportación para que el grosor de borde no se recorte
            double margen = Math.Max(14, grosorBorde * 2.0 + 12);
            // The margin leaves room for the contour. For a contour of 4 it is max(14, 4·2 + 12) =
            // 20 px per side, so 600 × 110 bounds give a 640 × 150 canvas. Width is clamped to
            // 32–2048 px and height to 32–1024 px.
            int anchoLienzo = (int)Math.Clamp(Math.Ceiling(bounds.Width + margen * 2.0), 32, 2048);
            int altoLienzo = (int)Math.Clamp(Math.Ceiling(bounds.Height + margen * 2.0), 32, 1024);

            return Renderizar(anchoLienzo, altoLienzo, dc =>
            {
                // The translation puts the top-left of the outline bounds at (margen, margen),
                // which centres the text in the padded canvas.
                dc.PushTransform(new TranslateTransform(margen - bounds.X, margen - bounds.Y));
                // The contour is drawn only when it is thicker than half a pixel and its colour is
                // visible.
                if (grosorBorde > 0.5 && colorBorde.A > 0)
                {
                    // The pen is twice the requested thickness because it is centred on the glyph
                    // edge. The fill drawn next covers the inner half, leaving grosorBorde visible
                    // outside. Round joins and caps avoid spikes at sharp glyph corners.
                    Pen penBorde = new Pen(new SolidColorBrush(colorBorde), grosorBorde * 2.0)
                    {
                        LineJoin = PenLineJoin.Round,
                        StartLineCap = PenLineCap.Round,
                        EndLineCap = PenLineCap.Round
                    };
                    dc.DrawGeometry(null, penBorde, geo);
                }
                // The fill is drawn after the contour so that it covers the inner half of the
                // stroke.
                dc.DrawGeometry(new SolidColorBrush(colorRelleno), null, geo);
                // Pops the translation so the push/pop pair balances inside this lambda.
                dc.Pop();
            });
        }

        /// <summary>
        /// Genera un skin 100% aleatorio: un color de carrocería escogido por el usuario, una forma
        /// geométrica (si procede) y un número elegido de logos. Se devuelve como un único lienzo PNG
        /// sin recorte, principalmente para previsualizar o usar aisladamente.
        /// </summary>
        public static System.Windows.Media.Imaging.BitmapSource GenerarSkinAleatoria(
            int ancho, int alto, Color colorBase, Color colorSecundario1, Color colorSecundario2,
            bool incluirForma,
            IList<ViniloPersonalGuardado> logosMarcados, Random rng)
        {
            // A null rng gets a new unseeded Random. Pass a seeded instance to reproduce a layout.
            if (rng == null) rng = new Random();
            // Both sides are clamped to 256–4096 px, whatever the caller asks for.
            int w = Math.Clamp(ancho, 256, 4096);
            int h = Math.Clamp(alto, 256, 4096);

            // Candidate shapes are the "Formas" items that accept custom colours, which excludes
            // the carbon weave with its fixed palette. The catalogue is rebuilt on every call.
            var formasDisponibles = ObtenerCatalogo()
                .Where(x => x.Categoria == "Formas" && x.AdmiteColorPersonalizado)
                .ToList();
            // One shape is picked uniformly at random. None is picked when incluirForma is false
            // or no candidate exists.
            ViniloBibliotecaItem formaElegida = incluirForma && formasDisponibles.Count > 0
                ? formasDisponibles[rng.Next(formasDisponibles.Count)]
                : null;

            return Renderizar(w, h, dc =>
            {
                // The base colour fills the whole canvas, so the result is opaque whenever
                // colorBase is.
                dc.DrawRectangle(new SolidColorBrush(colorBase), null, new Rect(0, 0, w, h));

                if (formaElegida != null)
                {
                    // The shape is rendered with the two secondary colours at its own catalogue
                    // size, then scaled into the random rectangle below.
                    System.Windows.Media.Imaging.BitmapSource bmpForma = formaElegida.CrearImagen(colorSecundario1, colorSecundario2);
                    if (bmpForma != null)
                    {
                        // Width is 45–80 % of the canvas and height, drawn independently, is 20–45
                        // %, so the shape is usually stretched unevenly. With w = 1024 and escala
                        // = 0.6, fw is 614.4 px.
                        double escala = 0.45 + rng.NextDouble() * 0.35;
                        double fw = w * escala;
                        double fh = h * (0.20 + rng.NextDouble() * 0.25);
                        // The origin is drawn from the room that remains, so the unrotated
                        // rectangle starts inside the canvas. Math.Max(1, …) keeps the range
                        // positive when the shape fills a side.
                        double fx = rng.NextDouble() * Math.Max(1, w - fw);
                        double fy = rng.NextDouble() * Math.Max(1, h - fh);
                        // The rotation lies between −18° and +18° and turns about the shape's own
                        // centre. The Pop below restores the unrotated context for the logos.
                        double ang = (rng.NextDouble() - 0.5) * 36.0;
                        dc.PushTransform(new RotateTransform(ang, fx + fw / 2, fy + fh / 2));
                        dc.DrawImage(bmpForma, new Rect(fx, fy, fw, fh));
                        dc.Pop();
                    }
                }

                if (logosMarcados != null && logosMarcados.Count > 0)
                {
                    int idx = 0;
                    foreach (ViniloPersonalGuardado logo in logosMarcados)
                    {
                        if (logo?.Miniatura == null) continue;
                        // The logo width is max(90, 14–22 % of w), capped at 24 % of w. With w =
                        // 1024 that gives 143–225 px, under the 245.8 cap. With w = 256 the 90 px
                        // floor is capped down to 61.4 px.
                        double tamanoLogo = Math.Min(w * 0.24, Math.Max(90, w * (0.14 + rng.NextDouble() * 0.08)));
                        // The height follows the thumbnail's aspect ratio. Math.Max(1, …) avoids
                        // dividing by a zero width.
                        double ratio = (double)logo.Miniatura.PixelHeight / Math.Max(1, logo.Miniatura.PixelWidth);
                        double hLogo = tamanoLogo * ratio;
                        // The logo index spreads positions: idx·0.37 (or 0.29 vertically) plus a
                        // random jitter, wrapped modulo 0.65 and shifted by 0.12 or 0.15.
                        // Horizontal fractions land in 0.12–0.77 of the width, so successive logos
                        // fall in different places.
                        double lx = (0.12 + ((idx * 0.37) + rng.NextDouble() * 0.18) % 0.65) * w;
                        double ly = (0.15 + ((idx * 0.29) + rng.NextDouble() * 0.20) % 0.65) * h;
                        // The clamps keep each logo 12 px from the edges. Math.Max(12, …) keeps
                        // the upper bound at least equal to the lower one when the logo is larger
                        // than the canvas minus its margins.
                        lx = Math.Clamp(lx, 12, Math.Max(12, w - tamanoLogo - 12));
                        ly = Math.Clamp(ly, 12, Math.Max(12, h - hLogo - 12));
                        dc.DrawImage(logo.Miniatura, new Rect(lx, ly, tamanoLogo, hLogo));
                        // The index advances only for logos actually drawn, so entries with no
                        // thumbnail do not leave gaps in the spread.
                        idx++;
                    }
                }
            });
        }

        /// <summary>
        /// Recorta del PNG los márgenes transparentes sobrantes que suelen traer los logos
        /// extraídos de PDF/imágenes, para que el logo ocupe realmente su placa al estamparse.
        /// </summary>
        private static System.Windows.Media.Imaging.BitmapSource RecortarBordesTransparentes(System.Windows.Media.Imaging.BitmapSource origen)
        {
            // Null images and images under 4 px on either side are returned as they are.
            if (origen == null || origen.PixelWidth < 4 || origen.PixelHeight < 4) return origen;
            try
            {
                // Converting to Bgra32 guarantees four bytes per pixel with alpha in the fourth
                // byte, which the scan below relies on.
                var convertida = origen.Format == PixelFormats.Bgra32
                    ? origen
                    : new FormatConvertedBitmap(origen, PixelFormats.Bgra32, null, 0);

                int w = convertida.PixelWidth;
                int h = convertida.PixelHeight;
                // The row stride is exactly w·4, so the buffer is a tightly packed h·stride block
                // and pixel (x, y) starts at y·stride + x·4.
                int stride = w * 4;
                byte[] pix = new byte[h * stride];
                convertida.CopyPixels(pix, stride, 0);

                // The minimums start at the far edge and the maximums at −1, so the first pixel
                // that counts sets all four bounds.
                int minX = w, minY = h, maxX = -1, maxY = -1;
                for (int y = 0; y < h; y++)
                {
                    int fila = y * stride;
                    for (int x = 0; x < w; x++)
                    {
                        // An alpha above 20 of 255 counts as artwork. Faint halos and
                        // anti-aliasing noise around logos do not widen the crop.
                        if (pix[fila + x * 4 + 3] > 20) // alpha significativo
                        {
                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                            if (y < minY) minY = y;
                            if (y > maxY) maxY = y;
                        }
                    }
                }

                // If nothing passes the threshold, maxX stays −1 and the image is returned
                // unchanged.
                if (maxX <= minX || maxY <= minY) return origen; // imagen completamente transparente
                // The 2 px margin is clamped to the image bounds, so content touching an edge is
                // not shifted.
                const int margen = 2; // pequeño respiro alrededor del arte real
                minX = Math.Max(0, minX - margen);
                minY = Math.Max(0, minY - margen);
                maxX = Math.Min(w - 1, maxX + margen);
                maxY = Math.Min(h - 1, maxY + margen);

                // The bounds are inclusive, hence the + 1. Content at x 10–89 in a 100 px image
                // becomes 8–91 after the margin, so cropW is 84.
                int cropW = maxX - minX + 1;
                int cropH = maxY - minY + 1;
                // If the crop would remove no more than 4 px in both directions, the original is
                // kept and no new bitmap is created.
                if (cropW >= w - 4 && cropH >= h - 4) return origen; // ya está ajustado

                // Cropping is applied to the converted source, so the result is always Bgra32.
                // Freezing makes it immutable and usable from other threads.
                var recortada = new CroppedBitmap(convertida, new Int32Rect(minX, minY, cropW, cropH));
                recortada.Freeze();
                return recortada;
            }
            catch { return origen; }
        }

        /// <summary>
        /// Describes one placed layer without rendering it. X and Y are the top-left corner in the
        /// same coordinate space as the zone centres, before rotation. Rotacion and VoltearH come
        /// either from the zone or from the axes computed for a shape.
        /// </summary>
        public class CapaAleatoriaGenerada
        {
            public string Nombre { get; set; }
            public System.Windows.Media.Imaging.BitmapSource Imagen { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double Ancho { get; set; }
            public double Alto { get; set; }
            public double Rotacion { get; set; }
            public bool VoltearH { get; set; }
        }

        /// <summary>
        /// Genera un vinilo aleatorio respetando la geometría UV *real* extraída del coche,
        /// coloca las formas sobre capó, techo, trasera o flancos y estampa uno o varios logos
        /// marcados tras recortar sus márgenes transparentes.
        /// </summary>
        /// <param name="esquemaIndex">Alterna la decoración por coche entre varios patrones
        /// (capó, techo, trasera, flancos, puertas, aletas, frontal).</param>
        public static List<CapaAleatoriaGenerada> GenerarCapasSkinAleatoria(
            double tamanoLienzo,
            EditorSkinsKN5.MapaZonasCoche zonas,
            Color colorSecundario1,
            Color colorSecundario2,
            IList<ViniloBibliotecaItem> formasElegidas,
            IList<ViniloPersonalGuardado> logosMarcados,
            int esquemaIndex,
            Random rng)
        {
            // With no zone map or an empty one, nothing is placed and an empty list is returned.
            var resultado = new List<CapaAleatoriaGenerada>();
            if (zonas == null || zonas.Zonas.Count == 0) return resultado;
            // A null rng gets a new unseeded Random, used below only to shuffle the logos.
            if (rng == null) rng = new Random();

            // The layout scheme is reduced to 0–5. Math.Abs keeps negative indexes in range, so −7
            // gives scheme 1.
            int esquema = Math.Abs(esquemaIndex) % 6;

            // Zonas UV extraídas del coche con su rotación/orientación intacta.
            var zCapo = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.Capo);
            var zTecho = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.Techo);
            var zFrontal = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.Frontal);
            var zTrasera = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.Trasera);
            var zLatIzq = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.LateralIzq);
            var zLatDer = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.LateralDer);
            // Door zones fall back to the whole side zone when the car has no separate door zone.
            // Logo layouts therefore still find a side panel.
            var zPuertaIzq = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.PuertaIzq) ?? zLatIzq;
            var zPuertaDer = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.PuertaDer) ?? zLatDer;
            var zAletaIzq = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.AletaDelIzq);
            var zAletaDer = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.AletaDelDer);
            var zAletaTrasIzq = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.AletaTrasIzq);
            var zAletaTrasDer = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.AletaTrasDer);

            // ── 1) Formas geométricas elegidas: franja / consola / dispersas
            if (formasElegidas != null && formasElegidas.Count > 0)
            {
                // Ids are compared case-insensitively. These shapes are laid along the car's
                // centre line or its flanks; every other shape goes to the flanks.
                var formasFranjaCentral = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    "franja_doble", "franja_asimetrica", "flecha_techo", "marco_capo"
                };
                // Schemes 2 and 4 swap the secondary colours, so neighbouring cars that cycle
                // through schemes get inverted stripe colours.
                bool secundario1PreferidoParaCentro = (esquema == 2 || esquema == 4);
                Color colorFranjaCentral = secundario1PreferidoParaCentro ? colorSecundario2 : colorSecundario1;
                Color colorFlancosYFibra = secundario1PreferidoParaCentro ? colorSecundario1 : colorSecundario2;

                foreach (ViniloBibliotecaItem forma in formasElegidas)
                {
                    if (forma == null) continue;
                    // Each shape is rendered once with the chosen colours, and that same bitmap is
                    // reused for every zone it is placed on.
                    System.Windows.Media.Imaging.BitmapSource bmpForma = forma.CrearImagen(colorFranjaCentral, colorFlancosYFibra);
                    if (bmpForma == null) continue;

                    if (formasFranjaCentral.Contains(forma.Id))
                    {
                        // Franja de carrocería estilo GT3: capó + techo + trasera o flancos laterales.
                        switch (esquema)
                        {
                            case 0: // Capó + techo + trasera
                                // Arguments: 0.34 m wide, 104 % of the zone length, no offsets, no
                                // mirroring, no 90° turn, stretched. Letting the stripe run 4 %
                                // past the zone helps it meet the stripe on the next panel.
                                TomarAjustarForma(zCapo, bmpForma, forma.Nombre + " [Capó]", 0.34, 1.04, 0, 0, false, false, true);
                                TomarAjustarForma(zTecho, bmpForma, forma.Nombre + " [Techo]", 0.34, 1.04, 0, 0, false, false, true);
                                TomarAjustarForma(zTrasera, bmpForma, forma.Nombre + " [Trasera]", 0.32, 1.0, 0, 0, false, false, true);
                                break;
                            case 1: // Dispersas a los flancos
                                // rotar90 swaps the axes so the stripe runs along the side panel.
                                // The right side passes espejoSim, which mirrors it so both flanks
                                // read the same way from outside. offDFrac 0.20 moves the stripe
                                // down by 20 % of the zone height.
                                TomarAjustarForma(zLatIzq, bmpForma, forma.Nombre + " [Lat. Izq]", 0.24, 0.96, 0.0, 0.20, false, true, true);
                                TomarAjustarForma(zLatDer, bmpForma, forma.Nombre + " [Lat. Der]", 0.24, 0.96, 0.0, 0.20, true, true, true);
                                break;
                            case 2: // Capó + techo desplazados
                                // offRFrac 0.16 shifts the stripe 16 % of the zone width along the
                                // zone's right direction, putting it off-centre. Scheme 4 shifts
                                // it the other way with −0.18.
                                TomarAjustarForma(zCapo, bmpForma, forma.Nombre + " [Capó]", 0.26, 1.04, 0.16, 0, false, false, true);
                                TomarAjustarForma(zTecho, bmpForma, forma.Nombre + " [Techo]", 0.26, 1.04, 0.16, 0, false, false, true);
                                break;
                            case 3: // Capó + flancos
                                TomarAjustarForma(zCapo, bmpForma, forma.Nombre + " [Capó]", 0.42, 1.04, 0, 0, false, false, true);
                                // Flank stripes in this scheme are thinner (0.16 m) and sit lower
                                // (offDFrac 0.28) than in scheme 1.
                                TomarAjustarForma(zLatIzq, bmpForma, forma.Nombre + " [Lat. Izq]", 0.16, 0.94, 0.0, 0.28, false, true, true);
                                TomarAjustarForma(zLatDer, bmpForma, forma.Nombre + " [Lat. Der]", 0.16, 0.94, 0.0, 0.28, true, true, true);
                                break;
                            case 4: // Capó + techo desplazados al otro lado
                                TomarAjustarForma(zCapo, bmpForma, forma.Nombre + " [Capó]", 0.24, 1.04, -0.18, 0, false, false, true);
                                TomarAjustarForma(zTecho, bmpForma, forma.Nombre + " [Techo]", 0.24, 1.04, -0.18, 0, false, false, true);
                                break;
                            default: // 5: Capó + techo + flancos
                                TomarAjustarForma(zCapo, bmpForma, forma.Nombre + " [Capó]", 0.30, 1.04, 0, 0, false, false, true);
                                TomarAjustarForma(zTecho, bmpForma, forma.Nombre + " [Techo]", 0.30, 1.04, 0, 0, false, false, true);
                                TomarAjustarForma(zLatIzq, bmpForma, forma.Nombre + " [Lat. Izq]", 0.18, 0.95, 0.0, 0.24, false, true, true);
                                TomarAjustarForma(zLatDer, bmpForma, forma.Nombre + " [Lat. Der]", 0.18, 0.95, 0.0, 0.24, true, true, true);
                                break;
                        }
                    }
                    else
                    {
                        // Otras formas (triángulos, hexágonos, bloques, fibra, degradados): por los
                        // flancos y, en algunos esquemas, también en el capó.
                        double offR = (esquema % 3) switch
                        {
                            0 => 0.1,
                            1 => 0.22,
                            _ => -0.02
                        };
                        // offR is a down offset here, not a right one: 0.1 for schemes 0 and 3,
                        // 0.22 for 1 and 4, −0.02 for 2 and 5. Even schemes use a 0.36 m height
                        // cap and odd ones 0.46 m.
                        double altoMetros = esquema % 2 == 0 ? 0.36 : 0.46;

                        // estirar is false, so the shape keeps its aspect ratio. Its length is 88
                        // % of the zone width, reduced if the height would exceed the metre cap.
                        TomarAjustarForma(zLatIzq, bmpForma, forma.Nombre + " [Lat. Izq]", altoMetros, 0.88, 0, offR, false, false, false);
                        TomarAjustarForma(zLatDer, bmpForma, forma.Nombre + " [Lat. Der]", altoMetros, 0.88, 0, offR, true, false, false);

                        // Only odd schemes also put the shape on the hood. Scheme 1 moves it down
                        // by 0.16 of the zone height and schemes 3 and 5 move it up by 0.14.
                        if (esquema == 1 || esquema == 3 || esquema == 5)
                        {
                            TomarAjustarForma(zCapo, bmpForma, forma.Nombre + " [Capó]", 0.34, 0.74, 0, esquema == 1 ? 0.16 : -0.14, false, false, false);
                        }
                    }
                }
            }

            // ── 2) Logos marcados estampados con cuidado: recorte de márgenes transparentes,
            // geometría real de la zona detectada en el .kn5 (sin cubrir todo el coche) y,
            // si hay varios, repartidos entre distintas zonas según el esquema del coche.
            if (logosMarcados != null && logosMarcados.Count > 0)
            {
                // Logos without a thumbnail are dropped and the others are cropped. OrderBy with a
                // random key shuffles them, so the same scheme can still vary in which logo goes
                // where.
                var logosLimpios = logosMarcados
                    .Where(l => l?.Miniatura != null)
                    .Select(l => (l.Nombre, Recortado: RecortarBordesTransparentes(l.Miniatura)))
                    .OrderBy(_ => rng.Next())
                    .ToList();
                // Returning here keeps any shape layers already added, since resultado is shared.
                if (logosLimpios.Count == 0) return resultado;

                // The indexes wrap modulo the count. With one logo all four slots hold it; with
                // two, slot 3 repeats slot 1 and slot 4 repeats slot 2.
                var (nombre1, img1) = logosLimpios[0 % logosLimpios.Count];
                var (nombre2, img2) = logosLimpios[1 % logosLimpios.Count];
                var (nombre3, img3) = logosLimpios[2 % logosLimpios.Count];
                var (nombre4, img4) = logosLimpios[3 % logosLimpios.Count];

                switch (esquema)
                {
                    case 0: // Capó + puertas + aletas traseras + techo + trasera
                        // Arguments: at most 0.64 × 0.34 m, no sideways shift, pushed down by 0.15
                        // of the remaining room in the zone.
                        TomarAjustarZona(zCapo, img1, nombre1 + " [Capó]", 0.64, 0.34, 0, 0.15);
                        TomarAjustarPareja(zPuertaIzq, zPuertaDer, img1, nombre1, "Puerta", 0.62, 0.32, 0.0, 0.0);
                        // Rear-quarter logos are capped at 0.34 × 0.18 m and use the same size on
                        // both sides.
                        TomarAjustarPareja(zAletaTrasIzq, zAletaTrasDer, img2, nombre2, "Aleta Tras.", 0.34, 0.18);
                        TomarAjustarZona(zTecho, img3, nombre3 + " [Techo]", 0.56, 0.30);
                        TomarAjustarZona(zTrasera, img4, nombre4 + " [Trasera]", 0.36, 0.16);
                        break;
                    case 1: // Capó + techo + puertas + faldones + aletas delanteras
                        TomarAjustarZona(zCapo, img1, nombre1 + " [Capó]", 0.68, 0.36, 0.0, -0.15);
                        TomarAjustarZona(zTecho, img1, nombre1 + " [Techo]", 0.62, 0.34);
                        TomarAjustarPareja(zPuertaIzq, zPuertaDer, img2, nombre2, "Puerta", 0.58, 0.28, 0.0, -0.35);
                        // Skirt logos are added only with at least three logos; with fewer, slot 3
                        // would just repeat slot 1 on the doors.
                        if (logosLimpios.Count >= 3)
                            TomarAjustarPareja(zPuertaIzq, zPuertaDer, img3, nombre3, "Faldón", 0.44, 0.16, 0.0, 0.75);
                        TomarAjustarPareja(zAletaIzq, zAletaDer, img4, nombre4, "Aleta Del.", 0.3, 0.16);
                        break;
                    case 2: // Consola puertas (2 logos) + capó centro + aletas delantera y trasera + frontal
                        TomarAjustarPareja(zPuertaIzq, zPuertaDer, img1, nombre1, "Puerta", 0.66, 0.34, 0.0, 0.1);
                        TomarAjustarZona(zCapo, img2, nombre2 + " [Capó]", 0.6, 0.32, 0.0, -0.3);
                        TomarAjustarPareja(zAletaIzq, zAletaDer, img3, nombre3, "Aleta Del.", 0.32, 0.16);
                        TomarAjustarPareja(zAletaTrasIzq, zAletaTrasDer, img4, nombre4, "Aleta Tras.", 0.34, 0.18);
                        // The front zone repeats the first logo at a small 0.3 × 0.12 m size, like
                        // a sponsor echo.
                        TomarAjustarZona(zFrontal, img1, nombre1 + " [Frontal]", 0.3, 0.12);
                        break;
                    case 3: // Capó + consola puertas centradas + firma trasera (+ firma delantera)
                        TomarAjustarZona(zCapo, img1, nombre1 + " [Capó]", 0.58, 0.30, 0.0, 0.25);
                        TomarAjustarPareja(zPuertaIzq, zPuertaDer, img1, nombre1, "Puerta", 0.6, 0.30);
                        TomarAjustarZona(zTrasera, img2, nombre2 + " [Trasera]", 0.34, 0.16);
                        // With only one logo the fender pair is skipped, so the rear signature is
                        // the only repeat of slot 2.
                        if (logosLimpios.Count >= 2) TomarAjustarPareja(zAletaIzq, zAletaDer, img2, nombre2, "Aleta Del.", 0.28, 0.15);
                        break;
                    case 4: // Puertas + capó + techo + aletas traseras
                        TomarAjustarPareja(zPuertaIzq, zPuertaDer, img2, nombre2, "Puerta", 0.64, 0.32, 0.0, -0.15);
                        TomarAjustarZona(zCapo, img1, nombre1 + " [Capó]", 0.54, 0.28, 0.0, 0.20);
                        TomarAjustarZona(zTecho, img4, nombre4 + " [Techo]", 0.54, 0.28);
                        TomarAjustarPareja(zAletaTrasIzq, zAletaTrasDer, img3, nombre3, "Aleta Tras.", 0.36, 0.18);
                        break;
                    default: // 5: Capó + puertas + techo + aletas + frontal + trasera
                        TomarAjustarZona(zCapo, img1, nombre1 + " [Capó]", 0.62, 0.32);
                        TomarAjustarPareja(zPuertaIzq, zPuertaDer, img1, nombre1, "Puerta", 0.62, 0.32);
                        TomarAjustarZona(zTecho, img2, nombre2 + " [Techo]", 0.52, 0.28);
                        TomarAjustarPareja(zAletaIzq, zAletaDer, img3, nombre3, "Aleta Del.", 0.3, 0.16);
                        TomarAjustarPareja(zAletaTrasIzq, zAletaTrasDer, img4, nombre4, "Aleta Tras.", 0.34, 0.18);
                        TomarAjustarZona(zFrontal, img2, nombre2 + " [Frontal]", 0.28, 0.12);
                        TomarAjustarZona(zTrasera, img3, nombre3 + " [Trasera]", 0.34, 0.16);
                        break;
                }
            }
            return resultado;

            // Añade un logo ya ajustado a la geometría de la zona UV concreta.
            void TomarAjustarZona(
                EditorSkinsKN5.ZonaUVDetectada z,
                System.Windows.Media.Imaging.BitmapSource img,
                string nombre,
                double maxMetrosW,
                double maxMetrosH,
                double offRFrac = 0.0,
                double offDFrac = 0.0,
                double limitePxW = double.MaxValue,
                double limitePxH = double.MaxValue)
            {
                // Zones smaller than 42 × 26 px are skipped. A logo placed there would be too
                // small to read.
                if (z == null || img == null || z.AnchoUV < 42 || z.AltoUV < 26) return;

                // The usable box is 86 % of the zone, further limited by the caps that
                // TomarAjustarPareja passes so both sides match.
                double acotadoBRaw = Math.Min(z.AnchoUV * 0.86, limitePxW);
                double acotadoARaw = Math.Min(z.AltoUV * 0.86, limitePxH);
                // Stops early when the usable box is smaller than 34 × 20 px.
                if (acotadoBRaw < 34 || acotadoARaw < 20) return;

                // Metre caps become pixels through the zone's pixels per metre. With PxPerMeter
                // 400 and a 500 × 300 zone, the box is 430 × 258 and 0.64 × 0.34 m gives 256 × 136
                // px.
                double anchoPx = Math.Min(acotadoBRaw, maxMetrosW * z.PxPerMeter);
                double altoPx = Math.Min(acotadoARaw, maxMetrosH * z.PxPerMeter);
                double ratio = (double)img.PixelHeight / Math.Max(1, img.PixelWidth);

                double wFinal = anchoPx;
                double hFinal = wFinal * ratio;
                // The logo is first fitted to the width. In the example, a ratio of 0.5 gives 256
                // × 128, which fits under 136. A taller logo is bound by height instead, and its
                // width follows from the ratio; Math.Max(0.05, …) limits how large that division
                // can make the width.
                if (hFinal > altoPx)
                {
                    hFinal = altoPx;
                    wFinal = hFinal / Math.Max(0.05, ratio);
                }
                // Logos that end up under 28 × 18 px are dropped instead of producing an
                // unreadable speck.
                if (wFinal < 28 || hFinal < 18) return;

                // Offsets move the logo by a fraction of 45 % of the room left over. In the
                // example, (258 − 128)·0.45 = 58.5 px of vertical slack, so offDFrac 0.15 moves it
                // 8.8 px down.
                double slackW = Math.Max(0, (acotadoBRaw - wFinal) * 0.45);
                double slackH = Math.Max(0, (acotadoARaw - hFinal) * 0.45);
                double desplazamientoR = Math.Clamp(offRFrac, -1.0, 1.0) * slackW;
                double desplazamientoD = Math.Clamp(offDFrac, -1.0, 1.0) * slackH;

                // The shift is applied along the zone's right and down vectors, not the canvas
                // axes, so it follows the zone's rotation in the UV layout.
                double cx = z.CentroX + desplazamientoR * z.DirRightX + desplazamientoD * z.DirDownX;
                double cy = z.CentroY + desplazamientoR * z.DirRightY + desplazamientoD * z.DirDownY;

                // X and Y are the top-left corner computed from the centre. Rotation and mirroring
                // are taken from the zone, so the consumer turns the logo to match the panel.
                resultado.Add(new CapaAleatoriaGenerada
                {
                    Nombre = nombre,
                    Imagen = img,
                    X = cx - wFinal / 2,
                    Y = cy - hFinal / 2,
                    Ancho = wFinal,
                    Alto = hFinal,
                    Rotacion = z.Rotacion,
                    VoltearH = z.VoltearH
                });
            }

            // Reparte un logo colocándolo con espejo simétrico (izquierda y derecha).
            void TomarAjustarPareja(
                EditorSkinsKN5.ZonaUVDetectada zIzq,
                EditorSkinsKN5.ZonaUVDetectada zDer,
                System.Windows.Media.Imaging.BitmapSource img,
                string nombreBase,
                string sufijo,
                double maxMetrosW,
                double maxMetrosH,
                double offR = 0.0,
                double offD = 0.0)
            {
                // Both sides must exist; otherwise neither is placed, which avoids a lopsided
                // livery.
                if (zIzq == null || zDer == null || img == null) return;
                // The caps come from the smaller of the two zones, so the left and right logos get
                // the same size even when the UV islands differ.
                double acotadoB = Math.Min(zIzq.AnchoUV, zDer.AnchoUV) * 0.86;
                double acotadoA = Math.Min(zIzq.AltoUV, zDer.AltoUV) * 0.86;
                TomarAjustarZona(zIzq, img, nombreBase + $" [{sufijo} Izq]", maxMetrosW, maxMetrosH, offR, offD, acotadoB, acotadoA);
                // The right side negates the sideways offset, so a shift toward the front on one
                // side mirrors correctly on the other.
                TomarAjustarZona(zDer, img, nombreBase + $" [{sufijo} Der]", maxMetrosW, maxMetrosH, -offR, offD, acotadoB, acotadoA);
            }

            // Coloca una forma sobre la zona completa, estirada a lo largo o conservando su proporción.
            void TomarAjustarForma(
                EditorSkinsKN5.ZonaUVDetectada z,
                System.Windows.Media.Imaging.BitmapSource bmp,
                string nombre,
                double anchoMetros,
                double fracLargo,
                double offRFrac = 0.0,
                double offDFrac = 0.0,
                bool espejoSim = false,
                bool rotar90 = false,
                bool estirar = true)
            {
                // Shapes use the zone's total extent (TotalAnchoUV, TotalAltoUV and the total
                // centre) rather than the trimmed logo box. Zones under 40 px on either side are
                // skipped.
                if (z == null || bmp == null || z.TotalAnchoUV < 40 || z.TotalAltoUV < 40) return;

                // Mirroring negates the right vector, which flips the shape across the zone's
                // vertical axis.
                double rightX = espejoSim ? -z.DirRightX : z.DirRightX;
                double rightY = espejoSim ? -z.DirRightY : z.DirRightY;
                double downX = z.DirDownX;
                double downY = z.DirDownY;
                // A 90° turn makes the old down vector the new right and the negated old right the
                // new down. Long shapes then run along the panel's length.
                if (rotar90)
                {
                    double tmpX = rightX;
                    double tmpY = rightY;
                    rightX = downX;
                    rightY = downY;
                    downX = -tmpX;
                    downY = -tmpY;
                }
                // The rotation angle and horizontal flip are derived from the adjusted axes, so
                // the stored layer matches any mirroring and 90° turn applied above.
                EditorSkinsKN5.CalcularTransformacion(rightX, rightY, downX, downY, out double rotacion, out bool voltear);

                double anchoPx, altoPx;
                // When stretched, the width comes from metres, clamped between 45 px and 68 % of
                // the zone width (62 % of its height when turned). The length is fracLargo of the
                // perpendicular side. With PxPerMeter 400 and a 600 × 900 zone, 0.34 m gives 136
                // px wide and 1.04·900 = 936 px long.
                if (estirar)
                {
                    if (rotar90)
                    {
                        anchoPx = Math.Clamp(anchoMetros * z.PxPerMeter, 45, Math.Max(45, z.TotalAltoUV * 0.62));
                        altoPx = z.TotalAnchoUV * fracLargo;
                    }
                    else
                    {
                        anchoPx = Math.Clamp(anchoMetros * z.PxPerMeter, 45, Math.Max(45, z.TotalAnchoUV * 0.68));
                        altoPx = z.TotalAltoUV * fracLargo;
                    }
                }
                else
                {
                    // When not stretched, the length is fracLargo of the zone width. The height is
                    // capped between 50 px and 68 % of the zone height; if the aspect ratio
                    // exceeds that cap, the width shrinks to match.
                    double largo = z.TotalAnchoUV * fracLargo;
                    double altoMax = Math.Clamp(anchoMetros * z.PxPerMeter, 50, Math.Max(50, z.TotalAltoUV * 0.68));
                    double ratio = (double)bmp.PixelHeight / Math.Max(1, bmp.PixelWidth);
                    anchoPx = largo;
                    altoPx = anchoPx * ratio;
                    if (altoPx > altoMax)
                    {
                        altoPx = altoMax;
                        anchoPx = altoPx / Math.Max(0.05, ratio);
                    }
                }

                // Offsets are fractions of the total size along the zone's own unmirrored right
                // and down vectors, measured from the total centre.
                double cx = z.TotalCentroX + offRFrac * z.TotalAnchoUV * z.DirRightX + offDFrac * z.TotalAltoUV * z.DirDownX;
                double cy = z.TotalCentroY + offRFrac * z.TotalAnchoUV * z.DirRightY + offDFrac * z.TotalAltoUV * z.DirDownY;

                resultado.Add(new CapaAleatoriaGenerada
                {
                    Nombre = nombre,
                    Imagen = bmp,
                    X = cx - anchoPx / 2,
                    Y = cy - altoPx / 2,
                    Ancho = anchoPx,
                    Alto = altoPx,
                    Rotacion = rotacion,
                    VoltearH = voltear
                });
            }
        }

        /// <summary>
        /// Estampa logos limpios (estilo cabecera y franja tipo Sports Car GT) en patrones de
        /// escaparate comercial creíbles: puertas, capó, techo, aletas, frontal y trasera.
        /// Se respetan medidas reales del coche.
        /// </summary>
        public static List<CapaAleatoriaGenerada> GenerarLogosLibreaProfesional(
            EditorSkinsKN5.MapaZonasCoche zonas,
            IList<ViniloPersonalGuardado> logosMarcados,
            int estiloDiseno3D,
            int variante,
            string idioma = "es")
        {
            // Nothing is placed without a non-empty zone map and at least one logo.
            var resultado = new List<CapaAleatoriaGenerada>();
            if (zonas == null || zonas.Zonas.Count == 0 || logosMarcados == null || logosMarcados.Count == 0)
                return resultado;

            // Sufijos de zona traducidos según el idioma
            string cod = (idioma ?? "es").Trim().ToLowerInvariant();
            // The language code is trimmed and lower-cased. Any code not listed, including null,
            // gives the Spanish labels. The labels only affect layer names, not placement.
            string tIzq = cod switch { "en" => "L", "fr" => "G", "it" => "Sx", "de" => "L", _ => "Izq" };
            string tDer = cod switch { "en" => "R", "fr" => "D", "it" => "Dx", "de" => "R", _ => "Der" };
            string tCapo = cod switch { "en" => "Hood", "fr" => "Capot", "it" => "Cofano", "de" => "Haube", _ => "Capó" };
            string tTecho = cod switch { "en" => "Roof", "fr" => "Toit", "it" => "Tetto", "de" => "Dach", _ => "Techo" };
            string tPuerta = cod switch { "en" => "Door", "fr" => "Porte", "it" => "Porta", "de" => "Tür", _ => "Puerta" };
            string tTorre = cod switch { "en" => "Stack", "fr" => "Colonne", "it" => "Colonna", "de" => "Stapel", _ => "Torre" };
            string tFaldonDel = cod switch { "en" => "Front Skirt", "fr" => "Bas Caisse Av.", "it" => "Minigonna Ant.", "de" => "Schweller V.", _ => "Faldón Del." };
            string tFaldonTras = cod switch { "en" => "Rear Skirt", "fr" => "Bas Caisse Ar.", "it" => "Minigonna Post.", "de" => "Schweller H.", _ => "Faldón Tras." };
            string tAleta = cod switch { "en" => "Front Fender", "fr" => "Aile Av.", "it" => "Parafango Ant.", "de" => "Kotflügel V.", _ => "Aleta Del." };
            string tAletaTras = cod switch { "en" => "Rear Quarter", "fr" => "Aile Ar.", "it" => "Parafango Post.", "de" => "Kotflügel H.", _ => "Aleta Tras." };
            string tFrontal = cod switch { "en" => "Front", "fr" => "Avant", "it" => "Anteriore", "de" => "Front", _ => "Frontal" };
            string tTrasera = cod switch { "en" => "Rear", "fr" => "Arrière", "it" => "Posteriore", "de" => "Heck", _ => "Trasera" };

            // Ratio here is width over height, the inverse of the ratio used inside
            // TomarAjustarZona, and is only used to choose wide or square logos.
            var items = logosMarcados
                .Where(l => l?.Miniatura != null)
                .Select(l =>
                {
                    var b = RecortarBordesTransparentes(l.Miniatura);
                    double ratio = (double)Math.Max(1, b.PixelWidth) / Math.Max(1, b.PixelHeight);
                    return (Nombre: l.Nombre, Recortado: b, Ratio: ratio);
                })
                .ToList();
            if (items.Count == 0) return resultado;

            int n = items.Count;
            // variante rotates which logo comes first and, independently, picks one of eight
            // layouts. With 3 logos and variante 10, the offset is 1 and the layout is 2.
            int offsetLogo = Math.Abs(variante) % n;
            int patron = Math.Abs(variante) % 8;

            // El estilo de diseño 3D decide si el coche ya lleva una franja central en capó/techo,
            // para no duplicar inútilmente un logo ahí.
            int esquema = Math.Abs(estiloDiseno3D) % 6;
            // Only scheme 2 counts as having a centre stripe. The hood and roof then get side
            // logos or nothing instead of a centred logo.
            bool tieneFranjaCentral = esquema == 2;

            // orden is the logo list rotated by offsetLogo. Logo(i) reads it modulo the count, so
            // any index is valid even with a single logo.
            var orden = new List<(string Nombre, System.Windows.Media.Imaging.BitmapSource Img, double Ratio)>(n);
            for (int i = 0; i < n; i++)
                orden.Add(items[(offsetLogo + i) % n]);

            (string Nombre, System.Windows.Media.Imaging.BitmapSource Img, double Ratio) Logo(int i) => orden[Math.Abs(i) % n];

            (string Nombre, System.Windows.Media.Imaging.BitmapSource Img, double Ratio) LogoAncho(int fallbackIdx)
            {
                // Returns the first logo, searching cyclically from fallbackIdx, whose
                // width/height is at least 1.45. If there is none, it uses Logo(fallbackIdx).
                for (int k = 0; k < n; k++)
                {
                    var cand = orden[(fallbackIdx + k) % n];
                    if (cand.Ratio >= 1.45) return cand;
                }
                return Logo(fallbackIdx);
            }

            (string Nombre, System.Windows.Media.Imaging.BitmapSource Img, double Ratio) LogoCuadrado(int fallbackIdx)
            {
                // Same search, for a ratio under 1.55. Logos between 1.45 and 1.55 count as both
                // wide and square.
                for (int k = 0; k < n; k++)
                {
                    var cand = orden[(fallbackIdx + k) % n];
                    if (cand.Ratio < 1.55) return cand;
                }
                return Logo(fallbackIdx);
            }

            // Each zone may be missing. Every placement helper checks for null and skips the zone.
            EditorSkinsKN5.ZonaUVDetectada zCapo = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.Capo);
            EditorSkinsKN5.ZonaUVDetectada zTecho = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.Techo);
            EditorSkinsKN5.ZonaUVDetectada zFrontal = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.Frontal);
            EditorSkinsKN5.ZonaUVDetectada zTrasera = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.Trasera);
            EditorSkinsKN5.ZonaUVDetectada zLatIzq = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.LateralIzq);
            EditorSkinsKN5.ZonaUVDetectada zLatDer = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.LateralDer);
            EditorSkinsKN5.ZonaUVDetectada zPuertaIzq = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.PuertaIzq) ?? zLatIzq;
            EditorSkinsKN5.ZonaUVDetectada zPuertaDer = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.PuertaDer) ?? zLatDer;
            EditorSkinsKN5.ZonaUVDetectada zAletaIzq = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.AletaDelIzq);
            EditorSkinsKN5.ZonaUVDetectada zAletaDer = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.AletaDelDer);
            EditorSkinsKN5.ZonaUVDetectada zAletaTrasIzq = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.AletaTrasIzq);
            EditorSkinsKN5.ZonaUVDetectada zAletaTrasDer = zonas.Obtener(EditorSkinsKN5.ZonaCocheUV.AletaTrasDer);

            // The lower edge of the door band is 0.24 in schemes 0, 3 and 4 and 0.42 otherwise, so
            // door logos stay clear of whatever those shape schemes put low on the flanks.
            double paletaDimFrac = (esquema == 0 || esquema == 3 || esquema == 4) ? 0.24 : 0.42;
            // A rear logo needs no centre stripe and a rear zone of at least 135 × 56 px. A front
            // logo needs at least 130 × 48 px.
            bool franjaTecho = !tieneFranjaCentral && zTrasera != null && zTrasera.AnchoUV >= 135 && zTrasera.AltoUV >= 56;
            bool franjaTecho2 = !tieneFranjaCentral && zFrontal != null && zFrontal.AnchoUV >= 130 && zFrontal.AltoUV >= 48;

            switch (patron)
            {
                case 0:
                    // Stacks 2–3 logos from index 1 in the front column of the doors. With n = 1
                    // or 2 the stack has 2 slots, and with n ≥ 3 it has 3. If stacking succeeds,
                    // the main door logo is narrowed to −0.15..0.48 so it stays clear of the
                    // column at −0.49..−0.22. If it fails, the main logo takes the full width.
                    if (ColocarTorresPuertas(1, Math.Min(3, Math.Max(2, n)), -0.46, paletaDimFrac))
                        TomarAjustarPareja(zPuertaIzq, zPuertaDer, Logo(0).Img, Logo(0).Nombre, tPuerta, -0.15, 0.48, -0.44, paletaDimFrac, 0.62, 0.28);
                    else
                        TomarAjustarPareja(zPuertaIzq, zPuertaDer, Logo(0).Img, Logo(0).Nombre, tPuerta, -0.46, 0.46, -0.44, paletaDimFrac, 0.72, 0.30);
                    // The hood gets the first logo, centred on the car's axis unless the scheme
                    // has a centre stripe.
                    ColocarSoporteCapoYFraja(Logo(0), Logo(0), false, -0.42, 0.42);
                    // Roof logos are placed only when no centre stripe already runs over the roof.
                    if (!tieneFranjaCentral)
                        TomarAjustarZona(zTecho, Logo(1).Img, Logo(1).Nombre + $" [{tTecho}]", -0.42, 0.42, -0.38, 0.38, 0.58, 0.26, true);
                    TomarAjustarPareja(zAletaTrasIzq, zAletaTrasDer, Logo(2).Img, Logo(2).Nombre, tAletaTras, -0.44, 0.44, -0.40, 0.40, 0.36, 0.17);
                    break;

                case 1:
                    // A single wide door logo spanning −0.46..0.46 of the usable width.
                    TomarAjustarPareja(zPuertaIzq, zPuertaDer, Logo(0).Img, Logo(0).Nombre, tPuerta, -0.46, 0.46, -0.46, paletaDimFrac, 0.74, 0.30);
                    // Without a stripe the roof gets a large centred logo. With one, it gets a
                    // pair in the side bands of the roof instead.
                    if (!tieneFranjaCentral)
                        TomarAjustarZona(zTecho, Logo(0).Img, Logo(0).Nombre + $" [{tTecho}]", -0.46, 0.46, -0.42, 0.42, 0.68, 0.32, true);
                    else
                        TomarAjustarPanelPuerta(zTecho, Logo(0).Img, Logo(0).Nombre, tTecho, -0.38, 0.38, 0.28, 0.15);

                    // Forces the paired hood layout. If the hood is too narrow and there is no
                    // stripe, it falls back to one centred logo.
                    ColocarSoporteCapoYFraja(Logo(0), Logo(1), true, -0.35, 0.45);

                    TomarAjustarPareja(zAletaIzq, zAletaDer, Logo(2).Img, Logo(2).Nombre, tAleta, -0.44, 0.44, -0.40, 0.40, 0.30, 0.14);
                    TomarAjustarPareja(zAletaTrasIzq, zAletaTrasDer, Logo(3).Img, Logo(3).Nombre, tAletaTras, -0.44, 0.44, -0.40, 0.40, 0.36, 0.17);
                    break;

                case 2:
                    // Prefers a wide logo for the upper door and puts logos 1 and 2 on the skirts.
                    ColocarSoporteDobleFlanco(LogoAncho(0), Logo(1), Logo(2));
                    // The centred hood logo prefers a square one; a wide one is kept for the
                    // paired layout.
                    ColocarSoporteCapoYFraja(LogoCuadrado(1), LogoAncho(0), false, -0.42, 0.42);
                    TomarAjustarPareja(zAletaIzq, zAletaDer, Logo(3).Img, Logo(3).Nombre, tAleta, -0.42, 0.42, -0.38, 0.38, 0.28, 0.13);
                    TomarAjustarPareja(zAletaTrasIzq, zAletaTrasDer, Logo(1).Img, Logo(1).Nombre, tAletaTras, -0.42, 0.42, -0.38, 0.38, 0.34, 0.16);
                    // The rear gets a logo only when the rear zone is large enough and no stripe
                    // is present.
                    if (franjaTecho)
                        TomarAjustarZona(zTrasera, Logo(0).Img, Logo(0).Nombre + $" [{tTrasera}]", -0.40, 0.40, -0.36, 0.36, 0.34, 0.14, true);
                    break;

                case 3:
                    // Stacks two logos starting at index 2, then narrows or widens the main door
                    // logo as in layout 0.
                    if (ColocarTorresPuertas(2, 2, -0.44, paletaDimFrac))
                        TomarAjustarPareja(zPuertaIzq, zPuertaDer, Logo(0).Img, Logo(0).Nombre, tPuerta, -0.15, 0.48, -0.44, paletaDimFrac, 0.64, 0.28);
                    else
                        TomarAjustarPareja(zPuertaIzq, zPuertaDer, Logo(0).Img, Logo(0).Nombre, tPuerta, -0.46, 0.46, -0.44, paletaDimFrac, 0.72, 0.30);
                    // Forces paired hood logos using logo 1.
                    ColocarSoporteCapoYFraja(Logo(1), Logo(1), true, -0.38, 0.42);
                    if (!tieneFranjaCentral)
                        TomarAjustarZona(zTecho, Logo(0).Img, Logo(0).Nombre + $" [{tTecho}]", -0.42, 0.42, -0.38, 0.38, 0.56, 0.26, true);
                    TomarAjustarPareja(zAletaIzq, zAletaDer, Logo(1).Img, Logo(1).Nombre, tAleta, -0.42, 0.42, -0.38, 0.38, 0.28, 0.13);
                    TomarAjustarPareja(zAletaTrasIzq, zAletaTrasDer, Logo(3).Img, Logo(3).Nombre, tAletaTras, -0.44, 0.44, -0.40, 0.40, 0.36, 0.17);
                    break;

                case 4:
                    // The widest door band (−0.48..0.48) with the largest caps, 0.78 × 0.32 m.
                    TomarAjustarPareja(zPuertaIzq, zPuertaDer, Logo(0).Img, Logo(0).Nombre, tPuerta, -0.48, 0.48, -0.46, paletaDimFrac, 0.78, 0.32);
                    ColocarSoporteCapoYFraja(Logo(0), Logo(0), false, -0.44, 0.44);
                    if (!tieneFranjaCentral)
                        TomarAjustarZona(zTecho, Logo(0).Img, Logo(0).Nombre + $" [{tTecho}]", -0.44, 0.44, -0.40, 0.40, 0.60, 0.28, true);
                    TomarAjustarPareja(zAletaIzq, zAletaDer, Logo(1).Img, Logo(1).Nombre, tAleta, -0.44, 0.44, -0.40, 0.40, 0.30, 0.14);
                    TomarAjustarPareja(zAletaTrasIzq, zAletaTrasDer, Logo(1).Img, Logo(1).Nombre, tAletaTras, -0.44, 0.44, -0.40, 0.40, 0.36, 0.17);
                    // A small front logo, only when the front zone is large enough and no stripe
                    // is present.
                    if (franjaTecho2)
                        TomarAjustarZona(zFrontal, Logo(2).Img, Logo(2).Nombre + $" [{tFrontal}]", -0.38, 0.38, -0.35, 0.35, 0.28, 0.11, true);
                    break;

                case 5:
                    // A reduced layout: door, hood, front fenders and an optional rear logo, with
                    // no roof logo.
                    TomarAjustarPareja(zPuertaIzq, zPuertaDer, Logo(0).Img, Logo(0).Nombre, tPuerta, -0.44, 0.44, -0.42, paletaDimFrac, 0.68, 0.28);
                    ColocarSoporteCapoYFraja(Logo(0), Logo(0), false, -0.35, 0.44);
                    TomarAjustarPareja(zAletaIzq, zAletaDer, Logo(1).Img, Logo(1).Nombre, tAleta, -0.40, 0.40, -0.36, 0.36, 0.28, 0.13);
                    if (franjaTecho)
                        TomarAjustarZona(zTrasera, Logo(1).Img, Logo(1).Nombre + $" [{tTrasera}]", -0.38, 0.38, -0.35, 0.35, 0.32, 0.13, true);
                    break;

                case 6:
                    // The door uses logo 0 on top and logos 2 and 3 on the skirts, without the
                    // wide-logo preference of layout 2.
                    ColocarSoporteDobleFlanco(Logo(0), Logo(2), Logo(3));
                    ColocarSoporteCapoYFraja(Logo(1), Logo(1), false, -0.40, 0.40);
                    if (!tieneFranjaCentral)
                        TomarAjustarZona(zTecho, Logo(1).Img, Logo(1).Nombre + $" [{tTecho}]", -0.42, 0.42, -0.38, 0.38, 0.56, 0.26, true);
                    TomarAjustarPareja(zAletaIzq, zAletaDer, Logo(1).Img, Logo(1).Nombre, tAleta, -0.44, 0.44, -0.40, 0.40, 0.30, 0.14);
                    TomarAjustarPareja(zAletaTrasIzq, zAletaTrasDer, Logo(0).Img, Logo(0).Nombre, tAletaTras, -0.44, 0.44, -0.40, 0.40, 0.36, 0.17);
                    break;

                default:
                    // Tries the tower column first. If it cannot fit, it falls back to the
                    // upper-door plus skirts layout.
                    if (ColocarTorresPuertas(1, Math.Min(3, Math.Max(2, n)), -0.46, paletaDimFrac))
                        TomarAjustarPareja(zPuertaIzq, zPuertaDer, Logo(0).Img, Logo(0).Nombre, tPuerta, -0.15, 0.48, -0.44, paletaDimFrac, 0.62, 0.27);
                    else
                        ColocarSoporteDobleFlanco(Logo(0), Logo(1), Logo(2));
                    ColocarSoporteCapoYFraja(Logo(0), Logo(0), false, -0.40, 0.40);
                    if (!tieneFranjaCentral)
                        TomarAjustarZona(zTecho, Logo(2).Img, Logo(2).Nombre + $" [{tTecho}]", -0.44, 0.44, -0.38, 0.38, 0.58, 0.26, true);
                    else
                        TomarAjustarPanelPuerta(zTecho, Logo(2).Img, Logo(2).Nombre, tTecho, -0.38, 0.38, 0.26, 0.14);
                    TomarAjustarPareja(zAletaIzq, zAletaDer, Logo(3).Img, Logo(3).Nombre, tAleta, -0.44, 0.44, -0.40, 0.40, 0.29, 0.14);
                    TomarAjustarPareja(zAletaTrasIzq, zAletaTrasDer, Logo(1).Img, Logo(1).Nombre, tAletaTras, -0.44, 0.44, -0.40, 0.40, 0.36, 0.17);
                    if (franjaTecho)
                        TomarAjustarZona(zTrasera, Logo(3).Img, Logo(3).Nombre + $" [{tTrasera}]", -0.38, 0.38, -0.35, 0.35, 0.32, 0.13, true);
                    break;
            }

            return resultado;

            // Añade un logo dentro de la franja [rMin, rMax] x [dMin, dMax] de la zona UV concreta.
            bool TomarAjustarZona(
                EditorSkinsKN5.ZonaUVDetectada z,
                System.Windows.Media.Imaging.BitmapSource img,
                string nombre,
                double rMin,
                double rMax,
                double dMin,
                double dMax,
                double maxMetrosW,
                double maxMetrosH,
                bool centrarEjeCoche = false,
                double? limitePxW = null,
                double? limitePxH = null)
            {
                // The band [rMin, rMax] × [dMin, dMax] is given as fractions of the usable size
                // around the zone centre, where −0.5..0.5 spans the whole usable width. Zones
                // under 44 × 26 px are rejected.
                if (z == null || img == null || z.AnchoUV < 44 || z.AltoUV < 26) return false;
                // Bands thinner than 0.05 in either direction are rejected, which also catches
                // reversed bounds.
                if (rMax <= rMin + 0.05 || dMax <= dMin + 0.05) return false;

                double anchoUtil = z.AnchoUV * 0.88;
                double altoUtil = z.AltoUV * 0.88;
                // The usable size is 88 % of the zone. With AnchoUV 500, anchoUtil is 440 and the
                // band −0.46..0.46 allows 404.8 px.
                double acotadoW = anchoUtil * (rMax - rMin);
                double acotadoH = altoUtil * (dMax - dMin);
                // Optional caps from TomarAjustarPareja or the panel helper make both logos of a
                // pair share the smaller side's limits.
                if (limitePxW.HasValue) acotadoW = Math.Min(acotadoW, limitePxW.Value);
                if (limitePxH.HasValue) acotadoH = Math.Min(acotadoH, limitePxH.Value);
                if (acotadoW < 30 || acotadoH < 18) return false;

                // The metre caps apply on top of the band limits, so large UV islands do not give
                // oversized logos.
                double anchoPx = Math.Min(acotadoW, maxMetrosW * z.PxPerMeter);
                double altoPx = Math.Min(acotadoH, maxMetrosH * z.PxPerMeter);
                double ratio = (double)img.PixelHeight / Math.Max(1, img.PixelWidth);

                double wFinal = anchoPx;
                double hFinal = wFinal * ratio;
                // Fits to the width first and falls back to the height, as in the random layout.
                // Logos under 26 × 15 px are then discarded.
                if (hFinal > altoPx)
                {
                    hFinal = altoPx;
                    wFinal = hFinal / Math.Max(0.05, ratio);
                }
                if (wFinal < 26 || hFinal < 15) return false;

                // By default the logo is centred in its band. Band −0.15..0.48 in a 440 px usable
                // width puts the centre 0.165·440 = 72.6 px along the right vector.
                double desplazamientoR = (rMin + rMax) * 0.5 * anchoUtil;
                double desplazamientoD = (dMin + dMax) * 0.5 * altoUtil;
                // Centring on the car's axis projects the offset from the zone centre to the total
                // centre onto the right vector. That position is then clamped so the logo's edges
                // stay inside the band.
                if (centrarEjeCoche)
                {
                    double dx = z.TotalCentroX - z.CentroX;
                    double dy = z.TotalCentroY - z.CentroY;
                    double ejeR = dx * z.DirRightX + dy * z.DirRightY;
                    double minR = rMin * anchoUtil + wFinal * 0.5;
                    double maxR = rMax * anchoUtil - wFinal * 0.5;
                    // If the logo is wider than the band allows, the clamp range is empty and the
                    // band centre is kept.
                    if (minR <= maxR)
                        desplazamientoR = Math.Clamp(ejeR, minR, maxR);
                }

                double cx = z.CentroX + desplazamientoR * z.DirRightX + desplazamientoD * z.DirDownX;
                double cy = z.CentroY + desplazamientoR * z.DirRightY + desplazamientoD * z.DirDownY;

                resultado.Add(new CapaAleatoriaGenerada
                {
                    Nombre = nombre,
                    Imagen = img,
                    X = cx - wFinal / 2,
                    Y = cy - hFinal / 2,
                    Ancho = wFinal,
                    Alto = hFinal,
                    Rotacion = z.Rotacion,
                    VoltearH = z.VoltearH
                });
                // True reports that a layer was added, which lets callers choose a fallback.
                return true;
            }

            // Reparte un logo colocándolo con espejo simétrico (izquierda y derecha).
            bool TomarAjustarPareja(
                EditorSkinsKN5.ZonaUVDetectada zIzq,
                EditorSkinsKN5.ZonaUVDetectada zDer,
                System.Windows.Media.Imaging.BitmapSource img,
                string nombreBase,
                string sufijo,
                double rMinIzq,
                double rMaxIzq,
                double dMin,
                double dMax,
                double maxMetrosW,
                double maxMetrosH)
            {
                // Both sides must exist; otherwise nothing is placed and false is returned.
                if (zIzq == null || zDer == null || img == null) return false;
                // The caps use the smaller zone of the pair times the band size, so both logos
                // come out the same size. If either cap is below 30 × 18 px, nothing is tried.
                double acotadoB = Math.Min(zIzq.AnchoUV, zDer.AnchoUV) * 0.88 * (rMaxIzq - rMinIzq);
                double acotadoA = Math.Min(zIzq.AltoUV, zDer.AltoUV) * 0.88 * (dMax - dMin);
                if (acotadoB < 30 || acotadoA < 18) return false;

                bool izq = TomarAjustarZona(zIzq, img, $"{nombreBase} [{sufijo} {tIzq}]", rMinIzq, rMaxIzq, dMin, dMax, maxMetrosW, maxMetrosH, false, acotadoB, acotadoA);
                // The right side mirrors the band: −0.15..0.48 on the left becomes −0.48..0.15 on
                // the right. The pair counts as placed if either side was.
                bool der = TomarAjustarZona(zDer, img, $"{nombreBase} [{sufijo} {tDer}]", -rMaxIzq, -rMinIzq, dMin, dMax, maxMetrosW, maxMetrosH, false, acotadoB, acotadoA);
                return izq | der;
            }

            // Coloca el logo dos veces dentro de una misma zona, en sus bandas lateral izquierda y derecha.
            bool TomarAjustarPanelPuerta(
                EditorSkinsKN5.ZonaUVDetectada z,
                System.Windows.Media.Imaging.BitmapSource img,
                string nombreBase,
                string panel,
                double dMin,
                double dMax,
                double maxMetrosW,
                double maxMetrosH)
            {
                // Needs a zone at least 150 px wide. Each panel is 30 % of the usable width, so
                // 150 px gives 39.6 px, which then fails the 42 px check below.
                if (z == null || img == null || z.AnchoUV < 150) return false;

                double acotadoB = z.AnchoUV * 0.88 * 0.30;
                double acotadoA = z.AltoUV * 0.88 * (dMax - dMin);
                // The two side bands, −0.49..−0.19 and 0.19..0.49, leave the middle 38 % free for
                // a centre stripe.
                if (acotadoB < 42 || acotadoA < 22) return false;

                bool izq = TomarAjustarZona(z, img, nombreBase + $" [{panel} {tIzq}]", -0.49, -0.19, dMin, dMax, maxMetrosW, maxMetrosH, false, acotadoB, acotadoA);
                bool der = TomarAjustarZona(z, img, nombreBase + $" [{panel} {tDer}]", 0.19, 0.49, dMin, dMax, maxMetrosW, maxMetrosH, false, acotadoB, acotadoA);
                // A false return tells ColocarSoporteCapoYFraja that the hood is too narrow for
                // side logos.
                return izq || der;
            }

            // Apila 2 o 3 logos en vertical, en una columna lateral de ambas puertas.
            bool ColocarTorresPuertas(int inicioIdx, int cantidad, double dTop, double dBot)
            {
                // Needs both door zones. Missing doors make the caller fall back to a single door
                // logo.
                if (zPuertaIzq == null || zPuertaDer == null) return false;
                // The stack always has 2 or 3 slots, whatever count is passed.
                int stackCount = Math.Clamp(cantidad, 2, 3);

                double acotadoW = Math.Min(zPuertaIzq.AnchoUV, zPuertaDer.AnchoUV) * 0.88;
                double acotadoH = Math.Min(zPuertaIzq.AltoUV, zPuertaDer.AltoUV) * 0.88;
                // The column is 27 % of the usable door width and must reach 46 px. Each slot
                // needs 26 px of height: doors 200 px tall give 176 usable, and −0.46..0.24 spans
                // 123.2 px, enough for 78 px across 3 slots.
                if (acotadoW * 0.27 < 46 || acotadoH * (dBot - dTop) < stackCount * 26) return false;

                // Slots share the band evenly, with a 0.04 gap split above and below each one. For
                // 3 slots over 0.70, slot 0 covers −0.44..−0.247.
                double span = (dBot - dTop) / stackCount;
                double gap = 0.04;
                bool algunoColocado = false;
                for (int s = 0; s < stackCount; s++)
                {
                    // Logo() wraps the index, so with fewer logos than slots the stack repeats
                    // logos.
                    var logoStack = Logo(inicioIdx + s);
                    double sMin = dTop + s * span + gap * 0.5;
                    double sMax = dTop + (s + 1) * span - gap * 0.5;
                    // Each slot uses the front column −0.49..−0.22, mirrored on the right door,
                    // with small 0.24 × 0.11 m caps.
                    if (TomarAjustarPareja(zPuertaIzq, zPuertaDer, logoStack.Img, logoStack.Nombre,
                        $"{tTorre} {s + 1}", -0.49, -0.22, sMin, sMax, 0.24, 0.11))
                        algunoColocado = true;
                }
                return algunoColocado;
            }

            // Logo principal en las puertas; si son lo bastante altas, el principal va arriba y
            // dos logos secundarios ocupan los faldones delantero y trasero.
            bool ColocarSoporteDobleFlanco(
                (string Nombre, System.Windows.Media.Imaging.BitmapSource Img, double Ratio) mainLogo,
                (string Nombre, System.Windows.Media.Imaging.BitmapSource Img, double Ratio) subA,
                (string Nombre, System.Windows.Media.Imaging.BitmapSource Img, double Ratio) subB)
            {
                // Needs both door zones; otherwise nothing is placed and false is returned.
                if (zPuertaIzq == null || zPuertaDer == null) return false;

                // Doors whose usable height is under 105 px get a single logo across the band
                // −0.44..0.28 instead of the upper-plus-skirts layout.
                double acotadoH = Math.Min(zPuertaIzq.AltoUV, zPuertaDer.AltoUV) * 0.88;
                if (acotadoH < 105)
                {
                    return TomarAjustarPareja(zPuertaIzq, zPuertaDer, mainLogo.Img, mainLogo.Nombre, tPuerta, -0.46, 0.46, -0.44, 0.28, 0.72, 0.30);
                }

                // Parte superior de la puerta
                TomarAjustarPareja(zPuertaIzq, zPuertaDer, mainLogo.Img, mainLogo.Nombre, tPuerta, -0.46, 0.46, -0.48, 0.08, 0.70, 0.27);

                // Inferior: faldones laterales
                TomarAjustarPareja(zPuertaIzq, zPuertaDer, subA.Img, subA.Nombre, tFaldonDel, -0.46, -0.04, 0.17, 0.48, 0.32, 0.13);
                // The skirt logos use the lower band 0.17..0.48, split into front −0.46..−0.04 and
                // rear 0.04..0.46 (mirrored on the right door). This branch returns true even if
                // none of its pairs fit.
                TomarAjustarPareja(zPuertaIzq, zPuertaDer, subB.Img, subB.Nombre, tFaldonTras, 0.04, 0.46, 0.17, 0.48, 0.32, 0.13);
                return true;
            }

            // Capó: con franja central (o si se fuerza) un par de logos a los lados; si no caben y no
            // hay franja, o en el caso normal, un logo centrado sobre el eje del coche.
            void ColocarSoporteCapoYFraja(
                (string Nombre, System.Windows.Media.Imaging.BitmapSource Img, double Ratio) logoCentro,
                (string Nombre, System.Windows.Media.Imaging.BitmapSource Img, double Ratio) logoFlancos,
                bool forzarDobleFlanco,
                double dMin = -0.42,
                double dMax = 0.42)
            {
                // Nothing is placed on a car without a hood zone.
                if (zCapo == null) return;

                // Either condition selects the paired layout. Both are plain booleans, so the
                // non-short-circuit | has no side effects here.
                if (tieneFranjaCentral | forzarDobleFlanco)
                {
                    // Tries a logo in each side band of the hood. A false result (a hood under 150
                    // px wide or panels too small) marks the hood as narrow.
                    bool capoEstrecho = !TomarAjustarPanelPuerta(zCapo, logoFlancos.Img, logoFlancos.Nombre, tCapo, dMin, dMax, 0.30, 0.16);
                    // A narrow hood gets one centred logo only when the pairing was forced and
                    // there is no stripe. With a stripe, the centre of the hood is left for it.
                    if (capoEstrecho && !tieneFranjaCentral)
                    {
                        TomarAjustarZona(zCapo, logoCentro.Img, logoCentro.Nombre + $" [{tCapo}]", -0.44, 0.44, dMin, dMax, 0.66, 0.30, true);
                    }
                }
                else
                {
                    // Normal case: one logo centred on the car's axis, capped at 0.68 × 0.30 m.
                    TomarAjustarZona(zCapo, logoCentro.Img, logoCentro.Nombre + $" [{tCapo}]", -0.44, 0.44, dMin, dMax, 0.68, 0.30, true);
                }
            }
        }

        private static Geometry CrearHexagono(double cx, double cy, double r)
        {
            // Builds a closed hexagon outline with vertices at 60° steps starting at angle 0. The
            // left and right points lie on the horizontal axis, giving flat top and bottom edges,
            // a width of 2r and a height of √3·r, which matches the row spacing used for the hex
            // grid.
            var geometria = new StreamGeometry();
            using (StreamGeometryContext ctx = geometria.Open())
            {
                for (int i = 0; i < 6; i++)
                {
                    double ang = Math.PI / 3 * i;
                    var punto = new Point(cx + r * Math.Cos(ang), cy + r * Math.Sin(ang));
                    // The figure starts at the first vertex. isFilled is false and isClosed is
                    // true, so the geometry is only stroked, and closing adds the sixth edge back
                    // to the start.
                    if (i == 0)
                        ctx.BeginFigure(punto, false, true);
                    else
                        ctx.LineTo(punto, true, false);
                }
            }
            // Freezing makes the geometry immutable so it can be shared and drawn cheaply.
            geometria.Freeze();
            return geometria;
        }

        /// <summary>Dibuja un texto centrado y escalado para caber en la caja, con contorno opcional.</summary>
        private static void DibujarTextoCentrado(DrawingContext dc, string texto, string fuente, double tamano, Brush relleno, Color colorBorde, double grosorBorde, Rect caja, bool negrita, bool cursiva = false)
        {
            // Builds the typeface from the given family, with bold and italic chosen by the flags.
            var typeface = new Typeface(new FontFamily(fuente), cursiva ? FontStyles.Italic : FontStyles.Normal, negrita ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            // The text is laid out once at the nominal size and turned into an outline at the
            // origin. Its bounds include any leading offset, which is corrected below.
            Geometry geo = new FormattedText(texto, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, tamano, relleno, 1.0).BuildGeometry(new Point(0, 0));
            Rect bounds = geo.Bounds;
            // Empty bounds, such as an empty string, draw nothing and leave the context untouched.
            if (bounds.IsEmpty) return;

            // The scale only shrinks text, never enlarges it: 600 × 180 bounds in a 452 × 232 box
            // give 452/600 ≈ 0.753, and the scaled height of 135.6 already fits.
            double escala = 1.0;
            if (bounds.Width > caja.Width) escala = Math.Min(escala, caja.Width / bounds.Width);
            if (bounds.Height > caja.Height) escala = Math.Min(escala, caja.Height / bounds.Height);

            // Centres the scaled bounds in the box. Subtracting the scaled bounds.X and bounds.Y
            // cancels the glyph offsets, so the outline is centred by its ink rather than its
            // layout box.
            double dx = caja.X + (caja.Width - bounds.Width * escala) / 2 - bounds.X * escala;
            double dy = caja.Y + (caja.Height - bounds.Height * escala) / 2 - bounds.Y * escala;

            // The group applies the scale first and then the translation, so dx and dy are in
            // canvas units and are not scaled themselves.
            var transformacion = new TransformGroup();
            transformacion.Children.Add(new ScaleTransform(escala, escala));
            transformacion.Children.Add(new TranslateTransform(dx, dy));
            dc.PushTransform(transformacion);
            // The contour sits inside the pushed transform, so its thickness shrinks along with
            // the text. Heavily scaled text therefore gets a thinner visible outline.
            if (grosorBorde > 0 && colorBorde.A > 0)
            {
                // The pen is twice the requested thickness because the fill drawn next hides the
                // inner half of the stroke.
                var penBorde = new Pen(new SolidColorBrush(colorBorde), grosorBorde * 2.0) { LineJoin = PenLineJoin.Round };
                dc.DrawGeometry(null, penBorde, geo);
            }
            dc.DrawGeometry(relleno, null, geo);
            // Pops the combined transform so later drawing in the same context is unaffected.
            dc.Pop();
        }

        /// <summary>The vector drawing behind the last bitmap Renderizar made on this thread.</summary>
        [ThreadStatic] internal static DrawingGroup ultimoDibujo;

        /// <summary>Rasteriza lo dibujado a un bitmap congelado de 96 ppp con transparencia.</summary>
        private static System.Windows.Media.Imaging.BitmapSource Renderizar(int ancho, int alto, Action<DrawingContext> accionDibujo)
        {
            // Drawing goes into a DrawingVisual, which lets each generator draw directly and then
            // rasterizes the result once.
            var visual = new DrawingVisual();
            // Disposing the context closes it and commits the drawing. It must happen before
            // Render, or the bitmap would come out empty.
            using (DrawingContext dc = visual.RenderOpen())
            {
                accionDibujo(dc);
            }
            ultimoDibujo = visual.Drawing;
            // At 96 DPI one drawing unit equals one pixel, so the sizes passed in are the exact
            // pixel sizes. Pbgra32 uses premultiplied alpha, and anything not painted stays fully
            // transparent.
            var bmp = new RenderTargetBitmap(ancho, alto, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(visual);
            // Freezing makes the bitmap read-only and usable from other threads, for example as a
            // thumbnail in the UI.
            bmp.Freeze();
            return bmp;
        }
    }

    /// <summary>
    /// Vector outlines of the catalogue decals: the item is drawn once and every filled shape,
    /// stroked line and text run of its drawing is collected into one geometry group. Nonzero
    /// filling keeps overlapping pieces solid, as the catalogue swatch draws them.
    /// </summary>
    public static class RutasFormasBiblioteca
    {
        public static GeometryGroup ObtenerRuta(string id)
        {
            var grupo = new GeometryGroup { FillRule = FillRule.Nonzero };
            ViniloBibliotecaItem item = EditorSkinsBiblioteca.ObtenerCatalogo().FirstOrDefault(i => i.Id == id);
            if (item?.CrearImagen(Colors.White, Colors.White) != null)
                Recoger(EditorSkinsBiblioteca.ultimoDibujo, Matrix.Identity, grupo);
            return grupo;
        }

        private static void Recoger(Drawing dibujo, Matrix m, GeometryGroup grupo)
        {
            Geometry geo = null;
            if (dibujo is DrawingGroup g)
            {
                Matrix mg = (g.Transform?.Value ?? Matrix.Identity) * m;
                foreach (Drawing hijo in g.Children) Recoger(hijo, mg, grupo);
            }
            else if (dibujo is GeometryDrawing gd && gd.Geometry != null)
                geo = gd.Brush == null && gd.Pen != null ? gd.Geometry.GetWidenedPathGeometry(gd.Pen) : gd.Geometry.Clone();
            else if (dibujo is GlyphRunDrawing gr)
                geo = gr.GlyphRun.BuildGeometry();
            if (geo == null) return;
            geo.Transform = new MatrixTransform(geo.Transform.Value * m);
            grupo.Children.Add(geo);
        }
    }
}
