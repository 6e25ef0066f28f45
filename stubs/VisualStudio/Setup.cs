// Stand-in for Visual Studio's setup: `mono VisualStudio.exe <version>...` leaves each version
// as an IDE's install does, for ToolboxInstaller and VSIntegrationDotNet to find. It writes the
// per-user key with VisualStudioLocation, the 32-bit machine keys of the version and its DTE
// ProgID, and from 15.0 on the instance that the vswhere stand-in beside it lists. It writes no
// Licenses key.
using System;
using System.IO;
using Microsoft.Win32;

namespace VisualStudio
{
    static class Setup
    {
        static void Main(string[] args)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            string installer = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Microsoft Visual Studio", "Installer");
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                foreach (string version in args)
                {
                    using (RegistryKey userKey = Registry.CurrentUser.CreateSubKey(DTE.cBaseKeyPath + version))
                    {
                        userKey.SetValue("VisualStudioLocation", Path.Combine(home, "Documents", "Visual Studio " + version));
                    }
                    machine.CreateSubKey(DTE.cBaseKeyPath + version).Close();
                    machine.CreateSubKey(@"Software\Classes\VisualStudio.DTE." + version).Close();
                    if (new Version(version).Major >= 15)
                    {
                        // The instance line: installation version, product id, installation path.
                        File.AppendAllText(Path.Combine(installer, "instances.txt"), version + "\tMicrosoft.VisualStudio.Product.Enterprise\t"
                            + Path.Combine(home, "Microsoft Visual Studio", version, "Enterprise") + "\n");
                    }
                }
            }
        }
    }
}
