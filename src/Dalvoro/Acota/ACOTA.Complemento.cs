/*
 * Registers a SolidWorks add-in. On connection it builds a command group with a menu and a
 * toolbar, a tab for each of parts, assemblies and drawings, and a task pane that hosts a panel
 * control. Each command callback takes a snapshot of the active document, offers to save unsaved
 * changes where the command asks for it, and passes the path (and, for drawings, the referenced
 * model name) to the panel. The client for the local drawing service reads the port and session
 * token from the user's data folder on every request. It probes a health endpoint and starts the
 * service through a launcher when no probe succeeds. HTTP failures become exceptions that carry
 * the status code, and static helpers pull typed values out of the deserialized JSON dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;

namespace Dalvoro.Acota
{
    // ====================================================================
    //  COMPLEMENTO DE ACOTA PARA SOLIDWORKS
    //
    //  Da de alta en SolidWorks una pestaña "ACOTA" en el Gestor de
    //  comandos, con un grupo de comandos en menu y barra de herramientas
    //  (iconos en complemento\iconos), y un panel de tareas propio.
    // ====================================================================

    [Guid(GUID), ProgId("Dalvoro.ACOTA"), ComVisible(true)]
    public class Complemento : ISwAddin
    {
        /// <summary>
        /// The GUID is both the COM class id and the name of the registry keys that the
        /// registration functions write and delete, so changing it leaves keys written under the
        /// old value in place.
        /// </summary>
        public const string GUID = "28D63437-724D-4808-A623-38C2A2EBFBD5";
        /// <summary>
        /// TITULO names the command group and the tab looked up and added for each document type,
        /// and it starts the task pane caption.
        /// </summary>
        public const string TITULO = "ACOTA";

        /// <summary>
        /// The same group id is used to read the saved layout from the registry, to create the
        /// group and to remove it on disconnect, so all three must keep the same value.
        /// </summary>
        private const int ID_GRUPO = 7140;

        // Tipos de documento, con los valores de swDocumentTypes_e.
        internal static class Doc
        {
            public const int Pieza = (int)swDocumentTypes_e.swDocPART;
            public const int Conjunto = (int)swDocumentTypes_e.swDocASSEMBLY;
            public const int Plano = (int)swDocumentTypes_e.swDocDRAWING;
        }

        // Valores que devuelven las funciones de activacion de comandos.
        private const int DESHABILITADO = 0;
        /// <summary>
        /// These are the values that the enable callbacks named in Comando.Activo return to
        /// SolidWorks.
        /// </summary>
        private const int HABILITADO = 1;

        // (id, icono, nombre, ayuda, funcion, activar-segun, pieza, conjunto, plano)
        internal sealed class Comando
        {
            /// <summary>
            /// Id is the user id compared with the ids SolidWorks saved for the group. Icono is an
            /// index into the image strip built from the "comandos" prefix.
            /// </summary>
            public int Id, Icono;
            /// <summary>
            /// Funcion and Activo are names of public methods of this class given as strings, and
            /// SolidWorks calls them by name. Renaming a Cmd or Activo method without updating the
            /// matching string leaves its button without a working callback.
            /// </summary>
            public string Nombre, Ayuda, Funcion, Activo;
            /// <summary>
            /// These flags decide only which document-type tabs show the command. The menu and
            /// toolbar receive every entry.
            /// </summary>
            public bool Pieza, Conjunto, Plano;

            public Comando(int id, int icono, string nombre, string ayuda, string funcion,
                           string activo, bool pieza, bool conjunto, bool plano)
            {
                Id = id; Icono = icono; Nombre = nombre; Ayuda = ayuda;
                Funcion = funcion; Activo = activo;
                Pieza = pieza; Conjunto = conjunto; Plano = plano;
            }
        }

        /// <summary>
        /// Ids need not follow array order (11 sits before 7) because MismosIds compares them
        /// regardless of order. Icon indices can repeat, as 6 and 11 both use index 5. Adding,
        /// removing or renumbering an entry makes the saved ids differ, which rebuilds the group
        /// and the tabs on the next connection.
        /// </summary>
        internal static readonly Comando[] COMANDOS = new Comando[]
        {
            new Comando( 1, 0, "Plano", "Genera el plano de la pieza o del conjunto activo y lo abre",
                         "CmdPlano", "ActivoModelo", true, true, false),
            new Comando( 2, 1, "Proponer y revisar", "Prepara la propuesta de plano y la abre en ACOTA para revisarla antes de dibujarla",
                         "CmdProponer", "ActivoModelo", true, true, false),
            new Comando( 3, 2, "Planos del conjunto", "Lee las piezas del conjunto activo y dibuja los planos que todavía no existen",
                         "CmdLote", "ActivoConjunto", false, true, false),
            new Comando( 4, 8, "Añadir a ACOTA", "Da de alta el conjunto activo con sus piezas en su proyecto de ACOTA y lo abre",
                         "CmdAnadir", "ActivoConjunto", false, true, false),
            new Comando( 5, 4, "Revisar plano", "Pone al día el plano activo con el modelo y busca anotaciones colgantes",
                         "CmdRevisar", "ActivoPlano", false, false, true),
            new Comando( 6, 5, "Exportar", "Exporta el plano activo a PDF, DXF o DWG con los formatos del proyecto",
                         "CmdExportar", "ActivoPlano", false, false, true),
            new Comando(11, 5, "DXF máquina", "Exporta el desarrollo de la pieza de chapa activa (o de la del plano) en DXF limpio para la máquina de corte, sin cajetín ni cotas, con las opciones de «Exportar planos» de ACOTA",
                         "CmdDxfMaquina", "ActivoPiezaOPlano", true, false, true),
            new Comando( 7, 3, "Abrir en ACOTA", "Abre en la ventana de ACOTA el plan o el proyecto del documento activo",
                         "CmdAbrir", "ActivoDocumento", true, true, true),
            new Comando( 8, 6, "Panel", "Muestra el panel de ACOTA",
                         "CmdPanel", "ActivoSiempre", true, true, true),
            new Comando( 9, 7, "Ajustes", "Abre los ajustes de ACOTA",
                         "CmdAjustes", "ActivoSiempre", true, true, true),
            new Comando(10, 9, "Informar de un problema", "Cuenta a Dalvoro qué ha pasado, con la pieza activa si quieres adjuntarla (viaja cifrada), o envía una sugerencia",
                         "CmdIncidencia", "ActivoSiempre", true, true, true)
        };

        // ---------- estado ----------

        internal ISldWorks sw;
        /// <summary>
        /// The cookie from ConnectToSW is needed both to register the callbacks and to obtain the
        /// command manager.
        /// </summary>
        private int cookie;
        private CommandManager cmdMgr;
        /// <summary>
        /// The task pane view shows the panel control's window by handle. Both are released in
        /// DisconnectFromSW.
        /// </summary>
        private TaskpaneView vistaPanel;
        internal PanelAcota panel;
        internal ClienteAcota cliente;
        /// <summary>
        /// The icon folder must be assigned before CrearComandos and CrearPanel run, since both
        /// build icon paths from it through Tira.
        /// </summary>
        private string carpetaIconos;

        // ---------- ISwAddin ----------

        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            try
            {
                // Order matters here: callbacks are registered to this instance before any command
                // names them, and the client and icon folder exist before the commands and the
                // pane are created.
                this.sw = (ISldWorks)ThisSW;
                this.cookie = Cookie;
                // Makes this object the target of the method names stored in COMANDOS.
                this.sw.SetAddinCallbackInfo2(0, this, this.cookie);

                // cliente is set before CrearPanel, so it already exists when the panel is built
                // from this instance.
                this.cliente = new ClienteAcota(CarpetaInstalacion());
                this.carpetaIconos = Path.Combine(CarpetaComplemento(), "iconos");

                this.cmdMgr = this.sw.GetCommandManager(this.cookie);
                CrearComandos();
                CrearPanel();
                return true;
            }
            catch (Exception ex)
            {
                Registro.Escribir("ConnectToSW: " + ex);
                return true;   // no tumbar SolidWorks por un complemento
            }
        }

        /// <summary>
        /// Tears down in reverse order. It stops the panel, removes the task pane and the command
        /// group and releases their COM wrappers, then disposes the control. The application object
        /// is released outside the try, so that step still runs when an earlier one threw.
        /// </summary>
        public bool DisconnectFromSW()
        {
            try
            {
                if (panel != null) panel.Detener();
                if (vistaPanel != null)
                {
                    vistaPanel.DeleteView();
                    Marshal.ReleaseComObject(vistaPanel);
                    vistaPanel = null;
                }
                if (cmdMgr != null)
                {
                    cmdMgr.RemoveCommandGroup(ID_GRUPO);
                    Marshal.ReleaseComObject(cmdMgr);
                    cmdMgr = null;
                }
                if (panel != null) { panel.Dispose(); panel = null; }
            }
            catch (Exception ex)
            {
                Registro.Escribir("DisconnectFromSW: " + ex);
            }
            if (sw != null)
            {
                Marshal.ReleaseComObject(sw);
                sw = null;
            }
            // Forcing a collection and running the pending finalizers lets leftover COM wrappers
            // drop their references before SolidWorks unloads the add-in.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            return true;
        }

        // ---------- iconos ----------

        // Seis tamaños de cada icono (de 20 a 128): SolidWorks elige el que
        // corresponde al DPI del monitor.
        private string[] Tira(string prefijo)
        {
            // Paths follow prefix_size.png in this order. For example, Tira("principal") gives
            // iconos\principal_20.png first and iconos\principal_128.png last.
            int[] tams = { 20, 32, 40, 64, 96, 128 };
            string[] rutas = new string[tams.Length];
            for (int i = 0; i < tams.Length; i++)
            {
                rutas[i] = Path.Combine(carpetaIconos, prefijo + "_" + tams[i] + ".png");
            }
            return rutas;
        }

        // ---------- pestaña y menú del Gestor de comandos ----------

        private void CrearComandos()
        {
            // Collects the current user ids to compare with the ids SolidWorks saved for this
            // group.
            int[] ids = new int[COMANDOS.Length];
            for (int i = 0; i < COMANDOS.Length; i++) ids[i] = COMANDOS[i].Id;

            // Si lo guardado en el registro no encaja con lo actual (nuevos
            // comandos), se vuelve a crear el grupo de cero.
            object guardado;
            // True when saved data exists for the group. The saved user ids arrive in the out
            // value.
            bool recargar = this.cmdMgr.GetGroupDataFromRegistry(ID_GRUPO, out guardado);
            bool descartar = false;
            if (recargar)
            {
                int[] guardados = guardado as int[];
                // descartar becomes true when saved data exists but is not an int array or lists a
                // different set of ids. It is passed to CreateCommandGroup2 as the flag that
                // ignores the saved layout. Example: saved {1..10} against current {1..11} gives
                // lengths 10 and 11, so the layout is discarded.
                descartar = guardados == null || !MismosIds(guardados, ids);
            }

            int errores = 0;
            CommandGroup grupo = cmdMgr.CreateCommandGroup2(
                ID_GRUPO, TITULO, Idioma.T("ACOTA · planos automáticos (Dalvoro)"),
                Idioma.T("Planos automáticos de ACOTA"),
                -1, descartar, ref errores);
            // Each Comando.Icono indexes into the "comandos" strip, and the "principal" strip
            // gives the group its own icon.
            grupo.IconList = Tira("comandos");
            grupo.MainIconList = Tira("principal");

            // Every item goes into both the menu and the toolbar.
            int flags = (int)swCommandItemType_e.swMenuItem |
                (int)swCommandItemType_e.swToolbarItem;

            // idxs keeps, in COMANDOS order, the index returned for each item, so that
            // get_CommandID(idxs[i]) later gives the runtime command id for the tab buttons.
            int[] idxs = new int[COMANDOS.Length];
            for (int i = 0; i < COMANDOS.Length; i++)
            {
                Comando c = COMANDOS[i];
                // The name is passed as the item name and again as the tooltip, with Ayuda as the
                // hint. The callback and enable method are the names from the table.
                idxs[i] = grupo.AddCommandItem2(
                    Idioma.T(c.Nombre), -1, Idioma.T(c.Ayuda), Idioma.T(c.Nombre),
                    c.Icono, c.Funcion, c.Activo, c.Id, flags);
            }
            grupo.HasToolbar = true;
            grupo.HasMenu = true;
            // Activate builds the menu and toolbar, and the tab buttons below take their command
            // ids from this activated group.
            grupo.Activate();

            // Pestaña en los tres tipos de documento.
            int[] tipos = {
                (int)swDocumentTypes_e.swDocPART,
                (int)swDocumentTypes_e.swDocASSEMBLY,
                (int)swDocumentTypes_e.swDocDRAWING
            };
            foreach (int tipo in tipos)
            {
                CommandTab tab = cmdMgr.GetCommandTab(tipo, TITULO);

                // An existing tab is kept only when saved data was found and it matched. On a
                // first load (recargar false) or after an id change, any leftover tab is removed
                // and built afresh.
                if (tab != null && (recargar == false || descartar))
                {
                    cmdMgr.RemoveCommandTab(tab);
                    tab = null;
                }
                if (tab == null)
                {
                    tab = cmdMgr.AddCommandTab(tipo, TITULO);
                    // If SolidWorks returns no tab, that document type simply gets none and the
                    // loop goes on.
                    if (tab == null) continue;

                    CommandTabBox caja = tab.AddCommandTabBox();
                    List<int> cmds = new List<int>();
                    List<int> estilos = new List<int>();
                    for (int i = 0; i < COMANDOS.Length; i++)
                    {
                        Comando c = COMANDOS[i];
                        // Picks the commands whose flag matches this tab's type. For drawings that
                        // gives ids 5, 6, 11, 7, 8, 9 and 10, in table order.
                        bool entra =
                            (tipo == (int)swDocumentTypes_e.swDocPART && c.Pieza) ||
                            (tipo == (int)swDocumentTypes_e.swDocASSEMBLY && c.Conjunto) ||
                            (tipo == (int)swDocumentTypes_e.swDocDRAWING && c.Plano);
                        if (entra)
                        {
                            cmds.Add(grupo.get_CommandID(idxs[i]));
                            // Every button on the tabs shows its text below the icon.
                            estilos.Add((int)swCommandTabButtonTextDisplayStyle_e.swCommandTabButton_TextBelow);
                        }
                    }
                    caja.AddCommands(cmds.ToArray(), estilos.ToArray());
                }
            }
        }

        /// <summary>
        /// Compares two id lists regardless of order: equal lengths and every element of a present
        /// in b. Example: {1,2,3} against {3,2,1} gives true, and {1,2} against {1,2,3} gives
        /// false.
        /// </summary>
        private static bool MismosIds(int[] a, int[] b)
        {
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (Array.IndexOf(b, a[i]) < 0) return false;
            return true;
        }

        // ---------- panel de tareas ----------

        private void CrearPanel()
        {
            // The pane reuses the "principal" icon strip, and its caption starts with TITULO.
            this.vistaPanel = this.sw.CreateTaskpaneView3(
                Tira("principal"), TITULO + " · Dalvoro");
            this.panel = new PanelAcota(this);
            this.panel.CreateControl();                  // crea el Handle del UserControl
            // Hosts the control's native window inside the task pane, passing the handle as a
            // 64-bit value. The panel's own start-up call comes only after this.
            this.vistaPanel.DisplayWindowFromHandlex64(this.panel.Handle.ToInt64());
            this.panel.Iniciar();
        }

        internal void MostrarPanel()
        {
            // Failures are only logged, so a pane that cannot be shown never stops the command
            // that asked for it.
            try { if (this.vistaPanel != null) this.vistaPanel.ShowView(); }
            catch (Exception ex) { Registro.Escribir("ShowView: " + ex.Message); }
        }

        // ---------- documento activo ----------

        internal sealed class Documento
        {
            /// <summary>
            /// Defaults are empty strings, not null, so callers can test or concatenate them
            /// directly. Modelo is filled only for drawings.
            /// </summary>
            public string Ruta = "", Modelo = "", Titulo = "";
            /// <summary>
            /// Tipo holds the swDocumentTypes_e value, or stays 0 when it cannot be read.
            /// </summary>
            public int Tipo;
            public bool Modificado;
            public IModelDoc2 Doc;
        }

        /// <summary>
        /// Each property is read in its own try, so one failing call leaves the others filled. With
        /// no active document the snapshot has Doc null and empty strings, which CmdAbrir,
        /// CmdIncidencia and ActivoDocumento accept.
        /// </summary>
        internal Documento DocumentoActivo()
        {
            Documento d = new Documento();
            IModelDoc2 m = null;
            try { m = this.sw.ActiveDoc as IModelDoc2; } catch { }
            if (m == null) return d;

            d.Doc = m;
            try { d.Ruta = m.GetPathName() ?? ""; } catch { }
            try { d.Tipo = m.GetType(); } catch { }
            try { d.Titulo = m.GetTitle() ?? ""; } catch { }
            try { d.Modificado = m.GetSaveFlag(); } catch { }

            if (d.Tipo == (int)swDocumentTypes_e.swDocDRAWING)
            {
                d.Modelo = ModeloDelPlano(m);
            }
            return d;
        }

        internal string ClaveActiva()
        {
            try
            {
                IModelDoc2 m = this.sw.ActiveDoc as IModelDoc2;
                // The key joins path and title with "|". For example, an unsaved part gives an
                // empty path, so the key looks like "|Part1". With no document the key is "".
                return m == null ? "" : ((m.GetPathName() ?? "") + "|" + (m.GetTitle() ?? ""));
            }
            catch { return ""; }
        }

        /// <summary>
        /// Starts from the view after the first one returned and gives the first non-empty
        /// referenced model name. It returns "" when no view references a model or when the API
        /// throws.
        /// </summary>
        private static string ModeloDelPlano(IModelDoc2 m)
        {
            try
            {
                IDrawingDoc d = (IDrawingDoc)m;
                IView v = d.GetFirstView() as IView;
                // La primera suele ser la hoja.
                if (v != null) v = v.GetNextView() as IView;
                while (v != null)
                {
                    string nombre = v.GetReferencedModelName();
                    if (!string.IsNullOrEmpty(nombre)) return nombre;
                    v = v.GetNextView() as IView;
                }
            }
            catch { }
            return "";
        }

        // ---------- avisos ----------

        internal int Pid()
        {
            // This is the id of the SolidWorks process, since the add-in runs inside it.
            return Process.GetCurrentProcess().Id;
        }

        /// <summary>
        /// error picks the warning icon and otherwise the information icon. Exceptions are
        /// swallowed so a notice never throws into a command.
        /// </summary>
        internal void Aviso(string texto, bool error)
        {
            try
            {
                this.sw.SendMsgToUser2(texto, error ? (int)swMessageBoxIcon_e.swMbWarning
                                                    : (int)swMessageBoxIcon_e.swMbInformation,
                                       (int)swMessageBoxBtn_e.swMbOk);
            }
            catch { }
        }

        /// <summary>
        /// Any failure counts as "No", so a command that asks before acting simply stops.
        /// </summary>
        internal bool Pregunta(string texto)
        {
            try
            {
                int r = this.sw.SendMsgToUser2(texto,
                    (int)swMessageBoxIcon_e.swMbQuestion, (int)swMessageBoxBtn_e.swMbYesNo);
                return r == (int)swMessageBoxResult_e.swMbHitYes;
            }
            catch { return false; }
        }

        internal void Estado(string texto)
        {
            try
            {
                // Writes through the main frame's status bar, and does nothing when the frame is
                // not available.
                IFrame f = this.sw.Frame() as IFrame;
                if (f != null) f.SetStatusBarText(texto);
            }
            catch { }
        }

        // ---------- abrir/guardar archivos de SolidWorks ----------

        // Antes de que ACOTA trabaje con el documento, este debe estar
        // guardado: ACOTA trabaja con el archivo guardado.
        private bool GuardadoSiHaceFalta(Documento d, string para)
        {
            // Nothing needs saving when the document is unchanged or absent, so the caller carries
            // on. With no document, Encargo later stops on the empty path.
            if (!d.Modificado || d.Doc == null) return true;

            // para is the purpose phrase each command passes in, and it is appended to the save
            // question.
            string pregunta = Idioma.F("«{}» tiene cambios sin guardar.", d.Titulo);
            if (!Pregunta(pregunta + "\n\n" +
                          Idioma.F("ACOTA trabaja con el archivo guardado. ¿Guardarlo ahora {}?", Idioma.T(para))))
                return false;

            int err = 0, avisos = 0;
            bool ok = false;
            // Saves silently. err receives the SolidWorks error code shown in the notice, and it
            // stays 0 if Save3 threw before setting it.
            try { ok = d.Doc.Save3((int)swSaveAsOptions_e.swSaveAsOptions_Silent, ref err, ref avisos); }
            catch { }
            if (!ok)
                Aviso(Idioma.F("No se ha podido guardar «{}» (código {}). Guárdalo a mano y repite.",
                               d.Titulo, err), true);
            return ok;
        }

        internal void AbrirPlano(string ruta)
        {
            // A missing path or file does nothing and shows no notice.
            if (string.IsNullOrEmpty(ruta) || !File.Exists(ruta)) return;
            try
            {
                // Reuses the drawing if it is already open, otherwise opens it silently as a
                // drawing, and then activates it without a rebuild.
                IModelDoc2 m = this.sw.GetOpenDocumentByName(ruta) as IModelDoc2;
                int err = 0, avisos = 0;
                if (m == null)
                    m = this.sw.OpenDoc6(ruta, (int)swDocumentTypes_e.swDocDRAWING,
                        (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref err, ref avisos);
                if (m != null) this.sw.ActivateDoc3(m.GetTitle(), false,
                    (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref err);
            }
            catch (Exception ex) { Registro.Escribir("AbrirPlano: " + ex.Message); }
        }

        // ---------- mandar a ACOTA desde la pestaña ----------

        private void Encargo(string accion, Documento d, Dictionary<string, object> opciones)
        {
            // An empty path means the document has never been written to disk, so nothing is
            // handed to the panel.
            if (string.IsNullOrEmpty(d.Ruta))
            {
                Aviso(Idioma.T("Guarda el documento antes de usar ACOTA: ACOTA trabaja con el archivo y su carpeta de proyecto."), true);
                return;
            }
            // The pane is brought into view first, then the action name, path, model name and
            // options are handed to the panel.
            MostrarPanel();
            this.panel.Lanzar(accion, d.Ruta, d.Modelo, opciones);
        }

        public void CmdPlano()
        {
            Documento d = DocumentoActivo();
            if (!GuardadoSiHaceFalta(d, "antes de generar el plano")) return;
            // The drawing command goes through the panel's confirm call with the whole snapshot
            // instead of through Encargo.
            this.panel.ConfirmarYLanzar("plano", d);
        }

        public void CmdProponer()
        {
            Documento d = DocumentoActivo();
            if (!GuardadoSiHaceFalta(d, "antes de preparar la propuesta")) return;
            Encargo("proponer", d, null);
        }

        public void CmdLote()
        {
            Documento d = DocumentoActivo();
            if (!GuardadoSiHaceFalta(d, "antes de lanzar los planos del conjunto")) return;
            // The batch action asks a second question after saving. Answering No stops without
            // handing anything to the panel.
            if (!Pregunta(Idioma.F("ACOTA va a leer las piezas de «{}» y a dibujar los planos de las que todavía no tienen.", d.Titulo)
                      + "\n\n" + Idioma.T("Las piezas que ya tienen plano no se tocan. Puede tardar un buen rato; el avance se ve en el panel de ACOTA. ¿Seguir?")))
                return;
            Encargo("lote", d, null);
        }

        public void CmdAnadir()
        {
            Documento d = DocumentoActivo();
            if (!GuardadoSiHaceFalta(d, "antes de leer sus piezas")) return;
            Encargo("anadir", d, null);
        }

        public void CmdRevisar()
        {
            Documento d = DocumentoActivo();
            if (!GuardadoSiHaceFalta(d, "antes de revisarlo")) return;
            Encargo("revisar", d, null);
        }

        public void CmdExportar()
        {
            Documento d = DocumentoActivo();
            if (!GuardadoSiHaceFalta(d, "antes de exportarlo")) return;
            Encargo("exportar", d, null);
        }

        public void CmdDxfMaquina()
        {
            // There is no save prompt here, so a modified document is sent with the file as it
            // stands on disk.
            Encargo("dxf_maquina", DocumentoActivo(), null);
        }

        public void CmdAbrir()
        {
            Documento d = DocumentoActivo();
            // Con o sin documento activo.
            this.panel.AbrirVentana(null, d.Ruta, d.Modelo);
        }

        public void CmdPanel()
        {
            MostrarPanel();
        }

        public void CmdAjustes()
        {
            // Opens the settings view with no document path or model.
            this.panel.AbrirVentana("ajustes", null, null);
        }

        public void CmdIncidencia()
        {
            Documento d = DocumentoActivo();
            // No save prompt here, and the path and model are empty when no document is active.
            this.panel.AbrirFormulario("incidencia", d.Ruta, d.Modelo);
        }

        // ---------- activacion de comandos ----------

        public int ActivoSiempre() { return HABILITADO; }

        /// <summary>
        /// Builds a full snapshot on every call and enables the button whenever any document is
        /// active.
        /// </summary>
        public int ActivoDocumento()
        {
            return DocumentoActivo().Doc == null
                ? DESHABILITADO
                : HABILITADO;
        }

        /// <summary>
        /// Enabled for parts and assemblies. Drawings and the no-document case (type 0) disable it.
        /// </summary>
        public int ActivoModelo()
        {
            int tipo = TipoActivo();
            return (tipo == (int)swDocumentTypes_e.swDocPART ||
                    tipo == (int)swDocumentTypes_e.swDocASSEMBLY)
                ? HABILITADO
                : DESHABILITADO;
        }

        public int ActivoConjunto()
        {
            return TipoActivo() == (int)swDocumentTypes_e.swDocASSEMBLY
                ? HABILITADO
                : DESHABILITADO;
        }

        public int ActivoPlano()
        {
            return TipoActivo() == (int)swDocumentTypes_e.swDocDRAWING
                ? HABILITADO
                : DESHABILITADO;
        }

        // «DXF máquina»: en una pieza o en un plano.
        public int ActivoPiezaOPlano()
        {
            switch (TipoActivo())
            {
                case (int)swDocumentTypes_e.swDocPART:
                case (int)swDocumentTypes_e.swDocDRAWING:
                    return HABILITADO;
                default:
                    return DESHABILITADO;
            }
        }

        /// <summary>
        /// Returns 0 when there is no active document or the call throws. 0 matches none of part,
        /// assembly or drawing, so every type-based callback disables its button.
        /// </summary>
        private int TipoActivo()
        {
            try
            {
                IModelDoc2 m = this.sw.ActiveDoc as IModelDoc2;
                return m == null ? 0 : m.GetType();
            }
            catch { return 0; }
        }

        // ---------- carpetas ----------

        // complemento\ vive dentro de la instalacion de ACOTA.
        internal static string CarpetaComplemento()
        {
            // CodeBase is a file URI. Uri.LocalPath turns it into a local path, and its directory
            // is the folder holding this assembly.
            string bin = Assembly.GetExecutingAssembly().CodeBase;
            return Path.GetDirectoryName(new Uri(bin).LocalPath);
        }

        internal static string CarpetaInstalacion()
        {
            // Walks up to five parent folders looking for either launcher file. Example: an add-in
            // in C:\X\complemento returns C:\X if a launcher sits there. If none is found it falls
            // back to the add-in folder's direct parent.
            string c = CarpetaComplemento();
            string padre = c;
            for (int i = 0; i < 5 && !string.IsNullOrEmpty(padre); i++)
            {
                padre = Path.GetDirectoryName(padre);
                if (string.IsNullOrEmpty(padre)) break;
                if (File.Exists(Path.Combine(padre, "acota_lanzador.py")) ||
                    File.Exists(Path.Combine(padre, "ACOTA.cmd")))
                    return padre;
            }
            return Path.GetDirectoryName(c);
        }

        // ---------- registro de SolidWorks ----------

        [ComRegisterFunction]
        public static void RegistrarEnSolidWorks(Type t)
        {
            // The machine-wide Addins key lists the add-in with default value 1 plus its
            // description and title. CreateSubKey under HKLM throws without write access, which
            // makes registration fail.
            using (var clave = Registry.LocalMachine.CreateSubKey(
                @"SOFTWARE\SolidWorks\Addins\{" + GUID + "}"))
            {
                clave.SetValue(null, 1, RegistryValueKind.DWord);
                clave.SetValue("Description", "ACOTA · planos automáticos de Dalvoro (pestaña y panel)");
                clave.SetValue("Title", TITULO);
            }
            // A default value of 1 under the per-user AddInsStartup key marks the add-in to load
            // at startup for the user who ran the registration.
            using (var clave = Registry.CurrentUser.CreateSubKey(
                @"Software\SolidWorks\AddInsStartup\{" + GUID + "}"))
            {
                clave.SetValue(null, 1, RegistryValueKind.DWord);
            }
        }

        [ComUnregisterFunction]
        public static void QuitarDeSolidWorks(Type t)
        {
            // Each delete has its own try, and passing false makes a missing key not an error, so
            // unregistration always goes on to the second key.
            try
            {
                Registry.LocalMachine.DeleteSubKey(
                    @"SOFTWARE\SolidWorks\Addins\{" + GUID + "}", false);
            }
            catch { }
            try
            {
                Registry.CurrentUser.DeleteSubKey(
                    @"Software\SolidWorks\AddInsStartup\{" + GUID + "}", false);
            }
            catch { }
        }
    }

    // ====================================================================
    //  CLIENTE DE LA API DE ACOTA
    //
    //  El servidor vive en el puerto de la configuracion (5174 por defecto)
    //  y recibe una cabecera X-ACOTA-Token con el token de sesion de
    //  %APPDATA%\Dalvoro\ACOTA\sesion.token.
    // ====================================================================

    internal static class Registro
    {
        /// <summary>
        /// Appends a timestamped line to complemento.log under roaming AppData. A log over 512 KB
        /// (524,288 bytes) is deleted first, so it restarts empty. The path does not use
        /// CarpetaDatos, so ACOTA_DATOS does not move it, and every error is swallowed.
        /// </summary>
        internal static void Escribir(string texto)
        {
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                          "Dalvoro", "ACOTA");
                Directory.CreateDirectory(dir);
                string archivo = Path.Combine(dir, "complemento.log");
                if (File.Exists(archivo) && new FileInfo(archivo).Length > 512 * 1024)
                    File.Delete(archivo);
                File.AppendAllText(archivo,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + texto + Environment.NewLine);
            }
            catch { }
        }
    }

    /// <summary>
    /// Codigo is the HTTP status, or 0 when no response arrived at all. TokenCaducado is set when
    /// the error body's "codigo" equals "token".
    /// </summary>
    internal sealed class ErrorAcota : Exception
    {
        public readonly int Codigo;
        public bool TokenCaducado;
        public ErrorAcota(int codigo, string mensaje) : base(mensaje) { Codigo = codigo; }
    }

    internal sealed class ClienteAcota
    {
        /// <summary>
        /// Used when config.json is missing or holds no valid port.
        /// </summary>
        private const int PUERTO_POR_DEFECTO = 5174;

        private readonly string instalacion;
        /// <summary>
        /// ultimoEnMarcha and ultimaPrueba are the cached result and time of the last quick probe.
        /// MinValue forces a real probe on the first call.
        /// </summary>
        private bool ultimoEnMarcha;
        private DateTime ultimaPrueba = DateTime.MinValue;
        // El arranque del lanzador es único: dos pulsaciones seguidas no
        // pueden lanzar dos copias.
        private readonly object cerrojoArranque = new object();

        private readonly System.Web.Script.Serialization.JavaScriptSerializer json =
            new System.Web.Script.Serialization.JavaScriptSerializer();

        public ClienteAcota(string instalacion)
        {
            this.instalacion = instalacion;
            // Raises the JSON size limit to 16 MiB (16,777,216 characters) for this serializer,
            // which handles all request bodies and responses.
            json.MaxJsonLength = 16 * 1024 * 1024;
        }

        /// <summary>
        /// A non-blank ACOTA_DATOS variable, trimmed, overrides the default roaming AppData folder.
        /// </summary>
        public static string CarpetaDatos()
        {
            try
            {
                string carpeta = Environment.GetEnvironmentVariable("ACOTA_DATOS");
                if (!string.IsNullOrEmpty(carpeta) && carpeta.Trim().Length > 0)
                    return carpeta.Trim();
            }
            catch { }
            return Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "Dalvoro", "ACOTA");
        }

        /// <summary>
        /// Re-read on every request, so a token file rewritten by the service is picked up by the
        /// next call. The retry in Pedir depends on this. Returns "" when the file is missing or
        /// unreadable.
        /// </summary>
        public static string Token()
        {
            try
            {
                string archivo = Path.Combine(CarpetaDatos(), "sesion.token");
                if (File.Exists(archivo))
                    return File.ReadAllText(archivo, Encoding.UTF8).Trim();
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Scans the file text with a regex instead of parsing JSON, and takes the first "puerto"
        /// followed by digits. Example: "puerto": 8080 gives 8080. "puerto": 70000, or digits too
        /// long for an int, give 5174.
        /// </summary>
        public int Puerto()
        {
            try
            {
                string config = Path.Combine(CarpetaDatos(), "config.json");
                if (File.Exists(config))
                {
                    System.Text.RegularExpressions.Match m =
                        System.Text.RegularExpressions.Regex.Match(
                            File.ReadAllText(config, Encoding.UTF8),
                            "\"puerto\"\\s*:\\s*(\\d+)");
                    int p;
                    if (m.Success && int.TryParse(m.Groups[1].Value, out p)
                        && p > 0 && p < 65536)
                        return p;
                }
            }
            catch { }
            return PUERTO_POR_DEFECTO;
        }

        private string Url(string ruta)
        {
            // The port is read on each call, so a change in config.json applies to the next
            // request.
            return "http://127.0.0.1:" + Puerto() + ruta;
        }

        // --- si ACOTA está en marcha (prueba rápida, cacheada unos segundos)

        public bool EnMarcha()
        {
            // A 1.5 s probe with no cache, used when an accurate answer matters more than speed.
            return Probar(1500);
        }

        public bool EnMarchaRapido()
        {
            // Within 5 seconds of the last probe it returns the cached result without touching the
            // network. Example: a probe at t=0 fails, a call at t=3 returns false at once, and a
            // call at t=6 probes again with a 400 ms timeout.
            if ((DateTime.Now - ultimaPrueba).TotalSeconds < 5)
                return ultimoEnMarcha;
            ultimoEnMarcha = Probar(400);
            ultimaPrueba = DateTime.Now;
            return ultimoEnMarcha;
        }

        private bool Probar(int ms)
        {
            try
            {
                string respuesta = Pedir("GET", "/api/salud", null, ms);
                // Any body containing "acota", in any letter case, counts as running. Exceptions
                // and timeouts count as not running.
                return respuesta.IndexOf("acota", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch { return false; }
        }

        // --- arrancar ACOTA si no está (sin navegador)

        public string Asegurar()
        {
            // Checking before and inside the lock means a second caller that waited finds the
            // service up and returns "" without launching again. Returns "" on success, otherwise
            // a message for the user.
            if (EnMarcha()) return "";
            lock (cerrojoArranque)
            {
                if (EnMarcha()) return "";
                return ArrancarLocked();
            }
        }

        private string ArrancarLocked()
        {
            // Prefers the bundled pythonw.exe with the Python launcher, falls back to the .cmd
            // through cmd.exe, and passes --sin-navegador in both cases.
            string pythonw = Path.Combine(instalacion, "runtime", "pythonw.exe");
            string lanzador = Path.Combine(instalacion, "acota_lanzador.py");
            ProcessStartInfo psi;
            if (File.Exists(pythonw) && File.Exists(lanzador))
            {
                // Runtime del programa, sin navegador.
                psi = new ProcessStartInfo(pythonw,
                    "\"" + lanzador + "\" --sin-navegador");
            }
            else if (File.Exists(Path.Combine(instalacion, "ACOTA.cmd")))
            {
                // The outer quotes around the whole /c argument let cmd keep the inner quoted path
                // intact when it contains spaces.
                psi = new ProcessStartInfo("cmd.exe",
                    "/c \"\"" + Path.Combine(instalacion, "ACOTA.cmd") + "\" --sin-navegador\"");
            }
            else
            {
                return Idioma.F("no se encuentra ACOTA en {} (reinstala ACOTA)", instalacion);
            }
            psi.WorkingDirectory = instalacion;
            // CreateNoWindow only takes effect when UseShellExecute is false.
            psi.UseShellExecute = false;
            psi.CreateNoWindow = true;
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            try { Process.Start(psi); }
            catch (Exception ex) { return Idioma.T("no se pudo arrancar ACOTA") + ": " + ex.Message; }

            // Polls every 500 ms for up to 60 s, and blocks the calling thread meanwhile. Each
            // probe can take up to 1.5 s, so one round lasts about 2 s while the service is
            // silent. On success the quick-probe cache is primed so EnMarchaRapido reports running
            // straight away.
            DateTime limite = DateTime.Now.AddSeconds(60);
            while (DateTime.Now < limite)
            {
                Thread.Sleep(500);
                if (EnMarcha())
                {
                    ultimoEnMarcha = true;
                    ultimaPrueba = DateTime.Now;
                    return "";
                }
            }
            return Idioma.F("ACOTA no ha respondido en 60 s (mira el registro en {})", CarpetaDatos());
        }

        // --- API

        public Dictionary<string, object> Get(string ruta)
        {
            // Uses a 15 s timeout, and a response that is not a JSON object yields an empty
            // dictionary.
            return Objeto(Pedir("GET", ruta, null, 15000));
        }

        public Dictionary<string, object> Post(string ruta, Dictionary<string, object> cuerpo)
        {
            // A null body is sent as an empty JSON object, "{}".
            string datos = cuerpo == null ? "{}" : json.Serialize(cuerpo);
            // El tope es generoso.
            return Objeto(Pedir("POST", ruta, datos, 120000));
        }

        private Dictionary<string, object> Objeto(string texto)
        {
            // JSON objects become Dictionary<string, object> and arrays become object[]. Any other
            // top-level value gives an empty dictionary instead of null.
            object o = json.DeserializeObject(texto);
            Dictionary<string, object> d = o as Dictionary<string, object>;
            return d ?? new Dictionary<string, object>();
        }

        private string Pedir(string metodo, string ruta, string cuerpo, int msEspera)
        {
            try
            {
                return PedirUna(metodo, ruta, cuerpo, msEspera);
            }
            catch (ErrorAcota ex)
            {
                // Si el token de sesion ha caducado, se reintenta una vez
                // leyendo de nuevo el archivo.
                if (ex.Codigo != 403 || !ex.TokenCaducado) throw;
                // Only a 403 whose body has codigo "token" is retried, once, after 400 ms. The
                // second attempt re-reads the token file inside PedirUna, and any error from it
                // propagates.
                Thread.Sleep(400);
                return PedirUna(metodo, ruta, cuerpo, msEspera);
            }
        }

        private string PedirUna(string metodo, string ruta, string cuerpo, int msEspera)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url(ruta));
            req.Method = metodo;
            req.Proxy = null;
            // Timeout bounds getting the request stream and the response, and ReadWriteTimeout
            // bounds reading and writing the streams. Both use the caller's value.
            req.Timeout = msEspera;
            req.ReadWriteTimeout = msEspera;
            req.Accept = "application/json";
            string token = Token();
            // The header is added only when a token was read, so without the file the request goes
            // out without it.
            if (token.Length > 0) req.Headers["X-ACOTA-Token"] = token;

            try
            {
                // Only calls with a body write one. Get and the health probe pass null.
                if (cuerpo != null)
                {
                    byte[] datos = Encoding.UTF8.GetBytes(cuerpo);
                    req.ContentType = "application/json; charset=utf-8";
                    req.ContentLength = datos.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(datos, 0, datos.Length);
                }
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    return sr.ReadToEnd();
            }
            catch (WebException ex)
            {
                HttpWebResponse err = ex.Response as HttpWebResponse;
                // No HTTP response at all, such as a refused connection or a timeout, becomes
                // ErrorAcota with code 0.
                if (err == null)
                    throw new ErrorAcota(0, Idioma.T("ACOTA no responde") + " (" + ex.Message + ")");
                string contenido = "";
                try
                {
                    using (StreamReader sr = new StreamReader(err.GetResponseStream(), Encoding.UTF8))
                        contenido = sr.ReadToEnd();
                }
                catch { }
                // The message prefers the JSON "detail" field, then the raw body, then the status
                // description if both are empty. Example: a 404 with {"detail":"x"} gives "x", and
                // a 500 with an empty body gives its StatusDescription.
                string mensaje = contenido;
                bool tokenCaducado = false;
                try
                {
                    Dictionary<string, object> d = Objeto(contenido);
                    object det;
                    if (d.TryGetValue("detail", out det) && det != null)
                        mensaje = Convert.ToString(det);
                    object cod;
                    if (d.TryGetValue("codigo", out cod) && cod != null)
                        tokenCaducado = Convert.ToString(cod) == "token";
                }
                catch { }
                throw new ErrorAcota((int)err.StatusCode,
                    string.IsNullOrEmpty(mensaje) ? err.StatusDescription : mensaje)
                    { TokenCaducado = tokenCaducado };
            }
        }

        // --- lectura de la respuesta

        public static string S(Dictionary<string, object> d, string k)
        {
            // Missing keys and null values give "". Invariant culture keeps a "." decimal point,
            // so 2.5 becomes "2.5".
            object v;
            if (d == null || !d.TryGetValue(k, out v) || v == null) return "";
            return Convert.ToString(v, CultureInfo.InvariantCulture);
        }

        public static Dictionary<string, object> D(Dictionary<string, object> d, string k)
        {
            object v;
            // Gives null when the key is missing or its value is not a JSON object.
            if (d == null || !d.TryGetValue(k, out v)) return null;
            return v as Dictionary<string, object>;
        }

        public static double? N(Dictionary<string, object> d, string k)
        {
            object v;
            // Gives null when the key is missing, the value is null, or it cannot be converted. A
            // string such as "3.5" is parsed with invariant culture.
            if (d == null || !d.TryGetValue(k, out v) || v == null) return null;
            try { return Convert.ToDouble(v, CultureInfo.InvariantCulture); }
            catch { return null; }
        }

        public static bool B(Dictionary<string, object> d, string k)
        {
            object v;
            // True only for a real JSON boolean true. The string "true" or the number 1 give
            // false.
            return d != null && d.TryGetValue(k, out v) && (v is bool) && (bool)v;
        }

        public static object[] L(Dictionary<string, object> d, string k)
        {
            object v;
            // Never returns null: a missing key or a value that is not a JSON array gives an empty
            // array.
            if (d == null || !d.TryGetValue(k, out v)) return new object[0];
            object[] a = v as object[];
            return a ?? new object[0];
        }
    }
}
