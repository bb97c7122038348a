/*
 * Stand-in for the Windows print system's native libraries, for running AlivePrintSpooler off Windows:
 * winspool.drv (the print spooler API), prntvpt.dll (PrintTicket to DEVMODE), shlwapi.dll
 * (SHCreateMemStream) and libcups (what System.Drawing prints through on Linux). The build lays this one
 * library beside the program under each of those names.
 *
 * Every answer comes from the plain files under $SPOOL_STANDIN_DIR (the current folder when unset):
 *   printers/<name>/info              key=value lines: driver, port, processor, datatype, attributes, status
 *   printers/<name>/devmode           the queue's DEVMODEW; absent, a blank 220-byte one naming the printer
 *   printers/<name>/papers            optional, "<id> <width> <height> <name>" a line, tenths of mm
 *   printers/<name>/data/<key>/<value> printer data: 4-byte little-endian REG_ type, then the data
 *   printers/<name>/jobs/<n>.ps, <n>.options   the jobs cupsPrintFile received
 * Failures of the winspool calls put the Windows error code in errno, where SetLastError=true finds it.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <ftw.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int BOOL;
typedef int32_t HRESULT;

#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INVALID_HANDLE 6
#define ERROR_NOT_SUPPORTED 50
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_INVALID_LEVEL 124
#define ERROR_MORE_DATA 234
#define ERROR_INVALID_PRINTER_NAME 1801
#define ERROR_PRINTER_ALREADY_EXISTS 1802
#define HRESULT_FROM_WIN32(e) ((HRESULT)(0x80070000u | (e)))
#define E_POINTER ((HRESULT)0x80004003u)

#define DC_PAPERS 2
#define DC_PAPERSIZE 3
#define DC_PAPERNAMES 16

/* ---------------------------------------------------------------- files and strings */

static const char *root(void)
{
    const char *r = getenv("SPOOL_STANDIN_DIR");
    return r && *r ? r : ".";
}

static char *str_printf(const char *fmt, const char *a, const char *b, const char *c)
{
    char *s = NULL;
    if (asprintf(&s, fmt, a, b, c) < 0) return NULL;
    return s;
}

/* UTF-16 (what CharSet.Unicode hands over) to a new UTF-8 string. */
static char *utf8(const WCHAR *w)
{
    size_t n = 0, o = 0;
    if (!w) return NULL;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) s[o++] = (char)c;
        else if (c < 0x800) { s[o++] = (char)(0xC0 | c >> 6); s[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { s[o++] = (char)(0xE0 | c >> 12); s[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); s[o++] = (char)(0x80 | (c & 0x3F)); }
        else { s[o++] = (char)(0xF0 | c >> 18); s[o++] = (char)(0x80 | ((c >> 12) & 0x3F)); s[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); s[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    s[o] = 0;
    return s;
}

/* Writes s as UTF-16 with its terminator into dst (when not NULL); returns the UTF-16 units written. */
static size_t put_utf16(WCHAR *dst, const char *s)
{
    const unsigned char *p = (const unsigned char *)(s ? s : "");
    size_t n = 0;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) { c = ((c & 7) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F); p += 3; }
        else if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 15) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 31) << 6) | (p[0] & 0x3F); p += 1; }
        if (c >= 0x10000) {
            if (dst) { dst[n] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10)); dst[n + 1] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
            n += 2;
        } else {
            if (dst) dst[n] = (WCHAR)c;
            n++;
        }
    }
    if (dst) dst[n] = 0;
    return n + 1;
}

static unsigned char *read_file(const char *path, size_t *len)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    size_t cap = 4096, n = 0, r;
    unsigned char *buf = malloc(cap);
    while ((r = fread(buf + n, 1, cap - n, f)) > 0) {
        n += r;
        if (n == cap) buf = realloc(buf, cap *= 2);
    }
    fclose(f);
    *len = n;
    return buf;
}

static int write_file(const char *path, const void *head, size_t head_len, const void *data, size_t len)
{
    FILE *f = fopen(path, "wb");
    if (!f) return -1;
    int ok = fwrite(head, 1, head_len, f) == head_len && fwrite(data, 1, len, f) == len;
    return fclose(f) == 0 && ok ? 0 : -1;
}

