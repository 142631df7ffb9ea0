/*
 * MSBuild task that signs the files listed in Files with either the real signer or the test
 * signer, as chosen by Type. Execute routes logging to this task and loads certificate mappings
 * from the XML beside the task assembly. It then validates every file into a SignRecord list
 * before it loads the sign configuration and submits the list. For real signing with a service
 * other than ESRP, a network share over the common parent of the binaries and intermediates
 * directories is created before signing and removed afterwards. The task succeeds only when no
 * errors were logged, and each record's Result after signing drives the final success count and
 * error report.
 */
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.VisualStudio.Tools.Build;

namespace MicroBuild.Signing
{
    public class SignFiles : Task
    {
        private enum SignType
        {
            None = 0,
            Real = 1,
            Test = 2
        }

        [Required]
        public ITaskItem[] Files { get; set; }

        [Required]
        public string Type { get; set; }

        [Required]
        public string BinariesDirectory { get; set; }

        [Required]
        public string IntermediatesDirectory { get; set; }

        public string ESRPSigning { get; set; }

        public string UseBearerToken { get; set; }

        /// <summary>
        /// The directory to share across
        /// </summary>
        private string NetworkShareDirectory { get; set; }

        /// <summary>
        /// ValidateAndParseInputs fills this list with one record per distinct full path; the list
        /// is handed to the signer and then read back for each Result.
        /// </summary>
        private List<SignRecord> signRecords = new List<SignRecord>();


        public SignFiles()
        {
            ESRPSigning = string.Empty;
            UseBearerToken = string.Empty;
        }

        public override bool Execute()
        {
            // This is set before anything else so that later Logging calls in this run go through
            // this task's build engine and log.
            Logging.LogHelper = new LoggingHelper(this.BuildEngine, this.Log);

            string assemblyDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            CertificateMapper.Initialize(Path.Combine(assemblyDir, "CertificateMappings.xml"));
            // An invalid Type only logs an error here. Execution continues with SignType.None, so
            // validation still runs but neither signing branch is taken.
            SignType signType = GetSignType();

            // A validation failure skips configuration and signing entirely, so a single bad file
            // means nothing is signed.
            if (ValidateAndParseInputs())
            {
                MicroBuildSignConfiguration.Initialize(assemblyDir);
                var config = MicroBuildSignConfiguration.GetSignConfiguration(ESRPSigning, UseBearerToken);
                Microsoft.VisualStudio.Tools.Build.SignConfigurationFactory.SetConfiguration(config);

                foreach (var record in signRecords)
                {
                    Logging.LogMessage("Submitting {0} for {1} signing", record.FileSpec, signType);
                }

                if (signType == SignType.Real)
                {
                    if (config.SigningService != SigningService.ESRP)
                    {
                        // ESRP configurations need no share. For any other service a share is set
                        // up before signing, and the finally block removes it even when signing
                        // throws.
                        SetupNetworkShare(config);
                    }

                    try
                    {
                        PRSLabSigner signer = new PRSLabSigner();
                        signer.Sign(signRecords);
                    }
                    finally
                    {
                        if (config.SigningService != SigningService.ESRP)
                        {
                            DeleteNetworkShare(config);
                        }
                    }
                }
                else if (signType == SignType.Test)
                {
                    try
                    {
                        TestSigner signer = new TestSigner();
                        signer.Sign(signRecords);
                    }
                    catch (Exception ex)
                    {
                        // Test signing failures are logged as errors rather than rethrown, so the
                        // summary below still runs.
                        Logging.LogError("Error testing signing: {0}", ex);
                    }
                }

                Logging.LogMessage("Signing job complete. {0} files signed successfully.", signRecords.Where(x => x.Result).Count());

                // Records whose Result is still false after signing are reported together in one
                // error that lists their paths.
                var failedSignRecords = signRecords.Where(x => x.Result == false);
                if (failedSignRecords.Any())
                {
                    Logging.LogError("{0} files had signing errors. {1}", failedSignRecords.Count(), string.Join(", ", failedSignRecords.Select(x => x.FileSpec)));
                }
            }

            return !Log.HasLoggedErrors;
        }

