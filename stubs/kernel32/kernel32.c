/*
 * Stand-in for the Win32 kernel32 INI reader GetPrivateProfileString, which Mono lacks. Built by the
 * installer's project into libkernel32.so beside the executable, where Mono finds DllImport("kernel32").
 * Copies the value of key in [section] of the INI file into ret (or def when the file, section or
 * key is absent), cut to size - 1 characters, and returns the length copied. Section and key match
 * without regard to case; the path may use backslashes.
 */
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <ctype.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s)) s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = '\0';
    return s;
}

static int copy_out(const char *value, char *ret, int size)
{
    int len;
    if (size <= 0) return 0;
    len = (int)strlen(value);
    if (len > size - 1) len = size - 1;
    memcpy(ret, value, len);
    ret[len] = '\0';
    return len;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *ret, int size, const char *file)
{
    char path[4096], line[4096], *p, *eq;
    int in_section = 0;
    FILE *f;

    snprintf(path, sizeof path, "%s", file ? file : "");
    for (p = path; *p; p++)
        if (*p == '\\') *p = '/';

    f = fopen(path, "r");
    if (f && section && key) {
        while (fgets(line, sizeof line, f)) {
            p = trim(line);
            if (*p == '[') {
                eq = strchr(p, ']');
                if (eq) *eq = '\0';
                in_section = strcasecmp(trim(p + 1), section) == 0;
            } else if (in_section && *p != ';' && (eq = strchr(p, '=')) != NULL) {
                *eq = '\0';
                if (strcasecmp(trim(p), key) == 0) {
                    fclose(f);
                    return copy_out(trim(eq + 1), ret, size);
                }
            }
        }
    }
    if (f) fclose(f);
    return copy_out(def ? def : "", ret, size);
}
