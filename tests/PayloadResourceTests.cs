/*
 * Checks that the setup assembly embeds both 2026 payload files for each runtime, and that each
 * embedded copy matches byte for byte its file under src/Payload, found from this test's source
 * path.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using Xunit;

namespace FenlaTix.Setup.Tests
{
    public class PayloadResourceTests
    {
        /// <summary>
        /// InstallForYear extracts FenlaTix.Setup.Payload.{year}.{runtime}.{file} from the setup's
        /// own assembly; every variant that GetPayloadVariantForRevit can pick must be there with
        /// the bytes of its file under src/Payload.
        /// </summary>
        [Fact]
        public void SetupCarriesEveryPayloadThatInstallForYearExtracts()
        {
            // The setup DLL is loaded from the test output directory, so it must be copied beside
            // the test assembly.
            var setup = Assembly.LoadFrom(
                Path.Combine(AppContext.BaseDirectory, "FenlaTix.Setup.dll"));

            var payloadDir = Path.Combine(SourceDirectory(), "..", "src", "Payload");

            foreach (var runtime in new[] { "NET8", "NET10" })
            {
                foreach (var file in new[] { "FenlaTix.dll", "FenlaTix.deps.json" })
                {
                    using var stream = setup.GetManifestResourceStream(
                        $"FenlaTix.Setup.Payload.2026.{runtime}.{file}");

                    // A missing resource name yields a null stream, so this reports the absent
                    // variant before CopyTo would throw.
                    Assert.NotNull(stream);

                    using var copy = new MemoryStream();
                    stream.CopyTo(copy);

                    Assert.Equal(
                        File.ReadAllBytes(Path.Combine(payloadDir, "2026", runtime, file)),
                        copy.ToArray());
                }
            }
        }

        /// <summary>
        /// The compiler fills path with this file's build-time location, so callers pass no
        /// argument and the source tree must still exist there.
        /// </summary>
        private static string SourceDirectory([CallerFilePath] string path = "")
        {
            return Path.GetDirectoryName(path)!;
        }
    }
}
