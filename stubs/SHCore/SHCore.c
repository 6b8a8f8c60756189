/* Stand-in for Windows' SHCore.dll: SetProcessDpiAwareness does nothing and reports success (S_OK). */
int SetProcessDpiAwareness(int awareness)
{
    (void)awareness;
    return 0;
}
