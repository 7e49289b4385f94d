/* Stand-in for the Windows shell's folder dialog: ole32.dll CoCreateInstance of the FileOpenDialog
   class, with the IFileOpenDialog and IShellItem methods in the order the installer's FolderPicker
   (Standalone3.cs) declares them. Built as out/ole32.dll; Mono maps ole32.dll here, and kernel32's
   GetConsoleWindow to out/kernel32.dll, through out/mono.config (mono --config). Show asks on the
   terminal for a folder path; an empty answer is the dialog's cancel. GetDisplayName's string is
   malloc'd, as Mono's Marshal.FreeCoTaskMem frees with free(). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

typedef int32_t HRESULT;
typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define S_OK 0
#define E_NOTIMPL ((HRESULT)0x80004001)
#define E_NOINTERFACE ((HRESULT)0x80004002)
#define E_POINTER ((HRESULT)0x80004003)
#define E_OUTOFMEMORY ((HRESULT)0x8007000E)
#define E_UNEXPECTED ((HRESULT)0x8000FFFF)
#define CLASS_NOT_REGISTERED ((HRESULT)0x80040154)
#define CANCELLED ((HRESULT)0x800704C7) /* HRESULT_FROM_WIN32(ERROR_CANCELLED) */

static const GUID IID_IUnknown = { 0x00000000, 0x0000, 0x0000, { 0xC0, 0, 0, 0, 0, 0, 0, 0x46 } };
static const GUID CLSID_FileOpenDialog = { 0xDC1C5A9C, 0xE88A, 0x4DDE, { 0xA5, 0xA1, 0x60, 0xF8, 0x2A, 0x20, 0xAE, 0xF7 } };
static const GUID IID_IFileOpenDialog = { 0xD57C7288, 0xD4AD, 0x4768, { 0xBE, 0x02, 0x9D, 0x96, 0x95, 0x32, 0xD9, 0x60 } };
static const GUID IID_IShellItem = { 0x43826D1E, 0xE718, 0x42EE, { 0xBC, 0x55, 0xA1, 0xE2, 0x61, 0xC3, 0x7B, 0xFE } };

typedef struct Object {
    void *const *vtable;
    const GUID *iid;
    uint32_t refs, options;
    WCHAR *title, *path;
} Object;

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s[n]) n++; return n; }

static WCHAR *wdup(const WCHAR *s) {
    size_t size = (wlen(s) + 1) * sizeof(WCHAR);
    WCHAR *copy = malloc(size);
    if (copy) memcpy(copy, s, size);
    return copy;
}

static void write_utf8(const WCHAR *s) {
    for (; s && *s; s++) {
        uint32_t c = *s; unsigned char b[4]; int n;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        if (c < 0x80) { b[0] = c; n = 1; }
        else if (c < 0x800) { b[0] = 0xC0 | c >> 6; b[1] = 0x80 | (c & 0x3F); n = 2; }
        else if (c < 0x10000) { b[0] = 0xE0 | c >> 12; b[1] = 0x80 | (c >> 6 & 0x3F); b[2] = 0x80 | (c & 0x3F); n = 3; }
        else { b[0] = 0xF0 | c >> 18; b[1] = 0x80 | (c >> 12 & 0x3F); b[2] = 0x80 | (c >> 6 & 0x3F); b[3] = 0x80 | (c & 0x3F); n = 4; }
        if (write(STDOUT_FILENO, b, n) < 0) return;
    }
}

/* One line from standard input, read a byte at a time so that nothing after it is taken from
   the program's own console input, decoded from UTF-8. NULL at end of input. */
static WCHAR *read_line(void) {
    size_t length = 0, capacity = 64; char c;
    WCHAR *line = malloc(capacity * sizeof(WCHAR));
    uint32_t code = 0; int pending = 0; ssize_t got;
    if (!line) return NULL;
    while ((got = read(STDIN_FILENO, &c, 1)) == 1 && c != '\n') {
        unsigned char b = (unsigned char)c;
        if (b == '\r') continue;
        if (pending && (b & 0xC0) == 0x80) { code = code << 6 | (b & 0x3F); if (--pending) continue; }
        else if (b >= 0xF0) { code = b & 0x07; pending = 3; continue; }
        else if (b >= 0xE0) { code = b & 0x0F; pending = 2; continue; }
        else if (b >= 0xC0) { code = b & 0x1F; pending = 1; continue; }
        else code = b;
        if (length + 3 > capacity) { WCHAR *bigger = realloc(line, (capacity *= 2) * sizeof(WCHAR)); if (!bigger) break; line = bigger; }
        if (code >= 0x10000) { code -= 0x10000; line[length++] = 0xD800 | code >> 10; line[length++] = 0xDC00 | (code & 0x3FF); }
        else line[length++] = code;
    }
    if (got != 1 && length == 0) { free(line); return NULL; }
    line[length] = 0;
    return line;
}

