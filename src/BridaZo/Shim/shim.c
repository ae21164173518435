/*
 * BridaZo.com: the console launcher that "BridaZo install-cli" writes next to BridaZo.exe.
 *
 * BridaZo.exe is a window program, so cmd and PowerShell do not wait for it and do not see its
 * exit code. This small console program reads the program's file name from BridaZo.com.cfg
 * (its own full path + ".cfg"), starts that program from the same folder with the same
 * arguments, the same console and the same standard handles, waits for it and returns its exit
 * code. Its own errors go to stderr starting with "BridaZo.com: " and give exit code 1;
 * install-cli recognises an earlier launcher by that UTF-16 text, so it stays a wide string.
 *
 * Built by Shim.targets with x86_64-w64-mingw32-gcc -Os -s -static.
 */
#include <windows.h>

#define PATH_MAX_W 32768

static wchar_t self[PATH_MAX_W];
static wchar_t target[PATH_MAX_W];
static wchar_t cmdline[PATH_MAX_W];

/* Writes text to stderr: as UTF-16 to a console, as UTF-8 to a file or pipe. */
static void put_err(const wchar_t *text)
{
    HANDLE h = GetStdHandle(STD_ERROR_HANDLE);
    DWORD mode, done;
    int len = lstrlenW(text);
    if (h == NULL || h == INVALID_HANDLE_VALUE || len == 0) return;
    if (GetConsoleMode(h, &mode)) {
        WriteConsoleW(h, text, (DWORD)len, &done, NULL);
    } else {
        char buf[4096];
        int n = WideCharToMultiByte(CP_UTF8, 0, text, len, buf, sizeof buf, NULL, NULL);
        if (n > 0) WriteFile(h, buf, (DWORD)n, &done, NULL);
    }
}

/* Prints "BridaZo.com: <what><detail>" and, when err is not 0, the system's text for it. */
static int fail(const wchar_t *what, const wchar_t *detail, DWORD err)
{
    wchar_t sys[512];
    put_err(L"BridaZo.com: ");
    put_err(what);
    if (detail) put_err(detail);
    if (err != 0) {
        DWORD n = FormatMessageW(FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS,
                                 NULL, err, 0, sys, sizeof sys / sizeof sys[0], NULL);
        /* The system text ends with a line break of its own; trimmed so only ours is printed. */
        while (n > 0 && (sys[n - 1] == L'\r' || sys[n - 1] == L'\n' || sys[n - 1] == L' ')) n--;
        sys[n] = 0;
        put_err(L" (");
        put_err(n > 0 ? sys : L"system error");
        put_err(L")");
    }
    put_err(L"\r\n");
    return 1;
}

/* Ctrl+C and Ctrl+Break reach both processes on the shared console. The launcher treats them as
 * handled and keeps waiting, so the program decides how to stop and its exit code is still
 * returned. A handler routine is used rather than SetConsoleCtrlHandler(NULL, TRUE), which the
 * program would inherit. */
static BOOL WINAPI on_ctrl(DWORD type)
{
    return type == CTRL_C_EVENT || type == CTRL_BREAK_EVENT;
}

static int is_space(wchar_t c) { return c == L' ' || c == L'\t' || c == L'\r' || c == L'\n'; }

/* The arguments after argv[0], as written. argv[0] is split the way the C runtime does: it
 * ends at the first space or tab outside double quotes, so "C:\My Tools\BridaZo.com" and
 * C:\"My Tools"\BridaZo.com are both one token. */
static const wchar_t *skip_argv0(const wchar_t *p)
{
    int quoted = 0;
    for (; *p && (quoted || (*p != L' ' && *p != L'\t')); p++)
        if (*p == L'"') quoted = !quoted;
    while (*p == L' ' || *p == L'\t') p++;
    return p;
}

