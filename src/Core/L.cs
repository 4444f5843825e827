using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PhotoSizer.Core
{
    /// <summary>The interface's words, from the string tables embedded as Strings.{locale}.json.</summary>
    public static class L
    {
        static readonly string[] Locales = { "en", "ar", "bn" };
        // Read once; a table that is not embedded is empty, so its words fall back to English.
        static readonly Dictionary<string, Dictionary<string, string>> Tables = Locales.ToDictionary(l => l, Read);
        static string _locale = "en";

        static Dictionary<string, string> Read(string locale)
        {
            using Stream s = typeof(L).Assembly.GetManifestResourceStream("Strings." + locale + ".json");
            return s == null ? new Dictionary<string, string>() : JsonSerializer.Deserialize<Dictionary<string, string>>(s);
        }

        /// <summary>Anything other than "en", "ar" or "bn" counts as "en".</summary>
        public static void Set(string locale) => _locale = Locales.Contains(locale) ? locale : "en";

        public static bool Rtl => _locale == "ar";

        /// <summary>
        /// The current language's text, else the English one, else the key; each {name} is
        /// replaced by its argument.
        /// </summary>
        public static string T(string key, params (string, object)[] args)
        {
            if (!Tables[_locale].TryGetValue(key, out string text) && !Tables["en"].TryGetValue(key, out text))
                text = key;
            foreach ((string name, object value) in args)
                text = text.Replace("{" + name + "}", System.Convert.ToString(value, CultureInfo.InvariantCulture));
            return text;
        }
    }
}
