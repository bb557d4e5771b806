using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Tools.Tests
{
    public class CertificateToolsTests
    {
        private static readonly string BinFolder = AppDomain.CurrentDomain.BaseDirectory;

        private static string Run(string exe, string folder, string userConfig)
        {
            File.WriteAllText(Path.Combine(folder, "User.config"), userConfig);
            var start = new ProcessStartInfo("mono", Path.Combine(BinFolder, exe)) { WorkingDirectory = folder, UseShellExecute = false, RedirectStandardOutput = true };
            start.EnvironmentVariables["HTTPAPI_BINDINGS"] = Path.Combine(folder, "bindings");
            using (var tool = Process.Start(start))
            {
                var output = tool.StandardOutput.ReadToEnd();
                Assert.True(tool.WaitForExit(60000));
                Assert.True(tool.ExitCode == 0, output);
                return output;
            }
        }

        private static string Thumbprint(string folder)
        {
            var xml = File.ReadAllText(Path.Combine(folder, "User.config"));
            var start = xml.IndexOf("<ActiveCertificateThumbprint>") + "<ActiveCertificateThumbprint>".Length;
            return xml.Substring(start, xml.IndexOf("</ActiveCertificateThumbprint>") - start);
        }

        private static void RemoveFromStore(string thumbprint)
        {
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            foreach (var certificate in store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false))
            {
                store.Remove(certificate);
            }
            store.Close();
        }

        private static string NewFolder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "certificate-tools-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        private static string UserConfig(bool useHttps, string thumbprint)
        {
            return "<?xml version=\"1.0\"?><UserConfiguration><PortalSecurityConfiguration><UseHttps>" + (useHttps ? "true" : "false")
                + "</UseHttps><ActiveCertificateThumbprint>" + thumbprint + "</ActiveCertificateThumbprint></PortalSecurityConfiguration></UserConfiguration>";
        }

        [Fact]
        public void CertificateInstallationReplacesTheActiveCertificateAndBindsPort443()
        {
            var folder = NewFolder();
            var output = Run("CertificateInstallation.exe", folder, UserConfig(false, "0000000000000000000000000000000000000000"));
            var thumbprint = Thumbprint(folder);
            try
            {
                Assert.Contains("Self Signed certificate generated", output);
                Assert.NotEqual("0000000000000000000000000000000000000000", thumbprint);
                Assert.Contains(thumbprint, File.ReadAllText(Path.Combine(folder, "bindings")), StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                RemoveFromStore(thumbprint);
            }
        }

        [Fact]
        public void SharpFixCertificateMakesANewCertificateWhenNoneCanBeRecovered()
        {
            var folder = NewFolder();
            Run("SharpFixCertificate.exe", folder, UserConfig(true, "1111111111111111111111111111111111111111"));
            var thumbprint = Thumbprint(folder);
            try
            {
                Assert.NotEqual("1111111111111111111111111111111111111111", thumbprint);
                Assert.Contains(thumbprint, File.ReadAllText(Path.Combine(folder, "bindings")), StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                RemoveFromStore(thumbprint);
            }
        }

        [Fact]
        public void SharpFixCertificateLeavesAnUnsecuredConfigurationAlone()
        {
            var folder = NewFolder();
            var output = Run("SharpFixCertificate.exe", folder, UserConfig(false, ""));
            Assert.Contains("https will not be enabled", output);
            Assert.False(File.Exists(Path.Combine(folder, "bindings")));
        }
    }
}
