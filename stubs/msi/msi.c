/*
 * Stand-in for Windows' msi.dll (Windows Installer), for running under Mono on Linux.
 *
 * It exports the msi.dll functions that the programs' Database, View, Record and MsiHandle
 * classes call while scanning packages, with the same names and the same string form:
 * their DllImports say CharSet.Auto, which Mono on Linux passes as UTF-8 (char *) and binds to
 * the undecorated name; DM.exe's Installer opens a package with CharSet.Unicode, which Mono
 * passes as UTF-16 and binds to the W name. Each call hands on to Debian's libmsi (msitools); a
 * transform is read with libgsf, which libmsi itself uses. Handles are small integers indexing a
 * table of libmsi objects; results are Windows error codes.
 */
#include <stdint.h>
#include <string.h>
#include <stdlib.h>
#include <libmsi.h>
#include <gsf/gsf.h>

#define ERROR_SUCCESS           0
#define ERROR_INVALID_HANDLE    6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_OPEN_FAILED       110
#define ERROR_MORE_DATA         234
#define ERROR_NO_MORE_ITEMS     259
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619
#define ERROR_FUNCTION_FAILED   1627

#define MSIDBOPEN_READONLY      0
#define MSITRANSFORM_ERROR_VIEWTRANSFORM 0x100

typedef uintptr_t MSIHANDLE;     /* the programs hold handles in an IntPtr */

static GPtrArray *handles;      /* handle n is handles->pdata[n - 1]; NULL once closed */
G_LOCK_DEFINE_STATIC(handles);

static MSIHANDLE alloc_handle(gpointer obj)
{
    MSIHANDLE h;
    G_LOCK(handles);
    if (!handles)
        handles = g_ptr_array_new();
    g_ptr_array_add(handles, obj);
    h = handles->len;
    G_UNLOCK(handles);
    return h;
}

/* The object behind h if it is of the given type, else NULL. */
static gpointer get_handle(MSIHANDLE h, GType type)
{
    gpointer obj = NULL;
    G_LOCK(handles);
    if (handles && h >= 1 && h <= handles->len)
        obj = g_ptr_array_index(handles, h - 1);
    G_UNLOCK(handles);
    return obj && G_TYPE_CHECK_INSTANCE_TYPE(obj, type) ? obj : NULL;
}

/* Windows code for a libmsi error: libmsi's result codes follow Windows Installer's. */
static unsigned int error_code(GError *err, unsigned int fallback)
{
    static const unsigned int codes[] = {
        [LIBMSI_RESULT_ACCESS_DENIED] = 5, [LIBMSI_RESULT_INVALID_HANDLE] = 6,
        [LIBMSI_RESULT_NOT_ENOUGH_MEMORY] = 8, [LIBMSI_RESULT_INVALID_DATA] = 13,
        [LIBMSI_RESULT_OUTOFMEMORY] = 14, [LIBMSI_RESULT_INVALID_PARAMETER] = 87,
        [LIBMSI_RESULT_OPEN_FAILED] = 110, [LIBMSI_RESULT_CALL_NOT_IMPLEMENTED] = 120,
        [LIBMSI_RESULT_MORE_DATA] = 234, [LIBMSI_RESULT_NOT_FOUND] = 1168,
        [LIBMSI_RESULT_CONTINUE] = 1246, [LIBMSI_RESULT_UNKNOWN_PROPERTY] = 1608,
        [LIBMSI_RESULT_BAD_QUERY_SYNTAX] = 1615, [LIBMSI_RESULT_INVALID_FIELD] = 1616,
        [LIBMSI_RESULT_FUNCTION_FAILED] = 1627, [LIBMSI_RESULT_INVALID_TABLE] = 1628,
        [LIBMSI_RESULT_DATATYPE_MISMATCH] = 1629, [LIBMSI_RESULT_INVALID_DATATYPE] = 1804,
    };
    unsigned int code = fallback;
    if (err && err->domain == LIBMSI_RESULT_ERROR && err->code > 0
        && err->code < (int)G_N_ELEMENTS(codes) && codes[err->code])
        code = codes[err->code];
    g_clear_error(&err);
    return code;
}

