/* Replacement for the native uploader upload3yd.dll, which hands an STL file to the 3D print
   service. The service can't be had here, so its place is a folder: StartUpload copies the file into
   upload3yd under the temp folder ($TMPDIR, else /tmp) and records it in uploads.txt there.
   Strings come from the add-in as UTF-16; paths on disk are UTF-8. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t char16;

static const char *temp_folder(void)
{
    const char *dir = getenv("TMPDIR");
    return dir && *dir ? dir : "/tmp";
}

/* Returns a new UTF-8 copy of a zero-terminated UTF-16 string. */
static char *to_utf8(const char16 *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = c;
        } else if (c < 0x800) {
            *p++ = 0xC0 | c >> 6;
        } else if (c < 0x10000) {
            *p++ = 0xE0 | c >> 12;
            *p++ = 0x80 | (c >> 6 & 0x3F);
        } else {
            *p++ = 0xF0 | c >> 18;
            *p++ = 0x80 | (c >> 12 & 0x3F);
            *p++ = 0x80 | (c >> 6 & 0x3F);
        }
        if (c >= 0x80) *p++ = 0x80 | (c & 0x3F);
    }
    *p = 0;
    return out;
}

/* Writes a UTF-8 string as UTF-16 into out: at most capacity units, the terminating zero included. */
static void to_utf16(const unsigned char *s, char16 *out, int capacity)
{
    int n = 0;
    while (*s && n < capacity - 1) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && *s) c = c << 6 | (*s++ & 0x3F);
        if (c < 0x10000) {
            out[n++] = c;
        } else if (n + 2 < capacity) {
            out[n++] = 0xD800 | (c - 0x10000) >> 10;
            out[n++] = 0xDC00 | (c & 0x3FF);
        } else {
            break;
        }
    }
    if (capacity > 0) out[n] = 0;
}

/* The buffer holds the wanted name; it gets the path of the STL file of that name in the temp folder. */
void GetTempStlFilePath(char16 *buffer, int capacity)
{
    char *name = to_utf8(buffer);
    const char *dir = temp_folder();
    char *path = malloc(strlen(dir) + strlen(name) + 16);
    sprintf(path, "%s/%s.stl", dir, *name ? name : "upload3yd");
    to_utf16((const unsigned char *)path, buffer, capacity);
    free(name);
    free(path);
}

void StartUpload(const char16 *file_path, const char16 *unit, const char16 *origin)
{
    char *path = to_utf8(file_path), *u = to_utf8(unit), *o = to_utf8(origin);
    const char *dir = temp_folder(), *name = strrchr(path, '/') ? strrchr(path, '/') + 1 : path;
    char *target = malloc(strlen(dir) + strlen(name) + 32), chunk[65536];
    sprintf(target, "%s/upload3yd", dir);
    mkdir(target, 0777);
    char *file = target + strlen(target);
    sprintf(file, "/%s", name);
    FILE *in = fopen(path, "rb"), *out = in ? fopen(target, "wb") : NULL;
    long size = 0;
    size_t n;
    while (out && (n = fread(chunk, 1, sizeof chunk, in)) > 0) size += fwrite(chunk, 1, n, out);
    if (in) fclose(in);
    if (out && fclose(out) == 0) {
        strcpy(file, "/uploads.txt");
        FILE *log = fopen(target, "a");
        if (log) {
            fprintf(log, "%s %ld %s %s\n", name, size, u, o);
            fclose(log);
        }
        printf("%s %ld %s %s\n", name, size, u, o);
        fflush(stdout);
    } else {
        fprintf(stderr, "upload3yd: cannot upload %s\n", path);
    }
    free(path);
    free(u);
    free(o);
    free(target);
}
