/*
 * Handles saving and loading dashboard projects, validating loaded project XAML, managing
 * rear-view camera profiles, and prompting for the PRO license. A project is the canvas size plus
 * one record per canvas widget, holding its position, Z order, its XAML from XamlWriter and any
 * button action. The record list is written with XmlSerializer and stored as Base64 text of the
 * UTF-8 XML. Loading reverses those steps and runs every widget's XAML through
 * ComprobarXamlProyecto before the canvas is touched. Camera profiles are small
 * "retrovisor_<name>.txt" files in the application folder that hold the four numbers of
 * areaCaptura.
 */
#nullable disable
using System;
using System.IO; // Para manejar archivos de texto
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Pfim;
using System.Windows.Interop; 
using vJoyInterfaceWrap;
using System.Speech.Recognition;
using Microsoft.Win32;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;
using System.Windows.Threading;
using System.Xml.Serialization;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {

/// <summary>
/// Saving needs PRO; without it the license dialog opens, and only a true result lets the save go
/// on and turns esVersionPro on for the rest of the session.
/// </summary>
private void BotonGuardarProyecto_Click(object s, RoutedEventArgs e) 
{ 
    if (!esVersionPro) 
    { 
        VentanaLicencia vLic = new VentanaLicencia(idiomaActual); 
        if (vLic.ShowDialog() == true) esVersionPro = true; else return; 
    } 
    try
    {
        // Apagamos la simulación si está en marcha antes de guardar
        if (simActiva) 
        {
            BtnSimulacion_Click(null, null); 
        }

        // Quitamos cualquier marco de selección de la pantalla antes de guardar
        elementoSeleccionadoActual = null;
        ActualizarMarcoSeleccion();

        SaveFileDialog s1 = new SaveFileDialog { 
            Title = idiomaActual == "en" ? "Save Project" : "Guardar Proyecto", 
            Filter = "FENSAVEX Studio Pro Project (*.dsrpro)|*.dsrpro", 
            DefaultExt = ".dsrpro" 
        };
        
        if (s1.ShowDialog() == true)
        {
            // ResW and ResH store the canvas size so loading can give the canvas, its container
            // and the guide grid layer that size again.
            ProyectoFENSAVEX p = new ProyectoFENSAVEX { ResW = LienzoDashboard.Width, ResH = LienzoDashboard.Height };
            
            // Only FrameworkElement children are saved, because loading casts each parsed element
            // back to FrameworkElement.
            foreach (UIElement c in LienzoDashboard.Children) 
            { 
                // El marco de selección no se guarda
                if (c != MarcoSeleccion && c is FrameworkElement f) 
                { 
                    // Position and Z index are attached properties, so they are stored as separate
                    // fields; loading sets them again on the parsed element.
                    var ed = new ElementoFENSAVEX { 
                        X = Canvas.GetLeft(f), 
                        Y = Canvas.GetTop(f), 
                        Z = Panel.GetZIndex(f), 
                        Xaml = System.Windows.Markup.XamlWriter.Save(f)
                    };
                    
                    // Actions sit in dicAcciones keyed by the element instance, not in the
                    // element, so they must be copied into the record or they are lost.
                    if (dicAcciones.ContainsKey(f))
                    {
                        ed.AccionTipo = dicAcciones[f].Tipo;
                        ed.AccionComando = dicAcciones[f].Comando;
                    }
                    p.Elementos.Add(ed); 
                } 
            }
            
            XmlSerializer xs = new XmlSerializer(typeof(ProyectoFENSAVEX));
            using (StringWriter sw = new StringWriter())
            {
                xs.Serialize(sw, p);
                // The file is the serialized XML turned to UTF-8 bytes and then to Base64; a file
                // holding "<a/>" would store "PGEvPg==".
                File.WriteAllText(s1.FileName, Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(sw.ToString())));
            }
            
            MessageBox.Show(idiomaActual == "en" ? "Project saved securely." : "Proyecto guardado y blindado correctamente.", "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }
    catch (Exception ex) 
    { 
        MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error); 
    }
}

/// <summary>
/// Opening needs no license, but any failure in reading, decoding, validation or parsing ends in
/// the catch, which shows one generic corrupt-file message.
/// </summary>
private void BotonAbrirProyecto_Click(object s, RoutedEventArgs e)
{
    try
    {
        // Apagamos la simulación antes de cargar el proyecto nuevo
        if (simActiva) 
        {
            BtnSimulacion_Click(null, null); 
        }

        OpenFileDialog o1 = new OpenFileDialog { 
            Title = idiomaActual == "en" ? "Open Project" : "Abrir Proyecto", 
            Filter = "FENSAVEX Studio Pro Project (*.dsrpro)|*.dsrpro" 
        };
        
        if (o1.ShowDialog() == true)
        {
            string d = File.ReadAllText(o1.FileName);
            // Reverses the save encoding; a file that is not valid Base64 throws here, before
            // anything on screen changes.
            string x = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(d));
            
            XmlSerializer xs = new XmlSerializer(typeof(ProyectoFENSAVEX));
            using (StringReader sr = new StringReader(x))
            {
                var p = (ProyectoFENSAVEX)xs.Deserialize(sr);
                // Every widget is validated before MenuLimpiarLienzo_Click runs, so a rejected
                // file throws while the current design is still on the canvas.
                foreach (var ed in p.Elementos) ComprobarXamlProyecto(ed.Xaml);
                
                // Limpiamos siempre el lienzo antes de cargar lo nuevo
                MenuLimpiarLienzo_Click(null, null);
                
                // Ajustamos tamaño del lienzo
                LienzoDashboard.Width = p.ResW; LienzoDashboard.Height = p.ResH;
                ContenedorLienzo.Width = p.ResW; ContenedorLienzo.Height = p.ResH;
                CapaCuadriculaGuia.Width = p.ResW; CapaCuadriculaGuia.Height = p.ResH;
                
                // Cargamos todos los elementos
                foreach (var ed in p.Elementos)
                {
                    // Parsing gives new element instances, so their events are wired again by
                    // ConfigurarEventosElemento before they are added.
                    FrameworkElement f = (FrameworkElement)System.Windows.Markup.XamlReader.Parse(ed.Xaml);
                    Canvas.SetLeft(f, ed.X); 
                    Canvas.SetTop(f, ed.Y); 
                    Panel.SetZIndex(f, ed.Z);
                    
                    ConfigurarEventosElemento(f);
                    LienzoDashboard.Children.Add(f);
                    
                    // A record with type 0 and an empty command counts as having no action, so no
                    // dicAcciones entry is made for it.
                    if (ed.AccionTipo > 0 || !string.IsNullOrEmpty(ed.AccionComando))
                        dicAcciones[f] = new AccionBoton { Tipo = ed.AccionTipo, Comando = ed.AccionComando };
                }
            }
        }
    }
    catch (Exception) 
    { 
        MessageBox.Show(idiomaActual == "en" ? "Corrupted or invalid file." : "El archivo está corrupto o no es de FENSAVEX Studio Pro.", "Error de Seguridad", MessageBoxButton.OK, MessageBoxImage.Error); 
    }
}

// A project file may come from anyone, so before anything is loaded its widgets may hold only the
// WPF elements, shapes, brushes, images, effects, transforms and grid definitions the editor saves;
// any other type, and the factory and argument directives that call methods, make it invalid.
private static readonly string[] EspaciosXamlProyecto = { "System.Windows", "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Shapes", "System.Windows.Media", "System.Windows.Media.Imaging", "System.Windows.Media.Effects" };

/// <summary>
/// Walks the XAML node stream without creating any objects and throws InvalidDataException at the
/// first member or type outside the allowed set.
/// </summary>
private static void ComprobarXamlProyecto(string xaml)
{
    // The WPF schema context lets WPF XAML names such as Button or SolidColorBrush resolve to
    // their CLR types for the checks below.
    using (var r = new System.Xaml.XamlXmlReader(new StringReader(xaml), System.Windows.Markup.XamlReader.GetWpfSchemaContext()))
    {
        while (r.Read())
        {
            // x:FactoryMethod and x:Arguments make XAML call a method or constructor with
            // arguments, so either one rejects the whole file.
            if (r.NodeType == System.Xaml.XamlNodeType.StartMember && (r.Member == System.Xaml.XamlLanguage.FactoryMethod || r.Member == System.Xaml.XamlLanguage.Arguments))
                throw new InvalidDataException(r.Member.Name);
            if (r.NodeType != System.Xaml.XamlNodeType.StartObject) continue;
            // A type the schema cannot map to a CLR type becomes object, whose namespace is
            // System, so it fails the namespace test.
            Type t = r.Type.UnderlyingType ?? typeof(object);
            // For example Button (System.Windows.Controls, a Visual), SolidColorBrush
            // (System.Windows.Media, a Freezable) and ColumnDefinition (a DefinitionBase) pass;
            // Frame and WebBrowser are refused by name even though their namespace is listed.
            bool permitido = t == typeof(string) || t.IsPrimitive || t == typeof(System.Windows.Markup.NullExtension)
                || (Array.IndexOf(EspaciosXamlProyecto, t.Namespace) >= 0 && t != typeof(Frame) && t != typeof(WebBrowser)
                    && (typeof(System.Windows.Media.Visual).IsAssignableFrom(t) || typeof(Freezable).IsAssignableFrom(t) || typeof(DefinitionBase).IsAssignableFrom(t)));
            if (!permitido) throw new InvalidDataException(t.FullName);
        }
    }
}



private void CargarListaPerfilesCamara()
{
    // Seguro anti-fallos: Si la ventana no está abierta, salimos sin error
    if (ComboPerfilesCamara == null) return;

    ComboPerfilesCamara.Items.Clear();
    // Profiles are found only in the application base folder, and only by the "retrovisor_" prefix
    // and the .txt extension.
    string[] archivosPerfiles = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "retrovisor_*.txt");
    
    foreach (var perfil in archivosPerfiles)
    {
        // "retrovisor_F1.txt" becomes "F1"; Replace removes every "retrovisor_" in the name, not
        // only the prefix.
        string nombreJuego = System.IO.Path.GetFileNameWithoutExtension(perfil).Replace("retrovisor_", "");
        ComboPerfilesCamara.Items.Add(nombreJuego);
    }
}

