/*
 * Exercises the two online licence checks and the local key storage, pointing each one at a
 * throwaway target through environment variables: a server stub on a free port, a port with
 * nothing listening, or a fresh temp folder used as the config home. xUnit builds a new instance
 * for every test, so the saved variable values and the temp folder name belong to a single test,
 * and Dispose restores both afterwards. Each online check is judged by its return value and by how
 * many requests the stub received.
 */
using System;
using System.IO;
using LicenseServer;
using PipingManager.Utils;
using Xunit;

namespace PipingManager.Tests
{
    /// <summary>
    /// Licence checks run against the stand-in server, which refuses every key; the environment
    /// variables they change are restored after each test.
    /// </summary>
    public class LicenseTests : IDisposable
    {
        private static readonly string[] Variables =
        {
            "PIPINGMANAGER_LEMONSQUEEZY_URL", "PIPINGMANAGER_LICENSE_SERVER_URL", "XDG_CONFIG_HOME"
        };

        /// <summary>
        /// Captured at construction, before the test body changes anything. An unset variable is
        /// saved as null, and passing null to SetEnvironmentVariable in Dispose removes it again.
        /// </summary>
        private readonly string[] _saved = Array.ConvertAll(Variables, Environment.GetEnvironmentVariable);
        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens, so every test instance gets its own
        /// folder name.
        /// </summary>
        private readonly string _tempDir = Path.Combine(Path.GetTempPath(), "PipingManagerTests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            for (int i = 0; i < Variables.Length; i++)
                Environment.SetEnvironmentVariable(Variables[i], _saved[i]);
            // Only the storage test creates the folder, so the other tests skip this step. The
            // recursive delete also removes the settings file saved inside it.
            if (Directory.Exists(_tempDir))
                Directory.Delete(_tempDir, true);
        }

        [Fact]
        public void IsSubscriptionActive_EmptyKey_FalseWithoutRequest()
        {
            using (var server = new LicenseServerStub(LicenseServerStub.FreePort()))
            {
                Environment.SetEnvironmentVariable("PIPINGMANAGER_LEMONSQUEEZY_URL", server.Url);

                // A whitespace-only key counts as empty: the result is false, and the zero count
                // shows that no request was sent.
                Assert.False(LemonSqueezyValidator.IsSubscriptionActive("   "));
                Assert.Equal(0, server.RequestCount);
            }
        }

        [Fact]
        public void IsSubscriptionActive_RefusedKey_False()
        {
            using (var server = new LicenseServerStub(LicenseServerStub.FreePort()))
            {
                Environment.SetEnvironmentVariable("PIPINGMANAGER_LEMONSQUEEZY_URL", server.Url);

                Assert.False(LemonSqueezyValidator.IsSubscriptionActive("TEST-KEY-0000"));
                // A non-empty key is sent exactly once and the refusal comes back as false.
                Assert.Equal(1, server.RequestCount);
            }
        }

        [Fact]
        public void LocalLicenseStorage_ReturnsSavedKey_OrEmptyWhenNoneSaved()
        {
            // The folder must exist, or ApplicationData resolves to an empty path.
            Directory.CreateDirectory(_tempDir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _tempDir);

            Assert.Equal(string.Empty, LocalLicenseStorage.GetSavedKey());

            // The key is saved with surrounding spaces and read back trimmed.
            LocalLicenseStorage.SaveKey("  TEST-KEY-0000 ");

            Assert.True(File.Exists(Path.Combine(_tempDir, "VelsaTo", "PipingManager", "settings.dat")));
            Assert.Equal("TEST-KEY-0000", LocalLicenseStorage.GetSavedKey());
        }

        [Fact]
        public void ValidateLicense_RefusedByServer_ReturnsZero()
        {
            using (var server = new LicenseServerStub(LicenseServerStub.FreePort()))
            {
                Environment.SetEnvironmentVariable("PIPINGMANAGER_LICENSE_SERVER_URL", server.Url);

                // A refusal from a reachable server maps to 0, while an unreachable server maps to
                // -1, so callers can tell a refused licence from being offline.
                Assert.Equal(0, LicenseProvider.ValidateLicense("user", "1"));
                Assert.Equal(1, server.RequestCount);
            }
        }

        [Fact]
        public void ValidateLicense_NoServer_ReturnsMinusOne()
        {
            // No stub is started on this port, so the request fails to connect.
            Environment.SetEnvironmentVariable("PIPINGMANAGER_LICENSE_SERVER_URL", "http://127.0.0.1:" + LicenseServerStub.FreePort() + "/");

            Assert.Equal(-1, LicenseProvider.ValidateLicense("user", "1"));
        }
    }
}
