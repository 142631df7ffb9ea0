/*
 * Small helpers shared by the signing task: case-insensitive ordinal string matching, a
 * required-attribute read for the certificate mapping XML that turns a missing value into a
 * TaskException, and a routine that zips the sibling directories of a folder into an archive
 * folder. The zip routine logs each step through Logging and reports its own failures only as
 * warnings, so callers get no exception from the archiving loop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace MicroBuild.Signing
{
    public static class StringExtensions
    {
        public static bool EqualsIgnoreCase(this string first, string second)
        {
            // Ordinal comparison ignoring case keeps culture out of the match; string.Compare
            // treats two nulls as equal and a null as unequal to any non-null string, so this
            // never throws on null arguments.
            return string.Compare(first, second, StringComparison.OrdinalIgnoreCase) == 0;
        }

        public static bool ContainsIgnoreCase(this IEnumerable<string> strings, string str)
        {
            // Because EqualsIgnoreCase is an extension method, null elements in the sequence do
            // not throw; an empty sequence yields false.
            return strings.Any((s) => s.EqualsIgnoreCase(str));
        }
    }

    public static class XmlElementExtensions
    {
        public static string GetRequiredAttribute(this System.Xml.XmlElement el, string attribute)
        {
            var value = el.GetAttribute(attribute);
            // XmlElement.GetAttribute returns an empty string for an absent attribute, so missing,
            // empty and whitespace-only values are all rejected, with the document's BaseURI and
            // the element name in the message.
            if (string.IsNullOrWhiteSpace(value))
            {
                throw new TaskException(string.Format("Certificate mapping file {0} failed to specify a '{1}' attribute for element <{2}>.", el.OwnerDocument.BaseURI, attribute, el.Name));
            }
            return value;
        }
    }

    public static class ZipExtensions
    {
        /// <summary>
        /// The default suffix gives archive names such as bin_original.zip.
        /// </summary>
        public static void ZipFolder(this DirectoryInfo source, string destinationArchiveFolder) => ZipFolder(source, destinationArchiveFolder, "original");

        /// <summary>
        /// Zip folder into selected zip file.
        /// </summary>
        /// <param name="source">Source folder which will be archived.</param>
        /// <param name="destinationArchiveFolder">Folder in which archived folder will be stored.</param>
        /// <param name="archiveName">Name of archive file.</param>
        public static void ZipFolder(this DirectoryInfo source, string destinationArchiveFolder, string archiveName)
        {
            CompressionLevel compressionLevel = CompressionLevel.Optimal;
            Logging.LogMessage($"ZipFolder: Source : {source}");
            Logging.LogMessage($"ZipFolder: destinationArchiveFolder {destinationArchiveFolder}");
            // The source's siblings are archived, meaning every subdirectory of its parent with
            // the source among them, not just the source itself.
            var sources = source.Parent.GetDirectories();
            var oldContent = source.Parent.GetDirectories().Where(x => x.Name != destinationArchiveFolder).Select(d => d.FullName).ToList();
            string previousFolders = sources.Count()>0 ? string.Join(", ", oldContent) : "";
            // The destination is left out by comparing each directory's Name with
            // destinationArchiveFolder, and only when the parent holds more than one directory.
            // With a single directory, that directory is zipped even if its name matches. Example:
            // the parent holds a and out, and destinationArchiveFolder is out, so sources becomes
            // just a, giving a_original.zip.
            if (sources.Length > 1)
            {
                Logging.LogMessage($"ZipFolder: already have some archives files : {previousFolders}");
                sources = sources.Where(x => x.Name != destinationArchiveFolder).ToArray();
            }
            if(sources.Length < 1)
            {
                Logging.LogMessage($"ZipFolder: There is no any archive folder.");
                return;
            }
            // A relative destinationArchiveFolder resolves against the process's current
            // directory, not against the source's parent.
            var destinationArchiveDir = new DirectoryInfo(destinationArchiveFolder);
            if (!destinationArchiveDir.Exists)
            {
                Logging.LogMessage($"ZipFolder: Creating new folder: {destinationArchiveFolder}...");
                destinationArchiveDir.Create();
                Logging.LogMessage($"ZipFolder: Folder is created : {destinationArchiveFolder}.");
            }
                // One try covers the whole loop, so the first failure stops the remaining
                // directories and is only logged as a warning.
                try
                {
                    foreach (var sourceDir in sources)
                    {
                        Logging.LogMessage($"ZipFolder: Trying to zip with directory. FullName={sourceDir.FullName}, Name={sourceDir.Name}, {destinationArchiveDir.FullName}, {destinationArchiveDir.Name}");

                        string destinationFile = Path.Combine(destinationArchiveDir.FullName, $"{sourceDir.Name}_{archiveName}.zip");
                        // An existing archive is deleted first because ZipFile.CreateFromDirectory
                        // fails when the destination file already exists.
                        if (File.Exists(destinationFile))
                        {
                            Logging.LogMessage($"ZipFolder: Deleting existing archive {destinationFile}.");
                            File.Delete(destinationFile);
                            Logging.LogMessage($"ZipFolder: Archive {destinationFile} is deleted.");
                        }
                        Logging.LogMessage($"ZipFolder: Creating archive {destinationFile}...");
                        ZipFile.CreateFromDirectory(sourceDir.FullName, destinationFile, compressionLevel, includeBaseDirectory: false);
                        Logging.LogMessage($"ZipFolder: Archive {destinationFile} is created.");
                    }
                }
                catch(Exception ex)
                {
                    Logging.LogWarning($"ZipFolder: Exception: {ex.Message}");
                }
            
        }
    }
}
