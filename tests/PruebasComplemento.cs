using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using AnfitrionCAD;
using Dalvoro.Acota;
using Microsoft.Win32;
using Xunit;

namespace Dalvoro.Acota.Pruebas
{
    // Los trabajos de la pestaña, tal como el anfitrion los lanza sobre el complemento.
    [Collection("ACOTA")]
    public class PruebasComplemento
    {
        static readonly string[] EN_PLANO = { "CmdRevisar", "CmdExportar", "CmdDxfMaquina", "CmdAbrir", "CmdPanel", "CmdAjustes", "CmdIncidencia" };

        [Fact]
        public void AlConectarCreaElGrupoLasPestanasYElPanel()
        {
            using (Sesion s = new Sesion())
            {
                Assert.Equal(Complemento.COMANDOS.Select(c => c.Nombre), s.Cad.Grupo().Elementos.Select(e => e.Nombre));
                Assert.True(s.Cad.Grupo().Activado);
                Assert.Equal(EN_PLANO, s.Cad.FuncionesDePestana(Complemento.Doc.Plano));
                Assert.Equal(new[] { "CmdPlano", "CmdProponer", "CmdLote", "CmdAnadir", "CmdAbrir", "CmdPanel", "CmdAjustes", "CmdIncidencia" },
                    s.Cad.FuncionesDePestana(Complemento.Doc.Conjunto));
                Assert.Same(s.Comp.panel, Entorno.En(() => s.Cad.zonaPanel.Controls[0]));
                s.Orden("ejecutar CmdPanel");
                Assert.True(Entorno.En(() => s.Cad.zonaPanel.Visible));
            }
        }

