/* 윈도우 셸의 대역 — 리눅스에서 user32.dll · shell32.dll 을 대신한다.
 * AX.Base 가 부르는 진입점만 내보내고, 윈도우처럼 답하며 받은 것을 표준 출력에 적는다.
 * 같은 파일을 user32.dll.so 와 shell32.dll.so 두 이름으로 짓는다. 윈도우에서는 쓰지 않는다. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

/* UTF-16 글을 UTF-8 로 — 돌려준 것은 부른 쪽이 free 한다 */
static char *utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *o++ = (char)c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F); *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0;
    return out;
}

/* user32 — 같은 이름에는 어느 프로세스에서나 같은 0xC000~0xFFFF 번호 */
int RegisterWindowMessageW(const uint16_t *name)
{
    uint32_t h = 2166136261u;
    for (const uint16_t *p = name; *p; p++) h = (h ^ *p) * 16777619u;
    int message = 0xC000 + (int)(h % 0x4000);
    char *text = utf8(name);
    printf("RegisterWindowMessageW %s -> 0x%X\n", text, message);
    fflush(stdout);
    free(text);
    return message;
}

int PostMessageW(intptr_t hwnd, int message, intptr_t wparam, intptr_t lparam)
{
    printf("PostMessageW hwnd=0x%lX message=0x%X wParam=%ld lParam=%ld\n",
           (long)hwnd, message, (long)wparam, (long)lparam);
    fflush(stdout);
    return 1;
}

int AllowSetForegroundWindow(int process)
{
    printf("AllowSetForegroundWindow %d\n", process);
    fflush(stdout);
    return 1;
}

/* shell32 — 항목은 경로 글 그대로다. 없는 경로에는 윈도우처럼 NULL */
char *ILCreateFromPathW(const uint16_t *path)
{
    char *item = utf8(path);
    struct stat st;
    if (stat(item, &st) == 0) return item;
    free(item);
    return NULL;
}

void ILFree(char *item) { free(item); }

/* 마지막 이름 — 폴더 안에서의 자리 */
char *ILFindLastID(char *item)
{
    char *slash = strrchr(item, '/');
    return slash ? slash + 1 : item;
}

int SHOpenFolderAndSelectItems(const char *folder, unsigned count, char **items, unsigned flags)
{
    printf("SHOpenFolderAndSelectItems %s\n", folder);
    for (unsigned i = 0; i < count; i++) printf("  select %s\n", items[i]);
    fflush(stdout);
    return 0;
}
