/*
 * 替身：Windows 的 user32.dll 与 winmm.dll（本程序 DllImport 的那几个函数）。
 * Stand-in for the Windows DLL calls under src, built by stubs/Stubs.targets as libwin32stub.so and
 * mapped by the <dllmap> entries of ZALTENIA.exe.config (user32.dll, User32.dll, "user32.dll ", winmm.dll).
 *   user32: FindWindow (top-level X11 window by title, libX11 loaded at run time), SendMessage
 *           (WM_COPYDATA is logged; another process's window cannot take our pointer), ShowWindow and
 *           SwitchToThisWindow (on the X11 window), SetWindowLong / GetWindowLong (kept in memory).
 *   winmm:  mciSendString for waveaudio recording: set / open new / record / stop / save / close.
 *           There is no microphone: "save" writes a valid silent PCM WAV as long as the recording ran.
 * Strings arrive as UTF-8 (Mono marshals Ansi / Auto that way on Unix).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>
#include <time.h>
#include <errno.h>
#include <pthread.h>
#include <dlfcn.h>
#include <sys/stat.h>

#define EXPORT __attribute__((visibility("default")))

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

/* ---------------- X11, loaded only when a window call needs it ---------------- */
typedef unsigned long XID;
typedef struct {
	int type; unsigned long serial; int send_event; void *display; XID window;
	XID message_type; int format; long l[5];
} XClientMsg;
typedef union { int type; XClientMsg xclient; long pad[24]; } XEv;
typedef struct { int x, y, width, height, border_width, depth; void *visual; XID root;
	int c_class, bit_gravity, win_gravity, backing_store; unsigned long backing_planes, backing_pixel;
	int save_under; XID colormap; int map_installed, map_state; long all_event_masks, your_event_mask,
	do_not_propagate_mask; int override_redirect; void *screen; } XWinAttrs;

static struct {
	int tried; void *dpy;
	void *(*OpenDisplay)(const char *);
	XID (*DefaultRootWindow)(void *);
	int (*QueryTree)(void *, XID, XID *, XID *, XID **, unsigned *);
	XID (*InternAtom)(void *, const char *, int);
	int (*GetWindowProperty)(void *, XID, XID, long, long, int, XID, XID *, int *, unsigned long *,
		unsigned long *, unsigned char **);
	int (*Free)(void *);
	int (*MapRaised)(void *, XID);
	int (*UnmapWindow)(void *, XID);
	int (*IconifyWindow)(void *, XID, int);
	int (*GetWindowAttributes)(void *, XID, XWinAttrs *);
	int (*SendEvent)(void *, XID, int, long, XEv *);
	int (*Flush)(void *);
	void *(*SetErrorHandler)(int (*)(void *, void *));
} X;

/* 我们自己那条连接上的 X 错误（窗口刚被关掉等）忽略，别的连接交给原来的处理者 */
static int (*prev_handler)(void *, void *);
static int x_error(void *dpy, void *ev) { return dpy == X.dpy || !prev_handler ? 0 : prev_handler(dpy, ev); }

static int x_open(void)
{
	if (!X.tried) {
		X.tried = 1;
		void *h = dlopen("libX11.so.6", RTLD_LAZY);
		if (!h) return 0;
#define SYM(n) *(void **)&X.n = dlsym(h, "X" #n)
		SYM(OpenDisplay); SYM(DefaultRootWindow); SYM(QueryTree); SYM(InternAtom); SYM(GetWindowProperty);
		SYM(Free); SYM(MapRaised); SYM(UnmapWindow); SYM(IconifyWindow); SYM(GetWindowAttributes);
		SYM(SendEvent); SYM(Flush); SYM(SetErrorHandler);
#undef SYM
		if (X.OpenDisplay && X.SetErrorHandler && getenv("DISPLAY")) X.dpy = X.OpenDisplay(NULL);
		if (X.dpy) *(void **)&prev_handler = X.SetErrorHandler(x_error);
	}
	return X.dpy != NULL;
}

