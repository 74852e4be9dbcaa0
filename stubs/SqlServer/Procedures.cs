/*
 * Stand-in for SQL Server: the stored procedures that the repositories call, run on in-memory
 * tables, one set of tables per database name. Parameter and column names match without regard to
 * case; any other procedure answers error 2812, a repeated key 2627 and a missing parameter 201.
 */
using System.Globalization;

namespace Stubs.SqlServer;

public sealed class SqlError(int number, string message) : Exception(message)
{
    public int Number { get; } = number;
}

public sealed record Result(string Outcome, long Rows, int Return = 0, string? Column = null, string? Value = null);

public sealed class Table
{
    private long _lastId;

    public List<Dictionary<string, object?>> Rows { get; } = new();

    public long NextId() => ++_lastId;

    public Dictionary<string, object?>? Find(params (string Column, object? Value)[] key) =>
        Rows.Find(row => key.All(k => Equals(row.GetValueOrDefault(k.Column), k.Value)));

    public Result Add(Dictionary<string, object?> row, params string[] key)
    {
        if (Find(key.Select(column => (column, row[column])).ToArray()) != null)
        {
            // SQL Server names the constraint and the table in this message; this one leaves both
            // out.
            throw new SqlError(2627, $"Violation of PRIMARY KEY constraint. Cannot insert duplicate key. The duplicate key value is ({string.Join(", ", key.Select(column => Procedures.Show(row[column])))}).");
        }
        Rows.Add(row);
        return new Result(Procedures.Show(row), 1);
    }
}

public sealed class Procedures
{
    private static readonly Dictionary<string, Func<Func<string, Table>, Dictionary<string, object?>, Result>> Handlers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["[app].[collectionInsert]"] = (table, p) =>
        {
            var collections = table("Collections");
            var row = Row(p);
            collections.Add(row, "ProductPath");
            row["Id"] = collections.NextId();
            return new Result(Show(row), 1);
        },
        ["[app].[collectionUpdate]"] = (table, p) => Update(table("Collections").Find(("Id", p["Id"])), p),
        ["[app].[updateCollection]"] = (table, p) =>
        {
            var collections = table("Collections");
            var values = Row(p);
            values.Remove("Path");
            values["ProductPath"] = p["Path"];
            var row = collections.Find(("ProductPath", p["Path"]));
            if (row != null)
            {
                return Update(row, values);
            }
            values["Id"] = collections.NextId();
            return collections.Add(values, "ProductPath");
        },
        ["[app].[updateDeepCrawl]"] = (table, p) =>
            Update(table("Collections").Find(("ProductPath", p["path"])), new() { ["DeepCrawl"] = p["deepcrawl"] }),
        ["[app].[CollectionDelete]"] = (table, p) =>
        {
            var removed = table("Collections").Rows.RemoveAll(row => Equals(row["Id"], p["id"]));
            return new Result($"{removed} row(s) deleted", removed);
        },
        ["[crawler].[insertAddress]"] = (table, p) => table("Addresses").Add(Row(p), "platformId", "address"),
        ["[crawler].[insertProduct]"] = (table, p) =>
        {
            var products = table("Products");
            var row = products.Find(("Path", p["PATH"]));
            var added = row == null;
            if (added)
            {
                products.Rows.Add(row = new(StringComparer.OrdinalIgnoreCase) { ["Id"] = products.NextId(), ["Path"] = p["PATH"], ["Name"] = p["NAME"] });
            }
            return new Result($"returned {row!["Id"]} for {Show(row)}", added ? 1 : 0, Return: (int)(long)row["Id"]!);
        },
        ["[airdrop].[insertSolanaWallet]"] = (table, p) =>
        {
            var wallets = table("Wallets");
            var row = wallets.Find(("WalletAddress", p["WalletAddress"]));
            if (row == null)
            {
                wallets.Add(row = Row(p), "WalletAddress");
            }
            return new Result($"selected {Show(row)}", 1, Column: "SolanaAddress", Value: (string?)row["SolanaAddress"]);
        },
        ["[airdrop].[updateClaimStatus]"] = (table, p) =>
            Update(table("Wallets").Find(("WalletAddress", p["WalletAddress"])), new() { ["Status"] = p["Status"] }),
    };

    private readonly Dictionary<string, Dictionary<string, Table>> _databases = new(StringComparer.OrdinalIgnoreCase);

    static Procedures()
    {
        foreach (var (period, start) in new[] { ("Interval", "IntervalStart"), ("Daily", "Day"), ("Monthly", "Month") })
        {
            Handlers[$"[v2].[insertCollection{period}Summary]"] = (table, p) => table($"Collection{period}Summary").Add(Row(p), "ProductId", start);
        }
        foreach (var period in new[] { "Daily", "Weekly", "Monthly", "Yearly" })
        {
            Handlers[$"[app].[insertPlatform{period}BuyersAndSellers]"] = (table, p) => table($"Platform{period}BuyersAndSellers").Add(Row(p), "PlatformId", "Date");
        }
    }

    /// <summary>The table of that name in that database, made empty on first use.</summary>
    public Table Table(string database, string name)
    {
        lock (_databases)
        {
            // Any database name gets an empty set of tables on first use, unlike SQL Server, which
            // rejects a connection to a database that does not exist.
            if (!_databases.TryGetValue(database, out var tables))
            {
                _databases[database] = tables = new(StringComparer.OrdinalIgnoreCase);
            }
            if (!tables.TryGetValue(name, out var table))
            {
                tables[name] = table = new Table();
            }
            return table;
        }
    }

    public Result Run(string database, string procedure, Dictionary<string, object?> parameters)
    {
        if (!Handlers.TryGetValue(procedure, out var handler))
        {
            throw new SqlError(2812, $"Could not find stored procedure '{procedure}'.");
        }
        // One lock makes every call wait for the one before it, across all connections and
        // databases, whereas SQL Server runs calls from different connections at the same time.
        lock (_databases)
        {
            try
            {
                return handler(name => Table(database, name), parameters);
            }
            catch (KeyNotFoundException exception)
            {
                throw new SqlError(201, $"Procedure or function {procedure} expects a parameter that was not supplied: {exception.Message}");
            }
        }
    }

    public static string Show(object? value) => value switch
    {
        null => "NULL",
        Dictionary<string, object?> row => "{" + string.Join(", ", row.Select(pair => $"{pair.Key}={Show(pair.Value)}")) + "}",
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)!,
    };

    private static Dictionary<string, object?> Row(Dictionary<string, object?> parameters) => new(parameters, StringComparer.OrdinalIgnoreCase);

    private static Result Update(Dictionary<string, object?>? row, Dictionary<string, object?> values)
    {
        if (row == null)
        {
            return new Result("no row", 0);
        }
        foreach (var (column, value) in values)
        {
            row[column] = value;
        }
        return new Result(Show(row), 1);
    }
}