static int make_dirs(const char *path)
{
    char *p = strdup(path);
    for (char *s = p + 1; *s; s++)
        if (*s == '/') { *s = 0; mkdir(p, 0777); *s = '/'; }
    int rc = mkdir(p, 0777) == 0 || errno == EEXIST ? 0 : -1;
    free(p);
    return rc;
}

/* One path segment that stays inside its folder. */
static int valid_segment(const char *s)
{
    return s && *s && !strchr(s, '/') && !strchr(s, '\\') && strcmp(s, ".") && strcmp(s, "..");
}

static int printer_exists(const char *name)
{
    struct stat st;
    if (!valid_segment(name)) return 0;
    char *dir = str_printf("%s/printers/%s", root(), name, NULL);
    int ok = stat(dir, &st) == 0 && S_ISDIR(st.st_mode);
    free(dir);
    return ok;
}

/* The value of key in the printer's info file, or a new empty string. */
static char *info_get(const char *name, const char *key)
{
    char *path = str_printf("%s/printers/%s/info", root(), name, NULL);
    FILE *f = fopen(path, "r");
    free(path);
    char line[1024];
    size_t klen = strlen(key);
    while (f && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (strncmp(line, key, klen) == 0 && line[klen] == '=') {
            fclose(f);
            return strdup(line + klen + 1);
        }
    }
    if (f) fclose(f);
    return strdup("");
}

/* Sorted names in a folder: sub-folders when dirs, else regular files. */
static int list_dir(const char *path, int dirs, char ***names)
{
    struct dirent **ents;
    int n = scandir(path, &ents, NULL, alphasort), count = 0;
    *names = NULL;
    if (n < 0) return -1;
    *names = calloc((size_t)n + 1, sizeof(char *));
    for (int i = 0; i < n; i++) {
        struct stat st;
        char *full = str_printf("%s/%s", path, ents[i]->d_name, NULL);
        if (ents[i]->d_name[0] != '.' && stat(full, &st) == 0 && (dirs ? S_ISDIR(st.st_mode) : S_ISREG(st.st_mode)))
            (*names)[count++] = strdup(ents[i]->d_name);
        free(full);
        free(ents[i]);
    }
    free(ents);
    return count;
}

static void free_list(char **names, int n)
{
    for (int i = 0; i < n; i++) free(names[i]);
    free(names);
}

/* The queue's DEVMODEW, or a blank 220-byte one naming the printer. */
static unsigned char *load_devmode(const char *name, size_t *len)
{
    char *path = str_printf("%s/printers/%s/devmode", root(), name, NULL);
    unsigned char *dm = read_file(path, len);
    free(path);
    if (dm && *len >= 72) return dm;
    free(dm);
    dm = calloc(1, 220);
    WCHAR device[64] = {0};
    put_utf16(device, name);
    device[31] = 0;
    memcpy(dm, device, 62);
    dm[64] = 0x01; dm[65] = 0x04; /* dmSpecVersion 0x0401 */
    dm[68] = 220;                 /* dmSize */
    *len = 220;
    return dm;
}

/* ---------------------------------------------------------------- winspool.drv */

typedef struct { char *name; } PRINTER_HANDLE;

typedef struct {
    WCHAR *pServerName, *pPrinterName, *pShareName, *pPortName, *pDriverName, *pComment, *pLocation;
    void *pDevMode;
    WCHAR *pSepFile, *pPrintProcessor, *pDatatype, *pParameters;
    void *pSecurityDescriptor;
    DWORD Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status, cJobs, AveragePPM;
} PRINTER_INFO_2W;

typedef struct { void *pDevMode; } PRINTER_INFO_DEVMODE; /* PRINTER_INFO_8 and PRINTER_INFO_9 */

typedef struct {
    WCHAR *pValueName;
    DWORD cbValueName;
    DWORD dwType;
    unsigned char *pData;
    DWORD cbData;
} PRINTER_ENUM_VALUESW;

static char *place_at(char *base, size_t *off, const void *src, size_t len)
{
    char *p = base ? base + *off : NULL;
    if (p && src) memcpy(p, src, len);
    *off += len;
    return p;
}