static HRESULT not_implemented(void) { return E_NOTIMPL; }

static HRESULT query_interface(Object *self, const GUID *iid, void **result) {
    if (!result) return E_POINTER;
    if (memcmp(iid, &IID_IUnknown, sizeof(GUID)) && memcmp(iid, self->iid, sizeof(GUID))) { *result = NULL; return E_NOINTERFACE; }
    self->refs++;
    *result = self;
    return S_OK;
}

static uint32_t add_ref(Object *self) { return ++self->refs; }

static uint32_t release(Object *self) {
    uint32_t left = --self->refs;
    if (!left) { free(self->title); free(self->path); free(self); }
    return left;
}

/* The terminal is put back into line mode with echo for the answer, then restored. */
static HRESULT show(Object *self, void *owner) {
    struct termios saved, line;
    int terminal = tcgetattr(STDIN_FILENO, &saved) == 0;
    WCHAR *answer;
    (void)owner;
    write_utf8(self->title);
    if (write(STDOUT_FILENO, "\n> ", 3) < 0) return E_UNEXPECTED;
    if (terminal) { line = saved; line.c_lflag |= ICANON | ECHO; line.c_iflag |= ICRNL; tcsetattr(STDIN_FILENO, TCSANOW, &line); }
    answer = read_line();
    if (terminal) tcsetattr(STDIN_FILENO, TCSANOW, &saved);
    if (!answer || !answer[0]) { free(answer); return CANCELLED; }
    free(self->path);
    self->path = answer;
    return S_OK;
}

static HRESULT set_options(Object *self, uint32_t options) { self->options = options; return S_OK; }

static HRESULT get_options(Object *self, uint32_t *options) {
    if (!options) return E_POINTER;
    *options = self->options;
    return S_OK;
}

static HRESULT set_title(Object *self, const WCHAR *title) {
    WCHAR *copy = wdup(title);
    if (!copy) return E_OUTOFMEMORY;
    free(self->title);
    self->title = copy;
    return S_OK;
}

static HRESULT set_ok_button_label(Object *self, const WCHAR *text) { (void)self; (void)text; return S_OK; }

static HRESULT get_display_name(Object *self, uint32_t type, WCHAR **name) {
    (void)type;
    if (!name) return E_POINTER;
    return (*name = wdup(self->path)) ? S_OK : E_OUTOFMEMORY;
}

static void *const shell_item_vtable[] = {
    (void *)query_interface, (void *)add_ref, (void *)release,
    (void *)not_implemented, /* BindToHandler */
    (void *)not_implemented, /* GetParent */
    (void *)get_display_name,
    (void *)not_implemented, /* GetAttributes */
    (void *)not_implemented, /* Compare */
};

static HRESULT get_result(Object *self, Object **item) {
    Object *result;
    if (!item) return E_POINTER;
    if (!self->path) return E_UNEXPECTED;
    if (!(result = calloc(1, sizeof *result)) || !(result->path = wdup(self->path))) { free(result); return E_OUTOFMEMORY; }
    result->vtable = shell_item_vtable;
    result->iid = &IID_IShellItem;
    result->refs = 1;
    *item = result;
    return S_OK;
}

static void *const file_open_dialog_vtable[] = {
    (void *)query_interface, (void *)add_ref, (void *)release,
    (void *)show,
    (void *)not_implemented, /* SetFileTypes */
    (void *)not_implemented, /* SetFileTypeIndex */
    (void *)not_implemented, /* GetFileTypeIndex */
    (void *)not_implemented, /* Advise */
    (void *)not_implemented, /* Unadvise */
    (void *)set_options,
    (void *)get_options,
    (void *)not_implemented, /* SetDefaultFolder */
    (void *)not_implemented, /* SetFolder */
    (void *)not_implemented, /* GetFolder */
    (void *)not_implemented, /* GetCurrentSelection */
    (void *)not_implemented, /* SetFileName */
    (void *)not_implemented, /* GetFileName */
    (void *)set_title,
    (void *)set_ok_button_label,
    (void *)not_implemented, /* SetFileNameLabel */
    (void *)get_result,
};

HRESULT CoCreateInstance(const GUID *clsid, void *outer, uint32_t context, const GUID *iid, void **result) {
    Object *dialog;
    HRESULT hr;
    (void)outer; (void)context;
    if (!result) return E_POINTER;
    *result = NULL;
    if (memcmp(clsid, &CLSID_FileOpenDialog, sizeof(GUID))) return CLASS_NOT_REGISTERED;
    if (!(dialog = calloc(1, sizeof *dialog))) return E_OUTOFMEMORY;
    dialog->vtable = file_open_dialog_vtable;
    dialog->iid = &IID_IFileOpenDialog;
    dialog->refs = 1;
    hr = query_interface(dialog, iid, result);
    release(dialog);
    return hr;
}