unsigned int MsiOpenDatabase(const char *path, const char *persist, MSIHANDLE *database)
{
    GError *err = NULL;
    LibmsiDatabase *db;

    *database = 0;
    /* The programs open packages read-only only, passing the mode constant as persist. */
    if (persist != (const char *)MSIDBOPEN_READONLY)
        return ERROR_INVALID_PARAMETER;
    db = libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, &err);
    if (!db)
        return error_code(err, ERROR_OPEN_FAILED);
    *database = alloc_handle(db);
    return ERROR_SUCCESS;
}

static void add_view_row(LibmsiQuery *insert, const char *table, const char *column,
                         const char *row, const char *data)
{
    const char *values[] = { table, column, row, data };
    LibmsiRecord *rec = libmsi_record_new(5);
    for (guint i = 0; i < 4; i++)
        if (values[i])
            libmsi_record_set_string(rec, i + 1, values[i]);
    libmsi_query_execute(insert, rec, NULL);
    g_object_unref(rec);
}

#define TABLE_MARK "\xe4\xa1\x80"    /* U+4840, which starts a table's stream name */

/* A stream name of the transform's storage back to text (the table mark left off): each
 * character in 0x3800-0x483f packs one or two name characters. */
static char *decode_name(const char *in)
{
    static const char mime[] = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz._";
    GString *out = g_string_new(NULL);
    for (; *in; in = g_utf8_next_char(in)) {
        gunichar c = g_utf8_get_char(in);
        if (c >= 0x3800 && c < 0x4800)
            g_string_append_c(g_string_append_c(out, mime[(c - 0x3800) & 0x3f]), mime[(c - 0x3800) >> 6]);
        else if (c >= 0x4800 && c < 0x4840)
            g_string_append_c(out, mime[c - 0x4800]);
        else
            g_string_append_unichar(out, c);
    }
    return g_string_free(out, FALSE);
}

/* The stream of the transform's table of that name, read whole; NULL if there is none. */
static guint8 *read_table(GsfInfile *stg, const char *table, gsize *size)
{
    guint8 *data = NULL;
    *size = 0;
    for (int i = 0; !data && i < gsf_infile_num_children(stg); i++) {
        const char *stream = gsf_infile_name_by_index(stg, i);
        char *name = strncmp(stream, TABLE_MARK, 3) == 0 ? decode_name(stream + 3) : NULL;
        if (g_strcmp0(name, table) == 0) {
            GsfInput *in = gsf_infile_child_by_index(stg, i);
            *size = gsf_input_size(in);
            data = g_malloc(*size + 1);
            gsf_input_read(in, *size, data);
            g_object_unref(in);
        }
        g_free(name);
    }
    return data;
}

static guint get_le(const guint8 *p, guint n)
{
    guint v = 0;
    while (n--)
        v = v << 8 | p[n];
    return v;
}

/* Fills the temporary _TransformView table of db with the changes the transform holds, as
 * Windows Installer does for MSITRANSFORM_ERROR_VIEWTRANSFORM: one line per changed or inserted
 * cell (Table, Column, Row = key values joined by tabs, Data), an INSERT or DELETE line per
 * added or removed row, a CREATE or DROP line per added or removed table. db itself is left
 * unchanged, and Current stays null. The transform is read here because libmsi 0.101 looks its
 * tables up under mangled names; rows of tables the package lacks are not shown. */
