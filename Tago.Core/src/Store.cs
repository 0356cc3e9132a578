/*
 * Opens or creates a shop's SQLite file, checks that it belongs to tago, and brings it up to date.
 * To do that it takes a copy, then runs each schema step the file lacks in one transaction. After
 * that, every public method opens its own connection through Open, runs parameterised statements
 * through Command, Run, Changed or Scalar, and closes the connection again. Product writes get
 * their parameters from Values, which reads the largest id on the same connection to make a new
 * one, so adding and saving products run inside a transaction. Print lists are stored per visitor
 * as JSON rows, and the printer lives in a one-row table.
 */
using Microsoft.Data.Sqlite;
using System.Data.Common;
using System.Text.Json;

namespace Tago.Core;

// The file one shop's records live in: its products, the print lists its visitors keep, and what belongs to the
// computer the file is on. It is a SQLite file, so any SQLite program can open it and read what is in it.
//
// Product ids are made so that no other copy of the file makes the same one, and a product that is taken away
// is only marked as removed.
public sealed class Store
{
    // Identifies a tago shop file to SQLite: "tago" in ASCII.
    private const int FileKind = 0x7461676F;

    // The changes that bring a file up to date, one for each value `user_version` can have. A step touches nothing
    // a file already has. Steps are never edited once shops use them; the next change is one more.
    private static readonly string[] Steps =
    [
        """
        -- The shop this file is. The key is made once, with the file, and stays the same in every copy of it.
        CREATE TABLE shop (
            id   INTEGER PRIMARY KEY CHECK (id = 1),
            key  TEXT NOT NULL,
            name TEXT NOT NULL
        ) STRICT;

        INSERT INTO shop (id, key, name) VALUES (1, lower(hex(randomblob(16))), 'My shop');

        -- Values are kept as written, like the rest of tago; the tag rules read them when a tag is made.
        CREATE TABLE product (
            id     INTEGER PRIMARY KEY,
            code   TEXT NOT NULL UNIQUE CHECK (code <> ''),
            name   TEXT NOT NULL,
            unit   TEXT NOT NULL,
            price  TEXT NOT NULL,
            was    TEXT NOT NULL,
            origin TEXT NOT NULL,
            loc    TEXT NOT NULL,
            dept   TEXT NOT NULL
        ) STRICT;

        -- One list per visitor. The visitor is a random name kept in their browser, until there are logins.
        CREATE TABLE print_list (
            id         INTEGER PRIMARY KEY,
            visitor    TEXT NOT NULL UNIQUE,
            skip       INTEGER NOT NULL,
            page       INTEGER NOT NULL,
            rows_json  TEXT NOT NULL,
            touched_at INTEGER NOT NULL
        ) STRICT;
        """,
        """
        -- The printer the shop prints its tags on, by the name the shop's computer gives it. Empty until one is chosen.
        ALTER TABLE shop ADD COLUMN printer TEXT NOT NULL DEFAULT '';
        """,
        """
        -- The paper a list is printed on, by its short name. Every list kept before papers could be picked was on A4.
        ALTER TABLE print_list ADD COLUMN paper TEXT NOT NULL DEFAULT 'a4';
        """,
        """
        -- The category a product is in, as the shop wrote it: Fruit, Vegetables, Drinks. Empty for a product in none,
        -- as every product was before there were categories.
        ALTER TABLE product ADD COLUMN category TEXT NOT NULL DEFAULT '';
        """,
        """
        -- Ready for more than one copy of a shop (docs/tago-up-design.md): ids no other copy can make, when a product
        -- was last changed, a mark for a removed product, and a table for what belongs to this copy alone.
        CREATE TABLE product_new (
            id         TEXT PRIMARY KEY,
            code       TEXT NOT NULL CHECK (code <> ''),
            name       TEXT NOT NULL,
            unit       TEXT NOT NULL,
            price      TEXT NOT NULL,
            was        TEXT NOT NULL,
            origin     TEXT NOT NULL,
            loc        TEXT NOT NULL,
            dept       TEXT NOT NULL,
            category   TEXT NOT NULL DEFAULT '',
            changed_at INTEGER NOT NULL,
            removed    INTEGER NOT NULL DEFAULT 0
        ) STRICT;

        -- Twelve hex digits of time, then twenty random ones. The old number is added to a time one day back,
        -- so the order of adding stays, and a product added after this step comes after all of these.
        INSERT INTO product_new (id, code, name, unit, price, was, origin, loc, dept, category, changed_at)
        SELECT printf('%012x', CAST(unixepoch('subsec') * 1000 AS INTEGER) - 86400000 + id) || lower(hex(randomblob(10))),
               code, name, unit, price, was, origin, loc, dept, category, CAST(unixepoch('subsec') * 1000 AS INTEGER)
        FROM product ORDER BY id;

        DROP TABLE product;
        ALTER TABLE product_new RENAME TO product;

        -- No two products the shop has share a code. A removed one keeps its code and does not hold it.
        CREATE UNIQUE INDEX product_code ON product (code) WHERE removed = 0;

        -- What belongs to this copy of the file and not to the shop: the printer is this computer's.
        CREATE TABLE here (
            id      INTEGER PRIMARY KEY CHECK (id = 1),
            printer TEXT NOT NULL DEFAULT ''
        ) STRICT;
        INSERT INTO here (id, printer) SELECT 1, printer FROM shop;
        ALTER TABLE shop DROP COLUMN printer;
        """,
    ];

