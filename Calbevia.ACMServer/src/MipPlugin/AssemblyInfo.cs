using System.Reflection;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Permissions;
using Calbevia.ACMServer.MipPlugin;

[assembly: AssemblyTitle(AssemblyInfo.FullDescription)]
[assembly: AssemblyDescription(AssemblyInfo.FullDescription)]
[assembly: AssemblyConfiguration(AssemblyInfo.Configuration)]
[assembly: AssemblyCompany(AssemblyInfo.CompanyName)]
[assembly: AssemblyProduct(AssemblyInfo.ProductName)]
[assembly: AssemblyCopyright(AssemblyInfo.Copyright)]
[assembly: AssemblyTrademark(AssemblyInfo.Trademark)]
[assembly: AssemblyVersion(AssemblyInfo.AssemblyVersion)]
[assembly: AssemblyFileVersion(AssemblyInfo.FileVersion)]

namespace Calbevia.ACMServer.MipPlugin
{
    internal abstract class AssemblyInfo
    {
        internal const string Major = "1"; // DO NOT EDIT DIRECTLY! Edit Version resource.
        internal const string Minor = "0"; // DO NOT EDIT DIRECTLY! Edit Version resource.
        internal const string Build = "0"; // DO NOT EDIT DIRECTLY! Edit Version resource.
        internal const string Revision = "0"; // DO NOT EDIT DIRECTLY! Edit Version resource.
        internal const string BuildDate = ""; // DO NOT EDIT DIRECTLY! Edit Copyright resource.
        internal const string Version = Major + "." + Minor + "." + Build + "." + Revision;
        internal const string FileVersion = Version; // DO NOT EDIT DIRECTLY! Edit Version resource.
        internal const string AssemblyVersion = FileVersion;
        internal const string CompanyName = "MyAccessCtlCompany";
        internal const string Copyright = "© MyAccessCtlCompany. All rights reserved";
        internal const string Trademark = ""; // DO NOT EDIT DIRECTLY! Edit Copyright resource.
        internal const string ProductName = "VideoOS.ACMServer.Plugin integration to XProtect";
        internal const string ProductNameShort = "VideoOS.ACMServer.Plugin";
        internal const string Description = "VideoOS.ACMServer.Plugin";
        internal const string Configuration = "Release";
        internal const string FullDescription = "VideoOS.ACMServer.Plugin";
    }
}
