using System;
using System.IO;
using System.Threading;
using Dalvoro.Acota;
using Xunit;

namespace Dalvoro.Acota.Pruebas
{
    // Las reglas del cliente de la API sobre las que descansan todos los trabajos.
    [Collection("ACOTA")]
    public class PruebasCliente
    {
        static ClienteAcota Cliente() { return new ClienteAcota(Complemento.CarpetaInstalacion()); }

        [Theory]
        [InlineData("{\"puerto\": 8080}", 8080)]
        [InlineData("{\"idioma\": \"es\", \"puerto\":5200}", 5200)]
        [InlineData("{\"puerto\": 70000}", 5174)]
        [InlineData("{\"puerto\": \"8080\"}", 5174)]
        [InlineData(null, 5174)]
        public void ElPuertoSaleDeConfigJson(string config, int puerto)
        {
            string archivo = Path.Combine(Entorno.Datos, "config.json");
            try
            {
                if (config == null) File.Delete(archivo); else File.WriteAllText(archivo, config);
                Assert.Equal(puerto, Cliente().Puerto());
            }
            finally { Entorno.Configurar("\"idioma\": \"es\""); }
        }

        [Fact]
        public void UnTokenCaducadoSeReintentaUnaVezLeyendoDeNuevoElArchivo()
        {
            ClienteAcota c = Cliente();
            Assert.Equal("", c.Asegurar());
            string archivo = Path.Combine(Entorno.Datos, "sesion.token");
            string bueno = File.ReadAllText(archivo);
            try
            {
                File.WriteAllText(archivo, "caducado");
                ErrorAcota e = Assert.Throws<ErrorAcota>(() => c.Get("/api/complemento/estado"));
                Assert.Equal(403, e.Codigo);
                Assert.True(e.TokenCaducado);
                Assert.Equal("Token de sesión no válido", e.Message);

                // El servicio reescribe el token mientras tanto: el segundo intento ya pasa.
                new Thread(delegate () { Thread.Sleep(150); File.WriteAllText(archivo, bueno); }).Start();
                Assert.Equal("0.0-sustituto", ClienteAcota.S(c.Get("/api/complemento/estado"), "version"));
            }
            finally { File.WriteAllText(archivo, bueno); }
        }

        [Fact]
        public void LosErroresLlevanElDetalleOElCodigoCeroSinRespuesta()
        {
            ClienteAcota c = Cliente();
            Assert.Equal("", c.Asegurar());
            ErrorAcota e = Assert.Throws<ErrorAcota>(() => c.Get("/api/complemento/encargo/no-existe"));
            Assert.Equal(404, e.Codigo);
            Assert.False(e.TokenCaducado);
            Assert.Equal("No encontrado: /api/complemento/encargo/no-existe", e.Message);

            TcpPuertoCerrado(delegate
            {
                ErrorAcota sin = Assert.Throws<ErrorAcota>(() => c.Get("/api/salud"));
                Assert.Equal(0, sin.Codigo);
                Assert.False(c.EnMarcha());
            });
        }

        [Fact]
        public void SinLanzadorAsegurarLoDiceEnVezDeArrancar()
        {
            TcpPuertoCerrado(delegate
            {
                string carpeta = Entorno.Carpeta();
                Assert.Equal("no se encuentra ACOTA en " + carpeta + " (reinstala ACOTA)", new ClienteAcota(carpeta).Asegurar());
            });
        }

        // Apunta config.json a un puerto donde no escucha nadie mientras corre la accion.
        static void TcpPuertoCerrado(Action accion)
        {
            try
            {
                File.WriteAllText(Path.Combine(Entorno.Datos, "config.json"), "{\"puerto\": " + Entorno.PuertoLibre() + "}");
                accion();
            }
            finally { Entorno.Configurar("\"idioma\": \"es\""); }
        }
    }
}