    // The columns of a product the program reads and writes, in this order.
    private const string ProductColumns = "code, name, unit, price, was, origin, loc, dept, category";

    /// <summary>
    /// Parameter names for ProductColumns, one for one and in the same order, so ChangeProduct can
    /// compare the two lists as row values.
    /// </summary>
    private const string ProductValues =
        "$code, $name, $unit, $price, $was, $origin, $loc, $dept, $category";

    // Adds a product; the caller says what happens when a product that is not removed already has its code.
    private const string NewProduct =
        $"INSERT INTO product (id, {ProductColumns}, changed_at) VALUES ($id, {ProductValues}, $now) " +
        "ON CONFLICT (code) WHERE removed = 0";

    // A product whose listing holds what it holds already counts as none having changed it, so `changed_at` only
    // ever says when the listing did.
    private const string ChangeProduct =
        "code = $code, name = $name, unit = $unit, price = $price, was = $was, origin = $origin, loc = $loc, " +
        "dept = $dept, category = $category,\nchanged_at = CASE WHEN (" + ProductColumns + ") = (" + ProductValues +
        ") THEN changed_at ELSE $now END";

    /// <summary>
    /// The connection string is built once in the constructor; Open makes a fresh connection from
    /// it for every call.
    /// </summary>
    private readonly string connection;

    /// <summary>
    /// Kept as a full path, so the backup copy's name and the error messages name the same file
    /// wherever the program was started.
    /// </summary>
    public string FileName { get; }

    // The shop; the same in every copy of this file.
    public string Key { get; }
    /// <summary>
    /// True when the version read again inside the transaction was 0, that is when this open ran
    /// every step on an empty file.
    /// </summary>
    public bool IsNew { get; }

    /// <summary>
    /// Checks, upgrades and seeds the file in that order. `first` is called only for a new file and
    /// inside the same transaction as the steps, so a new file never ends up with its tables but
    /// without its first products. Throws when the file is not tago's, was made by a newer program,
    /// or cannot use write-ahead mode.
    /// </summary>
    public Store(string file, Func<IEnumerable<Product>>? first = null)
    {
        FileName = Path.GetFullPath(file);
        // The folder is made first, because SQLite creates a missing file but not a missing
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(FileName)!);
        connection = new SqliteConnectionStringBuilder { DataSource = FileName, ForeignKeys = true }.ToString();
        using var db = Open();
        long has;
        bool fits;
        try
        {
            has = (long)Scalar(db, "PRAGMA user_version")!;
            // A file still on version 0 is only taken while it is empty; any other file has to carry tago's
            // application id, so a database of some other program is never written into.
            fits = has == 0 ? (long)Scalar(db, "SELECT count(*) FROM sqlite_schema")! == 0
                            : (long)Scalar(db, "PRAGMA application_id")! == FileKind;
        }
        catch (SqliteException e) when (e.SqliteErrorCode == 26)
        {
            // Not a database at all: SQLite reports the file as not one of its own.
            fits = false;
            has = 0;
        }

        if (!fits)
        {
            throw new InvalidOperationException(
                $"{FileName} is not a tago shop file.");
        }

