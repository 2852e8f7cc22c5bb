/*
 * Runs FwUpdateUtil end to end against a share built on disk for each test: a recipe, a zipped
 * module holding a flash tool signed by a throwaway self-signed certificate, and a firmware file.
 * Each test changes one part of that share and checks the returned success flag and
 * FirmwareFlashStatus. The certificate is trusted in the current user's root store only from the
 * constructor until Dispose, which also deletes the share.
 */
namespace IXVEVO.Hinch.Host.FwUpdate.Tests
{
    using System;
    using System.Diagnostics.Tracing;
    using System.IO;
    using System.IO.Compression;
    using System.Security.Cryptography;
    using IXVEVO.Displays.Log;
    using Mono.Security.Authenticode;
    using Mono.Security.X509;
    using Xunit;

    /// <summary>
    /// Every run uses the same %TEMP%\HPDS, so all tests stay in this one class and never run in
    /// parallel. Each builds its own share and trusts the test signer only while it runs.
    /// </summary>
    public class FwUpdateUtilTests : IDisposable
    {
        /// <summary>
        /// Declared before Signer because static initializers run in textual order and CreateSigner
        /// reads this key; the same key signs both the certificate and flash.exe.
        /// </summary>
        private static readonly RSA SignerKey = new RSACryptoServiceProvider(2048);
        private static readonly X509Certificate Signer = CreateSigner();
        /// <summary>
        /// Random folder under the temp path; xUnit makes a new instance for each test, so each
        /// test gets its own share.
        /// </summary>
        private readonly string share = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public FwUpdateUtilTests()
        {
            // Makes the self-signed certificate a trusted root, so flash.exe signed with it can
            // pass the signature check.
            X509StoreManager.CurrentUser.TrustedRoot.Import(Signer);
        }

        public void Dispose()
        {
            X509StoreManager.CurrentUser.TrustedRoot.Remove(Signer);
            Directory.Delete(this.share, true);
        }

