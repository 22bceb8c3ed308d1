/*
 * Stand-in for Windows Installer's msi.dll, built as a Linux shared library named msi.dll (and
 * Msi.dll) that Mono loads beside the programs for their [DllImport("msi.dll")] calls. It exports
 * only the functions the project calls, with the W names Mono takes for CharSet.Unicode:
 * - installed products (MsiEnumProductsW, MsiQueryProductStateW, MsiGetProductInfoW,
 *   MsiGetProductInfoExW) are read from where Windows Installer keeps them in the registry, here
 *   Mono's emulated registry on disk ($MONO_REGISTRY_PATH, else /etc/mono/registry: a folder per
 *   key, lower-cased, with the key's values in values.xml), which the msiexec stand-in writes;
 * - an .msi file's tables (MsiOpenDatabaseW, MsiDatabaseOpenViewW, MsiViewExecute, MsiViewFetch,
 *   MsiRecordGetStringW, MsiCloseHandle) are read from the package by msitools' libmsi.
 * Strings cross as UTF-16; buffer lengths are in characters, as on Windows.
 */
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t WCHAR;

/* libmsi (msitools) and GLib, declared here so that only their runtime libraries are needed. */
typedef struct _GError { uint32_t domain; int code; char *message; } GError;
void *libmsi_database_new(const char *path, unsigned flags, const char *persist, GError **error);
void *libmsi_query_new(void *database, const char *query, GError **error);
int libmsi_query_execute(void *query, void *record, GError **error);
void *libmsi_query_fetch(void *query, GError **error);
char *libmsi_record_get_string(const void *record, unsigned field);
void g_object_unref(void *object);
void g_error_free(GError *error);
void g_free(void *mem);
#define LIBMSI_DB_FLAGS_READONLY 1

#define ERROR_SUCCESS 0
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_OPEN_FAILED 110
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_UNKNOWN_PRODUCT 1605
#define ERROR_UNKNOWN_PROPERTY 1608
#define ERROR_BAD_QUERY_SYNTAX 1615
#define ERROR_FUNCTION_FAILED 1627
#define INSTALLSTATE_INVALIDARG (-2)
#define INSTALLSTATE_UNKNOWN (-1)
#define INSTALLSTATE_ADVERTISED 1
#define INSTALLSTATE_DEFAULT 5
#define MSIINSTALLCONTEXT_MACHINE 4

#define PRODUCTS_KEY "software/classes/installer/products"
#define USERDATA_KEY "software/microsoft/windows/currentversion/installer/userdata/s-1-5-18/products"

/* ---- UTF-16 / UTF-8 ---- */

static char *to_utf8(const WCHAR *s)
{
    size_t n = 0, o = 0;
    if (!s)
        return NULL;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1);
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80)
            out[o++] = (char)c;
        else if (c < 0x800) {
            out[o++] = (char)(0xC0 | (c >> 6));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[o++] = (char)(0xE0 | (c >> 12));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[o++] = (char)(0xF0 | (c >> 18));
            out[o++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[o] = 0;
    return out;
}

/* UTF-8 to UTF-16 into a newly allocated string; *len gets its length in characters. */
static WCHAR *to_utf16(const char *s, int *len)
{
    const unsigned char *p = (const unsigned char *)s;
    WCHAR *out = malloc((strlen(s) + 1) * sizeof(WCHAR));
    int o = 0;
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0) {
            c = ((c & 0x07) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F);
            p += 3;
        } else if (c >= 0xE0) {
            c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F);
            p += 2;
        } else if (c >= 0xC0) {
            c = ((c & 0x1F) << 6) | (p[0] & 0x3F);
            p += 1;
        }
        if (c >= 0x10000) {
            out[o++] = (WCHAR)(0xD800 + ((c - 0x10000) >> 10));
            out[o++] = (WCHAR)(0xDC00 + ((c - 0x10000) & 0x3FF));
        } else
            out[o++] = (WCHAR)c;
    }
    out[o] = 0;
    *len = o;
    return out;
}

/*
 * Hands a UTF-8 value back the Windows Installer way: with no buffer, success and the length;
 * a buffer of *pcch characters too small for the value and its terminator gets as much as fits
 * and ERROR_MORE_DATA; *pcch is set to the value's length without the terminator.
 */
static int return_string(const char *value, WCHAR *buf, int *pcch)
{
    int len, rc = ERROR_SUCCESS;
    if (!pcch)
        return buf ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS;
    WCHAR *w = to_utf16(value, &len);
    if (buf) {
        if (len >= *pcch) {
            rc = ERROR_MORE_DATA;
            if (*pcch > 0) {
                memcpy(buf, w, (*pcch - 1) * sizeof(WCHAR));
                buf[*pcch - 1] = 0;
            }
        } else
            memcpy(buf, w, (len + 1) * sizeof(WCHAR));
    }
    *pcch = len;
    free(w);
    return rc;
}

