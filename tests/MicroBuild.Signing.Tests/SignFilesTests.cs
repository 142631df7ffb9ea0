/*
 * Runs the SignFiles task end to end against the signing stubs and the TestEngine. xUnit builds a
 * new instance for each test, so every test gets its own temporary root, with bin and obj as the
 * two accepted output folders. Run wires the engine and these folders into the task and returns
 * Execute's result together with the logged text. The assertions check what the task logs, and in
 * the Real case also check that the kept share list ends empty.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using Microsoft.Build.Framework;
using Microsoft.Build.Utilities;
using Microsoft.VisualStudio.Tools.Build;
using Xunit;

namespace MicroBuild.Signing.Tests
{
    public class SignFilesTests
    {
        private readonly string root = Directory.CreateTempSubdirectory().FullName;
        private readonly string bin;
        private readonly string obj;

        public SignFilesTests()
        {
            bin = Directory.CreateDirectory(Path.Combine(root, "bin")).FullName;
            obj = Directory.CreateDirectory(Path.Combine(root, "obj")).FullName;
        }

        private string MakeFile(string folder, string name)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, name);
            return path;
        }

        private static ITaskItem Item(string path, string authenticode, string strongName = "")
        {
            return new TaskItem(path, new Dictionary<string, string> { ["Authenticode"] = authenticode, ["StrongName"] = strongName });
        }

        private (bool result, TestEngine engine) Run(string type, params ITaskItem[] files)
        {
            return Run(new SignFiles { Type = type, Files = files });
        }

        /// <summary>
        /// BinariesDirectory and IntermediatesDirectory are set on every run, since files outside
        /// them are rejected.
        /// </summary>
        private (bool result, TestEngine engine) Run(SignFiles task)
        {
            var engine = new TestEngine();
            task.BuildEngine = engine;
            task.BinariesDirectory = bin;
            task.IntermediatesDirectory = obj;
            return (task.Execute(), engine);
        }

        [Fact]
        public void TestSigningReportsEachFileWithItsCertificates()
        {
            var exe = MakeFile(bin, "a.exe");
            var dll = TestEngine.MakeAssembly(obj, "b", ".NETFramework,Version=v4.8");

            // Internal maps to 400. ThirdParty with Standard on a .NET Framework 4.8 assembly
            // gives 401 and then 72.
            var (result, engine) = Run("Test", Item(exe, "Internal"), Item(dll, "ThirdParty", "Standard"));

            Assert.True(result, string.Join("\n", engine.Errors));
            Assert.Contains($"Signing {exe} with certificates 400 (Test): succeeded", engine.Messages);
            Assert.Contains($"Signing {dll} with certificates 401, 72 (Test): succeeded", engine.Messages);
        }

        [Fact]
        public void RealSigningSharesTheCommonParentAndDeletesTheShare()
        {
            var exe = MakeFile(bin, "a.exe");

            // Real signing without ESRP goes to the InHouse service. It first shares root, the
            // common parent of bin and obj, which holds every file.
            var (result, engine) = Run("Real", Item(exe, "400"));

            Assert.True(result, string.Join("\n", engine.Errors));
            var created = engine.Messages.Single(x => x.EndsWith($" at {root} was created successfully."));
            // The message reads "The network share NAME at ROOT was created successfully.", so the
            // word at index 3 is the share name. That name must reappear in the deletion message.
            var shareName = created.Split(' ')[3];
            Assert.Contains($"Signing {exe} with certificates 400 (InHouse): succeeded", engine.Messages);
            Assert.Contains($"The network share {shareName} was deleted successfully.", engine.Messages);
            // Instances is static, and tests run one at a time, so an empty search shows this run
            // removed the share it created.
            using (var searcher = new ManagementObjectSearcher(new WqlObjectQuery("SELECT * FROM Win32_Share")))
            {
                Assert.Empty(searcher.Get());
            }
        }

        [Fact]
        public void EsrpSigningCreatesNoShareAndSettingsPickTheService()
        {
            var exe = MakeFile(bin, "a.exe");

            // With ESRPSigning set to true, signing goes to ESRP and no network share is made.
            var (result, engine) = Run(new SignFiles { Type = "Real", ESRPSigning = "true", Files = new[] { Item(exe, "400") } });

            Assert.True(result, string.Join("\n", engine.Errors));
            Assert.Contains($"Signing {exe} with certificates 400 (ESRP): succeeded", engine.Messages);
            Assert.DoesNotContain(engine.Messages, x => x.Contains("network share"));

            // An empty or "false" first argument picks InHouse. With "true", an empty second
            // argument gives managed identity and "false" gives a client certificate.
            Assert.Equal(SigningService.InHouse, MicroBuildSignConfiguration.GetSignConfiguration("", "").SigningService);
            Assert.Equal(SigningService.InHouse, MicroBuildSignConfiguration.GetSignConfiguration("false", "false").SigningService);
            var esrp = MicroBuildSignConfiguration.GetSignConfiguration("true", "");
            Assert.Equal((SigningService.ESRP, SigningAuthenticationType.AzureManagedIdentity), (esrp.SigningService, esrp.SigningAuthenticationType));
            Assert.Equal(SigningAuthenticationType.ClientCertificate, MicroBuildSignConfiguration.GetSignConfiguration("true", "false").SigningAuthenticationType);
            Assert.Equal(new[] { ".dll", ".exe", ".msi" }, MicroBuildSignConfiguration.GetExtensionList());
        }

        [Fact]
        public void InputErrorsAreReported()
        {
            var exe = MakeFile(bin, "a.exe");
            var outside = MakeFile(root, "c.exe");

            var (result, engine) = Run("Other", Item(exe, "400"));
            Assert.False(result);
            Assert.Contains("The signing type 'Other' is not valid. Valid types are 'Real' and 'Test'.", engine.Errors);

            (result, engine) = Run("Test", Item(outside, "400"));
            Assert.False(result);
            Assert.Contains($"File {outside} is not in one of the expected output locations and cannot be signed.", engine.Errors);

            (result, engine) = Run("Test", Item(exe, "Unknown"));
            Assert.False(result);
            Assert.Contains("Could not find the specified Authenticode cert Unknown", engine.Errors);

            (result, engine) = Run("Test", Item(exe, "400"), Item(exe, "400"));
            Assert.True(result);
            Assert.Contains($"File {exe} is listed more than once in the file list. Duplicate instances are being ignored", engine.Warnings);
            Assert.Single(engine.Messages, x => x.StartsWith("Submitting"));

            (result, engine) = Run("Test", Item(exe, "400", "Standard"));
            Assert.True(result);
            Assert.Contains($"Cannot StrongName sign the file at {exe} because it does not have a public key", engine.Warnings);
        }
    }
}
