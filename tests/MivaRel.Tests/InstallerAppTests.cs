/*
 * Tests two installer members. The first is byte-size formatting across unit thresholds. The
 * second is the embedded fallback manifest resource, which is parsed and checked for the keys the
 * headless install reads on every program.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using MivaRel;
using Xunit;

namespace MivaRel.Tests
{
    public class InstallerAppTests
    {
        [Fact]
        public void FormatBytesPicksTheUnitBySize()
        {
            // Invariant culture keeps the decimal separator a dot on any machine.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            Assert.Equal("1023 B", InstallerApp.FormatBytes(1023));
            // KB values print as whole numbers, while 1536 KB is 1.5 MB and prints as "1.50" with
            // two decimals.
            Assert.Equal("2 KB", InstallerApp.FormatBytes(2048));
            Assert.Equal("1.50 MB", InstallerApp.FormatBytes(1536L * 1024));
        }

        [Fact]
        public void EmbeddedManifestCarriesWhatTheHeadlessInstallReads()
        {
            string json;
            // The resource name must match exactly, and a missing resource gives a null stream,
            // which makes the StreamReader throw.
            using (var stream = typeof(InstallerApp).Assembly.GetManifestResourceStream("EmbeddedFallbackManifest.json"))
            using (var reader = new StreamReader(stream, Encoding.UTF8))
            {
                json = reader.ReadToEnd();
            }
            // DeserializeObject turns JSON objects into Dictionary<string, object> and arrays into
            // object[], hence the casts.
            var root = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(json);
            var programs = (object[])root["programs"];
            Assert.NotEmpty(programs);
            foreach (Dictionary<string, object> p in programs)
            {
                foreach (string key in new[] { "id", "name", "version", "package_url", "icon_ico_url", "icon_png_url", "size_bytes" })
                {
                    // The failure message names the program id and the missing key.
                    Assert.True(p.ContainsKey(key), "program " + p["id"] + " lacks " + key);
                }
            }
        }
    }
}
