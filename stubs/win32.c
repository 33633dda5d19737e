/* Stand-in for the Windows API that MainForm's reboot calls (kernel32, advapi32, user32).
 * Windows can't be had here; Setup.exe.config maps the three DLL names to this library.
 * As on Windows, ExitWindowsEx fails unless SeShutdownPrivilege was enabled in the process
 * token; otherwise it prints the reboot instead of rebooting and ends the process. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <unistd.h>

#define CURRENT_PROCESS ((intptr_t)-1)
#define PROCESS_TOKEN ((intptr_t)0x70)
#define SHUTDOWN_LUID 19
#define SE_PRIVILEGE_ENABLED 2
#define EWX_REBOOT 2

#pragma pack(push, 1)
typedef struct { int32_t count; int64_t luid; int32_t attr; } TOKEN_PRIVILEGES;
#pragma pack(pop)

static int shutdown_enabled;

intptr_t GetCurrentProcess(void) { return CURRENT_PROCESS; }

int OpenProcessToken(intptr_t process, int access, intptr_t *token)
{
  if (process != CURRENT_PROCESS) return 0;
  *token = PROCESS_TOKEN;
  return 1;
}

int LookupPrivilegeValueA(const char *host, const char *name, int64_t *luid)
{
  if (host != NULL || name == NULL || strcmp(name, "SeShutdownPrivilege") != 0) return 0;
  *luid = SHUTDOWN_LUID;
  return 1;
}

int AdjustTokenPrivileges(intptr_t token, int disable_all, TOKEN_PRIVILEGES *state, int length,
                          void *previous, void *return_length)
{
  if (token != PROCESS_TOKEN) return 0;
  if (disable_all) shutdown_enabled = 0;
  else if (state->count == 1 && state->luid == SHUTDOWN_LUID)
    shutdown_enabled = (state->attr & SE_PRIVILEGE_ENABLED) != 0;
  return 1;
}

int CloseHandle(intptr_t handle) { return handle == PROCESS_TOKEN; }

int ExitWindowsEx(int flags, int reason)
{
  if (!shutdown_enabled) return 0;
  printf("ExitWindowsEx: %s (flags %d)\n", (flags & EWX_REBOOT) ? "reboot" : "shutdown", flags);
  fflush(stdout);
  _exit(0);
}
