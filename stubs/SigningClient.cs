// Stand-in for the signing client library (namespace Microsoft.VisualStudio.Tools.Build), which no
// registry serves. The signers are a plain stand-in for the signing service: no certificate is
// applied and nothing is sent anywhere.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Microsoft.VisualStudio.Tools.Build
{
    /// <summary>
    /// SetConfiguration stores a single SignConfiguration in a static property that both signers
    /// read, so it must be set before either Sign is called. PRSLabSigner labels its reports with
    /// the stored SigningService and TestSigner always with Test, and both hand their records to
    /// the shared Signer loop. The constructors that take service settings keep only the service
    /// and the share name and drop every other argument, and nothing here fills SignRecord's
    /// properties beyond the three constructor values and Result.
    /// </summary>
    public enum SigningService
    {
        Unknown,
        InHouse,
        ESRP,
        PRS
    }

    public enum SigningAuthenticationType
    {
        AzureManagedIdentity,
        ClientCertificate
    }

    public enum SigningServiceType
    {
        Default
    }

    /// <summary>
    /// One file to sign: its path, the path the signed copy goes to and the certificate IDs.
    /// </summary>
    public class SignRecord
    {
        public SignRecord(string fileSpec, string signedFileSpec, string[] certificates)
        {
            FileSpec = fileSpec;
            SignedFileSpec = signedFileSpec;
            Certificates = certificates;
        }

        public string FileSpec { get; set; }
        public string SignedFileSpec { get; set; }
        public string[] Certificates { get; set; }
        public bool Result { get; set; }
        public string JobNumber { get; set; }
        public string TempFilename { get; set; }
        public int StatusResponseCode { get; set; }
        public Guid OperationId { get; set; }
        public string FileName { get; set; }
        public string FileNameForSigning { get; set; }
        public string FileSpecForSigning { get; set; }
    }

    public class SignConfiguration
    {
        public SignConfiguration()
        {
        }

        public SignConfiguration(SigningService signingService)
        {
            SigningService = signingService;
        }

        public SignConfiguration(SigningService signingService, string token, string modulePath, string endpoint,
            string timestampService, string timestampUrl, string shareName)
        {
            SigningService = signingService;
            BinaryShareName = shareName;
        }

        public SignConfiguration(SigningService signingService, string token, string modulePath, string endpoint,
            string keyName, string certName, string tokenName, string tokenPropertiesFile, string timestampService,
            string timestampUrl, string shareName, bool esrpEnabled, string bearerTokenValue)
        {
            SigningService = signingService;
            BinaryShareName = shareName;
        }

        public SigningService SigningService { get; set; }
        public SigningServiceType SigningServiceType { get; set; }
        public SigningAuthenticationType SigningAuthenticationType { get; set; }
        public string RelayServer { get; set; }
        public int RelayPort { get; set; }
        public string[] Approvers { get; set; }
        public int BatchSize { get; set; }
        public int SubmissionTimeoutInMinutes { get; set; }
        public int TotalNumberOfParallelThreads { get; set; }
        public int TestSignThreadCount { get; set; }
        public bool TestSignNoCopy { get; set; }
        public int CopyFileRetryIntervalInMinutes { get; set; }
        public int RetryIntervalInMinutes { get; set; }
        public int PendingJobRetryIntervalInSeconds { get; set; }
        public string BuildManagerServiceUri { get; set; }
        public bool EnableConsoleLogger { get; set; }
        public bool EnableLogTimestamps { get; set; }
        public bool RemoveEmptyLogLines { get; set; }
        public string ESRPClientPath { get; set; }
        public string SourceRoot { get; set; }
        public string ToolsX86Path { get; set; }
        public bool AirstreamBuild { get; set; }
        public string BuildProject { get; set; }
        public string BuildBranch { get; set; }
        public string BuildNumber { get; set; }
        public TraceListener AdditionalLogger { get; set; }
        public string LocalPathToBuildShare { get; set; }
        public string BinaryShareName { get; set; }
        public string ClientAppId { get; set; }
        public string ClientCertThumprint { get; set; }
        public string ClientApiUrlAzure { get; set; }
        public string ClientLogApiUrlAzure { get; set; }
        public int ESRPMinThreadPoolThreads { get; set; }
        public int ESRPMaxDegreeOfParallelism { get; set; }
        public int JobTimeoutInMinutes { get; set; }
        public int OverallTimeoutInHours { get; set; }
        public string VSTSAccount { get; set; }
        public int VSTSBuildId { get; set; }
        public string VSTSProject { get; set; }
    }

    /// <summary>
    /// Holds the configuration the signers read.
    /// </summary>
    public static class SignConfigurationFactory
    {
        internal static SignConfiguration Configuration { get; private set; }

        public static void SetConfiguration(SignConfiguration configuration)
        {
            Configuration = configuration;
        }
    }

    public class TestSigner
    {
        public void Sign(List<SignRecord> records)
        {
            Signer.Sign(records, "Test");
        }
    }

    public class PRSLabSigner
    {
        public void Sign(List<SignRecord> records)
        {
            Signer.Sign(records, SignConfigurationFactory.Configuration.SigningService.ToString());
        }
    }

    static class Signer
    {
        /// <summary>
        /// A record succeeds when its file exists and a certificate ID is given; the file is copied
        /// to SignedFileSpec when that differs, and each record is reported.
        /// </summary>
        internal static void Sign(List<SignRecord> records, string signing)
        {
            var config = SignConfigurationFactory.Configuration;
            foreach (var record in records)
            {
                record.Result = File.Exists(record.FileSpec) && record.Certificates.Any(x => !string.IsNullOrWhiteSpace(x));
                if (record.Result && !string.Equals(record.FileSpec, record.SignedFileSpec, StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(record.FileSpec, record.SignedFileSpec, true);
                }

                var report = $"Signing {record.FileSpec} with certificates {string.Join(", ", record.Certificates)} ({signing}): {(record.Result ? "succeeded" : "failed")}";
                config.AdditionalLogger?.WriteLine(report);
                if (config.EnableConsoleLogger)
                {
                    Console.WriteLine(report);
                }
            }
        }
    }
}
