/*
 * The library's example: creates the connection helper and the four repositories as a service
 * would, calls each repository method once and prints what it returns. The connection string
 * comes from the environment variable ConnectionStrings__DefaultRetryLogicConnection.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using WelbeRex.Core.Infrastructure.Domain.Collections;
using WelbeRex.Core.Infrastructure.Domain.Enums;
using WelbeRex.Core.Infrastructure.Domain.V3.BuyersAndSellers;
using WelbeRex.Core.Infrastructure.SQL.Helpers;
using WelbeRex.Core.Infrastructure.SQL.Repositories;
using WelbeRex.Core.Infrastructure.Write.SQL.Models;
using WelbeRex.Core.Infrastructure.Write.SQL.Models.Airdrop;
using WelbeRex.Core.Infrastructure.Write.SQL.Repositories;

// Environment variables are the only source here, and the double underscore in
// ConnectionStrings__DefaultRetryLogicConnection becomes the key separator, so SQLConnectionHelper
// finds it as the DefaultRetryLogicConnection connection string.
var configuration = new ConfigurationBuilder().AddEnvironmentVariables().Build();
// Disposed when the top-level statements end, after every call below has been awaited.
using var loggerFactory = LoggerFactory.Create(logging => logging.AddConsole());
var helper = new SQLConnectionHelper(configuration);
// The logger's category comes from the empty CollectionConfigurationRepository class, so these log
// lines appear under that name and not under the write repository's.
var collections = new CollectionConfigurationWriteRepository(helper, loggerFactory.CreateLogger<CollectionConfigurationRepository>());
var summaries = new CollectionSummaryWriteRepository(helper, loggerFactory.CreateLogger<CollectionSummaryWriteRepository>());
var buyersAndSellers = new BuyersAndSellersWriteRepository(helper, loggerFactory.CreateLogger<BuyersAndSellersWriteRepository>());
var airdrop = new AirdropWriteRepository(helper, loggerFactory.CreateLogger<AirdropWriteRepository>());
// Keeps the server, credentials and options of the default connection string and switches only the
// database to Shard1. The configuration rows and both shard calls use this string.
var shard = new SqlConnectionStringBuilder(helper.GetConnectionStringByType(ConnectionStringType.DefaultRetryLogicConnection)) { InitialCatalog = "Shard1" }.ConnectionString;

// Id is left at 0, and Description and the URL fields stay null.
var config = new CollectionConfigurations { ProductPath = "example-apes", Name = "Example Apes", SearchPriority = 5, PlatformId = 1, ShardId = 1, Platform = "ethereum", ConnectionString = shard, IsEnabled = true, CreationBlock = 14000000 };
var day = new DateTime(2026, 12, 1);

// Methods that return nothing yield the text done, so Run has something to print. InsertAsync gets
// a timeout of 30 here in place of the interface's default of 60.
await Run("InsertAsync", async () => { await collections.InsertAsync(config, 30); return "done"; });
await Run("UpdateAsync", async () => { await collections.UpdateAsync(new CollectionConfigurations { Id = 1, ProductPath = config.ProductPath, Name = "Example Apes Club", PlatformId = 1, ShardId = 1 }); return "done"; });
await Run("UpsertAsync", async () => { await collections.UpsertAsync(new CollectionConfigurations { ProductPath = "example-punks", Name = "Example Punks", Platform = "ethereum", ConnectionString = shard }); return "done"; });
await Run("UpdateDeepCrawlAsync", async () => { await collections.UpdateDeepCrawlAsync(config.ProductPath, true); return "done"; });
await Run("DeleteAsync", async () => { await collections.DeleteAsync(2); return "done"; });
await Run("InsertContractAddressInShardAsync", async () => { await collections.InsertContractAddressInShardAsync(shard, 1, 7, "0xbc4ca0eda7647a8ab7c2061c2e118a18a936f13d"); return "done"; });
// The await inside the lambda is needed: it lets the int result come back as object?, while a
// Task<int> could not be passed where a Task<object?> is expected.
await Run("InsertProductPathInShardAsync", async () => await collections.InsertProductPathInShardAsync(shard, config.ProductPath, config.Name));
// Each summary call returns how many items were not written. With this one-item list, 0 means the
// item was written and 1 means it was not.
await Run("InsertCollectionIntervalSummariesAsync", async () => await summaries.InsertCollectionIntervalSummariesAsync(new List<CollectionIntervalSummary> { new() { ProductId = 7, IntervalStart = day.AddHours(1), Volume = 12.5m, Sales = 3 } }));
await Run("InsertCollectionDailySummariesAsync", async () => await summaries.InsertCollectionDailySummariesAsync(new List<CollectionDailySummary> { new() { ProductId = 7, Day = day, Volume = 40.25m, Sales = 11 } }));
await Run("InsertCollectionMonthlySummariesAsync", async () => await summaries.InsertCollectionMonthlySummariesAsync(new List<CollectionMonthlySummary> { new() { ProductId = 7, Month = day, Volume = 900m, Sales = 210 } }));
await Run("InsertUniqueBuyersAndSellersCountsAsync", async () => await buyersAndSellers.InsertUniqueBuyersAndSellersCountsAsync(new List<BuyersAndSellersCountModel> { new() { PlatformId = 1, Date = day, UniqueBuyers = 120, UniqueSellers = 80 } }, BuyersAndSellersIntervalType.Weekly));
// Returns the string the repository gives back, or null, which Run prints as nothing after the
// colon.
await Run("InsertSolanaWalletAsync", async () => await airdrop.InsertSolanaWalletAsync(new SolanaWallet { WalletAddress = "0x52908400098527886e0f7030069857d2e4169ee7", SolanaAddress = "7xKXtg2CW87d97TXJSDpbD5jBkheTqA83TZRuJosgAsU" }));
await Run("UpdateClaimStatusAsync", async () => { await airdrop.UpdateClaimStatusAsync(new ClaimStatus { WalletAddress = "0x52908400098527886e0f7030069857d2e4169ee7", Status = "claimed" }); return "done"; });

// The repositories log a failure and rethrow it; the example prints it and goes on with the next call.
static async Task Run(string name, Func<Task<object?>> call)
{
    // The call is awaited inside the try, so an exception thrown at once and one from a faulted
    // task are both caught here, and the example goes on.
    try
    {
        Console.WriteLine($"{name}: {await call()}");
    }
    catch (Exception exception)
    {
        // Only the message is printed; the stack trace and any inner exception are dropped.
        Console.WriteLine($"{name}: failed: {exception.Message}");
    }
}
