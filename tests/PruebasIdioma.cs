/*
 * Tests for the Idioma translation. Each test writes a config.json into Entorno.Datos and clears
 * Idioma's cached static fields by reflection, so the language is read again. It then checks
 * Codigo, T and F, and its finally block restores Spanish and clears the caches again. The "ACOTA"
 * collection keeps xUnit from running these tests in parallel with others in that collection,
 * which matters because they share files and static state.
 */
using System.IO;
using System.Reflection;
using Dalvoro.Acota;
using Xunit;

namespace Dalvoro.Acota.Pruebas
{
    // La traduccion con el en.json de la instalacion.
    [Collection("ACOTA")]
    public class PruebasIdioma
    {
        // Vuelve a empezar como si el complemento se cargase ahora, con esa configuracion.
        static void Empezar(string config)
        {
            // The config file is overwritten, but Idioma keeps what it already loaded, so Olvidar
            // must follow.
            File.WriteAllText(Path.Combine(Entorno.Datos, "config.json"), config);
            Olvidar();
        }

        static void Olvidar()
        {
            // If a field is renamed, GetField returns null and the SetValue call throws.
            foreach (string campo in new[] { "codigo", "exactos", "patrones" })
                typeof(Idioma).GetField(campo, BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>
        /// This leaves the next test in the collection starting from Spanish with empty caches.
        /// </summary>
        static void Terminar() { Entorno.Configurar("\"idioma\": \"es\""); Olvidar(); }

        /// <summary>
        /// A region suffix is dropped (en-US gives en) and case is ignored (PT gives pt); an
        /// unsupported code such as fr, or no idioma key at all, falls back to es.
        /// </summary>
        [Theory]
        [InlineData("{\"idioma\": \"en-US\"}", "en")]
        [InlineData("{\"idioma\": \"PT\"}", "pt")]
        [InlineData("{\"idioma\": \"fr\"}", "es")]
        [InlineData("{\"puerto\": 5174}", "es")]
        public void ElIdiomaDeConfigJsonManda(string config, string codigo)
        {
            try
            {
                Empezar(config);
                Assert.Equal(codigo, Idioma.Codigo);
            }
            finally { Terminar(); }
        }

        [Fact]
        public void TraduceClavesExactasPatronesYTextosDeVariasLineas()
        {
            try
            {
                Empezar("{\"idioma\": \"en\"}");
                // Clave exacta, aunque el texto venga con otros espacios.
                Assert.Equal("Add to ACOTA", Idioma.T("Añadir  a\nACOTA"));
                // Patron: los trozos capturados se traducen a su vez.
                Assert.Equal("ACOTA works with the saved file. Save it now before reviewing it?",
                    Idioma.T("ACOTA trabaja con el archivo guardado. ¿Guardarlo ahora antes de revisarlo?"));
                // F looks up the Spanish text with its {} placeholders as the key, then fills the
                // translation with 12.
                Assert.Equal("Trial: 12 days left", Idioma.F("Prueba: quedan {} días", 12));
                // The expected English output uses “ ” where the Spanish source has « ».
                Assert.Equal("“x.sldprt” could not be saved (code 3). Save it by hand and try again.",
                    Idioma.F("No se ha podido guardar «{}» (código {}). Guárdalo a mano y repite.", "x.sldprt", 3));
                // Varias lineas sin entrada entera: se traduce cada una y lo desconocido queda igual.
                Assert.Equal("“x” has unsaved changes.\n\nTexto sin traducir",
                    Idioma.T("«x» tiene cambios sin guardar.\n\nTexto sin traducir"));
                // An unknown single line comes back unchanged.
                Assert.Equal("Texto sin traducir", Idioma.T("Texto sin traducir"));
            }
            finally { Terminar(); }
        }

        [Fact]
        public void LosMarcadoresNumeradosDeLaTraduccionTomanSuValor()
        {
            string pt = Path.Combine(Complemento.CarpetaInstalacion(), "acota", "web", "static", "i18n", "pt.json");
            try
            {
                // The numbered markers pick F's arguments by position, so 3 lands before the file
                // name.
                File.WriteAllText(pt, "{\"No se ha podido guardar «{}» (código {}). Guárdalo a mano y repite.\": "
                    + "\"Código {1}: não foi possível guardar «{0}».\"}");
                Empezar("{\"idioma\": \"pt\"}");
                Assert.Equal("Código 3: não foi possível guardar «x.sldprt».",
                    Idioma.F("No se ha podido guardar «{}» (código {}). Guárdalo a mano y repite.", "x.sldprt", 3));
            }
            finally { File.Delete(pt); Terminar(); }
        }

        [Fact]
        public void EnEspanolNoSeTraduceNada()
        {
            try
            {
                Empezar("{\"idioma\": \"es\"}");
                Assert.Equal("Añadir a ACOTA", Idioma.T("Añadir a ACOTA"));
                // In Spanish, F only fills the placeholder.
                Assert.Equal("Prueba: quedan 3 días", Idioma.F("Prueba: quedan {} días", 3));
            }
            finally { Terminar(); }
        }
    }
}
