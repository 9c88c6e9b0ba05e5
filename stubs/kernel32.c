/* Stand-in for Windows' kernel32 under Mono on Linux: only WritePrivateProfileString, the one
 * function MFInstallUtility calls. Built into libkernel32.so, which Mono loads for
 * DllImport("kernel32"). Mono hands the strings over as UTF-8 and reads the int as the bool. */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Whether the text from s to e, less surrounding blanks, is name, case aside. */
static int same_name(const char *s, const char *e, const char *name)
{
    while (s < e && isspace((unsigned char)*s)) s++;
    while (e > s && isspace((unsigned char)e[-1])) e--;
    return (size_t)(e - s) == strlen(name) && strncasecmp(s, name, e - s) == 0;
}

int WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    if (!section || !key || !value || !file)
        return 0;
    char *path = strdup(file);
    for (char *c = path; *c; c++)
        if (*c == '\\') *c = '/';

    char *old = NULL;
    size_t len = 0;
    FILE *f = fopen(path, "rb");
    if (f) {
        fseek(f, 0, SEEK_END);
        len = ftell(f);
        rewind(f);
        old = malloc(len + 1);
        len = fread(old, 1, len, f);
        fclose(f);
    } else {
        old = malloc(1);
    }
    old[len] = '\0';

    /* The key's line to replace, or the end of the section's last line to add after. */
    char *from = NULL, *to = NULL, *end = old + len;
    int in_section = 0;
    for (char *line = old; line < end;) {
        char *eol = memchr(line, '\n', end - line);
        char *next = eol ? eol + 1 : end;
        if (!eol) eol = end;
        char *s = line;
        while (s < eol && isspace((unsigned char)*s)) s++;
        char *close = memchr(s, ']', eol - s);
        if (s < eol && *s == '[' && close) {
            in_section = same_name(s + 1, close, section);
            if (in_section) from = to = next;
        } else if (in_section && s < eol) {
            char *eq = memchr(s, '=', eol - s);
            if (eq && same_name(s, eq, key)) {
                from = line;
                to = eol > line && eol[-1] == '\r' ? eol - 1 : eol;
                break;
            }
            from = to = next;
        }
        line = next;
    }

    f = fopen(path, "wb");
    free(path);
    if (!f) {
        free(old);
        return 0;
    }
    int ok;
    if (from) {
        const char *sep = from == to && from > old && from[-1] != '\n' ? "\r\n" : "";
        ok = fwrite(old, 1, from - old, f) == (size_t)(from - old)
            && fprintf(f, "%s%s=%s%s", sep, key, value, from == to ? "\r\n" : "") >= 0
            && fwrite(to, 1, end - to, f) == (size_t)(end - to);
    } else {
        const char *sep = len && old[len - 1] != '\n' ? "\r\n" : "";
        ok = fwrite(old, 1, len, f) == len
            && fprintf(f, "%s[%s]\r\n%s=%s\r\n", sep, section, key, value) >= 0;
    }
    free(old);
    return fclose(f) == 0 && ok;
}
