/*
 * Tests the XProtect install lookups and PE bitness detection against real machine state. Each
 * test writes values under HKEY_LOCAL_MACHINE and files into a temporary folder, then checks what
 * XProtectInfo, ServiceProcessHelpers and OsInfo derive from them. xUnit creates a new instance
 * per test and calls Dispose after it, so every test starts with its own folder, and the shared
 * registry keys are removed again. Writing to HKLM needs rights to do so, and the keys are fixed
 * names, so two runs on one machine would interfere.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

using Calbevia.DotNet.OS;
using Calbevia.DotNet.ServiceProcess;
using Calbevia.DotNet.XProtect;
using Microsoft.Win32;

using Xunit;

namespace Calbevia.DotNet.Tests
{
    public class XProtectInfoTests : IDisposable
    {
        private const string EVENT_SERVER_KEY = @"SOFTWARE\Calbevia\XProtect Event Server";
        private const string SERVICES_KEY = @"SYSTEM\CurrentControlSet\Services\";
        private const string SERVICE_NAME = "CalbeviaTestEventServer";

        /// <summary>
        /// A new GUID per instance gives each test its own folder; "N" formats it without hyphens.
        /// </summary>
        private readonly string m_strDir = Path.Combine(Path.GetTempPath(), "calbevia-test-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Deletes every key a test may have written. throwOnMissingSubKey is false, so a test that
        /// never created one of the keys still cleans up without an error; the folder is only
        /// deleted if a test created it.
        /// </summary>
        public void Dispose()
        {
            Registry.LocalMachine.DeleteSubKeyTree(EVENT_SERVER_KEY, false);
            Registry.LocalMachine.DeleteSubKeyTree(SERVICES_KEY + SERVICE_NAME, false);
            Registry.LocalMachine.DeleteSubKeyTree(SERVICES_KEY + "VideoOS.ACMServer", false);
            if (Directory.Exists(m_strDir))
            {
                Directory.Delete(m_strDir, true);
            }
        }

        /// <summary>
        /// Stores ImagePath as REG_EXPAND_SZ, so a %VAR% inside it stays unexpanded in the registry
        /// for the reader to expand. CreateSubKey also opens a key that already exists, which lets
        /// a test overwrite ImagePath.
        /// </summary>
        private static void SetImagePath(string strServiceName, string strImagePath)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(SERVICES_KEY + strServiceName))
            {
                key.SetValue("ImagePath", strImagePath, RegistryValueKind.ExpandString);
            }
        }

        /// <summary>
        /// Lays out an Event Server install in the temp folder and the registry, then checks each
        /// value derived from it.
        /// </summary>
        [Fact]
        public void XProtectInfo_ReadsTheInstallFromTheRegistry()
        {
            // An install whose access control assembly has version 13.0 (2019 R1 is 13.1, 2016 R3 is 10.2).
            var strServerDir = Path.Combine(m_strDir, "Event Server");
            Directory.CreateDirectory(strServerDir);
            // The copy gets the file name the version checks read, so its assembly version drives
            // the three LessThan answers below.
            File.Copy(typeof(Newtonsoft.Json.JsonConvert).Assembly.Location, Path.Combine(strServerDir, "VideoOS.Platform.AccessControl.dll"));
            using (var key = Registry.LocalMachine.CreateSubKey(EVENT_SERVER_KEY))
            {
                key.SetValue("ServiceName", SERVICE_NAME);
            }
            // Set for this process so the quoted ImagePath below can use %CALBEVIA_TEST_DIR%;
            // GetServiceAssemblyPath must expand it and drop both the quotes and the -service
            // argument.
            Environment.SetEnvironmentVariable("CALBEVIA_TEST_DIR", m_strDir);
            SetImagePath(SERVICE_NAME, "\"%CALBEVIA_TEST_DIR%/Event Server/VideoOS.Event.Server.exe\" -service");
            // AcmServerFolder is expected to be the folder of the executable in the
            // VideoOS.ACMServer service's ImagePath.
            SetImagePath("VideoOS.ACMServer", "\"" + m_strDir + "/ACM/ACMServer.exe\"");

            Assert.Equal(SERVICE_NAME, XProtectInfo.XProtectEventServerServiceName);
            Assert.Equal(Path.Combine(strServerDir, "VideoOS.Event.Server.exe"), ServiceProcessHelpers.GetServiceAssemblyPath(SERVICE_NAME));
            Assert.Equal(strServerDir, XProtectInfo.getXProtectEventServerInstallDir());
            // Trace: 13.0 < 13.1 gives true here; 13.0 is not below 10.2, so both 2016 checks
            // answer false.
            Assert.True(XProtectInfo.xprotectIsLessThan2019R1());
            Assert.False(XProtectInfo.xprotectIsLessThan2016R3());
            Assert.False(XProtectInfo.xprotectIsLessThan2016R1());
            // MIPPluginFolder takes the ImagePath as the registry expands it, and Mono's expansion drops the
            // separator after a variable, so here the path is written out: the plugins go beside "Event Server".
            SetImagePath(SERVICE_NAME, "\"" + Path.Combine(strServerDir, "VideoOS.Event.Server.exe") + "\"");
            // Expected: the parent of the Event Server folder, m_strDir, joined with MIPPlugins.
            Assert.Equal(Path.Combine(m_strDir, "MIPPlugins"), XProtectInfo.MIPPluginFolder);
            Assert.Equal(Path.Combine(m_strDir, "ACM"), XProtectInfo.AcmServerFolder);

            // Without the access control assembly the version checks answer false, as when unreadable.
            File.Delete(Path.Combine(strServerDir, "VideoOS.Platform.AccessControl.dll"));
            Assert.False(XProtectInfo.xprotectIsLessThan2019R1());
        }

        /// <summary>
        /// An unquoted ImagePath loses the arguments after the path. A service with no key and an
        /// empty name both yield null rather than an exception.
        /// </summary>
        [Fact]
        public void GetServiceAssemblyPath_StripsUnquotedArguments_NullWhenUnknown()
        {
            SetImagePath(SERVICE_NAME, "/opt/event/server.exe -k netsvcs");
            Assert.Equal("/opt/event/server.exe", ServiceProcessHelpers.GetServiceAssemblyPath(SERVICE_NAME));

            Assert.Null(ServiceProcessHelpers.GetServiceAssemblyPath("CalbeviaNoSuchService"));
            Assert.Null(ServiceProcessHelpers.GetServiceAssemblyPath(""));
        }

        /// <summary>
        /// Saves an empty managed assembly with the given PE kind and machine, and returns its
        /// path. The module file name matches the name given to Save, so the module holds the
        /// manifest and one file results. AssemblyBuilderAccess.Save exists on .NET Framework only.
        /// </summary>
        private string EmitAssembly(string strName, PortableExecutableKinds peKind, ImageFileMachine machine)
        {
            Directory.CreateDirectory(m_strDir);
            var asmBuilder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName(strName), AssemblyBuilderAccess.Save, m_strDir);
            asmBuilder.DefineDynamicModule(strName, strName + ".dll");
            asmBuilder.Save(strName + ".dll", peKind, machine);
            return Path.Combine(m_strDir, strName + ".dll");
        }

        /// <summary>
        /// A native image with headers only: PE32 (0x10b) or PE32+ (0x20b), no CLR header.
        /// </summary>
        private string WriteNativeImage(string strName, ushort uMagic)
        {
            var abImage = new byte[0x58 + 240];
            abImage[0] = (byte)'M';
            abImage[1] = (byte)'Z';
            abImage[0x3C] = 0x40;
            abImage[0x40] = (byte)'P';
            abImage[0x41] = (byte)'E';
            // Trace: the array is 0x58 + 240 bytes long, so 240, the count of bytes from 0x58 to
            // the end, is stored at 0x54.
            BitConverter.GetBytes((ushort)(abImage.Length - 0x58)).CopyTo(abImage, 0x54);
            BitConverter.GetBytes(uMagic).CopyTo(abImage, 0x58);
            abImage[0x58 + (uMagic == 0x10b ? 92 : 108)] = 16;
            var strPath = Path.Combine(m_strDir, strName);
            File.WriteAllBytes(strPath, abImage);
            return strPath;
        }

        /// <summary>
        /// The managed images differ only in their PE kind flags and the native ones only in their
        /// magic, so each assertion varies one input to GetAssemblyBitness.
        /// </summary>
        [Fact]
        public void GetAssemblyBitness_ReadsThePEHeaders()
        {
            // ILOnly without Required32Bit counts as AnyCPU even though the machine is I386, so
            // the machine field alone doesn't decide.
            Assert.Equal(AssemblyBitness.AnyCPU, OsInfo.GetAssemblyBitness(EmitAssembly("AnyCpuLib", PortableExecutableKinds.ILOnly, ImageFileMachine.I386)));
            Assert.Equal(AssemblyBitness.x86, OsInfo.GetAssemblyBitness(EmitAssembly("X86Lib", PortableExecutableKinds.ILOnly | PortableExecutableKinds.Required32Bit, ImageFileMachine.I386)));
            Assert.Equal(AssemblyBitness.x64, OsInfo.GetAssemblyBitness(WriteNativeImage("x64.exe", 0x20b)));
            Assert.Equal(AssemblyBitness.x86, OsInfo.GetAssemblyBitness(WriteNativeImage("x86.exe", 0x10b)));

            // A missing file and a text file both give NotFound, so unreadable input comes back as
            // a result rather than an exception.
            Assert.Equal(AssemblyBitness.NotFound, OsInfo.GetAssemblyBitness(Path.Combine(m_strDir, "missing.dll")));
            var strText = Path.Combine(m_strDir, "text.dll");
            File.WriteAllText(strText, "not an image");
            Assert.Equal(AssemblyBitness.NotFound, OsInfo.GetAssemblyBitness(strText));
        }
    }
}
