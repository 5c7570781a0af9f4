/* Stand-in for the CAD host's native ARX loader (accore.dll's acedArxLoad), which the launcher (009) calls
   through DllImport to load its native modules. The host is not rebuilt: every module it is handed counts
   as loaded (5100, the host's "loaded" code). Built as libaccore.so, which Mono finds beside the assembly. */
int acedArxLoad(const unsigned short *app)
{
    (void)app;
    return 5100;
}