/* 读窗口的一个字符串属性（UTF8_STRING 或 STRING），调用方 free */
static char *x_prop(XID w, const char *name)
{
	XID type; int fmt; unsigned long n, rest; unsigned char *data = NULL; char *s = NULL;
	if (X.GetWindowProperty(X.dpy, w, X.InternAtom(X.dpy, name, 0), 0, 1024, 0, 0 /* AnyPropertyType */,
			&type, &fmt, &n, &rest, &data) == 0 && data) {
		if (fmt == 8) { s = malloc(n + 1); memcpy(s, data, n); s[n] = 0; }
		X.Free(data);
	}
	return s;
}

static int x_matches(XID w, const char *cls, const char *title)
{
	int ok = 1;
	if (title) {
		char *t = x_prop(w, "_NET_WM_NAME");
		if (!t) t = x_prop(w, "WM_NAME");
		ok = t && strcmp(t, title) == 0;
		free(t);
	}
	if (ok && cls) {   /* WM_CLASS = "res_name\0res_class\0" */
		char *c = x_prop(w, "WM_CLASS");
		ok = c && (strcmp(c, cls) == 0 || strcmp(c + strlen(c) + 1, cls) == 0);
		free(c);
	}
	return ok;
}

static XID x_find(XID w, const char *cls, const char *title, int depth)
{
	XID root, parent, *kids = NULL, found = 0; unsigned n = 0;
	if (depth > 0 && x_matches(w, cls, title)) return w;
	if (depth > 3 || !X.QueryTree(X.dpy, w, &root, &parent, &kids, &n)) return 0;
	for (unsigned i = n; i-- > 0 && !found;)   /* topmost first */
		found = x_find(kids[i], cls, title, depth + 1);
	if (kids) X.Free(kids);
	return found;
}

EXPORT intptr_t FindWindow(const char *lpClassName, const char *lpWindowName)
{
	intptr_t r = 0;
	pthread_mutex_lock(&lock);
	if ((lpClassName || lpWindowName) && x_open())
		r = (intptr_t)x_find(X.DefaultRootWindow(X.dpy), lpClassName, lpWindowName, 0);
	pthread_mutex_unlock(&lock);
	return r;
}
EXPORT intptr_t FindWindowA(const char *c, const char *t) { return FindWindow(c, t); }

typedef struct { intptr_t dwData; int32_t cbData; const char *lpData; } COPYDATASTRUCT;
#define WM_COPYDATA 0x004A

EXPORT int SendMessage(int hWnd, int Msg, int wParam, COPYDATASTRUCT *lParam)
{
	if (Msg == WM_COPYDATA && lParam)
		fprintf(stderr, "user32: SendMessage(0x%x, WM_COPYDATA, %d, {dwData=%ld, cbData=%d, \"%s\"}): "
			"not delivered (%s)\n", hWnd, wParam, (long)lParam->dwData, lParam->cbData,
			lParam->lpData ? lParam->lpData : "", hWnd ? "the stand-in has no message queue" : "no window");
	else
		fprintf(stderr, "user32: SendMessage(0x%x, 0x%x, %d): not delivered\n", hWnd, Msg, wParam);
	return 0;   /* 没有窗口处理该消息 */
}
EXPORT int SendMessageA(int h, int m, int w, COPYDATASTRUCT *l) { return SendMessage(h, m, w, l); }

