/*
 * Checks how CertificateMapper turns an Authenticode name and a strong-name name into certificate
 * IDs, using the mapping file copied beside the test binaries. The three generated assemblies
 * differ only in the framework they declare, which is what selects between framework-specific IDs.
 */
using System;
using System.IO;
using Xunit;

namespace MicroBuild.Signing.Tests
{
    public class CertificateMapperTests
    {
        [Fact]
        public void NamesMapToCertificateIds()
        {
            Logging.LogHelper = new LoggingHelper();
            CertificateMapper.Initialize(Path.Combine(AppContext.BaseDirectory, "CertificateMappings.xml"));
            var folder = Directory.CreateTempSubdirectory().FullName;
            var v45 = TestEngine.MakeAssembly(folder, "v45", ".NETFramework,Version=v4.5");
            var v40 = TestEngine.MakeAssembly(folder, "v40", ".NETFramework,Version=v4.0");
            var core = TestEngine.MakeAssembly(folder, "core", ".NETCoreApp,Version=v8.0");

            // A numeric Authenticode value is passed through as its own ID. "None" gives no
            // certificate at all. A name and a strong name together give the Authenticode ID
            // first, then the strong-name ID.
            Assert.Equal(new[] { "1234" }, CertificateMapper.GetCertificates("1234", "none", v45));
            Assert.Empty(CertificateMapper.GetCertificates("None", "", v45));
            Assert.Equal(new[] { "400", "72" }, CertificateMapper.GetCertificates("internal", "Standard", v45));
            Assert.Equal(new[] { "67" }, CertificateMapper.GetCertificates("", "Standard", v40));
            Assert.Equal(new[] { "67" }, CertificateMapper.GetCertificates("", "Standard", core));
            // PublicKey resolves to 234 for the v4.5 assembly and to 233 for the v4.0 one.
            Assert.Equal(new[] { "234" }, CertificateMapper.GetCertificates("", "PublicKey", v45));
            Assert.Equal(new[] { "233" }, CertificateMapper.GetCertificates("", "PublicKey", v40));
            // Authenticode 67 and Standard's 67 on the Core assembly give one entry, so an ID that
            // is named twice is listed only once.
            Assert.Equal(new[] { "67" }, CertificateMapper.GetCertificates("67", "Standard", core));
        }
    }
}
