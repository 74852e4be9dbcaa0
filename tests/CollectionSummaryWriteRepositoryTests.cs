/*
 * Collection summaries per interval, day and month, and the items that fail.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.Write.SQL.Models;
using WelbeRex.Core.Infrastructure.Write.SQL.Repositories;
using Xunit;

namespace WelbeRex.Core.Infrastructure.Tests;

/// <summary>
/// Checks that CollectionSummaryWriteRepository stores interval, daily and monthly collection
/// summaries, each in its own table. Every insert method returns how many items failed. A failing
/// item is logged and skipped while the rest of the list is still written. Each test runs against
/// its own database through the StandIn fixture, and errors are read back from a ListLogger.
/// </summary>
public class CollectionSummaryWriteRepositoryTests(StandIn standIn) : IClassFixture<StandIn>
{
    /// <summary>
    /// One shared date keeps the expected Day, Month and IntervalStart values in step with the
    /// inputs.
    /// </summary>
    private static readonly DateTime Day = new(2026, 12, 1);

    [Fact]
    public async Task Each_kind_of_summary_is_stored()
    {
        const string database = nameof(Each_kind_of_summary_is_stored);
        var repository = new CollectionSummaryWriteRepository(standIn.Helper(database), new ListLogger<CollectionSummaryWriteRepository>());

        // Each call returns 0 when all its items are stored.
        Assert.Equal(0, await repository.InsertCollectionIntervalSummariesAsync(new() { new() { ProductId = 7, IntervalStart = Day.AddHours(1), Volume = 12.5m, Sales = 3 } }));
        Assert.Equal(0, await repository.InsertCollectionDailySummariesAsync(new() { new() { ProductId = 7, Day = Day, Volume = 40.25m, Sales = 11 } }));
        Assert.Equal(0, await repository.InsertCollectionMonthlySummariesAsync(new() { new() { ProductId = 7, Month = Day, Volume = 900m, Sales = 210 } }));

        var interval = Assert.Single(standIn.Rows(database, "CollectionIntervalSummary"));
        // IntervalStart keeps the hour offset (01:00), ProductId comes back as a long and Volume
        // keeps its decimal scale.
        Assert.Equal(new object?[] { 7L, Day.AddHours(1), 12.5m, 3 }, new[] { interval["ProductId"], interval["IntervalStart"], interval["Volume"], interval["Sales"] });
        var daily = Assert.Single(standIn.Rows(database, "CollectionDailySummary"));
        Assert.Equal(new object?[] { Day, 40.25m, 11 }, new[] { daily["Day"], daily["Volume"], daily["Sales"] });
        var monthly = Assert.Single(standIn.Rows(database, "CollectionMonthlySummary"));
        Assert.Equal(new object?[] { Day, 900m, 210 }, new[] { monthly["Month"], monthly["Volume"], monthly["Sales"] });
    }

    [Fact]
    public async Task A_repeated_summary_is_logged_and_skipped_and_counted()
    {
        const string database = nameof(A_repeated_summary_is_logged_and_skipped_and_counted);
        var logger = new ListLogger<CollectionSummaryWriteRepository>();
        var repeated = new CollectionDailySummary { ProductId = 7, Day = Day, Volume = 2m, Sales = 1 };
        // The middle item repeats ProductId 7 on the same Day; the third item has another product
        // and must still be written after that failure.
        var summaries = new List<CollectionDailySummary> { new() { ProductId = 7, Day = Day, Volume = 1m, Sales = 1 }, repeated, new() { ProductId = 8, Day = Day, Volume = 3m, Sales = 1 } };

        var failed = await new CollectionSummaryWriteRepository(standIn.Helper(database), logger).InsertCollectionDailySummariesAsync(summaries);

        Assert.Equal(1, failed);
        // Volumes 1 and 3 are stored; the repeated item's 2 is not.
        Assert.Equal(new object?[] { 1m, 3m }, standIn.Rows(database, "CollectionDailySummary").ConvertAll(row => row["Volume"]));
        // The second message value is the skipped item itself.
        Assert.Same(repeated, Assert.Single(logger.Errors).Values[1]);
    }

    [Fact]
    public async Task An_empty_list_returns_0()
    {
        var repository = new CollectionSummaryWriteRepository(standIn.Helper("Empty"), new ListLogger<CollectionSummaryWriteRepository>());

        // With no items nothing can fail, so the count is 0.
        Assert.Equal(0, await repository.InsertCollectionMonthlySummariesAsync(new()));
    }
}
