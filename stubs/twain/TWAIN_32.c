/* Stand-in for TWAIN_32.dll: the TWAIN source manager and its virtual scanners. A scanner is a
   device, so the sources are folders (named by TWAIN_STANDIN_SOURCES): each sub-folder is one
   source, its *.bmp files are the paper, and its storage/ sub-folder is its file system. One entry,
   DSM_Entry, exported under the symbol "#1" that the component imports. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <time.h>
#include <unistd.h>

#pragma pack(push, 2)
typedef struct { short Whole; unsigned short Frac; } TW_FIX32;
typedef struct { unsigned short MajorNum, MinorNum, Language, Country; char Info[34]; } TW_VERSION;
typedef struct {
    unsigned int Id; TW_VERSION Version; unsigned short ProtocolMajor, ProtocolMinor;
    unsigned int SupportedGroups; char Manufacturer[34], ProductFamily[34], ProductName[34];
} TW_IDENTITY;
typedef struct { unsigned short Cap, ConType; void *hContainer; } TW_CAPABILITY;
typedef struct { unsigned short ConditionCode, Data; } TW_STATUS;
typedef struct { unsigned short ShowUI, ModalUI; void *hParent; } TW_USERINTERFACE;
typedef struct { void *pEvent; unsigned short TWMessage; } TW_EVENT;
typedef struct { TW_FIX32 Left, Top, Right, Bottom; } TW_FRAME;
typedef struct { TW_FRAME Frame; unsigned int DocumentNumber, PageNumber, FrameNumber; } TW_IMAGELAYOUT;
typedef struct {
    TW_FIX32 XResolution, YResolution; int ImageWidth, ImageLength; short SamplesPerPixel;
    short BitsPerSample[8]; short BitsPerPixel; unsigned short Planar; short PixelType; unsigned short Compression;
} TW_IMAGEINFO;
typedef struct { unsigned int MinBufSize, MaxBufSize, Preferred; } TW_SETUPMEMXFER;
typedef struct { unsigned int Flags, Length; void *TheMem; } TW_MEMORY;
typedef struct {
    unsigned short Compression; unsigned int BytesPerRow, Columns, Rows, XOffset, YOffset, BytesWritten; TW_MEMORY Memory;
} TW_IMAGEMEMXFER;
typedef struct { unsigned short Count; unsigned int EOJ; } TW_PENDINGXFERS;
typedef struct { unsigned char Index, Channel1, Channel2, Channel3; } TW_ELEMENT8;
typedef struct { unsigned short NumColors, PaletteType; TW_ELEMENT8 Colors[256]; } TW_PALETTE8;
typedef struct { char FileName[256]; unsigned short Format; short VRefNum; } TW_SETUPFILEXFER;
typedef struct { unsigned int InfoLength; void *hData; } TW_CUSTOMDSDATA;
typedef struct {
    char InputName[256], OutputName[256]; void *Context; int Recursive; int FileType; unsigned int Size;
    char CreateTimeDate[34], ModifiedTimeDate[34]; unsigned int FreeSpace; int NewImageSize;
    unsigned int NumberOfFiles, NumberOfSnippets, DeviceGroupMask; char Reserved[508];
} TW_FILESYSTEM;
#pragma pack(pop)

enum { SUCCESS = 0, FAILURE = 1, CANCEL = 3, DSEVENT = 4, NOTDSEVENT = 5, XFERDONE = 6, ENDOFLIST = 7 };
enum {
    CC_BADVALUE = 10, CC_BADPROTOCOL = 9, CC_BADDEST = 12, CC_CAPBADOPERATION = 14, CC_CAPUNSUPPORTED = 13,
    CC_DENIED = 16, CC_FILEEXISTS = 17, CC_FILENOTFOUND = 18, CC_FILEWRITEERROR = 22, CC_LOWMEMORY = 2,
    CC_NODS = 3, CC_NOTEMPTY = 19, CC_OPERATIONERROR = 5, CC_SEQERROR = 11
};
enum { DG_CONTROL = 1, DG_IMAGE = 2 };
enum {
    DAT_CAPABILITY = 0x1, DAT_EVENT = 0x2, DAT_IDENTITY = 0x3, DAT_PARENT = 0x4, DAT_PENDINGXFERS = 0x5,
    DAT_SETUPMEMXFER = 0x6, DAT_SETUPFILEXFER = 0x7, DAT_STATUS = 0x8, DAT_USERINTERFACE = 0x9,
    DAT_CUSTOMDSDATA = 0xc, DAT_FILESYSTEM = 0xe, DAT_IMAGEINFO = 0x101, DAT_IMAGELAYOUT = 0x102,
    DAT_IMAGEMEMXFER = 0x103, DAT_IMAGENATIVEXFER = 0x104, DAT_IMAGEFILEXFER = 0x105, DAT_PALETTE8 = 0x10a
};
enum {
    MSG_GET = 0x1, MSG_GETCURRENT = 0x2, MSG_GETDEFAULT = 0x3, MSG_GETFIRST = 0x4, MSG_GETNEXT = 0x5,
    MSG_SET = 0x6, MSG_RESET = 0x7, MSG_XFERREADY = 0x101, MSG_CLOSEDSREQ = 0x102, MSG_CLOSEDSOK = 0x103,
    MSG_OPENDSM = 0x301, MSG_CLOSEDSM = 0x302, MSG_OPENDS = 0x401, MSG_CLOSEDS = 0x402, MSG_USERSELECT = 0x403,
    MSG_DISABLEDS = 0x501, MSG_ENABLEDS = 0x502, MSG_ENABLEDSUIONLY = 0x503, MSG_PROCESSEVENT = 0x601,
    MSG_ENDXFER = 0x701, MSG_CHANGEDIRECTORY = 0x801, MSG_CREATEDIRECTORY = 0x802, MSG_DELETE = 0x803,
    MSG_FORMATMEDIA = 0x804, MSG_GETCLOSE = 0x805, MSG_GETFIRSTFILE = 0x806, MSG_GETINFO = 0x807,
    MSG_GETNEXTFILE = 0x808, MSG_RENAME = 0x809, MSG_COPY = 0x80A
};
enum { TWON_ARRAY = 3, TWON_ENUMERATION = 4, TWON_ONEVALUE = 5, TWON_RANGE = 6 };
enum { TY_INT8, TY_INT16, TY_INT32, TY_UINT8, TY_UINT16, TY_UINT32, TY_BOOL, TY_FIX32 };
enum { PT_BW = 0, PT_GRAY = 1, PT_RGB = 2, PT_PALETTE = 3 };
enum { CP_NONE = 0, CP_GROUP31DEOL = 3, CP_GROUP32D = 4, CP_GROUP4 = 5 };
enum { FF_BMP = 2 };

/* ---- capabilities ---- */