static WCHAR *place_str(char *base, size_t *off, const char *s)
{
    WCHAR *p = base ? (WCHAR *)(base + *off) : NULL;
    *off += put_utf16(p, s) * sizeof(WCHAR);
    return p;
}

/*
 * Lays out one printer's PRINTER_INFO_2W: the struct at info, its DEVMODE and strings at base + *off.
 * With base NULL it only measures.
 */
static void layout_info2(const char *name, PRINTER_INFO_2W *info, char *base, size_t *off)
{
    size_t dm_len;
    unsigned char *dm = load_devmode(name, &dm_len);
    char *driver = info_get(name, "driver"), *port = info_get(name, "port"), *processor = info_get(name, "processor");
    char *datatype = info_get(name, "datatype"), *attributes = info_get(name, "attributes"), *status = info_get(name, "status");

    *off = (*off + 7) & ~(size_t)7;
    void *pDevMode = place_at(base, off, dm, dm_len);
    *off = (*off + 1) & ~(size_t)1;
    WCHAR *pName = place_str(base, off, name), *pPort = place_str(base, off, port), *pDriver = place_str(base, off, driver);
    WCHAR *pProcessor = place_str(base, off, processor), *pDatatype = place_str(base, off, datatype);
    if (info) {
        memset(info, 0, sizeof *info);
        info->pPrinterName = pName;
        info->pPortName = pPort;
        info->pDriverName = pDriver;
        info->pDevMode = pDevMode;
        info->pPrintProcessor = pProcessor;
        info->pDatatype = pDatatype;
        info->Attributes = (DWORD)strtoul(attributes, NULL, 0);
        info->Status = (DWORD)strtoul(status, NULL, 0);
    }
    free(dm); free(driver); free(port); free(processor); free(datatype); free(attributes); free(status);
}

BOOL EnumPrintersW(DWORD flags, WCHAR *name, DWORD level, unsigned char *buf, DWORD cb, DWORD *needed, DWORD *returned)
{
    (void)flags; (void)name;
    *needed = 0;
    *returned = 0;
    if (level != 2) { errno = ERROR_INVALID_LEVEL; return 0; }

    char *dir = str_printf("%s/printers", root(), NULL, NULL), **names;
    int n = list_dir(dir, 1, &names);
    free(dir);
    if (n < 0) n = 0;

    size_t off = (size_t)n * sizeof(PRINTER_INFO_2W);
    for (int i = 0; i < n; i++) layout_info2(names[i], NULL, NULL, &off);
    *needed = (DWORD)off;
    if (!buf || cb < off) {
        free_list(names, n);
        errno = ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }

    off = (size_t)n * sizeof(PRINTER_INFO_2W);
    for (int i = 0; i < n; i++) layout_info2(names[i], (PRINTER_INFO_2W *)buf + i, (char *)buf, &off);
    *returned = (DWORD)n;
    free_list(names, n);
    return 1;
}

BOOL OpenPrinterW(WCHAR *name, void **handle, void *defaults)
{
    (void)defaults;
    char *n = utf8(name);
    *handle = NULL;
    if (!printer_exists(n)) {
        free(n);
        errno = ERROR_INVALID_PRINTER_NAME;
        return 0;
    }
    PRINTER_HANDLE *h = malloc(sizeof *h);
    h->name = n;
    *handle = h;
    return 1;
}

BOOL ClosePrinter(PRINTER_HANDLE *h)
{
    if (!h) { errno = ERROR_INVALID_HANDLE; return 0; }
    free(h->name);
    free(h);
    return 1;
}

BOOL GetPrinterW(PRINTER_HANDLE *h, DWORD level, unsigned char *buf, DWORD cb, DWORD *needed)
{
    *needed = 0;
    if (!h) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (level != 2) { errno = ERROR_INVALID_LEVEL; return 0; }
    size_t off = sizeof(PRINTER_INFO_2W);
    layout_info2(h->name, NULL, NULL, &off);
    *needed = (DWORD)off;
    if (!buf || cb < off) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    off = sizeof(PRINTER_INFO_2W);
    layout_info2(h->name, (PRINTER_INFO_2W *)buf, (char *)buf, &off);
    return 1;
}

