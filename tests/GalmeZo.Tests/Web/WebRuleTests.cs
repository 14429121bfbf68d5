/*
 * Checks ConfigFileMerger and IndivConfig against real files. xUnit builds a new instance for each
 * test, so each test gets its own temporary folder, which Dispose deletes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;
using GalmeZo.Common;
using GalmeZo.Output.JSON;
using GalmeZo.Web.Config;
using Xunit;

namespace GalmeZo.Tests.Web
{
    /// <summary>
    /// The rules the web jobs rest on: how config fragments merge into web.config, and how indiv
    /// config entries are parsed, written and chosen for an environment's servers.
    /// </summary>
    public class WebRuleTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "galmezo-webrules-" + Guid.NewGuid().ToString("N"));

        public WebRuleTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        [Theory]
        // The same key with another value is a second element; without a value it matches.
        [InlineData("<appSettings><add key='a' value='1'/></appSettings>", "<appSettings><add key='a' value='2'/></appSettings>", "<appSettings><add key='a' value='1' /><add key='a' value='2' /></appSettings>")]
        [InlineData("<appSettings><add key='a' value='1'/></appSettings>", "<appSettings><add key='a'/></appSettings>", "<appSettings><add key='a' value='1' /></appSettings>")]
        // A dashed attribute is a default: an explicit value from any file wins.
        [InlineData("<compilation debug-='false'/>", "<compilation debug='true'/>", "<compilation debug='true' />")]
        [InlineData("<compilation debug-='false'/>", "<compilation targetFramework='4.8'/>", "<compilation targetFramework='4.8' debug='false' />")]
        // configSections comes first, whatever the order of the files.
        [InlineData("<appSettings/>", "<configSections><section name='x'/></configSections>", "<configSections><section name='x' /></configSections><appSettings />")]
        // The text of an element is kept, and a later file's text replaces it.
        [InlineData("<setting name='u'><value>a</value></setting>", "<setting name='u'><value>b</value></setting>", "<setting name='u'><value>b</value></setting>")]
        public void ConfigFileMerger_MergesFragmentsInOrder(string first, string second, string merged)
        {
            // Each fragment is wrapped in a configuration element, with single quotes turned into
            // double quotes, and saved as 0.config or 1.config; Merge gets the files in that
            // order.
            var files = new[] { first, second }.Select((content, i) =>
            {
                var file = Path.Combine(_root, i + ".config");
                File.WriteAllText(file, "<configuration>" + content.Replace('\'', '"') + "</configuration>");
                return file;
            }).ToList();
            var destination = Path.Combine(_root, "web.config");

            ConfigFileMerger.Merge(files, destination, false);

            var root = XDocument.Load(destination).Root;
            // Unformatted output writes empty elements as "<x />", which is why the expected
            // strings carry a space before the slash.
            Assert.Equal(merged.Replace('\'', '"'), string.Concat(root.Elements().Select(e => e.ToString(SaveOptions.DisableFormatting))));
        }

        /// <summary>
        /// In the last row ";;" becomes a literal ";" inside the value, giving Cs
        /// "Server=x;Database=y"; " A " is trimmed to A; and the later A=3 replaces A=2. In the
        /// third row, entries without '=' get empty values.
        /// </summary>
        [Theory]
        [InlineData(null, new string[0], new string[0])]
        [InlineData("\"A=1;B=x=y\"", new[] { "A", "B" }, new[] { "1", "x=y" })]
        [InlineData("Comm/T:URL;In/T:URL;", new[] { "Comm/T:URL", "In/T:URL" }, new[] { "", "" })]
        [InlineData("Cs=Server=x;;Database=y; A =2;A=3", new[] { "Cs", "A" }, new[] { "Server=x;Database=y", "3" })]
        public void ParseKeyValuePairs_SplitsEntriesAtTheFirstEqualSign(string text, string[] keys, string[] values)
        {
            var parsed = IndivConfig.ParseKeyValuePairs(text);

            Assert.Equal(keys, parsed.Keys);
            Assert.Equal(values, parsed.Values);
            // Writing the pairs back with GetIndivConfigValue(parsed, true) and parsing the result
            // again must give the same dictionary, so any ';' or '=' inside values has to survive
            // the round trip.
            Assert.Equal(parsed, IndivConfig.ParseKeyValuePairs(IndivConfig.GetIndivConfigValue(parsed, true)));
        }

        [Fact]
        public void ParseKeyValuePairs_RejectsAnEntryWithoutKey()
        {
            // "=2" has an empty key.
            Assert.Throws<ArgumentException>(() => IndivConfig.ParseKeyValuePairs("A=1;=2"));
        }

        [Fact]
        public void IndivConfigOfAServer_SourceValuesOverriddenByEnvironmentThenServer_AndTheseKeysLeaveTheBackup()
        {
            // Only the two IndivConfig entries count; the Text entry is ignored, and the server's
            // lower-case "indivconfig" type is expected to be accepted too.
            var environment = new JSONEnvironment { Informations = new[] { Info("Url", "env", "IndivConfig"), Info("Mode", "env", "IndivConfig"), Info("Other", "x", "Text") } };
            var server = new JSONServer { Informations = new[] { Info("Mode", "server", "indivconfig") } };
            var zip = Path.Combine(_root, "Indiv.zip");
            // GetIndivConfigFromSource is called first with the folder that holds this zip, and
            // later with the zip path itself.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("Indiv.config").Open()))
            {
                writer.Write("<appSettings><add key='Url' value='source'/><add key='Keep' value='k'/></appSettings>".Replace('\'', '"'));
            }

            var source = IndivConfig.GetIndivConfigFromSource(_root);
            // Source Url=source and Keep=k; the environment replaces Url with env and adds
            // Mode=env; the server then replaces Mode with server.
            var prepared = IndivConfig.PrepareIndivConfig(source, environment, server);
            var keysToRemove = IndivConfig.GetIndivConfigKeysToRemove(environment, server);
            // Removes Url and Mode from the Indiv.config entry inside the zip.
            IndivConfig.CleanupInZipFile(zip, IndivConfig.ParseKeyValuePairs(IndivConfig.GetIndivConfigValue(keysToRemove)));

            Assert.Equal(new Dictionary<string, string> { ["Url"] = "env", ["Keep"] = "k", ["Mode"] = "server" }, prepared);
            // The source dictionary still holds its own value, so PrepareIndivConfig must not
            // write into it.
            Assert.Equal("source", source["Url"]);
            // Mode comes from both the environment and the server but is listed once, after Url.
            Assert.Equal("Url;Mode", IndivConfig.GetIndivConfigValue(keysToRemove));
            Assert.Equal(new[] { "Keep" }, IndivConfig.GetIndivConfigFromSource(zip).Keys);
        }

        private static JSONEnvironmentInformation Info(string name, string value, string type)
        {
            return new JSONEnvironmentInformation { Name = name, Value = value, Type = type };
        }
    }
}
