/*
 * Keeps named settings in memory and writes them to an XML file of Parametro elements, each
 * carrying a nome attribute. The constructor loads the file once. Reads and updates work only on
 * the dictionary, under one lock, and nothing reaches disk until SalvaParametriSetup rewrites the
 * whole file. Typed reads parse the stored string and fall back to a default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace ImageCatalog
{
    /// <summary>
    /// The program's settings store: an XML file of named values. A missing file is an empty
    /// store; values are written culture-invariant, so they read back the same on any machine.
    /// </summary>
    public class ParametriSetup
    {
        private readonly string _filePath;
        private readonly string _rootName;
        /// <summary>
        /// Ordinal keys mean names match case-sensitively, so Foo and foo are two separate
        /// settings.
        /// </summary>
        private readonly Dictionary<string, string> _parametri = new(StringComparer.Ordinal);
        private readonly object _lock = new();

        public ParametriSetup(string filePath, string? rootName = null)
        {
            _filePath = filePath;
            _rootName = rootName ?? "Parametri";
            if (File.Exists(filePath))
            {
                // Reads the Parametro children of whatever root element the file has. An element
                // with no nome attribute is kept under the empty name, and a repeated name keeps
                // its last value. A malformed file makes XDocument.Load throw, so the constructor
                // fails.
                foreach (var element in XDocument.Load(filePath).Root?.Elements("Parametro") ?? Enumerable.Empty<XElement>())
                    _parametri[(string)element.Attribute("nome") ?? string.Empty] = element.Value;
            }
        }

        public bool ParametroExists(string nome)
        {
            lock (_lock) return _parametri.ContainsKey(nome);
        }

        public string? LeggiParametroString(string nome)
        {
            lock (_lock) return _parametri.TryGetValue(nome, out var value) ? value : null;
        }

        /// <summary>
        /// Gives true only for text that bool.TryParse reads as true, such as True or true; a
        /// missing value or any other text gives false.
        /// </summary>
        public bool LeggiParametroBoolean(string nome)
            => bool.TryParse(LeggiParametroString(nome), out var value) && value;

        /// <summary>
        /// Returns the default when the value is missing or does not convert to T.
        /// </summary>
        public T LeggiParametro<T>(string nome, T defaultValue)
        {
            var text = LeggiParametroString(nome);
            // An empty value, which AggiornaParametro stores for null, also gives the default,
            // even though ParametroExists reports the name as present.
            if (string.IsNullOrEmpty(text))
                return defaultValue;
            try
            {
                // For int?, the underlying int is parsed, so 42 gives 42. Enums parse by name,
                // ignoring case, or by number.
                var type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                if (type.IsEnum)
                    return (T)Enum.Parse(type, text, true);
                return (T)Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Null is stored as an empty value; dates in the round-trip ISO form.
        /// </summary>
        public void AggiornaParametro(string nome, object? value)
        {
            // DateTime must come before IFormattable, which it also implements, to get the o
            // format. Numbers take the IFormattable case, so 1.5 is stored as 1.5 even on a
            // machine that writes 1,5.
            string text = value switch
            {
                null => string.Empty,
                DateTime date => date.ToString("o", CultureInfo.InvariantCulture),
                IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                _ => value.ToString() ?? string.Empty
            };
            // Changes stay in memory until SalvaParametriSetup is called.
            lock (_lock) _parametri[nome] = text;
        }

        public bool RimuoviParametro(string nome)
        {
            lock (_lock) return _parametri.Remove(nome);
        }

        public void SalvaParametriSetup()
        {
            XDocument document;
            lock (_lock)
            {
                // The snapshot is taken under the lock; the disk write below runs outside it.
                document = new XDocument(new XElement(_rootName,
                    _parametri.Select(p => new XElement("Parametro", new XAttribute("nome", p.Key), p.Value))));
            }
            var folder = Path.GetDirectoryName(Path.GetFullPath(_filePath));
            if (!string.IsNullOrEmpty(folder))
                Directory.CreateDirectory(folder);
            // Overwrites the whole file with the current values, with the root element named as
            // given at construction.
            document.Save(_filePath);
        }
    }
}