/// <summary>
/// The typed name goes straight into the file name, so saving again under the same name overwrites
/// that profile.
/// </summary>
private void BtnGuardarCamara_Click(object sender, RoutedEventArgs e)
{
    string juegoEscrito = InputNombreJuego.Text.Trim();
    // "Nuevo Juego..." is treated as no name, the same as empty or blank text.
    if (string.IsNullOrEmpty(juegoEscrito) || juegoEscrito == "Nuevo Juego...") 
    { 
        MessageBox.Show("Escribe un nombre para el juego."); 
        return; 
    }
    
    try
    {
        string rutaArchivo = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"retrovisor_{juegoEscrito}.txt");
        // Stored as one comma-joined line, e.g. X=100, Y=50, Width=640, Height=360 gives
        // "100,50,640,360".
        File.WriteAllText(rutaArchivo, $"{areaCaptura.X},{areaCaptura.Y},{areaCaptura.Width},{areaCaptura.Height}");
    }
    catch (Exception ex)
    {
        MessageBox.Show("Error: " + ex.Message, "Gestor de Cámaras", MessageBoxButton.OK, MessageBoxImage.Error);
        return;
    }

    MessageBox.Show($"¡Retrovisor para {juegoEscrito} guardado y blindado!", "Gestor de Cámaras"); 
    // The list is rebuilt after every save, so a new profile shows up in the combo at once.
    CargarListaPerfilesCamara();
}

