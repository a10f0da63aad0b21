/*
 * Checks that activation and a stored key are both refused, which keeps the licence gate and the
 * family-load callbacks closed. It also checks that the update check reports a version only when
 * the feed offers a newer one.
 */
using Autodesk.Revit.DB;
using RevKit.Services;
using Xunit;

namespace RevKit.Tests
{
    public class LicenceTests
    {
        private static readonly string KeyPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RevKit", "license.key");

        [Fact]
        public void Activation_is_refused_and_nothing_is_stored()
        {
            // Activation returns false and leaves no stored key or licensed state behind.
            Assert.False(LicenseGuard.Activate("AAAA-BBBB-CCCC"));
            Assert.False(LicenseGuard.HasStoredKey());
            Assert.False(LicenseGuard.IsLicensed);
        }

        [Fact]
        public void A_stored_key_is_checked_and_refused_so_the_gate_stays_shut_and_logout_forgets_it()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(KeyPath));
            // A key is written straight into the application data folder, without going through
            // Activate.
            File.WriteAllText(KeyPath, "AAAA-BBBB-CCCC");

            Assert.False(LicenseGuard.DemandLicense());
            // Both load callbacks return false while unlicensed; their out values are discarded.
            Assert.False(new LicenseLoadOptions().OnFamilyFound(false, out _));
            Assert.False(new LicenseLoadOptions().OnSharedFamilyFound(null, false, out FamilySource _, out _));

            // Logout removes the stored key.
            LicenseGuard.Logout();
            Assert.False(LicenseGuard.HasStoredKey());
        }

        [Fact]
        public async Task The_update_feed_reports_a_newer_version_only()
        {
            // The current URL is saved and restored in finally, because the other tests use the
            // service set up at module start.
            var own = Environment.GetEnvironmentVariable("REVKIT_CLOUD_URL");
            try
            {
                // CheckAsync reads the variable on each call, so every new server replaces the
                // feed that is checked.
                Environment.SetEnvironmentVariable("REVKIT_CLOUD_URL", TestSupport.StartServer("9.9.9"));
                var (available, version, _) = await UpdateService.CheckAsync();
                Assert.Equal((true, "9.9.9"), (available, version));
                // A feed at 1.0.0 is not reported as an available update.
                Environment.SetEnvironmentVariable("REVKIT_CLOUD_URL", TestSupport.StartServer("1.0.0"));
                Assert.False((await UpdateService.CheckAsync()).available);
            }
            finally { Environment.SetEnvironmentVariable("REVKIT_CLOUD_URL", own); }
        }
    }
}
