/*
 * Writes collection summary rows for three period kinds: interval, daily and monthly, each through
 * its own stored procedure. The three methods share one shape. Each reuses a single connection for
 * the whole list and makes one procedure call per item, with the item's properties as parameters.
 * A per-item try logs and skips any failure, and the method returns the count of failed items.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.SQL.Contracts;
using WelbeRex.Core.Infrastructure.SQL.Extensions;
using WelbeRex.Core.Infrastructure.Write.SQL.Contracts;
using WelbeRex.Core.Infrastructure.Write.SQL.Models;
using Microsoft.Extensions.Logging;

namespace WelbeRex.Core.Infrastructure.Write.SQL.Repositories;

public class CollectionSummaryWriteRepository : ICollectionSummaryWriteRepository
{
    private readonly ISQLConnectionHelper _sQLConnectionHelper;
    private readonly ILogger<CollectionSummaryWriteRepository> _logger;

    public CollectionSummaryWriteRepository(ISQLConnectionHelper sQLConnectionHelper, ILogger<CollectionSummaryWriteRepository> logger)
    {
        _sQLConnectionHelper = sQLConnectionHelper;
        _logger = logger;
    }

    /// <summary>
    /// Returns the number of summaries that were not written. 0 means every call succeeded, and an
    /// empty list also returns 0 without touching the database.
    /// </summary>
    public async Task<long> InsertCollectionIntervalSummariesAsync(List<CollectionIntervalSummary> collectionIntervalSummaries)
    {
        // The connection is created outside any try, so a failure to build it, or a null list
        // reaching Count, propagates to the caller unlogged.
        await using var con = new SqlConnection(_sQLConnectionHelper.GetConnectionStringByType(Domain.Enums.ConnectionStringType.DefaultRetryLogicConnection));

        // The counter starts at the list size and drops by one only after a call returns. With 10
        // items of which 3 throw, the method returns 3.
        var rowsNotInserted = collectionIntervalSummaries.Count;

        foreach (var summary in collectionIntervalSummaries)
        {
            try
            {
                await con.ExecuteAsyncExt("[v2].[insertCollectionIntervalSummary]", summary, commandType: CommandType.StoredProcedure);

                rowsNotInserted--;
            }
            catch (Exception exception)
            {
                // The exception is logged but not rethrown, so the remaining items in the list are
                // still attempted.
                _logger.LogError(exception, "WelbeRex.Core.Infrastructure.SQL.Repositories.CollectionSummaryWriteRepository.InsertCollectionIntervalSummariesAsync - {@ExceptionAdditionalData} - {@CollectionIntervalSummary}", exception.Data, summary);
            }
        }

        return rowsNotInserted;
    }

    /// <summary>
    /// Uses the same counting and per-item error handling as the interval method, with the daily
    /// procedure and the daily model's properties as parameters.
    /// </summary>
    public async Task<long> InsertCollectionDailySummariesAsync(List<CollectionDailySummary> collectionDailySummaries)
    {
        await using var con = new SqlConnection(_sQLConnectionHelper.GetConnectionStringByType(Domain.Enums.ConnectionStringType.DefaultRetryLogicConnection));

        var rowsNotInserted = collectionDailySummaries.Count;

        foreach (var summary in collectionDailySummaries)
        {
            try
            {
                await con.ExecuteAsyncExt("[v2].[insertCollectionDailySummary]", summary, commandType: CommandType.StoredProcedure);

                rowsNotInserted--;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "WelbeRex.Core.Infrastructure.SQL.Repositories.CollectionSummaryWriteRepository.InsertCollectionDailySummariesAsync - {@ExceptionAdditionalData} - {@CollectionDailySummary}", exception.Data, summary);
            }
        }

        return rowsNotInserted;
    }

    /// <summary>
    /// Uses the same counting and per-item error handling as the interval method, with the monthly
    /// procedure. The failure count it returns reflects only this list.
    /// </summary>
    public async Task<long> InsertCollectionMonthlySummariesAsync(List<CollectionMonthlySummary> collectionMonthlySummaries)
    {
        await using var con = new SqlConnection(_sQLConnectionHelper.GetConnectionStringByType(Domain.Enums.ConnectionStringType.DefaultRetryLogicConnection));

        var rowsNotInserted = collectionMonthlySummaries.Count;

        foreach (var summary in collectionMonthlySummaries)
        {
            try
            {
                await con.ExecuteAsyncExt("[v2].[insertCollectionMonthlySummary]", summary, commandType: CommandType.StoredProcedure);

                rowsNotInserted--;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "WelbeRex.Core.Infrastructure.SQL.Repositories.CollectionSummaryWriteRepository.InsertCollectionMonthlySummariesAsync - {@ExceptionAdditionalData} - {@CollectionMonthlySummary}", exception.Data, summary);
            }
        }

        return rowsNotInserted;
    }
}