/// <summary>
/// Selecting a profile changes areaCaptura directly; Clear() on the combo can also raise this
/// event, with SelectedItem then null.
/// </summary>
private void ComboPerfilesCamara_SelectionChanged(object sender, SelectionChangedEventArgs e)
{
    if (ComboPerfilesCamara.SelectedItem == null) return;
    
    string juego = ComboPerfilesCamara.SelectedItem.ToString();
    string rutaArchivo = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, $"retrovisor_{juego}.txt");
    
    if (File.Exists(rutaArchivo))
    {
        string[] coordenadas = File.ReadAllText(rutaArchivo).Split(',');
        // Text that does not split into exactly four parts is ignored and leaves areaCaptura
        // unchanged; each part is read with int.Parse, as whole numbers.
        if (coordenadas.Length == 4) 
        { 
            areaCaptura.X = int.Parse(coordenadas[0]); 
            areaCaptura.Y = int.Parse(coordenadas[1]); 
            areaCaptura.Width = int.Parse(coordenadas[2]); 
            areaCaptura.Height = int.Parse(coordenadas[3]); 
        }
    }
}




/// <summary>
/// Exports nothing itself; it only reports or offers the PRO license, and telemetry is said to
/// connect when START is pressed.
/// </summary>
private void BotonExportar_Click(object s, RoutedEventArgs e) 
{ 
    if (!esVersionPro) 
    { 
        if (MessageBox.Show(
            idiomaActual == "en" ? 
                "To bring your dashboards to life on the track and connect them to real telemetry, you need a PRO license.\n\nGet your lifetime license at licencias-paneles.example" : 
                "Para dar vida a tus paneles en pista y conectarlos a la telemetría real de SimHub, necesitas una licencia PRO.\n\nConsigue tu licencia de por vida en licencias-paneles.example\n\n¿Ya tienes una clave de licencia?", 
            "FENSAVEX Studio Pro - Licencia Requerida", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) 
        { 
            // The license window always opens in Spanish here, whatever idiomaActual holds.
            VentanaLicencia v2 = new VentanaLicencia("es"); 
            if (v2.ShowDialog() == true) 
            { 
                esVersionPro = true; 
                MessageBox.Show("¡Ya eres PRO! El sistema de telemetría se conectará automáticamente al pulsar START.", "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Information); 
            } 
        } 
    } 
    else
    {
        // [PRO]: Este mensaje es el que verá el cliente real
        MessageBox.Show("Tu versión PRO ya está activa. El sistema de telemetría se conectará automáticamente al pulsar START.", "FENSAVEX Studio Pro", MessageBoxButton.OK, MessageBoxImage.Information);
    }
}





/// <summary>
/// The skins editor receives the current language and license state and runs modally with this
/// window as owner.
/// </summary>
private void BtnAbrirEditorSkins_Click(object sender, RoutedEventArgs e)
{
    VentanaEditorSkins ventanaSkins = new VentanaEditorSkins(this.idiomaActual, this.esVersionPro);
    ventanaSkins.Owner = this; 
    ventanaSkins.ShowDialog();

    // A license activated in the editor is carried back here; closing the editor never sets
    // esVersionPro back to false.
    if (ventanaSkins.LicenciaProActivada)
    {
        this.esVersionPro = true;
    }
}
    }
}
