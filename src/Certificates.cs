/*
 * Resolves certificate names, taken from an XML mapping file, into certificate IDs for signing.
 * CertificateMapper.Initialize deserializes the file into the static Mappings, and ParseCert
 * searches that by certificate type and case-insensitive name, so Initialize must run before any
 * non-numeric name is resolved. GetCertificates handles one file: it resolves the Authenticode
 * name, then reads the file's public key token and the Is45Assembly result for the strong-name
 * lookup. It turns lookup failures into log entries instead of exceptions. Certificate.GetCertId
 * picks the final ID from a matched entry, preferring a nested key entry and then a V45 value
 * where one is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;

namespace MicroBuild.Signing
{
    public class Certificate
    {
        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public string Cert { get; set; }

        [XmlAttribute]
        public string V45 { get; set; }

        [XmlArray("Keys"), XmlArrayItem("Key")]
        public Certificate[] Keys { get; set; }

        /// <summary>
        /// Lookup order is a Keys entry whose Name matches key, then this entry's own V45 (only
        /// when isV45), then Cert. For example, with isV45=true and key "abc" matching a Keys entry
        /// whose V45 is empty and whose Cert is "10", the result is "10". Once a key entry matches,
        /// its Cert is returned as is and this entry's own values are not consulted.
        /// InvalidOperationException is thrown when no non-blank value is found.
        /// </summary>
        public string GetCertId(bool isV45 = false, string key = null)
        {
            if (!string.IsNullOrEmpty(key) && Keys != null && Keys.Any())
            {
                // A key entry with a null Name never matches, since EqualsIgnoreCase accepts nulls.
                var matchedKey = Keys.FirstOrDefault(x => x.Name.EqualsIgnoreCase(key));
                if (matchedKey != null)
                {
                    if (isV45 && !string.IsNullOrWhiteSpace(matchedKey.V45))
                    {
                        return matchedKey.V45;
                    }

                    return matchedKey.Cert;
                }
            }

            if (isV45 && !string.IsNullOrWhiteSpace(V45))
            {
                return V45;
            }

            if (!string.IsNullOrWhiteSpace(Cert))
            {
                return Cert;
            }

            throw new InvalidOperationException();
        }
    }

    public class CertificateMappings
    {
        public Certificate[] Authenticode { get; set; }
        public Certificate[] StrongName { get; set; }
    }

    public static partial class CertificateMapper
    {
        internal static CertificateMappings Mappings
        {
            get;
            set;
        }

        public static void Initialize(string path)
        {
            XmlSerializer xs = new XmlSerializer(typeof(CertificateMappings));

            // Setting XmlResolver to null keeps the reader from resolving external entities or DTD
            // references while it loads the mapping file.
            using (var reader = System.Xml.XmlReader.Create(path, new System.Xml.XmlReaderSettings { XmlResolver = null }))
            {
                Mappings = (CertificateMappings)xs.Deserialize(reader);
            }
        }

        /// <summary>
        /// Takes names of the certs and translates them into the cert IDs;
        /// a name of 'none' is skipped.
        /// </summary>
        public static string[] GetCertificates(string authenticode, string strongname, string fileLocation)
        {
            List<string> collection = new List<string>();
            
            // A blank name or "none" in any case skips Authenticode. A lookup failure here is
            // logged as an error, and the strong-name step still runs.
            if (!string.IsNullOrWhiteSpace(authenticode) && !authenticode.EqualsIgnoreCase("none"))
            {
                try
                {
                    collection.Add(ParseCert(CertType.Authenticode, authenticode));
                }
                catch (ArgumentException ex)
                {
                    Logging.LogError("{0}", ex.Message);
                }
            }
            if (!string.IsNullOrWhiteSpace(strongname) && !strongname.EqualsIgnoreCase("none"))
            {
                try
                {
                    string publicKey = GetPublicKey(fileLocation);

                    // GetPublicKey returns null both for a file that can't be loaded as an
                    // assembly and for one without a token, so both cases end in the warning below
                    // rather than an error.
                    if (publicKey == null)
                    {
                        // The assembly does not have a public key, return an error
                        throw new InvalidOperationException($"Cannot StrongName sign the file at {fileLocation} because it does not have a public key");
                    }

                    bool isV45 = Is45Assembly(fileLocation);

                    collection.Add(ParseCert(CertType.StrongName, strongname, publicKey, isV45));
                }
                catch (ArgumentException ex)
                {
                    Logging.LogError("{0}", ex.Message);
                }
                catch (InvalidOperationException ex)
                {
                    Logging.LogWarning("{0}", ex.Message);
                }
            }

            // Distinct drops a repeat when both names resolve to the same ID, so ["400","400"]
            // becomes ["400"]; the Authenticode ID stays first.
            return collection.Distinct().ToArray();
        }

        internal static string ParseCert(CertType type, string name, string publicKey = null, bool isV45 = false)
        {
            // If it's a number, then it's treated as an actual cert ID
            // Numeric names pass straight through, so "400" is used as the ID without consulting
            // the mappings.
            if (Int32.TryParse(name, out _))
            {
                return name;
            }

            // Mappings must already be set by Initialize when this line runs.
            var certs = (type == CertType.Authenticode ? Mappings.Authenticode : Mappings.StrongName);

            try
            {
                // Single requires exactly one case-insensitive match. No match, several matches, a
                // missing list, or GetCertId finding no ID all land in the catch below and come
                // out as ArgumentException.
                var cert = certs.Single(x => x.Name.EqualsIgnoreCase(name));
                if (type == CertType.StrongName)
                {
                    // Only the entry named "publickey" is keyed by the assembly's token, which
                    // selects a nested Keys entry for that token.
                    if (name.EqualsIgnoreCase("publickey"))
                    {
                        return cert.GetCertId(isV45, publicKey);
                    }

                    return cert.GetCertId(isV45);
                }

                return cert.GetCertId();
            }
            catch
            {
                throw new ArgumentException($"Could not find the specified {type} cert {name}");
            }
        }

        internal static string GetPublicKey(string source)
        {
            try
            {
                var assemblyName = AssemblyName.GetAssemblyName(source);

                // The token's bytes become lowercase two-digit hex, so bytes 0x0A and 0xFF give
                // "0aff"; a zero-length token yields "" and therefore null.
                var pk = assemblyName.GetPublicKeyToken();

                String assemblyKey = "";

                for (int i = 0; i < pk.GetLength(0); i++)
                {
                    assemblyKey += string.Format("{0:x2}", pk[i]);
                }

                assemblyKey = assemblyKey.Trim();

                if (!string.IsNullOrWhiteSpace(assemblyKey))
                {
                    return assemblyKey;
                }
                return null;
            }
            catch (BadImageFormatException)
            {
                return null;
            }
        }
    }
}
