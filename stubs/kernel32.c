/*
 * Stand-in for Windows' kernel32 on Mono: only the three console calls that
 * EventLogSetup's DisplayUsage makes (AttachConsole, AllocConsole, FreeConsole).
 * A program that mono runs from a terminal already has that terminal as its
 * console, so each call succeeds (returns nonzero) as it does on Windows for a
 * program started from a console. Built beside EventLogSetup.exe as libkernel32.so.
 */

int AttachConsole(int dwProcessId)
{
    return 1;
}

int AllocConsole(void)
{
    return 1;
}

int FreeConsole(void)
{
    return 1;
}