static unsigned int view_transform(LibmsiDatabase *db, const char *transform)
{
    GsfInput *file = gsf_input_stdio_new(transform, NULL);
    GsfInfile *stg = file ? gsf_infile_msole_new(file, NULL) : NULL;
    GError *err = NULL;
    LibmsiQuery *q, *insert;
    guint8 *pool, *text;
    gsize npool, ntext, off = 0;
    GPtrArray *strings;
    guint codepage, strref;

    if (file)
        g_object_unref(file);
    if (!stg)
        return ERROR_OPEN_FAILED;
    pool = read_table(stg, "_StringPool", &npool);
    text = read_table(stg, "_StringData", &ntext);
    if (!pool || !text || npool < 4) {
        g_free(pool), g_free(text), g_object_unref(stg);
        return ERROR_FUNCTION_FAILED;
    }
    /* String n (from 1) is the nth length in the pool, in the codepage its header names. */
    codepage = get_le(pool, 2) | (get_le(pool + 2, 2) & 0x7fff) << 16;
    strref = pool[3] & 0x80 ? 3 : 2;
    strings = g_ptr_array_new_with_free_func(g_free);
    g_ptr_array_add(strings, NULL);
    for (gsize i = 4; i + 4 <= npool; i += 4) {
        gsize len = MIN(get_le(pool + i, 2), ntext - off);
        char *s = codepage && codepage != 65001 ? NULL : g_strndup((char *)text + off, len);
        if (!s) {
            char *cp = g_strdup_printf("CP%u", codepage);
            s = g_convert((char *)text + off, len, "UTF-8", cp, NULL, NULL, NULL);
            g_free(cp);
        }
        g_ptr_array_add(strings, s ? s : g_strndup((char *)text + off, len));
        off += len;
    }

    q = libmsi_query_new(db, "CREATE TABLE `_TransformView` (`Table` CHAR(0) NOT NULL TEMPORARY, "
                         "`Column` CHAR(0) NOT NULL TEMPORARY, `Row` CHAR(0) TEMPORARY, "
                         "`Data` CHAR(0) TEMPORARY, `Current` CHAR(0) TEMPORARY "
                         "PRIMARY KEY `Table`, `Column`, `Row`) HOLD", NULL);
    if (q) {
        libmsi_query_execute(q, NULL, NULL);
        g_object_unref(q);
    }
    insert = libmsi_query_new(db, "INSERT INTO `_TransformView` (`Table`, `Column`, `Row`, "
                              "`Data`, `Current`) VALUES (?, ?, ?, ?, ?) TEMPORARY", &err);

    for (int c = 0; insert && c < gsf_infile_num_children(stg); c++) {
        const char *stream = gsf_infile_name_by_index(stg, c);
        char *table = strncmp(stream, TABLE_MARK, 3) == 0 ? decode_name(stream + 3) : NULL;
        char *sql = g_strdup_printf("SELECT * FROM `%s`", table);
        LibmsiQuery *tq = table && table[0] != '_' ? libmsi_query_new(db, sql, NULL) : NULL;
        LibmsiRecord *names = tq ? libmsi_query_get_column_info(tq, LIBMSI_COL_INFO_NAMES, NULL) : NULL;
        LibmsiRecord *types = tq ? libmsi_query_get_column_info(tq, LIBMSI_COL_INFO_TYPES, NULL) : NULL;
        LibmsiRecord *keys = tq ? libmsi_database_get_primary_keys(db, table, NULL) : NULL;
        guint ncols = names ? libmsi_record_get_field_count(names) : 0;
        guint nkeys = keys ? libmsi_record_get_field_count(keys) : 0;
        gsize size, n = 0;
        guint8 *rows = table ? read_table(stg, table, &size) : NULL;

        /* Each row: a 16-bit mask, then its fields. Mask bit 0 set: an inserted row with as
         * many leading fields as the high byte says; else the keys plus the fields whose bits
         * are set; a zero mask deletes the row. */
        while (rows && n + 2 <= size && (ncols || !strcmp(table, "_Tables"))) {
            guint mask = get_le(rows + n, 2);
            char *value[32] = { NULL }, *key;
            GString *k = g_string_new(NULL);
            guint i, count = mask & 1 ? MIN(mask >> 8, ncols) : ncols;

            n += 2;
            if (!ncols) {       /* a table the transform adds or removes */
                guint id = n + strref <= size ? get_le(rows + n, strref) : 0;
                add_view_row(insert, id < strings->len ? g_ptr_array_index(strings, id) : "",
                             mask ? "CREATE" : "DROP", NULL, NULL);
                n += strref;
                g_string_free(k, TRUE);
                continue;
            }
            for (i = 0; i < count && i < G_N_ELEMENTS(value); i++) {
                char *type = libmsi_record_get_string(types, i + 1);
                gboolean str = strchr("sSlL", type[0]) != NULL;
                gboolean narrow = type[0] == 'v' || type[0] == 'V' || atoi(type + 1) <= 2;
                guint width = str ? strref : narrow ? 2 : 4;
                g_free(type);
                if (!(mask & 1) && i >= nkeys && !(mask & 1u << i))
                    continue;
                if (n + width > size)
                    break;
                guint v = get_le(rows + n, width);
                n += width;
                if (str)
                    value[i] = g_strdup(v < strings->len ? g_ptr_array_index(strings, v) : NULL);
                else if (v)
                    value[i] = g_strdup_printf("%d", width == 2 ? (int)v - 0x8000 : (int)(v - 0x80000000u));
            }
            for (i = 0; i < nkeys; i++)
                g_string_append_printf(k, "%s%s", i ? "\t" : "", value[i] ? value[i] : "");
            key = g_string_free(k, FALSE);
            if (mask & 1 || !mask)
                add_view_row(insert, table, mask ? "INSERT" : "DELETE", key, NULL);
            for (i = nkeys; mask && i < count && i < G_N_ELEMENTS(value); i++)
                if (mask & 1 || mask & 1u << i) {
                    char *column = libmsi_record_get_string(names, i + 1);
                    add_view_row(insert, table, column, key, value[i]);
                    g_free(column);
                }
            for (i = 0; i < G_N_ELEMENTS(value); i++)
                g_free(value[i]);
            g_free(key);
        }
        g_free(rows), g_free(sql), g_free(table);
        if (names) g_object_unref(names);
        if (types) g_object_unref(types);
        if (keys) g_object_unref(keys);
        if (tq) g_object_unref(tq);
    }
    g_ptr_array_unref(strings);
    g_free(pool), g_free(text);
    g_object_unref(stg);
    if (!insert)
        return error_code(err, ERROR_FUNCTION_FAILED);
    g_object_unref(insert);
    return ERROR_SUCCESS;
}

