/*
 * Checks that WmiUtils.getClassName returns only the class name from a WMI object path whose key
 * value itself contains a dot.
 */
using Calbevia.DotNet.Wmi;

using Xunit;

namespace Calbevia.DotNet.Tests
{
    public class WmiUtilsTests
    {
        [Fact]
        public void GetClassName_StopsAtTheClassNameWhenTheKeyValueHasADot()
        {
            Assert.Equal("Win32_Process", WmiUtils.getClassName(@"\\.\root\cimv2:Win32_Process.Handle='a.exe'"));
        }
    }
}
