/*
 * Serves a live image of one WPF element over HTTP on port 8080 and turns taps on the remote page
 * into calls on the main window. Iniciar starts an HttpListener and a background accept loop.
 * Every request gets its own task, is checked against the random key, then is routed by path.
 * /video streams JPEG frames rendered on the UI thread, /clic forwards relative coordinates to the
 * window, and any other path returns a page that shows the stream and sends taps. The shared
 * activo flag keeps all loops running until Detener clears it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace DashboardSimRacing
{
    public class ServidorTablet
    {
        private HttpListener listener;
        private bool activo;
        /// <summary>
        /// Set by Iniciar and read by every /video loop; frames are rendered from whatever element
        /// was passed there.
        /// </summary>
        private UIElement panelAEmitir;

        /// <summary>
        /// Filled once in the constructor by a DNS lookup; it is the address a device on the same
        /// network would use, and it is not read from the listener.
        /// </summary>
        public string IpLocal { get; private set; }
        // Random key for this run: every request must carry it as ?k=, so only a device given the
        // address with the key can watch the screen or send touches.
        public string Clave { get; } = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));

        public ServidorTablet()
        {
            IpLocal = ObtenerIpLocal();
        }

        /// <summary>
        /// Calling it again while running changes nothing, including the panel. The * prefix binds
        /// every host name on port 8080, and HttpListener.Start can refuse this without a URL
        /// reservation or administrator rights. The exception is logged and rethrown, leaving
        /// activo false, so a later call tries again with a new listener.
        /// </summary>
        public void Iniciar(UIElement panel)
        {
            if (activo) return;
            panelAEmitir = panel;

            listener = new HttpListener();
            listener.Prefixes.Add("http://*:8080/");

            try
            {
                listener.Start();
                activo = true;
                // The accept loop runs off the UI thread and is not awaited, so Iniciar returns as
                // soon as the listener has started.
                Task.Run(() => EscucharClientes());
            }
            catch (Exception ex) { Console.WriteLine("Error al iniciar servidor: " + ex.Message); throw; }
        }

        /// <summary>
        /// activo is cleared before Stop so every loop exits. A pending GetContextAsync fails once
        /// the listener stops, the empty catch swallows it, and the while test then sees false.
        /// Open /video loops end at their next pass, when a write fails or the flag is checked.
        /// </summary>
        public void Detener()
        {
            activo = false;
            if (listener != null && listener.IsListening) { listener.Stop(); listener.Close(); }
        }

        private async Task EscucharClientes()
        {
            while (activo)
            {
                try
                {
                    var contexto = await listener.GetContextAsync();
                    // Each request runs in its own task because a /video request never returns
                    // while the server is active. Without this, one viewer would block clicks and
                    // page loads.
                    _ = Task.Run(() => ProcesarCliente(contexto));
                }
                catch { }
            }
        }

        private async Task ProcesarCliente(HttpListenerContext contexto)
        {
            var request = contexto.Request;
            var respuesta = contexto.Response;

            try
            {
                // Checked before any routing, so every path, including the page itself, needs the
                // key. A missing k reads as null and fails the comparison.
                if (request.QueryString["k"] != Clave) { respuesta.StatusCode = 403; respuesta.Close(); return; }
                if (request.Url.AbsolutePath == "/video")
                {
                    // A multipart response whose parts replace each other, so a browser image
                    // element shows each new JPEG as it arrives.
                    respuesta.ContentType = "multipart/x-mixed-replace; boundary=--frame";
                    var output = respuesta.OutputStream;

                    // Runs until Detener. If the viewer disconnects, a write throws, and the outer
                    // catch aborts the response, ending this task.
                    while (activo && respuesta.OutputStream != null)
                    {
                        // Capturamos el volcado a pixeles al doble de resolución...
                        byte[] frame = null;
                        if (Application.Current != null)
                        {
                            // The element may only be rendered on the UI thread. Invoke blocks
                            // this task until the frame has been encoded there.
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                try
                                {
                                    int w = (int)panelAEmitir.RenderSize.Width;
                                    int h = (int)panelAEmitir.RenderSize.Height;

                                    // A zero size, as before first layout or when the element is
                                    // collapsed, yields no frame; the loop then just waits and
                                    // tries again.
                                    if (w > 0 && h > 0)
                                    {
                                        // Example: a panel laid out at 400 by 240 gives an 800 by
                                        // 480 bitmap at 192 DPI, so the same layout is drawn with
                                        // twice the pixels in each direction.
                                        double scale = 2.0;
                                        var renderTarget = new System.Windows.Media.Imaging.RenderTargetBitmap((int)(w * scale), (int)(h * scale), 96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
                                        renderTarget.Render(panelAEmitir);

                                        var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder();
                                        encoder.QualityLevel = 95; // Calidad nítida...
                                        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(renderTarget));

                                        using (var ms = new MemoryStream())
                                        {
                                            encoder.Save(ms);
                                            frame = ms.ToArray();
                                        }
                                    }
                                }
                                catch { }
                            });
                        }

                        if (frame != null)
                        {
                            // Each part carries its own type and length, followed by the JPEG
                            // bytes and a trailing CRLF before the next delimiter.
                            var header = Encoding.ASCII.GetBytes($"\r\n--frame\r\nContent-Type: image/jpeg\r\nContent-Length: {frame.Length}\r\n\r\n");
                            await output.WriteAsync(header, 0, header.Length);
                            await output.WriteAsync(frame, 0, frame.Length);
                            await output.WriteAsync(Encoding.ASCII.GetBytes("\r\n"), 0, 2);
                            await output.FlushAsync();
                        }

                        // The 33 ms wait comes on top of render and send time, so the stream
                        // reaches at most about 30 frames per second.
                        await Task.Delay(33); // Mantenemos los fotogramas activos...
                    }
                }
                else if (request.Url.AbsolutePath == "/clic")
                {
                    string xStr = request.QueryString["x"];
                    string yStr = request.QueryString["y"];

                    if (double.TryParse(xStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double xRelativo) &&
                        double.TryParse(yStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double yRelativo))
                    {
                        if (Application.Current != null)
                        {
                            Application.Current.Dispatcher.Invoke(() =>
                            {
                                ProcesarToqueDelUsuario(xRelativo, yRelativo);
                            });
                        }
                    }

                    // OK is sent even when the numbers fail to parse; a bad request simply causes
                    // no touch.
                    byte[] ok = Encoding.UTF8.GetBytes("OK");
                    respuesta.ContentLength64 = ok.Length;
                    await respuesta.OutputStream.WriteAsync(ok, 0, ok.Length);
                    respuesta.OutputStream.Close();
                }
                else
                {
                    // HTML con pantalla completa forzada al tocar...
                    string html = @"<html>
                    <head>
                        <meta name='viewport' content='width=device-width, initial-scale=1.0, maximum-scale=1.0, user-scalable=no'>
                        <meta name='apple-mobile-web-app-capable' content='yes'>
                        <meta name='mobile-web-app-capable' content='yes'>
                        <title>FENSAVEX Studio Pro</title>
                        <style>
                            body { margin:0; padding:0; background-color:black; overflow:hidden; touch-action:none; }
                            img { width:100vw; height:100vh; object-fit:contain; }
                        </style>
                    </head>
                    <body>
                        <img src='/video?k=CLAVE' id='visor' />
                        <script>
                            function abrirPantallaCompleta() {
                                var el = document.documentElement;
                                var request = el.requestFullscreen || el.webkitRequestFullScreen || el.mozRequestFullScreen || el.msRequestFullscreen;
                                if (request && !document.fullscreenElement) { request.call(el); }
                            }

                            document.addEventListener('pointerdown', function(e) {
                                abrirPantallaCompleta();
                                
                                var img = document.getElementById('visor');
                                var imgW = img.naturalWidth;
                                var imgH = img.naturalHeight;
                                if(!imgW || !imgH) return;

                                var rect = img.getBoundingClientRect();
                                var ratio = Math.min(rect.width / imgW, rect.height / imgH);
                                var visualW = imgW * ratio;
                                var visualH = imgH * ratio;

                                var offsetX = (rect.width - visualW) / 2;
                                var offsetY = (rect.height - visualH) / 2;

                                var clickX = e.clientX - rect.left - offsetX;
                                var clickY = e.clientY - rect.top - offsetY;

                                if (clickX < 0 || clickX > visualW || clickY < 0 || clickY > visualH) return;

                                var relX = clickX / visualW;
                                var relY = clickY / visualH;

                                fetch('/clic?k=CLAVE&x=' + relX.toFixed(4) + '&y=' + relY.toFixed(4));
                            });
                        </script>
                    </body>
                    </html>";
                    // The key replaces CLAVE in both the /video and /clic URLs of the page, so the
                    // page's own requests pass the key check.
                    byte[] buffer = Encoding.UTF8.GetBytes(html.Replace("CLAVE", Clave));
                    respuesta.ContentLength64 = buffer.Length;
                    respuesta.ContentType = "text/html; charset=utf-8";
                    await respuesta.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                    respuesta.OutputStream.Close();
                }
            }
            catch { respuesta.Abort(); }
        }

        /// <summary>
        /// Runs on the UI thread through Invoke. It hands the fractions to the main window only
        /// when that window is a MainWindow. Any exception is swallowed here so it does not reach
        /// the request task.
        /// </summary>
        private void ProcesarToqueDelUsuario(double xRelativo, double yRelativo)
        {
            try
            {
                if (Application.Current != null)
                {
                    MainWindow main = Application.Current.MainWindow as MainWindow;
                    if (main != null)
                    {
                        main.ProcesarToqueDesdeTablet(xRelativo, yRelativo);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Takes the first IPv4 address the host name resolves to, so with several adapters the
        /// order of the DNS result decides which one is shown. With none, it falls back to
        /// loopback.
        /// </summary>
        private string ObtenerIpLocal()
        {
            foreach (var ip in Dns.GetHostEntry(Dns.GetHostName()).AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork) return ip.ToString();
            }
            return "127.0.0.1";
        }
    }
}
