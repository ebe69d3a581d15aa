/*
 * Checks that enabling the restore privilege succeeds exactly when the test process runs with
 * effective user ID 0, read directly from libc.
 */
using System.Runtime.InteropServices;
using Torritix.TrustedDevice.PathIntegrity.DataObjects;
using Xunit;

namespace Torritix.TrustedDevice.PathIntegrity.Tests
{
    public class SafeNativeMethodsWrapperTests
    {
        [Fact]
        public void EnableRestorePrivilegeIsTrueOnlyForRoot()
        {
            Assert.Equal(geteuid() == 0, new SafeNativeMethodsWrapper().EnableRestorePrivilege());
        }

        [DllImport("libc")]
        private static extern uint geteuid();
    }
}
