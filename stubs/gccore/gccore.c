/* Stand-in of the CAD host's native library gccore.dll: only the redraw call that the plug-in
   imports. There is no screen to redraw, so it returns the host's normal status (5100). */
int gcedRedraw(long long *name, int mode)
{
    (void)name;
    (void)mode;
    return 5100;
}
