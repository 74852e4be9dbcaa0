/*
 * Collection configurations written by path and Id, and the shard registrations.
 */
using System.Data.SqlClient;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.Domain.Collections;
using WelbeRex.Core.Infrastructure.SQL.Repositories;
using WelbeRex.Core.Infrastructure.Write.SQL.Repositories;
using Xunit;

namespace WelbeRex.Core.Infrastructure.Tests;

/// <summary>
/// Checks that CollectionConfigurationWriteRepository writes collection configurations and the
/// shard rows. Configurations are inserted, updated and deleted by Id, and upserted and switched by
/// product path. Shard writes go to a connection string passed in, not to the helper's database.
/// Each test uses a database named after itself, so identity values start at 1 and rows from other
/// tests never appear. Rows are read back through the StandIn fixture and errors through a
/// ListLogger.
/// </summary>
public class CollectionConfigurationWriteRepositoryTests(StandIn standIn) : IClassFixture<StandIn>
{
    /// <summary>
    /// Builds a repository whose default connection points at the given database, with a throwaway
    /// logger.
    /// </summary>
    private CollectionConfigurationWriteRepository Repository(string database) => new(standIn.Helper(database), new ListLogger<CollectionConfigurationRepository>());

    /// <summary>
    /// A fully filled configuration; only the path varies, so two calls with the same path collide
    /// on ProductPath.
    /// </summary>
    private static CollectionConfigurations Config(string path) => new()
    {
        ProductPath = path,
        Name = "Apes",
        SearchPriority = 5,
        PlatformId = 3,
        ShardId = 2,
        Platform = "ethereum",
        ConnectionString = "shard-2",
        IsEnabled = true,
        CreationBlock = 14000000,
        ContractStandard = "ERC721",
    };

    [Fact]
    public async Task InsertAsync_stores_the_configuration()
    {
        // The second argument 30 is passed through as given; the test checks only the stored row.
        await Repository(nameof(InsertAsync_stores_the_configuration)).InsertAsync(Config("apes"), 30);

        var row = Assert.Single(standIn.Rows(nameof(InsertAsync_stores_the_configuration), "Collections"));
        Assert.Equal(new object?[] { "apes", "Apes", 5, 3L, 2L }, new[] { row["ProductPath"], row["Name"], row["SearchPriority"], row["PlatformId"], row["ShardId"] });
        // DeepCrawl and Description are not set by Config, so they are stored as false and null.
        Assert.Equal(new object?[] { true, false, 14000000L, "ERC721", null }, new[] { row["IsEnabled"], row["DeepCrawl"], row["CreationBlock"], row["ContractStandard"], row["Description"] });
    }

    [Fact]
    public async Task InsertAsync_of_a_path_already_there_logs_and_rethrows()
    {
        var logger = new ListLogger<CollectionConfigurationRepository>();
        var repository = new CollectionConfigurationWriteRepository(standIn.Helper(nameof(InsertAsync_of_a_path_already_there_logs_and_rethrows)), logger);
        await repository.InsertAsync(Config("apes"));
        var config = Config("apes");

        // The second insert of the same path must fail in the database rather than be skipped.
        var exception = await Assert.ThrowsAsync<SqlException>(() => repository.InsertAsync(config));

        // 2627 is SQL Server's unique key violation number, raised by the duplicate ProductPath.
        Assert.Equal(2627, exception.Number);
        var (logged, values) = Assert.Single(logger.Errors);
        // The same exception object is logged and rethrown, not wrapped.
        Assert.Same(exception, logged);
        // The first two message values are the exception's Data and the configuration that failed.
        Assert.Equal(new object?[] { exception.Data, config }, values.GetRange(0, 2));
    }

