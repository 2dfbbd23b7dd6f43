/*
 * Translates the add-in's Spanish interface texts into the language chosen at first use. Codigo
 * works out the language once through Detectar. For any language other than Spanish, the first T
 * or F call runs Cargar, which fills exactos with plain keys and patrones with regexes built from
 * keys holding {}. Buscar tries an exact key first, then each pattern in turn; it looks up the
 * captured pieces again and fills them into the translation through Rellenar. T falls back to
 * translating line by line for texts of several lines, F formats a translated template with caller
 * values, and any text without an entry comes back unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Dalvoro.Acota
{
    /// <summary>
    /// Idioma de la interfaz del complemento.
    ///
    /// Un diccionario cargado de static/i18n/<idioma>.json con claves exactas y patrones
    /// (placeholders con braces vacíos y subtraduccion de los capturados).
    ///
    /// Registro.Escribir no pasa por aqui, así que el historial nunca se traduce.
    /// </summary>
    internal static class Idioma
    {
        /// <summary>
        /// Guards Cargar so the tables are built once even when several threads translate at the
        /// same moment.
        /// </summary>
        private static readonly object cerrojo = new object();

        /// <summary>
        /// Cached language code; null until the Codigo getter first calls Detectar.
        /// </summary>
        private static string codigo;
        /// <summary>
        /// Normalized keys without placeholders mapped to their translations; once non-null it also
        /// marks Cargar as done, even after a failed load.
        /// </summary>
        private static Dictionary<string, string> exactos;
        /// <summary>
        /// Regexes built from placeholder keys, ordered longest literal text first; the first one
        /// that matches in Buscar wins.
        /// </summary>
        private static List<KeyValuePair<Regex, string>> patrones;

        internal static string Codigo
        {
            get
            {
                if (codigo == null) codigo = Detectar();
                return codigo;
            }
        }

        /// <summary>
        /// Maps any text starting with a supported prefix to its two-letter code, so "en-US" and
        /// "EN" give "en" and "pt-BR" gives "pt"; null input or any other text gives null.
        /// </summary>
        private static string Valido(string s)
        {
            s = (s ?? "").Trim().ToLowerInvariant();
            if (s.StartsWith("en")) return "en";
            if (s.StartsWith("pt")) return "pt";
            if (s.StartsWith("es")) return "es";
            return null;
        }

        private static string Detectar()
        {
            // El config.json de ACOTA en AppData: si existe, manda.
            try
            {
                string config = Path.Combine(Path.Combine(Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "Dalvoro"), "ACOTA"), "config.json");
                if (File.Exists(config))
                {
                    // Reads the first "idioma" string value with a regex instead of parsing the
                    // JSON; only letters, '-' and '_' are accepted inside the quotes.
                    Match m = Regex.Match(File.ReadAllText(config, Encoding.UTF8),
                        "\"idioma\"\\s*:\\s*\"([a-zA-Z_-]+)\"");
                    if (m.Success && Valido(m.Groups[1].Value) != null) return Valido(m.Groups[1].Value);
                    // A config.json that exists but holds no valid idioma fixes Spanish and skips
                    // the later steps; only an exception lets the search go on.
                    return "es";
                }
            }
            catch (Exception e) { Registro.Escribir("Idioma (config.json): " + e.Message); }

            // 1) el idioma.txt de la carpeta de instalacion.
            try
            {
                string f = Path.Combine(Complemento.CarpetaInstalacion(), "idioma.txt");
                if (File.Exists(f))
                {
                    // Strips a byte-order mark, spaces and line breaks from both ends before
                    // checking the code.
                    string v = Valido(File.ReadAllText(f, Encoding.UTF8).Trim('\uFEFF', ' ', '\r', '\n'));
                    if (v != null) return v;
                }
            }
            catch { }

            // 2) el idioma del sistema.
            string s = Valido(System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName);
            if (s != null) return s;

            // 3) catalán -> castellano; el resto, inglés.
            return System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ca" ? "es" : "en";
        }

        /// <summary>
        /// Collapses every run of whitespace, line breaks included, to one space and trims, so keys
        /// and looked-up texts compare equal despite different wrapping or indentation.
        /// </summary>
        private static string Normalizar(string s)
        {
            return Regex.Replace(s ?? "", @"\s+", " ").Trim();
        }

        private static void Cargar()
        {
            lock (cerrojo)
            {
                // A second call, or a call after a failed load, returns here without reading the
                // file again.
                if (exactos != null) return;
                exactos = new Dictionary<string, string>();
                // Los patrones se compilan una vez aquí, no en cada Buscar.
                patrones = new List<KeyValuePair<Regex, string>>();
                // Spanish needs no table, so the collections stay empty.
                if (Codigo == "es") return;
                try
                {
                    // Resolves to <install>\acota\web\static\i18n\<code>.json, for example
                    // ...\i18n\en.json.
                    string ruta = Path.Combine(Complemento.CarpetaInstalacion(),
                        Path.Combine("acota", Path.Combine("web", Path.Combine("static", Path.Combine("i18n", Codigo + ".json")))));
                    if (!File.Exists(ruta)) { Registro.Escribir("Idioma: no está " + ruta); return; }
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    // Raises the serializer's length limit to 32 MB so large translation files can
                    // be deserialized.
                    js.MaxJsonLength = 32 * 1024 * 1024;
                    Dictionary<string, object> dic = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(ruta, Encoding.UTF8));

                    List<KeyValuePair<int, KeyValuePair<Regex, string>>> ord = new List<KeyValuePair<int, KeyValuePair<Regex, string>>>();
                    foreach (KeyValuePair<string, object> kv in dic)
                    {
                        string t = kv.Value as string;
                        // Keys starting with '@' and values that are not non-empty strings are
                        // ignored.
                        if (kv.Key.StartsWith("@") || string.IsNullOrEmpty(t)) continue;

                        string clave = Normalizar(kv.Key);
                        if (clave.IndexOf("{}", StringComparison.Ordinal) < 0) { exactos[clave] = t; continue; }

                        string literal = clave.Replace("{}", "");
                        // A pattern needs at least three letters outside its placeholders; a key
                        // such as "{}: {}" is dropped, as it would match almost any text.
                        if (Regex.Matches(literal, @"[A-Za-zÁÉÍÓÚÜÑáéíóúüñ]").Count < 3) continue;
                        string[] partes = clave.Split(new string[] { "{}" }, StringSplitOptions.None);
                        StringBuilder rx = new StringBuilder("^");
                        // Each {} becomes a lazy capture that may span line breaks, and the
                        // literal pieces are escaped, so the key "Abrir {}" becomes a regex
                        // anchored at both ends that matches "Abrir " and captures whatever
                        // follows.
                        for (int i = 0; i < partes.Length; i++) { if (i > 0) rx.Append("([\\s\\S]*?)"); rx.Append(Regex.Escape(partes[i])); }
                        rx.Append("$");
                        // Pairs each regex with the length of its literal text, which the sort
                        // below uses.
                        ord.Add(new KeyValuePair<int, KeyValuePair<Regex, string>>(literal.Length, new KeyValuePair<Regex, string>(new Regex(rx.ToString()), t)));
                    }
                    // Más específicos primero.
                    ord.Sort(delegate (KeyValuePair<int, KeyValuePair<Regex, string>> a, KeyValuePair<int, KeyValuePair<Regex, string>> b) { return b.Key.CompareTo(a.Key); });
                    foreach (KeyValuePair<int, KeyValuePair<Regex, string>> e in ord) patrones.Add(e.Value);
                }
                catch (Exception e) { Registro.Escribir("Idioma: " + e.Message); }
            }
        }

        /// <summary>
        /// Los '{}' toman los valores en el orden en que se pasaron; un '{n}' toma el valor n.
        /// Un placeholder sin valor se quita.
        /// </summary>
        private static string Rellenar(string plantilla, IList<string> valores)
        {
            // Counter for bare {} placeholders; {n} placeholders do not advance it.
            int i = 0;
            return Regex.Replace(plantilla, @"\{(\d*)\}", delegate (Match m)
            {
                // With values ["3", "7"], "{} de {}" gives "3 de 7", "{1}/{0}" gives "7/3", and
                // "{} {} {}" gives "3 7 " because the third value is missing.
                if (m.Groups[1].Value == "") { string v = i < valores.Count ? valores[i] : ""; i++; return v; }
                int n = int.Parse(m.Groups[1].Value);
                return n < valores.Count ? valores[n] : "";
            });
        }

        /// <summary>
        /// prof is the nesting depth: captured pieces are looked up again only at depths 1 and 2,
        /// which bounds the recursion.
        /// </summary>
        private static string Buscar(string s, int prof)
        {
            string k = Normalizar(s);
            // Blank or whitespace-only text has no translation.
            if (k.Length == 0) return null;
            string hit;
            if (exactos.TryGetValue(k, out hit)) return hit;

            foreach (KeyValuePair<Regex, string> p in patrones)
            {
                Match m = p.Key.Match(k);
                if (!m.Success) continue;
                List<string> capturas = new List<string>();
                for (int i = 1; i < m.Groups.Count; i++)
                {
                    string c = m.Groups[i].Value;
                    string sub = prof < 2 ? Buscar(c, prof + 1) : null;
                    // A capture with no translation of its own is kept as written, such as a file
                    // name inside "Abrir {}".
                    capturas.Add(sub ?? c);
                }
                return Rellenar(p.Value, capturas);
            }
            // null tells the caller that nothing matched, so it can fall back.
            return null;
        }

        internal static string T(string texto)
        {
            // Spanish is the source language, so its texts pass through without loading any table.
            if (string.IsNullOrEmpty(texto) || Codigo == "es") return texto;
            Cargar();
            string traduccion = Buscar(texto, 0);
            if (traduccion != null) return traduccion;
            // Diálogos multilínea: se traduce por tramos sueltos.
            if (texto.IndexOf('\n') >= 0)
            {
                string[] v = texto.Split('\n');
                // Blank lines are kept as they are and untranslated lines stay in Spanish, so the
                // line count never changes.
                for (int i = 0; i < v.Length; i++) v[i] = v[i].Trim().Length == 0 ? v[i] : (Buscar(v[i], 0) ?? v[i]);
                return string.Join("\n", v);
            }
            return texto;
        }

        internal static string F(string plantilla, params object[] valores)
        {
            List<string> s = new List<string>();
            // null values become empty strings; other values use ToString.
            foreach (object v in valores) s.Add(v == null ? "" : v.ToString());
            // A template such as "Guardar {}" has no exact entry, because keys with {} become
            // patterns; its placeholders are numbered first, so the pattern captures "{0}", "{1}"...,
            // which Buscar leaves untouched, and a translation that reorders them with "{1} ... {0}"
            // still carries each value's own number for Rellenar to fill.
            int n = 0;
            string numerada = Regex.Replace(plantilla, @"\{\}", delegate (Match m) { return "{" + n++ + "}"; });
            string p = Codigo == "es" ? numerada : T(numerada);
            return Rellenar(p, s);
        }
    }
}
