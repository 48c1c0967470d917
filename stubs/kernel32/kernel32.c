/* Stands in for the three kernel32.dll calls that load PawnIO's library, which Mono maps to
   itself: Service.exe.config maps kernel32.dll here, and these hand on to dlopen and dlsym. */
#include <dlfcn.h>
#include <stdint.h>

void *LoadLibraryExW(const uint16_t *file, void *reserved, unsigned flags) {
	/* The path comes as UTF-16; dlopen takes UTF-8. */
	char path[4096]; size_t n = 0;
	for (; *file && n < sizeof path - 4; file++) {
		uint32_t c = *file;
		if (c >= 0xD800 && c < 0xDC00 && file[1] >= 0xDC00 && file[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++file - 0xDC00);
		if (c < 0x80) path[n++] = c;
		else if (c < 0x800) { path[n++] = 0xC0 | c >> 6; path[n++] = 0x80 | (c & 0x3F); }
		else if (c < 0x10000) { path[n++] = 0xE0 | c >> 12; path[n++] = 0x80 | (c >> 6 & 0x3F); path[n++] = 0x80 | (c & 0x3F); }
		else { path[n++] = 0xF0 | c >> 18; path[n++] = 0x80 | (c >> 12 & 0x3F); path[n++] = 0x80 | (c >> 6 & 0x3F); path[n++] = 0x80 | (c & 0x3F); }
	}
	path[n] = 0;
	return dlopen(path, RTLD_NOW);
}
void *GetProcAddress(void *library, const char *name) { return dlsym(library, name); }
int FreeLibrary(void *library) { return dlclose(library) == 0; }
