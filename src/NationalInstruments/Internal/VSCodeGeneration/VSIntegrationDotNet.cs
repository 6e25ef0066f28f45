using EnvDTE;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using Microsoft.VisualBasic;
using Process = System.Diagnostics.Process;

namespace NationalInstruments.Internal.VSCodeGeneration
{
    /// <summary>
    /// Finds IDE installs through the 32-bit machine registry and vswhere, and maps product
    /// versions to minimum IDE versions.
    /// </summary>
    public class VSIntegrationDotNet
    {
        public const String cVisualStudioDTEProgIDBase = "VisualStudio.DTE.";

        public const String cVisualStudioBaseKeyPath = @"Software\Microsoft\VisualStudio\";
        public const String cVisualStudioDocumentsPathValueName = "VisualStudioLocation";

        public const String cShowDialogRegKeyValue = "ShowWindowsAdminDlg";
        public const String cVisualStudioVersion_2003 = "7.1";
        public const String cVisualStudioVersion_2005 = "8.0";
        public const String cVisualStudioVersion_2008 = "9.0";
        public const String cVisualStudioVersion_2010 = "10.0";
        public const String cVisualStudioVersion_2012 = "11.0";
        public const String cVisualStudioVersion_2013 = "12.0";
        public const String cVisualStudioVersion_2015 = "14.0";
        public const String cVisualStudioVersion_2017 = "15.0";
        public const String cVisualStudioVersion_2019 = "16.0";

        public enum VsProduct : uint
        {
            VS_ProductNotSpecified = 0b000,
            VS_Professional = 0b001,
            VS_Enterprise = 0b010,
            VS_AllSupportedProducts = 0b011
        }


        const string VsWhere_Property_installationPath = "installationPath";

        /// <summary>
        /// Constants for the V subdirectory in the registry
        /// Looks like they decided to abandon V numbers after 10.0:
        /// https://stackoverflow.com/a/36705326
        /// </summary>
        private const String cProgIdsRegKey = @"Software\Classes\";
        /// <summary>
        /// https://docs.microsoft.com/en-gb/visualstudio/install/tools-for-managing-visual-studio-instances?view=vs-2019#use-the-vswhereexe-tool
        /// </summary>
        /// <returns></returns>
        public static String VsWhere_Path()
        {
            // Will always be 32bit due to x86 in path
            string programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            string vswhere = System.IO.Path.Combine(programFilesX86, @"Microsoft Visual Studio\Installer\vswhere.exe");
            if (!System.IO.File.Exists(vswhere))
            {
                // Also checks the possibility of not even having programFilesX86 set, which would make it a relative path
                vswhere = @"";
            }

            return vswhere;
        }

        public static String VsWhere_NoLogoArg()
        {
            return " -nologo";
        }

        /// <summary>
        /// Builds a half-open range to the next major version. For example, 15.0 gives " -version
        /// [15.0,16.0)".
        /// </summary>
        public static String VsWhere_VersionArg(System.Version version)
        {
            var max = new System.Version(version.Major + 1, version.Minor);
            return " -version [" + version.ToString() + "," + max.ToString() + ")";
        }

        public static String VsWhere_PropertyArg(String property)
        {
            return " -property " + property;
        }

        /// <summary>
        /// Adds one " Microsoft.VisualStudio.Product.X" token for each flag that is set.
        /// VS_ProductNotSpecified adds no -products filter at all.
        /// </summary>
        public static String VsWhere_ProductsArg(VsProduct products)
        {
            String args = "";

            if (products != VsProduct.VS_ProductNotSpecified)
            {
                args = " -products";
                String prefix = " Microsoft.VisualStudio.Product.";
                if ((products & VsProduct.VS_Professional) != 0)
                {
                    products = products & ~VsProduct.VS_Professional;
                    args += prefix;
                    args += "Professional";
                }
                if ((products & VsProduct.VS_Enterprise) != 0)
                {
                    products = products & ~VsProduct.VS_Enterprise;
                    args += prefix;
                    args += "Enterprise";
                }
            }

            return args;
        }