        /// <summary>
        /// Validates the task parameters and parses them into the fileList
        /// </summary>
        private bool ValidateAndParseInputs()
        {
            bool result = true;

            var binariesPath = Path.GetFullPath(BinariesDirectory);
            var intermediatesPath = Path.GetFullPath(IntermediatesDirectory);
            // This is the nearest shared ancestor of the two directories; GetCommonDirectory shows
            // how a path that contains the other is handled.
            NetworkShareDirectory = GetCommonDirectory(binariesPath, intermediatesPath);
            if (string.IsNullOrWhiteSpace(NetworkShareDirectory))
            {
                Logging.LogError("The binaries directory {0} and intermediates directory {1} must have a common parent directory", binariesPath, intermediatesPath);
                result = false;
            }

            foreach (var item in Files)
            {
                var filename = Path.GetFullPath(item.ItemSpec);

                // This is a prefix test on full paths that ends at a separator, so a sibling such as
                // "binX" does not pass when the binaries path is "bin".
                if (!filename.StartsWith(binariesPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) && !filename.StartsWith(intermediatesPath.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                {
                    Logging.LogError("File {0} is not in one of the expected output locations and cannot be signed.", filename);
                    result = false;
                }

                // Certificates come from the item's Authenticode and StrongName metadata and are
                // resolved by CertificateMapper.
                var authenticode = item.GetMetadata("Authenticode");
                var strongName = item.GetMetadata("StrongName");
                var certs = CertificateMapper.GetCertificates(authenticode, strongName, filename);
                if (!certs.Any())
                {
                    Logging.LogError("File {0} does not have any valid certificates attached to it", filename);
                    result = false;
                }

                // Errors for a duplicate file are logged again before this check, but only the
                // first occurrence gets a record. The path comparison ignores case.
                if (signRecords.Any(x => x.FileSpec.Equals(filename, StringComparison.OrdinalIgnoreCase)))
                {
                    Logging.LogWarning("File {0} is listed more than once in the file list. Duplicate instances are being ignored", filename);
                    continue;
                }

                signRecords.Add(new SignRecord(filename, filename, certs));
            }

            // An empty list is logged as a warning, yet it still makes validation return false, so
            // nothing is signed.
            if (!signRecords.Any())
            {
                Logging.LogWarning("Signing was invoked without any valid files to sign");
                result = false;
            }
            return result;
        }

        private SignType GetSignType()
        {
            SignType signType = SignType.None;
            // Type is parsed case-insensitively, so real and TEST are accepted. Blank text, an
            // explicit None and any unparsable value are rejected.
            if (string.IsNullOrWhiteSpace(Type) || !Enum.TryParse(Type, true, out signType) || signType == SignType.None)
            {
                Logging.LogError("The signing type '{0}' is not valid. Valid types are 'Real' and 'Test'.", Type);
            }

            return signType;
        }

        private string GetCommonDirectory(string firstPath, string secondPath)
        {
            string[] firstParents = GetParentDirectories(firstPath).ToArray();
            string[] secondParents = GetParentDirectories(secondPath).ToArray();

            // Ancestors of the first path are tried from nearest outward, so the first match is
            // the closest common one. Example: C:\b\bin and C:\b\obj give C:\b. C:\b and C:\b\obj
            // give C:\, because a path is compared only with the other path's parents, never with
            // the other path itself. Paths on different drives return null.
            foreach (var first in firstParents)
            {
                foreach (var second in secondParents)
                {
                    if (first.EqualsIgnoreCase(second))
                    {
                        return first;
                    }
                }
            }

            return null;
        }

        private IEnumerable<string> GetParentDirectories(string path)
        {
            // Yields the parent, then the grandparent, and so on up to the root; a root path
            // yields nothing because its parent is null.
            var parentInfo = Directory.GetParent(path);
            while (parentInfo != null)
            {
                yield return parentInfo.FullName;
                parentInfo = Directory.GetParent(parentInfo.FullName);
            }
        }

        private void SetupNetworkShare(SignConfiguration config)
        {
            config.LocalPathToBuildShare = NetworkShareDirectory;
            // BinaryShareName holds what NetworkShare.Create returns, and DeleteNetworkShare later
            // passes it back, so deletion only has a share name after this method has run.
            config.BinaryShareName = NetworkShare.Create(NetworkShareDirectory);
        }

        private static void DeleteNetworkShare(SignConfiguration config)
        {
            NetworkShare.Delete(config.BinaryShareName);
        }
    }
}
