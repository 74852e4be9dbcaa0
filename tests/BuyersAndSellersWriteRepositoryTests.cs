/*
 * Platform buyer and seller counts, each period length in its own table.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.Domain.Enums;
using WelbeRex.Core.Infrastructure.Domain.V3.BuyersAndSellers;
using WelbeRex.Core.Infrastructure.Write.SQL.Repositories;
using Xunit;

namespace WelbeRex.Core.Infrastructure.Tests;

/// <summary>
/// Checks that BuyersAndSellersWriteRepository writes platform buyer and seller counts into the
/// table chosen by the interval type, and reports the items it cannot insert. Each test builds the
/// repository over its own database through the StandIn fixture, calls
/// InsertUniqueBuyersAndSellersCountsAsync, and reads back the table rows from the fixture and the
/// errors from a ListLogger.
/// </summary>
public class BuyersAndSellersWriteRepositoryTests(StandIn standIn) : IClassFixture<StandIn>
{
    [Theory]
    [InlineData(BuyersAndSellersIntervalType.Daily)]
    [InlineData(BuyersAndSellersIntervalType.Weekly)]
    [InlineData(BuyersAndSellersIntervalType.Monthly)]
    [InlineData(BuyersAndSellersIntervalType.Yearly)]
    public async Task The_counts_are_stored_in_the_table_of_the_interval_type(BuyersAndSellersIntervalType intervalType)
    {
        // Naming the database after the interval type gives each theory case its own database, so
        // the single row asserted below cannot come from another case.
        var database = intervalType.ToString();
        var repository = new BuyersAndSellersWriteRepository(standIn.Helper(database), new ListLogger<BuyersAndSellersWriteRepository>());

        var failed = await repository.InsertUniqueBuyersAndSellersCountsAsync(new() { new() { PlatformId = 1, Date = new DateTime(2026, 12, 1), UniqueBuyers = 120, UniqueSellers = 80 } }, intervalType);

        Assert.Equal(0, failed);
        // The table name is built from the enum name; for example, Daily reads
        // PlatformDailyBuyersAndSellers.
        var row = Assert.Single(standIn.Rows(database, $"Platform{intervalType}BuyersAndSellers"));
        // PlatformId is expected back as a long (1L) and the counts as ints; boxed 1 does not
        // equal boxed 1L.
        Assert.Equal(new object?[] { 1L, new DateTime(2026, 12, 1), 120, 80 }, new[] { row["PlatformId"], row["Date"], row["UniqueBuyers"], row["UniqueSellers"] });
    }

    [Fact]
    public async Task A_repeated_count_is_logged_with_its_item_and_counted()
    {
        var logger = new ListLogger<BuyersAndSellersWriteRepository>();
        var repeated = new BuyersAndSellersCountModel { PlatformId = 1, Date = new DateTime(2026, 12, 1), UniqueBuyers = 2 };
        // Both items share PlatformId 1 and the same Date, so the second one collides with the
        // first.
        var counts = new List<BuyersAndSellersCountModel> { new() { PlatformId = 1, Date = new DateTime(2026, 12, 1), UniqueBuyers = 1 }, repeated };

        var failed = await new BuyersAndSellersWriteRepository(standIn.Helper("Repeated"), logger).InsertUniqueBuyersAndSellersCountsAsync(counts, BuyersAndSellersIntervalType.Daily);

        // The return value counts failed items: one of the two is rejected.
        Assert.Equal(1, failed);
        var (exception, values) = Assert.Single(logger.Errors);
        // The first two message values are the exception's Data and the rejected item itself.
        Assert.Equal(new object?[] { exception!.Data, repeated }, values.GetRange(0, 2));
    }
}
