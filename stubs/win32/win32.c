/* Stand-in for the Windows calls that CreateProcessWithImpersonate makes (kernel32, wtsapi32,
 * advapi32), which can't be had here. There is one console session, whose user is the one running
 * the process. Built into one shared library: LD_PRELOAD serves the kernel32 calls, which Mono maps to
 * the process itself, and the links libwtsapi32.so and libadvapi32.so on LD_LIBRARY_PATH the others.
 * A failing call returns its Win32 error through errno, which Mono reads as the last Win32 error. */
#include <errno.h>
#include <iconv.h>
#include <spawn.h>
#include <stdint.h>
#include <sys/wait.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;
typedef uint16_t WCHAR;

#define CONSOLE_SESSION 1
#define ERROR_INVALID_HANDLE 6
#define ERROR_NO_TOKEN 1008
#define WAIT_FAILED 0xFFFFFFFF

typedef struct {
    HANDLE hProcess;
    HANDLE hThread;
    DWORD dwProcessId;
    DWORD dwThreadId;
} PROCESS_INFORMATION;

extern char **environ;

static HANDLE user_token(void)
{
    return (HANDLE)(uintptr_t)(getuid() + 1);
}

DWORD WTSGetActiveConsoleSessionId(void)
{
    return CONSOLE_SESSION;
}

BOOL WTSQueryUserToken(DWORD session_id, HANDLE *token)
{
    if (session_id != CONSOLE_SESSION) {
        errno = ERROR_NO_TOKEN;
        return 0;
    }
    *token = user_token();
    return 1;
}

/* Splits the line in place as Windows does: spaces and tabs outside double quotes part the
 * arguments, and the quotes are dropped. */
static void split(char *line, char **argv)
{
    char *out = line;
    int argc = 0, quoted = 0;
    while (*line) {
        while (*line == ' ' || *line == '\t')
            line++;
        if (!*line)
            break;
        argv[argc++] = out;
        for (; *line && (quoted || (*line != ' ' && *line != '\t')); line++) {
            if (*line == '"')
                quoted = !quoted;
            else
                *out++ = *line;
        }
        if (*line)
            line++;
        *out++ = 0;
    }
    argv[argc] = NULL;
}

/* Runs the command line from PATH as the token's user, with this process's environment and folder. */
BOOL CreateProcessAsUserW(HANDLE token, const WCHAR *application, WCHAR *command_line,
                          void *process_attributes, void *thread_attributes, BOOL inherit_handles,
                          DWORD creation_flags, void *environment, const WCHAR *current_directory,
                          void *startup_info, PROCESS_INFORMATION *process_info)
{
    size_t units = 0;
    while (command_line[units])
        units++;
    char line[3 * units + 1], *argv[units / 2 + 2];
    char *in = (char *)command_line, *out = line;
    size_t in_left = 2 * units, out_left = 3 * units;
    iconv_t utf16 = iconv_open("UTF-8", "UTF-16LE");
    iconv(utf16, &in, &in_left, &out, &out_left);
    iconv_close(utf16);
    *out = 0;
    split(line, argv);

    pid_t pid;
    int rc = token != user_token() ? ERROR_INVALID_HANDLE
             : argv[0] ? posix_spawnp(&pid, argv[0], NULL, NULL, argv, environ) : ENOENT;
    if (rc) {
        /* ENOENT and EACCES have the numbers of ERROR_FILE_NOT_FOUND and ERROR_ACCESS_DENIED. */
        errno = rc;
        return 0;
    }
    process_info->hProcess = process_info->hThread = (HANDLE)(intptr_t)pid;
    process_info->dwProcessId = process_info->dwThreadId = pid;
    return 1;
}

/* Waits for the process whose handle CreateProcessAsUserW gave; the time-out is not used. */
DWORD WaitForSingleObject(HANDLE handle, DWORD milliseconds)
{
    if (waitpid((pid_t)(intptr_t)handle, NULL, 0) < 0) {
        errno = ERROR_INVALID_HANDLE;
        return WAIT_FAILED;
    }
    return 0;
}

/* Handles here are numbers, with nothing behind them to free. */
BOOL CloseHandle(HANDLE handle)
{
    return 1;
}
