/*
 * Exercises the shared helpers. Logging with no build engine goes to the console. Attribute reads
 * reject blank values. The ignore-case string helpers handle null. ZipFolder archives the folder
 * it is called on together with every sibling folder.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;
using Xunit;

namespace MicroBuild.Signing.Tests
{
    public class HelperTests
    {
        [Fact]
        public void LoggingWithoutAnEngineWritesToTheConsole()
        {
            // Console output is captured in a StringWriter and put back in finally, so a failed
            // call cannot leave later tests writing into this buffer.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Logging.LogHelper = new LoggingHelper();
                Logging.LogWarning("{0} of {1}", 1, 2);
                // The braces come out verbatim, so WriteLine does not treat its text as a format
                // string, unlike LogWarning with its arguments.
                Logging.LogHelper.WriteLine("traced {x}");
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal("1 of 2" + Environment.NewLine + "traced {x}" + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void StringAndXmlHelpers()
        {
            var document = new XmlDocument();
            document.LoadXml("<Mapping Name=' ' />");
            // A value of only whitespace counts as missing and throws TaskException.
            Assert.Throws<TaskException>(() => document.DocumentElement.GetRequiredAttribute("Name"));

            // Two nulls compare equal, but a null never equals a string. ContainsIgnoreCase skips
            // null elements and finds nothing when asked for null.
            Assert.False("a".EqualsIgnoreCase(null));
            Assert.True(((string)null).EqualsIgnoreCase(null));
            Assert.True(new[] { null, "A" }.ContainsIgnoreCase("a"));
            Assert.False(new[] { "A" }.ContainsIgnoreCase(null));
        }

        [Fact]
        public void ZipFolderArchivesEachSiblingFolder()
        {
            Logging.LogHelper = new LoggingHelper();
            var parent = Directory.CreateTempSubdirectory().FullName;
            var source = Directory.CreateDirectory(Path.Combine(parent, "bin"));
            File.WriteAllText(Path.Combine(source.FullName, "a.dll"), "a");
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(parent, "obj")).FullName, "b.dll"), "b");
            var destination = Path.Combine(Directory.CreateTempSubdirectory().FullName, "archives");

            // Called on bin, yet obj, its sibling under the same parent, is archived too. Each
            // archive is named after its folder with _original.zip appended.
            source.ZipFolder(destination);

            Assert.Equal(new[] { "bin_original.zip", "obj_original.zip" }, Directory.GetFiles(destination).Select(Path.GetFileName).OrderBy(x => x));
            using (var archive = ZipFile.OpenRead(Path.Combine(destination, "obj_original.zip")))
            {
                // Entry names are relative to the archived folder, so obj's file appears as b.dll.
                Assert.Equal("b.dll", Assert.Single(archive.Entries).FullName);
            }
        }
    }
}