enum {
    CAP_XFERCOUNT = 0x0001, CAP_FEEDERENABLED = 0x1002, CAP_FEEDERLOADED = 0x1003, CAP_SUPPORTEDCAPS = 0x1005,
    CAP_AUTOFEED = 0x1007, CAP_ENABLEDSUIONLY = 0x1014, CAP_CUSTOMDSDATA = 0x1015, ICAP_COMPRESSION = 0x0100,
    ICAP_PIXELTYPE = 0x0101, ICAP_UNITS = 0x0102, ICAP_XFERMECH = 0x0103, ICAP_IMAGEFILEFORMAT = 0x110c,
    ICAP_XRESOLUTION = 0x1118, ICAP_YRESOLUTION = 0x1119, ICAP_PIXELFLAVOR = 0x111f,
    ICAP_BITORDERCODES = 0x1126, ICAP_BITDEPTH = 0x112b
};

typedef struct {
    unsigned short id, type, con, readOnly;
    int count;          /* the allowed values, the default first */
    double values[6];
} CapDef;

static const CapDef caps[] = {
    { CAP_XFERCOUNT, TY_INT16, TWON_ONEVALUE, 0, 1, { -1 } },
    { CAP_FEEDERENABLED, TY_BOOL, TWON_ONEVALUE, 0, 2, { 1, 0 } },
    { CAP_AUTOFEED, TY_BOOL, TWON_ONEVALUE, 0, 2, { 1, 0 } },
    { CAP_FEEDERLOADED, TY_BOOL, TWON_ONEVALUE, 1, 0, { 0 } },
    { CAP_ENABLEDSUIONLY, TY_BOOL, TWON_ONEVALUE, 1, 1, { 1 } },
    { CAP_CUSTOMDSDATA, TY_BOOL, TWON_ONEVALUE, 1, 1, { 1 } },
    { CAP_SUPPORTEDCAPS, TY_UINT16, TWON_ARRAY, 1, 0, { 0 } },
    { ICAP_XFERMECH, TY_UINT16, TWON_ENUMERATION, 0, 3, { 0, 1, 2 } },
    { ICAP_PIXELTYPE, TY_UINT16, TWON_ENUMERATION, 1, 4, { PT_BW, PT_GRAY, PT_RGB, PT_PALETTE } },
    { ICAP_BITDEPTH, TY_UINT16, TWON_ONEVALUE, 1, 0, { 0 } },
    { ICAP_PIXELFLAVOR, TY_UINT16, TWON_ENUMERATION, 0, 2, { 0, 1 } },
    { ICAP_UNITS, TY_UINT16, TWON_ENUMERATION, 0, 6, { 0, 1, 2, 3, 4, 5 } },
    { ICAP_XRESOLUTION, TY_FIX32, TWON_RANGE, 0, 1, { 300 } },
    { ICAP_YRESOLUTION, TY_FIX32, TWON_RANGE, 0, 1, { 300 } },
    { ICAP_COMPRESSION, TY_UINT16, TWON_ENUMERATION, 0, 4, { CP_NONE, CP_GROUP31DEOL, CP_GROUP32D, CP_GROUP4 } },
    { ICAP_BITORDERCODES, TY_UINT16, TWON_ENUMERATION, 0, 2, { 1, 0 } },
    { ICAP_IMAGEFILEFORMAT, TY_UINT16, TWON_ENUMERATION, 0, 1, { FF_BMP } },
};
#define CAP_COUNT ((int)(sizeof(caps) / sizeof(caps[0])))

/* ---- sources ---- */

typedef struct {
    int index;                  /* which page is loaded, -1 for none */
    unsigned char *file;
    long size;
    int width, height, bits, stride, colors, topDown;
    const unsigned char *palette, *pixels;   /* into file: BGRA entries, rows as in the file */
} Page;

typedef struct {
    TW_IDENTITY identity;
    char dir[4096];
    int open;
    unsigned short condition;
    double current[CAP_COUNT];  /* resolutions in dpi */
    char **pages;
    int pageCount;
    Page page;
    int enabled, toSend, sent;
    unsigned short events[4];
    int eventCount;
    int rowsSent;               /* progress of the memory transfer of the page in hand */
    long streamSent;
    int layoutSet;
    TW_FRAME layout;
    char xferFile[256];
    char cwd[4096];             /* of the file system, from its root, starting with '/' */
} Source;

#define MAX_SOURCES 32
static Source sources[MAX_SOURCES];
static int sourceCount, defaultSource, nextSource, managerOpen;
static unsigned short managerCondition;

static int by_name(const void *a, const void *b) { return strcmp(*(char *const *)a, *(char *const *)b); }

/* The entries of a folder, sorted by name; dirsOnly or only those ending in suffix. */
static char **list_dir(const char *dir, int dirsOnly, const char *suffix, int *count)
{
    char **names = NULL;
    *count = 0;
    DIR *d = opendir(dir);
    if (!d) return NULL;
    struct dirent *e;
    while ((e = readdir(d)) != NULL) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        char path[8192];
        struct stat st;
        snprintf(path, sizeof path, "%s/%s", dir, e->d_name);
        if (stat(path, &st) != 0) continue;
        if (dirsOnly && !S_ISDIR(st.st_mode)) continue;
        size_t len = strlen(e->d_name);
        if (suffix && (len < strlen(suffix) || strcasecmp(e->d_name + len - strlen(suffix), suffix) || !S_ISREG(st.st_mode))) continue;
        names = realloc(names, sizeof(char *) * (*count + 1));
        names[(*count)++] = strdup(e->d_name);
    }
    closedir(d);
    if (*count) qsort(names, *count, sizeof(char *), by_name);
    return names;
}

static void free_list(char **names, int count)
{
    for (int i = 0; i < count; i++) free(names[i]);
    free(names);
}