        [Fact]
        public void LaDisposicionGuardadaSeConservaSoloSiTieneLosMismosIds()
        {
            using (Sesion s = new Sesion())
            {
                PestanaCAD pestana = s.Cad.Gestor.Pestanas[0];
                // Mismos ids en otro orden: se reaprovecha la pestaña.
                string ids = string.Join(",", Complemento.COMANDOS.Select(c => c.Id).Reverse());
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(GestorCAD.CLAVE)) k.SetValue("7140", ids);
                Entorno.En(() => s.Comp.ConnectToSW(s.Cad, Anfitrion.COOKIE));
                Assert.False(s.Cad.Grupo().IgnorarAnterior);
                Assert.Same(pestana, s.Cad.Gestor.Pestanas[0]);
                // Un comando menos en lo guardado: se descarta y las pestañas se hacen de nuevo.
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(GestorCAD.CLAVE)) k.SetValue("7140", "1,2,3,4,5,6,7,8,9,10");
                Entorno.En(() => s.Comp.ConnectToSW(s.Cad, Anfitrion.COOKIE));
                Assert.True(s.Cad.Grupo().IgnorarAnterior);
                Assert.NotSame(pestana, s.Cad.Gestor.Pestanas[0]);
                Assert.Equal(3, s.Cad.Gestor.Pestanas.Count);
            }
        }

        [Theory]
        [InlineData("pieza.sldprt", "CmdPlano,CmdProponer,CmdDxfMaquina,CmdAbrir,CmdPanel,CmdAjustes,CmdIncidencia")]
        [InlineData("conjunto.sldasm", "CmdPlano,CmdProponer,CmdLote,CmdAnadir,CmdAbrir,CmdPanel,CmdAjustes,CmdIncidencia")]
        [InlineData("plano.slddrw", "CmdRevisar,CmdExportar,CmdDxfMaquina,CmdAbrir,CmdPanel,CmdAjustes,CmdIncidencia")]
        [InlineData("", "CmdPanel,CmdAjustes,CmdIncidencia")]
        public void LasFuncionesDeActivacionSiguenAlTipoDeDocumento(string archivo, string activos)
        {
            using (Sesion s = new Sesion())
            {
                if (archivo != "") s.Orden("abrir " + Path.Combine(Entorno.Carpeta(archivo), archivo));
                Assert.Equal(activos.Split(','),
                    Complemento.COMANDOS.Where(c => s.Habilitado(c.Funcion) == 1).Select(c => c.Funcion));
            }
        }

        [Fact]
        public void UnDocumentoSinGuardarPideGuardarlo()
        {
            using (Sesion s = new Sesion())
            {
                s.Orden("nuevo pieza");
                s.Orden("ejecutar CmdProponer");
                Assert.True(s.Escrito("mensaje: Guarda el documento antes de usar ACOTA"));
                // Con cambios, el «sí» intenta guardarlo y el anfitrion no puede sin ruta.
                s.Orden("modificar");
                s.Cad.Responder(true);
                s.Orden("ejecutar CmdProponer");
                Assert.True(s.Escrito("mensaje: No se ha podido guardar «Pieza1» (código 1)"));
            }
        }

        [Fact]
        public void ConCambiosSeGuardaTrasElSiYNadaSeMandaTrasElNo()
        {
            string c = Entorno.Carpeta("bancada.sldasm", "bancada.slddrw");
            using (Sesion s = new Sesion())
            {
                s.Orden("abrir " + Path.Combine(c, "bancada.slddrw"));
                s.Orden("modificar");
                s.Cad.Responder(false);
                s.Orden("ejecutar CmdExportar");
                Assert.True(s.Escrito("mensaje: «bancada.slddrw» tiene cambios sin guardar."));
                Assert.True(s.Cad.Activo.Modificado);
                Assert.DoesNotContain("Conectando con ACOTA", s.Textos());

                s.Cad.Responder(true);
                s.Orden("ejecutar CmdExportar");
                Assert.False(s.Cad.Activo.Modificado);
                Assert.True(s.EsperarEscrito("estado: ACOTA: Hecho bancada.slddrw"));
            }
        }

        [Theory]
        [InlineData("CmdPlano", "pieza.sldprt")]
        [InlineData("CmdProponer", "pieza.sldprt")]
        [InlineData("CmdLote", "conjunto.sldasm")]
        public void SinLicenciaLasAccionesQueDibujanAcabanEnElAvisoDeLicencia(string funcion, string archivo)
        {
            using (Sesion s = new Sesion())
            {
                s.Orden("abrir " + Path.Combine(Entorno.Carpeta(archivo), archivo));
                s.Cad.Responder(true);   // solo CmdLote pregunta
                s.Orden("ejecutar " + funcion);
                Assert.True(s.EsperarEscrito("mensaje: ACOTA necesita una licencia"));
                Assert.Contains("Sin licencia", s.Textos());
                Assert.Contains("Activar la licencia en ACOTA", s.Textos());
            }
        }

        // Da de alta en ACOTA el conjunto bancada.sldasm de la carpeta y espera a que termine.
        static void AnadirAlProyecto(Sesion s, string carpeta)
        {
            s.Orden("abrir " + Path.Combine(carpeta, "bancada.sldasm"));
            s.Orden("ejecutar CmdAnadir");
            Assert.True(s.EsperarEscrito("estado: ACOTA: Hecho bancada.sldasm"));
        }

        [Fact]
        public void AnadirDaDeAltaElProyectoQueElPanelMuestraDespues()
        {
            string c = Entorno.Carpeta("bancada.sldasm", "soporte.sldprt", "soporte.slddrw");
            using (Sesion s = new Sesion())
            {
                AnadirAlProyecto(s, c);
                s.Orden("abrir " + Path.Combine(c, "soporte.sldprt"));
                Assert.True(s.EsperarTexto("Proyecto: " + Path.GetFileName(c)));
                Assert.True(s.EsperarTexto("Sin leer · plano al día"));
            }
        }

        [Fact]
        public void ConUnPlanoAlDiaPreguntaAntesDeGenerarOtro()
        {
            string c = Entorno.Carpeta("bancada.sldasm", "soporte.sldprt", "soporte.slddrw");
            using (Sesion s = new Sesion())
            {
                AnadirAlProyecto(s, c);
                s.Orden("abrir " + Path.Combine(c, "soporte.sldprt"));
                s.Cad.Responder(false);
                s.Orden("ejecutar CmdPlano");
                Assert.True(s.EsperarEscrito("mensaje: soporte.sldprt ya tiene un plano al día:"));
                Assert.True(Entorno.Esperar(() => !s.Textos().Contains("Conectando con ACOTA")));
                Assert.False(s.Escrito("mensaje: ACOTA necesita una licencia"));
            }
        }

        [Theory]
        [InlineData("CmdRevisar")]
        [InlineData("CmdExportar")]
        public void RevisarYExportarTerminanConElEnlaceAlProyecto(string funcion)
        {
            string c = Entorno.Carpeta("bancada.sldasm", "bancada.slddrw");
            using (Sesion s = new Sesion())
            {
                AnadirAlProyecto(s, c);
                s.Orden("abrir " + Path.Combine(c, "bancada.slddrw"));
                s.Orden("ejecutar " + funcion);
                Assert.True(s.EsperarEscrito("estado: ACOTA: Hecho bancada.slddrw"));
                Assert.True(s.EsperarTexto("Ver el proyecto en ACOTA"));
            }
        }

        [Fact]
        public void ElDxfDeMaquinaTerminaConLaCarpetaDeDestino()
        {
            string c = Entorno.Carpeta("chapa.sldprt");
            using (Sesion s = new Sesion())
            {
                s.Orden("abrir " + Path.Combine(c, "chapa.sldprt"));
                s.Orden("ejecutar DXF máquina");
                Assert.True(s.EsperarTexto("Abrir la carpeta del DXF"));
                Assert.True(Directory.Exists(Path.Combine(c, "DXF")));
            }
        }

        [Fact]
        public void UnArchivoQueYaNoEstaAcabaEnError()
        {
            string c = Entorno.Carpeta("chapa.sldprt");
            using (Sesion s = new Sesion())
            {
                s.Orden("abrir " + Path.Combine(c, "chapa.sldprt"));
                File.Delete(Path.Combine(c, "chapa.sldprt"));
                s.Orden("ejecutar CmdDxfMaquina");
                Assert.True(s.EsperarEscrito("mensaje: ACOTA no ha podido terminar:"));
                Assert.True(s.Escrito("estado: ACOTA: error"));
            }
        }

        [Theory]
        [InlineData("CmdAbrir", "{\"ruta\": \"{0}\", \"modelo\": \"{1}\"}")]
        [InlineData("CmdAjustes", "{\"vista\": \"ajustes\"}")]
        [InlineData("CmdIncidencia", "{\"accion\": \"incidencia\", \"ruta\": \"{0}\", \"modelo\": \"{1}\"}")]
        public void LasVentanasDeAcotaLleganAlServicio(string funcion, string esperado)
        {
            string c = Entorno.Carpeta("soporte.sldprt", "soporte.slddrw");
            string ventanas = Path.Combine(Entorno.Datos, "ventanas.txt");
            File.Delete(ventanas);
            using (Sesion s = new Sesion())
            {
                s.Orden("abrir " + Path.Combine(c, "soporte.slddrw"));
                s.Orden("ejecutar " + funcion);
                Assert.True(Entorno.Esperar(() => File.Exists(ventanas)));
                Assert.Equal(esperado.Replace("{0}", Path.Combine(c, "soporte.slddrw")).Replace("{1}", Path.Combine(c, "soporte.sldprt")),
                    File.ReadAllText(ventanas).Trim());
            }
        }

        [Fact]
        public void OtroEncargoEnCursoEnElServicioDejaElPanelOcupado()
        {
            string c = Entorno.Carpeta("bancada.sldasm");
            using (Sesion s = new Sesion())
            {
                Assert.Equal("", s.Comp.cliente.Asegurar());
                Thread.Sleep(2000);   // pasa la primera consulta del estado, que adoptaria el encargo
                s.Comp.cliente.Post("/api/complemento/encargo", new Dictionary<string, object> { { "accion", "anadir" }, { "ruta", Path.Combine(c, "bancada.sldasm") } });
                s.Orden("abrir " + Path.Combine(c, "bancada.sldasm"));
                s.Orden("ejecutar CmdAnadir");
                Assert.True(s.EsperarEscrito("mensaje: ACOTA ya está trabajando en otro encargo"));
                Assert.Contains("ACOTA está ocupado", s.Textos());
            }
        }

        [Fact]
        public void UnEncargoQueElServicioReiniciadoNoConoceSeDaPorPerdido()
        {
            string c = Entorno.Carpeta("bancada.sldasm");
            using (Sesion s = new Sesion())
            {
                s.Orden("abrir " + Path.Combine(c, "bancada.sldasm"));
                s.Orden("ejecutar CmdAnadir");
                Assert.True(s.EsperarEscrito("estado: ACOTA: En cola"));
                Entorno.PararServicio();
                Assert.Equal("", s.Comp.cliente.Asegurar());
                Assert.True(s.EsperarTexto("ACOTA se ha reiniciado"));
                Assert.False(s.Escrito("estado: ACOTA: Hecho"));
            }
        }

        [Fact]
        public void ElRegistroDaDeAltaYQuitaElComplemento()
        {
            string clave = @"SOFTWARE\SolidWorks\Addins\{" + Complemento.GUID + "}";
            Complemento.RegistrarEnSolidWorks(typeof(Complemento));
            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(clave))
                Assert.Equal(Complemento.TITULO, k.GetValue("Title"));
            Complemento.QuitarDeSolidWorks(typeof(Complemento));
            Assert.Null(Registry.LocalMachine.OpenSubKey(clave));
        }
    }
}
