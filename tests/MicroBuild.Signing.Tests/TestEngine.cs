/*
 * Stands in for MSBuild's build engine and splits the task's log into errors, warnings and
 * messages. Tests check those lists by exact text or by prefix. MakeAssembly writes a real
 * assembly file whose TargetFrameworkAttribute and public key the signing code reads. That gives
 * the certificate mapping a framework to choose by, and gives strong-name requests a key to find.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Versioning;
using Microsoft.Build.Framework;
using Xunit;

// The tasks share static state (the log helper, the loaded mappings and settings).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MicroBuild.Signing.Tests
{
    /// <summary>
    /// Plays MSBuild's part for a task: collects what it logs.
    /// </summary>
    class TestEngine : IBuildEngine
    {
        public List<string> Errors { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();
        public List<string> Messages { get; } = new List<string>();

        /// <summary>
        /// ContinueOnError is false, so an error the task logs counts as a failure.
        /// </summary>
        public bool ContinueOnError => false;
        public int LineNumberOfTaskNode => 0;
        public int ColumnNumberOfTaskNode => 0;
        public string ProjectFileOfTaskNode => "test.proj";

        public void LogErrorEvent(BuildErrorEventArgs e) => Errors.Add(e.Message);
        public void LogWarningEvent(BuildWarningEventArgs e) => Warnings.Add(e.Message);
        public void LogMessageEvent(BuildMessageEventArgs e) => Messages.Add(e.Message);
        /// <summary>
        /// Custom events go into Messages along with ordinary messages.
        /// </summary>
        public void LogCustomEvent(CustomBuildEventArgs e) => Messages.Add(e.Message);

        public bool BuildProjectFile(string projectFileName, string[] targetNames, IDictionary globalProperties, IDictionary targetOutputs)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Writes an assembly that targets the given framework, with the ECMA public key (token
        /// b77a5c561934e089).
        /// </summary>
        public static string MakeAssembly(string folder, string name, string framework)
        {
            var assemblyName = new AssemblyName(name);
            // Setting a public key gives the assembly a key, unlike the plain-text files, which
            // have none.
            assemblyName.SetPublicKey(new byte[] { 0, 0, 0, 0, 0, 0, 0, 0, 4, 0, 0, 0, 0, 0, 0, 0 });
            // The builder is based on the running core library and is saved to disk. The emitted
            // module holds no types, only the framework attribute.
            var builder = new PersistedAssemblyBuilder(assemblyName, typeof(object).Assembly);
            builder.DefineDynamicModule(name);
            builder.SetCustomAttribute(new CustomAttributeBuilder(typeof(TargetFrameworkAttribute).GetConstructor(new[] { typeof(string) }), new object[] { framework }));
            var path = Path.Combine(folder, name + ".dll");
            builder.Save(path);
            return path;
        }
    }
}