/* ---- the emulated registry ---- */

/* The folder of an HKLM key (a '/'-separated path, lower-cased as Mono stores it). */
static void key_dir(char *out, size_t size, const char *key)
{
    const char *root = getenv("MONO_REGISTRY_PATH");
    snprintf(out, size, "%s/LocalMachine/%s", root && *root ? root : "/etc/mono/registry", key);
    for (char *p = out + strlen(out) - strlen(key); *p; p++)
        *p = (char)tolower((unsigned char)*p);
}

static int key_exists(const char *key)
{
    char dir[4096];
    struct stat st;
    key_dir(dir, sizeof dir, key);
    return stat(dir, &st) == 0 && S_ISDIR(st.st_mode);
}

/* Undoes the XML escapes Mono writes (&lt; &gt; &amp; &quot; &apos; and numeric ones) in place. */
static void xml_unescape(char *s)
{
    char *o = s;
    while (*s) {
        if (*s == '&') {
            char *end = strchr(s, ';');
            if (end) {
                *end = 0;
                const char *e = s + 1;
                unsigned long c = 0;
                int known = 1;
                if (!strcmp(e, "lt")) c = '<';
                else if (!strcmp(e, "gt")) c = '>';
                else if (!strcmp(e, "amp")) c = '&';
                else if (!strcmp(e, "quot")) c = '"';
                else if (!strcmp(e, "apos")) c = '\'';
                else if (e[0] == '#') c = e[1] == 'x' ? strtoul(e + 2, NULL, 16) : strtoul(e + 1, NULL, 10);
                else known = 0;
                if (known) {
                    if (c < 0x80) *o++ = (char)c;
                    else if (c < 0x800) { *o++ = (char)(0xC0 | (c >> 6)); *o++ = (char)(0x80 | (c & 0x3F)); }
                    else { *o++ = (char)(0xE0 | (c >> 12)); *o++ = (char)(0x80 | ((c >> 6) & 0x3F)); *o++ = (char)(0x80 | (c & 0x3F)); }
                    s = end + 1;
                    continue;
                }
                *end = ';';
            }
        }
        *o++ = *s++;
    }
    *o = 0;
}

/*
 * A value of a key as text (strings as they are, numbers in decimal), newly allocated; NULL when
 * the key or the value is absent. Value names match case-insensitively, as in the registry.
 */
static char *read_value(const char *key, const char *name)
{
    char path[4096];
    key_dir(path, sizeof path, key);
    strncat(path, "/values.xml", sizeof path - strlen(path) - 1);
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    fseek(f, 0, SEEK_END);
    long size = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *xml = malloc(size + 1);
    size = (long)fread(xml, 1, size, f);
    xml[size] = 0;
    fclose(f);

    char *result = NULL;
    for (char *p = strstr(xml, "<value name=\""); p && !result; p = strstr(p, "<value name=\"")) {
        p += strlen("<value name=\"");
        char *q = strchr(p, '"');
        char *gt = q ? strchr(q, '>') : NULL;
        /* An empty value is written as <value name=".." type=".."/>. */
        char *end = !gt ? NULL : gt[-1] == '/' ? gt : strstr(gt, "</value>");
        if (!end)
            break;
        *q = 0;
        *end = 0;
        xml_unescape(p);
        if (!strcasecmp(p, name)) {
            char *text = end == gt ? end : gt + 1;
            xml_unescape(text);
            result = strdup(text);
        }
        p = end + 1;
    }
    free(xml);
    return result;
}

/* ---- product codes ---- */

/*
 * The installer's packed form of a braced product code, lower-case as Mono names the key:
 * the first three groups reversed, the last two reversed pairwise. 0 when the code is malformed.
 */
static int pack_code(const WCHAR *code, char packed[33])
{
    static const int groups[] = { 8, 4, 4, 2, 2, 2, 2, 2, 2, 2, 2 };
    char hex[33];
    int n = 0;
    if (!code || code[0] != '{')
        return 0;
    for (int i = 1; i < 37; i++) {
        if (i == 9 || i == 14 || i == 19 || i == 24) {
            if (code[i] != '-')
                return 0;
        } else if (code[i] < 0x80 && isxdigit(code[i]))
            hex[n++] = (char)tolower(code[i]);
        else
            return 0;
    }
    if (code[37] != '}' || code[38] != 0)
        return 0;
    int at = 0;
    for (int g = 0; g < 11; g++) {
        for (int i = 0; i < groups[g]; i++)
            packed[at + i] = hex[at + groups[g] - 1 - i];
        at += groups[g];
    }
    packed[32] = 0;
    return 1;
}

