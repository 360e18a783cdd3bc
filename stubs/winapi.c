/* Stand-in for the Windows API that GameDisplay calls and Mono on Linux lacks, built as
 * libuser32.dll.so. WritePrivateProfileString (kernel32, loaded with LD_PRELOAD) does the real work
 * on the ini file. The window functions are a plain stand-in for the window manager: they keep each
 * handle's style, extended style and rectangle, and compute the frame from the style bits. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef struct { int32_t left, top, right, bottom; } Rect;
typedef struct { intptr_t handle; int32_t style, ex; Rect rect; } Window;
static Window windows[64];
static int count;

static Window *find(intptr_t h) {
  for (int i = 0; i < count; i++) if (windows[i].handle == h) return &windows[i];
  Window *w = &windows[count < 64 ? count++ : 63];
  /* A new window starts as an overlapped window: caption, system menu, thick frame, min/max boxes. */
  *w = (Window){ h, 0xCF0000, 0, { 0, 0, 0, 0 } };
  return w;
}

/* Frame widths: thick frame 8 or border 1 per side, client edge 2 more, caption 23 on top. */
static Rect frame(int32_t style, int32_t ex) {
  int side = ((style & 0x40000) ? 8 : (style & 0x800000) ? 1 : 0) + ((ex & 0x200) ? 2 : 0);
  int caption = (style & 0xC00000) == 0xC00000 ? 23 : 0;
  return (Rect){ side, side + caption, side, side };
}

int32_t GetWindowLongW(intptr_t h, int index) {
  Window *w = find(h);
  return index == -16 ? w->style : index == -20 ? w->ex : 0;
}

int32_t SetWindowLongW(intptr_t h, int index, int32_t value) {
  Window *w = find(h);
  int32_t old = GetWindowLongW(h, index);
  if (index == -16) w->style = value;
  if (index == -20) w->ex = value;
  return old;
}

int SetWindowPos(intptr_t h, intptr_t after, int x, int y, int width, int height, uint32_t flags) {
  find(h)->rect = (Rect){ x, y, x + width, y + height };
  return 1;
}

int GetWindowRect(intptr_t h, Rect *r) {
  *r = find(h)->rect;
  return 1;
}

int GetClientRect(intptr_t h, Rect *r) {
  Window *w = find(h);
  Rect f = frame(w->style, w->ex);
  int width = w->rect.right - w->rect.left - f.left - f.right, height = w->rect.bottom - w->rect.top - f.top - f.bottom;
  *r = (Rect){ 0, 0, width > 0 ? width : 0, height > 0 ? height : 0 };
  return 1;
}

int AdjustWindowRectEx(Rect *r, int32_t style, int menu, int32_t ex) {
  Rect f = frame(style, ex);
  r->left -= f.left; r->top -= f.top; r->right += f.right; r->bottom += f.bottom;
  return 1;
}

uint32_t GetWindowThreadProcessId(intptr_t h, uint32_t *pid) {
  if (pid) *pid = (uint32_t)getpid();
  return (uint32_t)getpid();
}

/* UTF-16 (as CharSet.Unicode marshals strings) to UTF-8. */
static char *utf8(const uint16_t *s) {
  size_t n = 0;
  while (s[n]) n++;
  char *out = malloc(n * 3 + 1), *o = out;
  for (size_t i = 0; i < n; i++) {
    uint32_t c = s[i];
    if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
    if (c < 0x80) *o++ = c;
    else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 63); }
    else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
    else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 63); *o++ = 0x80 | (c >> 6 & 63); *o++ = 0x80 | (c & 63); }
  }
  *o = 0;
  return out;
}

/* Compares text[0..length), spaces around it ignored, with name, ignoring case. */
static int same(const char *text, long length, const char *name) {
  while (length && (*text == ' ' || *text == '\t')) text++, length--;
  while (length && (text[length - 1] == ' ' || text[length - 1] == '\t')) length--;
  return (size_t)length == strlen(name) && strncasecmp(text, name, length) == 0;
}

/* Sets key=value in [section] of the file: replaces the key's line, else adds it after the
 * section's last line, else adds the section at the end. Every other line stays as it was. */
int WritePrivateProfileString(const uint16_t *section16, const uint16_t *key16, const uint16_t *value16, const uint16_t *path16) {
  if (!section16 || !key16 || !value16 || !path16) return 0;
  char *section = utf8(section16), *key = utf8(key16), *value = utf8(value16), *path = utf8(path16), *text = NULL;
  long n = 0;
  FILE *f = fopen(path, "rb");
  if (f) {
    fseek(f, 0, SEEK_END); n = ftell(f); rewind(f);
    text = malloc(n + 1); n = (long)fread(text, 1, n, f); fclose(f);
  }
  size_t o = 0, added = strlen(section) + strlen(key) + strlen(value) + 12;
  char *out = malloc(n + added), *entry = malloc(added);
  int length = snprintf(entry, added, "%s=%s\r\n", key, value), in = 0, done = 0;
  long insert = -1;
  for (long i = 0; i <= n; ) {
    long end = i, next;
    while (end < n && text[end] != '\n') end++;
    next = end < n ? end + 1 : end;
    long content = end - i - (end > i && text[end - 1] == '\r');
    const char *line = text ? text + i : "", *equals = memchr(line, '=', content), *close = memchr(line, ']', content);
    long skip = 0;
    while (skip < content && (line[skip] == ' ' || line[skip] == '\t')) skip++;
    if (i == n || (skip < content && line[skip] == '[')) {
      if (in && !done) {
        if (insert > 0 && out[insert - 1] != '\n') { memmove(out + insert + 2, out + insert, o - insert); memcpy(out + insert, "\r\n", 2); o += 2; insert += 2; }
        memmove(out + insert + length, out + insert, o - insert); memcpy(out + insert, entry, length); o += length; done = 1;
      }
      if (i == n) break;
      in = close && same(line + skip + 1, close - line - skip - 1, section);
    } else if (in && !done && equals && same(line, equals - line, key)) {
      memcpy(out + o, entry, length - (end == n ? 2 : 0)); o += length - (end == n ? 2 : 0); done = 1; i = next;
      continue;
    }
    memcpy(out + o, line, next - i); o += next - i;
    if (in && skip < content) insert = o;
    i = next;
  }
  if (!done) {
    if (o && out[o - 1] != '\n') { memcpy(out + o, "\r\n", 2); o += 2; }
    o += sprintf(out + o, "[%s]\r\n%s", section, entry);
  }
  f = fopen(path, "wb");
  int ok = f && fwrite(out, 1, o, f) == o;
  if (f && fclose(f) != 0) ok = 0;
  free(section); free(key); free(value); free(path); free(text); free(out); free(entry);
  return ok;
}