static int store_devmode(const char *name, const unsigned char *dm)
{
    size_t len = (size_t)(dm[68] | dm[69] << 8) + (size_t)(dm[70] | dm[71] << 8);
    char *path = str_printf("%s/printers/%s/devmode", root(), name, NULL);
    int rc = write_file(path, "", 0, dm, len);
    free(path);
    return rc;
}

/* Levels 8 (global) and 9 (per-user) both store the queue's one DEVMODE. */
BOOL SetPrinterW(PRINTER_HANDLE *h, DWORD level, unsigned char *info, DWORD command)
{
    (void)command;
    if (!h) { errno = ERROR_INVALID_HANDLE; return 0; }
    if (level != 8 && level != 9) { errno = ERROR_INVALID_LEVEL; return 0; }
    const unsigned char *dm = info ? ((PRINTER_INFO_DEVMODE *)info)->pDevMode : NULL;
    if (!dm) { errno = ERROR_INVALID_PARAMETER; return 0; }
    if (store_devmode(h->name, dm) != 0) { errno = ERROR_FILE_NOT_FOUND; return 0; }
    return 1;
}

void *AddPrinterW(WCHAR *server, DWORD level, unsigned char *buf)
{
    (void)server;
    if (level != 2) { errno = ERROR_INVALID_LEVEL; return NULL; }
    PRINTER_INFO_2W *info = (PRINTER_INFO_2W *)buf;
    char *name = utf8(info->pPrinterName);
    if (!valid_segment(name)) { free(name); errno = ERROR_INVALID_PRINTER_NAME; return NULL; }
    if (printer_exists(name)) { free(name); errno = ERROR_PRINTER_ALREADY_EXISTS; return NULL; }

    char *dir = str_printf("%s/printers/%s", root(), name, NULL);
    char *driver = utf8(info->pDriverName), *port = utf8(info->pPortName);
    char *processor = utf8(info->pPrintProcessor), *datatype = utf8(info->pDatatype);
    char *text = NULL, *path = str_printf("%s/info", dir, NULL, NULL);
    int len = asprintf(&text, "driver=%s\nport=%s\nprocessor=%s\ndatatype=%s\nattributes=0x%x\nstatus=0\n",
                       driver ? driver : "", port ? port : "", processor ? processor : "", datatype ? datatype : "",
                       info->Attributes);
    int rc = make_dirs(dir) == 0 && len >= 0 ? write_file(path, "", 0, text, (size_t)len) : -1;
    if (rc == 0 && info->pDevMode) rc = store_devmode(name, info->pDevMode);
    free(dir); free(driver); free(port); free(processor); free(datatype); free(text); free(path);
    if (rc != 0) { free(name); errno = ERROR_INVALID_PARAMETER; return NULL; }

    PRINTER_HANDLE *h = malloc(sizeof *h);
    h->name = name;
    return h;
}

static int remove_entry(const char *path, const struct stat *st, int flag, struct FTW *ftw)
{
    (void)st; (void)flag; (void)ftw;
    return remove(path);
}

BOOL DeletePrinter(PRINTER_HANDLE *h)
{
    if (!h) { errno = ERROR_INVALID_HANDLE; return 0; }
    char *dir = str_printf("%s/printers/%s", root(), h->name, NULL);
    int rc = nftw(dir, remove_entry, 16, FTW_DEPTH | FTW_PHYS);
    free(dir);
    if (rc != 0) { errno = ERROR_INVALID_PRINTER_NAME; return 0; }
    return 1;
}

/* The folder of a printer-data key; the key's backslashes become sub-folders. NULL if it would leave the data folder. */
static char *data_dir(PRINTER_HANDLE *h, const WCHAR *key)
{
    char *k = utf8(key);
    for (char *s = k; s && *s; s++) if (*s == '\\') *s = '/';
    int ok = k && *k && !strstr(k, "..") && k[0] != '/';
    char *dir = ok ? str_printf("%s/printers/%s/data/%s", root(), h->name, k) : NULL;
    free(k);
    return dir;
}

static char *value_path(PRINTER_HANDLE *h, const WCHAR *key, const WCHAR *value)
{
    char *dir = data_dir(h, key), *v = utf8(value);
    char *path = dir && valid_segment(v) ? str_printf("%s/%s", dir, v, NULL) : NULL;
    free(dir);
    free(v);
    return path;
}

