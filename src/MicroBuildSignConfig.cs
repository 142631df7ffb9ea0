/*
 * Builds a SignConfiguration for the signing library from a signconfig.xml file under a tools
 * root. Initialize must run first to set toolsRoot. Each public getter loads the XML settings once
 * into the static microBuildSignConfig cache. GetSignConfiguration then copies those settings into
 * a new signConfig and applies the caller's overrides for the signing service and the
 * authentication type. The settings stay cached for the process, so a later Initialize with
 * another root changes the derived paths but not the loaded settings.
 */
using Microsoft.VisualStudio.Tools.Build;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace MicroBuild.Signing
{

    public static partial class MicroBuildSignConfiguration
    {
        internal static string toolsRoot { get; set; }
        /// <summary>
        /// This is rebuilt on every GetSignConfiguration call, and the same instance is returned,
        /// so a caller that changes the returned object changes this shared one.
        /// </summary>
        internal static SignConfiguration signConfig { get; set; }
        internal static MicroBuildSignConfigSettings microBuildSignConfig { get; set; }

        public static void Initialize(string toolsRootDir)
        {
            toolsRoot = toolsRootDir;
        }

        public static SignConfiguration GetSignConfiguration()
        {
            return GetSignConfiguration(string.Empty, string.Empty);
        }

        public static SignConfiguration GetSignConfiguration(string esrpSigning, string bearerTokenSigning)
        {
            // Loading has to come first because SetSignConfiguration reads from the cached
            // settings.
            LoadMicroBuildSignConfig();
            SetSignConfiguration(esrpSigning, bearerTokenSigning);
            return signConfig;
        }

        public static IEnumerable<string> GetExtensionList()
        {
            LoadMicroBuildSignConfig();
            // Each semicolon-separated entry gets a leading dot, so "dll;exe" gives ".dll" and
            // ".exe"; an empty entry, as in "dll;;exe", gives a bare ".".
            return microBuildSignConfig.ExtensionList.Split(';').Select(x => "." + x).ToArray();
        }

        public static string[] GetNetworkShareReaders()
        {
            //Returns a list of all the accounts that need read access to a NetworkShare
            return new string[] { @"EXAMPLEDOMAIN\signreaders" };
        }

        private static void SetSignConfiguration(string esrpSigning, string bearerTokenSigning)
        {
            signConfig = new SignConfiguration();
            signConfig.RelayServer = microBuildSignConfig.RelayServer;
            signConfig.RelayPort = microBuildSignConfig.RelayPort;
            // "a;b" becomes two approvers; a null Approvers value throws here.
            signConfig.Approvers = microBuildSignConfig.Approvers.Split(';');
            signConfig.BatchSize = microBuildSignConfig.BatchSize;
            signConfig.SubmissionTimeoutInMinutes = microBuildSignConfig.SubmissionTimeoutInMinutes;
            signConfig.TotalNumberOfParallelThreads = microBuildSignConfig.TotalNumberOfParallelThreads;
            signConfig.TestSignThreadCount = microBuildSignConfig.TestSignThreadCount;
            signConfig.CopyFileRetryIntervalInMinutes = microBuildSignConfig.CopyFileRetryIntervalInMinutes;
            signConfig.RetryIntervalInMinutes = microBuildSignConfig.RetryIntervalInMinutes;
            // Both enum parses ignore case and throw on a value that isn't a member name, so a
            // misspelt value in signconfig.xml fails here rather than later.
            signConfig.SigningService = (SigningService)Enum.Parse(typeof(SigningService), microBuildSignConfig.SigningService, true);
            signConfig.SigningServiceType = (SigningServiceType)Enum.Parse(typeof(SigningServiceType), microBuildSignConfig.SigningServiceType, true);
            signConfig.BuildManagerServiceUri = microBuildSignConfig.BuildManagerServiceUri;
            signConfig.TestSignNoCopy = microBuildSignConfig.TestSignNoCopy;
            signConfig.PendingJobRetryIntervalInSeconds = microBuildSignConfig.PendingJobRetryIntervalInSeconds;
            signConfig.EnableConsoleLogger = false;
            signConfig.EnableLogTimestamps = true;
            signConfig.RemoveEmptyLogLines = true;
            signConfig.ESRPClientPath = Path.Combine(toolsRoot, "ESRPClient");
            bool esrpSigningSet;
            // Only "true" or "false" (any case) override the service from the file. Any other
            // text, including an empty string, keeps the value from signconfig.xml.
            if (!string.IsNullOrWhiteSpace(esrpSigning) && bool.TryParse(esrpSigning, out esrpSigningSet))
            {
                if (esrpSigningSet)
                {
                    signConfig.SigningService = SigningService.ESRP;
                }
                else
                {
                    signConfig.SigningService = SigningService.InHouse;
                }
            }

            // The authentication type is set only for ESRP; with InHouse it keeps the
            // SignConfiguration default. For ESRP, managed identity is the default, and only an
            // explicit "false" switches to client certificate authentication.
            if (signConfig.SigningService == SigningService.ESRP)
            {
                signConfig.SigningAuthenticationType = SigningAuthenticationType.AzureManagedIdentity;
                bool bearerTokenSigningSet;
                if (!string.IsNullOrWhiteSpace(bearerTokenSigning) && bool.TryParse(bearerTokenSigning, out bearerTokenSigningSet))
                {
                    if (!bearerTokenSigningSet)
                    {
                        signConfig.SigningAuthenticationType = SigningAuthenticationType.ClientCertificate;
                    }
                }
            }
            signConfig.SourceRoot = toolsRoot;
            signConfig.ToolsX86Path = Path.Combine(toolsRoot, "tools", "x86");
            signConfig.AirstreamBuild = true;
            signConfig.BuildProject = "MicroBuild";
            // When these environment variables are not defined, the branch and build number fall
            // back to "Desktop" and "Private".
            signConfig.BuildBranch = Environment.GetEnvironmentVariable("BUILD_DEFINITIONNAME") ?? "Desktop";
            signConfig.BuildNumber = Environment.GetEnvironmentVariable("BUILD_BUILDNUMBER") ?? "Private";
            // This captures whatever Logging.LogHelper holds at this moment; a helper assigned
            // later is not seen by this configuration.
            signConfig.AdditionalLogger = Logging.LogHelper;
        }

        private static void LoadMicroBuildSignConfig()
        {
            // Settings are read once per process. A failed load leaves the cache null, so the next
            // call tries again.
            if (microBuildSignConfig == null)
            {
                var xmlSerializer = new XmlSerializer(typeof(MicroBuildSignConfigSettings));
                var path = Path.Combine(toolsRoot, "signconfig.xml");
                try
                {
                    using (var xmlReader = System.Xml.XmlReader.Create(path, new System.Xml.XmlReaderSettings { XmlResolver = null }))
                    {
                        microBuildSignConfig = (MicroBuildSignConfigSettings)xmlSerializer.Deserialize(xmlReader);
                    }
                }
                catch (Exception e)
                {
                    // Any read or parse failure, including a missing file, is wrapped in a message
                    // naming the file, and the original exception stays available as
                    // InnerException.
                    throw new InvalidOperationException("Unable to load settings from signconfig.xml", e);
                }
            }
        }
    }

    /// <summary>
    /// XmlSerializer fills this from signconfig.xml, so property names must match the XML element
    /// names. Missing elements leave the C# defaults: null strings, zero numbers and false.
    /// </summary>
    public class MicroBuildSignConfigSettings
    {
        public string RelayServer { get; set; }
        public int RelayPort { get; set; }
        public string Approvers { get; set; }
        public int BatchSize { get; set; }
        public int SubmissionTimeoutInMinutes { get; set; }
        public int TotalNumberOfParallelThreads { get; set; }
        public int TestSignThreadCount { get; set; }
        public bool TestSignNoCopy { get; set; }
        public int CopyFileRetryIntervalInMinutes { get; set; }
        public int RetryIntervalInMinutes { get; set; }
        public string SigningService { get; set; }
        public string BuildManagerServiceUri { get; set; }
        public string ExtensionList { get; set; }
        public string SigningServiceType { get; set; }
        public int PendingJobRetryIntervalInSeconds { get; set; }
    }
}