/* ShowWindow：按 nCmdShow 显示 / 隐藏 / 最小化 X11 窗口；返回窗口此前是否可见 */
EXPORT int ShowWindow(intptr_t hwnd, int nCmdShow)
{
	int was = 0;
	pthread_mutex_lock(&lock);
	XWinAttrs a;
	if (hwnd && x_open() && X.GetWindowAttributes(X.dpy, (XID)hwnd, &a)) {
		was = a.map_state == 2;   /* IsViewable */
		if (nCmdShow == 0) X.UnmapWindow(X.dpy, (XID)hwnd);                             /* SW_HIDE */
		else if (nCmdShow == 2 || nCmdShow == 6 || nCmdShow == 7) X.IconifyWindow(X.dpy, (XID)hwnd, 0);
		else X.MapRaised(X.dpy, (XID)hwnd);
		X.Flush(X.dpy);
	}
	pthread_mutex_unlock(&lock);
	return was;
}

/* SwitchToThisWindow：抬起窗口并请窗口管理器激活它（_NET_ACTIVE_WINDOW） */
EXPORT void SwitchToThisWindow(intptr_t hwnd, int fAltTab)
{
	pthread_mutex_lock(&lock);
	XWinAttrs a;
	if (hwnd && x_open() && X.GetWindowAttributes(X.dpy, (XID)hwnd, &a)) {
		XEv e; memset(&e, 0, sizeof e);
		e.xclient.type = 33;   /* ClientMessage */
		e.xclient.window = (XID)hwnd;
		e.xclient.message_type = X.InternAtom(X.dpy, "_NET_ACTIVE_WINDOW", 0);
		e.xclient.format = 32;
		e.xclient.l[0] = 2;    /* source: pager */
		X.MapRaised(X.dpy, (XID)hwnd);
		X.SendEvent(X.dpy, X.DefaultRootWindow(X.dpy), 0, (1L << 19) | (1L << 20), &e);
		X.Flush(X.dpy);
	}
	pthread_mutex_unlock(&lock);
}

/* ---------------- SetWindowLong / GetWindowLong：按 (hWnd, nIndex) 存在内存里 ---------------- */
typedef struct WinLong { intptr_t hwnd; int index, value; struct WinLong *next; } WinLong;
static WinLong *longs;

static WinLong *find_long(intptr_t hwnd, int index, int create)
{
	for (WinLong *p = longs; p; p = p->next)
		if (p->hwnd == hwnd && p->index == index) return p;
	if (!create) return NULL;
	WinLong *p = calloc(1, sizeof *p);
	p->hwnd = hwnd; p->index = index; p->next = longs; longs = p;
	return p;
}

EXPORT int SetWindowLong(intptr_t hWnd, int nIndex, int dwNewLong)
{
	pthread_mutex_lock(&lock);
	WinLong *p = find_long(hWnd, nIndex, 1);
	int old = p->value;
	p->value = dwNewLong;
	pthread_mutex_unlock(&lock);
	return old;   /* 与 Windows 一样返回旧值 */
}

EXPORT int GetWindowLong(intptr_t hWnd, int nIndex)
{
	pthread_mutex_lock(&lock);
	WinLong *p = find_long(hWnd, nIndex, 0);
	int v = p ? p->value : 0;
	pthread_mutex_unlock(&lock);
	return v;
}
EXPORT int SetWindowLongA(intptr_t h, int i, int v) { return SetWindowLong(h, i, v); }
EXPORT int GetWindowLongA(intptr_t h, int i) { return GetWindowLong(h, i); }

/* ---------------- winmm: mciSendString（waveaudio 录音） ---------------- */
#define MCIERR_INVALID_DEVICE_ID   257
#define MCIERR_UNRECOGNIZED_COMMAND 261
#define MCIERR_DEVICE_OPEN         265
#define MCIERR_MISSING_PARAMETER   417
#define MCIERR_FILE_NOT_SAVED      286
#define MCIERR_OUT_OF_MEMORY       264

typedef struct { int bits, rate, channels; } WaveFmt;
typedef struct Dev {
	char alias[64]; WaveFmt fmt;
	int recording; double started, seconds;   /* 已录的秒数 */
	struct Dev *next;
} Dev;
static Dev *devs;
static WaveFmt wave_defaults = { 8, 11025, 1 };   /* MCI waveaudio 的缺省格式 */

