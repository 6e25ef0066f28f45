using System;
using System.IO;
using NationalInstruments.Internal.VSCodeGeneration;
using Xunit;

namespace ToolboxInstaller.Tests
{
    public class VSIntegrationDotNetTests : StandInTests
    {
        static readonly Version cVersion16 = new Version("16.0");

        [Fact]
        public void AVersionNeedsBothVsWhereAndItsProgId()
        {
            SetUp("15.0", "16.0");
            // Keeping only the first line of instances.txt drops 16.0 from the installer list, so
            // 16.0 is no longer reported even though its setup remains.
            File.WriteAllLines(Instances, new[] { File.ReadAllLines(Instances)[0] });
            Assert.Equal(new[] { "15.0" }, VSIntegrationDotNet.GetAllInstalledAndSupportedVSNetDTEVersions(VSIntegrationDotNet.VSOperations.ToolboxControls, true, "19.0"));

            SetUp("16.0");
            // 16.0 is set up again, and then only its DTE ProgId is removed from the 32-bit
            // machine registry; 16.0 still drops out.
            MachineKey().DeleteSubKeyTree(@"Software\Classes\VisualStudio.DTE.16.0");
            Assert.Equal(new[] { "15.0" }, VSIntegrationDotNet.GetAllInstalledAndSupportedVSNetDTEVersions(VSIntegrationDotNet.VSOperations.ToolboxControls, true, "19.0"));
        }

        [Fact]
        public void VsWhereQueriesPreferEnterprise()
        {
            // Each line holds a version, a product id and an install path, separated by tabs.
            File.WriteAllLines(Instances, new[]
            {
                "16.0\tMicrosoft.VisualStudio.Product.Professional\t/vs/16/Professional",
                "16.0\tMicrosoft.VisualStudio.Product.Enterprise\t/vs/16/Enterprise",
                "15.0\tMicrosoft.VisualStudio.Product.Professional\t/vs/15/Professional",
            });
            VSIntegrationDotNet.VsProduct all = VSIntegrationDotNet.VsProduct.VS_AllSupportedProducts;

            // Enterprise wins over Professional even though it is listed second.
            Assert.Equal("/vs/16/Enterprise", VSIntegrationDotNet.GetVsInstallationPath_VsWhere(cVersion16, all));
            // The plural query keeps every match for the version, in file order.
            Assert.Equal(new[] { "/vs/16/Professional", "/vs/16/Enterprise" }, VSIntegrationDotNet.GetVsInstallationPaths_VsWhere(cVersion16, all));
            Assert.Equal(Path.Combine("/vs/15/Professional", @"Common7\IDE\PublicAssemblies"), VSIntegrationDotNet.GetPublicAssembliesPath_VsWhere(new Version("15.0"), all));
            Assert.True(VSIntegrationDotNet.IsVsVersionInstalled_VsWhere(cVersion16, VSIntegrationDotNet.VsProduct.VS_Professional));
            // 14.0 has no line, so it counts as not installed.
            Assert.False(VSIntegrationDotNet.IsVsVersionInstalled_VsWhere(new Version("14.0"), all));
        }
    }
}