/* The braced, upper-case product code of a packed one; 0 when the name is not a packed code. */
static int unpack_code(const char *packed, char code[39])
{
    static const int groups[] = { 8, 4, 4, 2, 2, 2, 2, 2, 2, 2, 2 };
    char hex[32];
    if (strlen(packed) != 32)
        return 0;
    int at = 0;
    for (int g = 0; g < 11; g++) {
        for (int i = 0; i < groups[g]; i++) {
            char c = packed[at + groups[g] - 1 - i];
            if (!isxdigit((unsigned char)c))
                return 0;
            hex[at + i] = (char)toupper((unsigned char)c);
        }
        at += groups[g];
    }
    snprintf(code, 39, "{%.8s-%.4s-%.4s-%.4s-%.12s}", hex, hex + 8, hex + 12, hex + 16, hex + 20);
    return 1;
}

static int state_of(const char *packed)
{
    char key[512];
    snprintf(key, sizeof key, USERDATA_KEY "/%s/installproperties", packed);
    if (key_exists(key))
        return INSTALLSTATE_DEFAULT;
    snprintf(key, sizeof key, PRODUCTS_KEY "/%s", packed);
    return key_exists(key) ? INSTALLSTATE_ADVERTISED : INSTALLSTATE_UNKNOWN;
}

