/*
 * Checks that the server assembly, found through PluginManager's type, carries each VersionNo
 * constant in the matching assembly attribute. The product version is compared as the version
 * string, and the file version is read back from the file's version resource.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

namespace MeltaTra.Server.Tests
{
    public class AssemblyIdentityTests
    {
        [Fact]
        public void ServerAssemblyCarriesVersionNoValues()
        {
            Assembly oAssembly = typeof(PluginManager).Assembly;
            Assert.Equal(VersionNo.Company, oAssembly.GetCustomAttribute<AssemblyCompanyAttribute>().Company);
            Assert.Equal(VersionNo.Product, oAssembly.GetCustomAttribute<AssemblyProductAttribute>().Product);
            Assert.Equal(VersionNo.Copyright, oAssembly.GetCustomAttribute<AssemblyCopyrightAttribute>().Copyright);
            Assert.Equal(VersionNo.ProductVersion, oAssembly.GetName().Version.ToString());
            // Reads the version resource of the file at Location, so the assembly must have been
            // loaded from a file on disk.
            Assert.Equal(VersionNo.FileVersion, FileVersionInfo.GetVersionInfo(oAssembly.Location).FileVersion);
            Assert.Equal(VersionNo.Guid.Server, oAssembly.GetCustomAttribute<GuidAttribute>().Value);
        }
    }
}
