/*
 * Runs the SignMACFiles task on an app folder, which holds Contents/tool, and on a zip of that
 * folder. ToolsRoot points at the test output directory. Real signing with a valid certificate
 * either copies the signed files back into the folder or rewrites the zip in place. Test signing
 * logs nothing and leaves the zip's bytes unchanged. Bad types, missing targets, non-zip files and
 * unknown certificates are logged as errors.
 */
using System.IO;
using System.IO.Compression;
using Xunit;

namespace MicroBuild.Signing.Tests
{
    public class SignMACFilesTests
    {
        private readonly string root = Directory.CreateTempSubdirectory().FullName;

        private static (bool result, TestEngine engine) Run(string type, string cert, string target)
        {
            var engine = new TestEngine();
            var task = new SignMACFiles { BuildEngine = engine, SigningType = type, SigningCert = cert, SigningTarget = target, ToolsRoot = System.AppContext.BaseDirectory };
            return (task.Execute(), engine);
        }

        private string MakeFolder()
        {
            // The returned path is app, the parent of Contents, so the target holds one file at
            // Contents/tool.
            var folder = Directory.CreateDirectory(Path.Combine(root, "app", "Contents")).Parent.FullName;
            File.WriteAllText(Path.Combine(folder, "Contents", "tool"), "tool");
            return folder;
        }

        [Fact]
        public void RealSigningPutsTheSignedFilesInPlace()
        {
            var folder = MakeFolder();
            var (result, engine) = Run("Real", "8001", folder);
            Assert.True(result, string.Join("\n", engine.Errors));
            // Each signed file is reported as a copy back to its original path inside the folder.
            Assert.Contains(engine.Messages, x => x.StartsWith("Copy '") && x.EndsWith($"' to '{Path.Combine(folder, "Contents", "tool")}'"));

            var zip = Path.Combine(root, "app.zip");
            ZipFile.CreateFromDirectory(folder, zip);
            (result, engine) = Run("Real", "8003", zip);
            Assert.True(result, string.Join("\n", engine.Errors));
            using (var signed = ZipFile.OpenRead(zip))
            {
                Assert.Equal("Contents/tool", Assert.Single(signed.Entries).FullName);
            }
        }

        [Fact]
        public void InputsAreCheckedAndTestSigningChangesNothing()
        {
            var folder = MakeFolder();
            var file = Path.Combine(folder, "Contents", "tool");

            Assert.Contains("Unrecognized SigningType 'Other'.", Run("Other", "8001", folder).engine.Errors);
            Assert.Contains($"Target folder or file '{Path.Combine(root, "none")}' is missing.", Run("Real", "8001", Path.Combine(root, "none")).engine.Errors);
            Assert.Contains($"Target file '{file}' must be a .zip file.", Run("Real", "8001", file).engine.Errors);
            // 9999 is not one of the accepted certificates, so the task fails before any signing.
            var (result, engine) = Run("Real", "9999", folder);
            Assert.False(result);
            Assert.Contains("Invalid Mac signing certificate '9999' was informed..", engine.Errors);

            var zip = Path.Combine(root, "app.zip");
            ZipFile.CreateFromDirectory(folder, zip);
            var before = File.ReadAllBytes(zip);
            (result, engine) = Run("Test", "8001", zip);
            Assert.True(result);
            Assert.Empty(engine.Messages);
            Assert.Equal(before, File.ReadAllBytes(zip));
        }
    }
}
