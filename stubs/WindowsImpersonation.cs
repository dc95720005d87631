// Stand-in for Windows logon tokens and impersonation (a sign-in service, not rebuilt here).
// Built into PSMan.Service only where the OS is not Windows, where the framework's
// SafeAccessTokenHandle and WindowsIdentity throw PlatformNotSupportedException; the compiler
// takes these source types over the framework's. A token from the LogonUser stand-in is empty,
// so the work runs as the service account.
using System.Runtime.InteropServices;

namespace Microsoft.Win32.SafeHandles
{
    public sealed class SafeAccessTokenHandle : SafeHandle
    {
        public SafeAccessTokenHandle() : base(IntPtr.Zero, ownsHandle: true) { }

        public SafeAccessTokenHandle(IntPtr handle) : base(IntPtr.Zero, ownsHandle: true) => SetHandle(handle);

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle() => true;
    }
}

namespace System.Security.Principal
{
    using Microsoft.Win32.SafeHandles;

    public static class WindowsIdentity
    {
        /// <summary>Runs the action as the current account; there is no token to switch to.</summary>
        public static T RunImpersonated<T>(SafeAccessTokenHandle safeAccessTokenHandle, Func<T> func) => func();
    }
}
