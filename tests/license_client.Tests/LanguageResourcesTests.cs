/*
 * Checks, for German and English, that every key passed as a string literal to I18N in the
 * program's source files has non-empty text in the built program's language resources. Keys are
 * gathered by a regex over the source directory, the compiled exe is loaded from its build output,
 * and each key is looked up through a ResourceManager.
 */
using System.Reflection;
using System.Resources;
using System.Text.RegularExpressions;
using Xunit;

namespace license_client.Tests
{
    public class LanguageResourcesTests
    {
        private static string Metadata(string iName)
        {
            return typeof(LanguageResourcesTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                .Single(_attribute => _attribute.Key == iName).Value!;
        }

        [Theory]
        [InlineData("de")]
        [InlineData("en")]
        public void EveryI18NKeyHasAText(string iLanguage)
        {
            string _sourceDir = Metadata("SourceDir");
            var _keys = new SortedSet<string> { "helpText" };
            // Only the top level of the source directory is scanned, and keys containing anything
            // other than letters are not matched.
            foreach (string _file in Directory.GetFiles(_sourceDir, "*.cs"))
            {
                foreach (Match _match in Regex.Matches(File.ReadAllText(_file), "I18N\\(\"([A-Za-z]*)\"\\)"))
                {
                    _keys.Add(_match.Groups[1].Value);
                }
            }
            Assembly _program = Assembly.LoadFrom(Path.Combine(_sourceDir, "bin", Metadata("Configuration"), "net48", "license_client.exe"));
            // The same base name and assembly as MainWindow's constructor.
            var _resources = new ResourceManager("license_client.lang_" + iLanguage, _program);

            var _missing = _keys.Where(_key =>
            {
                try { return string.IsNullOrEmpty(_resources.GetString(_key)); }
                catch (MissingManifestResourceException) { return true; }
            }).ToList();

            // Guards against a wrong SourceDir, which would otherwise pass with no keys found.
            Assert.True(_keys.Count > 50, "too few I18N keys found in " + _sourceDir);
            Assert.True(_missing.Count == 0, iLanguage + " has no text for: " + string.Join(", ", _missing));
        }
    }
}
