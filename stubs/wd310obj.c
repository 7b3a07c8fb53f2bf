/*
 * Stand-in for the WinDev runtime's export onXAMLEvent (wd310obj.dll / wd310obj64.dll).
 * It is not the WinDev runtime: it only prints the element's name and the event's name
 * that CHostPage sends, so that the example can be run without the real host.
 *
 * 64 bits: x86_64-w64-mingw32-gcc -shared -o wd310obj64.dll stubs/wd310obj.c
 * 32 bits: i686-w64-mingw32-gcc -shared -Wl,--kill-at -o wd310obj.dll stubs/wd310obj.c
 */
#include <stdio.h>
#include <wchar.h>

__declspec(dllexport) void __stdcall onXAMLEvent(void *pChamp, const wchar_t *pszChampSource, const wchar_t *pszNomEvent)
{
	(void)pChamp;
	wprintf(L"%ls %ls\n", pszChampSource, pszNomEvent);
	fflush(stdout);
}
