/*
 * Stand-in for Windows' msi.dll (Windows Installer), for running under Mono on Linux.
 *
 * It exports the msi.dll functions that the programs' Database, View, Record and MsiHandle
 * classes call while scanning packages, with the same names and the same string form:
 * their DllImports say CharSet.Auto, which Mono on Linux passes as UTF-8 (char *) and binds to
 * the undecorated name. Each call hands on to Debian's libmsi (msitools). Handles are small
 * integers indexing a table of libmsi objects; results are Windows error codes.
 */
#include <stdint.h>
#include <string.h>
#include <libmsi.h>

#define ERROR_SUCCESS           0
#define ERROR_INVALID_HANDLE    6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_OPEN_FAILED       110
#define ERROR_MORE_DATA         234
#define ERROR_NO_MORE_ITEMS     259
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
    /* Kept for MsiDatabaseApplyTransform, which reads the package again. */
    g_object_set_data_full(G_OBJECT(db), "path", g_strdup(path), g_free);
    *database = alloc_handle(db);
    return ERROR_SUCCESS;
}

static LibmsiQuery *run_query(LibmsiDatabase *db, const char *sql, LibmsiRecord *params)
{
    LibmsiQuery *q = libmsi_query_new(db, sql, NULL);
    if (q && !libmsi_query_execute(q, params, NULL))
        g_clear_object(&q);
    return q;
}

/* Primary key values of a row, joined by tabs as _TransformView's Row column holds them. */
static char *row_key(LibmsiRecord *row, guint nkeys)
{
    GString *key = g_string_new(NULL);
    for (guint i = 1; i <= nkeys; i++) {
        char *s = libmsi_record_get_string(row, i);
        g_string_append_printf(key, "%s%s", i > 1 ? "\t" : "", s ? s : "");
        g_free(s);
    }
    return g_string_free(key, FALSE);
}

static void add_view_row(LibmsiQuery *insert, const char *table, const char *column,
                         const char *row, const char *data, const char *current)
{
    const char *values[] = { table, column, row, data, current };
    LibmsiRecord *rec = libmsi_record_new(5);
    for (guint i = 0; i < 5; i++)
        if (values[i])
            libmsi_record_set_string(rec, i + 1, values[i]);
    libmsi_query_execute(insert, rec, NULL);
    g_object_unref(rec);
}

/* Fills the temporary _TransformView table of db with what the transform would change,
 * found by applying it to a second copy of the package and comparing the two, table by table:
 * a changed or added cell gives its column, Data and Current; an added row also an INSERT
 * line, a removed row a DELETE line, a new table a CREATE line. db itself is left unchanged. */