static void load_sources(void)
{
    const char *root = getenv("TWAIN_STANDIN_SOURCES");
    int count = 0;
    char **names = root ? list_dir(root, 1, NULL, &count) : NULL;
    sourceCount = 0;
    defaultSource = 0;
    char wanted[256] = "";
    if (root) {
        char path[4096];
        snprintf(path, sizeof path, "%s/default", root);
        FILE *f = fopen(path, "r");
        if (f) {
            if (fgets(wanted, sizeof wanted, f)) wanted[strcspn(wanted, "\r\n")] = 0;
            fclose(f);
        }
    }
    for (int i = 0; i < count && sourceCount < MAX_SOURCES; i++) {
        Source *s = &sources[sourceCount];
        memset(s, 0, sizeof *s);
        s->identity.Id = (unsigned int)sourceCount + 1;
        s->identity.Version.MajorNum = 1;
        s->identity.ProtocolMajor = 2;
        s->identity.ProtocolMinor = 4;
        s->identity.SupportedGroups = DG_CONTROL | DG_IMAGE;
        snprintf(s->identity.Manufacturer, 34, "stand-in");
        snprintf(s->identity.ProductFamily, 34, "virtual scanner");
        snprintf(s->identity.ProductName, 34, "%s", names[i]);
        snprintf(s->dir, sizeof s->dir, "%s/%s", root, names[i]);
        if (!strcmp(names[i], wanted)) defaultSource = sourceCount;
        sourceCount++;
    }
    free_list(names, count);
}

static Source *find_source(const TW_IDENTITY *id, int openOnly)
{
    if (!id) return NULL;
    for (int i = 0; i < sourceCount; i++) {
        Source *s = &sources[i];
        if (openOnly && !s->open) continue;
        if (id->Id ? s->identity.Id == id->Id : !strncmp(s->identity.ProductName, id->ProductName, 34)) return s;
    }
    return NULL;
}

/* ---- pages ---- */

static unsigned short u16(const unsigned char *p) { return (unsigned short)(p[0] | p[1] << 8); }
static int i32(const unsigned char *p) { return (int)((unsigned)p[0] | (unsigned)p[1] << 8 | (unsigned)p[2] << 16 | (unsigned)p[3] << 24); }

static void unload_page(Source *s)
{
    free(s->page.file);
    memset(&s->page, 0, sizeof s->page);
    s->page.index = -1;
}

/* The page at index, loaded once and kept while it is in use. NULL past the paper. */
static Page *page_at(Source *s, int index)
{
    if (index >= s->pageCount) return NULL;
    if (s->page.index == index && s->page.file) return &s->page;
    unload_page(s);
    char path[8192];
    snprintf(path, sizeof path, "%s/%s", s->dir, s->pages[index]);
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *file = malloc(size);
    if (fread(file, 1, size, f) != (size_t)size || size < 54 || file[0] != 'B' || file[1] != 'M') {
        fclose(f);
        free(file);
        return NULL;
    }
    fclose(f);
    Page *p = &s->page;
    p->index = index;
    p->file = file;
    p->size = size;
    p->width = i32(file + 18);
    p->height = abs(i32(file + 22));
    p->topDown = i32(file + 22) < 0;
    p->bits = u16(file + 28);
    p->stride = (p->width * p->bits + 31) / 32 * 4;
    p->colors = p->bits <= 8 ? (i32(file + 46) ? i32(file + 46) : 1 << p->bits) : 0;
    p->palette = file + 14 + i32(file + 14);
    p->pixels = file + i32(file + 10);
    return p;
}

/* The page in hand: the one being sent in a session, else the first. NULL with no paper. */
static Page *page_in_hand(Source *s)
{
    return page_at(s, s->enabled && s->sent < s->pageCount ? s->sent : 0);
}

static int sample(const Page *p, int x, int y)
{
    const unsigned char *row = p->pixels + (long)(p->topDown ? y : p->height - 1 - y) * p->stride;
    int bit = x * p->bits;
    return (row[bit / 8] >> (8 - p->bits - bit % 8)) & ((1 << p->bits) - 1);
}

static int pixel_type(const Page *p)
{
    if (!p || p->bits == 1) return PT_BW;
    if (p->bits == 24) return PT_RGB;
    if (p->colors != 1 << p->bits) return PT_PALETTE;
    for (int i = 0; i < p->colors; i++) {
        const unsigned char *c = p->palette + i * 4;
        int level = i * 255 / (p->colors - 1);
        if (c[0] != level || c[1] != level || c[2] != level) return PT_PALETTE;
    }
    return PT_GRAY;
}

/* ---- capability values ---- */

static int cap_index(unsigned short id)
{
    for (int i = 0; i < CAP_COUNT; i++) if (caps[i].id == id) return i;
    return -1;
}

/* Units per inch of the current units (pixels are taken as inches). */
static double units_per_inch(Source *s)
{
    static const double factors[] = { 1, 2.54, 6, 72, 1440, 1 };
    int units = (int)s->current[cap_index(ICAP_UNITS)];
    return factors[units];
}

static double cap_current(Source *s, int i)
{
    Page *p;
    switch (caps[i].id) {
    case CAP_FEEDERLOADED: return s->pageCount > 0;
    case ICAP_PIXELTYPE: return pixel_type(page_in_hand(s));
    case ICAP_BITDEPTH: p = page_in_hand(s); return p ? p->bits : 1;
    case ICAP_XRESOLUTION: case ICAP_YRESOLUTION: return s->current[i] / units_per_inch(s);
    default: return s->current[i];
    }
}

static double cap_default(Source *s, int i)
{
    if (caps[i].id == ICAP_XRESOLUTION || caps[i].id == ICAP_YRESOLUTION) return caps[i].values[0] / units_per_inch(s);
    return caps[i].count ? caps[i].values[0] : cap_current(s, i);
}

static int slot_size(int type) { return type == TY_INT8 || type == TY_UINT8 ? 1 : type == TY_INT16 || type == TY_UINT16 || type == TY_BOOL ? 2 : 4; }

static void put_item(unsigned char *p, int type, double v)
{
    if (type == TY_FIX32) {
        int value = (int)(v * 65536.0 + 0.5);
        short whole = (short)(value >> 16);
        unsigned short frac = (unsigned short)(value & 0xFFFF);
        memcpy(p, &whole, 2);
        memcpy(p + 2, &frac, 2);
    } else if (slot_size(type) == 1) {
        p[0] = (unsigned char)(int)v;
    } else if (slot_size(type) == 2) {
        short value = (short)(int)v;
        memcpy(p, &value, 2);
    } else {
        int value = (int)(long long)v;
        memcpy(p, &value, 4);
    }
}

