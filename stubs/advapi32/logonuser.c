/*
 * Stand-in for advapi32's LogonUser off Windows, built by PSMan.Service into its output as
 * libadvapi32.dll.so, where the service's DllImport("advapi32.dll") finds it.
 * LOGON32_LOGON_NEW_CREDENTIALS logs on any credentials on Windows as well (they are only
 * presented to remote hosts), so this succeeds for that type and hands back an empty token.
 * Every other logon type is refused: no accounts are checked here.
 */
#include <errno.h>
#include <stdint.h>

#define LOGON32_LOGON_NEW_CREDENTIALS 9

int LogonUser(const uint16_t *username, const uint16_t *domain, const uint16_t *password,
              int logonType, int logonProvider, intptr_t *token)
{
    (void)username; (void)domain; (void)password; (void)logonProvider;
    *token = 0;
    if (logonType != LOGON32_LOGON_NEW_CREDENTIALS) {
        errno = EPERM;
        return 0;
    }
    return 1;
}
