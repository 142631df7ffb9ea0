using System;
using System.IO;
using System.Xml;
using Xunit;

namespace MicroBuild.Signing.Tests
{
    public class HelperTests
    {
        [Fact]
        public void LoggingWithoutAnEngineWritesToTheConsole()
        {
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Logging.LogHelper = new LoggingHelper();
                Logging.LogWarning("{0} of {1}", 1, 2);
                Logging.LogHelper.WriteLine("traced");
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Equal("1 of 2" + Environment.NewLine + "traced" + Environment.NewLine, output.ToString());
        }

        [Fact]
        public void StringAndXmlHelpers()
        {
            var document = new XmlDocument();
            document.LoadXml("<Mapping Name=' ' />");
            Assert.Throws<TaskException>(() => document.DocumentElement.GetRequiredAttribute("Name"));

            Assert.False("a".EqualsIgnoreCase(null));
            Assert.True(((string)null).EqualsIgnoreCase(null));
            Assert.True(new[] { null, "A" }.ContainsIgnoreCase("a"));
            Assert.False(new[] { "A" }.ContainsIgnoreCase(null));
        }
    }
}