unsigned int MsiDatabaseApplyTransform(MSIHANDLE database, const char *transform, int errorConditions)
{
    LibmsiDatabase *db = get_handle(database, LIBMSI_TYPE_DATABASE);

    if (!db)
        return ERROR_INVALID_HANDLE;
    /* The programs apply a transform only to read _TransformView. */
    if (!(errorConditions & MSITRANSFORM_ERROR_VIEWTRANSFORM))
        return ERROR_INVALID_PARAMETER;
    return view_transform(db, transform);
}

unsigned int MsiDatabaseOpenView(MSIHANDLE database, const char *query, MSIHANDLE *view)
{
    GError *err = NULL;
    LibmsiDatabase *db = get_handle(database, LIBMSI_TYPE_DATABASE);
    LibmsiQuery *q;

    *view = 0;
    if (!db)
        return ERROR_INVALID_HANDLE;
    q = libmsi_query_new(db, query, &err);
    if (!q)
        return error_code(err, ERROR_FUNCTION_FAILED);
    *view = alloc_handle(q);
    return ERROR_SUCCESS;
}

unsigned int MsiViewExecute(MSIHANDLE view, MSIHANDLE record)
{
    GError *err = NULL;
    LibmsiQuery *q = get_handle(view, LIBMSI_TYPE_QUERY);
    LibmsiRecord *params = record ? get_handle(record, LIBMSI_TYPE_RECORD) : NULL;

    if (!q || (record && !params))
        return ERROR_INVALID_HANDLE;
    if (!libmsi_query_execute(q, params, &err))
        return error_code(err, ERROR_FUNCTION_FAILED);
    return ERROR_SUCCESS;
}