static double get_item(const unsigned char *p, int type)
{
    short s16; unsigned short u; int s32; unsigned int u32;
    switch (type) {
    case TY_INT8: return (signed char)p[0];
    case TY_UINT8: return p[0];
    case TY_INT16: memcpy(&s16, p, 2); return s16;
    case TY_UINT16: case TY_BOOL: memcpy(&u, p, 2); return u;
    case TY_INT32: memcpy(&s32, p, 4); return s32;
    case TY_UINT32: memcpy(&u32, p, 4); return u32;
    default: memcpy(&s16, p, 2); memcpy(&u, p + 2, 2); return s16 + u / 65536.0;
    }
}

static void *one_value(int type, double v)
{
    unsigned char *c = calloc(1, 6);
    put_item(c, TY_UINT16, type);
    put_item(c + 2, type, v);
    return c;
}

/* An ENUMERATION (with current and default indexes) or an ARRAY of the given items. */
static void *item_list(int con, int type, const double *items, int count, int currentIndex)
{
    int header = con == TWON_ENUMERATION ? 14 : 6;
    unsigned char *c = calloc(1, header + count * slot_size(type));
    put_item(c, TY_UINT16, type);
    put_item(c + 2, TY_UINT32, count);
    if (con == TWON_ENUMERATION) put_item(c + 6, TY_UINT32, currentIndex);
    for (int i = 0; i < count; i++) put_item(c + header + i * slot_size(type), type, items[i]);
    return c;
}

static void *range(Source *s, int i)
{
    double perInch = units_per_inch(s);
    double values[] = { 50 / perInch, 1200 / perInch, 1 / perInch, cap_default(s, i), cap_current(s, i) };
    unsigned char *c = calloc(1, 22);
    put_item(c, TY_UINT16, caps[i].type);
    for (int k = 0; k < 5; k++) put_item(c + 2 + k * 4, caps[i].type, values[k]);
    return c;
}

static int allowed(Source *s, int i, double v)
{
    const CapDef *cap = &caps[i];
    if (cap->id == CAP_XFERCOUNT) return v == -1 || (v >= 1 && v <= 32767);
    if (cap->con == TWON_RANGE) {
        double perInch = units_per_inch(s);
        return v >= 50 / perInch - 1e-4 && v <= 1200 / perInch + 1e-4;
    }
    for (int k = 0; k < cap->count; k++) if (cap->values[k] == v) return 1;
    return 0;
}

static int capability(Source *s, unsigned short msg, TW_CAPABILITY *cap)
{
    int i = cap_index(cap->Cap);
    if (i < 0) { s->condition = CC_CAPUNSUPPORTED; return FAILURE; }
    const CapDef *def = &caps[i];
    switch (msg) {
    case MSG_GET:
        cap->ConType = def->con;
        if (def->con == TWON_ONEVALUE) cap->hContainer = one_value(def->type, cap_current(s, i));
        else if (def->con == TWON_RANGE) cap->hContainer = range(s, i);
        else if (def->con == TWON_ARRAY) {
            double ids[CAP_COUNT];
            for (int k = 0; k < CAP_COUNT; k++) ids[k] = caps[k].id;
            cap->hContainer = item_list(TWON_ARRAY, def->type, ids, CAP_COUNT, 0);
        } else {
            int current = 0;
            for (int k = 0; k < def->count; k++) if (def->values[k] == cap_current(s, i)) current = k;
            cap->hContainer = item_list(TWON_ENUMERATION, def->type, def->values, def->count, current);
        }
        return SUCCESS;
    case MSG_GETCURRENT:
    case MSG_GETDEFAULT:
        if (def->con == TWON_ARRAY) { s->condition = CC_CAPBADOPERATION; return FAILURE; }
        cap->ConType = TWON_ONEVALUE;
        cap->hContainer = one_value(def->type, msg == MSG_GETCURRENT ? cap_current(s, i) : cap_default(s, i));
        return SUCCESS;
    case MSG_SET:
    case MSG_RESET: {
        if (def->readOnly) { s->condition = CC_CAPBADOPERATION; return FAILURE; }
        if (msg == MSG_RESET) {
            s->current[i] = def->values[0];
            return SUCCESS;
        }
        const unsigned char *c = cap->hContainer;
        const unsigned char *item;
        if (!c || u16(c) != def->type) { s->condition = CC_BADVALUE; return FAILURE; }
        if (cap->ConType == TWON_ONEVALUE) item = c + 2;
        else if (cap->ConType == TWON_RANGE) item = c + 18;
        else if (cap->ConType == TWON_ENUMERATION && (unsigned)i32(c + 6) < (unsigned)i32(c + 2)) item = c + 14 + i32(c + 6) * slot_size(def->type);
        else { s->condition = CC_BADVALUE; return FAILURE; }
        double v = get_item(item, def->type);
        if (!allowed(s, i, v)) { s->condition = CC_BADVALUE; return FAILURE; }
        s->current[i] = def->con == TWON_RANGE ? v * units_per_inch(s) : v;
        return SUCCESS;
    }
    }
    s->condition = CC_BADPROTOCOL;
    return FAILURE;
}

static void reset_source(Source *s)
{
    for (int i = 0; i < CAP_COUNT; i++) s->current[i] = caps[i].values[0];
    free_list(s->pages, s->pageCount);
    s->pages = list_dir(s->dir, 0, ".bmp", &s->pageCount);
    unload_page(s);
    s->enabled = s->eventCount = s->layoutSet = s->rowsSent = 0;
    s->streamSent = 0;
    s->condition = 0;
    strcpy(s->cwd, "/");
}

/* ---- sessions and events ---- */

static void queue(Source *s, unsigned short message)
{
    if (s->eventCount < 4) s->events[s->eventCount++] = message;
}

