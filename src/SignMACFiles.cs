/*
 * An MSBuild task that sends a single .zip file, or a whole folder, to be signed with one of the
 * allowed Mac certificate IDs, then writes the signed output back over the input. Execute runs
 * TestInputs, WriteZipFile, InvokeSigner and WriteResults in that order, and skips each later step
 * once any error has been logged. The steps share nothing but the MacSignFolder temp directory and
 * the logged-error state. A SigningType of "test" only validates inputs. Exceptions from any step
 * become task errors, and the temp directory is removed at the end.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.VisualStudio.Tools.Build;

namespace MicroBuild.Signing
{
    public class SignMACFiles : Task
    {
        /// <summary>
        /// SigningCert must equal one of these exactly, with ordinal, case-sensitive comparison; it
        /// also becomes the name of the zip that is sent for signing.
        /// </summary>
        private static readonly string[] ValidMacCertificates = { "8001", "8003"};

        [Required]
        public string SigningTarget
        {
            get;
            set;
        }

        [Required]
        public string SigningCert
        {
            get;
            set;
        }

        [Required]
        public string ToolsRoot
        {
            get;
            set;
        }

        [Required]
        public string SigningType
        {
            get;
            set;
        }

        /// <summary>
        /// A random temp directory that WriteZipFile creates and that InvokeSigner and WriteResults
        /// read from; it stays null when Execute stops before WriteZipFile.
        /// </summary>
        private string MacSignFolder
        {
            get;
            set;
        }

        public override bool Execute()
        {
            try
            {
                // Test procedure's inputs - tests take in account SigningType
                TestInputs();

                // Make anything but real signing a non-op with respect to signing files
                if (!SigningType.EqualsIgnoreCase("real"))
                {
                    // This is reached after validation for "test", and also for an unknown type,
                    // which has already logged an error, so the result reflects only the input
                    // checks.
                    return !Log.HasLoggedErrors;
                }

                // Write .zip file to send to ESRP for signing
                if (!Log.HasLoggedErrors)
                {
                    WriteZipFile();
                }

                // Invoke Microbuild's signing task
                if (!Log.HasLoggedErrors)
                {
                    InvokeSigner();
                }

                // Write results back in the original loaction
                if (!Log.HasLoggedErrors)
                {
                    WriteResults();
                }
            }
            catch (Exception e)
            {
                Log.LogErrorFromException(e);
            }
            finally
            {
                try
                {
                    // When MacSignFolder is still null or can't be removed, the exception is
                    // swallowed so that cleanup can't change the task's result.
                    Directory.Delete(MacSignFolder, true);
                }
                catch
                {
                }
            }

            return (!Log.HasLoggedErrors);
        }

        /// <summary>
        /// Logs every problem it finds instead of stopping at the first. It also rewrites
        /// SigningTarget without a trailing separator, so that Path.GetFileName and the path
        /// replacement in WriteResults see a plain folder path.
        /// </summary>
        private void TestInputs()
        {
            // Make sure environment is valid

            if (!SigningType.EqualsIgnoreCase("test") && !SigningType.EqualsIgnoreCase("real"))
            {
                // Unknown SigningType

                Log.LogError("Unrecognized SigningType '" + SigningType + "'.");
            }

            // Make sure the inputs are valid

            if (!File.Exists(SigningTarget) && !Directory.Exists(SigningTarget))
            {
                // Bogus input

                Log.LogError("Target folder or file '" + SigningTarget + "' is missing.");
            }

            // The extension check is case-sensitive, so "a.ZIP" is rejected.
            if (File.Exists(SigningTarget) && Path.GetExtension(SigningTarget) != ".zip")
            {
                // Expected .zip file

                Log.LogError("Target file '" + SigningTarget + "' must be a .zip file.");
            }

            // Remove trailing file name separator (if any)
            SigningTarget = SigningTarget.TrimEnd(Path.DirectorySeparatorChar);

            if (!ValidMacCertificates.Contains(SigningCert))
            {
                // Unknown certificate

                Log.LogError("Invalid Mac signing certificate '" + SigningCert + "' was informed..");
            }
        }

        /// <summary>
        /// Produces MacSignFolder\&lt;cert&gt;.zip, for example %TEMP%\k3j2h1g0.abc\8001.zip. A
        /// single file is first copied into MacSignFolder\8001\ and that folder's contents are
        /// zipped, so the zip holds the file at its root. A folder target is zipped directly, with
        /// its contents at the zip root and no base directory.
        /// </summary>
        private void WriteZipFile()
        {
            MacSignFolder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

            string macSignCertFolder = Path.Combine(MacSignFolder, SigningCert);

            if (File.Exists(SigningTarget))
            {
                // ESRP gets messy if single files are sent for signing, so stick all files in a directory so we can zip it

                Directory.CreateDirectory(macSignCertFolder);

                var dest = Path.Combine(macSignCertFolder, Path.GetFileName(SigningTarget));
                Log.LogMessage("Copying '" + SigningTarget + "' to '" + dest + "'");
                File.Copy(SigningTarget, dest);
                // The zip is written next to the folder being zipped rather than inside it, so it
                // doesn't include itself.
                ZipFile.CreateFromDirectory(macSignCertFolder, macSignCertFolder + ".zip", CompressionLevel.Optimal, false);
            }

            else
            {
                // If whole folders to sign, make sure to state that in the .zip
                string macSignZip = macSignCertFolder + ".zip";

                Log.LogMessage("Make '" + macSignZip + "' from '" + SigningTarget + "'");
                // Only MacSignFolder is created on this path because no copy is made, and the
                // destination directory must exist before the zip is written.
                Directory.CreateDirectory(MacSignFolder);
                ZipFile.CreateFromDirectory(SigningTarget, macSignZip, CompressionLevel.Optimal, false);
            }
        }

        /// <summary>
        /// Signs the one zip found in MacSignFolder and expects the signed result at
        /// &lt;name&gt;.signed.zip beside it, so 8001.zip yields 8001.signed.zip. The static sign
        /// configuration is rebuilt from ToolsRoot and then set to the ESRP service with
        /// managed-identity authentication, whatever signconfig.xml says.
        /// </summary>
        private void InvokeSigner()
        {
            // Locating input file

            string[] zips = Directory.GetFiles(MacSignFolder, "*.zip");

            // Only the top level is searched, so the copy folder made for a single file adds no
            // entries. With several zips the first is used; with none, an error is logged and
            // zips[0] then throws into Execute's catch.
            if (zips.Length != 1)
            {
                Log.LogError(string.Format("Did not expect {0} .zip files to sign.", zips.Length));
            }

            string fileToSign = zips[0];
            string signedZipFile = Path.ChangeExtension(fileToSign, "signed.zip");

            // Initialize sign record

            var mySignRecord = new SignRecord(fileToSign, signedZipFile, new string[] { SigningCert });
            Log.LogMessage(SignRecordDump(mySignRecord));

            // Initialize configuration
            MicroBuildSignConfiguration.Initialize(ToolsRoot);

            // Empty arguments keep the service choice from signconfig.xml, and the assignments
            // below then override it.
            SignConfiguration config = MicroBuildSignConfiguration.GetSignConfiguration();
            config.EnableConsoleLogger = true;

            config.SigningService = SigningService.ESRP;
            config.ESRPClientPath = Path.Combine(ToolsRoot, "ESRPClient");
            config.SigningAuthenticationType = SigningAuthenticationType.AzureManagedIdentity;

            // The configuration is registered through the factory before signing, because the
            // signer is handed only the records.
            SignConfigurationFactory.SetConfiguration(config);

            Log.LogMessage(ConfigDump(config));

            var records = new System.Collections.Generic.List<SignRecord>() { mySignRecord };

            // Invoke ESRP signing

            var signer = new PRSLabSigner();
            // Success is judged from the Result of the same record object that was passed in the
            // list.
            signer.Sign(records);

            if (!mySignRecord.Result)
            {
                Log.LogError(mySignRecord.FileSpec + " had signing errors");
            }
        }

        /// <summary>
        /// Copies the signed output back over the original input. For a single-file target, only
        /// the entry with that file's name is extracted, overwriting the file. For a folder, every
        /// file from the signed zip is copied to the same relative path under SigningTarget,
        /// overwriting existing files and creating missing subfolders. Files that are not in the
        /// signed zip are left untouched.
        /// </summary>
        private void WriteResults()
        {
            // Read dir for zip file in MicroBuild's format

            string[] zips = Directory.GetFiles(MacSignFolder, "*signed.zip");

            // The "*signed.zip" pattern matches only the signer's output, not the input zip. With
            // no match, an error is logged and zips[0] then throws into Execute's catch.
            if (zips.Length != 1)
            {
                Log.LogError($"Expected only 1 signed.zip file under {MacSignFolder}; found {zips.Length} instead.");
            }

            string zipfile = zips[0];
            
            if (File.Exists(SigningTarget))
            {
                Log.LogMessage("Copy '" + Path.GetFileName(SigningTarget) + "' from '" + zipfile + "' to '" + SigningTarget + "'");
                // A single-file target is replaced by the one signed file inside the signed zip.
                using (var signedZip = ZipFile.OpenRead(zipfile))
                {
                    // GetEntry returns null when the signed zip has no entry with this file name
                    // at its root, and the call on it then throws into Execute's catch.
                    signedZip.GetEntry(Path.GetFileName(SigningTarget)).ExtractToFile(SigningTarget, true);
                }
            }

            else
            {
                // ChangeExtension replaces only the final ".zip", so 8001.signed.zip is extracted
                // into MacSignFolder\8001.signed.signed.
                var signedFolder = Path.Combine(MacSignFolder, Path.ChangeExtension(Path.GetFileName(zipfile), "signed"));
                ZipFile.ExtractToDirectory(zipfile, signedFolder);

                // Pay attention to ESRP's path idiosoncracies, which make the signed file's path differ from given input path.
                foreach (string file in Directory.GetFiles(signedFolder, "*", System.IO.SearchOption.AllDirectories))
                {
                    // String replacement maps each extracted path onto the target, so
                    // <tmp>\8001.signed.signed\sub\a.dylib becomes <SigningTarget>\sub\a.dylib. It
                    // is case-sensitive and depends on the trailing-separator trim done in
                    // TestInputs.
                    string targetFile = file.Replace(signedFolder, SigningTarget);

                    Log.LogMessage("Copy '" + file + "' to '" + targetFile + "'");
                    Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                    File.Copy(file, targetFile, true);
                }
            }
        }

        /// <summary>
        /// Builds a multi-line text of the record's fields; its only use is the build log.
        /// </summary>
        private string SignRecordDump(SignRecord record)
        {
            return "Sign Record: " + "\n" +
                "FileSpec           = " + record.FileSpec + "\n" +
                "SignedFileSpec     = " + record.SignedFileSpec + "\n" +
                $"Certificates       = {record.Certificates}\n" +
                $"Result             = {record.Result}\n" +
                "JobNumber          = " + record.JobNumber + "\n" +
                "TempFilename       = " + record.TempFilename + "\n" +
                $"StatusResponseCode = {record.StatusResponseCode}\n" +
                $"OperationId        = {record.OperationId}\n" +
                "FileName           = " + record.FileName + "\n" +
                "FileNameForSigning = " + record.FileNameForSigning + "\n" +
                "FileSpecForSigning = " + record.FileSpecForSigning;
        }

        /// <summary>
        /// Builds a text listing the configuration values used for this run; its only use is the
        /// build log.
        /// </summary>
        private string ConfigDump(SignConfiguration config)
        {
            return "Sign Configuration: " +
                $"BatchSize                       = {config.BatchSize}\n" +
                "ClientAppId                     = " + config.ClientAppId + "\n" +
                "ClientCertThumprint             = " + config.ClientCertThumprint + "\n" +
                "ClientApiUrlAzure               = " + config.ClientApiUrlAzure + "\n" +
                "ClientLogApiUrlAzure            = " + config.ClientLogApiUrlAzure + "\n" +
                $"CopyFileRetryIntervalInMinutes  = {config.CopyFileRetryIntervalInMinutes}\n" +
                "ESRPClientPath                  = " + config.ESRPClientPath + "\n" +
                $"EnableLogTimestamps             = {config.EnableLogTimestamps}\n" +
                $"EnableConsoleLogger             = {config.EnableConsoleLogger}\n" +
                $"ESRPMinThreadPoolThreads        = {config.ESRPMinThreadPoolThreads}\n" +
                $"ESRPMaxDegreeOfParallelism      = {config.ESRPMaxDegreeOfParallelism}\n" +
                $"JobTimeoutInMinutes             = {config.JobTimeoutInMinutes}\n" +
                $"OverallTimeoutInHours           = {config.OverallTimeoutInHours}\n" +
                $"PendingJobRetryIntervalInSeconds= {config.PendingJobRetryIntervalInSeconds}\n" +
                $"RetryIntervalInMinutes          = {config.RetryIntervalInMinutes}\n" +
                $"RemoveEmptyLogLines             = {config.RemoveEmptyLogLines}\n" +
                $"SubmissionTimeoutInMinutes      = {config.SubmissionTimeoutInMinutes}\n" +
                $"SigningAuthenticationType       = {config.SigningAuthenticationType}\n" +
                "VSTSAccount                     = " + config.VSTSAccount + "\n" +
                $"VSTSBuildId                     = {config.VSTSBuildId}\n" +
                "VSTSProject                     = " + config.VSTSProject + "\n" +
                $"TotalNumberOfParallelThreads    = {config.TotalNumberOfParallelThreads}\n" +
                $"TestSignThreadCount             = {config.TestSignThreadCount}\n" +
                $"TestSignNoCopy                  = {config.TestSignNoCopy}\n";
        }
    }
}
