/*
 * Exercises LicenseVerifier and LicenseStorage purely through their public results. A verifier
 * over a missing key file must throw. A verifier over the key copied beside the test binaries must
 * refuse three licences it did not sign. Storage paths must land in a WelmeNo folder under
 * LocalApplicationData, which must also be created. A legacy licence file must be copied in only
 * while the target is absent. The storage tests create and delete real folders and files.
 */
using System;
using System.IO;
using DigitalWM.Login_1;
using Xunit;

namespace DigitalWM.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// The key is looked up under data in the test output folder, so the build must copy
        /// public.pem there.
        /// </summary>
        private static readonly string KeyPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "public.pem");

        [Fact]
        public void MissingKeyFileThrows()
        {
            // The test assumes no file of this name exists in the temp folder.
            Assert.Throws<FileNotFoundException>(() => new LicenseVerifier(Path.Combine(Path.GetTempPath(), "no-such-key.pem")));
        }

        [Fact]
        public void AnythingNotSignedByTheKeyIsRefused()
        {
            var verifier = new LicenseVerifier(KeyPath);
            var license = new License { ExpiredAt = "2099-01-01" };

            // Three refusals: no License object, an empty Key, and a 256-byte signature the key
            // never made.
            Assert.False(verifier.Verify(new LicenseData { Key = "AAAA" }, false));
            Assert.False(verifier.Verify(new LicenseData { License = license, Key = "" }, false));
            string forged = Convert.ToBase64String(new byte[256]);
            Assert.False(verifier.Verify(new LicenseData { License = license, Key = forged }, false));
        }

        [Fact]
        public void StoragePathsLieInWelmeNo()
        {
            // The test deletes the WelmeNo folder recursively, so this guard fails it first when
            // the variable is unset.
            Assert.False(string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_DATA_HOME")), "test.sh points LocalApplicationData at a temporary folder");
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelmeNo");
            // Removing the folder first shows that the path getter creates it, as the last
            // assertion checks.
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }

            Assert.Equal(Path.Combine(folder, "pending_activation.json"), LicenseStorage.GetPendingActivationFilePath());
            Assert.True(Directory.Exists(folder));
        }

        [Fact]
        public void LegacyFileIsCopiedOnlyWhenTargetIsMissing()
        {
            string legacy = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "digitalWM_license.json");
            try
            {
                File.WriteAllText(legacy, "legacy");
                string target = LicenseStorage.GetLicenseFilePath();
                // The first call may already have copied the file; deleting the target forces the
                // copy case on the next call.
                File.Delete(target);

                Assert.Equal(target, LicenseStorage.GetLicenseFilePath());
                Assert.Equal("legacy", File.ReadAllText(target));

                // Changing the legacy content while the target exists shows that an existing
                // target is never overwritten.
                File.WriteAllText(legacy, "newer");
                LicenseStorage.GetLicenseFilePath();
                Assert.Equal("legacy", File.ReadAllText(target));
            }
            finally
            {
                // Only the legacy file is removed; the target stays in the WelmeNo folder.
                File.Delete(legacy);
            }
        }
    }
}