int main(void)
{
    wchar_t cfg[PATH_MAX_W + 8];
    wchar_t name[1024];
    char raw[3072];
    DWORD len, got = 0;
    HANDLE f;
    int n, start, end;
    wchar_t *slash;
    const wchar_t *args;
    STARTUPINFOW si;
    PROCESS_INFORMATION pi;
    DWORD code;

    len = GetModuleFileNameW(NULL, self, PATH_MAX_W);
    if (len == 0 || len >= PATH_MAX_W)
        return fail(L"could not find its own file name", NULL, GetLastError());

    /* The config is the launcher's own path with ".cfg" added: BridaZo.com.cfg. */
    lstrcpyW(cfg, self);
    lstrcatW(cfg, L".cfg");
    f = CreateFileW(cfg, GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, NULL, OPEN_EXISTING,
                    FILE_ATTRIBUTE_NORMAL, NULL);
    if (f == INVALID_HANDLE_VALUE)
        return fail(L"could not open ", cfg, GetLastError());
    if (!ReadFile(f, raw, sizeof raw, &got, NULL)) {
        DWORD err = GetLastError();
        CloseHandle(f);
        return fail(L"could not read ", cfg, err);
    }
    CloseHandle(f);

    /* UTF-8, with or without a byte order mark. */
    start = 0;
    if (got >= 3 && (unsigned char)raw[0] == 0xEF && (unsigned char)raw[1] == 0xBB
        && (unsigned char)raw[2] == 0xBF)
        start = 3;
    n = (int)got - start > 0
        ? MultiByteToWideChar(CP_UTF8, 0, raw + start, (int)got - start, name, 1023) : 0;
    name[n > 0 ? n : 0] = 0;

    /* Surrounding spaces and line breaks are dropped. */
    end = n > 0 ? n : 0;
    while (end > 0 && is_space(name[end - 1])) end--;
    name[end] = 0;
    start = 0;
    while (is_space(name[start])) start++;

    if (name[start] == 0)
        return fail(L"no program file name in ", cfg, 0);
    for (n = start; name[n]; n++)
        if (name[n] == L'\\' || name[n] == L'/' || name[n] == L':')
            return fail(L"the program in the config must be a plain file name: ", cfg, 0);

    /* The program is in the launcher's own folder. */
    slash = self + len;
    while (slash > self && slash[-1] != L'\\' && slash[-1] != L'/') slash--;
    if (lstrcmpiW(slash, name + start) == 0)
        return fail(L"the config names the launcher itself: ", cfg, 0);
    if ((size_t)(slash - self) + (size_t)lstrlenW(name + start) >= PATH_MAX_W)
        return fail(L"the program path is too long", NULL, 0);
    lstrcpynW(target, self, (int)(slash - self) + 1);
    lstrcatW(target, name + start);

    /* Command line: the program's quoted full path, then our own arguments unchanged. */
    args = skip_argv0(GetCommandLineW());
    if ((size_t)lstrlenW(target) + (size_t)lstrlenW(args) + 4 >= PATH_MAX_W)
        return fail(L"the command line is too long", NULL, 0);
    lstrcpyW(cmdline, L"\"");
    lstrcatW(cmdline, target);
    lstrcatW(cmdline, L"\"");
    if (*args) {
        lstrcatW(cmdline, L" ");
        lstrcatW(cmdline, args);
    }

    /* The child gets our standard handles, so redirection to files and pipes carries over. */
    ZeroMemory(&si, sizeof si);
    si.cb = sizeof si;
    si.dwFlags = STARTF_USESTDHANDLES;
    si.hStdInput = GetStdHandle(STD_INPUT_HANDLE);
    si.hStdOutput = GetStdHandle(STD_OUTPUT_HANDLE);
    si.hStdError = GetStdHandle(STD_ERROR_HANDLE);
    SetHandleInformation(si.hStdInput, HANDLE_FLAG_INHERIT, HANDLE_FLAG_INHERIT);
    SetHandleInformation(si.hStdOutput, HANDLE_FLAG_INHERIT, HANDLE_FLAG_INHERIT);
    SetHandleInformation(si.hStdError, HANDLE_FLAG_INHERIT, HANDLE_FLAG_INHERIT);

    SetConsoleCtrlHandler(on_ctrl, TRUE);

    ZeroMemory(&pi, sizeof pi);
    if (!CreateProcessW(target, cmdline, NULL, NULL, TRUE, 0, NULL, NULL, &si, &pi))
        return fail(L"could not start ", target, GetLastError());
    CloseHandle(pi.hThread);

    WaitForSingleObject(pi.hProcess, INFINITE);
    if (!GetExitCodeProcess(pi.hProcess, &code)) {
        DWORD err = GetLastError();
        CloseHandle(pi.hProcess);
        return fail(L"could not read the exit code of ", target, err);
    }
    CloseHandle(pi.hProcess);
    return (int)code;
}