static double now_s(void)
{
	struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t);
	return t.tv_sec + t.tv_nsec / 1e9;
}

static Dev *dev_find(const char *alias)
{
	for (Dev *d = devs; d; d = d->next)
		if (strcasecmp(d->alias, alias) == 0) return d;
	return NULL;
}

static double dev_seconds(Dev *d) { return d->seconds + (d->recording ? now_s() - d->started : 0); }

static void put32(FILE *f, uint32_t v) { unsigned char b[4] = { v, v >> 8, v >> 16, v >> 24 }; fwrite(b, 1, 4, f); }
static void put16(FILE *f, uint16_t v) { unsigned char b[2] = { v, v >> 8 }; fwrite(b, 1, 2, f); }

/* 把路径里的 '\' 换成 '/'，并建出缺少的上级目录 */
static void unix_path(char *p)
{
	for (char *c = p; *c; c++) if (*c == '\\') *c = '/';
	for (char *c = p + 1; *c; c++)
		if (*c == '/') { *c = 0; mkdir(p, 0777); *c = '/'; }
}

static int save_wav(Dev *d, char *path)
{
	unix_path(path);
	FILE *f = fopen(path, "wb");
	if (!f) return MCIERR_FILE_NOT_SAVED;
	double secs = dev_seconds(d);
	if (secs > 3600) secs = 3600;
	int block = d->fmt.channels * d->fmt.bits / 8;
	uint32_t frames = (uint32_t)(secs * d->fmt.rate), size = frames * block;
	fwrite("RIFF", 1, 4, f); put32(f, 36 + size); fwrite("WAVEfmt ", 1, 8, f);
	put32(f, 16); put16(f, 1); put16(f, d->fmt.channels); put32(f, d->fmt.rate);
	put32(f, d->fmt.rate * block); put16(f, block); put16(f, d->fmt.bits);
	fwrite("data", 1, 4, f); put32(f, size);
	unsigned char buf[4096];
	memset(buf, d->fmt.bits == 8 ? 0x80 : 0, sizeof buf);   /* 静音 */
	for (uint32_t left = size; left > 0;) {
		uint32_t n = left < sizeof buf ? left : sizeof buf;
		fwrite(buf, 1, n, f); left -= n;
	}
	return fclose(f) == 0 ? 0 : MCIERR_FILE_NOT_SAVED;
}

/* 取下一个词（引号括起的算一个词），返回剩余部分 */
static char *word(char *s, char **out)
{
	while (*s == ' ' || *s == '\t') s++;
	*out = s;
	if (*s == '"') {
		*out = ++s;
		while (*s && *s != '"') s++;
	} else
		while (*s && *s != ' ' && *s != '\t') s++;
	if (*s) *s++ = 0;
	return s;
}

static int set_fmt(WaveFmt *f, char *rest)
{
	char *key, *val;
	rest = word(rest, &key);
	if (strcasecmp(key, "format") == 0) {   /* "format tag pcm"：只有 PCM */
		rest = word(rest, &key); word(rest, &val);
		return strcasecmp(val, "pcm") == 0 || strcmp(val, "1") == 0 ? 0 : MCIERR_UNRECOGNIZED_COMMAND;
	}
	word(rest, &val);
	int v = atoi(val);
	if (v <= 0) return MCIERR_MISSING_PARAMETER;
	if (strcasecmp(key, "bitpersample") == 0 || strcasecmp(key, "bitspersample") == 0) {
		if (v != 8 && v != 16) return MCIERR_UNRECOGNIZED_COMMAND;
		f->bits = v;
	} else if (strcasecmp(key, "samplespersec") == 0) f->rate = v;
	else if (strcasecmp(key, "channels") == 0) f->channels = v > 2 ? 2 : v;
	else return MCIERR_UNRECOGNIZED_COMMAND;
	return 0;
}

