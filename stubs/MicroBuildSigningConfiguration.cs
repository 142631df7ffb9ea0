// Stand-in for the signing-service client settings (namespace ESRPClient.Msn.MicroBuild.Signing),
// which no registry serves: the settings MicroBuildSignConfiguration reads, empty until set.
namespace ESRPClient.Msn.MicroBuild.Signing
{
    public class MicroBuildSigningConfiguration
    {
        public static MicroBuildSigningConfiguration Configuration { get; } = new MicroBuildSigningConfiguration();

        public string ModulePath { get; set; }
        public string PrsEndpoint { get; set; }
        public string MicroBuildTimestampService { get; set; }
        public string TimestampUrl { get; set; }
        public string ESRPEndpoint { get; set; }
        public string ESRPTimestampService { get; set; }
        public string KeyName { get; set; }
        public string CertName { get; set; }
        public string TokenName { get; set; }
        public string TokenPropertiesFile { get; set; }
        public bool ESRPEnabled { get; set; }
    }
}
