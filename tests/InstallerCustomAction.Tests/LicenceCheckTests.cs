/*
 * Checks that LicenseInstaller.Install, given an invalid licenseKey parameter and a fresh target
 * directory, throws an error starting "Invalid license key!" and writes no license.txt.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using InstallerCustomAction;
using Xunit;

namespace InstallerCustomAction.Tests
{
    public class LicenceCheckTests
    {
        [Theory]
        [InlineData("abc")]
        [InlineData("my-key")]
        public void InstallIsRefusedForAnInvalidKey(string licenseKey)
        {
            // A unique new folder for each run, so a license.txt from another run can't affect the
            // check.
            var targetDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(targetDir);
            var installer = new LicenseInstaller { Context = new InstallContext() };
            installer.Context.Parameters["licenseKey"] = licenseKey;
            installer.Context.Parameters["targetdir"] = targetDir;

            var error = Assert.ThrowsAny<Exception>(() => installer.Install(new Hashtable()));

            Assert.StartsWith("Invalid license key!", error.Message);
            Assert.False(File.Exists(Path.Combine(targetDir, "license.txt")));
        }
    }
}