        // Example: a file at step 7 opened by a program that knows five steps is refused, rather
        // than being run against tables it does not know.
        if (has > Steps.Length)
        {
            throw new InvalidOperationException(
                $"{FileName} was made by a newer tago (step {has}; this one knows {Steps.Length}).");
        }

        // The shop file is kept in write-ahead mode; SQLite cannot use that mode on every disk.
        var mode = Scalar(db, "PRAGMA journal_mode = WAL") as string;
        if (mode is not "wal")
        {
            throw new InvalidOperationException(
                $"{FileName} cannot be used in write-ahead mode. Keep the shop file on a local disk.");
        }

        // A copy of the file as it was before the steps, named by the first step it lacks. It is written once,
        // and only for a file that already has steps and still has some to take.
        var copy = $"{FileName}.before-step-{has + 1}";

        // The steps run in one transaction, with the number of them last. The copy is written before it and on
        // its own, because `VACUUM INTO` is not allowed inside one.
        if (has > 0 && has < Steps.Length && !File.Exists(copy))
        {
            // Example: a file at step 3, with five steps known, is copied to its own name plus
            // .before-step-4. A file at step 0, or one already at step 5, gets no copy. A copy
            // left by an earlier attempt is kept as it was.
            Run(db, "VACUUM INTO $file", ("$file", copy));
        }

        // The version is read again inside the transaction, so two programs opening the same file together
        // take the steps only once.
        using var work = db.BeginTransaction();
        has = (long)Scalar(db, "PRAGMA user_version")!;
        IsNew = has == 0;
        // Only the missing steps run: a file at step 3 runs Steps[3] and Steps[4], and a new file
        // runs all five.
        for (var step = (int)has; step < Steps.Length; step++)
        {
            Run(db, Steps[step]);
        }

        // The application id is written on every open, so a file that passed the empty-file check
        // at version 0 carries tago's mark from then on.
        Run(db, $"PRAGMA application_id = {FileKind}; PRAGMA user_version = {Steps.Length}");

        // Read after the steps, because a new file only gets its shop row from the first step.
        Key = (string)Scalar(db, "SELECT key FROM shop")!;
        if (IsNew && first is not null)
        {
            Add(db, first());
        }