DWORD GetPrinterDataExW(PRINTER_HANDLE *h, WCHAR *key, WCHAR *value, DWORD *type, unsigned char *data, DWORD size, DWORD *needed)
{
    *needed = 0;
    if (!h) return ERROR_INVALID_HANDLE;
    char *path = value_path(h, key, value);
    size_t len = 0;
    unsigned char *raw = path ? read_file(path, &len) : NULL;
    free(path);
    if (!raw || len < 4) { free(raw); return ERROR_FILE_NOT_FOUND; }

    if (type) *type = (DWORD)raw[0] | (DWORD)raw[1] << 8 | (DWORD)raw[2] << 16 | (DWORD)raw[3] << 24;
    *needed = (DWORD)(len - 4);
    DWORD rc = ERROR_SUCCESS;
    if (!data || size < len - 4) rc = ERROR_MORE_DATA;
    else memcpy(data, raw + 4, len - 4);
    free(raw);
    return rc;
}

DWORD SetPrinterDataExW(PRINTER_HANDLE *h, WCHAR *key, WCHAR *value, DWORD type, unsigned char *data, DWORD cb)
{
    if (!h) return ERROR_INVALID_HANDLE;
    char *dir = data_dir(h, key), *path = value_path(h, key, value);
    unsigned char head[4] = { type & 0xFF, type >> 8 & 0xFF, type >> 16 & 0xFF, type >> 24 & 0xFF };
    int rc = dir && path && make_dirs(dir) == 0 ? write_file(path, head, 4, data, cb) : -1;
    free(dir);
    free(path);
    return rc == 0 ? ERROR_SUCCESS : ERROR_INVALID_PARAMETER;
}

DWORD EnumPrinterDataExW(PRINTER_HANDLE *h, WCHAR *key, unsigned char *buf, DWORD cb, DWORD *needed, DWORD *returned)
{
    *needed = 0;
    *returned = 0;
    if (!h) return ERROR_INVALID_HANDLE;
    char *dir = data_dir(h, key), **names;
    int n = dir ? list_dir(dir, 0, &names) : -1;
    if (n < 0) { free(dir); return ERROR_FILE_NOT_FOUND; }

    unsigned char **raws = calloc((size_t)n + 1, sizeof *raws);
    size_t *lens = calloc((size_t)n + 1, sizeof *lens);
    size_t off = (size_t)n * sizeof(PRINTER_ENUM_VALUESW);
    for (int i = 0; i < n; i++) {
        char *path = str_printf("%s/%s", dir, names[i], NULL);
        raws[i] = read_file(path, &lens[i]);
        if (!raws[i] || lens[i] < 4) lens[i] = 4;
        free(path);
        off += put_utf16(NULL, names[i]) * sizeof(WCHAR) + (lens[i] - 4);
    }
    *needed = (DWORD)off;

    DWORD rc = ERROR_SUCCESS;
    if (!buf || cb < off) {
        rc = ERROR_MORE_DATA;
    } else {
        off = (size_t)n * sizeof(PRINTER_ENUM_VALUESW);
        for (int i = 0; i < n; i++) {
            PRINTER_ENUM_VALUESW *v = (PRINTER_ENUM_VALUESW *)buf + i;
            const unsigned char *raw = raws[i];
            size_t start = off;
            v->pValueName = place_str((char *)buf, &off, names[i]);
            v->cbValueName = (DWORD)(off - start);
            v->dwType = raw ? (DWORD)raw[0] | (DWORD)raw[1] << 8 | (DWORD)raw[2] << 16 | (DWORD)raw[3] << 24 : 0;
            v->cbData = (DWORD)(lens[i] - 4);
            v->pData = (unsigned char *)place_at((char *)buf, &off, raw ? raw + 4 : NULL, lens[i] - 4);
        }
        *returned = (DWORD)n;
    }
    for (int i = 0; i < n; i++) free(raws[i]);
    free(raws);
    free(lens);
    free_list(names, n);
    free(dir);
    return rc;
}