        /// <summary>
        /// Gets values for a given VS property, excluding non-matching versions/editions
        /// https://docs.microsoft.com/en-gb/visualstudio/install/tools-for-managing-visual-studio-instances?view=vs-2019#instances-command
        /// </summary>
        /// The property to filter on.Defaults to installationPath if no argument is provided.
        /// <returns></returns>
        public static List<string> GetVsPropertyValues_VsWhere(System.Version pVersion, VsProduct products, String property)
        {
            List<string> propertyPaths = new List<string>();

            string vswhere = VsWhere_Path();

            if (vswhere.Length > 0)
            {
                String args = "";
                args += VsWhere_NoLogoArg();

                if (pVersion != null)
                {
                    args += VsWhere_VersionArg(pVersion);
                }

                args += VsWhere_ProductsArg(products);

                args += VsWhere_PropertyArg(property);

                Process prc = new Process();
                prc.StartInfo.CreateNoWindow = true;
                prc.StartInfo.UseShellExecute = false;
                prc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                prc.StartInfo.RedirectStandardOutput = true;
                prc.StartInfo.FileName = vswhere;
                prc.StartInfo.Arguments = args;

                prc.Start();
                while (!prc.StandardOutput.EndOfStream)
                {
                    propertyPaths.Add(prc.StandardOutput.ReadLine());
                }
                prc.WaitForExit();
                prc.Dispose();
            }

            return propertyPaths;
        }

        public static String GetVsProperty_VsWhere(System.Version version, VsProduct product, String property)
        {
            List<String> paths;
            // With all products requested, Enterprise paths are preferred, and Professional is
            // used only when no Enterprise install matches.
            if (product == VsProduct.VS_AllSupportedProducts)
            {
                paths = GetVsPropertyValues_VsWhere(version, VsProduct.VS_Enterprise, property);
                if (paths.Count == 0)
                {
                    paths = GetVsPropertyValues_VsWhere(version, VsProduct.VS_Professional, property);
                }
            }
            else
            {
                paths = GetVsPropertyValues_VsWhere(version, product, property);
            }

            //We want just the first one
            if (paths.Count > 0)
            {
                return paths[0];
            }
            else
            {
                return "";
            }
        }

        public static String GetVsInstallationPath_VsWhere(System.Version version, VsProduct product)
        {
            return GetVsProperty_VsWhere(version, product, VsWhere_Property_installationPath);
        }

        public static List<string> GetVsInstallationPaths_VsWhere(System.Version version, VsProduct products)
        {
            return GetVsPropertyValues_VsWhere(version, products, VsWhere_Property_installationPath);
        }

        public static Boolean IsVsVersionInstalled_VsWhere(System.Version version, VsProduct products)
        {
            return GetVsInstallationPaths_VsWhere(version, products).Count > 0;
        }

        public static String GetPublicAssembliesPath_VsWhere(System.Version version, VsProduct product)
        {
            String path = GetVsInstallationPath_VsWhere(version, product);
            if (path.Length > 0)
            {
                path = System.IO.Path.Combine(path, @"Common7\IDE\PublicAssemblies");
            }

            return path;
        }

        // Check if a specific VisualStudio.DTE progID is installed
        // (e.g. "VisualStudio.DTE.14.0").
        public static bool IsSpecificVSDteInstalled(string progId)
        {
            bool isInstalled = false;

            // Always check the 32bit VS reg keys
            // Sometimes the produce ends up in the 64bit keys. Just move that and then uninstall it and it should show the correct keys.
            using (RegistryKey localMachineRegistry = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                bool isProgIdInstalled = false;
                using (RegistryKey progIDKey = localMachineRegistry.OpenSubKey(cProgIdsRegKey + progId))
                {
                    isProgIdInstalled = (progIDKey != null);
                }
                if (isProgIdInstalled)
                {
                    // Strips "VisualStudio.DTE.", so "VisualStudio.DTE.14.0" gives "14.0". Any
                    // other prefix would give a wrong or unparsable version.
                    string dteVersion = progId.Substring(cVisualStudioDTEProgIDBase.Length);
                    var dteVersionNumber = new System.Version(dteVersion);
                    //VS1017 has changed the entire registry structure, so we can't search for the license key on that.
                    if (dteVersionNumber.CompareTo(new System.Version(cVisualStudioVersion_2017)) < 0)
                    {
                        // First testing for (V)ersion keys.
                        string vsLicensesKey = cVisualStudioBaseKeyPath + dteVersion + @"\Licenses";
                        using (RegistryKey licensesKeyVersion = localMachineRegistry.OpenSubKey(vsLicensesKey))
                        {
                            if (licensesKeyVersion != null)
                            {
                                string[] subkeyNames = licensesKeyVersion.GetSubKeyNames();
                                isInstalled = (subkeyNames != null && subkeyNames.Length > 0);
                            }
                        }
                    }
                    else
                    {
                        isInstalled = IsVsVersionInstalled_VsWhere(dteVersionNumber, VsProduct.VS_AllSupportedProducts);
                    }
                }
            }

            return isInstalled;
        }

