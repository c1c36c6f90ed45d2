/*
 * Holds the interface language. Translation tables come once from an embedded JSON resource, keyed
 * first by language code and then by the Polish source text. The class keeps the chosen setting,
 * which is a code or "system", and the effective code it resolves to. Load and Save keep the
 * choice in a one-line text file under the user's application data. T looks up one string, and
 * ReTranslate with Apply converts text already on screen in any supported language into the
 * current one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;

namespace KalendarzOutlook
{
    internal static class L
    {
        public const string SystemLanguage = "system";
        /// <summary>
        /// Static field initializers run before the static constructor, so the tables exist when
        /// Use runs.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> languages = ReadLanguages();
        private static string code;
        public static string SelectedLanguage { get; private set; }

        static L()
        {
            Use(SystemLanguage);
        }

        public static string Code { get { return code; } }
        /// <summary>
        /// Any code other than de or en uses Polish formatting.
        /// </summary>
        public static CultureInfo Culture { get { return CultureInfo.GetCultureInfo(Code == "de" ? "de-DE" : Code == "en" ? "en-GB" : "pl-PL"); } }
        private static string PreferencePath { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "KalendarzOutlook", "language.txt"); } }

        private static Dictionary<string, Dictionary<string, string>> ReadLanguages()
        {
            // DataContractJsonSerializer keeps the leading and trailing spaces of the keys, which
            // the prefix and suffix texts need; Mono's JavaScriptSerializer trims them.
            using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("I18n.languages.json"))
                return (Dictionary<string, Dictionary<string, string>>)new DataContractJsonSerializer(
                    typeof(Dictionary<string, Dictionary<string, string>>),
                    new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true }).ReadObject(stream);
        }

        private static bool IsSupported(string value)
        {
            return value == "pl" || value == "en" || value == "de";
        }

        private static string DetectSystemLanguage()
        {
            string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return IsSupported(language) ? language : "en";
        }

        public static void Use(string value)
        {
            // An unknown or null value falls back to "system". The effective code then comes from
            // the OS UI language, with "en" for any language outside pl, en and de; a French
            // system, for example, gets "en".
            SelectedLanguage = IsSupported(value) ? value : SystemLanguage;
            code = SelectedLanguage == SystemLanguage ? DetectSystemLanguage() : SelectedLanguage;
        }

        public static void Load(string preferencePath = null)
        {
            string path = preferencePath ?? PreferencePath;
            // Trim removes a trailing newline. A missing or unreadable file leaves the setting at
            // "system".
            try { Use(File.Exists(path) ? File.ReadAllText(path).Trim() : SystemLanguage); }
            catch (IOException) { Use(SystemLanguage); }
            catch (UnauthorizedAccessException) { Use(SystemLanguage); }
        }

        public static void Save(string value, string preferencePath = null)
        {
            if (!IsSupported(value) && value != SystemLanguage) throw new ArgumentException("language");
            string path = preferencePath ?? PreferencePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            string temporary = path + ".new";
            // Writing to a ".new" file first and then replacing or moving it means a failed write
            // leaves the previous preference intact.
            File.WriteAllText(temporary, value, new UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temporary, path, null); else File.Move(temporary, path);
        }

        public static string T(string source)
        {
            Dictionary<string, string> values;
            string translated;
            // A missing language table or a missing key returns the source text unchanged.
            return languages.TryGetValue(Code, out values) && values.TryGetValue(source, out translated) ? translated : source;
        }

        public static string ReTranslate(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            // The English table's keys serve as the list of source texts. Longer sources are tried
            // first, so a phrase wins over a shorter phrase it contains. Text matches a source if
            // it equals the source or its English or German form, so text in any of the three
            // languages maps back.
            foreach (string source in languages["en"].Keys.OrderByDescending(value => value.Length))
                foreach (string current in new[] { source, languages["en"][source], languages["de"][source] })
                {
                    if (text == current) return T(source);
                    // A source ending in a space acts as a prefix, and a source starting with a
                    // space acts as a suffix. The form must be longer than four characters, and
                    // the rest of the text is translated recursively. For a source "Data " and
                    // text "Date 5", the result is T("Data ") followed by "5".
                    if (source.EndsWith(" ", StringComparison.Ordinal) && current.Length > 4 &&
                        text.StartsWith(current, StringComparison.Ordinal))
                        return T(source) + ReTranslate(text.Substring(current.Length));
                    if (source.StartsWith(" ", StringComparison.Ordinal) && current.Length > 4 &&
                        text.EndsWith(current, StringComparison.Ordinal))
                        return ReTranslate(text.Substring(0, text.Length - current.Length)) + T(source);
                }
            return text;
        }

        public static void Apply(Control parent)
        {
            // Only forms, labels and buttons have their Text replaced, so input controls keep what
            // the user typed. Their children are still visited.
            if (parent is Form || parent is Label || parent is ButtonBase) parent.Text = ReTranslate(parent.Text);
            foreach (Control child in parent.Controls) Apply(child);
        }

        public static void Apply(ToolStripItemCollection items)
        {
            foreach (ToolStripItem item in items)
            {
                item.Text = ReTranslate(item.Text);
                var parent = item as ToolStripDropDownItem;
                // Submenus are walked recursively so nested items are retranslated too.
                if (parent != null) Apply(parent.DropDownItems);
            }
        }
    }
}