static unsigned int view_transform(LibmsiDatabase *db, const char *transform)
{
    GError *err = NULL;
    LibmsiDatabase *copy;
    LibmsiQuery *tables, *insert;
    LibmsiRecord *t;

    copy = libmsi_database_new(g_object_get_data(G_OBJECT(db), "path"),
                               LIBMSI_DB_FLAGS_READONLY, NULL, &err);
    if (!copy)
        return error_code(err, ERROR_OPEN_FAILED);
    if (!libmsi_database_apply_transform(copy, transform, &err)) {
        g_object_unref(copy);
        return error_code(err, ERROR_FUNCTION_FAILED);
    }
    tables = run_query(db, "CREATE TABLE `_TransformView` (`Table` CHAR(0) NOT NULL TEMPORARY, "
                       "`Column` CHAR(0) NOT NULL TEMPORARY, `Row` CHAR(0) TEMPORARY, "
                       "`Data` CHAR(0) TEMPORARY, `Current` CHAR(0) TEMPORARY "
                       "PRIMARY KEY `Table`, `Column`, `Row`) HOLD", NULL);
    g_clear_object(&tables);
    insert = libmsi_query_new(db, "INSERT INTO `_TransformView` (`Table`, `Column`, `Row`, "
                              "`Data`, `Current`) VALUES (?, ?, ?, ?, ?) TEMPORARY", &err);
    if (!insert) {
        g_object_unref(copy);
        return error_code(err, ERROR_FUNCTION_FAILED);
    }

    tables = run_query(copy, "SELECT `Name` FROM `_Tables`", NULL);
    while (tables && (t = libmsi_query_fetch(tables, NULL))) {
        char *name = libmsi_record_get_string(t, 1);
        char *sql = g_strdup_printf("SELECT * FROM `%s`", name);
        LibmsiRecord *keys = libmsi_database_get_primary_keys(copy, name, NULL);
        guint nkeys = keys ? libmsi_record_get_field_count(keys) : 0;
        LibmsiQuery *newq = run_query(copy, sql, NULL), *oldq = run_query(db, sql, NULL);
        LibmsiRecord *names = newq ? libmsi_query_get_column_info(newq, LIBMSI_COL_INFO_NAMES, NULL) : NULL;
        GHashTable *old = g_hash_table_new_full(g_str_hash, g_str_equal, g_free, g_object_unref);
        LibmsiRecord *row;
        GHashTableIter it;
        gpointer key;

        if (!oldq)
            add_view_row(insert, name, "CREATE", NULL, NULL, NULL);
        while (oldq && (row = libmsi_query_fetch(oldq, NULL)))
            g_hash_table_insert(old, row_key(row, nkeys), row);
        while (names && (row = libmsi_query_fetch(newq, NULL))) {
            char *k = row_key(row, nkeys);
            LibmsiRecord *was = g_hash_table_lookup(old, k);
            if (!was)
                add_view_row(insert, name, "INSERT", k, NULL, NULL);
            for (guint i = nkeys + 1; i <= libmsi_record_get_field_count(row); i++) {
                char *col = libmsi_record_get_string(names, i);
                char *now = libmsi_record_get_string(row, i);
                char *then = was ? libmsi_record_get_string(was, i) : NULL;
                if (g_strcmp0(now, then) != 0)
                    add_view_row(insert, name, col, k, now, then);
                g_free(col), g_free(now), g_free(then);
            }
            g_hash_table_remove(old, k);
            g_free(k);
            g_object_unref(row);
        }
        g_hash_table_iter_init(&it, old);
        while (g_hash_table_iter_next(&it, &key, NULL))
            add_view_row(insert, name, "DELETE", key, NULL, NULL);
        g_hash_table_unref(old);
        if (names) g_object_unref(names);
        if (newq) g_object_unref(newq);
        if (oldq) g_object_unref(oldq);
        if (keys) g_object_unref(keys);
        g_free(sql), g_free(name);
        g_object_unref(t);
    }
    if (tables) g_object_unref(tables);
    g_object_unref(insert);
    g_object_unref(copy);
    return ERROR_SUCCESS;
}

unsigned int MsiDatabaseApplyTransform(MSIHANDLE database, const char *transform, int errorConditions)
{
    GError *err = NULL;
    LibmsiDatabase *db = get_handle(database, LIBMSI_TYPE_DATABASE);

    if (!db)
        return ERROR_INVALID_HANDLE;
    if (errorConditions & MSITRANSFORM_ERROR_VIEWTRANSFORM)
        return view_transform(db, transform);
    if (!libmsi_database_apply_transform(db, transform, &err))
        return error_code(err, ERROR_FUNCTION_FAILED);
    return ERROR_SUCCESS;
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
    *record = alloc_handle(rec);
    return ERROR_SUCCESS;
}

/* Length of the field's text in bytes (the characters of this UTF-8 interface), 0 for a null
 * field. libmsi does not tell a field's type, so an integer field gives the length of its
 * digits where Windows gives sizeof(int). */
unsigned int MsiRecordDataSize(MSIHANDLE record, unsigned int field)
{
    LibmsiRecord *rec = get_handle(record, LIBMSI_TYPE_RECORD);
    char *s = rec ? libmsi_record_get_string(rec, field) : NULL;
    unsigned int len = s ? strlen(s) : 0;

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
