/* kernel32 的替代：Linux 上没有 kernel32.dll，这里只实现网关调用的
 * GetPrivateProfileString 与 WritePrivateProfileString 两个函数。
 * INI 文件由 [section] 与 key=value 行组成；路径以 Windows 形式（反斜杠）传入。
 * 编译为 libkernel32.so 放在 WinGateway.exe 旁边，Mono 的 DllImport("kernel32") 即载入它。 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define LINE_LEN 1024

/* 反斜杠换成斜杠 */
static void unixPath(const char *path, char *out, size_t size)
{
    snprintf(out, size, "%s", path);
    for (char *p = out; *p; p++)
    {
        if (*p == '\\') *p = '/';
    }
}

/* 去掉首尾空白 */
static char *trim(char *s)
{
    while (*s == ' ' || *s == '\t') s++;
    char *end = s + strlen(s);
    while (end > s && strchr(" \t\r\n", end[-1])) end--;
    *end = '\0';
    return s;
}

/* 行是 [section] 时返回节名，否则 NULL */
static char *sectionOf(char *line)
{
    char *s = trim(line);
    char *end = strchr(s, ']');
    if (*s != '[' || end == NULL) return NULL;
    *end = '\0';
    return trim(s + 1);
}

/* 行是 key=value 且键为 key 时返回值，否则 NULL */
static char *valueOf(char *line, const char *key)
{
    char *eq = strchr(line, '=');
    if (eq == NULL) return NULL;
    *eq = '\0';
    return strcasecmp(trim(line), key) == 0 ? trim(eq + 1) : NULL;
}

int GetPrivateProfileString(const char *section, const char *key, const char *defVal, char *retVal, int size, const char *filePath)
{
    char path[LINE_LEN], line[LINE_LEN], copy[LINE_LEN];
    const char *value = defVal ? defVal : "";
    int inSection = 0;
    unixPath(filePath, path, sizeof(path));
    FILE *f = fopen(path, "r");
    while (f != NULL && fgets(line, sizeof(line), f) != NULL)
    {
        strcpy(copy, line);
        char *name = sectionOf(copy);
        char *found;
        if (name != NULL)
        {
            inSection = strcasecmp(name, section) == 0;
        }
        else if (inSection && (found = valueOf(line, key)) != NULL)
        {
            value = found;
            break;
        }
    }
    if (f != NULL) fclose(f);
    if (size <= 0) return 0;
    snprintf(retVal, size, "%s", value);
    return (int)strlen(retVal);
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *filePath)
{
    char path[LINE_LEN], line[LINE_LEN], copy[LINE_LEN];
    char *text = NULL;
    size_t textLen = 0;
    int inSection = 0, sectionSeen = 0, done = 0, newlineEnded = 1;
    unixPath(filePath, path, sizeof(path));
    FILE *f = fopen(path, "r");
    FILE *out = open_memstream(&text, &textLen);
    while (f != NULL && fgets(line, sizeof(line), f) != NULL)
    {
        strcpy(copy, line);
        char *name = sectionOf(copy);
        if (name != NULL)
        {
            if (inSection && !done)
            {
                fprintf(out, "%s=%s\n", key, val);
                done = 1;
            }
            inSection = strcasecmp(name, section) == 0;
            sectionSeen |= inSection;
        }
        else if (inSection && !done && valueOf(strcpy(copy, line), key) != NULL)
        {
            fprintf(out, "%s=%s\n", key, val);
            done = 1;
            continue;
        }
        fputs(line, out);
        newlineEnded = line[strlen(line) - 1] == '\n';
    }
    if (f != NULL) fclose(f);
    if (!newlineEnded) fputc('\n', out);
    if (!done)
    {
        if (!sectionSeen) fprintf(out, "[%s]\n", section);
        fprintf(out, "%s=%s\n", key, val);
    }
    fclose(out);
    f = fopen(path, "w");
    if (f == NULL)
    {
        free(text);
        return 0;
    }
    fwrite(text, 1, textLen, f);
    fclose(f);
    free(text);
    return 1;
}