unsigned int MsiViewFetch(MSIHANDLE view, MSIHANDLE *record)
{
    GError *err = NULL;
    LibmsiQuery *q = get_handle(view, LIBMSI_TYPE_QUERY);
    LibmsiRecord *rec;

    *record = 0;
    if (!q)
        return ERROR_INVALID_HANDLE;
    rec = libmsi_query_fetch(q, &err);
    if (!rec)
        return err ? error_code(err, ERROR_FUNCTION_FAILED) : ERROR_NO_MORE_ITEMS;
    /* The column types go with the row, so MsiRecordDataSize can tell an integer field. */
    g_object_set_data_full(G_OBJECT(rec), "types",
                           libmsi_query_get_column_info(q, LIBMSI_COL_INFO_TYPES, NULL), g_object_unref);
    *record = alloc_handle(rec);
    return ERROR_SUCCESS;
}

/* Length of the field's text in bytes (the characters of this UTF-8 interface), 0 for a null
 * field. As on Windows, an integer field of a fetched row (its column type i or I) gives
 * sizeof(int), not the length of its digits. */
unsigned int MsiRecordDataSize(MSIHANDLE record, unsigned int field)
{
    LibmsiRecord *rec = get_handle(record, LIBMSI_TYPE_RECORD);
    LibmsiRecord *types = rec ? g_object_get_data(G_OBJECT(rec), "types") : NULL;
    char *type = types ? libmsi_record_get_string(types, field) : NULL;
    char *s = rec ? libmsi_record_get_string(rec, field) : NULL;
    unsigned int len = s ? strlen(s) : 0;

    if (len && type && (type[0] == 'i' || type[0] == 'I'))
        len = sizeof(int);
    g_free(type);
    g_free(s);
    return len;
}

/* *count is the buffer size, terminator included. On return it holds the text's length without
 * the terminator; a buffer too small gets as much as fits and ERROR_MORE_DATA. */
unsigned int MsiRecordGetString(MSIHANDLE record, unsigned int field, char *buf, unsigned int *count)
{
    LibmsiRecord *rec = get_handle(record, LIBMSI_TYPE_RECORD);
    char *s;
    unsigned int len, result = ERROR_SUCCESS;

    if (!rec)
        return ERROR_INVALID_HANDLE;
    if (!count)
        return buf ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS;
    s = libmsi_record_get_string(rec, field);
    len = s ? strlen(s) : 0;
    if (buf) {
        if (len >= *count)
            result = ERROR_MORE_DATA;
        if (*count > 0) {
            unsigned int n = result == ERROR_MORE_DATA ? *count - 1 : len;
            memcpy(buf, s ? s : "", n);
            buf[n] = '\0';
        }
    }
    *count = len;
    g_free(s);
    return result;
}

/* The UI level is process-wide; the previous one is returned, as on Windows. */
int MsiSetInternalUI(int level, void *window)
{
    static int current = 1;     /* INSTALLUILEVEL_DEFAULT */
    int previous = current;

    current = level;
    return previous;
}

/* Opens the package read-only; its handle stands in for Windows' session handle and is closed
 * by MsiCloseHandle. A missing or invalid package gives ERROR_INSTALL_PACKAGE_OPEN_FAILED. */
unsigned int MsiOpenPackageW(const gunichar2 *package, MSIHANDLE *handle)
{
    char *path = g_utf16_to_utf8(package, -1, NULL, NULL, NULL);
    LibmsiDatabase *db = path ? libmsi_database_new(path, LIBMSI_DB_FLAGS_READONLY, NULL, NULL) : NULL;

    g_free(path);
    *handle = db ? alloc_handle(db) : 0;
    return db ? ERROR_SUCCESS : ERROR_INSTALL_PACKAGE_OPEN_FAILED;
}

unsigned int MsiCloseHandle(MSIHANDLE handle)
{
    gpointer obj = NULL;

    G_LOCK(handles);
    if (handles && handle >= 1 && handle <= handles->len) {
        obj = g_ptr_array_index(handles, handle - 1);
        g_ptr_array_index(handles, handle - 1) = NULL;
    }
    G_UNLOCK(handles);
    if (!obj)
        return ERROR_INVALID_HANDLE;
    g_object_unref(obj);
    return ERROR_SUCCESS;
}
