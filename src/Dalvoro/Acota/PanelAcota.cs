/*
 * Builds the docked side panel and keeps it in step with the active document and with the local
 * drawing service. A 1.5-second Windows Forms timer drives the updates: each tick re-reads the
 * active document, then either polls the followed job or, on ticks 1, 21, 41 and so on while no
 * job is followed, polls the general status. Every HTTP call goes through EnSegundoPlano, which
 * runs it on the thread pool and hands the reply back to the UI thread, where handlers repaint
 * labels and call Ajustar to recompute widths and heights. The field encargoId holds the one
 * followed job: a reply to Lanzar sets it, ConsultarEncargo clears it when the job leaves
 * "en_curso", and while it is set a second launch is refused. Iniciar starts the timer, and
 * Detener or disposal stops it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Dalvoro.Acota
{
    // Panel lateral de ACOTA.
    sealed class PanelAcota : UserControl
    {
        /// <summary>
        /// Fixed palette for the header, action buttons, work group and status text. Fase switches
        /// the phase label between ROJO for error phases and VERDE for normal ones.
        /// </summary>
        static readonly Color VERDE = Color.FromArgb( 27,  58,  51);
        static readonly Color GV = Color.FromArgb( 95, 127, 119);
        static readonly Color GV_OSCURO = Color.FromArgb( 79, 119, 102);
        static readonly Color CIAN = Color.FromArgb(  0, 146, 127);
        static readonly Color TINTA = Color.FromArgb( 29,  43,  39);
        static readonly Color TINTA_2 = Color.FromArgb( 74,  92,  87);
        static readonly Color ROJO = Color.FromArgb(169,  68,  66);
        static readonly Color FONDO = Color.FromArgb(244, 247, 246);

        /// <summary>
        /// Host object that supplies the active document, the command list, message boxes, the
        /// status bar and the process id sent with each job.
        /// </summary>
        readonly Complemento comp;
        /// <summary>
        /// Taken from the host, so the panel and the host share one client for every request to the
        /// service.
        /// </summary>
        readonly ClienteAcota cliente;
        readonly FlowLayoutPanel cuerpo;
        readonly Label lblDoc, lblProyecto, lblEstadoPieza;
        readonly Label lblFase, lblMensaje, lblPie;
        readonly ProgressBar barra;
        readonly Button btnCancelar;
        readonly LinkLabel lnkResultado;
        readonly Panel grupoTrabajo;
        /// <summary>
        /// Action buttons keyed by command Id. The constructor fills it, and ActualizarDocumento
        /// shows or hides each button by reading the Comando back from its Tag.
        /// </summary>
        readonly Dictionary<int, Button> botones = new Dictionary<int, Button>();
        /// <summary>
        /// A Windows Forms timer raises Tic on the UI thread, so Tic can touch controls directly
        /// without marshalling.
        /// </summary>
        readonly System.Windows.Forms.Timer reloj = new System.Windows.Forms.Timer();
        readonly Font letra = new Font("Segoe UI", 9F);
        readonly Font letraNegrita = new Font("Segoe UI Semibold", 9F);

        /// <summary>
        /// Id of the job being followed, or null when there is none. While it is set, Tic polls
        /// this job instead of the general status.
        /// </summary>
        string encargoId;
        /// <summary>
        /// Key of the last painted document. Putting the sentinel back here, as Terminado also
        /// does, makes the next tick repaint unless ClaveActiva returns that same value.
        /// </summary>
        string ultimoDoc = "\u0001";
        /// <summary>
        /// Document type whose button visibility is currently applied. The visibility loop runs
        /// only when the type changes.
        /// </summary>
        int tipoDoc = -1;
        int ticks;
        /// <summary>
        /// True while a background request is in flight. It is volatile because the pool thread
        /// writes it and the timer reads it on the UI thread. Tic starts no new poll while it is
        /// set.
        /// </summary>
        volatile bool consultando;
        /// <summary>
        /// Outcome of the last finished job, filled by Terminado and read by ResultadoPulsado. An
        /// empty resultadoDestino together with a non-empty resultadoPlano means "open the
        /// drawing".
        /// </summary>
        string resultadoPlano = "", resultadoProyecto = "", resultadoDestino = "";

        public PanelAcota(Complemento comp)
        {
            // The constructor only builds controls. Nothing is queried and the timer stays stopped
            // until Iniciar runs.
            this.comp = comp;
            cliente = comp.cliente;
            BackColor = FONDO;
            Font = letra;
            Dock = DockStyle.Fill;

            Panel cabecera = new Panel { Dock = DockStyle.Top, Height = 52, BackColor = VERDE };
            PictureBox logo = new PictureBox { SizeMode = PictureBoxSizeMode.Zoom };
            logo.SetBounds(10, 10, 32, 32);
            // If reading or decoding the icon fails, the logo stays blank and construction goes
            // on.
            try
            {
                // The image is loaded from an in-memory copy of the file's bytes, not from the
                // path, so the icon file is not left locked while the image is in use.
                string png = Path.Combine(Path.Combine(Complemento.CarpetaComplemento(), "iconos"), "principal_64.png");
                if (File.Exists(png))
                    logo.Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(png)));
            }
            catch { }
            Label titA = new Label {
                Text = "ACOTA", ForeColor = Color.White, Font = new Font("Segoe UI Semibold", 13F),
                AutoSize = true, Location = new Point(48, 6) };
            Label subA = new Label {
                Text = Idioma.T("planos automáticos · Dalvoro"),
                ForeColor = Color.FromArgb(159, 195, 187), Font = new Font("Segoe UI", 8F),
                AutoSize = true, Location = new Point(50, 30) };
            cabecera.Controls.Add(logo);
            cabecera.Controls.Add(titA);
            cabecera.Controls.Add(subA);

            // Children are stacked top to bottom without wrapping and the panel scrolls
            // vertically. The flow panel does not stretch its children, so Ajustar sets each width
            // by hand.
            cuerpo = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
                AutoScroll = true, Padding = new Padding(10, 8, 10, 8)
            };

            cuerpo.Controls.Add(Titulo("Documento activo"));
            lblDoc = Texto(letraNegrita, TINTA);
            lblProyecto = Texto(letra, TINTA_2);
            lblEstadoPieza = Texto(letra, TINTA_2);
            cuerpo.Controls.Add(lblDoc);
            cuerpo.Controls.Add(lblProyecto);
            cuerpo.Controls.Add(lblEstadoPieza);

            cuerpo.Controls.Add(Titulo("Acciones"));
            // One button per command, except the one whose Funcion is "CmdPanel". The Comando is
            // kept in Tag so that the click handler and the visibility loop can read it back.
            foreach (Complemento.Comando c in Complemento.COMANDOS)
            {
                if (c.Funcion == "CmdPanel") continue;
                Button b = new Button
                {
                    Text = Idioma.T(c.Nombre), Tag = c,
                    FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0, MouseOverBackColor = GV_OSCURO },
                    BackColor = GV, ForeColor = Color.White, Font = letraNegrita,
                    Height = 30, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(8, 0, 0, 0),
                    Margin = new Padding(0, 2, 0, 2), Cursor = Cursors.Hand
                };
                // Each button gets its own ToolTip holding the translated help text of its
                // command.
                ToolTip t = new ToolTip();
                t.SetToolTip(b, Idioma.T(c.Ayuda));
                b.Click += BotonPulsado;
                botones[c.Id] = b;
                cuerpo.Controls.Add(b);
            }

            // Work group for the current job. It stays hidden until Fase first runs. Its children
            // have absolute bounds, and Ajustar recalculates their positions and widths.
            grupoTrabajo = new Panel
            {
                Height = 150, Margin = new Padding(0, 10, 0, 0), BackColor = Color.White,
                Padding = new Padding(8)
            };
            lblFase = new Label { Font = letraNegrita, ForeColor = VERDE };
            lblFase.SetBounds(8, 8, 200, 18);
            lblFase.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            // A range of 0 to 1000 gives per-mille resolution when Fase scales a 0 to 1 fraction;
            // for example, 0.42 shows as 420.
            barra = new ProgressBar { Minimum = 0, Maximum = 1000 };
            barra.SetBounds(8, 30, 200, 12);
            barra.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblMensaje = new Label { ForeColor = TINTA_2 };
            lblMensaje.SetBounds(8, 48, 200, 50);
            lblMensaje.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lnkResultado = new LinkLabel { LinkColor = CIAN, Visible = false };
            lnkResultado.SetBounds(8, 100, 200, 18);
            lnkResultado.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lnkResultado.LinkClicked += ResultadoPulsado;
            btnCancelar = new Button
            {
                Text = Idioma.T("Cancelar"), FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderColor = GV }, ForeColor = TINTA, Visible = false
            };
            btnCancelar.SetBounds(8, 120, 90, 24);
            // Cancelar asks for confirmation and does nothing when no job is being followed.
            btnCancelar.Click += delegate { Cancelar(); };
            grupoTrabajo.Controls.Add(lblFase);
            grupoTrabajo.Controls.Add(barra);
            grupoTrabajo.Controls.Add(lblMensaje);
            grupoTrabajo.Controls.Add(lnkResultado);
            grupoTrabajo.Controls.Add(btnCancelar);
            grupoTrabajo.Visible = false;
            cuerpo.Controls.Add(grupoTrabajo);

            lblPie = Texto(new Font("Segoe UI", 8F), TINTA_2);
            lblPie.Margin = new Padding(0, 12, 0, 0);
            cuerpo.Controls.Add(lblPie);

            // The Fill body is added before the Top header because docking is laid out from the
            // last control added. In the other order the body would take the full height and sit
            // under the header.
            Controls.Add(cuerpo);
            Controls.Add(cabecera);
            // Both the outer control and the body can change width independently, so both resize
            // events trigger a new layout.
            Resize += delegate { Ajustar(); };
            cuerpo.Resize += delegate { Ajustar(); };

            // With 1500 ms per tick, the status poll every 20 ticks comes about every 30 seconds.
            reloj.Interval = 1500;
            reloj.Tick += Tic;
        }

        Label Titulo(string t)
        {
            // Section heading: the translated text is upper-cased with the invariant culture so
            // the result does not depend on the UI culture.
            return new Label {
                Text = Idioma.T(t).ToUpperInvariant(), Font = new Font("Segoe UI Semibold", 7.5F),
                ForeColor = GV, AutoSize = false, Height = 18, Margin = new Padding(0, 8, 0, 2) };
        }

        Label Texto(Font f, Color c)
        {
            // AutoSize is off so the flow panel does not size the label to one line; Ajustar later
            // fixes the width and grows the height.
            return new Label { Font = f, ForeColor = c, AutoSize = false, Height = 18, Margin = new Padding(0, 1, 0, 1) };
        }

        /// <summary>Adapta los controles al ancho del panel y la altura de las etiquetas a su texto.</summary>
        void Ajustar()
        {
            // Usable width is the body's client width minus its 10+10 padding and minus a
            // scrollbar width that is always reserved, so the layout stays the same whether or not
            // the scrollbar shows. For example, 300 - 20 - 17 = 263. The result never goes below
            // 120.
            int ancho = Math.Max(120, cuerpo.ClientSize.Width - cuerpo.Padding.Horizontal
                - SystemInformation.VerticalScrollBarWidth);
            foreach (Control c in cuerpo.Controls)
            {
                c.Width = ancho;
                Label l = c as Label;
                // Labels with text get a word-wrapped height of at least 18 px. The footer is left
                // out here because it gets 4 px of spare height instead of 2. Empty labels keep
                // their current height.
                if (l != null && l != lblPie && !string.IsNullOrEmpty(l.Text))
                {
                    Size s = TextRenderer.MeasureText(l.Text, l.Font, new Size(ancho, 0), TextFormatFlags.WordBreak);
                    l.Height = Math.Max(18, s.Height + 2);
                }
            }
            Size ms = TextRenderer.MeasureText(lblPie.Text ?? "", lblPie.Font, new Size(ancho, 0), TextFormatFlags.WordBreak);
            lblPie.Height = Math.Max(18, ms.Height + 4);
            // The inner width removes the group's 8 px padding on each side (16 in total) and
            // never goes below 60 px.
            int aw = Math.Max(60, ancho - 16);
            lblFase.Width = barra.Width = lblMensaje.Width = lnkResultado.Width = aw;
            Size sm = TextRenderer.MeasureText(lblMensaje.Text ?? "", lblMensaje.Font, new Size(aw, 0),
                TextFormatFlags.WordBreak);
            // The message is clamped between 18 and 120 px, so a very long message is cut off
            // instead of making the group taller.
            lblMensaje.Height = Math.Max(18, Math.Min(120, sm.Height + 2));
            // Items are stacked by hand: the link goes 4 px below the message, and Cancel goes 6
            // px below the link or below the message when the link is hidden. The group ends 10 px
            // below the lowest visible item. Example: message bottom 66 with only Cancel visible
            // gives Cancel top 72, bottom 96, and a group height of 106.
            lnkResultado.Top = lblMensaje.Bottom + 4;
            btnCancelar.Top = lnkResultado.Visible ? lnkResultado.Bottom + 6 : lblMensaje.Bottom + 6;
            grupoTrabajo.Height = (btnCancelar.Visible ? btnCancelar.Bottom
                : lnkResultado.Visible ? lnkResultado.Bottom : lblMensaje.Bottom) + 10;
        }

        // ---- vida del panel ------------------------------------------------

        public void Iniciar()
        {
            // Sets the footer text, forces a first paint of the document even if the key matches,
            // and only then starts polling.
            lblPie.Text = Idioma.T("ACOTA se arranca solo al usar cualquier acción.");
            ActualizarDocumento(true);
            reloj.Start();
        }

        public void Detener()
        {
            // Only stops the timer. A request already in flight still delivers its result.
            reloj.Stop();
        }

        void Tic(object sender, EventArgs e)
        {
            // The document check runs on every tick. A followed job takes priority and ends the
            // tick. The status poll runs only when no job is followed and no request is pending,
            // and because ticks is already 1 on the first tick, one status poll happens right
            // after Iniciar.
            ticks++;
            ActualizarDocumento(false);
            if (encargoId != null && !consultando) { ConsultarEncargo(); return; }
            if (ticks % 20 == 1 && !consultando) ConsultarEstado();
        }

        void ActualizarDocumento(bool forzar)
        {
            string clave = comp.ClaveActiva();
            // The work below is skipped when the active document's key has not changed, unless the
            // caller forces it.
            if (!forzar && clave == ultimoDoc) return;
            ultimoDoc = clave;
            Complemento.Documento d = comp.DocumentoActivo();
            if (d.Tipo != tipoDoc)
            {
                tipoDoc = d.Tipo;
                foreach (Button b in botones.Values)
                {
                    Complemento.Comando c = (Complemento.Comando)b.Tag;
                    // A button shows when its command supports the document type (part, assembly
                    // or drawing). For any other type, only the command whose Funcion is
                    // "CmdAjustes" stays visible.
                    b.Visible = d.Tipo == Complemento.Doc.Pieza ? c.Pieza
                        : d.Tipo == Complemento.Doc.Conjunto ? c.Conjunto
                        : d.Tipo == Complemento.Doc.Plano ? c.Plano : c.Funcion == "CmdAjustes";
                }
            }
            if (d.Doc == null)
            {
                lblDoc.Text = Idioma.T("Sin documento abierto");
                lblProyecto.Text = "";
                lblEstadoPieza.Text = "";
                Ajustar();
                return;
            }
            string tipo = Idioma.T(d.Tipo == Complemento.Doc.Pieza ? "Pieza" : d.Tipo == Complemento.Doc.Conjunto ? "Conjunto"
                : d.Tipo == Complemento.Doc.Plano ? "Plano" : "Documento");
            // A saved document shows its file name. An unsaved one shows its title with a note,
            // and the project line asks the user to save it.
            lblDoc.Text = tipo + ": " + (string.IsNullOrEmpty(d.Ruta) ? d.Titulo + " " + Idioma.T("(sin guardar)") : Path.GetFileName(d.Ruta));
            lblProyecto.Text = string.IsNullOrEmpty(d.Ruta) ? Idioma.T("Guárdalo para usar ACOTA") : "";
            lblEstadoPieza.Text = "";
            Ajustar();

            // The service is asked only for a saved document and only when EnMarchaRapido returns
            // true. No error handler is passed, so a failed request goes to Fallo.
            if (string.IsNullOrEmpty(d.Ruta) || !cliente.EnMarchaRapido()) return;
            // Plain strings are copied for the delegate so the pool thread does not read the
            // document object. A reply that arrives after another document became active is
            // not painted.
            string ruta = d.Ruta, modelo = d.Modelo;
            EnSegundoPlano(delegate
            {
                return cliente.Post("/api/complemento/documento",
                    Cuerpo("ruta", ruta, "modelo", modelo));
            }, delegate (Dictionary<string, object> r) { if (clave == ultimoDoc) PintarDocumento(r); }, null);
        }

        void PintarDocumento(Dictionary<string, object> r)
        {
            // Three outcomes: no "proyecto" shows that there is no project and leaves the part
            // line blank; a project without "pieza" says the part is not in it yet; with "pieza",
            // the part line shows its readable state.
            Dictionary<string, object> pro = ClienteAcota.D(r, "proyecto"), pz = ClienteAcota.D(r, "pieza");
            lblProyecto.Text = pro == null ? Idioma.T("Sin proyecto en ACOTA todavía")
                : Idioma.T("Proyecto") + ": " + ClienteAcota.S(pro, "nombre");
            if (pz == null)
            {
                lblEstadoPieza.Text = pro == null ? "" : Idioma.T("La pieza aún no está en el proyecto");
            }
            else
            {
                string estado = EstadoLegible(ClienteAcota.S(pz, "estado"));
                Dictionary<string, object> plano = ClienteAcota.D(pz, "plano_existente");
                if (plano != null)
                {
                    string pe = ClienteAcota.S(plano, "estado");
                    // Drawing freshness: "al_dia" and "revisar" get their own text, and any other
                    // value is shown as out of date.
                    estado += " · " + Idioma.T(pe == "al_dia" ? "plano al día"
                        : pe == "revisar" ? "plano por revisar" : "plano desactualizado");
                }
                lblEstadoPieza.Text = estado;
            }
            Ajustar();
        }

        static string EstadoLegible(string e)
        {
            // Known state codes become translated labels. An unknown code is shown as it is, and
            // null or empty gives an empty string.
            switch (e)
            {
                case "sin_ficha": return Idioma.T("Sin leer");
                case "con_ficha": return Idioma.T("Leída");
                case "propuesto": return Idioma.T("Plan propuesto");
                case "aceptado": return Idioma.T("Plan aceptado");
                case "enviado": return Idioma.T("Dibujándose");
                case "dibujado": return Idioma.T("Plano dibujado");
                case "error": return Idioma.T("Con error");
                default: return string.IsNullOrEmpty(e) ? "" : e;
            }
        }

        void ConsultarEstado()
        {
            // When the service is not running, only the footer hint is shown. No request is made
            // and the service is not started.
            if (!cliente.EnMarchaRapido())
            {
                lblPie.Text = Idioma.T("ACOTA no está en marcha: se arranca solo al usar cualquier acción.");
                Ajustar();
                return;
            }
            EnSegundoPlano(delegate { return cliente.Get("/api/complemento/estado"); }, delegate(Dictionary<string, object> r)
            {
                    Dictionary<string, object> lic = ClienteAcota.D(r, "licencia");
                    // Footer: version plus either days left for a "prueba" licence, the holder's
                    // name for other licences, or a no-licence warning when "puede_trabajar" is
                    // false.
                    string txt = ClienteAcota.B(r, "puede_trabajar")
                        ? (ClienteAcota.S(lic, "tipo") == "prueba"
                            ? Idioma.F("Prueba: quedan {} días", ClienteAcota.S(lic, "dias_restantes"))
                            : Idioma.T("Licencia") + ": " + ClienteAcota.S(lic, "titular"))
                        : Idioma.T("Sin licencia: ACOTA no genera planos (Ajustes › Sistema)");
                    lblPie.Text = "ACOTA " + ClienteAcota.S(r, "version") + " · " + txt;
                    Dictionary<string, object> enc = ClienteAcota.D(r, "encargo");
                    // Picks up a job the service reports as "en_curso" when none is being
                    // followed, so the next tick polls it and the panel shows its progress.
                    if (encargoId == null && enc != null && ClienteAcota.S(enc, "estado") == "en_curso")
                    {
                        encargoId = ClienteAcota.S(enc, "id");
                        PintarEncargo(enc);
                    }
                    Ajustar();
            }, null);
        }

        // ---- trabajos ------------------------------------------------------

        void BotonPulsado(object sender, EventArgs e)
        {
            Complemento.Comando c = (Complemento.Comando)((Button)sender).Tag;
            // Calls the public, parameterless instance method of Complemento named by Funcion. If
            // no such method exists, GetMethod returns null and the call throws.
            typeof(Complemento).GetMethod(c.Funcion).Invoke(comp, null);
        }

        /// <summary>Lanza un encargo sobre la pieza o el plano del documento activo. Si ya hay
        /// un plano "al día", pregunta antes de generar otro aparte.</summary>
        public void ConfirmarYLanzar(string accion, Complemento.Documento d)
        {
            // An unsaved document is rejected with a warning before any request is made.
            if (string.IsNullOrEmpty(d.Ruta))
            {
                comp.Aviso(Idioma.T("Guarda el documento antes de usar ACOTA: ACOTA trabaja con el archivo y "
                    + "su carpeta de proyecto."), true);
                return;
            }
            comp.MostrarPanel();
            string ruta = d.Ruta, modelo = d.Modelo;
            // A negative avance puts the bar in marquee mode while the service is being started
            // and queried.
            Fase("Conectando con ACOTA", "", -1, false);
            EnSegundoPlano(delegate
            {
                // Asegurar returns an empty string on success. Any other text becomes a code-0
                // error, which Fallo shows because no job is being followed yet.
                string aviso = cliente.Asegurar();
                if (aviso != "") throw new ErrorAcota(0, aviso);
                return cliente.Post("/api/complemento/documento",
                    Cuerpo("ruta", ruta, "modelo", modelo));
            }, delegate(Dictionary<string, object> r)
            {
                Dictionary<string, object> pz = ClienteAcota.D(r, "pieza");
                Dictionary<string, object> plano = ClienteAcota.D(pz, "plano_existente");
                // Only an existing drawing in the "al_dia" state triggers the question. Answering
                // no hides the work group and launches nothing.
                if (plano != null && ClienteAcota.S(plano, "estado") == "al_dia")
                {
                    bool otro = comp.Pregunta(Idioma.F("{} ya tiene un plano al día:", Path.GetFileName(ruta))
                        + "\n" + ClienteAcota.S(plano, "ruta")
                        + "\n\n" + Idioma.T("ACOTA no lo sobrescribe: guardará el suyo aparte (con _acota). ¿Generarlo igualmente?"));
                    if (!otro) { grupoTrabajo.Visible = false; Ajustar(); return; }
                }
                Lanzar(accion, ruta, modelo, null);
            }, null);
        }

        /// <summary>Lanza el encargo y pasa a vigilarlo: a partir de aquí las consultas del
        /// reloj preguntan por <c>/api/complemento/encargo/{id}</c> en lugar del resumen general.</summary>
        public void Lanzar(string accion, string ruta, string modelo, Dictionary<string, object> opciones)
        {
            // Only one job can be followed at a time, so a launch while one is active only shows a
            // warning.
            if (encargoId != null)
            {
                comp.Aviso(Idioma.T("ACOTA ya está trabajando en otro encargo; espera a que termine o "
                    + "cancélalo en el panel."), false);
                return;
            }
            Fase("Conectando con ACOTA", Path.GetFileName(ruta), -1, false);
            // The process id is read on the UI thread before the background call.
            int pid = comp.Pid();
            EnSegundoPlano(delegate
            {
                string aviso = cliente.Asegurar();
                if (aviso != "") throw new ErrorAcota(0, aviso);
                Dictionary<string, object> cuerpo = Cuerpo("accion", accion, "ruta", ruta, "modelo", modelo ?? "");
                // "pid" is added after Cuerpo because Cuerpo only takes string pairs.
                cuerpo["pid"] = pid;
                if (opciones != null) cuerpo["opciones"] = opciones;
                return cliente.Post("/api/complemento/encargo", cuerpo);
            }, delegate(Dictionary<string, object> r)
            {
                // Setting the id switches the timer from status polling to job polling. The
                // results of the previous job are cleared so the link cannot point at them.
                encargoId = ClienteAcota.S(r, "id");
                resultadoPlano = resultadoProyecto = resultadoDestino = "";
                PintarEncargo(r);
                comp.Estado("ACOTA: " + Idioma.T(ClienteAcota.S(r, "fase")));
            }, null);
        }

        void ConsultarEncargo()
        {
            // The id is copied before the request so that the reply can be compared with the job
            // followed when it arrives.
            string id = encargoId;
            EnSegundoPlano(delegate { return cliente.Get("/api/complemento/encargo/" + id); }, delegate(Dictionary<string, object> r)
            {
                    if (id != encargoId) return;      // ya hay otro encargo en curso
                    PintarEncargo(r);
                    string estado = ClienteAcota.S(r, "estado");
                    // While the job is running, only the status bar is updated. Any other state
                    // ends the follow-up and hands the reply to Terminado.
                    if (estado == "en_curso")
                    {
                        comp.Estado("ACOTA: " + Idioma.T(ClienteAcota.S(r, "fase")) + " " + Idioma.T(ClienteAcota.S(r, "mensaje")));
                        return;
                    }
                    encargoId = null;
                    Terminado(r);
            }, delegate(ErrorAcota ex)
            {
                    // A 404 means the service no longer knows this job, so following it stops.
                    // Other errors are ignored, encargoId stays set, and the next tick tries
                    // again.
                    if (ex.Codigo == 404)
                    {
                        encargoId = null;
                        Fase("ACOTA se ha reiniciado", "el encargo en curso se ha perdido; vuelve a lanzarlo", 0d, true);
                    }
            });
        }

        void PintarEncargo(Dictionary<string, object> r)
        {
            // A missing "avance" becomes -1, which shows the bar in marquee mode.
            double? avance = ClienteAcota.N(r, "avance");
            bool vivo = ClienteAcota.S(r, "estado") == "en_curso";
            Fase(ClienteAcota.S(r, "fase"), ClienteAcota.S(r, "mensaje"),
                avance.HasValue ? avance.Value : -1, ClienteAcota.S(r, "estado") == "error");
            // Cancel is visible only while the job is "en_curso".
            btnCancelar.Visible = vivo;
            Ajustar();
        }

        void Terminado(Dictionary<string, object> r)
        {
            // The final state can be "ok", "error" or anything else, which is shown as cancelled.
            // The result paths are stored before the branch so the link handler can use them.
            string estado = ClienteAcota.S(r, "estado"), accion = ClienteAcota.S(r, "accion");
            Dictionary<string, object> res = ClienteAcota.D(r, "resultado");
            btnCancelar.Visible = false;
            resultadoPlano = ClienteAcota.S(res, "plano");
            resultadoProyecto = ClienteAcota.S(res, "proyecto");
            resultadoDestino = "";
            if (estado == "ok")
            {
                barra.Value = barra.Maximum;
                comp.Estado("ACOTA: " + Idioma.T(ClienteAcota.S(r, "fase")) + " " + Idioma.T(ClienteAcota.S(r, "mensaje")));
                // For a "plano" job the new drawing opens at once, and the link, with an empty
                // destination, opens it again. "dxf_maquina" links to the output folder, and
                // "lote", "revisar" and "exportar" link to the project view in the service.
                if (accion == "plano" && resultadoPlano != "")
                {
                    comp.AbrirPlano(resultadoPlano);
                    MostrarEnlace("Abrir el plano", "");
                }
                else if (accion == "dxf_maquina" && ClienteAcota.S(res, "destino") != "")
                    MostrarEnlace("Abrir la carpeta del DXF", "carpeta:" + ClienteAcota.S(res, "destino"));
                else if (resultadoProyecto != "" && (accion == "lote" || accion == "revisar" || accion == "exportar"))
                    MostrarEnlace("Ver el proyecto en ACOTA", "proyecto/" + resultadoProyecto);
                else
                    lnkResultado.Visible = false;
            }
            else if (estado == "error")
            {
                comp.Estado("ACOTA: " + Idioma.T("error"));
                // The result link was already hidden by Fase when PintarEncargo painted the error
                // state. It comes back only when a project id is known.
                if (resultadoProyecto != "")
                    MostrarEnlace("Ver el proyecto en ACOTA", "proyecto/" + resultadoProyecto);
                comp.Aviso(Idioma.T("ACOTA no ha podido terminar:") + "\n\n" + Idioma.T(ClienteAcota.S(r, "mensaje")), true);
            }
            else
            {
                comp.Estado("ACOTA: " + Idioma.T("cancelado"));
                lnkResultado.Visible = false;
            }
            Ajustar();
            ultimoDoc = "\u0001";        // el plano recién creado cambia lo que muestra el panel
        }

        void MostrarEnlace(string texto, string destino)
        {
            // The destination is encoded as "" for the drawing, a "carpeta:" prefix for a folder,
            // or any other text, which is passed as a view name to AbrirVentana.
            lnkResultado.Text = Idioma.T(texto);
            lnkResultado.Visible = true;
            resultadoDestino = destino;
        }

        void ResultadoPulsado(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // A folder opens in Explorer only if it still exists. The path is quoted so spaces
            // survive, and a failure is only logged.
            if (resultadoDestino == "" && resultadoPlano != "")
                comp.AbrirPlano(resultadoPlano);
            else if (resultadoDestino.StartsWith("carpeta:"))
            {
                string dir = resultadoDestino.Substring("carpeta:".Length);
                try { if (Directory.Exists(dir)) System.Diagnostics.Process.Start("explorer.exe", "\"" + dir + "\""); }
                catch (Exception ex) { Registro.Escribir("Abrir carpeta del DXF: " + ex.Message); }
            }
            else if (resultadoDestino != "")
                AbrirVentana(resultadoDestino, null, null);
        }

        void Cancelar()
        {
            // The id is read before the modal question, so the job that gets cancelled is the one
            // followed when Cancel was pressed.
            string id = encargoId;
            if (id == null) return;
            if (!comp.Pregunta(Idioma.T("¿Cancelar el trabajo de ACOTA en curso? Lo que ya esté guardado se queda.")))
                return;
            // The panel is not changed here. The next poll sees the final state and Terminado
            // paints it. Errors go to Fallo, which only logs code-0 errors while a job is
            // followed.
            EnSegundoPlano(delegate { return cliente.Post("/api/complemento/encargo/" + id + "/cancelar", null); }, null, null);
        }

        /// <summary>Abre una ventana de ACOTA. Antes se asegura de que ACOTA esté en marcha
        /// (<see cref="ClienteAcota.Asegurar"/>).</summary>
        public void AbrirVentana(string vista, string ruta, string modelo)
        {
            // Only non-empty fields are sent, and the reply is ignored. Failures, including a
            // service that could not be started, go to Fallo.
            EnSegundoPlano(delegate
            {
                string aviso = cliente.Asegurar();
                if (aviso != "") throw new ErrorAcota(0, aviso);
                Dictionary<string, object> cuerpo = new Dictionary<string, object>();
                if (!string.IsNullOrEmpty(vista)) cuerpo["vista"] = vista;
                if (!string.IsNullOrEmpty(ruta)) cuerpo["ruta"] = ruta;
                if (!string.IsNullOrEmpty(modelo)) cuerpo["modelo"] = modelo;
                return cliente.Post("/api/complemento/ventana", cuerpo);
            }, null, null);
        }

        /// <summary>Como <see cref="AbrirVentana"/>, pero para los cuadros de diálogo del flujo.</summary>
        public void AbrirFormulario(string accion, string ruta, string modelo)
        {
            EnSegundoPlano(delegate
            {
                string aviso = cliente.Asegurar();
                if (aviso != "") throw new ErrorAcota(0, aviso);
                Dictionary<string, object> cuerpo = new Dictionary<string, object>();
                // Unlike "vista" in AbrirVentana, "accion" is sent every time, even when it is
                // empty.
                cuerpo["accion"] = accion;
                if (!string.IsNullOrEmpty(ruta)) cuerpo["ruta"] = ruta;
                if (!string.IsNullOrEmpty(modelo)) cuerpo["modelo"] = modelo;
                return cliente.Post("/api/complemento/ventana", cuerpo);
            }, null, null);
        }

        // ---- avance y errores ---------------------------------------------

        void Fase(string fase, string mensaje, double avance, bool error)
        {
            // Any phase makes the work group visible. Phase and message texts pass through
            // Idioma.T.
            grupoTrabajo.Visible = true;
            lblFase.Text = Idioma.T(fase);
            lblFase.ForeColor = error ? ROJO : VERDE;
            lblMensaje.Text = Idioma.T(mensaje);
            // A negative avance means unknown progress and shows the marquee. Otherwise the
            // fraction is scaled and clamped to 0 to 1000, so 1.3 shows as 1000.
            if (avance < 0) { barra.Style = ProgressBarStyle.Marquee; barra.MarqueeAnimationSpeed = 30; }
            else { barra.Style = ProgressBarStyle.Continuous; barra.Value = Math.Max(0, Math.Min(barra.Maximum, (int)(avance * barra.Maximum))); }
            if (error) lnkResultado.Visible = false;
            Ajustar();
        }

        static Dictionary<string, object> Cuerpo(params string[] pares)
        {
            Dictionary<string, object> c = new Dictionary<string, object>();
            // Arguments are read as key/value pairs; a trailing odd key is dropped and a null
            // value becomes "". For example, Cuerpo("ruta", r, "modelo", null) gives {ruta: r,
            // modelo: ""}.
            for (int i = 0; i + 1 < pares.Length; i += 2)
                c[pares[i]] = pares[i + 1] ?? "";
            return c;
        }

        /// <summary>Hace la llamada a ACOTA alejada de la interfaz: una conexión lenta no puede
        /// colgar la interfaz. El resultado vuelve al hilo de la interfaz para pintarlo.</summary>
        delegate Dictionary<string, object> Trabajo();

        void EnSegundoPlano(Trabajo trabajo, Action<Dictionary<string, object>> hecho, Action<ErrorAcota> fallo)
        {
            // The flag is set before queueing, so Tic holds back its polls even while a
            // button-started call is pending.
            consultando = true;
            ThreadPool.QueueUserWorkItem(delegate
            {
                Dictionary<string, object> resultado = null;
                ErrorAcota error = null;
                // Any exception is turned into an ErrorAcota. Exceptions that are not ErrorAcota
                // get code 0.
                try { resultado = trabajo(); }
                catch (ErrorAcota ex) { error = ex; }
                catch (Exception ex) { error = new ErrorAcota(0, ex.Message); }
                try
                {
                    // When the control is disposed or has no window handle, the result is dropped,
                    // because BeginInvoke would have nowhere to run.
                    if (IsDisposed || !IsHandleCreated) { consultando = false; return; }
                    // BeginInvoke runs the handlers on the UI thread without blocking the pool
                    // thread. Exceptions from the handlers are logged, not rethrown.
                    BeginInvoke((Action)delegate
                    {
                        consultando = false;
                        try
                        {
                            // Without an error handler, Fallo gets the error. A success with no
                            // handler is discarded.
                            if (error == null) { if (hecho != null) hecho(resultado); }
                            else if (fallo != null) fallo(error); else Fallo(error);
                        }
                        catch (Exception ex) { Registro.Escribir("panel: " + ex); }
                    });
                }
                catch { consultando = false; }
            });
        }

        void Fallo(ErrorAcota err)
        {
            // Every error is logged. The user sees it depending on the code: 402 means no licence
            // and adds a link to the "sistema" view, and 409 means busy and shows a non-blocking
            // warning.
            Registro.Escribir("ACOTA " + err.Codigo + ": " + err.Message);
            if (err.Codigo == 402)
            {
                Fase("Sin licencia", err.Message, 0, true);
                MostrarEnlace("Activar la licencia en ACOTA", "sistema");
                comp.Aviso(Idioma.T("ACOTA necesita una licencia (o la prueba de 14 días) para generar planos:")
                    + "\n\n" + Idioma.T(err.Message), true);
            }
            else if (err.Codigo == 409)
            {
                Fase("ACOTA está ocupado", err.Message, 0, true);
                comp.Aviso(Idioma.T(err.Message), false);
            }
            else if (err.Codigo != 0 || encargoId == null)
            {
                Fase("No se ha podido", err.Message, 0, true);
                comp.Aviso("ACOTA: " + Idioma.T(err.Message), true);
            }
            Ajustar();
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is stopped and disposed so that no tick can reach the disposed control.
            if (disposing) { reloj.Stop(); reloj.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