static int compare_names(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/* ---- installed products ---- */

/* The product code of the index-th product registered for the machine (products in name order). */
int MsiEnumProductsW(uint32_t index, WCHAR *productBuf)
{
    char dir[4096], *names[4096], code[39];
    int count = 0, rc = ERROR_NO_MORE_ITEMS;
    if (!productBuf)
        return ERROR_INVALID_PARAMETER;
    key_dir(dir, sizeof dir, PRODUCTS_KEY);
    DIR *d = opendir(dir);
    if (!d)
        return ERROR_NO_MORE_ITEMS;
    struct dirent *e;
    while ((e = readdir(d)) && count < 4096)
        if (unpack_code(e->d_name, code))
            names[count++] = strdup(e->d_name);
    closedir(d);
    qsort(names, count, sizeof names[0], compare_names);
    if (index < (uint32_t)count) {
        int len = 39;
        unpack_code(names[index], code);
        return_string(code, productBuf, &len);
        rc = ERROR_SUCCESS;
    }
    for (int i = 0; i < count; i++)
        free(names[i]);
    return rc;
}

/* INSTALLSTATE_DEFAULT for an installed product, ADVERTISED when only its product key is there. */
int MsiQueryProductStateW(const WCHAR *product)
{
    char packed[33];
    return pack_code(product, packed) ? state_of(packed) : INSTALLSTATE_INVALIDARG;
}

/* Installed-product properties and the InstallProperties values they are read from. */
static const char *installed_properties[][2] = {
    { "InstalledProductName", "DisplayName" }, { "VersionString", "DisplayVersion" },
    { "HelpLink", "HelpLink" }, { "HelpTelephone", "HelpTelephone" },
    { "InstallDate", "InstallDate" }, { "InstalledLanguage", "Language" },
    { "InstallLocation", "InstallLocation" }, { "InstallSource", "InstallSource" },
    { "LocalPackage", "LocalPackage" }, { "Publisher", "Publisher" },
    { "URLInfoAbout", "URLInfoAbout" }, { "URLUpdateInfo", "URLUpdateInfo" },
    { "VersionMinor", "VersionMinor" }, { "VersionMajor", "VersionMajor" },
};

/*
 * A property of a product installed for the machine: installed properties from its
 * InstallProperties key, ProductName from its product key, State as the installed state.
 */
int MsiGetProductInfoExW(const WCHAR *product, const WCHAR *userSid, int context, const WCHAR *property, WCHAR *value, int *pcch)
{
    char packed[33], key[512], number[16];
    if (!pack_code(product, packed) || !property || (userSid && context == MSIINSTALLCONTEXT_MACHINE) || (value && !pcch))
        return ERROR_INVALID_PARAMETER;
    int state = state_of(packed);
    if (context != MSIINSTALLCONTEXT_MACHINE || state == INSTALLSTATE_UNKNOWN)
        return ERROR_UNKNOWN_PRODUCT;

    char *name = to_utf8(property), *found = NULL;
    int rc = ERROR_UNKNOWN_PROPERTY;
    if (!strcmp(name, "State")) {
        snprintf(number, sizeof number, "%d", state);
        rc = return_string(number, value, pcch);
    } else if (!strcmp(name, "ProductName")) {
        snprintf(key, sizeof key, PRODUCTS_KEY "/%s", packed);
        found = read_value(key, "ProductName");
        rc = return_string(found ? found : "", value, pcch);
    } else if (state == INSTALLSTATE_DEFAULT) {
        snprintf(key, sizeof key, USERDATA_KEY "/%s/installproperties", packed);
        for (size_t i = 0; i < sizeof installed_properties / sizeof installed_properties[0]; i++)
            if (!strcmp(name, installed_properties[i][0])) {
                found = read_value(key, installed_properties[i][1]);
                rc = return_string(found ? found : "", value, pcch);
                break;
            }
    }
    free(found);
    free(name);
    return rc;
}

int MsiGetProductInfoW(const WCHAR *product, const WCHAR *property, WCHAR *value, int *pcch)
{
    return MsiGetProductInfoExW(product, NULL, MSIINSTALLCONTEXT_MACHINE, property, value, pcch);
}

/* ---- .msi databases, views and records through libmsi ---- */

/* Handles are small numbers, as on Windows, each naming a libmsi object. */
enum kind { FREE, DATABASE, VIEW, RECORD };
static struct { enum kind kind; void *object; } handles[1024];

static uintptr_t new_handle(enum kind kind, void *object)
{
    for (uintptr_t h = 1; h < 1024; h++)
        if (handles[h].kind == FREE) {
            handles[h].kind = kind;
            handles[h].object = object;
            return h;
        }
    g_object_unref(object);
    return 0;
}

static void *object_of(uintptr_t h, enum kind kind)
{
    return h > 0 && h < 1024 && handles[h].kind == kind ? handles[h].object : NULL;
}

static void drop_error(GError *error)
{
    if (error)
        g_error_free(error);
}

/* Opens a package read-only (persist 0, MSIDBOPEN_READONLY); a Windows path's '\' become '/'. */
int MsiOpenDatabaseW(const WCHAR *path, uintptr_t persist, uintptr_t *handle)
{
    GError *error = NULL;
    if (!path || !handle || persist != 0)
        return ERROR_INVALID_PARAMETER;
    char *file = to_utf8(path);
    for (char *p = file; *p; p++)
        if (*p == '\\')
            *p = '/';
    void *db = libmsi_database_new(file, LIBMSI_DB_FLAGS_READONLY, NULL, &error);
    free(file);
    drop_error(error);
    if (!db)
        return ERROR_OPEN_FAILED;
    *handle = new_handle(DATABASE, db);
    return *handle ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

int MsiDatabaseOpenViewW(uintptr_t database, const WCHAR *query, uintptr_t *view)
{
    GError *error = NULL;
    void *db = object_of(database, DATABASE);
    if (!db)
        return ERROR_INVALID_HANDLE;
    if (!query || !view)
        return ERROR_INVALID_PARAMETER;
    char *sql = to_utf8(query);
    void *q = libmsi_query_new(db, sql, &error);
    free(sql);
    drop_error(error);
    if (!q)
        return ERROR_BAD_QUERY_SYNTAX;
    *view = new_handle(VIEW, q);
    return *view ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

int MsiViewExecute(uintptr_t view, uintptr_t record)
{
    GError *error = NULL;
    void *q = object_of(view, VIEW);
    if (!q)
        return ERROR_INVALID_HANDLE;
    int ok = libmsi_query_execute(q, record ? object_of(record, RECORD) : NULL, &error);
    drop_error(error);
    return ok ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

int MsiViewFetch(uintptr_t view, uintptr_t *record)
{
    GError *error = NULL;
    void *q = object_of(view, VIEW);
    if (!q)
        return ERROR_INVALID_HANDLE;
    if (!record)
        return ERROR_INVALID_PARAMETER;
    void *rec = libmsi_query_fetch(q, &error);
    drop_error(error);
    if (!rec)
        return ERROR_NO_MORE_ITEMS;
    *record = new_handle(RECORD, rec);
    return *record ? ERROR_SUCCESS : ERROR_FUNCTION_FAILED;
}

int MsiRecordGetStringW(uintptr_t record, uint32_t field, WCHAR *value, int *pcch)
{
    void *rec = object_of(record, RECORD);
    if (!rec)
        return ERROR_INVALID_HANDLE;
    char *text = libmsi_record_get_string(rec, field);
    int rc = return_string(text ? text : "", value, pcch);
    g_free(text);
    return rc;
}

int MsiCloseHandle(uintptr_t handle)
{
    if (handle == 0)
        return ERROR_SUCCESS;
    if (handle >= 1024 || handles[handle].kind == FREE)
        return ERROR_INVALID_HANDLE;
    g_object_unref(handles[handle].object);
    handles[handle].kind = FREE;
    handles[handle].object = NULL;
    return ERROR_SUCCESS;
}
