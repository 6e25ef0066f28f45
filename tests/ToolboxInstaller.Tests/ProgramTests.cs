using System.IO;
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace ToolboxInstaller.Tests
{
    public class ProgramTests : StandInTests
    {
        /// <summary>
        /// The items a successful install is expected to leave in the tab, in this order.
        /// </summary>
        static readonly string[] cComponents = { "Gauge", "Meter" };

        [Fact]
        public void BadArgumentsFailAndAVersionWithoutItsKeyIsSkipped()
        {
            // No arguments, the unknown year 1999, an empty controls path and an unknown fourth
            // argument each give 1. The final call gives 0 even though 16.0 was never set up, so a
            // missing version is skipped rather than failed.
            Assert.Equal(1, Run());
            Assert.Equal(1, Run(Controls, "1999", "19.0"));
            Assert.Equal(1, Run("", "2019", "19.0"));
            Assert.Equal(1, Run(Controls, "2019", "19.0", "bogus"));
            Assert.Equal(0, Run(Controls, "2019", "19.0"));
        }

        [Fact]
        public void InstallsDirectlyIntoTheTabWithADummyProject()
        {
            SetUp("16.0");
            // Temp folder entries before the runs, so that any new entry whose name starts with
            // tmp shows something the runs left behind.
            string[] tempEntries = Directory.GetFileSystemEntries(Path.GetTempPath());
            Assert.Equal(0, Run(Controls, "2019", "19.0"));
            // A stale item planted in the installed tab; the second run must leave exactly Gauge
            // and Meter, so the tab is rebuilt rather than merged.
            Registry.SetValue(cUserKey + @"16.0\Toolbox\TestStand", "Stale", "Old.dll");

            Assert.Equal(0, Run(Controls, "16.0", "19.0"));

            Assert.Equal(cComponents, Tab("16.0"));
            Assert.Equal(1, Flag("16.0"));
            Assert.DoesNotContain(Directory.GetFileSystemEntries(Path.GetTempPath()).Except(tempEntries), entry => Path.GetFileName(entry).StartsWith("tmp"));
        }

        [Fact]
        public void InstallsThroughTheControlsFolder()
        {
            SetUp("10.0");
            Assert.Equal(0, Run(Controls, "2010", "19.0"));
            Registry.SetValue(cUserKey + @"10.0\Toolbox\TestStand", "Stale", "Old.dll");

            Assert.Equal(0, Run(Controls, "2010", "19.0"));

            string controlsFolder = Path.Combine((string)Registry.GetValue(cUserKey + "10.0", "VisualStudioLocation", null), "Controls");
            Assert.Equal(cComponents, Tab("10.0"));
            Assert.Equal(Path.Combine(controlsFolder, "TestStand", ControlsFile), Registry.GetValue(cUserKey + @"10.0\Toolbox\TestStand", "Gauge", null));
            Assert.Empty(Directory.GetFileSystemEntries(controlsFolder));
            Assert.Equal(1, Flag("10.0"));
        }

        [Fact]
        public void Vs2005GetsItsAdminDialogSettingBack()
        {
            SetUp("8.0");
            Assert.Equal(0, Run(Controls, "2005", "19.0"));
            Assert.Equal(cComponents, Tab("8.0"));
            // The setting stays absent when it was absent, and keeps its value of 1 when it was
            // set before the run.
            Assert.Null(Registry.GetValue(cUserKey + "8.0", "ShowWindowsAdminDlg", null));

            Registry.SetValue(cUserKey + "8.0", "ShowWindowsAdminDlg", 1);
            Assert.Equal(0, Run(Controls, "2005", "19.0"));
            Assert.Equal(1, Registry.GetValue(cUserKey + "8.0", "ShowWindowsAdminDlg", null));
        }

        [Fact]
        public void UninstallClearsTheFlagOfEveryProductVersionThatHeldIt()
        {
            SetUp("16.0");
            Assert.Equal(0, Run(Controls, "2019", @"19.0\Foo"));
            // A flag for 16.0 is planted under product version 20.0, and 21.0 gets a key but no
            // flag. Uninstalling sets both held flags to 0 and writes none for 21.0.
            Registry.SetValue(cFlagKey + "20.0", ControlsFile + "16.0", 1);
            Registry.CurrentUser.CreateSubKey(@"Software\National Instruments\TestStand\21.0").Close();

            Assert.Equal(0, Run(Controls, "2019", "20.0", "unregister"));

            Assert.Null(Tab("16.0"));
            Assert.Equal(0, Flag("16.0", @"19.0\Foo"));
            Assert.Equal(0, Flag("16.0", "20.0"));
            Assert.Null(Flag("16.0", "21.0"));
        }

        [Fact]
        public void CheckIfAlreadyInstalledSkipsOnlyAMatchingFlag()
        {
            SetUp("16.0", "10.0");
            // Only 16.0 has a flag under 19.0, so checkIfAlreadyInstalled skips 16.0 but still
            // installs 10.0.
            Registry.SetValue(cFlagKey + "19.0", ControlsFile + "16.0", 1);

            Assert.Equal(0, Run(Controls, "2019", "19.0", "checkIfAlreadyInstalled"));
            Assert.Equal(0, Run(Controls, "2010", "19.0", "checkIfAlreadyInstalled"));

            Assert.Null(Tab("16.0"));
            Assert.Equal(cComponents, Tab("10.0"));
        }

        [Fact]
        public void FailuresAreReportedAndLeaveNoFlag()
        {
            SetUp("16.0", "10.0");
            Assert.Equal(1, Run(NotAnAssembly(), "2019", "19.0"));
            Assert.Null(Registry.GetValue(cFlagKey + "19.0", "NotAnAssembly.dll16.0", null));

            Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\VisualStudio\10.0", true).DeleteValue("VisualStudioLocation");
            Assert.Equal(1, Run(Controls, "2010", "19.0"));
            Assert.Null(Flag("10.0"));
        }

        [Fact]
        public void AllVersionsInstallsIntoEachFoundVersion()
        {
            SetUp("10.0", "15.0", "16.0");

            // 10.0 ends without a tab, so AllVersions reaches only 15.0 and 16.0 here.
            Assert.Equal(0, Run(Controls, "AllVersions", "19.0"));

            Assert.Equal(cComponents, Tab("15.0"));
            Assert.Equal(cComponents, Tab("16.0"));
            Assert.Equal(1, Flag("15.0"));
            Assert.Equal(1, Flag("16.0"));
            Assert.Null(Tab("10.0"));
        }

        [Fact]
        public void AllVersionsUninstallsAndSkipsMatchingFlags()
        {
            SetUp("15.0", "16.0");
            Assert.Equal(0, Run(Controls, "AllVersions", "19.0"));

            Assert.Equal(0, Run(Controls, "AllVersions", "19.0", "unregister"));
            Assert.Null(Tab("15.0"));
            Assert.Null(Tab("16.0"));

            Registry.SetValue(cFlagKey + "19.0", ControlsFile + "16.0", 1);
            Assert.Equal(0, Run(Controls, "AllVersions", "19.0", "checkIfAlreadyInstalled"));
            Assert.Equal(cComponents, Tab("15.0"));
            Assert.Null(Tab("16.0"));
        }

        [Fact]
        public void AllVersionsCountsTheFailedVersions()
        {
            SetUp("15.0", "16.0");
            // Both versions fail to load the file, so the result is 2, one per failed version.
            Assert.Equal(2, Run(NotAnAssembly(), "AllVersions", "19.0"));
        }

        [Fact]
        public void AllVersionsFailsForAProductVersionWithoutMinimum()
        {
            SetUp("16.0");
            // With AllVersions, product version 4.1 gives 1 and installs nothing.
            Assert.Equal(1, Run(Controls, "AllVersions", "4.1"));
            Assert.Null(Tab("16.0"));
        }
    }
}