        // Convert a list of VS versions to ProgIDs.
        public static void ConvertVersionsToProgIDs(List<string> vsVersions)
        {
            // Perform the conversion in place in the list.
            for (int i = 0; i < vsVersions.Count; i++)
            {
                vsVersions[i] = vsVersions[i].Insert(0, cVisualStudioDTEProgIDBase);
            }
        }

        // Convert a single VS version to a ProgID
        public static string ConvertVersionToProgID(string vsVersion)
        {
            return vsVersion.Insert(0, cVisualStudioDTEProgIDBase);
        }

        public enum VSOperations
        {
            IncludePaths,           // from ide include directories
            ToolboxControls,        // .NET controls for TS ui messages
            CreateOrEditCode,       // ComEventSinks and TypeCheckers
            Debug                   // debugging (ts types equal .net debug symbols)
        }

        // Compute a list of installed VS versions (as defined by VS DTE ProgIDs) that are also supported by TestStand.
        public static List<string> GetAllInstalledAndSupportedVSNetDTEVersions(VSOperations operation, bool isForManagedCode, string tsVersion)
        {
            // This code assumes that no one should be using VisualStudio.DTE.6.0 or VisualStudio.DTE.5.0,
            // and so we should not treat them as valid VS.NET’s anymore
            List<string> detectedVsVersions = new List<string>();

            // Go through all entries in HKLM\SOFTWARE\Microsoft\VisualStudio, and check
            // if any of them correspond to a valid VS.NET version installed on the system.
            using (RegistryKey visualStudioSubkey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(cVisualStudioBaseKeyPath))
            {
                if (visualStudioSubkey == null)
                {
                    return detectedVsVersions;
                }

                string[] visualStudioSupportedVersions = visualStudioSubkey.GetSubKeyNames();
                string minVsVersion = GetMinSupportedVSVersion(operation, isForManagedCode, tsVersion);
                System.Version min = new System.Version(minVsVersion);
                foreach (string vsVersion in visualStudioSupportedVersions)
                {
                    System.Version version = null;
                    try
                    {
                        // Subkey names that are not numeric versions are skipped.
                        version = new System.Version(vsVersion);
                    }
                    catch (System.FormatException )
                    {
                        continue;
                    }
                    catch (System.ArgumentException )
                    {
						continue;
                    }
					
                    // Include this version only if it is >= min version and has not already been included
                    if (!detectedVsVersions.Contains(vsVersion) && version.CompareTo(min) >= 0)
                    {
                        if (IsSpecificVSDteInstalled(cVisualStudioDTEProgIDBase + vsVersion))
                        {
                            detectedVsVersions.Add(vsVersion);
                        }
                    }
                } // Next registered version of Visual Studio
            } // Done opening VisualStudio key in the registry.

            // Sort detected VS versions to make sure they'll be installed oldest to newest.
            detectedVsVersions.Sort(CompareVersionStrings);
            return detectedVsVersions;
        } // Done obtaining list of detected VS.NET versions.

        private static int CompareVersionStrings(string v1, string v2)
        {
            System.Version v1Version = new System.Version(v1);
            System.Version v2Version = new System.Version(v2);
            return v1Version.CompareTo(v2Version);
        }

        private class VsMinVersionInfo
        {
            public readonly string mMinSupportedVSVersion;
            public readonly string mMinSupportedVSVersionForDebuggingManagedCode;
            public readonly string mMinSupportedVSVersionForIncludePaths;

            /// <summary>
            /// Uses one minimum for all operations.
            /// </summary>
            public VsMinVersionInfo(string minVsVersion) : this(minVsVersion, minVsVersion, minVsVersion)
            { }

            public VsMinVersionInfo(string minVsVersion, string minVsVersionForDebuggingManagedCode, string minVsVersionForIncludePaths)
            {
                mMinSupportedVSVersion = minVsVersion;
                mMinSupportedVSVersionForDebuggingManagedCode = minVsVersionForDebuggingManagedCode;
                mMinSupportedVSVersionForIncludePaths = minVsVersionForIncludePaths;
            }

            /// <summary>
            /// The include-paths minimum applies only to IncludePaths, and the managed-debug
            /// minimum only to Debug with managed code. Every other case uses the general minimum.
            /// </summary>
            public string GetMinSupportedVersion(VSOperations operation, bool isForManagedCode)
            {
                string minVS = mMinSupportedVSVersion;
                if (operation == VSOperations.IncludePaths)
                {
                    minVS = mMinSupportedVSVersionForIncludePaths;
                }

                if (operation == VSOperations.Debug && isForManagedCode)
                {
                    minVS = mMinSupportedVSVersionForDebuggingManagedCode;
                }

                return minVS;
            }
        }