static int user_interface(Source *s, unsigned short msg)
{
    switch (msg) {
    case MSG_ENABLEDS:
        if (s->enabled) { s->condition = CC_SEQERROR; return FAILURE; }
        s->enabled = 1;
        s->sent = s->rowsSent = 0;
        s->streamSent = 0;
        if (!s->current[cap_index(CAP_FEEDERENABLED)]) s->toSend = s->pageCount > 0;
        else {
            int count = (int)s->current[cap_index(CAP_XFERCOUNT)];
            s->toSend = count == -1 || count > s->pageCount ? s->pageCount : count;
        }
        queue(s, s->pageCount ? MSG_XFERREADY : MSG_CLOSEDSREQ);
        return SUCCESS;
    case MSG_ENABLEDSUIONLY:
        if (s->enabled) { s->condition = CC_SEQERROR; return FAILURE; }
        s->enabled = 1;
        s->toSend = s->sent = 0;
        queue(s, MSG_CLOSEDSOK);
        return SUCCESS;
    case MSG_DISABLEDS:
        s->enabled = s->eventCount = 0;
        return SUCCESS;
    }
    s->condition = CC_BADPROTOCOL;
    return FAILURE;
}

static int process_event(Source *s, TW_EVENT *event)
{
    if (!s->eventCount) {
        event->TWMessage = 0;
        return NOTDSEVENT;
    }
    event->TWMessage = s->events[0];
    memmove(s->events, s->events + 1, sizeof(s->events[0]) * --s->eventCount);
    return DSEVENT;
}

static int pending(Source *s, unsigned short msg, TW_PENDINGXFERS *data)
{
    if (msg == MSG_ENDXFER && s->sent < s->toSend) s->sent++;
    if (msg == MSG_RESET || msg == MSG_ENDXFER) {
        if (msg == MSG_RESET) s->toSend = s->sent;
        s->rowsSent = 0;
        s->streamSent = 0;
        int remaining = s->toSend - s->sent;
        data->Count = (unsigned short)(remaining && s->current[cap_index(CAP_XFERCOUNT)] == -1 ? 0xFFFF : remaining);
        return SUCCESS;
    }
    s->condition = CC_BADPROTOCOL;
    return FAILURE;
}

/* ---- image transfers ---- */

static int image_info(Source *s, TW_IMAGEINFO *info)
{
    Page *p = page_in_hand(s);
    if (!p) { s->condition = CC_SEQERROR; return FAILURE; }
    memset(info, 0, sizeof *info);
    put_item((unsigned char *)&info->XResolution, TY_FIX32, cap_current(s, cap_index(ICAP_XRESOLUTION)));
    put_item((unsigned char *)&info->YResolution, TY_FIX32, cap_current(s, cap_index(ICAP_YRESOLUTION)));
    info->ImageWidth = p->width;
    info->ImageLength = p->height;
    info->SamplesPerPixel = p->bits == 24 ? 3 : 1;
    for (int k = 0; k < info->SamplesPerPixel; k++) info->BitsPerSample[k] = (short)(p->bits == 24 ? 8 : p->bits);
    info->BitsPerPixel = (short)p->bits;
    info->PixelType = (short)pixel_type(p);
    info->Compression = (unsigned short)s->current[cap_index(ICAP_COMPRESSION)];
    return SUCCESS;
}

/* A packed DIB of the page in hand: header, palette and rows as in the file. */
static int native_transfer(Source *s, void **handle)
{
    Page *p = page_in_hand(s);
    if (!p) { s->condition = CC_SEQERROR; return FAILURE; }
    long pixelBytes = (long)p->stride * p->height;
    unsigned char *dib = malloc(40 + p->colors * 4 + pixelBytes);
    memcpy(dib, p->file + 14, 40);
    memcpy(dib + 40, p->palette, p->colors * 4);
    memcpy(dib + 40 + p->colors * 4, p->pixels, pixelBytes);
    *handle = dib;
    return XFERDONE;
}

static int palette8(Source *s, TW_PALETTE8 *palette)
{
    Page *p = page_in_hand(s);
    if (!p || p->bits > 8) { s->condition = CC_SEQERROR; return FAILURE; }
    memset(palette, 0, sizeof *palette);
    palette->NumColors = (unsigned short)(1 << p->bits);
    for (int i = 0; i < p->colors && i < 256; i++) {
        const unsigned char *c = p->palette + i * 4;
        palette->Colors[i] = (TW_ELEMENT8){ (unsigned char)i, c[2], c[1], c[0] };
    }
    return SUCCESS;
}

static const char *stream_suffix(int compression)
{
    return compression == CP_GROUP31DEOL ? ".g31d" : compression == CP_GROUP32D ? ".g32d" : ".g4";
}

static unsigned char reverse_bits(unsigned char b)
{
    unsigned char r = 0;
    for (int k = 0; k < 8; k++) r |= (unsigned char)(((b >> k) & 1) << (7 - k));
    return r;
}

/* The page's companion CCITT stream, in chunks of at most the buffer's length. */
static int memory_stream(Source *s, Page *p, int compression, TW_IMAGEMEMXFER *xfer)
{
    char path[8192];
    snprintf(path, sizeof path, "%s/%.*s%s", s->dir, (int)strlen(s->pages[p->index]) - 4, s->pages[p->index], stream_suffix(compression));
    FILE *f = fopen(path, "rb");
    if (!f) { s->condition = CC_OPERATIONERROR; return FAILURE; }
    fseek(f, s->streamSent, SEEK_SET);
    size_t count = fread(xfer->Memory.TheMem, 1, xfer->Memory.Length, f);
    fclose(f);
    int lsbFirst = s->current[cap_index(ICAP_BITORDERCODES)] == 0;
    for (size_t k = 0; lsbFirst && k < count; k++) ((unsigned char *)xfer->Memory.TheMem)[k] = reverse_bits(((unsigned char *)xfer->Memory.TheMem)[k]);
    s->streamSent += (long)count;
    xfer->Compression = (unsigned short)compression;
    xfer->BytesPerRow = 0;
    xfer->Columns = (unsigned)p->width;
    xfer->Rows = count ? (unsigned)p->height : 0;
    xfer->XOffset = xfer->YOffset = 0;
    xfer->BytesWritten = (unsigned)count;
    return count ? SUCCESS : XFERDONE;
}

/* Whole rows top-down into the application's buffer: RGB for 24 bits, BW and GRAY with 0 dark
   under CHOCOLATE and 0 light under VANILLA, palette indexes as they are. */