        work.Commit();
    }

    /// <summary>
    /// Ids are fixed-width lowercase hex that begin with a time, so sorting them as text gives the
    /// order in which products were added.
    /// </summary>
    public IReadOnlyList<Product> Products()
    {
        using var db = Open();
        using var query = Command(db,
            $"SELECT {ProductColumns} FROM product WHERE removed = 0 ORDER BY id");
        using var rows = query.ExecuteReader();
        var products = new List<Product>();
        while (rows.Read())
        {
            products.Add(ReadProduct(rows));
        }

        return products;
    }

    // A listed product by its code, null when the shop does not have one.
    public Product? FindProduct(string code)
    {
        using var db = Open();
        // The partial unique index lets at most one listed product hold a code, so this query
        // finds none or one.
        using var query = Command(db,
            $"SELECT {ProductColumns} FROM product WHERE code = $code AND removed = 0", ("$code", code));
        using var row = query.ExecuteReader();
        return row.Read() ? ReadProduct(row) : null;
    }

    public int CountProducts()
    {
        using var db = Open();
        // count(*) comes back as a 64-bit integer and is narrowed to int.
        return (int)(long)Scalar(db, "SELECT count(*) FROM product WHERE removed = 0")!;
    }

    // Adds the products as written, skipping those without a code. A product already in the file with the same
    // code keeps its place and has its fields replaced.
    public int AddProducts(IEnumerable<Product> products)
    {
        using var db = Open();
        using var work = db.BeginTransaction();             // the ids below are read in the transaction the inserts write in
        var added = Add(db, products);
        work.Commit();
        return added;
    }

    /// <summary>
    /// Every product with a code is counted, whether it was inserted or its existing row was
    /// updated. Products with an empty code are dropped first, because the CHECK on code would
    /// reject them.
    /// </summary>
    private static int Add(SqliteConnection db, IEnumerable<Product> products)
    {
        var added = 0;
        foreach (var product in products.Where(product => product.Code.Length > 0))
        {
            // The conflict target repeats the partial index's condition, so only a listed product
            // with the same code is updated; that product keeps its id and so its place, and
            // removed rows never conflict.
            Run(db, NewProduct + " DO UPDATE SET " + ChangeProduct, Values(db, product));
            added++;
        }

        return added;
    }

    // Writes one product entered by hand, in place of the one listed under `under` when that is given. A product
    // without a code is not saved; one without a name is given a placeholder name. False when nothing was written.
    public bool SaveProduct(Product product, string? under = null)
    {
        if (product.Code.Length == 0)
        {
            return false;
        }

        if (product.Name.Length == 0)
        {
            product = product with { Name = "New product" };
        }

        using var db = Open();
        using var work = db.BeginTransaction();             // like above: the same connection carries the id across
        var values = Values(db, product);
        // The move is tried first. UPDATE OR IGNORE leaves the row alone when the new code is
        // already held by another listed product, so `moved` stays false and nothing is
        // overwritten. Unqualified columns in ChangeProduct are the row's old values, which is how
        // changed_at compares old with new.
        var moved = under is not null && Changed(db,
            $"UPDATE OR IGNORE product SET {ChangeProduct} WHERE code = $under AND removed = 0",
            [.. values, ("$under", under)]);
        // This runs only when nothing was moved. Example: saving code 42 under 17 while 42 is
        // already listed makes the update be ignored and the insert do nothing, so the method
        // returns false.
        var added = moved || Changed(db, NewProduct + " DO NOTHING", values);
        work.Commit();
        return added;
    }

    /// <summary>
    /// A fresh id and time are made for every product, even when the statement only updates and
    /// uses just $now. Reading the id on `db` lets it see rows inserted earlier in the same
    /// transaction.
    /// </summary>
    private static (string, object)[] Values(SqliteConnection db, Product product) =>
    [
        ("$code", product.Code), ("$name", product.Name), ("$unit", product.Unit), ("$price", product.Price),
        ("$was", product.Was), ("$origin", product.Origin), ("$loc", product.Loc), ("$dept", product.Dept),
        ("$category", product.Category),
        ("$id", NewId(db)), ("$now", Now()),
    ];

    // A new product's id sorts after every id the shop has, so the listing comes out in the order its products
    // were added. When the clock has not got past the biggest id yet, that one is counted onward instead.
    private static string NewId(SqliteConnection db)
    {
        // max() over no rows is NULL, which `as string` turns into null, so counting starts from
        // zero.
        var largest = Scalar(db, "SELECT max(id) FROM product") as string;
        // The first twelve hex digits of an id are its time in milliseconds since 1970, both for
        // version 7 ids and for the ids the fifth step made.
        var last = largest is null ? 0 : Convert.ToInt64(largest[..12], 16);
        // Example: if the largest id starts with time 1000 and the clock says 998, the new id is
        // made for 1001 and still sorts after it. A version 7 id puts that time in its first
        // twelve hex digits, and "N" writes it without hyphens.
        return Guid.CreateVersion7(DateTimeOffset.FromUnixTimeMilliseconds(
            Math.Max(Now(), last + 1))).ToString("N");
    }

    /// <summary>
    /// Milliseconds, matching the time in ids and in changed_at.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public bool RemoveProduct(string code)
    {
        using var db = Open();
        // False when no listed product has the code; otherwise the matching row is marked removed,
        // with the time it was, and keeps its id.
        return Changed(db, "UPDATE product SET removed = 1, changed_at = $now WHERE code = $code AND removed = 0",
            ("$code", code), ("$now", Now()));
    }

    /// <summary>
    /// Null for a visitor with no saved list, including one whose list SaveList or ForgetLists has
    /// dropped. The columns are read by position: rows, skip, page, paper.
    /// </summary>
    public ListState? FindList(string visitor)
    {
        using var db = Open();
        using var query = Command(db,
            "SELECT rows_json, skip, page, paper FROM print_list WHERE visitor = $visitor", ("$visitor", visitor));
        using var row = query.ExecuteReader();
        return row.Read()
            ? new ListState(
                JsonSerializer.Deserialize<List<Row>>(row.GetString(0))!, row.GetInt32(1), row.GetInt32(2),
                row.GetString(3))
            : null;
    }

    public void SaveList(string visitor, ListState list)
    {
        using var db = Open();
        // A list with nothing on it and everything at its start is the same as none: forgotten rather than
        // kept, so that the file grows with the work and not with the visitors.
        if (list.Rows.Count == 0 && list.Skip == 0 && list.Paper == Paper.A4.Key)
        {
            // Page is not part of the test, so an empty list on A4 with no skip is dropped
            // whatever page it was on.
            Run(db, "DELETE FROM print_list WHERE visitor = $visitor", ("$visitor", visitor));
            return;
        }

        // There is one row per visitor: the unique visitor column turns a second save into an
        // update of every field. touched_at is set in seconds on each save, and that is the value
        // ForgetLists compares against.
        Run(db, """
                INSERT INTO print_list (visitor, skip, page, paper, rows_json, touched_at)
                VALUES ($visitor, $skip, $page, $paper, $rows, $now)
                ON CONFLICT (visitor) DO UPDATE SET
                    skip = excluded.skip, page = excluded.page, paper = excluded.paper, rows_json = excluded.rows_json, touched_at = excluded.touched_at
                """,
            ("$visitor", visitor), ("$skip", list.Skip), ("$page", list.Page), ("$paper", list.Paper),
            ("$rows", JsonSerializer.Serialize(list.Rows)), ("$now", DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
    }

    // Forgets the lists nobody has touched in `idle`, and says how many.
    public int ForgetLists(TimeSpan idle)
    {
        using var db = Open();
        using var delete = Command(db, "DELETE FROM print_list WHERE touched_at < $before",
            ("$before", DateTimeOffset.UtcNow.Subtract(idle).ToUnixTimeSeconds()));
        // Example: with `idle` set to 30 days, a list last saved 31 days ago has a touched_at
        // below the cut-off and is deleted, while one saved 29 days ago stays. Returns the number
        // of rows deleted.
        return delete.ExecuteNonQuery();
    }

    // The printer this computer prints the shop's tags on, by its own name; empty while none has been chosen.
    public string Printer()
    {
        using var db = Open();
        // The fifth step inserts the only row of `here`, so on an up-to-date file this always
        // finds one.
        return (string)Scalar(db, "SELECT printer FROM here")!;
    }

    public void SavePrinter(string name)
    {
        using var db = Open();
        // No WHERE clause is needed, because `here` holds just the row with id 1.
        Run(db, "UPDATE here SET printer = $name", ("$name", name));
    }

    // A new connection for each call, closed again when the call is done.
    private SqliteConnection Open()
    {
        var db = new SqliteConnection(connection);
        db.Open();
        // `busy_timeout` and `synchronous` belong to a connection rather than to the file, so each one sets them:
        // a statement waits up to five seconds while another connection holds the file.
        Run(db, "PRAGMA busy_timeout = 5000; PRAGMA synchronous = NORMAL");
        return db;
    }

    // Every value reaches the file as a parameter, never spliced in, so nothing that is typed is ever read as
    // part of a statement.
    private static SqliteCommand Command(SqliteConnection db, string sql, params (string, object)[] values)
    {
        var command = db.CreateCommand();
        command.CommandText = sql;
        foreach (var (parameter, value) in values)
        {
            // AddWithValue takes the SQLite type from the value: strings go in as text, ints and
            // longs as integers.
            command.Parameters.AddWithValue(parameter, value);
        }

        return command;
    }

    private static void Run(SqliteConnection db, string sql, params (string, object)[] values)
    {
        using var command = Command(db, sql, values);
        command.ExecuteNonQuery();
    }

    private static bool Changed(SqliteConnection db, string sql, params (string, object)[] values)
    {
        using var command = Command(db, sql, values);
        // ExecuteNonQuery counts the rows the statement changed, so an update that matched nothing
        // or an upsert that did nothing gives false.
        return command.ExecuteNonQuery() > 0;
    }

    private static object? Scalar(SqliteConnection db, string sql, params (string, object)[] values)
    {
        using var command = Command(db, sql, values);
        // Returns the first column of the first row; callers cast it to the type their query
        // yields.
        return command.ExecuteScalar();
    }

    /// <summary>
    /// Reads by position in ProductColumns order, so every query passed here must select exactly
    /// those columns in that order.
    /// </summary>
    private static Product ReadProduct(DbDataReader row) =>
        new(row.GetString(0), row.GetString(1), row.GetString(2), row.GetString(3), row.GetString(4),
            row.GetString(5), row.GetString(6), row.GetString(7), row.GetString(8));
}