        private class VersionComparerDescending : IComparer<string>
        {
            public int Compare(string lhs, string rhs)
            {
                return VSIntegrationDotNet.CompareVersionStrings(rhs, lhs);
            }
        }

        private static string GetMinSupportedVSVersion(VSOperations operation, bool isForManagedCode, string tsVersion)
        {
            // Maps the product version to a minimum IDE version by taking the first entry, in
            // descending key order, whose key is at or below the product version.
            string minVS = "";

            // Initialize the VS min supported info to be valid for VS > TS 2017
            // 4.1 is no longer supported and so falls back to this case (the default which is equivalent to 4.2).
            // VS was disabled in VS2018 and TS65 b/c of NET 3.5 issue
            var vsMinSupportedVersionInfo = new VsMinVersionInfo(cVisualStudioVersion_2015);

            // An empty product version uses the newest minimum, 14.0.
            if (String.IsNullOrEmpty(tsVersion))
            {
                // For AI3, use the value that's up-to-date with the latest VS and TS versions (obviously)
                minVS = vsMinSupportedVersionInfo.GetMinSupportedVersion(operation, isForManagedCode);
            }
            else
            {
                // The array needs to be sorted from highest TS version supported to lowest
                var vSMinSupportedVersionInfoMapList = new SortedList<string, VsMinVersionInfo>(new VersionComparerDescending())
                {
                    { "21.0", vsMinSupportedVersionInfo },
                    
                    // There will be AI7.x patch updates for VS2013 and TS2015, hence 2 keys for this version
                    { "20.0", new VsMinVersionInfo(cVisualStudioVersion_2013) },	// TestStand 2015
                    { "19.0", new VsMinVersionInfo(cVisualStudioVersion_2013) },	// TestStand 2013
                    { "17.0", new VsMinVersionInfo(cVisualStudioVersion_2012) },	// TestStand 2012
                    { "16.0", new VsMinVersionInfo(cVisualStudioVersion_2010) },	// TestStand 2018
                };

                // For key 15.0, a 64-bit process uses 10.0 as the minimum everywhere. A 32-bit
                // process allows 9.0 except for managed debugging.
                if (System.Environment.Is64BitProcess)
                {
                    vSMinSupportedVersionInfoMapList.Add("15.0", new VsMinVersionInfo(cVisualStudioVersion_2010));	// TestStand 2016
                }
                else
                {
                    vSMinSupportedVersionInfoMapList.Add("15.0", new VsMinVersionInfo(cVisualStudioVersion_2008, cVisualStudioVersion_2010, cVisualStudioVersion_2008));	// TestStand 2016
                }
                vSMinSupportedVersionInfoMapList.Add("5.0", new VsMinVersionInfo(cVisualStudioVersion_2005, cVisualStudioVersion_2010, cVisualStudioVersion_2005));	// TestStand 2013 SP1 and all TS2012 versions
                vSMinSupportedVersionInfoMapList.Add("4.2", new VsMinVersionInfo(cVisualStudioVersion_2005, cVisualStudioVersion_2005, cVisualStudioVersion_2003)); // TestStand 2010 and all TS4.1 versions

                foreach (KeyValuePair<string, VsMinVersionInfo> pair in vSMinSupportedVersionInfoMapList)
                {
                    // For example, with the key order 21.0, 20.0, 19.0, 17.0, 16.0, 15.0, 5.0,
                    // 4.2, product version "19.5" matches the "19.0" key and gets 12.0. Any
                    // version below 4.2 matches nothing and returns "", which makes the caller's
                    // Version parse throw.
                    if (CompareVersionStrings(tsVersion, pair.Key) >= 0)
                    {
						minVS = pair.Value.GetMinSupportedVersion(operation, isForManagedCode);
						break;
                    }
					else if (String.IsNullOrEmpty(tsVersion))
                    {
                        throw new ArgumentOutOfRangeException();
                    }

                }
            }

            return minVS;
        }

        /// <summary>
        /// Creates the DTE for a ProgID through the late-bound CreateObject.
        /// </summary>
        public static _DTE CreateDTE(string dteVersion)
        {
            // Avoids using RuntimeBinder by using Microsoft.VisualBasic.Interaction
            return (_DTE)Interaction.CreateObject(dteVersion);
        }
    }
    // End IntegrationDotNet
}
