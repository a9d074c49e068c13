/*
 * Refreshes the driving-coach panel drawn on LienzoDashboard on every call and then decides
 * whether to speak advice. Each call first handles the transition into race mode and the ESC key,
 * stops early if the coach module element is missing, and wires click handlers onto header and
 * button elements. It then polls F9/F10/F11, takes pedal input (replaced by a synthetic 100-tick
 * lap outside race mode), and appends a sample to five parallel histories. Smoothed scores are
 * updated and the traces redrawn, and the text elements are filled by tag lookup. The voice step
 * shares those scores and throttles itself with a tick cooldown and the last spoken message type.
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
        /// Step order matters: ESC and the missing-module check can return before any sampling, and
        /// the three calls at the end receive the pedal values and cycle position computed here.
        /// </summary>
        private void ActualizarPanelIngenieroIA()
        {
            // Mover el HUD al monitor elegido SÓLO cuando arranca la carrera (START)
            if (enModoCarrera && !enModoCarreraAnteriorIA)
            {
                enModoCarreraAnteriorIA = true;
                int indice = ComboPantallas != null ? ComboPantallas.SelectedIndex : 0;
                if (indice == 0 || indice == 1)
                {
                    MoverVentanaAMonitorIA(indice, false);
                }
            }
            else if (!enModoCarrera && enModoCarreraAnteriorIA)
            {
                enModoCarreraAnteriorIA = false;
            }

            // Tecla ESC: salir del modo carrera cuando la ventana está activa
            bool escPulsada = (GetAsyncKeyState(0x1B) & 0x8000) != 0;
            // GetAsyncKeyState sets bit 0x8000 while the key is down, and comparing with the
            // stored previous state fires the action once per press. ESC counts only when this
            // window is active.
            if (escPulsada && !teclaEscPulsadaAnt && enModoCarrera && this.IsActive)
            {
                SalirModoCarreraSeguroIA();
                // The state is stored before the early return so the next tick does not see
                // another press; the F9–F11 states are not refreshed on this tick.
                teclaEscPulsadaAnt = escPulsada;
                return;
            }
            teclaEscPulsadaAnt = escPulsada;

            // Without the coach module on the canvas, the training HUD is hidden and sampling,
            // scoring and function keys are all skipped for this tick.
            if (BuscarElementoPorTagIA(LienzoDashboard, "IAG_OscModule") == null) 
            {
                OcultarHudEntrenamientoIA();
                return; 
            }

            // Hacer clicables la cabecera y los botones de modo y pantalla del HUD premium
            var cabeceraElem = BuscarElementoPorTagIA(LienzoDashboard, "IAG_Header");
            // A null ToolTip serves as the not-yet-wired marker: setting it here means the handler
            // is attached only once per element even though this runs every tick. The click is
            // consumed only while the sim or race mode is active.
            if (cabeceraElem != null && cabeceraElem.ToolTip == null)
            {
                cabeceraElem.ToolTip = "En simulación: Clic para Mostrar/Ocultar HUD [F11] (o Salir en modo START con clic derecho)";
                cabeceraElem.PreviewMouseLeftButtonDown += (s, ev) =>
                {
                    if (simActiva || enModoCarrera)
                    {
                        AlternarHudAyudaIA();
                        ev.Handled = true;
                    }
                };

            }

            var btnModoElem = BuscarElementoPorTagIA(LienzoDashboard, "IAG_BtnModo");
            if (btnModoElem != null && btnModoElem.ToolTip == null)
            {
                btnModoElem.ToolTip = "Pulsa o usa F9 para alternar Modo Entrenamiento / Carrera";
                btnModoElem.PreviewMouseLeftButtonDown += (s, ev) =>
                {
                    if (simActiva || enModoCarrera)
                    {
                        AlternarModoIngenieroIA();
                        ev.Handled = true;
                    }
                };
            }

            var btnPantallaElem = BuscarElementoPorTagIA(LienzoDashboard, "IAG_BtnPantalla");
            if (btnPantallaElem != null && btnPantallaElem.ToolTip == null)
            {
                btnPantallaElem.ToolTip = "Pulsa o usa F10 para pasar el panel a la Pantalla Principal o Secundaria";
                btnPantallaElem.PreviewMouseLeftButtonDown += (s, ev) =>
                {
                    if (simActiva || enModoCarrera)
                    {
                        AlternarPantallaIngenieroIA(false); 
                        ev.Handled = true;
                    }
                };
            }

            // Sincronizar interruptores físicos F9/F10/F11
            bool f9Pulsada = (GetAsyncKeyState(0x78) & 0x8000) != 0;
            if (f9Pulsada && !teclaF9PulsadaAnt) { AlternarModoIngenieroIA(); }
            teclaF9PulsadaAnt = f9Pulsada;

            bool f10Pulsada = (GetAsyncKeyState(0x79) & 0x8000) != 0;
            if (f10Pulsada && !teclaF10PulsadaAnt) { AlternarPantallaIngenieroIA(false); }
            teclaF10PulsadaAnt = f10Pulsada;

            bool f11Pulsada = (GetAsyncKeyState(0x7A) & 0x8000) != 0;
            if (f11Pulsada && !teclaF11PulsadaAnt) { AlternarHudAyudaIA(); }
            teclaF11PulsadaAnt = f11Pulsada;

            // Actualizar la estética de los botones del HUD
            ActualizarEsteticaBotonesIA();

            // Live inputs come from the shared telemetry fields, with the ABS and TC flags
            // counting as active only when equal to 1.
            double gasActual = sThr;
            double frenoActual = sBrk;
            bool absActivo = sAbsAct == 1;
            bool tcActivo = sTcAct == 1;

            // ciclo runs 0.00–0.99 over each 100 ticks and drives a demo lap outside race mode.
            // The lap is full throttle, then a 96% stop with ABS on every fourth tick, then a
            // linear brake release (ciclo 0.47 gives caida 0.5 and brake 48), then a short coast.
            // Last comes a throttle ramp: ciclo 0.82 gives subida 0.5 and gas 57.5. The ramp
            // reaches 100 near subida 0.87, and TC flags only on every fifth tick between gas 75
            // and subida 0.75.
            double ciclo = (sTick % 100) / 100.0;
            if (!enModoCarrera)
            {
                if (ciclo < 0.28) { gasActual = 100.0; frenoActual = 0.0; }
                else if (ciclo < 0.36) { gasActual = 0.0; frenoActual = 96.0; absActivo = sTick % 4 == 0; }
                else if (ciclo < 0.58) { gasActual = 0.0; double caida = (ciclo - 0.36) / 0.22; frenoActual = Math.Max(0, 96.0 * (1.0 - caida)); }
                else if (ciclo < 0.64) { gasActual = 0.0; frenoActual = 0.0; }
                else { frenoActual = 0.0; double subida = (ciclo - 0.64) / 0.36; gasActual = Math.Min(100.0, subida * 115.0); tcActivo = gasActual > 75.0 && subida < 0.75 && sTick % 5 == 0; }

                // These demo writes overwrite the shared telemetry fields. In race mode they keep
                // whatever values they already hold.
                sPsiFL = 28.0 + Math.Sin(sTick / 40.0) * 0.25; sPsiFR = 27.5 + Math.Cos(sTick / 50.0) * 0.1;
                sPsiRL = 26.9 + Math.Sin(sTick / 45.0) * 0.2; sPsiRR = 27.6;
                sBrakeFL = 590.0 + Math.Sin(sTick / 25.0) * 140.0; sBrakeFR = sBrakeFL;
                sSec1 = 28.35 + Math.Sin(sTick / 35.0) * 0.22; 
                sSec2 = 38.80 + Math.Cos(sTick / 28.0) * 0.35; 
                sSec3 = 34.75 + Math.Sin(sTick / 42.0) * 0.18;
                sBestLap = 101.90; sBBias = 56.0; sTcLvl = 3.0; sAbsLvl = 3.0;
                sEngMap = 1.0; sEngBrk = 2.0;
                // Over each 200-tick period sGapA falls from 2.8 to 1.81 … 0.81, and sGapB climbs
                // from 1.4 to 1.995 over 120 ticks.
                sGapA = Math.Max(0.4, 2.8 - (sTick % 200) * 0.01);
                sGapB = 1.4 + (sTick % 120) * 0.005;
            }

            // While the chart is frozen, no samples, score changes or redraws happen; the texts
            // below still update with the current values.
            if (!graficaCongeladaIA)
            {
                // A coasting sample means both pedals are under 5% with sSpd above 35.
                bool distanciaCoast = gasActual < 5.0 && frenoActual < 5.0 && sSpd > 35.0;
                histGasIA.Add(gasActual); histFrenoIA.Add(frenoActual); histCoastIA.Add(distanciaCoast);
                histAbsIA.Add(absActivo); histTcIA.Add(tcActivo);

                // Each list gains one item per tick and all five are trimmed together, so index m
                // refers to the same tick in every history and the window never exceeds
                // MAX_MUESTRAS_IA.
                if (histGasIA.Count > MAX_MUESTRAS_IA)
                {
                    histGasIA.RemoveAt(0); histFrenoIA.RemoveAt(0); histCoastIA.RemoveAt(0);
                    histAbsIA.RemoveAt(0); histTcIA.RemoveAt(0);
                }

                // While the brake is above 40% and falling, a one-tick drop over 35 points scores
                // 55 and a gentler one scores 94, blended in at weight 0.08. For example, 96 to 48
                // scores 55, so an average of 90 becomes 90×0.92+55×0.08 = 87.2.
                double mordidaFreno = frenoAnteriorIA - frenoActual;
                if (frenoAnteriorIA > 40.0 && frenoActual < frenoAnteriorIA) { double puntaje = mordidaFreno > 35.0 ? 55.0 : 94.0; suavidadFrenoMediaIA = (suavidadFrenoMediaIA * 0.92) + (puntaje * 0.08); }
                frenoAnteriorIA = frenoActual;
                // Traction drifts toward 68 while TC cuts and toward 96 otherwise, at weight 0.06
                // per tick.
                double eficControl = tcActivo ? 68.0 : 96.0;
                eficienciaTraccionIA = (eficienciaTraccionIA * 0.94) + (eficControl * 0.06);
                // Each coasting tick adds 0.05 s, capped at 3.5. Decay by 15% (floor 0.1) happens
                // only on ticks that are multiples of 100 while throttle exceeds 90.
                if (distanciaCoast) { segundosCoastVueltaIA = Math.Min(3.5, segundosCoastVueltaIA + 0.05); } else if (gasActual > 90.0 && sTick % 100 == 0) { segundosCoastVueltaIA = Math.Max(0.1, segundosCoastVueltaIA * 0.85); }
                // The minimum corner speed is tracked while braking over 20% or coasting, ignoring
                // speeds of 30 or less; the demo uses 84–90. Full throttle resets it to 999, which
                // acts as "no value" because readers treat anything at or above 300 as unset.
                if (frenoActual > 20.0 || distanciaCoast) { double ritmoApex = enModoCarrera ? sSpd : (84.0 + (sTick % 7)); if (ritmoApex > 30.0 && ritmoApex < velMinVerticeIA) { velMinVerticeIA = ritmoApex; } }
                else if (gasActual > 85.0 && velMinVerticeIA < 300.0) { velMinVerticeIA = 999.0; }

                // frenoPico starts at 45, so dipAngosto stays -1 unless some brake sample exceeds
                // 45%. Otherwise it holds the index of the first highest sample.
                PointCollection ptsGas = new PointCollection(); PointCollection ptsFreno = new PointCollection(); int total = histGasIA.Count; int dipAngosto = -1; double frenoPico = 45.0;
                // Sample m sits at x = 28 + m×7.3898… (m=10 gives about 101.9), and the clamped
                // 0–100% values map from y=134 at 0% to y=10 at 100%.
                for (int m = 0; m < total; m++) { double px = 28.0 + (m * 7.389830508474576); double py = 134.0 - (Math.Max(0, Math.Min(100.0, histGasIA[m])) / 100.0) * 124.0; double fy = 134.0 - (Math.Max(0, Math.Min(100.0, histFrenoIA[m])) / 100.0) * 124.0; ptsGas.Add(new Point(px, py)); ptsFreno.Add(new Point(px, fy)); if (histFrenoIA[m] > frenoPico) { frenoPico = histFrenoIA[m]; dipAngosto = m; } }

                if (total > 1)
                {
                    double xActual = 28.0 + ((total - 1) * 7.389830508474576);
                    var polyG = BuscarElementoPorTagIA(LienzoDashboard, "IAG_PolyGasLine") as Polyline; if (polyG != null) polyG.Points = ptsGas;
                    // The filled area copies the line points and closes them with two baseline
                    // points at the newest and first x.
                    var polyGArea = BuscarElementoPorTagIA(LienzoDashboard, "IAG_PolyGasArea") as Polygon; if (polyGArea != null) { PointCollection ptsArea = new PointCollection(ptsGas) { new Point(xActual, 134.0), new Point(28.0, 134.0) }; polyGArea.Points = ptsArea; }
                    var polyF = BuscarElementoPorTagIA(LienzoDashboard, "IAG_PolyBrkLine") as Polyline; if (polyF != null) polyF.Points = ptsFreno;
                    var polyFArea = BuscarElementoPorTagIA(LienzoDashboard, "IAG_PolyBrkArea") as Polygon; if (polyFArea != null) { PointCollection ptsArea = new PointCollection(ptsFreno) { new Point(xActual, 134.0), new Point(28.0, 134.0) }; polyFArea.Points = ptsArea; }
                    var polyIdeal = BuscarElementoPorTagIA(LienzoDashboard, "IAG_PolyIdeal") as Polyline;
                    // The reference curve rises from the baseline two samples before the brake
                    // peak to the peak, then runs 35 px right and 18 px lower before ending on the
                    // baseline 135 px after the peak, capped at x=464. A peak of 96 at m=20 gives
                    // the apex (175.8, 15.0), the start at 161.0 and the end at 310.8. With no
                    // peak over 45, the empty collection clears the curve.
                    if (polyIdeal != null) { PointCollection ptsIdeal = new PointCollection(); if (dipAngosto >= 0) { double xInicioIdeal = 28.0 + Math.Max(0, dipAngosto - 2) * 7.389830508474576; double xApexIdeal = 28.0 + dipAngosto * 7.389830508474576; double yFondoIdeal = 134.0 - (frenoPico / 100.0) * 124.0; double xFinIdeal = Math.Min(464.0, xApexIdeal + 135.0); ptsIdeal.Add(new Point(xInicioIdeal, 134.0)); ptsIdeal.Add(new Point(xApexIdeal, yFondoIdeal)); ptsIdeal.Add(new Point(xApexIdeal + 35.0, yFondoIdeal + 18.0)); ptsIdeal.Add(new Point(xFinIdeal, 134.0)); } polyIdeal.Points = ptsIdeal; }
                    // Markers are rebuilt from scratch each tick: an 8×6 rectangle is centred on
                    // each coasting sample's x in the band at y=128.
                    var capaCoast = BuscarElementoPorTagIA(LienzoDashboard, "IAG_CoastLayer") as Canvas; if (capaCoast != null) { capaCoast.Children.Clear(); Brush colorCoast = new SolidColorBrush(Color.FromArgb(190, 255, 196, 0)); for (int m = 0; m < total; m++) { if (histCoastIA[m]) { var marca = new Rectangle { Width = 8, Height = 6, Fill = colorCoast, RadiusX = 1.5, RadiusY = 1.5 }; Canvas.SetLeft(marca, 28.0 + (m * 7.389830508474576) - 4.0); Canvas.SetTop(marca, 128.0); capaCoast.Children.Add(marca); } } }
                    var capaNodos = BuscarElementoPorTagIA(LienzoDashboard, "IAG_NodesLayer") as Canvas;
                    if (capaNodos != null)
                    {
                        // ABS events are drawn on the brake trace and TC events on the throttle
                        // trace, as 6 px dots centred on the sample. These y values are not
                        // clamped like the trace points.
                        capaNodos.Children.Clear(); Brush colorAbs = new SolidColorBrush(Color.FromRgb(213, 0, 249)); Brush colorTc = new SolidColorBrush(Color.FromRgb(255, 196, 0));
                        for (int m = 0; m < total; m++)
                        {
                            double posX = 28.0 + (m * 7.389830508474576);
                            if (histAbsIA[m]) { double posY = 134.0 - (histFrenoIA[m] / 100.0) * 124.0; var nodo = new Ellipse { Width = 6, Height = 6, Fill = colorAbs, Stroke = Brushes.White, StrokeThickness = 1 }; Canvas.SetLeft(nodo, posX - 3.0); Canvas.SetTop(nodo, posY - 3.0); capaNodos.Children.Add(nodo); }
                            if (histTcIA[m]) { double posY = 134.0 - (histGasIA[m] / 100.0) * 124.0; var nodo = new Ellipse { Width = 6, Height = 6, Fill = colorTc, Stroke = Brushes.White, StrokeThickness = 1 }; Canvas.SetLeft(nodo, posX - 3.0); Canvas.SetTop(nodo, posY - 3.0); capaNodos.Children.Add(nodo); }
                        }
                    }
                }
            }

            var tbPills = BuscarElementoPorTagIA(LienzoDashboard, "IAG_PedalsPillTxt") as TextBlock;
            if (tbPills != null) { tbPills.Text = graficaCongeladaIA ? "⏸ GRÁFICA EN PAUSA (ANÁLISIS)" : $"EN VIVO: GAS {Math.Round(gasActual)}% | FRENO {Math.Round(frenoActual)}%"; }
            var tbApex = BuscarElementoPorTagIA(LienzoDashboard, "IAG_ApexPillTxt") as TextBlock;
            // With no recorded minimum, 86 km/h is shown. The delta against mejorVelVerticeIA gets
            // an explicit "+" when zero or positive.
            if (tbApex != null) { double vVertice = velMinVerticeIA < 300.0 ? velMinVerticeIA : 86.0; double deltaV = Math.Round(vVertice - mejorVelVerticeIA); string sV = deltaV >= 0 ? $"+{deltaV}" : $"{deltaV}"; tbApex.Text = $"VÉRTICE: {Math.Round(vVertice)} KM/H ({sV} vs BEST)"; }
            var tbSuav = BuscarElementoPorTagIA(LienzoDashboard, "IAG_TxtSuavidad") as TextBlock; if (tbSuav != null) tbSuav.Text = $"{Math.Round(suavidadFrenoMediaIA)}%";
            // The score bars span 135 px at 100% with a 10 px minimum, and the coast bar is full
            // at 2.0 s (1.0 s gives 67.5 px) with an 8 px minimum.
            var barSuav = BuscarElementoPorTagIA(LienzoDashboard, "IAG_BarSuavidad") as Rectangle; if (barSuav != null) barSuav.Width = Math.Max(10.0, Math.Min(135.0, (suavidadFrenoMediaIA / 100.0) * 135.0));
            var tbTrac = BuscarElementoPorTagIA(LienzoDashboard, "IAG_TxtTraccion") as TextBlock; if (tbTrac != null) tbTrac.Text = $"{Math.Round(eficienciaTraccionIA)}%";
            var barTrac = BuscarElementoPorTagIA(LienzoDashboard, "IAG_BarTraccion") as Rectangle; if (barTrac != null) barTrac.Width = Math.Max(10.0, Math.Min(135.0, (eficienciaTraccionIA / 100.0) * 135.0));
            var tbCoast = BuscarElementoPorTagIA(LienzoDashboard, "IAG_TxtCoast") as TextBlock; if (tbCoast != null) tbCoast.Text = $"{segundosCoastVueltaIA:0.00}s";
            var barCoast = BuscarElementoPorTagIA(LienzoDashboard, "IAG_BarCoast") as Rectangle; if (barCoast != null) barCoast.Width = Math.Max(8.0, Math.Min(135.0, (segundosCoastVueltaIA / 2.0) * 135.0));

            // Each sector is compared against a fixed reference time: 28.40, 38.65 and 34.78.
            ActualizarCajaSectorIA("IAG_Sec1Box", "IAG_Sec1Val", "IAG_Sec1Est", sSec1, 28.40, "S1"); ActualizarCajaSectorIA("IAG_Sec2Box", "IAG_Sec2Val", "IAG_Sec2Est", sSec2, 38.65, "S2"); ActualizarCajaSectorIA("IAG_Sec3Box", "IAG_Sec3Val", "IAG_Sec3Est", sSec3, 34.78, "S3");
            // The optimal lap is the sector sum minus 0.35 when all three sectors are positive;
            // the demo centre values give 101.90 − 0.35 = 101.55. Otherwise it is the best lap
            // minus 0.42, or 101.83 when neither is known.
            var tbOpt = BuscarElementoPorTagIA(LienzoDashboard, "IAG_VueltaOptVal") as TextBlock; if (tbOpt != null) { double optCalc = (sSec1 > 0 && sSec2 > 0 && sSec3 > 0) ? (sSec1 + sSec2 + sSec3 - 0.35) : (sBestLap > 0 ? sBestLap - 0.42 : 101.83); tbOpt.Text = FormatearTiempo(optCalc); }

            var tbDiagTit = BuscarElementoPorTagIA(LienzoDashboard, "IAG_DiagCabecera") as TextBlock; var tbDiagFallo = BuscarElementoPorTagIA(LienzoDashboard, "IAG_DiagFallo") as TextBlock; var tbDiagConsejo = BuscarElementoPorTagIA(LienzoDashboard, "IAG_DiagConsejo") as TextBlock;
            if (tbDiagTit != null && tbDiagFallo != null && tbDiagConsejo != null)
            {
                // Only the first failing check is shown, in priority order: brake smoothness under
                // 78, coasting over 0.65 s, traction under 82.
                if (modoEntrenamientoIA)
                {
                    tbDiagTit.Text = "🎧 COACH DE PILOTAJE IA // DIAGNÓSTICO DE TÉCNICA Y TRAZADA";
                    if (suavidadFrenoMediaIA < 78.0) { tbDiagFallo.Text = "⚠️ FRENADA ESCALONADA DETECTADA: Sueltas el pedal de freno demasiado rápido antes de girar al vértice."; tbDiagConsejo.Text = "💡 CORRECCIÓN: Mantén un 15-25% de freno siguiendo la línea azul punteada (Trail Braking) para meter el morro sin subvirar."; }
                    else if (segundosCoastVueltaIA > 0.65) { tbDiagFallo.Text = $"⚠️ EXCESO DE TIEMPO MUERTO ({segundosCoastVueltaIA:0.00}s): Dejas correr el coche sin gas ni freno en mitad de la curva."; tbDiagConsejo.Text = "💡 CORRECCIÓN: Retrasa la frenada 5 metros y enlaza el final del freno directamente con el primer toque de acelerador."; }
                    else if (eficienciaTraccionIA < 82.0) { tbDiagFallo.Text = $"⚡ PÉRDIDA DE TRACCIÓN EN SALIDA: El control de tracción (TC) está cortando potencia al abrir gas."; tbDiagConsejo.Text = "💡 CORRECCIÓN: Espera a abrir 15 grados más la dirección antes de pisar el 100% del acelerador o sube 1 clic el TC."; }
                    else { tbDiagFallo.Text = "✔ TÉCNICA DE CURVA SÓLIDA: Buena transición de Trail Braking y mínima intrusión de ayudas electrónicas."; tbDiagConsejo.Text = "💡 OBJETIVO: Aprovecha 30 cm más los pianos exteriores en salida para rebajar las últimas 3 décimas hacia tu vuelta óptima."; }
                }
                else
                {
                    tbDiagTit.Text = "🏁 MURO DE BOXES IA // ESTRATEGIA DE CARRERA Y RITMO DE RIVALES";
                    // A positive delta means the gap ahead shrank since the previous tick. The
                    // previous gap is stored only in this race branch, so after training mode it
                    // can be stale for one tick.
                    double deltaGapIA = gapAheadAnteriorIA - sGapA; gapAheadAnteriorIA = sGapA;
                    // The projection divides the gap by 0.35 and clamps the result to 1–15; a gap
                    // of 2.1 gives 6 laps.
                    if (sGapA > 0.0 && sGapA < 1.2) { tbDiagFallo.Text = $"🔥 RIVAL DELANTE EN ZONA DE ATAQUE ({sGapA:0.000}s): Estás pegado a su rebufo."; tbDiagConsejo.Text = "💡 TÁCTICA: Prepara salida con tracción limpia en el Sector 2 y vigila la temperatura del agua y frenos delanteros."; }
                    else if (sGapA >= 1.2 && deltaGapIA > 0.002) { double tCalc = Math.Max(1.0, Math.Min(15.0, sGapA / 0.35)); tbDiagFallo.Text = $"📈 RECORTANDO AL COCHE DE DELANTE (Gap: +{sGapA:0.00}s): Eres más rápido en el tramo técnico."; tbDiagConsejo.Text = $"💡 PROYECCIÓN IA: A este ritmo tendrás opción de adelantamiento en ~{tCalc:0} vueltas. Cuida las gomas traseras."; }
                    else if (sGapB > 0.0 && sGapB < 1.0) { tbDiagFallo.Text = $"🛡️ PRESIÓN POR DETRÁS (-{sGapB:0.000}s): El rival trasero busca el interior en frenada."; tbDiagConsejo.Text = $"💡 DEFENSA: Protege la cuerda interior en la frenada fuerte y prioriza salir rápido a la recta principal."; }
                    else { tbDiagFallo.Text = $"📊 GESTIÓN DE STINT ESTABLE: Posición consolidada | Combustible para {Math.Max(1.0, sFuelLaps):0.0} vueltas."; tbDiagConsejo.Text = $"💡 ESTRATEGIA: Mantén ritmo constante sin abusar del ABS para llegar al final del stint con neumáticos por encima del 60%."; }
                }
            }

            // Text is written only with a positive engine map, and engine braking falls back to 2
            // when not positive.
            var tbMotor = BuscarElementoPorTagIA(LienzoDashboard, "IAG_MotorVal") as TextBlock; if (tbMotor != null && sEngMap > 0) { tbMotor.Text = $"MAP {sEngMap:0} / EB {(sEngBrk > 0 ? sEngBrk : 2.0):0}"; }
            // A −0.5% bias change is suggested under the same smoothness threshold of 78 that
            // triggers the stepped-braking diagnosis.
            var tbBal = BuscarElementoPorTagIA(LienzoDashboard, "IAG_RepartoVal") as TextBlock; if (tbBal != null && sBBias > 10) { double ajusteSugerido = suavidadFrenoMediaIA < 78.0 ? -0.5 : 0.0; tbBal.Text = ajusteSugerido < 0 ? $"{sBBias:0.0}% ({ajusteSugerido:0.0}%)" : $"{sBBias:0.0}% (ÓPTIMO)"; }
            // When both TC and ABS levels are zero, the previous text stays.
            var tbAyud = BuscarElementoPorTagIA(LienzoDashboard, "IAG_AyudasVal") as TextBlock; if (tbAyud != null) { if (sTcLvl > 0 || sAbsLvl > 0) tbAyud.Text = $"TC {sTcLvl:0} / ABS {sAbsLvl:0}"; }

            ActualizarCajaPresionRuedaIA("IAG_Rueda1Info", "IAG_Rueda1Aj", sPsiFL, sTireFL); ActualizarCajaPresionRuedaIA("IAG_Rueda2Info", "IAG_Rueda2Aj", sPsiFR, sTireFR); ActualizarCajaPresionRuedaIA("IAG_Rueda3Info", "IAG_Rueda3Aj", sPsiRL, sTireRL); ActualizarCajaPresionRuedaIA("IAG_Rueda4Info", "IAG_Rueda4Aj", sPsiRR, sTireRR);
            // The hotter front brake decides the advice: above 700 means open ducts, and between
            // 10 and 300 means close them. Anything else, including readings of 10 or below, reads
            // as optimal.
            var tbCond = BuscarElementoPorTagIA(LienzoDashboard, "IAG_ConductosTxt") as TextBlock; if (tbCond != null) { double maxBrakeTemp = Math.Max(sBrakeFL, sBrakeFR); if (maxBrakeTemp > 700.0) tbCond.Text = $"• Frenos calientes ({Math.Round(maxBrakeTemp)}°C) -> Abrir conductos +1 clic."; else if (maxBrakeTemp > 10.0 && maxBrakeTemp < 300.0) tbCond.Text = $"• Frenos fríos ({Math.Round(maxBrakeTemp)}°C) -> Cerrar conductos -1 clic."; else tbCond.Text = $"• Frenos: Temperatura óptima ({Math.Round(maxBrakeTemp)}°C). Mantener conductos."; }
            // Refuelling advice appears only when more than 0.5 L must be added.
            var tbStrat = BuscarElementoPorTagIA(LienzoDashboard, "IAG_EstrategiaTxt") as TextBlock; if (tbStrat != null) { if (sFuelAdd > 0.5) tbStrat.Text = $"• Parada Box: Añadir +{sFuelAdd:0.0} L | Restan {sFuelLaps:0.0} vueltas de gas."; else tbStrat.Text = $"• Combustible: {sFuel:0.0} L en tanque ({sFuelLaps:0.0} vueltas est.). Ritmo OK."; }

            // The possibly synthetic pedal values and the cycle position are passed on, so the HUD
            // and voice coach see the same inputs as the chart.
            ActualizarHudEntrenamientoIA(gasActual, frenoActual, ciclo);
            EvaluarAvisosVozCoachIA(gasActual, frenoActual, absActivo, tcActivo);
            ActualizarPantallaPitStopCamaleonIA();
        }

        /// <summary>
        /// Fault counters grow only on ticks where speech is allowed, and they are reset only when
        /// their own message is spoken. Every branch skips the message type spoken last, so the
        /// same advice is never given twice in a row.
        /// </summary>
        private void EvaluarAvisosVozCoachIA(double gasActual, double frenoActual, bool absActivo, bool tcActivo)
        {
            if ((!simActiva && !enModoCarrera) || graficaCongeladaIA || escuchandoRadio || pitStopOverlayActivoIA) { return; }
            if (suavidadFrenoMediaIA < 80.0 || (absActivo && frenoActual > 85.0)) acumuladorFallosFrenoIA++;
            if (tcActivo && gasActual > 70.0) acumuladorFallosTcIA++;

            ticksCooldownVozCoachIA++;
            // The cooldown keeps counting past the threshold of 440 ticks in race mode or 240 in
            // training. If no branch qualifies, for example when the generic message was last and
            // nothing else applies, the check repeats each tick until one does.
            int cooldownMinimo = enModoCarrera ? 440 : 240;
            if (ticksCooldownVozCoachIA < cooldownMinimo) return;

            // An empty or missing name input is spoken as "Piloto".
            string pilotoVoz = (InputNombrePiloto != null && !string.IsNullOrWhiteSpace(InputNombrePiloto.Text)) ? InputNombrePiloto.Text : "Piloto";
            string mensajeDecir = ""; int tipoDecision = -1;

            if (modoEntrenamientoIA)
            {
                // Training priority runs braking (smoothness under 79 or more than 12 brake
                // faults), then coasting over 0.55 s, then traction (under 84 or more than 8 TC
                // faults), then praise.
                if ((suavidadFrenoMediaIA < 79.0 || acumuladorFallosFrenoIA > 12) && ultimoTipoAvisoVozIA != 1) { tipoDecision = 1; mensajeDecir = $"{pilotoVoz}, estás soltando el freno demasiado rápido al entrar al vértice. Mantén un veinte por ciento de freno para cargar el morro."; acumuladorFallosFrenoIA = 0; }
                else if (segundosCoastVueltaIA > 0.55 && ultimoTipoAvisoVozIA != 2) { tipoDecision = 2; mensajeDecir = $"Atento en mitad de curva, dejas correr el coche {segundosCoastVueltaIA:0.0} segundos sin gas ni freno. Retrasa cinco metros la frenada."; }
                else if ((eficienciaTraccionIA < 84.0 || acumuladorFallosTcIA > 8) && ultimoTipoAvisoVozIA != 3) { tipoDecision = 3; mensajeDecir = "El control de tracción te está cortando potencia a la salida. Espera a enderezar un poco más el volante antes de pisar a fondo."; acumuladorFallosTcIA = 0; }
                else if (ultimoTipoAvisoVozIA != 4) { tipoDecision = 4; mensajeDecir = $"Buen paso por curva {pilotoVoz}. La transición de frenada es limpia, aprovecha todo el piano exterior al abrir gas."; }
            }
            else
            {
                // Race priority runs front brakes over 710 °C, then a car ahead within 1.1 s, then
                // a car behind within 0.9 s, then a generic pace message.
                double maxBrakeTemp = Math.Max(sBrakeFL, sBrakeFR);
                if (maxBrakeTemp > 710.0 && ultimoTipoAvisoVozIA != 10) { tipoDecision = 10; mensajeDecir = $"Atención {pilotoVoz}, frenos delanteros por encima de setecientos grados. Levanta unos metros antes en la recta."; }
                else if (sGapA > 0.0 && sGapA < 1.1 && ultimoTipoAvisoVozIA != 11) { tipoDecision = 11; mensajeDecir = $"Rival de delante a {sGapA:0.0} segundos. Estás en distancia de ataque, prioriza la tracción a la salida."; }
                else if (sGapB > 0.0 && sGapB < 0.9 && ultimoTipoAvisoVozIA != 12) { tipoDecision = 12; mensajeDecir = $"Coche de detrás muy encima, a {sGapB:0.0} segundos. Protege la cuerda interior en la frenada."; }
                else if (ultimoTipoAvisoVozIA != 13) { tipoDecision = 13; mensajeDecir = $"Ritmo de carrera constante y temperaturas controladas. Sigue cuidando las gomas traseras."; }
            }

            // The cooldown and the last type change only when something is actually spoken.
            if (!string.IsNullOrEmpty(mensajeDecir)) { ticksCooldownVozCoachIA = 0; ultimoTipoAvisoVozIA = tipoDecision; HablarIngeniero(mensajeDecir); }
        }
    }
}
