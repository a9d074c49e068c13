/*
 * Builds two modal dialogs for the skin editor, one composing a styled text decal and one
 * composing a driver sticker, along with the static renderer behind the sticker. Each dialog
 * creates its controls in code and keeps a local preview routine that rerenders into a captured
 * ultimoRender variable whenever any input changes, showing the result in a bordered Image. The
 * insert button hands the latest render to InsertarNuevaCapaVinilo with a layer label and closes
 * the dialog. The sticker renderer first measures the name and blood-type text, sizes a bitmap
 * from those measurements, and then draws background, flag, name and blood type into it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DashboardSimRacing
{
    /// <summary>
    /// 📝 Panel de Diseño de Skins Potente: Editor de texto con fuentes, negrita, cursiva y borde.
    /// </summary>
    public partial class VentanaEditorSkins : Window
    {
        /// <summary>
        /// Opens the text decal dialog, where every control change regenerates the preview bitmap
        /// through GenerarTextoVinilo and the insert button pushes the last preview onto the canvas
        /// as a new layer.
        /// </summary>
        private void BtnAnadirTexto_Click(object sender, RoutedEventArgs e)
        {
            var dlg = CrearDialogoOscuro(T("BTN_ANADIR_TEXTO"), 480, 420);
            var panel = new StackPanel { Margin = new Thickness(16) };

            var txtInput = CrearCampoTexto(panel, T("TEXTO_CONTENIDO:"), "FENSAVEX RACING");

            panel.Children.Add(new TextBlock { Text = T("TEXTO_FUENTE:"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 6, 0, 4) });
            var cmbFuente = new ComboBox { Height = 30, Background = BrushHex("#E2E8F0"), Foreground = BrushHex("#0F172A") };
            string[] fuentesBase = new[] { "Impact", "Arial Black", "Segoe UI", "Bahnschrift", "Consolas", "Georgia" };
            foreach (var f in fuentesBase) cmbFuente.Items.Add(f);
            // The first font is selected before SelectionChanged is subscribed, so no preview runs
            // during setup; the explicit ActualizarPrev call further down produces the first
            // render.
            cmbFuente.SelectedIndex = 0;
            panel.Children.Add(cmbFuente);

            var chkPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 8) };
            var chkNegrita = new CheckBox { Content = "Bold", IsChecked = true, Foreground = Brushes.White, Margin = new Thickness(0, 0, 16, 0) };
            var chkCursiva = new CheckBox { Content = "Italic", IsChecked = true, Foreground = Brushes.White };
            chkPanel.Children.Add(chkNegrita);
            chkPanel.Children.Add(chkCursiva);
            panel.Children.Add(chkPanel);

            panel.Children.Add(new TextBlock { Text = T("TEXTO_BORDE:"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 2, 0, 4) });
            // The outline thickness ranges from 0 to 14 and starts at 4; the slider's raw double
            // value is passed straight to the renderer.
            var sliderBorde = new Slider { Minimum = 0, Maximum = 14, Value = 4 };
            panel.Children.Add(sliderBorde);

            var imgPrev = new Image { Height = 110, Stretch = Stretch.Uniform, Margin = new Thickness(0, 10, 0, 10) };
            var borderPrev = new Border { Background = BrushHex("#090E1A"), BorderBrush = BrushHex("#334155"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
            borderPrev.Child = imgPrev;
            panel.Children.Add(borderPrev);

            // Picks an outline colour that contrasts with the active colour by summing its RGB
            // channels: for example, (255, 200, 0) sums to 455, which is above 380, so the outline
            // is black, while (200, 30, 30) sums to 260 and gets white. This choice is made once
            // when the dialog opens, while colorActivo itself is read on every preview.
            Color colorBorde = colorActivo.R + colorActivo.G + colorActivo.B > 380 ? Colors.Black : Colors.White;
            // Shared by the preview routine and both insertion paths, so whatever was last
            // previewed is exactly what gets inserted.
            BitmapSource? ultimoRender = null;

            void ActualizarPrev()
            {
                // Trim keeps surrounding spaces out of the decal; "FENSAVEX" applies only when Text is
                // null, so an emptied box is rendered as an empty string.
                string txt = txtInput.Text?.Trim() ?? "FENSAVEX";
                string fuente = cmbFuente.SelectedItem?.ToString() ?? "Arial Black";
                bool bold = chkNegrita.IsChecked == true;
                bool ital = chkCursiva.IsChecked == true;
                double t = sliderBorde.Value;

                // Stores the bitmap in ultimoRender before showing it, so the insert button always
                // sees the same image the user is looking at.
                ultimoRender = EditorSkinsBiblioteca.GenerarTextoVinilo(txt, fuente, colorActivo, colorBorde, t, bold, ital);
                imgPrev.Source = ultimoRender;
            }

            txtInput.TextChanged += (s, e) => ActualizarPrev();
            cmbFuente.SelectionChanged += (s, e) => ActualizarPrev();
            // Both Checked and Unchecked are wired for each box, because either event alone would
            // miss half of the toggles.
            chkNegrita.Checked += (s, e) => ActualizarPrev();
            chkNegrita.Unchecked += (s, e) => ActualizarPrev();
            chkCursiva.Checked += (s, e) => ActualizarPrev();
            chkCursiva.Unchecked += (s, e) => ActualizarPrev();
            sliderBorde.ValueChanged += (s, e) => ActualizarPrev();
            // Produces the initial preview, which also makes ultimoRender non-null before the
            // insert button can be clicked.
            ActualizarPrev();

            var btnInsertar = new Button { Content = "✔ " + T("BTN_INSERTAR_LIENZO"), Height = 34, Background = BrushHex("#10B981"), Foreground = BrushHex("#0F172A"), FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            btnInsertar.Click += (s, ev) =>
            {
                if (ultimoRender != null)
                {
                    // The layer label uses the raw, untrimmed text box content, unlike the trimmed
                    // text that was rendered.
                    InsertarNuevaCapaVinilo(ultimoRender, "Txt: " + txtInput.Text, null, null, null, null);
                    dlg.Close();
                }
            };
            panel.Children.Add(btnInsertar);

            dlg.Content = panel;
            // Insertion also runs on this path when ShowDialog returns true and a render exists,
            // using the text box content at that moment for the label.
            if (dlg.ShowDialog() == true && ultimoRender != null)
            {
                InsertarNuevaCapaVinilo(ultimoRender, "Txt: " + txtInput.Text, null, null, null, null);
            }
        }

        /// <summary>
        /// Opens the driver sticker dialog; ActProto turns the name, flag, blood type and style
        /// choices into a bitmap through GenerarPegatinaPiloto.
        /// </summary>
        private void BtnPegatinaPiloto_Click(object sender, RoutedEventArgs e)
        {
            var dlg = CrearDialogoOscuro(
                "🏁 " + L("Pegatina de Piloto (Bandera + Nombre + Sangre)", "Driver Sticker (Flag + Name + Blood Type)", "Sticker Pilote (Drapeau + Nom + Sang)", "Adesivo Pilota (Bandiera + Nome + Sangue)", "Fahrer-Aufkleber (Flagge + Name + Blutgruppe)"),
                490, 495
            );
            var panel = new StackPanel { Margin = new Thickness(16) };

            var txtPiloto = CrearCampoTexto(panel, L("Nombre del piloto (ej. J. PÉREZ):", "Driver name (e.g. J. PEREZ):", "Nom du pilote :", "Nome pilota:", "Fahrername:"), "J. PÉREZ");

            var gridPilot = new UniformGrid { Columns = 2, Margin = new Thickness(0, 6, 0, 6) };
            var pFlag = new StackPanel { Margin = new Thickness(0, 0, 6, 0) };
            pFlag.Children.Add(new TextBlock { Text = L("Bandera:", "Flag:", "Drapeau :", "Bandiera:", "Flagge:"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 0, 0, 4) });
            var cmbBandera = new ComboBox { Height = 30, Background = BrushHex("#E2E8F0"), Foreground = BrushHex("#0F172A") };
            string[] paises = new[] { "ES — España", "GB — Reino Unido", "FR — Francia", "IT — Italia", "DE — Alemania", "PT — Portugal", "US — EE.UU.", "JP — Japón", "BR — Brasil", "AR — Argentina", "MX — México", "BE — Bélgica", "NL — Países Bajos", "CH — Suiza", "FI — Finlandia" };
            foreach (var p in paises) cmbBandera.Items.Add(p);
            cmbBandera.SelectedIndex = 0;
            pFlag.Children.Add(cmbBandera);

            var pBlood = new StackPanel { Margin = new Thickness(6, 0, 0, 0) };
            pBlood.Children.Add(new TextBlock { Text = L("Grupo sanguíneo:", "Blood type:", "Groupe sanguin :", "Gruppo sanguigno:", "Blutgruppe:"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 0, 0, 4) });
            var cmbSangre = new ComboBox { Height = 30, Background = BrushHex("#E2E8F0"), Foreground = BrushHex("#0F172A") };
            // The localised "hide" entry sits at index 8, which ActProto relies on to suppress the
            // blood type.
            string[] sangres = new[] { "O+", "O-", "A+", "A-", "B+", "B-", "AB+", "AB-", L("Ocultar", "Hide", "Masquer", "Nascondi", "Ausblenden") };
            foreach (var s in sangres) cmbSangre.Items.Add(s);
            // Index 2 preselects "A+".
            cmbSangre.SelectedIndex = 2;
            pBlood.Children.Add(cmbSangre);

            gridPilot.Children.Add(pFlag);
            gridPilot.Children.Add(pBlood);
            panel.Children.Add(gridPilot);

            panel.Children.Add(new TextBlock { Text = L("Estilo de pegatina:", "Sticker style:", "Style :", "Stile:", "Stil:"), Foreground = BrushHex("#CBD5E1"), FontSize = 11.5, Margin = new Thickness(0, 4, 0, 4) });
            var cmbEstilo = new ComboBox { Height = 30, Background = BrushHex("#E2E8F0"), Foreground = BrushHex("#0F172A"), Margin = new Thickness(0, 0, 0, 10) };
            cmbEstilo.Items.Add(L("GT3 / WEC (Transparente, texto blanco)", "GT3 / WEC (Transparent, white text)", "GT3 / WEC (Transparent, texte blanc)", "GT3 / WEC (Trasparente, testo bianco)", "GT3 / WEC (Transparent, weißer Text)"));
            cmbEstilo.Items.Add(L("Rally / WRC (Banda oscura con borde)", "Rally / WRC (Dark badge with border)", "Rallye / WRC (Bande sombre)", "Rally / WRC (Fascia scura)", "Rallye / WRC (Dunkles Banner)"));
            cmbEstilo.Items.Add(L("F1 / Clásico (Banda blanca, texto negro)", "F1 / Classic (White badge, black text)", "F1 / Classique (Bande blanche)", "F1 / Classico (Fascia bianca)", "F1 / Klassik (Weißes Banner)"));
            cmbEstilo.SelectedIndex = 0;
            panel.Children.Add(cmbEstilo);

            var imgPrev = new Image { Height = 120, Stretch = Stretch.Uniform, Margin = new Thickness(8) };
            panel.Children.Add(new Border { Background = BrushHex("#090E1A"), BorderBrush = BrushHex("#334155"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Margin = new Thickness(0, 2, 0, 14), Child = imgPrev });

            BitmapSource? ultimoRender = null;

            void ActProto()
            {
                string nombre = txtPiloto.Text?.Trim() ?? "FENSAVEX";
                // Keeps only the code before the em dash, so "ES — España" becomes "ES", which is
                // the value passed as codPais.
                string bandera = cmbBandera.SelectedItem.ToString().Split('—')[0].Trim();
                // Choosing the hide entry (index 8) yields an empty string, which makes the
                // renderer drop the divider and the blood-type text.
                string sangre = cmbSangre.SelectedIndex == 8 ? "" : cmbSangre.SelectedItem.ToString();
                // The style index follows the order of the three cmbEstilo items: 0 is GT3/WEC, 1
                // is Rally/WRC and 2 is F1/Classic.
                int estilo = cmbEstilo.SelectedIndex;
                var accent = colorActivo;

                ultimoRender = GenerarPegatinaPiloto(nombre, bandera, sangre, estilo, accent);
                imgPrev.Source = ultimoRender;
            }

            txtPiloto.TextChanged += (s, e) => ActProto();
            cmbBandera.SelectionChanged += (s, e) => ActProto();
            cmbSangre.SelectionChanged += (s, e) => ActProto();
            cmbEstilo.SelectionChanged += (s, e) => ActProto();
            // Renders once up front so the preview and ultimoRender are populated before any user
            // input.
            ActProto();

            var btnInsertar = new Button { Content = "✔ " + T("BTN_INSERTAR_LIENZO"), Height = 36, Background = BrushHex("#10B981"), Foreground = BrushHex("#0F172A"), FontWeight = FontWeights.Bold, BorderThickness = new Thickness(0), Cursor = Cursors.Hand };
            btnInsertar.Click += (s, ev) =>
            {
                if (ultimoRender != null)
                {
                    // The label is the flag emoji plus the trimmed driver name.
                    InsertarNuevaCapaVinilo(ultimoRender, "🏁 " + txtPiloto.Text?.Trim(), null, null, null, null);
                    dlg.Close();
                }
            };
            panel.Children.Add(btnInsertar);

            dlg.Content = panel;
            if (dlg.ShowDialog() == true && ultimoRender != null)
            {
                InsertarNuevaCapaVinilo(ultimoRender, "🏁 " + txtPiloto.Text?.Trim(), null, null, null, null);
            }
        }

        /// <summary>
        /// Pegatina de Piloto: Bandera + Nombre + Grupo Sanguíneo.
        /// </summary>
        private static BitmapSource GenerarPegatinaPiloto(string nombre, string codPais, string grupoSanguineo, int estilo, Color acento)
        {
            // A blank name falls back to "DRIVER"; any other name is trimmed and uppercased with
            // invariant rules, so "j. pérez" becomes "J. PÉREZ".
            string safeNombre = string.IsNullOrWhiteSpace(nombre) ? "DRIVER" : nombre.Trim().ToUpperInvariant();
            bool showBlood = !string.IsNullOrWhiteSpace(grupoSanguineo);
            
            // The comma-separated family list gives WPF fallbacks if Bahnschrift is missing; the
            // name uses italic, extra-bold, condensed type, while the blood type below uses
            // upright bold type.
            var tNombre = new Typeface(new FontFamily("Bahnschrift, Arial Black, Segoe UI"), FontStyles.Italic, FontWeights.ExtraBold, FontStretches.Condensed);
            var tSangre = new Typeface(new FontFamily("Bahnschrift, Arial Black, Segoe UI"), FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);

            // Style 2 draws on a white badge and so needs dark text and a darker red; the other
            // styles sit on dark or transparent backgrounds and use white text and a lighter red.
            Brush colorTexto = estilo == 2 ? BrushHex("#0F172A") : Brushes.White;
            Brush textoVaiven = estilo == 2 ? BrushHex("#DC2626") : BrushHex("#F87171");

            var ftrNombre = new FormattedText(safeNombre, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tNombre, 72, colorTexto, 1.0);
            var ftrSangre = showBlood ? new FormattedText(grupoSanguineo, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tSangre, 46, textoVaiven, 1.0) : null;

            double m = 28;
            double padY = 22;
            double flagW = 104;
            double flagH = 68;
            double xGap = 24;

            // Width is two margins plus the flag, a gap and the name, plus, when the blood type is
            // shown, another gap, its width and 24 of trailing room. For example, a 300-wide name
            // and an 80-wide blood type give 56 + 104 + 24 + 300 + 24 + 80 + 24 = 612; ftrSangre
            // is non-null here because showBlood is true.
            double tw = m * 2 + flagW + xGap + ftrNombre.Width + (showBlood ? xGap + ftrSangre!.Width + 24 : 0);
            // Height is the taller of the flag and the name text, plus 22 above and below.
            double th = Math.Max(flagH, ftrNombre.Height) + padY * 2;

            // Enforces a minimum of 220 by 110 pixels: a 20-wide name with no blood type measures
            // 204, so the bitmap is widened to 220.
            int wInt = Math.Max(220, (int)Math.Ceiling(tw));
            int hInt = Math.Max(110, (int)Math.Ceiling(th));

            var dv = new DrawingVisual();
            using (var dc = dv.RenderOpen())
            {
                // 2.1) Fondo del adhesivo según el estilo seleccionado
                if (estilo == 1) // Rally / WRC
                {
                    // Alpha 230 leaves the dark rally fill slightly translucent, while style 0
                    // draws no background at all and keeps the sticker transparent.
                    var fillDark = new SolidColorBrush(Color.FromArgb(230, 15, 23, 42));
                    var penRally = new Pen(new SolidColorBrush(acento), 5);
                    // The 4-pixel inset keeps the 5-pixel pen, which extends 2.5 outside the
                    // rectangle, fully inside the bitmap.
                    dc.DrawRoundedRectangle(fillDark, penRally, new Rect(4, 4, wInt - 8, hInt - 8), 14, 14);
                }
                else if (estilo == 2) // F1 / Clásico
                {
                    var penWhite = new Pen(BrushHex("#0F172A"), 5);
                    dc.DrawRoundedRectangle(Brushes.White, penWhite, new Rect(4, 4, wInt - 8, hInt - 8), 12, 12);
                }

                // 2.2) Bandera nacional vectorial
                double fy = (hInt - flagH) / 2.0;
                // The flag is vertically centred: with hInt 134, fy = (134 - 68) / 2 = 33.
                var rFlag = new Rect(m, fy, flagW, flagH);

                // Draws the flag for codPais into rFlag before the outline stroke, so the outline
                // sits on top of the flag's edges.
                DibujarBanderaVectorial(dc, codPais, rFlag);

                // Borde divisorio nítido blanco/gris alrededor de la bandera
                dc.DrawRectangle(null, new Pen(estilo == 2 ? BrushHex("#334155") : Brushes.White, 2.5), rFlag);

                // 2.3) Texto del piloto centrado verticalmente
                double tx = m + flagW + xGap;
                // Centres the name vertically using its measured height, independently of the
                // flag.
                double ty = (hInt - ftrNombre.Height) / 2.0;
                if (estilo == 0)
                {
                    // Only the transparent style gets a semi-transparent black shadow; it is drawn
                    // 3 pixels down and right before the main text, so the text covers it.
                    var ftrShadow = new FormattedText(safeNombre, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tNombre, 72, BrushHex("#CC000000"), 1.0);
                    dc.DrawText(ftrShadow, new Point(tx + 3, ty + 3));
                }
                dc.DrawText(ftrNombre, new Point(tx, ty));

                // 2.4) Grupo sanguíneo tras una línea divisoria
                if (showBlood)
                {
                    // The divider sits 13.2 pixels (0.55 of the gap) past the name, and the blood
                    // text starts a further 15.6 pixels (0.65 of the gap) on. That uses 28.8 of
                    // the 48 horizontal pixels reserved around the blood type.
                    double bx = tx + ftrNombre.Width + xGap * 0.55;
                    // The line runs between 30 pixels from the top and 30 pixels from the bottom
                    // (padY plus 8), with colours chosen to show against a white or dark
                    // background.
                    dc.DrawLine(new Pen(estilo == 2 ? BrushHex("#94A3B8") : BrushHex("#99FFFFFF"), 3), new Point(bx, padY + 8), new Point(bx, hInt - padY - 8));
                    double bxText = bx + xGap * 0.65;
                    // The blood type is centred vertically on its own, smaller measured height.
                    double byBlood = (hInt - ftrSangre!.Height) / 2.0;

                    if (estilo == 0)
                    {
                        var ftrBloodShadow = new FormattedText(grupoSanguineo, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight, tSangre, 46, BrushHex("#CC000000"), 1.0);
                        // Uses a smaller 2-pixel shadow offset than the name's 3 pixels, to suit
                        // the smaller 46-point text.
                        dc.DrawText(ftrBloodShadow, new Point(bxText + 2, byBlood + 2));
                    }
                    dc.DrawText(ftrSangre, new Point(bxText, byBlood));
                }
            }

            // At 96 DPI one device-independent unit maps to one pixel, so the measured layout
            // becomes exact pixel dimensions.
            var rtb = new RenderTargetBitmap(wInt, hInt, 96, 96, PixelFormats.Pbgra32);
            rtb.Render(dv);
            // Freezing makes the bitmap immutable and usable from any thread, so the preview Image
            // and the inserted layer can share it.
            rtb.Freeze();
            return rtb;
        }
    }
}
