/*
 * Stand-in for cabinet.dll, the Windows Compression API, on machines that are not Windows.
 * It exports only the six functions that Lzms.Unpack and the packing tool call and hands the LZMS
 * work to libwim. Its buffers carry a header of its own, the uncompressed size as 8 little-endian
 * bytes, so that Decompress can answer the size query; a body as long as that size is stored as
 * it is. Built by the build into libcabinet.so: gcc -shared -fPIC cabinet.c -lwim
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <wimlib.h>

#define COMPRESS_ALGORITHM_LZMS 5
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_BAD_COMPRESSION_BUFFER 605
#define HEADER 8

typedef int BOOL;

/* Mono reads errno as the last Win32 error of a SetLastError import. */
static BOOL fail(int code) { errno = code; return 0; }

static BOOL create(uint32_t algorithm, void **handle)
{
    if (algorithm != COMPRESS_ALGORITHM_LZMS || handle == NULL) return fail(ERROR_INVALID_PARAMETER);
    *handle = malloc(1);
    return *handle != NULL;
}

BOOL CreateCompressor(uint32_t algorithm, void *allocation_routines, void **handle) { return create(algorithm, handle); }
BOOL CreateDecompressor(uint32_t algorithm, void *allocation_routines, void **handle) { return create(algorithm, handle); }
BOOL CloseCompressor(void *handle) { free(handle); return 1; }
BOOL CloseDecompressor(void *handle) { free(handle); return 1; }

BOOL Compress(void *handle, const uint8_t *data, size_t size, uint8_t *buffer, size_t buffer_size, size_t *written)
{
    struct wimlib_compressor *c;
    size_t n = 0;
    int i;
    /* The largest result: the header and the data stored as it is. */
    *written = HEADER + size;
    if (buffer == NULL || buffer_size < HEADER + size) return fail(ERROR_INSUFFICIENT_BUFFER);
    for (i = 0; i < HEADER; i++) buffer[i] = (uint8_t)((uint64_t)size >> (8 * i));
    /* A body shorter than the data is compressed; anything else is stored. */
    if (size > 1 && wimlib_create_compressor(WIMLIB_COMPRESSION_TYPE_LZMS, size, 0, &c) == 0) {
        n = wimlib_compress(data, size, buffer + HEADER, size - 1, c);
        wimlib_free_compressor(c);
    }
    if (n == 0) { memcpy(buffer + HEADER, data, size); n = size; }
    *written = HEADER + n;
    return 1;
}

BOOL Decompress(void *handle, const uint8_t *data, size_t size, uint8_t *buffer, size_t buffer_size, size_t *written)
{
    struct wimlib_decompressor *d;
    uint64_t n = 0;
    int i, r;
    if (size < HEADER) return fail(ERROR_BAD_COMPRESSION_BUFFER);
    for (i = 0; i < HEADER; i++) n |= (uint64_t)data[i] << (8 * i);
    *written = (size_t)n;
    if (buffer == NULL || buffer_size < n) return fail(ERROR_INSUFFICIENT_BUFFER);
    if (size - HEADER == n) { memcpy(buffer, data + HEADER, n); return 1; }
    if (wimlib_create_decompressor(WIMLIB_COMPRESSION_TYPE_LZMS, (size_t)n, &d) != 0) return fail(ERROR_BAD_COMPRESSION_BUFFER);
    r = wimlib_decompress(data + HEADER, size - HEADER, buffer, (size_t)n, d);
    wimlib_free_decompressor(d);
    return r == 0 ? 1 : fail(ERROR_BAD_COMPRESSION_BUFFER);
}
