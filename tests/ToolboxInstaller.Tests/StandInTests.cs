using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using NationalInstruments.Internal.VSCodeGeneration;
using Xunit;

// The registry is one per test process, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ToolboxInstaller.Tests
{
    /// <summary>
    /// The two components of the control assembly that the tests install, which is this one.
    /// </summary>
    public class Gauge : Component { }
    public class Meter : Component { }

    /// <summary>
    /// Runs against the stand-ins of the run layout, which the tests run from, with the registry in
    /// the temp HOME that the run settings give the test host. Every test starts with it empty.
    /// </summary>
    public abstract class StandInTests
    {
        protected const string cFlagKey = @"HKEY_CURRENT_USER\Software\National Instruments\TestStand\";
        protected const string cUserKey = @"HKEY_CURRENT_USER\Software\Microsoft\VisualStudio\";
        protected static readonly string Controls = typeof(Gauge).Assembly.Location;
        protected static readonly string ControlsFile = Path.GetFileName(Controls);
        protected static readonly string Instances = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Microsoft Visual Studio", "Installer", "instances.txt");

        protected StandInTests()
        {
            Assert.EndsWith("ToolboxInstaller.Tests", Environment.GetEnvironmentVariable("HOME"));
            DeleteTree(Registry.CurrentUser, "Software");
            DeleteTree(MachineKey(), "Software");
            // Mono hands out its cached key for a path with a trailing backslash even once the key is
            // deleted, so the flag key that the program opens that way stays, empty.
            Registry.CurrentUser.CreateSubKey(@"Software\National Instruments\TestStand").Close();
            File.Delete(Instances);
        }

        /// <summary>
        /// Deletes a key from the leaves up: Mono's registry forgets only the key that it deletes, and
        /// would go on handing out the cached subkeys of a tree deleted whole.
        /// </summary>
        static void DeleteTree(RegistryKey parent, string name)
        {
            using (RegistryKey key = parent.OpenSubKey(name, true))
            {
                if (key == null)
                {
                    return;
                }
                foreach (string subKey in key.GetSubKeyNames())
                {
                    DeleteTree(key, subKey);
                }
            }
            parent.DeleteSubKey(name);
        }

        protected static RegistryKey MachineKey()
        {
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
        }

        /// <summary>
        /// Runs ToolboxInstaller.exe's Main.
        /// </summary>
        protected static int Run(params string[] args)
        {
            return (int)typeof(VSIntegrationDotNet).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        /// <summary>
        /// Sets the IDE versions up as `mono VisualStudio.exe version...` does.
        /// </summary>
        protected static void SetUp(params string[] versions)
        {
            Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VisualStudio.exe")).EntryPoint.Invoke(null, new object[] { versions });
        }

        /// <summary>
        /// The items of the TestStand tab of a version's toolbox, besides Pointer; null without the tab.
        /// </summary>
        protected static string[] Tab(string version)
        {
            using (RegistryKey tab = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\VisualStudio\" + version + @"\Toolbox\TestStand"))
            {
                return tab?.GetValueNames().Where(name => name != "").OrderBy(name => name).ToArray();
            }
        }

        /// <summary>
        /// A .dll file that is no assembly.
        /// </summary>
        protected static string NotAnAssembly()
        {
            string path = Path.Combine(Path.GetTempPath(), "NotAnAssembly.dll");
            File.WriteAllText(path, "not an assembly");
            return path;
        }

        protected static object Flag(string version, string keyName = "19.0")
        {
            return Registry.GetValue(cFlagKey + keyName, ControlsFile + version, null);
        }
    }
}
