using System;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Win32.SafeHandles;
using PSMan.Core.Crypto;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace PSMan.Service.Execution;

/// <summary>
/// Provides an impersonation context for running PowerShell
/// under a credential account.
///
/// If the context could not be established, code runs directly
/// without impersonation.
/// </summary>
public class ImpersonationContext : IDisposable
{
    private readonly SafeAccessTokenHandle _tokenHandle;

    public bool Succeeded { get; }
    public string? FailureReason { get; }

    private ImpersonationContext(SafeAccessTokenHandle handle)
    {
        _tokenHandle = handle;
        Succeeded = true;
    }

    private ImpersonationContext(string failureReason)
    {
        _tokenHandle = new SafeAccessTokenHandle(IntPtr.Zero);
        Succeeded = false;
        FailureReason = failureReason;
    }

    public static ImpersonationContext Failed(string reason) => new(reason);
    public static ImpersonationContext Success(SafeAccessTokenHandle handle) => new(handle);

    /// <summary>
    /// Runs <paramref name="action"/> within the impersonation context.
    /// If the context wasn't established, the action runs normally
    /// without impersonating anything.
    /// </summary>
    public T RunImpersonated<T>(Func<T> action)
    {
        if (!Succeeded || _tokenHandle.IsInvalid)
            return action();
        return WindowsIdentity.RunImpersonated(_tokenHandle, action);
    }

    public Task<T> RunImpersonatedAsync<T>(Func<Task<T>> action)
    {
        if (!Succeeded || _tokenHandle.IsInvalid)
            return action();
        return WindowsIdentity.RunImpersonated(_tokenHandle, action);
    }

    public void Dispose() => _tokenHandle?.Dispose();
}

public class CredentialImpersonator
{
    private readonly ILogger<CredentialImpersonator> _logger;

    public CredentialImpersonator(ILogger<CredentialImpersonator> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Creates an impersonation context from a domain\username and a DPAPI-encrypted password.
    /// Uses LOGON32_LOGON_NEW_CREDENTIALS so no local profile is required.
    /// </summary>
    public ImpersonationContext CreateContext(string domain, string username, string encryptedPassword)
    {
        if (!DpapiEncryptor.TryDecrypt(encryptedPassword, out var password))
        {
            _logger.LogError("Failed to decrypt stored credential — DPAPI context may have changed.");
            return ImpersonationContext.Failed("Failed to decrypt stored credential — DPAPI context may have changed.");
        }

        var result = LogonUser(username, string.IsNullOrEmpty(domain) ? "." : domain,
            password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out var tokenHandle);

        password = string.Empty; // best-effort clear

        if (!result)
        {
            var err = Marshal.GetLastWin32Error();
            var msg = $"LogonUser failed — Win32 error {err}: {new System.ComponentModel.Win32Exception(err).Message}";
            _logger.LogError(msg);
            return ImpersonationContext.Failed(msg);
        }

        return ImpersonationContext.Success(tokenHandle);
    }

    // LOGON32_LOGON_NEW_CREDENTIALS = 9: clones current token for outbound connections,
    // no profile load required. Correct for credential-backed service accounts.
    private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
    private const int LOGON32_PROVIDER_WINNT50 = 3;

    [DllImport("advapi32.dll", EntryPoint = "LogonUser", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LogonUser(
        string lpszUsername,
        string lpszDomain,
        string lpszPassword,
        int dwLogonType,
        int dwLogonProvider,
        out SafeAccessTokenHandle phToken);
}
