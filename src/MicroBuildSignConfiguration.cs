/*
 * Builds the SignConfiguration objects used by the signing task from the values in
 * MicroBuildSigningConfiguration.Configuration: a cached test configuration, a PRS configuration
 * that carries a bearer token, and an ESRP configuration that carries key, certificate and token
 * settings. The PRS and ESRP builders log their settings first. Each then rejects an endpoint that
 * is not an absolute http or https URI by throwing InvalidOperationException before any
 * configuration is created. Both real configurations receive the same ShareName.
 */
using Microsoft.Build.Framework;
using Microsoft.Win32;
using Microsoft.VisualStudio.Tools.Build;
using System;
using System.Management;
using ESRPClient.Msn.MicroBuild.Signing;

namespace MicroBuild.Signing
{
    partial class MicroBuildSignConfiguration
    {
        private const string ShareName = @"MicroBuildSigning";

        /// <summary>
        /// Enables 'test signing' with random certificates
        /// </summary>
        private static SignConfiguration testConfig;

        /// <summary>
        /// Gets a test signing configuration
        /// </summary>
        public static SignConfiguration GetTestConfiguration()
        {
            // The configuration is created on the first call and reused afterwards, so every
            // caller shares one instance and sees any changes made to it.
            if (testConfig == null)
            {
                testConfig = new SignConfiguration(SigningService.Unknown);
            }

            return testConfig;
        }

        private static SignConfiguration GetPrsConfiguration(string bearerToken)
        {
            Logging.LogMessage($"PRS Signing configuration:");
            // The token itself is kept out of the build log.
            Logging.LogMessage("Token  : (hidden)");
            Logging.LogMessage($"Endpoint  : {MicroBuildSigningConfiguration.Configuration.PrsEndpoint}");

            // Only absolute URIs with an http or https scheme pass. A relative path, a file URI or
            // a null endpoint fails either TryCreate or the scheme check and leads to the throw
            // below.
            var IsValid = Uri.TryCreate(MicroBuildSigningConfiguration.Configuration.PrsEndpoint, UriKind.Absolute, out var outUri)
                      && (outUri.Scheme == Uri.UriSchemeHttp || outUri.Scheme == Uri.UriSchemeHttps);

            if (!IsValid)
            {
                throw new InvalidOperationException("The PRS signing endpoint is not a valid URI.");
            }

            // For PRS the bearer token goes in the second constructor argument.
            return new SignConfiguration(
                SigningService.PRS,
                bearerToken,
                MicroBuildSigningConfiguration.Configuration.ModulePath,
                MicroBuildSigningConfiguration.Configuration.PrsEndpoint,
                MicroBuildSigningConfiguration.Configuration.MicroBuildTimestampService,
                MicroBuildSigningConfiguration.Configuration.TimestampUrl,
                ShareName);
        }

        private static SignConfiguration GetESRPConfiguration(string bearerTokenValue)
        {
            // The default is empty so the configuration receives an empty string rather than null
            // when no token is supplied.
            string BearerTokenValue = "";

            Logging.LogMessage($"ESRP Signing configuration:");
            Logging.LogMessage($"Token  : {MicroBuildSigningConfiguration.Configuration.TokenName}");
            Logging.LogMessage($"Key    : {MicroBuildSigningConfiguration.Configuration.KeyName}");
            Logging.LogMessage($"Cert   : {MicroBuildSigningConfiguration.Configuration.CertName}");
            Logging.LogMessage($"TokCfg : {MicroBuildSigningConfiguration.Configuration.TokenPropertiesFile}");


            var IsValid = Uri.TryCreate(MicroBuildSigningConfiguration.Configuration.ESRPEndpoint, UriKind.Absolute, out var outUri)
                        && (outUri.Scheme == Uri.UriSchemeHttp || outUri.Scheme == Uri.UriSchemeHttps);

            if (!IsValid)
            {
                throw new InvalidOperationException("The ESRP signing endpoint is not a valid URI.");
            }

            if (!string.IsNullOrEmpty(bearerTokenValue))
            {
                BearerTokenValue = bearerTokenValue;
            }

            // Unlike PRS, the second argument is null and the bearer token is passed last, after
            // the ESRPEnabled flag.
            return new SignConfiguration(
                SigningService.ESRP,
                null,
                MicroBuildSigningConfiguration.Configuration.ModulePath,
                MicroBuildSigningConfiguration.Configuration.ESRPEndpoint,
                MicroBuildSigningConfiguration.Configuration.KeyName,
                MicroBuildSigningConfiguration.Configuration.CertName,
                MicroBuildSigningConfiguration.Configuration.TokenName,
                MicroBuildSigningConfiguration.Configuration.TokenPropertiesFile,
                MicroBuildSigningConfiguration.Configuration.ESRPTimestampService,
                MicroBuildSigningConfiguration.Configuration.TimestampUrl,
                ShareName,
                MicroBuildSigningConfiguration.Configuration.ESRPEnabled,
                BearerTokenValue);
        }
    }
}
