/*
 * Checks the plugin helpers that pick, rename and find the MIP plugin dll in each installed type's
 * folder, and those that read and compare assembly versions. Each instance builds type folders
 * under its own temporary root, and Dispose removes the root. Wherever a real dll file is needed,
 * PluginDir copies the helpers' own assembly.
 */
using System;
using System.IO;

using VideoOS.Helpers.Plugins;

using Xunit;

namespace VideoOS.ACMServer.Wizard.Tests
{
    public class PluginUtilsTests : IDisposable
    {
        private readonly string m_strRoot = Path.Combine(Path.GetTempPath(), "wizard-test-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(m_strRoot))
            {
                Directory.Delete(m_strRoot, true);
            }
        }

        /// <summary>
        /// Creates a type folder under the root. Given a name, it copies a real assembly in under
        /// that name; given null, it leaves the folder empty so the folder does not count as
        /// installed.
        /// </summary>
        private string PluginDir(string strType, string strDllName)
        {
            string strDir = Path.Combine(m_strRoot, strType);
            Directory.CreateDirectory(strDir);
            if (strDllName != null)
            {
                File.Copy(typeof(PluginUtils).Assembly.Location, Path.Combine(strDir, strDllName));
            }
            return strDir;
        }

        [Fact]
        public void EachInstalledTypeGetsADllNameNoOtherTypeUses()
        {
            bool fUnique = true;
            // The root does not exist yet, so no name is taken: the base name plus .dll comes back
            // and fUnique stays true.
            Assert.Equal("VideoOS.ACMServer.MipPlugin.dll", PluginUtils.getNewMipPluginDllName(PluginUtils.getInstalledMipPluginDirs(m_strRoot), "VideoOS.ACMServer.MipPlugin", ref fUnique));
            Assert.True(fUnique);

            PluginDir("TypeA", "VideoOS.ACMServer.MipPlugin.dll");
            PluginDir("TypeB", "VideoOS.ACMServer.MipPlugin2.dll");
            PluginDir("NoPlugin", null);
            string[] aDirs = PluginUtils.getInstalledMipPluginDirs(m_strRoot);
            // NoPlugin holds no dll, so only TypeA and TypeB count.
            Assert.Equal(2, aDirs.Length);

            // The base name and suffix 2 are both taken, so suffix 3 is returned. fUnique turns
            // false because the copy must be renamed.
            string strName = PluginUtils.getNewMipPluginDllName(aDirs, "VideoOS.ACMServer.MipPlugin", ref fUnique);
            Assert.Equal("VideoOS.ACMServer.MipPlugin3.dll", strName);
            Assert.False(fUnique);

            // The copy for the new type is renamed, and is then found under its new name.
            string strNewDir = PluginDir("TypeC", "VideoOS.ACMServer.MipPlugin.dll");
            Assert.True(PluginUtils.renameMipPluginDll(strNewDir, strName));
            Assert.Equal(Path.Combine(strNewDir, strName), PluginUtils.getMipPluginDllFile(strNewDir));
            Assert.False(File.Exists(Path.Combine(strNewDir, "VideoOS.ACMServer.MipPlugin.dll")));
            // A folder with no dll has nothing to rename and nothing to find.
            Assert.False(PluginUtils.renameMipPluginDll(Path.Combine(m_strRoot, "NoPlugin"), strName));
            Assert.Null(PluginUtils.getMipPluginDllFile(Path.Combine(m_strRoot, "NoPlugin")));
        }

        [Fact]
        public void VersionsAreReadAndCompared()
        {
            string strVersion;
            // The version read from the file must match what reflection reports for the same
            // assembly.
            Assert.True(PluginUtils.getAssemblyVersion(typeof(PluginUtils).Assembly.Location, out strVersion));
            Assert.Equal(typeof(PluginUtils).Assembly.GetName().Version.ToString(), strVersion);
            Assert.False(PluginUtils.getAssemblyVersion(Path.Combine(m_strRoot, "missing.dll"), out strVersion));
            // The older-VMS preparations accept a readable plugin dll and refuse a missing one.
            Assert.True(PluginUtils.refactorMipPluginForLessThan2019R1(typeof(PluginUtils).Assembly.Location));
            Assert.False(PluginUtils.refactorMipPluginForLessThan2016R3(Path.Combine(m_strRoot, "missing.dll")));

            int nResult;
            // Parts compare as numbers, so 2 is less than 10 and the result is -1; a text
            // comparison would rank "2" above "10".
            Assert.True(PluginUtils.compareVersions("1.2", "1.10.0.0", out nResult));
            Assert.Equal(-1, nResult);
            // Missing parts count as zero, so 1.2 equals 1.2.0.0.
            Assert.True(PluginUtils.compareVersions("1.2", "1.2.0.0", out nResult));
            Assert.Equal(0, nResult);
            Assert.True(PluginUtils.compareVersions("2.0.0.1", "2.0", out nResult));
            Assert.Equal(1, nResult);
            // An empty version is refused, so the method reports failure rather than a result.
            Assert.False(PluginUtils.compareVersions("", "1.0", out nResult));
        }
    }
}