    [Fact]
    public async Task UpdateAsync_changes_the_configuration_with_that_Id()
    {
        var repository = Repository(nameof(UpdateAsync_changes_the_configuration_with_that_Id));
        await repository.InsertAsync(Config("apes"));
        await repository.InsertAsync(Config("punks"));
        var config = Config("punks");
        // The punks row was inserted second, so its identity is 2; only that row may change.
        config.Id = 2;
        config.Name = "Punks";

        await repository.UpdateAsync(config);

        var rows = standIn.Rows(nameof(UpdateAsync_changes_the_configuration_with_that_Id), "Collections");
        // Rows come back in insert order: apes is untouched and punks now has the new name.
        Assert.Equal(new object?[] { "Apes", "Punks" }, rows.ConvertAll(row => row["Name"]));
    }

    [Fact]
    public async Task UpsertAsync_adds_then_replaces_the_configuration_at_its_path()
    {
        var repository = Repository(nameof(UpsertAsync_adds_then_replaces_the_configuration_at_its_path));
        var config = Config("punks");
        await repository.UpsertAsync(config);
        config.Name = "Punks";

        // The same path again replaces the row instead of adding a second one.
        await repository.UpsertAsync(config);

        var row = Assert.Single(standIn.Rows(nameof(UpsertAsync_adds_then_replaces_the_configuration_at_its_path), "Collections"));
        Assert.Equal(new object?[] { "punks", "Punks", "ethereum", "shard-2", 14000000L }, new[] { row["ProductPath"], row["Name"], row["Platform"], row["ConnectionString"], row["CreationBlock"] });
        // The upsert stamps UpdatedOn with a DateTime.
        Assert.IsType<System.DateTime>(row["UpdatedOn"]);
    }

    [Fact]
    public async Task UpdateDeepCrawlAsync_switches_deep_crawl_at_the_path()
    {
        var repository = Repository(nameof(UpdateDeepCrawlAsync_switches_deep_crawl_at_the_path));
        await repository.InsertAsync(Config("apes"));

        await repository.UpdateDeepCrawlAsync("apes", true);

        Assert.Equal(true, Assert.Single(standIn.Rows(nameof(UpdateDeepCrawlAsync_switches_deep_crawl_at_the_path), "Collections"))["DeepCrawl"]);
    }

    [Fact]
    public async Task DeleteAsync_removes_the_configuration_with_that_Id()
    {
        var repository = Repository(nameof(DeleteAsync_removes_the_configuration_with_that_Id));
        await repository.InsertAsync(Config("apes"));
        await repository.InsertAsync(Config("punks"));

        // Id 1 is the apes row, inserted first.
        await repository.DeleteAsync(1);

        Assert.Equal("punks", Assert.Single(standIn.Rows(nameof(DeleteAsync_removes_the_configuration_with_that_Id), "Collections"))["ProductPath"]);
    }

    [Fact]
    public async Task InsertContractAddressInShardAsync_writes_to_the_shard_database()
    {
        var shard = standIn.ConnectionString("Shard");

        // The repository's own database is Default, but the write must follow the shard connection
        // string passed in.
        await Repository("Default").InsertContractAddressInShardAsync(shard, 4, 7, "0xbc4c");

        var row = Assert.Single(standIn.Rows("Shard", "Addresses"));
        Assert.Equal(new object?[] { 4L, 7, "0xbc4c" }, new[] { row["platformId"], row["productId"], row["address"] });
        // Nothing leaks into the repository's default database.
        Assert.Empty(standIn.Rows("Default", "Addresses"));
    }

    [Fact]
    public async Task InsertProductPathInShardAsync_returns_the_product_id_of_the_path()
    {
        var shard = standIn.ConnectionString("ProductShard");
        var repository = Repository("Default");

        // Trace: apes gets 1, punks gets 2, and apes again returns its existing 1 rather than
        // inserting a third row.
        var ids = new[]
        {
            await repository.InsertProductPathInShardAsync(shard, "apes", "Apes"),
            await repository.InsertProductPathInShardAsync(shard, "punks", "Punks"),
            await repository.InsertProductPathInShardAsync(shard, "apes", "Apes"),
        };

        Assert.Equal(new[] { 1, 2, 1 }, ids);
        // Index 1 is the second stored row, punks, with the name given.
        Assert.Equal("Punks", standIn.Rows("ProductShard", "Products")[1]["Name"]);
    }
}
