/*
 * Tests Store against a real SQLite file. Each test starts from a file path that does not exist
 * yet, or from one it has built by hand through SqliteConnection. It then checks what Store reads
 * back: the first fill, reopening, bringing an older file up to date, refusal of foreign files,
 * product codes, and per-visitor list state. The raw connections turn pooling off, so disposing
 * them closes the file before Store opens it.
 */
using Microsoft.Data.Sqlite;
using Tago.Core;

namespace Tago.Tests;

public class StoreTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own temporary directory and
    /// a file that is not yet there.
    /// </summary>
    private readonly string file = Path.Combine(Directory.CreateTempSubdirectory("tago-store-").FullName, "shop.db");

    /// <summary>
    /// Only code and name vary; every product is in kg at 2.99, with the remaining fields empty.
    /// </summary>
    private static Product Product(string code, string name) => new(code, name, "kg", "2.99", "", "", "", "", "");

    [Fact]
    public void ANewFile_IsFilledOnce_AndOpensAgainAsItIs()
    {
        // Three products are offered, but the one with an empty code is expected to be skipped,
        // leaving Apples and Pears in the order given.
        var store = new Store(file, () => [Product("1", "Apples"), Product("", "No code"), Product("2", "Pears")]);
        Assert.True(store.IsNew);
        Assert.Equal(["Apples", "Pears"], store.Products().Select(product => product.Name));

        // Removal is checked below with raw SQL, which expects the row to stay with removed set to
        // 1 rather than be deleted.
        Assert.True(store.RemoveProduct("1"));
        using (var db = new SqliteConnection($"Data Source={file};Pooling=False"))
        {
            db.Open();
            using var read = db.CreateCommand();
            read.CommandText = "SELECT removed FROM product WHERE code = '1'";
            Assert.Equal(1L, read.ExecuteScalar());
        }

        // The callback throws, so this only passes if an existing file never calls it.
        var again = new Store(file, () => throw new InvalidOperationException("filled twice"));
        Assert.False(again.IsNew);
        Assert.Equal(store.Key, again.Key);
        // Only Pears is counted, because the removed row is left out of the count.
        Assert.Equal(1, again.CountProducts());
    }

    [Fact]
    public void AnOldFile_IsCopiedThenBroughtUpToDate_KeepingItsProductsAndPrinter()
    {
        // This builds by hand a file with the older schema and two products.
        using (var db = new SqliteConnection($"Data Source={file};Pooling=False"))
        {
            db.Open();
            // The file as the fourth step left it.
            using var make = db.CreateCommand();
            make.CommandText = """
                CREATE TABLE shop (id INTEGER PRIMARY KEY, key TEXT NOT NULL, name TEXT NOT NULL, printer TEXT NOT NULL DEFAULT '');
                INSERT INTO shop (id, key, name, printer) VALUES (1, $key, $name, $printer);
                CREATE TABLE product (id INTEGER PRIMARY KEY, code TEXT NOT NULL UNIQUE, name TEXT NOT NULL, unit TEXT NOT NULL,
                    price TEXT NOT NULL, was TEXT NOT NULL, origin TEXT NOT NULL, loc TEXT NOT NULL, dept TEXT NOT NULL,
                    category TEXT NOT NULL DEFAULT '');
                INSERT INTO product (code, name, unit, price, was, origin, loc, dept) VALUES ($b, $pears, $kg, $price, '', '', '', '');
                INSERT INTO product (code, name, unit, price, was, origin, loc, dept) VALUES ($a, $apples, $kg, $price, '', '', '', '');
                CREATE TABLE print_list (id INTEGER PRIMARY KEY, visitor TEXT NOT NULL UNIQUE, skip INTEGER NOT NULL,
                    page INTEGER NOT NULL, rows_json TEXT NOT NULL, touched_at INTEGER NOT NULL, paper TEXT NOT NULL DEFAULT 'a4');
                PRAGMA application_id = 1952540527;
                PRAGMA user_version = 4;
                """;
            // The script's $ parameters are bound by name, and the values reappear in the
            // assertions below.
            foreach (var (name, value) in new[] { ("$key", "k1"), ("$name", "My shop"), ("$printer", "Front desk"), ("$a", "1"),
                ("$b", "2"), ("$pears", "Pears"), ("$apples", "Apples"), ("$kg", "kg"), ("$price", "2.99") })
                make.Parameters.AddWithValue(name, value);
            make.ExecuteNonQuery();
        }

        // A throwing callback proves the upgrade does not refill the products.
        var store = new Store(file, () => throw new InvalidOperationException("an old file is not filled"));

        Assert.False(store.IsNew);
        // A copy named after the step being applied is expected beside the file before it changes.
        Assert.True(File.Exists(file + ".before-step-5"));
        Assert.Equal(("k1", "Front desk"), (store.Key, store.Printer()));
        // Pears was inserted first with code 2, so the expected order follows the rows rather than
        // code or name.
        Assert.Equal(["Pears", "Apples"], store.Products().Select(product => product.Name));
        Assert.True(store.SaveProduct(Product("3", "Plums")));
        // A product added after the upgrade is expected to come last.
        Assert.Equal("Plums", store.Products()[^1].Name);
    }

    [Fact]
    public void AFileThatIsNotAShopFile_IsRefused()
    {
        using (var db = new SqliteConnection($"Data Source={file};Pooling=False"))
        {
            db.Open();
            using var make = db.CreateCommand();
            // This is a valid SQLite file that lacks the shop tables.
            make.CommandText = "CREATE TABLE notes (text TEXT)";
            make.ExecuteNonQuery();
        }
        Assert.Contains("is not a tago shop file", Assert.Throws<InvalidOperationException>(() => new Store(file)).Message);

        var text = file + ".txt";
        // This is not a database at all; only the exception type is checked here.
        File.WriteAllText(text, "These are not the tables you are looking for, nor any table at all.");
        Assert.Throws<InvalidOperationException>(() => new Store(text));
    }

    [Fact]
    public void SaveProduct_MovesAProductToANewCode_AndRefusesACodeThatIsTaken()
    {
        var store = new Store(file, () => [Product("1", "Apples"), Product("2", "Pears")]);

        // Saving under code 1 moves Apples to code 3, and it keeps its first place in the list.
        Assert.True(store.SaveProduct(Product("3", "Green apples"), under: "1"));
        Assert.Null(store.FindProduct("1"));
        Assert.Equal(["Green apples", "Pears"], store.Products().Select(product => product.Name));

        // Moving onto code 2, which Pears holds, is refused, and so is adding a new product with
        // that code.
        Assert.False(store.SaveProduct(Product("2", "Plums"), under: "3"));
        Assert.False(store.SaveProduct(Product("2", "Plums")));
        Assert.Equal("Pears", store.FindProduct("2")!.Name);
        // An empty name is expected to be stored as "New product".
        Assert.True(store.SaveProduct(Product("4", "") with { Name = "" }));
        Assert.Equal("New product", store.FindProduct("4")!.Name);
    }

    [Fact]
    public void Lists_AreKeptPerVisitor_AnEmptyOneForgotten_AndIdleOnesForgotten()
    {
        var store = new Store(file);
        // The arguments are one row, skip 1, page 2 and a paper name, all expected back unchanged.
        var list = new ListState([new Row { Key = "k", Name = "Apples" }], 1, 2, "a3-sideways");
        store.SaveList("me", list);
        var found = store.FindList("me")!;
        Assert.Equal((1, 2, "a3-sideways", "Apples"), (found.Skip, found.Page, found.Paper, found.Rows[0].Name));
        Assert.Null(store.FindList("you"));

        // Saving a list with no rows drops the visitor's stored list instead of keeping an empty
        // one.
        store.SaveList("me", new ListState([], 0, 3, "a4"));
        Assert.Null(store.FindList("me"));

        store.SaveList("you", list);
        // Only "you" is left, since "me" was dropped above; a one-day limit forgets nothing, and a
        // negative one forgets that one list.
        Assert.Equal(0, store.ForgetLists(TimeSpan.FromDays(1)));
        Assert.Equal(1, store.ForgetLists(TimeSpan.FromDays(-1)));
        Assert.Null(store.FindList("you"));
    }
}
