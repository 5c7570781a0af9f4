/* Stand-in for the CAD host's native ARX loader (accore.dll's acedArxLoad), which the launcher (009) calls
   through DllImport to load its native modules. The host is not rebuilt, and an ARX/DBX is a Windows module
   that cannot run here: a module counts as loaded (5100, the host's "loaded" code) when its file opens and
   holds a Windows module image (it starts with "MZ"); anything else is refused (-1).
   Built as libaccore.so, which Mono finds beside the assembly. */
#include <stdio.h>

int acedArxLoad(const unsigned short *app)
{
    char path[4096];
    size_t n = 0;
    /* UTF-16 (as the launcher marshals it) to UTF-8, for the characters of the basic plane. */
    for (; app && *app && n + 4 < sizeof path; app++)
    {
        unsigned c = *app;
        if (c < 0x80) path[n++] = (char)c;
        else if (c < 0x800) { path[n++] = (char)(0xC0 | c >> 6); path[n++] = (char)(0x80 | (c & 0x3F)); }
        else { path[n++] = (char)(0xE0 | c >> 12); path[n++] = (char)(0x80 | (c >> 6 & 0x3F)); path[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    path[n] = 0;
    FILE *file = fopen(path, "rb");
    if (!file) return -1;
    int m = fgetc(file), z = fgetc(file);
    fclose(file);
    return m == 'M' && z == 'Z' ? 5100 : -1;
}