        [Fact]
        public void DoFirmwareUpdate_FlashesSignedModuleAndRemovesTempFolder()
        {
            // 1.2.0 is newer than the 1.0.0 that Update passes as the display's version.
            this.BuildShare("1.2.0");

            Assert.Equal(Tuple.Create(true, FirmwareFlashStatus.FwupdateSuccess), this.Update());
            Assert.False(Directory.Exists(Path.Combine(Path.GetTempPath(), FwConstants.HpDisplayServiceFolderName)));
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<Recipe PackageVersion=")]
        public void DoFirmwareUpdate_MissingOrInvalidRecipe_IsFirmwareFileNotFound(string recipeText)
        {
            this.BuildShare("1.2.0");
            var recipe = Path.Combine(this.share, FwConstants.RecipeFile);
            File.Delete(recipe);
            if (recipeText != null)
            {
                // Truncated XML: the recipe exists but cannot be parsed.
                File.WriteAllText(recipe, recipeText);
            }

            Assert.Equal(Tuple.Create(false, FirmwareFlashStatus.FirmwareFileNotFound), this.Update());
        }

        /// <summary>
        /// Equal, older, and a version that doesn't parse (and would leave %TEMP%\HPDS).
        /// </summary>
        [Theory]
        [InlineData("1.0.0")]
        [InlineData("0.9.0")]
        [InlineData("..\\x")]
        public void DoFirmwareUpdate_RecipeNotNewerThanDisplay_IsFirmwareFileNotFound(string packageVersion)
        {
            // No zip is built. With a newer version that gives FirmwareFileCopyError, so
            // FirmwareFileNotFound here shows the version was rejected before any zip lookup.
            this.BuildShare(packageVersion, zip: false);

            Assert.Equal(Tuple.Create(false, FirmwareFlashStatus.FirmwareFileNotFound), this.Update());
        }

        [Fact]
        public void DoFirmwareUpdate_NoZip_IsFirmwareFileCopyError()
        {
            this.BuildShare("1.2.0", zip: false);

            Assert.Equal(Tuple.Create(false, FirmwareFlashStatus.FirmwareFileCopyError), this.Update());
        }

        [Fact]
        public void DoFirmwareUpdate_UnsignedDllOrFolderOutsidePackage_IsFwupdateFailed()
        {
            // helper.dll is an unsigned copy of the tool, so the module holds an unsigned file
            // beside the signed flash.exe.
            this.BuildShare("1.2.0", unsignedDll: true);
            Assert.Equal(Tuple.Create(false, FirmwareFlashStatus.FwupdateFailed), this.Update());

            // The signed tool also sits in the share's staging folder; a Folder reaching it from
            // the package must not run it.
            Directory.Delete(this.share, true);
            // The share was deleted first because File.Copy in BuildShare throws when flash.exe
            // already exists; the Folder uses this run's random share name so it leads back to its
            // own pkg\Scaler.
            this.BuildShare("1.2.0", folder: "..\\..\\" + Path.GetFileName(this.share) + "\\pkg\\Scaler");
            Assert.Equal(Tuple.Create(false, FirmwareFlashStatus.FwupdateFailed), this.Update());
        }

        [Fact]
        public void DoFirmwareUpdate_ToolFailsOnMissingFirmware_IsNotSuccess()
        {
            // The recipe names missing.bin, which BuildShare never writes; only "not success" is
            // asserted.
            this.BuildShare("1.2.0", firmware: "missing.bin");

            var result = this.Update();

            Assert.False(result.Item1);
            Assert.NotEqual(FirmwareFlashStatus.FwupdateSuccess, result.Item2);
        }

        private static X509Certificate CreateSigner()
        {
            // Version 3 certificate whose issuer equals its subject, so it is self-signed and can
            // sit in the root store; it is valid from a day before to a day after creation.
            var builder = new X509CertificateBuilder(3)
            {
                SerialNumber = new byte[] { 1, 2, 3, 4 },
                IssuerName = "CN=FwUpdate Test Signer",
                SubjectName = "CN=FwUpdate Test Signer",
                NotBefore = DateTime.UtcNow.AddDays(-1),
                NotAfter = DateTime.UtcNow.AddDays(1),
                SubjectPublicKey = SignerKey,
                Hash = "SHA256",
            };
            return new X509Certificate(builder.Sign(SignerKey));
        }

        private Tuple<bool, FirmwareFlashStatus> Update()
        {
            // Display version is fixed at 1.0.0; each test sets the package version through the
            // recipe.
            return new FwUpdateUtil(new NullLogger(), "1.0.0", this.share).DoFirmwareUpdate();
        }

        /// <summary>
        /// Writes recipe.xml with one module, and &lt;version&gt;/FW.zip holding Scaler/ with the
        /// signed stand-in tool as flash.exe and the firmware file scaler.bin.
        /// </summary>
        private void BuildShare(string packageVersion, string folder = "Scaler", string firmware = "scaler.bin", bool zip = true, bool unsignedDll = false)
        {
            // On disk the module is always pkg\Scaler; the folder argument changes only the
            // recipe's Folder text.
            var module = Path.Combine(this.share, "pkg", "Scaler");
            Directory.CreateDirectory(module);
            // Values are spliced into the XML unescaped, so a version such as ..\x reaches the
            // recipe as written.
            File.WriteAllText(
                Path.Combine(this.share, FwConstants.RecipeFile),
                "<Recipe PackageVersion=\"" + packageVersion + "\"><Module Type=\"Scaler\"><Folder>" + folder +
                "</Folder><Executable>flash.exe</Executable><Arguments>-f</Arguments><Firmware>" + firmware + "</Firmware></Module></Recipe>");
            // FlashTool.exe must already sit beside the test assembly.
            var tool = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FlashTool.exe");
            File.Copy(tool, Path.Combine(module, "flash.exe"));
            // Signs flash.exe in place with the test key and certificate using SHA256, so it
            // passes only while the certificate is in the trusted root.
            new AuthenticodeFormatter { RSA = SignerKey, Hash = "SHA256", Certificates = { Signer } }.Sign(Path.Combine(module, "flash.exe"));
            File.WriteAllText(Path.Combine(module, "scaler.bin"), "firmware");
            if (unsignedDll)
            {
                File.Copy(tool, Path.Combine(module, "helper.dll"));
            }

            if (zip)
            {
                Directory.CreateDirectory(Path.Combine(this.share, packageVersion));
                // CreateFromDirectory leaves out the pkg folder itself, so Scaler/ sits at the
                // zip's root.
                ZipFile.CreateFromDirectory(Path.Combine(this.share, "pkg"), Path.Combine(this.share, packageVersion, FwConstants.FirmwareZipFile));
            }
        }

        /// <summary>
        /// Discards every log call, so the tests depend only on the returned tuple.
        /// </summary>
        private class NullLogger : ILogger
        {
            public void WriteLog(EventLevel level, string message)
            {
            }

            public void LogException(Exception ex)
            {
            }
        }
    }
}
