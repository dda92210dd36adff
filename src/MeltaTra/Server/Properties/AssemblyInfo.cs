using System.Reflection;
using System.Runtime.InteropServices;

[assembly: AssemblyCompany(VersionNo.Company)]
[assembly: AssemblyProduct(VersionNo.Product)]
[assembly: AssemblyCopyright(VersionNo.Copyright)]
[assembly: AssemblyVersion(VersionNo.ProductVersion)]
[assembly: AssemblyFileVersion(VersionNo.FileVersion)]
[assembly: Guid(VersionNo.Guid.Server)]