static int memory_transfer(Source *s, TW_IMAGEMEMXFER *xfer)
{
    Page *p = page_in_hand(s);
    if (!p) { s->condition = CC_SEQERROR; return FAILURE; }
    int compression = (int)s->current[cap_index(ICAP_COMPRESSION)];
    if (compression != CP_NONE) return memory_stream(s, p, compression, xfer);
    int rows = (int)(xfer->Memory.Length / (unsigned)p->stride);
    if (rows > p->height - s->rowsSent) rows = p->height - s->rowsSent;
    if (rows <= 0 && s->rowsSent < p->height) { s->condition = CC_LOWMEMORY; return FAILURE; }
    int type = pixel_type(p);
    int vanilla = s->current[cap_index(ICAP_PIXELFLAVOR)] == 1;
    int max = (1 << p->bits) - 1;
    unsigned char *out = xfer->Memory.TheMem;
    memset(out, 0, (size_t)rows * p->stride);
    for (int r = 0; r < rows; r++) {
        int y = s->rowsSent + r;
        unsigned char *row = out + (long)r * p->stride;
        const unsigned char *in = p->pixels + (long)(p->topDown ? y : p->height - 1 - y) * p->stride;
        for (int x = 0; x < p->width; x++) {
            if (p->bits == 24) {
                row[x * 3] = in[x * 3 + 2];
                row[x * 3 + 1] = in[x * 3 + 1];
                row[x * 3 + 2] = in[x * 3];
                continue;
            }
            int value = sample(p, x, y);
            if (type != PT_PALETTE) {
                const unsigned char *c = p->palette + value * 4;
                value = ((c[0] + c[1] + c[2]) / 3 * max + 127) / 255;
                if (vanilla) value = max - value;
            }
            int bit = x * p->bits;
            row[bit / 8] |= (unsigned char)(value << (8 - p->bits - bit % 8));
        }
    }
    xfer->Compression = CP_NONE;
    xfer->BytesPerRow = (unsigned)p->stride;
    xfer->Columns = (unsigned)p->width;
    xfer->Rows = (unsigned)rows;
    xfer->XOffset = 0;
    xfer->YOffset = (unsigned)s->rowsSent;
    xfer->BytesWritten = (unsigned)(rows * p->stride);
    s->rowsSent += rows;
    return rows ? SUCCESS : XFERDONE;
}

static int file_transfer(Source *s)
{
    Page *p = page_in_hand(s);
    if (!p) { s->condition = CC_SEQERROR; return FAILURE; }
    FILE *f = fopen(s->xferFile, "wb");
    if (!f || fwrite(p->file, 1, p->size, f) != (size_t)p->size) {
        if (f) fclose(f);
        s->condition = CC_FILEWRITEERROR;
        return FAILURE;
    }
    fclose(f);
    return XFERDONE;
}

static int image_layout(Source *s, unsigned short msg, TW_IMAGELAYOUT *layout)
{
    if (msg == MSG_SET) {
        s->layout = layout->Frame;
        s->layoutSet = 1;
        return SUCCESS;
    }
    memset(layout, 0, sizeof *layout);
    if (s->layoutSet) layout->Frame = s->layout;
    else if (s->pageCount) {
        Page *p = page_at(s, 0);
        int pixels = (int)s->current[cap_index(ICAP_UNITS)] == 5;
        double perInch = units_per_inch(s);
        if (p) {
            put_item((unsigned char *)&layout->Frame.Right, TY_FIX32, pixels ? p->width : p->width / s->current[cap_index(ICAP_XRESOLUTION)] * perInch);
            put_item((unsigned char *)&layout->Frame.Bottom, TY_FIX32, pixels ? p->height : p->height / s->current[cap_index(ICAP_YRESOLUTION)] * perInch);
        }
    }
    layout->DocumentNumber = layout->PageNumber = layout->FrameNumber = 1;
    return SUCCESS;
}

/* ---- custom data: "TWSD", then each settable capability's id and current value ---- */

static int custom_data(Source *s, unsigned short msg, TW_CUSTOMDSDATA *data)
{
    const int record = 2 + (int)sizeof(double);
    if (msg == MSG_GET) {
        unsigned char *bytes = malloc(4 + CAP_COUNT * record);
        int length = 4;
        memcpy(bytes, "TWSD", 4);
        for (int i = 0; i < CAP_COUNT; i++) {
            if (caps[i].readOnly) continue;
            memcpy(bytes + length, &caps[i].id, 2);
            memcpy(bytes + length + 2, &s->current[i], sizeof(double));
            length += record;
        }
        data->InfoLength = (unsigned)length;
        data->hData = bytes;
        return SUCCESS;
    }
    if (msg == MSG_SET) {
        const unsigned char *bytes = data->hData;
        int length = (int)data->InfoLength;
        if (!bytes || length < 4 || memcmp(bytes, "TWSD", 4) || (length - 4) % record) { s->condition = CC_BADVALUE; return FAILURE; }
        for (int at = 4; at < length; at += record) {
            int i = cap_index(u16(bytes + at));
            if (i < 0 || caps[i].readOnly) { s->condition = CC_BADVALUE; return FAILURE; }
        }
        for (int at = 4; at < length; at += record) memcpy(&s->current[cap_index(u16(bytes + at))], bytes + at + 2, sizeof(double));
        return SUCCESS;
    }
    s->condition = CC_BADPROTOCOL;
    return FAILURE;
}

/* ---- the device file system over <source>/storage ---- */

typedef struct { char dir[4096]; int next; } Listing;

/* The absolute path of name from the root ('/' separators; relative names from cwd). */
static int resolve(Source *s, const char *name, char *out)
{
    char path[8192], *parts[256], *save = NULL;
    int count = 0;
    snprintf(path, sizeof path, "%s/%s", name[0] == '/' ? "" : s->cwd, name);
    for (char *part = strtok_r(path, "/", &save); part; part = strtok_r(NULL, "/", &save)) {
        if (!strcmp(part, ".")) continue;
        if (!strcmp(part, "..")) {
            if (!count) { s->condition = CC_DENIED; return 0; }
            count--;
        } else if (count < 256) parts[count++] = part;
    }
    out[0] = 0;
    for (int i = 0; i < count; i++) { strcat(out, "/"); strcat(out, parts[i]); }
    if (!count) strcpy(out, "/");
    return 1;
}