/* DC_PAPERS, DC_PAPERSIZE and DC_PAPERNAMES from the printer's papers file; -1 for anything else. */
int DeviceCapabilitiesW(WCHAR *device, WCHAR *port, int capability, unsigned char *output, void *devmode)
{
    (void)port; (void)devmode;
    char *name = utf8(device);
    if (!printer_exists(name)) { free(name); errno = ERROR_INVALID_PRINTER_NAME; return -1; }
    if (capability != DC_PAPERS && capability != DC_PAPERSIZE && capability != DC_PAPERNAMES) {
        free(name);
        errno = ERROR_NOT_SUPPORTED;
        return -1;
    }

    char *path = str_printf("%s/printers/%s/papers", root(), name, NULL);
    FILE *f = fopen(path, "r");
    free(path);
    free(name);
    int count = 0, id, width, height, used;
    char line[512];
    while (f && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "%d %d %d %n", &id, &width, &height, &used) < 3) continue;
        if (output && capability == DC_PAPERS) {
            uint16_t v = (uint16_t)id;
            memcpy(output + count * 2, &v, 2);
        } else if (output && capability == DC_PAPERSIZE) {
            int32_t point[2] = { width, height };
            memcpy(output + count * 8, point, 8);
        } else if (output) {
            WCHAR paper[128];
            memset(paper, 0, sizeof paper);
            put_utf16(paper, line + used);
            paper[63] = 0;
            memcpy(output + count * 128, paper, 128);
        }
        count++;
    }
    if (f) fclose(f);
    return count;
}

/* ---------------------------------------------------------------- prntvpt.dll and shlwapi.dll */

HRESULT PTOpenProvider(WCHAR *printer, DWORD version, void **provider)
{
    (void)version;
    char *name = utf8(printer);
    *provider = NULL;
    if (!printer_exists(name)) { free(name); return HRESULT_FROM_WIN32(ERROR_INVALID_PRINTER_NAME); }
    PRINTER_HANDLE *h = malloc(sizeof *h);
    h->name = name;
    *provider = h;
    return 0;
}

/* The converted DEVMODE is a copy of the queue's own; the ticket stream is only checked for presence. */
HRESULT PTConvertPrintTicketToDevMode(PRINTER_HANDLE *provider, void *ticket, int base_type, int scope,
                                      DWORD *cb, void **devmode, void **error_message)
{
    (void)base_type; (void)scope;
    if (error_message) *error_message = NULL;
    if (!provider || !ticket) return E_POINTER;
    size_t len;
    *devmode = load_devmode(provider->name, &len);
    *cb = (DWORD)len;
    return 0;
}

HRESULT PTReleaseMemory(void *buffer)
{
    free(buffer);
    return 0;
}

HRESULT PTCloseProvider(PRINTER_HANDLE *provider)
{
    return ClosePrinter(provider) ? 0 : HRESULT_FROM_WIN32(ERROR_INVALID_HANDLE);
}

/* A minimal IStream: the IUnknown slots, counting references, over a copy of the data. */
typedef struct MEM_STREAM {
    void **vtable;
    int refs;
    size_t len;
    unsigned char *data;
} MEM_STREAM;

static HRESULT stream_query_interface(MEM_STREAM *s, const void *iid, void **out)
{
    (void)iid;
    s->refs++;
    *out = s;
    return 0;
}

static DWORD stream_add_ref(MEM_STREAM *s)
{
    return (DWORD)++s->refs;
}

static DWORD stream_release(MEM_STREAM *s)
{
    int refs = --s->refs;
    if (refs == 0) { free(s->data); free(s); }
    return (DWORD)refs;
}

static void *stream_vtable[] = { (void *)stream_query_interface, (void *)stream_add_ref, (void *)stream_release };

void *SHCreateMemStream(const unsigned char *init, unsigned int cb)
{
    MEM_STREAM *s = calloc(1, sizeof *s);
    s->vtable = stream_vtable;
    s->refs = 1;
    s->len = cb;
    s->data = malloc(cb ? cb : 1);
    if (init && cb) memcpy(s->data, init, cb);
    return s;
}

/* ---------------------------------------------------------------- libcups */

typedef struct { char *name; char *value; } cups_option_t;
typedef struct { char *name; char *instance; int is_default; int num_options; cups_option_t *options; } cups_dest_t;

