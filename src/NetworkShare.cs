/*
 * Publishes a local folder as a Windows network share through WMI and removes it again. Create
 * names the share after the folder plus a random suffix. It builds a security descriptor whose
 * DACL grants read access to each account from MicroBuildSignConfiguration.GetNetworkShareReaders,
 * then invokes Win32_Share.Create. The share name it returns is what a caller later passes to
 * Delete. Outcomes are reported through Logging, so Logging.LogHelper must be set before use, and
 * names go into both WQL queries through EscapeWql.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;

namespace MicroBuild.Signing
{
    public static class NetworkShare
    {
        //Win32_Share return value

        const uint ShareResultSuccess = 0;
        const uint ShareResultAlreadyExists = 22;

        //Win32_Share Type property values

        const int ShareTypeDiskDrive = 0;

        //Well-known Win32 access rights masks

        const Int32 AccessMaskReadOnly = 1179817;

        //Win32_ACE AceFlags property values

        const int AceFlagsInherit = 3;

        //Win32_ACE AceType property values

        const int AceTypeAccessAllowed = 0;

        /// <summary>
        /// The share name is returned even when creation failed; only the log shows the outcome, so
        /// the return value doesn't tell a caller whether creation succeeded.
        /// </summary>
        public static string Create(string path)
        {
            // Trimming a trailing separator makes GetFileName return the folder's own name, so
            // "D:\out\bin\" gives "bin" and a share name like "bin_x1y2z3a4.b5c".
            path = path.TrimEnd(Path.DirectorySeparatorChar);

            Logging.LogMessage("Attempting to create a network share for {0}", path);

            //Use the path's last element plus arbitrary text for uniqueness.
            //Note that we can't just use the username, becuase if they send two conncurrent builds
            //we'll fail that the share is duplicated
            var shareName = Path.GetFileName(path) + "_" + Path.GetRandomFileName();

            //If the name starts with _ we'll get a failure to create the network share,
            //so make sure that it doesn't start with a _
            if (shareName.StartsWith("_")) shareName = "signing" + shareName;

            // Both WMI objects are disposed when this block ends, which is after InvokeMethod has
            // used the descriptor.
            using (var shareClass = new ManagementClass("Win32_Share"))
            using (var securityDescriptor = CreateSecurityDescriptor(MicroBuildSignConfiguration.GetNetworkShareReaders()))
            {
                // Get an input parameters object for this method
                var inParams = shareClass.GetMethodParameters("Create");

                inParams["Name"] = shareName;
                inParams["Path"] = path;
                inParams["Type"] = ShareTypeDiskDrive;
                inParams["Access"] = securityDescriptor;


                // Execute the method
                var outParams = shareClass.InvokeMethod("Create", inParams, null);
                var result = (UInt32)outParams["ReturnValue"];

                switch (result)
                {
                    case ShareResultSuccess:
                        Logging.LogMessage("The network share {0} at {1} was created successfully.", shareName, path);
                        break;
                    // An existing share with this name is reported as a plain message rather than
                    // a warning, and the name is still returned.
                    case ShareResultAlreadyExists:
                        Logging.LogMessage("The network share {0} at {1} already exists.", shareName, path);
                        break;
                    default:
                        Logging.LogWarning("Could not create network share {0} at location {1}. Error code returned: {2}", shareName, path, result);
                        break;
                }
            }
            return shareName;
        }


        private static ManagementObject CreateSecurityDescriptor(string[] users)
        {
            ManagementObject descriptor = null;
            using (var descriptorClass = new ManagementClass("Win32_SecurityDescriptor"))
            {
                descriptor = descriptorClass.CreateInstance();
            }
            var aceList = new List<ManagementObject>();

            foreach (var u in users)
            {
                var domainAndUser = u.Split(new[] { @"\" }, StringSplitOptions.RemoveEmptyEntries);
                if (domainAndUser.Length == 2)
                {
                    var domain = domainAndUser[0];
                    var user = domainAndUser[1];

                    ManagementObject ace = null;
                    using (var aceClass = new ManagementClass("Win32_ACE"))
                    {
                        ace = aceClass.CreateInstance();
                    }

                    ace.SetPropertyValue("AccessMask", AccessMaskReadOnly);
                    ace.SetPropertyValue("AceFlags", AceFlagsInherit);
                    ace.SetPropertyValue("AceType", AceTypeAccessAllowed);

                    ManagementObject trustee = null;
                    using (var trusteeClass = new ManagementClass("Win32_Trustee"))
                    {
                        trustee = trusteeClass.CreateInstance();
                    }

                    trustee.SetPropertyValue("Domain", domain);
                    trustee.SetPropertyValue("Name", user);

                    //Get the SID
                    using (var searchMgr = new ManagementObjectSearcher(
                        new WqlObjectQuery($"SELECT * FROM Win32_Account WHERE Domain = '{EscapeWql(domain)}' AND Name = '{EscapeWql(user)}'")))
                    {
                        // Only the first matching account's SID is used. If no account matches,
                        // SIDString stays unset and the trustee carries only the domain and name.
                        foreach (ManagementObject acct in searchMgr.Get())
                        {
                            trustee.SetPropertyValue("SIDString", acct["SID"]);
                            break;
                        }
                    }

                    ace.SetPropertyValue("Trustee", trustee);

                    aceList.Add(ace);
                }
                else
                {
                    Logging.LogWarning("The account {0} is not of the form DOMAIN\\user", u);
                }
            }

            // The DACL is assigned once after the loop, so it holds every ACE built above.
            descriptor.SetPropertyValue("DACL", aceList.ToArray());

            return descriptor;
        }

        // Stops the network share with name shareName
        public static void Delete(string shareName)
        {
            // Every share whose name matches is deleted; if none matches, nothing happens apart
            // from this log line.
            Logging.LogMessage("Attempting to delete network share {0}", shareName);

            // Get the network share whose name is shareName
            using (var searchMgr = new ManagementObjectSearcher(new WqlObjectQuery($"SELECT * FROM Win32_Share WHERE Name = '{EscapeWql(shareName)}'")))
            {
                foreach (ManagementObject obj in searchMgr.Get())
                {
                    // Stop the network share
                    var outParams = obj.InvokeMethod("Delete", null, null);

                    var returnValue = (uint)outParams["ReturnValue"];

                    // A failed delete is logged only as a message, not as a warning or error.
                    if (returnValue != ShareResultSuccess)
                    {
                        Logging.LogMessage("The network share {0} could not be deleted. Error code: {1}", shareName, returnValue);
                    }
                    else
                    {
                        Logging.LogMessage("The network share {0} was deleted successfully.", shareName);
                    }
                }
            }
        }

        // Escapes a value for use inside a quoted WQL string literal
        private static string EscapeWql(string value)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added in front
            // of a quote is not doubled again. For example, it's becomes it\'s and DOM\x becomes
            // DOM\\x. A null value passes through as null.
            return value?.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