static void disk_path(Source *s, const char *path, char *out) { snprintf(out, 8192, "%s/storage%s", s->dir, path); }

static int remove_tree(const char *path)
{
    struct stat st;
    if (lstat(path, &st) != 0) return -1;
    if (S_ISDIR(st.st_mode)) {
        int count = 0;
        char **names = list_dir(path, 0, NULL, &count);
        for (int i = 0; i < count; i++) {
            char child[8192];
            snprintf(child, sizeof child, "%s/%s", path, names[i]);
            remove_tree(child);
        }
        free_list(names, count);
        return rmdir(path);
    }
    return unlink(path);
}

static int copy_tree(const char *from, const char *to, int recursive)
{
    struct stat st;
    if (stat(from, &st) != 0) return -1;
    if (S_ISDIR(st.st_mode)) {
        if (mkdir(to, 0777) != 0) return -1;
        int count = 0;
        char **names = recursive ? list_dir(from, 0, NULL, &count) : NULL;
        for (int i = 0; i < count; i++) {
            char a[8192], b[8192];
            snprintf(a, sizeof a, "%s/%s", from, names[i]);
            snprintf(b, sizeof b, "%s/%s", to, names[i]);
            copy_tree(a, b, 1);
        }
        free_list(names, count);
        return 0;
    }
    FILE *in = fopen(from, "rb"), *out = fopen(to, "wb");
    char buffer[65536];
    size_t n;
    while (in && out && (n = fread(buffer, 1, sizeof buffer, in)) > 0) fwrite(buffer, 1, n, out);
    if (in) fclose(in);
    if (out) fclose(out);
    return in && out ? 0 : -1;
}

static int is_image_name(const char *name)
{
    static const char *suffixes[] = { ".bmp", ".tif", ".tiff", ".jpg", ".jpeg", ".png" };
    size_t len = strlen(name);
    for (int i = 0; i < 6; i++) {
        size_t n = strlen(suffixes[i]);
        if (len > n && !strcasecmp(name + len - n, suffixes[i])) return 1;
    }
    return 0;
}

static int file_info(Source *s, const char *path, TW_FILESYSTEM *fs)
{
    char disk[8192];
    struct stat st;
    disk_path(s, path, disk);
    if (stat(disk, &st) != 0) { s->condition = CC_FILENOTFOUND; return FAILURE; }
    int entries = 0;
    if (S_ISDIR(st.st_mode)) free_list(list_dir(disk, 0, NULL, &entries), entries);
    fs->FileType = S_ISDIR(st.st_mode) ? 6 : is_image_name(path) ? 7 : 8;
    fs->Size = S_ISDIR(st.st_mode) ? 0 : (unsigned)st.st_size;
    struct tm tm;
    localtime_r(&st.st_mtime, &tm);
    snprintf(fs->ModifiedTimeDate, 34, "%04d/%02d/%02d %02d:%02d:%02d.%03ld", tm.tm_year + 1900, tm.tm_mon + 1,
             tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec, st.st_mtim.tv_nsec / 1000000);
    strcpy(fs->CreateTimeDate, fs->ModifiedTimeDate);
    struct statvfs vfs;
    unsigned long long freeSpace = statvfs(disk, &vfs) == 0 ? (unsigned long long)vfs.f_bavail * vfs.f_frsize : 0;
    fs->FreeSpace = freeSpace > 0xFFFFFFFFull ? 0xFFFFFFFFu : (unsigned)freeSpace;
    fs->NumberOfFiles = S_ISDIR(st.st_mode) ? (unsigned)entries : 1;
    return SUCCESS;
}

/* The listing's next entry: InputName gets its absolute path, with its info. */
static int next_entry(Source *s, TW_FILESYSTEM *fs)
{
    Listing *listing = fs->Context;
    char disk[8192];
    int count = 0;
    disk_path(s, listing->dir, disk);
    char **names = list_dir(disk, 0, NULL, &count);
    int result = ENDOFLIST;
    if (listing->next < count) {
        snprintf(fs->InputName, 256, "%s/%s", strcmp(listing->dir, "/") ? listing->dir : "", names[listing->next++]);
        result = file_info(s, fs->InputName, fs);
    } else s->condition = CC_FILENOTFOUND;
    free_list(names, count);
    return result;
}

static int file_system(Source *s, unsigned short msg, TW_FILESYSTEM *fs)
{
    char from[4096], to[4096], diskFrom[8192], diskTo[8192];
    struct stat st;
    if (msg == MSG_GETNEXTFILE) return fs->Context ? next_entry(s, fs) : (s->condition = CC_SEQERROR, FAILURE);
    if (msg == MSG_GETCLOSE) {
        free(fs->Context);
        fs->Context = NULL;
        return SUCCESS;
    }
    if (msg == MSG_FORMATMEDIA) {
        char root[8192];
        disk_path(s, "", root);
        remove_tree(root);
        mkdir(root, 0777);
        strcpy(s->cwd, "/");
        return SUCCESS;
    }
    if (msg == MSG_GETFIRSTFILE) {
        Listing *listing = calloc(1, sizeof *listing);
        strcpy(listing->dir, s->cwd);
        fs->Context = listing;
        int result = next_entry(s, fs);
        if (result != SUCCESS) {
            free(listing);
            fs->Context = NULL;
            s->condition = CC_FILENOTFOUND;
            return FAILURE;
        }
        return result;
    }
    if (!resolve(s, fs->InputName, from)) return FAILURE;
    disk_path(s, from, diskFrom);
    int exists = stat(diskFrom, &st) == 0;
    if (msg == MSG_CREATEDIRECTORY) {
        if (exists) { s->condition = CC_FILEEXISTS; return FAILURE; }
        if (mkdir(diskFrom, 0777) != 0) { s->condition = CC_FILENOTFOUND; return FAILURE; }
        return SUCCESS;
    }
    if (!exists) { s->condition = CC_FILENOTFOUND; return FAILURE; }
    switch (msg) {
    case MSG_CHANGEDIRECTORY:
        if (!S_ISDIR(st.st_mode)) { s->condition = CC_FILENOTFOUND; return FAILURE; }
        strcpy(s->cwd, from);
        return SUCCESS;
    case MSG_GETINFO:
        return file_info(s, from, fs);
    case MSG_DELETE:
        if (!strcmp(from, "/")) { s->condition = CC_DENIED; return FAILURE; }
        if (S_ISDIR(st.st_mode) && !fs->Recursive && rmdir(diskFrom) != 0) { s->condition = CC_NOTEMPTY; return FAILURE; }
        remove_tree(diskFrom);
        return SUCCESS;
    case MSG_RENAME:
    case MSG_COPY:
        if (!resolve(s, fs->OutputName, to)) return FAILURE;
        disk_path(s, to, diskTo);
        if (stat(diskTo, &st) == 0) { s->condition = CC_FILEEXISTS; return FAILURE; }
        if ((msg == MSG_RENAME ? rename(diskFrom, diskTo) : copy_tree(diskFrom, diskTo, fs->Recursive)) != 0) {
            s->condition = CC_FILENOTFOUND;
            return FAILURE;
        }
        return SUCCESS;
    }
    s->condition = CC_BADPROTOCOL;
    return FAILURE;
}

