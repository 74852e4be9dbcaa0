/*
 * Writes platform-wide unique buyer and seller counts for one period length, with one
 * stored-procedure call per row. The interval type picks the procedure. A single connection is
 * reused for every row. Each row is tried on its own, so one failure is logged and skipped instead
 * of stopping the batch. The method returns how many rows failed.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.Domain.Enums;
using WelbeRex.Core.Infrastructure.Domain.V3.BuyersAndSellers;
using WelbeRex.Core.Infrastructure.SQL.Contracts;
using WelbeRex.Core.Infrastructure.SQL.Extensions;
using WelbeRex.Core.Infrastructure.Write.SQL.Contracts;
using Microsoft.Extensions.Logging;

namespace WelbeRex.Core.Infrastructure.Write.SQL.Repositories;

public class BuyersAndSellersWriteRepository : IBuyersAndSellersWriteRepository
{
    private readonly ISQLConnectionHelper _sqlConnectionHelper;
    private readonly ILogger<BuyersAndSellersWriteRepository> _logger;

    public BuyersAndSellersWriteRepository(ISQLConnectionHelper sQLConnectionHelper, ILogger<BuyersAndSellersWriteRepository> logger)
    {
        _sqlConnectionHelper = sQLConnectionHelper;
        _logger = logger;
    }

    public async Task<long> InsertUniqueBuyersAndSellersCountsAsync(List<BuyersAndSellersCountModel> buyersAndSellersCounts, BuyersAndSellersIntervalType intervalType)
    {
        // The connection is built outside any try, so a problem creating it propagates to the
        // caller without being logged.
        await using var con = new SqlConnection(_sqlConnectionHelper.GetConnectionStringByType(Domain.Enums.ConnectionStringType.DefaultRetryLogicConnection));

        string storedProcedure;

        // Yearly, Monthly and Weekly each have their own procedure; any other value, including one
        // not named in this switch, falls through to the daily procedure.
        switch (intervalType)
        {
            case BuyersAndSellersIntervalType.Yearly:
                storedProcedure = "[app].[insertPlatformYearlyBuyersAndSellers]";
                break;
            case BuyersAndSellersIntervalType.Monthly:
                storedProcedure = "[app].[insertPlatformMonthlyBuyersAndSellers]";
                break;
            case BuyersAndSellersIntervalType.Weekly:
                storedProcedure = "[app].[insertPlatformWeeklyBuyersAndSellers]";
                break;
            default:
                storedProcedure = "[app].[insertPlatformDailyBuyersAndSellers]";
                break;
        }

        // The counter starts at the list size and drops by one only after a call returns. With 5
        // rows of which 2 throw, the method returns 2, and an empty list returns 0 without calling
        // the database. A null list throws here, outside any try, and is not logged.
        var rowsNotInserted = buyersAndSellersCounts.Count;

        foreach (var countData in buyersAndSellersCounts)
        {
            try
            {
                await con.ExecuteAsyncExt(storedProcedure, countData, commandType: CommandType.StoredProcedure);

                rowsNotInserted--;
            }
            catch (Exception exception)
            {
                // The exception is not rethrown, so later rows are still attempted and the caller
                // learns of failures only through the returned count.
                _logger.LogError(exception, "WelbeRex.Core.Infrastructure.SQL.Repositories.BuyersAndSellersWriteRepository.InsertUniqueBuyersAndSellersCountsAsync - {@ExceptionAdditionalData} - {@BuyersAndSellersCountModel}", exception.Data, countData);
            }
        }

        return rowsNotInserted;
    }
}
