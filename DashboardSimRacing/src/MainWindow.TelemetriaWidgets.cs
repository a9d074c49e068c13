/*
 * Pushes the current telemetry values, held in fields shared across the partial window class, into
 * tagged dashboard widgets by walking each widget's fixed visual-tree layout.
 * AplicarTelemetriaAElemento picks a handler from the widget's Tag string, and the order of its
 * checks matters because most tests use Contains or StartsWith. Needle gauges map a value onto a
 * RotateTransform angle. LED bars light a share of their children through opacity. Tyre and brake
 * boxes rewrite text and recolour borders against fixed temperature thresholds. The helpers locate
 * parts by child index, size or font size, so changing a widget's layout breaks its update without
 * any error.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace DashboardSimRacing
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Called once per widget with the widget as its root, and fe.Tag must be set. Each branch
        /// that handles the widget returns, so the first matching tag wins. The limit for revs is
        /// sMaxRpm when it is above 1000, otherwise maxRpmHistorico.
        /// </summary>
        private void AplicarTelemetriaAElemento(FrameworkElement fe)
        {
            string tag = fe.Tag.ToString();

            // ==========================================
            // RUTEO SUPREMO (ENRUTADOR V31X)
            // ==========================================
            double limiteRpm = (sMaxRpm > 1000) ? sMaxRpm : maxRpmHistorico;

            // --- CAJA DE BANDERAS ===
            if (tag == "CajaBanderas" && fe is Viewbox vbBanderas)
            {
                // The flag box is expected to hold a Grid whose third child is a Grid of lamps.
                // Each lamp with a Tag goes through ProcesarTestigoCompleto under its own tag
                // rather than the box's tag.
                if (vbBanderas.Child is Grid gridBanderas && gridBanderas.Children.Count >= 3 && gridBanderas.Children[2] is Grid gridIlum) { foreach (FrameworkElement child in gridIlum.Children) { if (child.Tag != null) ProcesarTestigoCompleto(child, child.Tag.ToString()); } }
                return;
            }
            if (tag == "LedBanderasVertical") { ActualizarLedBanderasVertical(fe); return; }
            if (tag == "EstresNeumaticos") { ActualizarEstresNeumaticos(fe); return; }
            // This test has to come before the generic Tacometro and Velocimetro checks further
            // down, because those tags also contain these words.
            if (tag.Contains("TacometroDigital") || tag.Contains("VelocimetroDigital")) { ActualizarPanelDigital(fe, tag, limiteRpm); return; }
            if (tag == "Visual4Ruedas") { ActualizarVisual4Ruedas(fe); return; }
            if (tag == "Visual4Frenos") { ActualizarVisual4Frenos(fe); return; }
            if (tag == "RadarProximidad") { ActualizarRadarHelicorsa(fe); return; }

            // HECHOS DEFINITIVAMENTE EN EL SUELO (V22)
            if (tag == "TFL" && fe is Viewbox vb1 && vb1.Width == 125) { ActualizarRuedaAIO(fe, sPsiFL, sTireFL, sWearFL); return; }
            // All four checks require a Width of exactly 125. A TFL, TFR, TRL or TRR widget of any
            // other width skips this branch and falls through to the later checks.
            if (tag == "TFR" && fe is Viewbox vb2 && vb2.Width == 125) { ActualizarRuedaAIO(fe, sPsiFR, sTireFR, sWearFR); return; }
            if (tag == "TRL" && fe is Viewbox vb3 && vb3.Width == 125) { ActualizarRuedaAIO(fe, sPsiRL, sTireRL, sWearRL); return; }
            if (tag == "TRR" && fe is Viewbox vb4 && vb4.Width == 125) { ActualizarRuedaAIO(fe, sPsiRR, sTireRR, sWearRR); return; }

            // RFL, RFR, RRL and RRR prefixes go to the tyre colour strip. ActualizarRGT3 reads the
            // corner back out of the tag.
            if (tag.StartsWith("RFL") || tag.StartsWith("RFR") || tag.StartsWith("RRL") || tag.StartsWith("RRR")) { ActualizarRGT3(fe, tag); return; }
            if (tag == "MapaPistaDinamico") { ActualizarMapaPista(fe); return; }

           // ==========================================
            // PROCESADOR ESPECIAL: BOTÓN TÁCTIL DE HARDWARE
            // ==========================================
            if (tag.Contains("BotonTactil"))
            {
                // The tactile button handler only acts on a Viewbox whose child is a Grid. Any
                // other shape still returns here, so it never reaches the gauge or bar handlers.
                if (fe is Viewbox vb && vb.Child is Grid g)
                {
                    Border bordeLed = null;
                    string textoPulsador = "";
                    foreach (UIElement child in g.Children)
                    {
                        // The LED is recognised only as a Border exactly 16 wide. If several
                        // TextBlocks exist, the last one's text is the label used.
                        if (child is Border b && b.Width == 16) bordeLed = b;
                        if (child is TextBlock tb) textoPulsador = tb.Text.ToUpper();
                    }
                    
                    if (bordeLed != null)
                    {
                        bool estado = false;
                        bool reconocido = true;

                        // The upper-cased label picks the telemetry flag. For example, the label
                        // "Luces" becomes "LUCES" and follows sHL, and each flag counts as on only
                        // when it equals 1.
                        if (textoPulsador == "PIT") estado = (this.sPit == 1);
                        else if (textoPulsador == "IGN") estado = (this.sIgn == 1);
                        else if (textoPulsador.Contains("LUZ") || textoPulsador.Contains("LUCES") || textoPulsador.Contains("LIGHT")) estado = (this.sHL == 1);
                        else if (textoPulsador == "WIPER" || textoPulsador == "LIMPIA") estado = (this.sWip == 1);
                        else if (textoPulsador == "ABS") estado = (this.sAbsAct == 1);
                        else if (textoPulsador == "TC") estado = (this.sTcAct == 1);
                        else reconocido = false;

                        // An unrecognised label leaves the LED opacity untouched instead of
                        // dimming it.
                        if (reconocido)
                        {
                            // Apagado = 0.3 | Encendido = 1.0
                            double objOp = estado ? 1.0 : 0.3;
                            // Writing only on change skips redundant property sets on every
                            // telemetry tick.
                            if (bordeLed.Opacity != objOp) bordeLed.Opacity = objOp;
                        }
                    }
                }
                return;
            }

            // PROCESADORES 71.11 
            // ==========================================
            if (tag.Contains("Tacometro") && !tag.Contains("Digital") && fe is Viewbox vbTaco)
            {
                if (vbTaco.Child is Grid g)
                {
                    // The angle is the start angle plus the fraction of the limit times the sweep.
                    // With sRpm 4000 and a limit of 8000, Tacometro2 gives -180 + 0.5 × 300 = -30,
                    // and other tachometers give -145 + 0.5 × 290 = 0. The needle is the Canvas at
                    // child index 1, and the ratio is not clamped.
                    double sR = (tag == "Tacometro2") ? -180 : -145; double sS = (tag == "Tacometro2") ? 300 : 290;
                    // Changes of half a degree or less are ignored, so small jitter does not
                    // rewrite the transform.
                    if (g.Children.Count > 1 && g.Children[1] is Canvas c && c.RenderTransform is RotateTransform r) { double target = sR + (sRpm / limiteRpm) * sS; if (Math.Abs(r.Angle - target) > 0.5) r.Angle = target; }
                }
                ProcesarTestigoCompleto(fe, tag);
                return;
            }
            if (tag.Contains("Velocimetro") && !tag.Contains("Digital") && fe is Viewbox vbVelo)
            {
                if (vbVelo.Child is Grid g)
                {
                    // Speed is scaled against a fixed 320. For example, sSpd 160 gives -166 + 0.5
                    // × 332 = 0 on Velocimetro2.
                    double sR = (tag == "Velocimetro2") ? -166 : -145; double sS = (tag == "Velocimetro2") ? 332 : 290;
                    if (g.Children.Count > 1 && g.Children[1] is Canvas c && c.RenderTransform is RotateTransform r) { double target = sR + (sSpd / 320.0) * sS; if (Math.Abs(r.Angle - target) > 0.5) r.Angle = target; }
                }
                ProcesarTestigoCompleto(fe, tag);
                return;
            }
            if (tag.Contains("NivelCombustible") && fe is Viewbox vbFuel)
            {
                if (vbFuel.Child is Grid g)
                {
                    // When sMaxFuel is not positive, the tank capacity falls back to 120. For
                    // example, sFuel 60 gives -60 + 0.5 × 120 = 0 degrees.
                    double sR = -60; double sS = 120; double cap = sMaxFuel > 0 ? sMaxFuel : 120.0;
                    if (g.Children.Count > 1 && g.Children[1] is Canvas c && c.RenderTransform is RotateTransform r) { double target = sR + (sFuel / cap) * sS; if (Math.Abs(r.Angle - target) > 0.5) r.Angle = target; }
                }
                ProcesarTestigoCompleto(fe, tag);
                return;
            }
            if (tag.Contains("TempAgua") && fe is Viewbox vbAgua)
            {
                if (vbAgua.Child is Grid g)
                {
                    // Water temperature is scaled against 130 over a 270-degree sweep. For
                    // example, 65 gives -135 + 0.5 × 270 = 0.
                    double sR = -135.0; double sS = 270.0; double cap = 130.0;
                    if (g.Children.Count > 1 && g.Children[1] is Canvas c && c.RenderTransform is RotateTransform r) { double target = sR + (sWaterT / cap) * sS; if (Math.Abs(r.Angle - target) > 0.5) r.Angle = target; }
                }
                ProcesarTestigoCompleto(fe, tag);
                return;
            }

            // ==========================================
            // EL SCANNER MATEMÁTICO (RESTO DE INSTRUMENTOS)
            // ==========================================
            if (tag.Contains("Rpms") && !tag.Contains("Digital") && fe is Viewbox vbRpms && vbRpms.Child is StackPanel spRpms) 
            { 
                // The fraction is clamped to 0–1, so over-rev never lights more LEDs than exist.
                double rpmPerc = sRpm / limiteRpm; if (rpmPerc > 1) rpmPerc = 1; if (rpmPerc < 0) rpmPerc = 0; 
                // The LED count truncates. For example, 0.75 × 10 LEDs lights 7, and 0.79 still
                // lights 7.
                int totalSpeedLeds = spRpms.Children.Count; int activeSpeedLeds = (int)(rpmPerc * totalSpeedLeds); 
                for (int i = 0; i < totalSpeedLeds; i++)
                {
                    if (spRpms.Children[i] is FrameworkElement led)
                    {
                        bool isActive = i < activeSpeedLeds; double bgOpacity = isActive ? 1.0 : 0.15; if (led.Opacity != bgOpacity) led.Opacity = bgOpacity;
                        // In LEDs built as Grids, the inner ellipse at index 1 dims separately, to
                        // 0.2 rather than the 0.15 used for the outer element.
                        if (led is Grid ledGrid && ledGrid.Children.Count > 1 && ledGrid.Children[1] is System.Windows.Shapes.Ellipse insideCircle) { double innerOpacity = isActive ? 1.0 : 0.2; if (insideCircle.Opacity != innerOpacity) insideCircle.Opacity = innerOpacity; }
                    }
                }
                ProcesarTestigoCompleto(fe, tag);
                return;
            }
            // RESCATE ABSOLUTO DE TEXTOS ESTÁTICOS (V31X): Búsqueda 100% recursiva en todo el árbol del botón
            string textTarget = ObtenerTextoParaTagCompleto(tag);
            // Fallback for remaining tags: text is written only when ObtenerTextoParaTagCompleto
            // returns non-null. Bars and lamps are then always processed.
            if (textTarget != null) ActualizarTextosRecursivos(fe, textTarget);

            ProcesarBarras(fe, tag, limiteRpm);
            ProcesarTestigoCompleto(fe, tag);
        }

        /// <summary>
        /// Any exception is swallowed, so a widget whose tree does not match keeps whatever was
        /// already updated before the failure.
        /// </summary>
        private void ActualizarPanelDigital(FrameworkElement fe, string tag, double limiteRpm)
        {
            try
            {
                if (fe is Viewbox vb && vb.Child is Grid gridPadre && gridPadre.Children.Count > 1)
                {
                    if (gridPadre.Children[1] is Canvas canvas)
                    {
                        // Revs or speed is chosen by the tag, with speed scaled against a fixed
                        // 320.
                        bool esRpm = tag.Contains("Tacometro");
                        double valor = esRpm ? sRpm : sSpd;
                        double maximo = esRpm ? limiteRpm : 320.0;

                        foreach (UIElement child in canvas.Children)
                        {
                            // 1. Textos (enteros exactos)
                            if (child is TextBlock tb && tb.FontSize == 38)
                            {
                                // Only TextBlocks of font size 38 are the readout. Revs are
                                // zero-padded to five digits and speed to three, so 7432.6 shows
                                // "07433" and 85 shows "085".
                                tb.Text = esRpm ? Math.Round(valor).ToString("00000") : Math.Round(valor).ToString("000");
                            }
                            // 2. Barras de progreso
                            else if (child is StackPanel sp)
                            {
                                // Bars use the same clamped, truncated fraction as the LED strips.
                                // For example, 0.5 of 20 rectangles lights 10.
                                double percBar = valor / maximo; if (percBar > 1) percBar = 1; if (percBar < 0) percBar = 0;
                                int totalBars = sp.Children.Count; int activeBars = (int)(percBar * totalBars);
                                for (int i = 0; i < totalBars; i++)
                                {
                                    if (sp.Children[i] is Rectangle r) r.Opacity = (i < activeBars) ? 1.0 : 0.15;
                                }
                            }
                            // 3. Indicadores de Advertencia (LEDs Inferiores)
                            else if (child is FrameworkElement warningElement && warningElement.Tag != null)
                            {
                                string warnTag = warningElement.Tag.ToString();
                                bool wActivo = false;

                                // Warning rules: oil above 120, battery when ignition is 0 and the
                                // car is stopped, water above 105, fuel under 5, and brakes when
                                // either front disc exceeds 750. The thresholds are strict, so
                                // exactly 105 water does not trigger.
                                if (warnTag == "Aceite") wActivo = sOilT > 120;
                                else if (warnTag == "Bateria") wActivo = (sIgn == 0 && sSpd == 0);
                                else if (warnTag == "WaterTemp") wActivo = sWaterT > 105;
                                else if (warnTag == "LowFuel") wActivo = sFuel < 5;
                                else if (warnTag == "TC") wActivo = sTcAct == 1;
                                else if (warnTag == "ABS") wActivo = sAbsAct == 1;
                                else if (warnTag == "PitLimiter") wActivo = sPit == 1;
                                else if (warnTag == "BrakeWarning") wActivo = sBrakeFL > 750 || sBrakeFR > 750;

                                // Only the second child of a warning Grid is dimmed, to 0.35, and
                                // any other child keeps its opacity.
                                if (warningElement is Grid contenedorWarning && contenedorWarning.Children.Count > 1)
                                {
                                    contenedorWarning.Children[1].Opacity = wActivo ? 1.0 : 0.35;
                                }
                            }
                        }
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Expects a Grid whose child 1 is a StackPanel whose child 1 is a four-cell UniformGrid,
        /// filled in FL, FR, RL, RR order. Any other shape is skipped.
        /// </summary>
        private void ActualizarVisual4Ruedas(FrameworkElement fe)
        {
            try
            {
                if (fe is Viewbox vb && vb.Child is Grid gridPadre && gridPadre.Children.Count > 1)
                {
                    if (gridPadre.Children[1] is StackPanel stackLists && stackLists.Children.Count > 1)
                    {
                        if (stackLists.Children[1] is System.Windows.Controls.Primitives.UniformGrid ug && ug.Children.Count == 4)
                        {
                            ActualizarMiniRuedaBox(ug.Children[0], sPsiFL, sTireFL);
                            ActualizarMiniRuedaBox(ug.Children[1], sPsiFR, sTireFR);
                            ActualizarMiniRuedaBox(ug.Children[2], sPsiRL, sTireRL);
                            ActualizarMiniRuedaBox(ug.Children[3], sPsiRR, sTireRR);
                        }
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// A box is updated only when it is a Border holding a StackPanel with exactly three
        /// children, the last two being the pressure and temperature lines.
        /// </summary>
        private void ActualizarMiniRuedaBox(UIElement child, double psi, double temp)
        {
            if (child is Border b && b.Child is StackPanel sp && sp.Children.Count == 3)
            {
                if (sp.Children[1] is TextBlock tbPsi) tbPsi.Text = psi.ToString("0.0") + " PSI";
                if (sp.Children[2] is TextBlock tbTemp) tbTemp.Text = "Temp: " + Math.Round(temp).ToString() + "°C";
                // Above 105 turns red, below 70 turns cyan, and the inclusive band from 70 to 105
                // shows lime green.
                b.BorderBrush = (temp > 105) ? Brushes.Red : (temp < 70) ? Brushes.Cyan : Brushes.LimeGreen;
            }
        }
        /// <summary>
        /// Same four-cell layout as the tyre panel, but each cell shows only a brake temperature.
        /// </summary>
        private void ActualizarVisual4Frenos(FrameworkElement fe)
        {
            try
            {
                if (fe is Viewbox vb && vb.Child is Grid gridPadre && gridPadre.Children.Count > 1)
                {
                    if (gridPadre.Children[1] is StackPanel stackLists && stackLists.Children.Count > 1)
                    {
                        if (stackLists.Children[1] is System.Windows.Controls.Primitives.UniformGrid ug && ug.Children.Count == 4)
                        {
                            ActualizarMiniFrenoBox(ug.Children[0], sBrakeFL);
                            ActualizarMiniFrenoBox(ug.Children[1], sBrakeFR);
                            ActualizarMiniFrenoBox(ug.Children[2], sBrakeRL);
                            ActualizarMiniFrenoBox(ug.Children[3], sBrakeRR);
                        }
                    }
                }
            }
            catch { }
        }
        private void ActualizarMiniFrenoBox(UIElement child, double temp)
        {
            if (child is Border b && b.Child is StackPanel sp && sp.Children.Count == 2)
            {
                if (sp.Children[1] is TextBlock tbTemp) tbTemp.Text = Math.Round(temp).ToString() + "°C";
                // Brakes use a wider band: red above 650, cyan below 200, and orange between them
                // inclusive.
                b.BorderBrush = (temp > 650) ? Brushes.Red : (temp < 200) ? Brushes.Cyan : Brushes.Orange;
            }
        }

        // --- MOTORES ANTIGUOS ---
        private void ActualizarRuedaAIO(FrameworkElement fe, double psi, double temp, double wear)
        {
            try
            {
                if (fe is Viewbox vb && vb.Child is Grid gridPadre)
                {
                    // Only child 0 of the Grid is searched, and text fields are identified purely
                    // by font size.
                    if (gridPadre.Children.Count > 0 && gridPadre.Children[0] is Canvas canvasRueca)
                    {
                        // AUDITORÍA V22: BÚSQUEDA POR TAMAÑO EXACTO (Ignora el Cartel del 3 y el NEUMÁTICO)
                        foreach (var child in canvasRueca.Children)
                        {
                            if (child is TextBlock tb)
                            {
                                // Font size 24 gets pressure with one decimal, 18 or 14 gets the
                                // rounded temperature, and 12 gets the rounded wear percentage.
                                // Other sizes are left alone.
                                if (tb.FontSize == 24) tb.Text = psi.ToString("0.0");
                                else if (tb.FontSize == 18 || tb.FontSize == 14) tb.Text = Math.Round(temp).ToString() + "°";
                                else if (tb.FontSize == 12) tb.Text = Math.Round(wear).ToString() + "%";
                            }
                        }
                    }
                }
            }
            catch { }
        }
        private void ActualizarRGT3(FrameworkElement fe, string tag)
        {
            try
            {
                // The corner comes from the tag text. "RFL" contains "FL" and "RRL" contains "RL",
                // and any tag matching none of FL, FR or RL falls to the rear-right temperature.
                double temp = tag.Contains("FL") ? sTireFL : tag.Contains("FR") ? sTireFR : tag.Contains("RL") ? sTireRL : sTireRR;
                if (fe is Viewbox vb && vb.Child is Grid g && g.Children.Count > 0 && g.Children[0] is Canvas c)
                {
                    foreach (var child in c.Children)
                    {
                        // Only rectangles exactly 14 × 39 are recoloured, using the same 70/105
                        // bands as the tyre boxes.
                        if (child is Rectangle r && r.Width == 14 && r.Height == 39) r.Fill = (temp > 105) ? Brushes.Red : (temp < 70) ? Brushes.Cyan : Brushes.LimeGreen;
                    }
                }
            }
            catch { }
        }
        /// <summary>
        /// Maps a bar tag to a value and a maximum, then lights the matching share of the bar's
        /// LEDs. The maximum defaults to 100 for the pedals.
        /// </summary>
        private void ProcesarBarras(FrameworkElement fe, string tag, double limiteRpm)
        {
            // 1. Constructor del Switch Matemático
            double valor = -1; double max = 100;
            // Order matters here. The brake test excludes tags containing Temp or Warning, so
            // brake temperature and warning widgets are not drawn as pedal bars.
            if (tag.Contains("Throttle") || tag.Contains("Throt") || tag == "BarraDinamica_Throttle" || tag == "Acelerador") valor = sThr;
            else if ((tag.Contains("Brake") || tag == "BarraDinamica_Brake" || tag == "Freno") && !tag.Contains("Temp") && !tag.Contains("Warning")) valor = sBrk;
            else if (tag.Contains("Clutch") || tag == "BarraDinamica_Clutch" || tag == "Embrague") valor = sClu;
            else if (tag.Contains("Fuel") && (tag.Contains("Barra") || tag == "BarraDinamica_Fuel")) { valor = sFuel; max = sMaxFuel > 0 ? sMaxFuel : 120.0; }
            else if (tag.Contains("TacometroDigital") || tag.Contains("RpmBar") || tag.Contains("BarraRpm")) { valor = sRpm; max = limiteRpm; }
            else if (tag.Contains("VelocimetroDigital") || tag.Contains("SpeedBar") || tag.Contains("BarraVelocidad")) { valor = sSpd; max = 320; }
            else if (tag.Contains("WaterTemp") && tag.Contains("BarraDinamica_")) { valor = sWaterT; max = 120; }
            else if (tag.Contains("ErsBar") || tag.Contains("BarraErs") || tag == "BarraDinamica_ERS") { valor = 90; max = 100; }

            // -1 marks a tag that matched no bar, and such widgets are left unchanged.
            if (valor == -1) return;

            // 2. Fix del Desplazamiento Centralizado (ViewBox / Contenedor)
            double perc = valor / max; if (perc > 1) perc = 1; if (perc < 0) perc = 0;
            // A Viewbox is unwrapped to its child so that the same search works with or without
            // the Viewbox.
            FrameworkElement targetFe = (fe is Viewbox vboxTarget && vboxTarget.Child is FrameworkElement innerTarget) ? innerTarget : fe;

            // 3. Cazador Bidireccional Relativo
            if (targetFe is Grid g && g.Children.Count > 1)
            {
                Grid targetGrid = null;

                // The LED container is searched in a fixed order: the nested Grid for
                // BarraDinamica_Fuel, then child 1, child 0 and child 2. The first Grid found is
                // used.
                if (tag == "BarraDinamica_Fuel" && g.Children[1] is Grid gridPadreFuel && gridPadreFuel.Children.Count > 1 && gridPadreFuel.Children[1] is Grid gridBarraDelta) targetGrid = gridBarraDelta;
                else if (g.Children[1] is Grid g0Grid) targetGrid = g0Grid;
                else if (g.Children[0] is Grid g1Grid) targetGrid = g1Grid;
                else if (g.Children.Count > 2) { if (g.Children[2] is Grid g2Grid) targetGrid = g2Grid; }

                if (targetGrid != null)
                {
                    int totalLeds = targetGrid.Children.Count;
                    int activeLeds = (int)(perc * totalLeds);
                    // A grid with row definitions counts as vertical and fills from the last child
                    // upward. For example, with 10 LEDs and 3 active, indices 7, 8 and 9 light.
                    bool esVerticalUniformGrid = targetGrid.RowDefinitions.Count > 0;

                    for (int i = 0; i < totalLeds; i++)
                    {
                        if (targetGrid.Children[i] is FrameworkElement led)
                        {
                            double op = esVerticalUniformGrid ? ((i >= totalLeds - activeLeds) ? 1.0 : 0.15) : ((i < activeLeds) ? 1.0 : 0.15);
                            if (led.Opacity != op) led.Opacity = op;
                        }
                    }
                    return;
                }
            }
            if (targetFe is Grid gGrid && gGrid.Children.Count > 1 && gGrid.Children[1] is Canvas c && c.Children.Count > 0)
            {
                // Each StackPanel inside the Canvas is filled left to right with the same
                // fraction.
                foreach (var child in c.Children)
                {
                    if (child is StackPanel sp)
                    {
                        int totalLeds = sp.Children.Count; int activeLeds = (int)(perc * totalLeds);
                        for (int i = 0; i < totalLeds; i++)
                        {
                            if (sp.Children[i] is FrameworkElement led) { double op = (i < activeLeds) ? 1.0 : 0.15; if (led.Opacity != op) led.Opacity = op; }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// NaN, zero and negative times show dashes, since !(x &gt; 0) catches NaN. Otherwise the
        /// time shows as minutes, seconds and milliseconds, so 83.456 becomes "01:23.456". Whole
        /// hours are not shown, so 3700 s reads "01:40.000".
        /// </summary>
        private string FormatearTiempo(double segundos) { if (!(segundos > 0)) return "--:--.---"; TimeSpan t = TimeSpan.FromSeconds(segundos); return t.ToString(@"mm\:ss\.fff"); }
    }
}
