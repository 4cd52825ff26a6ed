/* Stand-in for the one call that the service makes into Windows' kernel32:
 * GetPrivateProfileString, which reads a value from an INI file. Built as libkernel32.so, which
 * Mono's DllImport("kernel32") finds beside the exe. Strings arrive as UTF-8.
 * As on Windows: section and key names match without regard to case, blanks around names and
 * values are ignored, a missing file, section or key gives the default, the result is cut to
 * size-1 characters, and the return is its length. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = 0;
    return s;
}

static int copy_out(const char *value, char *buffer, int size)
{
    int bytes = 0, chars = 0;
    if (size <= 0)
        return 0;
    while (value[bytes] && chars < size - 1) {
        bytes++;
        while ((value[bytes] & 0xC0) == 0x80) /* a UTF-8 character stays whole */
            bytes++;
        chars++;
    }
    memcpy(buffer, value, bytes);
    buffer[bytes] = 0;
    return chars;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *path)
{
    char line[4096], wanted_section[1024], wanted_key[1024], *s, *end;
    int in_section = 0;
    FILE *file = fopen(path, "r");

    snprintf(wanted_section, sizeof wanted_section, "%s", section);
    snprintf(wanted_key, sizeof wanted_key, "%s", key);
    while (file && fgets(line, sizeof line, file)) {
        s = trim(line);
        if (*s == '[') {
            if ((end = strchr(s, ']')))
                *end = 0;
            in_section = strcasecmp(trim(s + 1), trim(wanted_section)) == 0;
        } else if (in_section && *s != ';' && (end = strchr(s, '='))) {
            *end = 0;
            if (strcasecmp(trim(s), trim(wanted_key)) == 0) {
                fclose(file);
                return copy_out(trim(end + 1), buffer, size);
            }
        }
    }
    if (file)
        fclose(file);
    return copy_out(def ? def : "", buffer, size);
}