/* ---- the entry ---- */

static int manager(TW_IDENTITY *origin, unsigned short dat, unsigned short msg, void *data)
{
    TW_IDENTITY *identity = data;
    Source *s;
    if (dat == DAT_PARENT && msg == MSG_OPENDSM) {
        if (!managerOpen) {
            int anyOpen = 0;
            for (int i = 0; i < sourceCount; i++) anyOpen |= sources[i].open;
            if (!anyOpen) load_sources();
        }
        managerOpen = 1;
        if (!origin->Id) origin->Id = 1;
        return SUCCESS;
    }
    if (dat == DAT_PARENT && msg == MSG_CLOSEDSM) {
        managerOpen = 0;
        return SUCCESS;
    }
    if (dat == DAT_STATUS && msg == MSG_GET) {
        ((TW_STATUS *)data)->ConditionCode = managerCondition;
        ((TW_STATUS *)data)->Data = 0;
        managerCondition = 0;
        return SUCCESS;
    }
    if (dat != DAT_IDENTITY) { managerCondition = CC_BADPROTOCOL; return FAILURE; }
    switch (msg) {
    case MSG_GETDEFAULT:
    case MSG_USERSELECT:
        if (!sourceCount) {
            if (msg == MSG_USERSELECT) return CANCEL;
            managerCondition = CC_NODS;
            return FAILURE;
        }
        *identity = sources[defaultSource].identity;
        return SUCCESS;
    case MSG_GETFIRST:
        nextSource = 0;
        /* fall through */
    case MSG_GETNEXT:
        if (nextSource >= sourceCount) return ENDOFLIST;
        *identity = sources[nextSource++].identity;
        return SUCCESS;
    case MSG_OPENDS:
        s = find_source(identity, 0);
        if (!s) { managerCondition = CC_NODS; return FAILURE; }
        if (s->open) { managerCondition = CC_SEQERROR; return FAILURE; }
        reset_source(s);
        s->open = 1;
        *identity = s->identity;
        return SUCCESS;
    case MSG_CLOSEDS:
        s = find_source(identity, 1);
        if (!s) { managerCondition = CC_BADDEST; return FAILURE; }
        s->open = s->enabled = s->eventCount = 0;
        unload_page(s);
        return SUCCESS;
    }
    managerCondition = CC_BADPROTOCOL;
    return FAILURE;
}

static int source(Source *s, unsigned int dg, unsigned short dat, unsigned short msg, void *data)
{
    if (dg == DG_CONTROL) {
        switch (dat) {
        case DAT_STATUS:
            if (msg != MSG_GET) break;
            ((TW_STATUS *)data)->ConditionCode = s->condition;
            ((TW_STATUS *)data)->Data = 0;
            s->condition = 0;
            return SUCCESS;
        case DAT_CAPABILITY: return capability(s, msg, data);
        case DAT_USERINTERFACE: return user_interface(s, msg);
        case DAT_EVENT: if (msg == MSG_PROCESSEVENT) return process_event(s, data); break;
        case DAT_PENDINGXFERS: return pending(s, msg, data);
        case DAT_SETUPMEMXFER:
            if (msg == MSG_GET) {
                Page *p = page_in_hand(s);
                int stride = p ? p->stride : 4;
                *(TW_SETUPMEMXFER *)data = (TW_SETUPMEMXFER){ (unsigned)stride, (unsigned)(stride * (p ? p->height : 1)), (unsigned)(stride * 4) };
                return SUCCESS;
            }
            break;
        case DAT_SETUPFILEXFER:
            if (msg == MSG_SET) {
                TW_SETUPFILEXFER *setup = data;
                if (setup->Format != FF_BMP) { s->condition = CC_BADVALUE; return FAILURE; }
                snprintf(s->xferFile, sizeof s->xferFile, "%s", setup->FileName);
                return SUCCESS;
            }
            break;
        case DAT_CUSTOMDSDATA: return custom_data(s, msg, data);
        case DAT_FILESYSTEM: return file_system(s, msg, data);
        }
    } else if (dg == DG_IMAGE && (msg == MSG_GET || (dat == DAT_IMAGELAYOUT && msg == MSG_SET))) {
        switch (dat) {
        case DAT_IMAGEINFO: return image_info(s, data);
        case DAT_IMAGENATIVEXFER: return native_transfer(s, data);
        case DAT_IMAGEMEMXFER: return memory_transfer(s, data);
        case DAT_IMAGEFILEXFER: return file_transfer(s);
        case DAT_PALETTE8: return palette8(s, data);
        case DAT_IMAGELAYOUT: return image_layout(s, msg, data);
        }
    }
    s->condition = CC_BADPROTOCOL;
    return FAILURE;
}

unsigned short DSM_Entry(TW_IDENTITY *origin, TW_IDENTITY *destination, unsigned int dg, unsigned short dat,
                         unsigned short msg, void *data) __asm__("\"#1\"");

unsigned short DSM_Entry(TW_IDENTITY *origin, TW_IDENTITY *destination, unsigned int dg, unsigned short dat,
                         unsigned short msg, void *data)
{
    Source *s = destination && destination->Id ? find_source(destination, 1) : NULL;
    if (destination && destination->Id && !s && !(dat == DAT_STATUS && msg == MSG_GET)) {
        managerCondition = CC_BADDEST;
        return FAILURE;
    }
    if (!s) return (unsigned short)manager(origin, dat, msg, data);
    return (unsigned short)source(s, dg, dat, msg, data);
}
