/*
 * Stand-in for the four user32 window calls of the bridge (EnumWindows, GetWindowThreadProcessId,
 * GetWindowText, GetWindowTextLength). The top-level windows are listed in the text file named by
 * the environment variable USER32_WINDOWS, one `pid<TAB>title` (UTF-8) a line, read afresh by each
 * EnumWindows; a window handle is its line number from 1.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

#define MAXW 256
static unsigned pids[MAXW];
static uint16_t titles[MAXW][512];
static int lens[MAXW], count;

/* UTF-8 to UTF-16, as Windows keeps window titles. */
static int widen(const unsigned char *s, uint16_t *out, int max)
{
	int n = 0;
	while (*s && *s != '\n' && *s != '\r' && n < max - 2) {
		uint32_t c = *s++;
		int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
		if (more) c &= 0x3F >> more;
		while (more-- && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
		if (c >= 0x10000) { c -= 0x10000; out[n++] = 0xD800 | (c >> 10); c = 0xDC00 | (c & 0x3FF); }
		out[n++] = (uint16_t)c;
	}
	return n;
}

typedef int (*EnumProc)(intptr_t hwnd, intptr_t lParam);

int EnumWindows(EnumProc cb, intptr_t lParam)
{
	const char *path = getenv("USER32_WINDOWS");
	FILE *f = path ? fopen(path, "r") : NULL;
	char line[2048];
	count = 0;
	while (f && count < MAXW && fgets(line, sizeof line, f)) {
		char *tab = strchr(line, '\t');
		if (!tab) continue;
		pids[count] = (unsigned)strtoul(line, NULL, 10);
		lens[count] = widen((unsigned char *)tab + 1, titles[count], 512);
		count++;
	}
	if (f) fclose(f);
	for (int i = 0; i < count; i++)
		if (!cb(i + 1, lParam)) break;
	return 1;
}

static int valid(intptr_t hwnd) { return hwnd >= 1 && hwnd <= count; }

unsigned GetWindowThreadProcessId(intptr_t hwnd, unsigned *pid)
{
	if (pid) *pid = valid(hwnd) ? pids[hwnd - 1] : 0;
	return valid(hwnd) ? (unsigned)hwnd : 0;
}

int GetWindowTextLength(intptr_t hwnd) { return valid(hwnd) ? lens[hwnd - 1] : 0; }

int GetWindowText(intptr_t hwnd, uint16_t *text, int max)
{
	int n = valid(hwnd) ? lens[hwnd - 1] : 0;
	if (max <= 0) return 0;
	if (n > max - 1) n = max - 1;
	if (n) memcpy(text, titles[hwnd - 1], n * sizeof(uint16_t));
	text[n] = 0;
	return n;
}
