using Microsoft.Build.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.VisualStudio.Tools.Build;
using System.IO;
using Microsoft.Build.Utilities;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using System.Runtime.Versioning;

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
    /// CertificateMappings.xml beside the task assembly has all of the mappings performed by this task
    /// </summary>
    static partial class CertificateMapper
    {
        /// <summary>
        /// True when the assembly's TargetFrameworkAttribute names .NET Framework 4.5 or later.
        /// </summary>
        internal static bool Is45Assembly(string fileLocation)
        {
            using (var peReader = new PEReader(File.OpenRead(fileLocation)))
            {
                var reader = peReader.GetMetadataReader();
                foreach (var handle in reader.GetAssemblyDefinition().GetCustomAttributes())
                {
                    var attribute = reader.GetCustomAttribute(handle);
                    if (attribute.Constructor.Kind != HandleKind.MemberReference)
                    {
                        continue;
                    }

                    var constructor = reader.GetMemberReference((MemberReferenceHandle)attribute.Constructor);
                    if (constructor.Parent.Kind != HandleKind.TypeReference ||
                        reader.GetString(reader.GetTypeReference((TypeReferenceHandle)constructor.Parent).Name) != nameof(TargetFrameworkAttribute))
                    {
                        continue;
                    }

                    // The value blob is a two-byte prolog followed by the framework name.
                    var value = reader.GetBlobReader(attribute.Value);
                    value.ReadUInt16();
                    var framework = new FrameworkName(value.ReadSerializedString());
                    return framework.Identifier == ".NETFramework" && framework.Version >= new Version(4, 5);
                }
            }

            return false;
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

            if (other.StrongName.EqualsIgnoreCase(StrongName) && !String.IsNullOrEmpty(other.StrongName))
            {
                return true;
            }

            if (other.Authenticode.EqualsIgnoreCase(Authenticode) && !String.IsNullOrEmpty(other.Authenticode))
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
