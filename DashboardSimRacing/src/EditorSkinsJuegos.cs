/*
 * The livery editor's link to each simulator's folders: the saved game paths, detection and
 * validation of a game folder, the car and skin lists, export, import and deletion of
 * liveries, TGA files and the finish colours of the PBR region map.
 * Folders: AC install\content\cars\id\skins; ACC Documents\Assetto Corsa Competizione\Customs
 * (Cars\name.json + Liveries\name); iRacing Documents\iRacing\paint\car; AMS2
 * install\Vehicles\Textures\CustomLiveries\Overrides\car; LMU install\UserData\Liveries\car;
 * rFactor 2 install\UserData\player\Settings\car; AC Rally Documents\Assetto Corsa
 * Rally\Liveries\car\name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml.Linq;

namespace DashboardSimRacing
{
    internal static class EditorSkinsJuegos
    {
        public static string IdiomaActual { get; set; } = "es";

        // ACC names its car models by number (car_model_type) in each car file of Customs\Cars.
        private const string ModelosACC =
            "0=Porsche 991 GT3 R|1=Mercedes-AMG GT3|2=Ferrari 488 GT3|3=Audi R8 LMS|4=Lamborghini Huracan GT3|" +
            "5=McLaren 650S GT3|6=Nissan GT-R Nismo GT3 2018|7=BMW M6 GT3|8=Bentley Continental GT3 2018|" +
            "9=Porsche 991 II GT3 Cup|10=Nissan GT-R Nismo GT3 2017|11=Bentley Continental GT3 2016|" +
            "12=Aston Martin V12 Vantage GT3|13=Lamborghini Gallardo R-EX|14=Jaguar G3|15=Lexus RC F GT3|" +
            "16=Lamborghini Huracan GT3 Evo|17=Honda NSX GT3|18=Lamborghini Huracan Super Trofeo|19=Audi R8 LMS Evo|" +
            "20=Aston Martin V8 Vantage GT3|21=Honda NSX GT3 Evo|22=McLaren 720S GT3|23=Porsche 991 II GT3 R|" +
            "24=Ferrari 488 GT3 Evo|25=Mercedes-AMG GT3 2020|26=Ferrari 488 Challenge Evo|27=BMW M2 CS Racing|" +
            "28=Porsche 992 GT3 Cup|29=Lamborghini Huracan Super Trofeo Evo2|30=BMW M4 GT3|31=Audi R8 LMS GT3 Evo2|" +
            "32=Ferrari 296 GT3|33=Lamborghini Huracan GT3 Evo2|34=Porsche 992 GT3 R|35=McLaren 720S GT3 Evo|" +
            "36=Ford Mustang GT3|50=Alpine A110 GT4|51=Aston Martin V8 Vantage GT4|52=Audi R8 LMS GT4|53=BMW M4 GT4|" +
            "55=Chevrolet Camaro GT4|56=Ginetta G55 GT4|57=KTM X-Bow GT4|58=Maserati MC GT4|59=McLaren 570S GT4|" +
            "60=Mercedes-AMG GT4|61=Porsche 718 Cayman GT4|80=Audi R8 LMS GT2|82=KTM X-Bow GT2|83=Maserati MC20 GT2|" +
            "84=Mercedes-AMG GT2|85=Porsche 911 GT2 RS CS Evo|86=Porsche 935";

        /// <summary>A missing or unreadable file gives the default configuration.</summary>
        public static ConfigEditorSkins CargarConfig(string ruta)
        {
            try
            {
                if (File.Exists(ruta)) return JsonSerializer.Deserialize<ConfigEditorSkins>(File.ReadAllText(ruta)) ?? new ConfigEditorSkins();
            }
            catch (Exception) { }
            return new ConfigEditorSkins();
        }

        public static void GuardarConfig(string ruta, ConfigEditorSkins config)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ruta));
            File.WriteAllText(ruta, JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true }));
        }

        /// <summary>The first valid default folder of the simulator, in any Steam library; "" when none.</summary>
        public static string DetectarRutaAutomatica(SimuladorEditor sim)
        {
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (sim == SimuladorEditor.ACC || sim == SimuladorEditor.iRacing)
            {
                string enDocs = sim == SimuladorEditor.ACC ? Path.Combine(docs, "Assetto Corsa Competizione") : Path.Combine(docs, "iRacing", "paint");
                return EsCarpetaValida(sim, enDocs) ? enDocs : "";
            }
            string juego = sim switch
            {
                SimuladorEditor.AssettoCorsa => "assettocorsa",
                SimuladorEditor.AMS2 => "Automobilista 2",
                SimuladorEditor.LeMansUltimate => "Le Mans Ultimate",
                SimuladorEditor.rFactor2 => "rFactor 2",
                _ => "Assetto Corsa Rally"
            };
            string steam = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam");
            var candidatos = new List<string> { Path.Combine(steam, "steamapps", "common", juego) };
            string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdf))
                foreach (Match m in Regex.Matches(File.ReadAllText(vdf), "\"path\"\\s+\"([^\"]+)\""))
                    candidatos.Add(Path.Combine(m.Groups[1].Value.Replace("\\\\", "\\"), "steamapps", "common", juego));
            return candidatos.FirstOrDefault(c => EsCarpetaValida(sim, c)) ?? "";
        }

        /// <summary>
        /// A game folder is valid when it holds the folder its simulator keeps cars or liveries
        /// in; the iRacing folder is the paint folder itself.
        /// </summary>
        public static bool EsCarpetaValida(SimuladorEditor sim, string ruta)
        {
            if (string.IsNullOrWhiteSpace(ruta) || !Directory.Exists(ruta)) return false;
            switch (sim)
            {
                case SimuladorEditor.AssettoCorsa: return Directory.Exists(Path.Combine(ruta, "content", "cars"));
                case SimuladorEditor.ACC: return Directory.Exists(Path.Combine(ruta, "Customs"));
                case SimuladorEditor.iRacing: return Path.GetFileName(ruta.TrimEnd('\\', '/')).Equals("paint", StringComparison.OrdinalIgnoreCase);
                case SimuladorEditor.AMS2: return Directory.Exists(Path.Combine(ruta, "Vehicles"));
                case SimuladorEditor.LeMansUltimate: return Directory.Exists(Path.Combine(ruta, "UserData"));
                case SimuladorEditor.rFactor2: return Directory.Exists(Path.Combine(ruta, "UserData", "player"));
                default: return true;
            }
        }

        /// <summary>
        /// Accepts a folder inside or just above the game folder: the chosen folder and its
        /// parents are tried, each also with the subfolder the game lives in (iRacing's paint,
        /// ACC's folder under Documents). Returns the chosen folder when none is valid.
        /// </summary>
        public static string NormalizarCarpetaElegida(SimuladorEditor sim, string carpeta)
        {
            for (DirectoryInfo d = new DirectoryInfo(carpeta); d != null; d = d.Parent)
                foreach (string c in new[] { d.FullName, Path.Combine(d.FullName, "paint"), Path.Combine(d.FullName, "iRacing", "paint"), Path.Combine(d.FullName, "Assetto Corsa Competizione") })
                    if (EsCarpetaValida(sim, c)) return c;
            return carpeta;
        }

        public static List<CocheSimuladorInfo> ObtenerCochesACC(string ruta) =>
            ModelosACC.Split('|').Select(m => m.Split('='))
                .Select(p => new CocheSimuladorInfo { Id = "acc_" + p[0], NombreMostrado = p[1], AccCarModelType = int.Parse(p[0]) })
                .OrderBy(c => c.NombreMostrado).ToList();

        public static List<CocheSimuladorInfo> ObtenerCochesIRacing(string ruta) =>
            CochesDeCarpetas(id => Path.Combine(ruta, id), ruta);

        public static List<CocheSimuladorInfo> ObtenerCochesAMS2(string ruta) =>
            CochesDeCarpetas(id => Path.Combine(ObtenerCarpetaOverridesAMS2(ruta), id),
                ObtenerCarpetaOverridesAMS2(ruta), Path.Combine(ruta, "Vehicles", "Textures", "CustomLiveries", "Templates"));

        /// <summary>One car per folder or template file in Support\LiveryTemplates and per folder of custom skins.</summary>
        public static List<CocheSimuladorInfo> ObtenerCochesLMU(string ruta)
        {
            var coches = CochesDeCarpetas(id => Path.Combine(ObtenerCarpetaCustomSkinsLMU(ruta), id), ObtenerCarpetaTemplatesLMU(ruta), ObtenerCarpetaCustomSkinsLMU(ruta));
            string plantillas = ObtenerCarpetaTemplatesLMU(ruta);
            if (Directory.Exists(plantillas))
                foreach (string f in Directory.GetFiles(plantillas).Where(f => Regex.IsMatch(f, @"\.(zip|psd|tga|dds|png)$", RegexOptions.IgnoreCase)))
                {
                    string id = Path.GetFileNameWithoutExtension(f);
                    if (coches.Any(c => c.Id.Equals(id, StringComparison.OrdinalIgnoreCase))) continue;
                    coches.Add(new CocheSimuladorInfo { Id = id, NombreMostrado = id, RutaCarpeta = Path.Combine(ObtenerCarpetaCustomSkinsLMU(ruta), id), RutaPlantillaOficial = f });
                }
            return coches.OrderBy(c => c.NombreMostrado).ToList();
        }

        public static List<CocheSimuladorInfo> ObtenerCochesRF2(string ruta) =>
            CochesDeCarpetas(id => Path.Combine(ObtenerCarpetaSettingsRF2(ruta), id), Path.Combine(ruta, "Installed", "Vehicles"));

        /// <summary>One car per template folder, with its body and window templates.</summary>
        public static List<CocheSimuladorInfo> ObtenerCochesACR(string ruta)
        {
            var coches = CochesDeCarpetas(id => Path.Combine(ObtenerCarpetaLiveriesACR(), id), ObtenerCarpetaTemplatesACR(ruta));
            foreach (var c in coches)
            {
                var archivos = Directory.GetFiles(Path.Combine(ObtenerCarpetaTemplatesACR(ruta), c.Id), "*.*", SearchOption.AllDirectories)
                    .Where(f => Regex.IsMatch(f, @"\.(psd|png|tga|dds)$", RegexOptions.IgnoreCase)).ToList();
                c.RutaPlantillaVentanas = archivos.FirstOrDefault(f => Path.GetFileName(f).Contains("window", StringComparison.OrdinalIgnoreCase)) ?? "";
                c.RutaPlantillaOficial = archivos.FirstOrDefault(f => Path.GetFileName(f).Contains("body", StringComparison.OrdinalIgnoreCase)) ?? "";
            }
            return coches;
        }

        /// <summary>One car per subfolder of the given folders, each name once, sorted by name.</summary>
        private static List<CocheSimuladorInfo> CochesDeCarpetas(Func<string, string> carpetaCoche, params string[] carpetas) =>
            carpetas.Where(c => !string.IsNullOrWhiteSpace(c) && Directory.Exists(c))
                .SelectMany(Directory.GetDirectories).Select(Path.GetFileName)
                .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(id => id)
                .Select(id => new CocheSimuladorInfo { Id = id, NombreMostrado = id, RutaCarpeta = carpetaCoche(id) }).ToList();

        public static string ObtenerCarpetaOverridesAMS2(string rutaSim) => Path.Combine(rutaSim, "Vehicles", "Textures", "CustomLiveries", "Overrides");
        public static string ObtenerCarpetaTemplatesLMU(string rutaSim) => Path.Combine(rutaSim, "Support", "LiveryTemplates");
        public static string ObtenerCarpetaCustomSkinsLMU(string rutaSim) => Path.Combine(rutaSim, "UserData", "Liveries");
        public static string ObtenerCarpetaSettingsRF2(string rutaSim) => Path.Combine(rutaSim, "UserData", "player", "Settings");
        public static string ObtenerCarpetaTemplatesACR(string rutaSim) => Path.Combine(rutaSim, "LiveryTemplates");
        public static string ObtenerCarpetaLiveriesACR() => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Assetto Corsa Rally", "Liveries");

        /// <summary>
        /// The liveries already in the game for a car: ACC's car files of its model, AC Rally's
        /// livery folders, and the image files in the car folder of the others (region maps left out).
        /// </summary>
        public static List<ArchivoSkinSimInfo> ObtenerSkinsExistentesSim(SimuladorEditor sim, string rutaSim, CocheSimuladorInfo coche)
        {
            var lista = new List<ArchivoSkinSimInfo>();
            if (coche == null) return lista;
            if (sim == SimuladorEditor.ACC)
            {
                string cars = Path.Combine(rutaSim ?? "", "Customs", "Cars");
                if (!Directory.Exists(cars)) return lista;
                foreach (string json in Directory.GetFiles(cars, "*.json"))
                {
                    try
                    {
                        using var doc = JsonDocument.Parse(File.ReadAllText(json));
                        var raiz = doc.RootElement;
                        if (!raiz.TryGetProperty("carModelType", out var tipo) || tipo.GetInt32() != coche.AccCarModelType) continue;
                        string nombre = raiz.TryGetProperty("customSkinName", out var n) ? n.GetString() : null;
                        if (string.IsNullOrWhiteSpace(nombre)) continue;
                        string decals = Path.Combine(rutaSim, "Customs", "Liveries", nombre, "decals.png");
                        if (File.Exists(decals)) lista.Add(new ArchivoSkinSimInfo { Nombre = nombre, RutaArchivo = decals });
                    }
                    catch (Exception) { }
                }
                return lista;
            }
            if (string.IsNullOrWhiteSpace(coche.RutaCarpeta) || !Directory.Exists(coche.RutaCarpeta)) return lista;
            if (sim == SimuladorEditor.AssettoCorsaRally)
            {
                foreach (string dir in Directory.GetDirectories(coche.RutaCarpeta))
                {
                    string tex = Directory.GetFiles(dir, "*_livery_albedo.dds").OrderBy(f => f).FirstOrDefault();
                    if (tex != null) lista.Add(new ArchivoSkinSimInfo { Nombre = Path.GetFileName(dir), RutaArchivo = tex });
                }
                return lista;
            }
            foreach (string f in Directory.GetFiles(coche.RutaCarpeta).OrderBy(f => f))
                if (Regex.IsMatch(f, @"\.(dds|tga|png)$", RegexOptions.IgnoreCase) && !Path.GetFileName(f).Contains("_region", StringComparison.OrdinalIgnoreCase))
                    lista.Add(new ArchivoSkinSimInfo { Nombre = Path.GetFileNameWithoutExtension(f), RutaArchivo = f });
            return lista;
        }

        /// <summary>
        /// Deletes the livery at rutaObjetivo with what belongs to it: a livery folder whole
        /// (ACC with its car file, AC Rally), otherwise the file, its region map and its entry in
        /// the AMS2 car XML. Returns the name of what was deleted.
        /// </summary>
        public static string EliminarSkinSimulador(SimuladorEditor sim, string rutaSim, CocheSimuladorInfo coche, string rutaObjetivo)
        {
            if (Directory.Exists(rutaObjetivo))
            {
                Directory.Delete(rutaObjetivo, true);
                return Path.GetFileName(rutaObjetivo.TrimEnd('\\', '/'));
            }
            string carpeta = Path.GetDirectoryName(rutaObjetivo);
            if (sim == SimuladorEditor.ACC || sim == SimuladorEditor.AssettoCorsaRally)
            {
                string nombre = Path.GetFileName(carpeta);
                Directory.Delete(carpeta, true);
                string json = Path.Combine(rutaSim ?? "", "Customs", "Cars", nombre + ".json");
                if (sim == SimuladorEditor.ACC && File.Exists(json)) File.Delete(json);
                return nombre;
            }
            File.Delete(rutaObjetivo);
            string archivo = Path.GetFileName(rutaObjetivo);
            foreach (string region in Directory.GetFiles(carpeta, Path.GetFileNameWithoutExtension(rutaObjetivo) + "_region.*"))
                File.Delete(region);
            string xml = Path.Combine(carpeta, Path.GetFileName(carpeta) + ".xml");
            if (sim == SimuladorEditor.AMS2 && File.Exists(xml))
            {
                XDocument doc = XDocument.Load(xml);
                doc.Root.Elements().Where(e => (string)e.Attribute("TEXTURE") == archivo).Remove();
                doc.Save(xml);
            }
            return archivo;
        }

        /// <summary>
        /// Copies a downloaded livery (a .zip, a single file or a folder) into the game: AC and
        /// AC Rally get a livery folder named after it, ACC its Customs folder (whole when the
        /// download holds Cars or Liveries, else as a livery folder), the others the car's folder.
        /// A download whose only content is one folder is taken from inside that folder.
        /// </summary>
        public static (string Resumen, string RutaDestinoPrincipal) ImportarSkinSimulador(SimuladorEditor sim, string rutaSim, CocheSimuladorInfo coche, string rutaElegida)
        {
            string origen = rutaElegida.TrimEnd('\\', '/'), temporal = null;
            if (File.Exists(origen) && Path.GetExtension(origen).Equals(".zip", StringComparison.OrdinalIgnoreCase))
            {
                temporal = Path.Combine(Path.GetTempPath(), "fensavex_import_" + Guid.NewGuid().ToString("N"));
                ZipFile.ExtractToDirectory(origen, temporal);
                origen = temporal;
            }
            try
            {
                string nombre = Path.GetFileNameWithoutExtension(rutaElegida.TrimEnd('\\', '/'));
                while (Directory.Exists(origen) && Directory.GetFiles(origen).Length == 0 && Directory.GetDirectories(origen).Length == 1
                    && !Regex.IsMatch(Path.GetFileName(Directory.GetDirectories(origen)[0]), "^(Cars|Liveries)$", RegexOptions.IgnoreCase))
                {
                    origen = Directory.GetDirectories(origen)[0];
                    nombre = Path.GetFileName(origen);
                }
                string destino;
                switch (sim)
                {
                    case SimuladorEditor.AssettoCorsa: destino = Path.Combine(coche.RutaCarpeta, "skins", nombre); break;
                    case SimuladorEditor.AssettoCorsaRally: destino = Path.Combine(coche.RutaCarpeta, nombre); break;
                    case SimuladorEditor.ACC:
                        bool customs = Directory.Exists(Path.Combine(origen, "Cars")) || Directory.Exists(Path.Combine(origen, "Liveries"));
                        destino = customs ? Path.Combine(rutaSim, "Customs") : Path.Combine(rutaSim, "Customs", "Liveries", nombre);
                        break;
                    case SimuladorEditor.LeMansUltimate: destino = coche?.RutaCarpeta ?? ObtenerCarpetaCustomSkinsLMU(rutaSim); break;
                    default: destino = coche.RutaCarpeta; break;
                }
                var copiados = new List<string>();
                if (Directory.Exists(origen))
                {
                    foreach (string f in Directory.GetFiles(origen, "*", SearchOption.AllDirectories))
                    {
                        string rel = Path.GetRelativePath(origen, f);
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(destino, rel)));
                        File.Copy(f, Path.Combine(destino, rel), true);
                        copiados.Add(rel);
                    }
                }
                else
                {
                    Directory.CreateDirectory(destino);
                    File.Copy(origen, Path.Combine(destino, Path.GetFileName(origen)), true);
                    copiados.Add(Path.GetFileName(origen));
                }
                return (copiados.Count + ": " + string.Join(", ", copiados.Take(6)) + (copiados.Count > 6 ? ", ..." : ""), destino);
            }
            finally
            {
                if (temporal != null) Directory.Delete(temporal, true);
            }
        }

        /// <summary>
        /// Writes Customs\Liveries\name\ with the chosen file (decals.png or sponsors.png), its
        /// finish as the matching .json, and Customs\Cars\name.json for the car. Returns the livery folder.
        /// </summary>
        public static string ExportarACC(string rutaSim, CocheSimuladorInfo coche, BitmapSource imagen, string nombreSkin, string equipo, string dorsal, string archivo, string tipoPintura)
        {
            string nombre = NombreSeguro(nombreSkin);
            string carpeta = Path.Combine(rutaSim, "Customs", "Liveries", nombre);
            Directory.CreateDirectory(carpeta);
            string png = (archivo ?? "decals.png").Split(' ')[0];
            ProcesadorVinilos.GuardarComoPNG(imagen, Path.Combine(carpeta, png));
            var (metal, rugosidad, barniz) = Acabado(LeerAcabado(tipoPintura));
            File.WriteAllText(Path.Combine(carpeta, Path.ChangeExtension(png, ".json")), JsonSerializer.Serialize(new
            {
                baseRoughness = rugosidad, clearCoat = barniz, clearCoatRoughness = 0.0, metallic = metal
            }));
            int.TryParse(dorsal, out int numero);
            string cars = Path.Combine(rutaSim, "Customs", "Cars");
            Directory.CreateDirectory(cars);
            File.WriteAllText(Path.Combine(cars, nombre + ".json"), JsonSerializer.Serialize(new
            {
                carModelType = coche.AccCarModelType, teamName = equipo ?? "", raceNumber = numero, customSkinName = nombre
            }, new JsonSerializerOptions { WriteIndented = true }));
            return carpeta;
        }

        /// <summary>
        /// Writes paint\car\prefixID.tga; the prefix is what the chosen entry holds before "&lt;ID&gt;"
        /// ("car_", "car_num_", "car_decal_"). Returns the file.
        /// </summary>
        public static string ExportarIRacing(string rutaSim, CocheSimuladorInfo coche, BitmapSource imagen, string customerId, string tipoArchivo)
        {
            string prefijo = tipoArchivo ?? "car_";
            prefijo = prefijo.Contains("<ID>") ? prefijo.Substring(0, prefijo.IndexOf("<ID>")) : prefijo.Split(' ')[0];
            string carpeta = coche.RutaCarpeta ?? Path.Combine(rutaSim, coche.Id);
            Directory.CreateDirectory(carpeta);
            string ruta = Path.Combine(carpeta, prefijo + (customerId ?? "").Trim() + ".tga");
            GuardarComoTGA(imagen, ruta);
            return ruta;
        }

        /// <summary>
        /// Writes Overrides\car\slot_name.dds and lists it under its slot in Overrides\car\car.xml,
        /// replacing an earlier livery of the same slot. Returns the file.
        /// </summary>
        public static string ExportarAMS2(string rutaSim, CocheSimuladorInfo coche, BitmapSource imagen, string nombreSkin, string slot)
        {
            string carpeta = Path.Combine(ObtenerCarpetaOverridesAMS2(rutaSim), coche.Id);
            Directory.CreateDirectory(carpeta);
            string archivo = (slot ?? "").Trim() + "_" + NombreSeguro(nombreSkin) + ".dds";
            ProcesadorVinilos.GuardarComoDDS(imagen, Path.Combine(carpeta, archivo), true);
            string xml = Path.Combine(carpeta, coche.Id + ".xml");
            XDocument doc = File.Exists(xml) ? XDocument.Load(xml) : new XDocument(new XElement("CUSTOM_LIVERIES"));
            doc.Root.Elements().Where(e => (string)e.Attribute("LIVERY_ID") == (slot ?? "").Trim()).Remove();
            doc.Root.Add(new XElement("LIVERY_OVERRIDE", new XAttribute("LIVERY_ID", (slot ?? "").Trim()), new XAttribute("NAME", nombreSkin ?? ""), new XAttribute("TEXTURE", archivo)));
            doc.Save(xml);
            return Path.Combine(carpeta, archivo);
        }

        /// <summary>Writes the car's customskin.tga and, with a PBR map, customskin_region.tga. Returns the file.</summary>
        public static string ExportarLMU(string rutaSim, CocheSimuladorInfo coche, BitmapSource imagen, string nombreSkin, BitmapSource mapaPBR)
        {
            string carpeta = coche?.RutaCarpeta ?? ObtenerCarpetaCustomSkinsLMU(rutaSim);
            Directory.CreateDirectory(carpeta);
            string ruta = Path.Combine(carpeta, "customskin.tga");
            GuardarComoTGA(imagen, ruta);
            if (mapaPBR != null) GuardarComoTGA(mapaPBR, Path.Combine(carpeta, "customskin_region.tga"));
            return ruta;
        }

        /// <summary>Writes Settings\car\alt_name.dds and, with a PBR map, alt_name_region.dds. Returns the file.</summary>
        public static string ExportarRF2(string rutaSim, CocheSimuladorInfo coche, BitmapSource imagen, string nombreSkin, BitmapSource mapaPBR)
        {
            string carpeta = coche.RutaCarpeta ?? Path.Combine(ObtenerCarpetaSettingsRF2(rutaSim), coche.Id);
            Directory.CreateDirectory(carpeta);
            string nombre = NombreSeguro(nombreSkin);
            if (!nombre.StartsWith("alt_", StringComparison.OrdinalIgnoreCase)) nombre = "alt_" + nombre;
            string ruta = Path.Combine(carpeta, nombre + ".dds");
            ProcesadorVinilos.GuardarComoDDS(imagen, ruta, true);
            if (mapaPBR != null) ProcesadorVinilos.GuardarComoDDS(mapaPBR, Path.Combine(carpeta, nombre + "_region.dds"), true);
            return ruta;
        }

        /// <summary>
        /// Writes Liveries\car\name\ with body_ or window_livery_albedo.dds and livery.json holding
        /// the base coat, the stickers switch and the rim colour. Returns the livery folder.
        /// </summary>
        public static string ExportarACR(string rutaSim, CocheSimuladorInfo coche, BitmapSource imagen, string nombreSkin, bool soloVentanas, bool pegatinas, string tipoPintura, string colorLlantas)
        {
            string carpeta = Path.Combine(coche.RutaCarpeta ?? Path.Combine(ObtenerCarpetaLiveriesACR(), coche.Id), NombreSeguro(nombreSkin));
            Directory.CreateDirectory(carpeta);
            ProcesadorVinilos.GuardarComoDDS(imagen, Path.Combine(carpeta, soloVentanas ? "window_livery_albedo.dds" : "body_livery_albedo.dds"), true);
            var (metal, rugosidad, barniz) = Acabado(LeerAcabado(tipoPintura));
            string llantas = colorLlantas switch
            {
                "Negro" => "#101010", "Antracita" => "#3A3D40", "Plata" => "#C0C0C0", "Dorado" => "#D4AF37", _ => "#FFFFFF"
            };
            File.WriteAllText(Path.Combine(carpeta, "livery.json"), JsonSerializer.Serialize(new
            {
                Name = nombreSkin ?? "", BaseCoat = new { Metallic = metal, Roughness = rugosidad, ClearCoat = barniz },
                UseStickers = pegatinas, RimParams = new { Color = llantas }
            }, new JsonSerializerOptions { WriteIndented = true }));
            return carpeta;
        }

        /// <summary>
        /// Colour of a finish in the PBR region map: red is metalness, green roughness and blue
        /// clear coat, the same for every simulator.
        /// </summary>
        public static Color ObtenerColorMapaPBR(AcabadoCapaPBR acabado, SimuladorEditor sim)
        {
            var (metal, rugosidad, barniz) = Acabado(acabado);
            return Color.FromRgb((byte)Math.Round(metal * 255), (byte)Math.Round(rugosidad * 255), (byte)Math.Round(barniz * 255));
        }

        private static (double Metal, double Rugosidad, double Barniz) Acabado(AcabadoCapaPBR acabado) => acabado switch
        {
            AcabadoCapaPBR.Satinado => (0.0, 0.45, 0.5),
            AcabadoCapaPBR.Mate => (0.0, 0.9, 0.0),
            AcabadoCapaPBR.Metalico => (1.0, 0.35, 1.0),
            AcabadoCapaPBR.Cromo => (1.0, 0.05, 1.0),
            AcabadoCapaPBR.Carbono or AcabadoCapaPBR.Fibra => (0.0, 0.3, 1.0),
            AcabadoCapaPBR.Neopreno => (0.0, 0.95, 0.0),
            _ => (0.0, 0.1, 1.0)
        };

        /// <summary>A finish named in the export dialog ("Metálico" included); Brillo for any other text.</summary>
        private static AcabadoCapaPBR LeerAcabado(string texto)
        {
            string sinAcentos = new string((texto ?? "").Normalize(NormalizationForm.FormD)
                .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
            return Enum.TryParse(sinAcentos, true, out AcabadoCapaPBR a) ? a : AcabadoCapaPBR.Brillo;
        }

        private static string NombreSeguro(string nombre)
        {
            string limpio = Regex.Replace(nombre ?? "", @"[^a-zA-Z0-9_\-]", "_");
            return limpio.Length == 0 ? "skin" : limpio;
        }

        /// <summary>Writes an uncompressed 32-bit TGA with its origin at the top left.</summary>
        public static void GuardarComoTGA(BitmapSource imagen, string ruta)
        {
            byte[] px = ProcesadorVinilos.ConvertirABgra(imagen, out int ancho, out int alto);
            using var bw = new BinaryWriter(File.Create(ruta));
            bw.Write(new byte[] { 0, 0, 2, 0, 0, 0, 0, 0, 0, 0, 0, 0 });
            bw.Write((ushort)ancho);
            bw.Write((ushort)alto);
            bw.Write((byte)32);
            bw.Write((byte)0x28);
            bw.Write(px);
        }

        /// <summary>Reads a true-colour or grayscale TGA, raw or run-length encoded, into a BGRA32 bitmap.</summary>
        public static BitmapSource CargarTGA(string ruta)
        {
            byte[] d = File.ReadAllBytes(ruta);
            int tipo = d[2], ancho = d[12] | d[13] << 8, alto = d[14] | d[15] << 8, bytesPx = d[16] / 8;
            bool gris = tipo == 3 || tipo == 11, rle = tipo >= 9;
            if (tipo != 2 && tipo != 3 && tipo != 10 && tipo != 11) throw new NotSupportedException("TGA " + tipo);
            int pos = 18 + d[0] + (d[1] == 1 ? (d[5] | d[6] << 8) * ((d[7] + 7) / 8) : 0);
            byte[] px = new byte[ancho * alto * 4];
            int n = 0, total = ancho * alto;
            void Pixel(int p)
            {
                int y = n / ancho, x = n % ancho;
                if ((d[17] & 0x20) == 0) y = alto - 1 - y;
                int o = (y * ancho + x) * 4;
                px[o] = d[p]; px[o + 1] = gris ? d[p] : d[p + 1]; px[o + 2] = gris ? d[p] : d[p + 2];
                px[o + 3] = bytesPx == 4 ? d[p + 3] : bytesPx == 2 ? d[p + 1] : (byte)255;
                n++;
            }
            while (n < total)
            {
                if (!rle) { Pixel(pos); pos += bytesPx; continue; }
                int cabecera = d[pos++], cuenta = (cabecera & 0x7F) + 1;
                for (int i = 0; i < cuenta && n < total; i++)
                {
                    Pixel(pos);
                    if ((cabecera & 0x80) == 0 || i == cuenta - 1) pos += bytesPx;
                }
            }
            return ProcesadorVinilos.CrearBitmap(px, ancho, alto);
        }
    }
}
