/*
 * Checks how System.Text.Json turns the server's version manifest into a VersionManifest. One test
 * traces every launcher and game field through a one-version sample. The other expects a manifest
 * with no launcher object to be rejected.
 */
using System.Text.Json;
using StudcraftInstaller;
using Xunit;

namespace StudcraftInstaller.Tests
{
    public class VersionManifestTests
    {
        // ── Install: the manifest as RunInstallation reads it ──────────────────

        [Fact]
        public void Deserialize_ServerManifest_GivesLauncherUrlAndVersionEntries()
        {
            // Keys here are lower-case and snake_case (latest_stable), and default deserialization
            // matches names exactly, so these asserts pass only if VersionManifest maps each key
            // to its property.
            const string json = @"{
                ""launcher"": { ""version"": ""1.2.0"", ""url"": ""http://localhost:8080/StudcraftLauncher.exe"" },
                ""game"": {
                    ""latest_stable"": ""0.9.1"",
                    ""versions"": {
                        ""0.9.1"": { ""tag"": ""stable"", ""url"": ""http://localhost:8080/game-0.9.1.zip"", ""notes"": ""Bug fixes."" }
                    }
                }
            }";

            var manifest = JsonSerializer.Deserialize<VersionManifest>(json);

            Assert.Equal("1.2.0", manifest.Launcher.Version);
            Assert.Equal("http://localhost:8080/StudcraftLauncher.exe", manifest.Launcher.Url);
            Assert.Equal("0.9.1", manifest.Game.LatestStable);
            // The dictionary key is the same string as latest_stable, so the latest stable entry
            // is found by that value.
            var entry = manifest.Game.Versions["0.9.1"];
            Assert.Equal("stable", entry.Tag);
            Assert.Equal("http://localhost:8080/game-0.9.1.zip", entry.Url);
            Assert.Equal("Bug fixes.", entry.Notes);
        }

        [Fact]
        public void Deserialize_ManifestWithoutLauncher_Throws()
        {
            // The game section is complete, with an empty versions map, so only the missing
            // launcher can cause the failure.
            const string json = @"{ ""game"": { ""latest_stable"": ""0.9.1"", ""versions"": {} } }";

            // Assert.Throws wants exactly JsonException, not a derived type.
            Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<VersionManifest>(json));
        }
    }
}