static int mci(char *s)
{
	char *cmd, *name;
	s = word(s, &cmd);
	s = word(s, &name);
	if (!*cmd) return MCIERR_UNRECOGNIZED_COMMAND;
	if (!*name) return MCIERR_MISSING_PARAMETER;
	Dev *d = dev_find(name);

	if (strcasecmp(cmd, "open") == 0) {   /* open new type waveaudio alias X */
		char *w, *type = NULL, *alias = NULL;
		if (strcasecmp(name, "new") != 0) return MCIERR_UNRECOGNIZED_COMMAND;
		while (*s) {
			s = word(s, &w);
			if (strcasecmp(w, "type") == 0) s = word(s, &type);
			else if (strcasecmp(w, "alias") == 0) s = word(s, &alias);
		}
		if (!type || strcasecmp(type, "waveaudio") != 0 || !alias || !*alias) return MCIERR_MISSING_PARAMETER;
		if (dev_find(alias)) return MCIERR_DEVICE_OPEN;
		if (!(d = calloc(1, sizeof *d))) return MCIERR_OUT_OF_MEMORY;
		snprintf(d->alias, sizeof d->alias, "%s", alias);
		d->fmt = wave_defaults;
		d->next = devs; devs = d;
		return 0;
	}
	if (strcasecmp(cmd, "set") == 0) {
		if (d) return d->recording ? MCIERR_DEVICE_OPEN : set_fmt(&d->fmt, s);
		/* "set wave ..." 在打开设备之前：记作下一个新设备的格式 */
		if (strcasecmp(name, "wave") == 0 || strcasecmp(name, "waveaudio") == 0) return set_fmt(&wave_defaults, s);
		return MCIERR_INVALID_DEVICE_ID;
	}
	if (strcasecmp(cmd, "close") == 0 && strcasecmp(name, "all") == 0) {
		while (devs) { Dev *n = devs->next; free(devs); devs = n; }
		return 0;
	}
	if (strcasecmp(cmd, "record") && strcasecmp(cmd, "stop") && strcasecmp(cmd, "pause") && strcasecmp(cmd, "save")
			&& strcasecmp(cmd, "close"))
		return MCIERR_UNRECOGNIZED_COMMAND;
	if (!d) return MCIERR_INVALID_DEVICE_ID;
	if (strcasecmp(cmd, "record") == 0) {
		if (!d->recording) { d->recording = 1; d->started = now_s(); }
		return 0;
	}
	if (strcasecmp(cmd, "stop") == 0 || strcasecmp(cmd, "pause") == 0) {
		d->seconds = dev_seconds(d); d->recording = 0;
		return 0;
	}
	if (strcasecmp(cmd, "save") == 0) {
		while (*s == ' ') s++;
		if (*s == '"') { s++; char *q = strrchr(s, '"'); if (q) *q = 0; }
		return *s ? save_wav(d, s) : MCIERR_MISSING_PARAMETER;
	}
	if (strcasecmp(cmd, "close") == 0) {
		for (Dev **p = &devs; *p; p = &(*p)->next)
			if (*p == d) { *p = d->next; break; }
		free(d);
		return 0;
	}
	return MCIERR_UNRECOGNIZED_COMMAND;
}

EXPORT int mciSendString(const char *lpstrCommand, char *lpstrReturnString, int uReturnLength, int hwndCallback)
{
	if (lpstrReturnString && uReturnLength > 0) lpstrReturnString[0] = 0;
	if (!lpstrCommand) return MCIERR_UNRECOGNIZED_COMMAND;
	char *s = strdup(lpstrCommand);
	if (!s) return MCIERR_OUT_OF_MEMORY;
	pthread_mutex_lock(&lock);
	int r = mci(s);
	pthread_mutex_unlock(&lock);
	free(s);
	return r;
}
EXPORT int mciSendStringA(const char *c, char *r, int n, int h) { return mciSendString(c, r, n, h); }
