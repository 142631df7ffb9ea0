using Microsoft.Build.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.VisualStudio.Tools.Build;
using System.IO;
using Microsoft.Build.Utilities;

namespace MicroBuild.Signing
{
    /// <summary>
    /// The two certificate kinds a file item can request through metadata.
    /// </summary>
    public enum CertType
    {
        Authenticode,
        StrongName
    }

    /// <summary>
    /// CertificateMapper is given the name of a certificate and returns the corresponding file(s) that correspond to that certificate.
    /// 
    /// CertMappings.xml in this directory has all of the mappings performed by this task
    /// </summary>
    static class CertificateMapper
    {
        /// <summary>
        /// Static and filled by Initialize, so loading twice in one process causes every mapping to
        /// count as a duplicate.
        /// </summary>
        private static IDictionary<CertKey, IList<string>> certMappings = new Dictionary<CertKey, IList<string>>();
        
        public static void Initialize(string configPath)
        {
            Logging.LogMessage($"Mapping File: {configPath}");

            var doc = new XmlDocument();
            doc.Load(configPath);
            // Every Mapping element must carry both attributes. A blank attribute throws instead
            // of being skipped.
            foreach (XmlNode mapping in doc.SelectNodes("//Mappings/Mapping"))
            {
                var element = mapping as XmlElement;
                var authenticode = element.GetRequiredAttribute("Authenticode");
                var strongName = element.GetRequiredAttribute("StrongName");

                var cert = new CertKey(authenticode, strongName);
                
                // Because of CertKey's equality, a clash on either the Authenticode name or the
                // StrongName name alone counts as a duplicate.
                if (certMappings.ContainsKey(cert))
                {
                    Logging.LogMessage($"Authenticode: '{authenticode}'; String Name: '{strongName}'");

                    throw new TaskException(string.Format("Certificate mapping file {0} specified multiple records for Authenticode='{1}' StrongName='{2}'.", doc.BaseURI, authenticode, strongName));
                }

                var files = new List<string>();
                foreach (XmlNode file in element.SelectNodes("File"))
                {
                    files.Add((file as XmlElement).GetRequiredAttribute("Name"));
                }

                certMappings.Add(cert, files);
            }
        }

        /// <summary>
        /// Returns the certificate names whose mapped file suffixes match the file's path. Empty
        /// metadata matches nothing. The HashSet removes repeated names.
        /// </summary>
        public static string[] GetCertificates(string authenticode, string strongName, string filename)
        {
            var matchingCerts = new HashSet<string>();

            foreach (var cert in certMappings)
            {
                if (!string.IsNullOrEmpty(authenticode) && String.Equals(cert.Key.Authenticode, authenticode, StringComparison.OrdinalIgnoreCase))
                {
                    // Suffix match ignoring case, so "Foo.dll" also matches "MyFoo.dll".
                    if (cert.Value.Any(file => filename.EndsWith(file, StringComparison.OrdinalIgnoreCase)))
                    {
                        matchingCerts.Add(cert.Key.Authenticode);
                    }
                }

                if (!string.IsNullOrEmpty(strongName) && String.Equals(cert.Key.StrongName, strongName, StringComparison.OrdinalIgnoreCase))
                {
                    if (cert.Value.Any(file => filename.EndsWith(file, StringComparison.OrdinalIgnoreCase)))
                    {
                        matchingCerts.Add(cert.Key.StrongName);
                    }
                }
            }

            return matchingCerts.ToArray();
        }
    }

    class CertKey
    {
        public string Authenticode { get; private set; }
        public string StrongName { get; private set; }

        public CertKey(string authenticode, string strongName)
        {
            this.Authenticode = authenticode;
            this.StrongName = strongName;
        }

        /// <summary>
        /// Two certificates are equal if they have any property that is the same in both certificates. This is because either one type of signing
        /// or the other may be requested, as no certificate requires both
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as CertKey;

            if (other.StrongName.EqualsIgnoreCase(StrongName) && (!String.IsNullOrEmpty(other.StrongName) || !String.IsNullOrEmpty(other.StrongName)))
            {
                return true;
            }

            if (other.Authenticode.EqualsIgnoreCase(Authenticode) && (!String.IsNullOrEmpty(other.Authenticode) || !String.IsNullOrEmpty(other.Authenticode)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Because the StrongName and Authenticode certificates are maintained separately, the hash code is always the same regardless of the contents of the
        /// certificate names.
        /// </summary>
        public override int GetHashCode()
        {
            // A constant hash sends every key to one bucket, which equality on either field
            // requires. Lookups therefore scan all entries.
            return 0;
        }
    }
}
