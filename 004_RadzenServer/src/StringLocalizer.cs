/*
 * Looks up strings in an XML resource file at a path fixed at construction, keyed by each "data"
 * element's "name" attribute, with the text taken from its "value" child. Every lookup reloads and
 * parses the whole file, so edits to it show up without a restart. A missing file or key returns
 * the key itself, flagged as not found.
 */
using Microsoft.Extensions.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Radzen.Server
{
    /// <summary>
    /// Simple resource based string localizer
    /// </summary>
    public class  StringLocalizer : IStringLocalizer
    {
        /// <summary>
        /// Also reported as the search location on each LocalizedString.
        /// </summary>
        string fileName;

        public StringLocalizer(string fileName)
        {
            this.fileName = fileName;
        }

        /// <summary>
        /// The string of default culture
        /// </summary>
        /// <param name="name">The key.</param>
        /// <returns></returns>
        public virtual LocalizedString this[string name]
        {
            get
            {
                if (name == null)
                {
                    throw new ArgumentNullException("name");
                }

                string value = GetStringSafely(name);

                // For example, a missing "Save" yields the value "Save" with ResourceNotFound
                // true.
                return new LocalizedString(name, value ?? name, value == null, fileName);
            }
        }

        string GetStringSafely(string name)
        {
            if (!File.Exists(fileName))
            {
                return null;
            }

            // With duplicate keys, the first element in document order wins.
            return XDocument.Load(fileName).Descendants("data").FirstOrDefault(data => data.Attribute("name")?.Value == name)?.Element("value")?.Value;
        }

        /// <summary>
        /// The formatted string of default culture
        /// </summary>
        /// <param name="name">The key name.</param>
        /// <param name="arguments">The arguments.</param>
        /// <returns></returns>
        public virtual LocalizedString this[string name, params object[] arguments]
        {
            get
            {
                if (name == null)
                {
                    throw new ArgumentNullException("name");
                }

                string cultureSpecificString = GetStringSafely(name);

                // Braces in the fallback key are parsed as placeholders, and placeholders beyond
                // the argument count throw FormatException.
                string formatString = string.Format(CultureInfo.CurrentCulture, cultureSpecificString ?? name, arguments);

                return new LocalizedString(name, formatString, cultureSpecificString == null, fileName);
            }
        }

        public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
        {
            if (!File.Exists(fileName))
            {
                return Enumerable.Empty<LocalizedString>();
            }

            // Entries without a "name" attribute are skipped, and ones without a "value" child
            // fall back to their name, flagged not found; ToList reads the file now, not when the
            // caller enumerates.
            return XDocument.Load(fileName).Descendants("data")
                .Where(data => data.Attribute("name") != null)
                .Select(data => new LocalizedString(data.Attribute("name").Value, data.Element("value")?.Value ?? data.Attribute("name").Value, data.Element("value") == null, fileName))
                .ToList();
        }
    }
}
