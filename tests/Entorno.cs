using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using AnfitrionCAD;
using Dalvoro.Acota;
using Microsoft.Win32;
using Xunit;

namespace Dalvoro.Acota.Pruebas
{
    [CollectionDefinition("ACOTA")]
    public class Coleccion : ICollectionFixture<Entorno> { }

    /// <summary>
    /// Entorno comun: carpeta de datos y de configuracion propias, un puerto libre, un hilo de
    /// interfaz para los anfitriones y, al final, el servicio sustituto parado.
    /// </summary>
    public sealed class Entorno : IDisposable
    {
        public static string Raiz, Datos;
        public static int Puerto;
        static Form hilo;

        public Entorno()
        {
            Raiz = Path.Combine(Path.GetTempPath(), "acota-pruebas-" + Guid.NewGuid().ToString("N"));
            Datos = Path.Combine(Raiz, "Dalvoro", "ACOTA");
            Directory.CreateDirectory(Datos);
            // ApplicationData (config.json de Idioma y el registro) y ACOTA_DATOS caen en la misma carpeta.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Raiz);
            Environment.SetEnvironmentVariable("ACOTA_DATOS", Datos);
            Puerto = PuertoLibre();
            Configurar("\"idioma\": \"es\"");
            Registry.CurrentUser.DeleteSubKeyTree(GestorCAD.CLAVE, false);

            ManualResetEvent listo = new ManualResetEvent(false);
            Thread t = new Thread(delegate ()
            {
                hilo = new Form();
                hilo.CreateControl();
                IntPtr h = hilo.Handle;
                listo.Set();
                Application.Run();
            });
            t.SetApartmentState(ApartmentState.STA);
            t.IsBackground = true;
            t.Start();
            listo.WaitOne();
        }

        public static int PuertoLibre()
        {
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        public static void Configurar(string extra)
        {
            File.WriteAllText(Path.Combine(Datos, "config.json"),
                "{\"puerto\": " + Puerto + (extra == "" ? "" : ", " + extra) + "}");
        }

        public static T En<T>(Func<T> f) { return (T)hilo.Invoke(f); }
        public static void En(Action f) { hilo.Invoke(f); }

        public static bool Esperar(Func<bool> condicion, int ms = 30000)
        {
            DateTime limite = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < limite)
            {
                if (condicion()) return true;
                Thread.Sleep(100);
            }
            return condicion();
        }

        /// <summary>Carpeta nueva con archivos vacios de esos nombres.</summary>
        public static string Carpeta(params string[] archivos)
        {
            string c = Path.Combine(Raiz, "proyecto-" + Guid.NewGuid().ToString("N").Substring(0, 6));
            Directory.CreateDirectory(c);
            foreach (string a in archivos) File.WriteAllText(Path.Combine(c, a), "");
            return c;
        }

        public static void PararServicio()
        {
            Process p = Process.Start("pkill", "-f \"" + Path.Combine(Complemento.CarpetaInstalacion(), "acota_lanzador.py") + "\"");
            p.WaitForExit();
            Esperar(() => !new ClienteAcota(Complemento.CarpetaInstalacion()).EnMarcha(), 5000);
        }

        public void Dispose() { PararServicio(); }
    }

    /// <summary>Un anfitrion sustituto mostrado, con el complemento conectado.</summary>
    public sealed class Sesion : IDisposable
    {
        public readonly Anfitrion Cad;

        public Sesion()
        {
            Cad = Entorno.En(delegate { Anfitrion a = new Anfitrion(); a.Show(); a.Conectar(); return a; });
        }

        public Complemento Comp { get { return Cad.Complemento; } }

        public void Orden(string orden) { Entorno.En(delegate { Cad.Orden(orden); }); }

        public int Habilitado(string funcion) { return Entorno.En(() => Cad.Habilitado(Cad.Elemento(funcion))); }

        public bool Escrito(string principio)
        {
            lock (Cad.Salida) return Cad.Salida.Any(s => s.StartsWith(principio));
        }

        public bool EsperarEscrito(string principio, int ms = 30000) { return Entorno.Esperar(() => Escrito(principio), ms); }

        /// <summary>Los textos visibles del panel de ACOTA.</summary>
        public List<string> Textos()
        {
            return Entorno.En(delegate
            {
                List<string> r = new List<string>();
                Stack<Control> pila = new Stack<Control>();
                pila.Push(Comp.panel);
                while (pila.Count > 0)
                {
                    Control c = pila.Pop();
                    if (!c.Visible) continue;
                    if ((c is Label) && !string.IsNullOrEmpty(c.Text)) r.Add(c.Text);
                    foreach (Control h in c.Controls) pila.Push(h);
                }
                return r;
            });
        }

        public bool EsperarTexto(string texto, int ms = 30000) { return Entorno.Esperar(() => Textos().Contains(texto), ms); }

        public void Dispose()
        {
            Entorno.En(delegate { Cad.Close(); Cad.Dispose(); });
            // Un encargo que siga en curso se cancela, para que no ocupe al servicio en la prueba siguiente.
            try
            {
                ClienteAcota c = new ClienteAcota(Complemento.CarpetaInstalacion());
                Dictionary<string, object> e = ClienteAcota.D(c.Get("/api/complemento/estado"), "encargo");
                if (e != null) c.Post("/api/complemento/encargo/" + ClienteAcota.S(e, "id") + "/cancelar", null);
            }
            catch (ErrorAcota) { }
        }
    }
}