int cupsGetDests(cups_dest_t **dests)
{
    char *dir = str_printf("%s/printers", root(), NULL, NULL), **names;
    int n = list_dir(dir, 1, &names);
    free(dir);
    *dests = NULL;
    if (n <= 0) { free(names); return 0; }
    *dests = calloc((size_t)n, sizeof(cups_dest_t));
    for (int i = 0; i < n; i++) (*dests)[i].name = names[i];
    free(names);
    return n;
}

void cupsFreeDests(int n, cups_dest_t *dests)
{
    for (int i = 0; dests && i < n; i++) free(dests[i].name);
    free(dests);
}

/* The printer files name no default printer. */
const char *cupsGetDefault(void)
{
    return NULL;
}

int cupsTempFd(char *filename, int len)
{
    char path[] = "/tmp/spool-standin-XXXXXX";
    int fd = mkstemp(path);
    if (fd >= 0 && filename && len > 0) snprintf(filename, (size_t)len, "%s", path);
    return fd;
}

/* Stands for the printer's PPD file: the printer's folder, which ppdOpenFile reads as an empty PPD. */
const char *cupsGetPPD(const char *printer)
{
    static char path[4096];
    if (!printer_exists(printer)) return NULL;
    snprintf(path, sizeof path, "%s/printers/%s", root(), printer);
    return path;
}

/* An empty PPD: no sizes, options or groups, so System.Drawing keeps its A4 default page. */
void *ppdOpenFile(const char *filename)
{
    struct stat st;
    if (!filename || stat(filename, &st) != 0) return NULL;
    return calloc(1, 1024);
}

void *ppdFindOption(void *ppd, const char *keyword)
{
    (void)ppd; (void)keyword;
    return NULL;
}

void ppdClose(void *ppd)
{
    free(ppd);
}

/* "name=value name=value ..." appended to the options array; returns the new count. */
int cupsParseOptions(const char *arg, int num_options, cups_option_t **options)
{
    char *copy = strdup(arg ? arg : ""), *save = NULL;
    for (char *tok = strtok_r(copy, " \t\n", &save); tok; tok = strtok_r(NULL, " \t\n", &save)) {
        char *eq = strchr(tok, '=');
        *options = realloc(*options, sizeof(cups_option_t) * (size_t)(num_options + 1));
        (*options)[num_options].name = eq ? strndup(tok, (size_t)(eq - tok)) : strdup(tok);
        (*options)[num_options].value = strdup(eq ? eq + 1 : "");
        num_options++;
    }
    free(copy);
    return num_options;
}

void cupsFreeOptions(int num_options, cups_option_t *options)
{
    for (int i = 0; options && i < num_options; i++) {
        free(options[i].name);
        free(options[i].value);
    }
    free(options);
}

/* Stores the job as jobs/<n>.ps with its title and options in jobs/<n>.options; returns n, or 0 on failure. */
int cupsPrintFile(const char *printer, const char *filename, const char *title, int num_options, cups_option_t *options)
{
    if (!printer_exists(printer)) return 0;
    char *dir = str_printf("%s/printers/%s/jobs", root(), printer, NULL), **names;
    make_dirs(dir);
    int n = list_dir(dir, 0, &names), job = 1;
    for (int i = 0; i < n; i++) if (atoi(names[i]) >= job) job = atoi(names[i]) + 1;
    free_list(names, n);

    char number[16];
    snprintf(number, sizeof number, "%d", job);
    size_t len = 0;
    unsigned char *data = read_file(filename, &len);
    char *ps = str_printf("%s/%s.ps", dir, number, NULL), *opt = str_printf("%s/%s.options", dir, number, NULL);
    int rc = data ? write_file(ps, "", 0, data, len) : -1;

    FILE *f = rc == 0 ? fopen(opt, "w") : NULL;
    if (f) {
        fprintf(f, "title=%s\n", title ? title : "");
        for (int i = 0; i < num_options; i++) fprintf(f, "%s=%s\n", options[i].name, options[i].value);
        fclose(f);
    }
    free(data); free(ps); free(opt); free(dir);
    return f ? job : 0;
}
