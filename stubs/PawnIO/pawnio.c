/* Stands in for PawnIO's library, whose driver can't be had here. Its device's MCHBAR registers
   are the "offset value" lines, in hex, of the text file that PAWNIO_MCHBAR names, read at each call. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define E_INVALIDARG ((int)0x80070057)
#define E_NOTFOUND ((int)0x80070490)
static int session;

int pawnio_open(void **handle) { *handle = &session; return 0; }
int pawnio_load(void *handle, const uint8_t *blob, size_t size) { return size ? 0 : E_INVALIDARG; }
int pawnio_execute(void *handle, const char *name, const uint64_t *in, size_t in_count, uint64_t *out, size_t out_count, size_t *count) {
	*count = 0;
	if (strcmp(name, "ioctl_read_dword") || in_count < 1 || out_count < 1) return E_INVALIDARG;
	const char *file = getenv("PAWNIO_MCHBAR");
	FILE *registers = file ? fopen(file, "r") : NULL;
	if (!registers) return (int)0x80070002;
	char line[256]; unsigned long long offset, value; int code = E_NOTFOUND;
	while (code < 0 && fgets(line, sizeof line, registers))
		if (sscanf(line, "%llx %llx", &offset, &value) == 2 && offset == in[0]) { out[0] = value & 0xFFFFFFFFu; *count = 1; code = 0; }
	fclose(registers);
	return code;
}
int pawnio_close(void *handle) { return 0; }
