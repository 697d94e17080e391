/*
 * Tests the encrypted key store, the city parcel service and the GeoJSON geocoder outside the
 * panel. The key-store test points XDG_CONFIG_HOME at a fresh folder and restores the shared value
 * afterwards, because the other tests rely on it. The geocoder test stops the shared local server
 * to simulate an outage, then starts a new one on the same port.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Atria.Services;
using Rhino.Geometry;
using WebServices;
using Xunit;

namespace Atria.Tests
{
    [Collection("Plugin")]
    public class ServiceTests
    {
        [Fact]
        public void TheKeyStoreKeepsKeysEncryptedAddsAndOverwritesThemAndNeedsItsFile()
        {
            var home = Path.Combine(Plugin.ConfigHome, "keys");
            var keyFile = Path.Combine(home, "GalraZo", "Atria", "apikeys.config");
            // XDG_CONFIG_HOME decides where the key file lives, so redirecting it starts the store
            // with no file.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
            try
            {
                Assert.Throws<FileNotFoundException>(() => SecureApiKeyManager.GetApiKey("SIDKey"));
                // Without its file the store throws on both read and write.
                Assert.Throws<FileNotFoundException>(() => SecureApiKeyManager.SetKey("LicenseKey", "A"));

                SecureApiKeyManager.InitializeApiKeys();
                Assert.Equal("<GUMROAD_ACCESS_TOKEN>", SecureApiKeyManager.GetApiKey("GumroadAccessToken"));
                // A name that was never stored reads as an empty string rather than throwing.
                Assert.Equal("", SecureApiKeyManager.GetApiKey("NoSuchKey"));

                SecureApiKeyManager.SetKey("LicenseKey", "FIRST-KEY");
                SecureApiKeyManager.SetKey("LicenseKey", "SECOND-KEY");
                SecureApiKeyManager.InitializeApiKeys();
                // The second set overwrites the first, and initialising again keeps the user's key
                // while the bundled key is still readable.
                Assert.Equal("SECOND-KEY", SecureApiKeyManager.GetApiKey("LicenseKey"));
                Assert.Equal("<SID_API_KEY>", SecureApiKeyManager.GetApiKey("SIDKey"));
                var stored = File.ReadAllText(keyFile);
                Assert.DoesNotContain("SECOND-KEY", stored);
                // Neither the user's key nor the bundled value appears in readable form in the
                // stored file.
                Assert.DoesNotContain("SID_API_KEY", stored);
            }
            finally
            {
                // Restored in finally so a failed assertion cannot leave later tests pointing at
                // the temporary folder.
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Plugin.ConfigHome);
            }
        }

        [Fact]
        public async Task TheCityWmsGivesAClosedLonLatCurvePerParcelInTheBox()
        {
            var service = new ParcelService();
            // The box string lists minimum latitude and longitude, then maximum; a comma-decimal
            // culture must not change how it is sent or parsed.
            var curves = await Plugin.UnderCommaCulture(() => service.FetchParcelsAsync("29.95,-90.08,29.96,-90.07"));
            Assert.Equal(3, curves.Count);
            Assert.All(curves, curve =>
            {
                Assert.True(curve.IsClosed);
                var box = curve.GetBoundingBox(true);
                Assert.InRange(box.Min.X, -90.08, -90.07);
                Assert.InRange(box.Min.Y, 29.95, 29.96);
            });
            // A box with no parcels yields an empty list.
            Assert.Empty(await service.FetchParcelsAsync("30.50,-91.00,30.60,-90.90"));
        }

        [Fact]
        public async Task GeoJsonKeepsScore100CandidatesAndGivesNoneWhenTheServiceIsDown()
        {
            var geocoder = new GeoJSON();
            var candidates = await geocoder.GeocodeAddressAsync(Plugin.Address, CancellationToken.None);
            var candidate = candidates.Single();
            Assert.Equal((Plugin.Address, 100), (candidate.Address, candidate.Score));
            // The location's X is the longitude, compared to seven decimal places.
            Assert.Equal(-90.0749209, candidate.Location.X, 7);

            int port = Plugin.Services.Port;
            // Disposing the shared server makes the geocoding service unreachable, and the
            // geocoder must then answer with no candidates instead of throwing.
            Plugin.Services.Dispose();
            try
            {
                Assert.Empty(await geocoder.GeocodeAddressAsync(Plugin.Address, CancellationToken.None));
            }
            finally
            {
                // A new server on the old port keeps the rest of the collection working.
                Plugin.Services = new Server(port);
            }
        }
    }
}
