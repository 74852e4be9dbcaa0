/*
 * Writes collection summaries per interval, day and month; each returns how many were not written.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.Write.SQL.Models;

namespace WelbeRex.Core.Infrastructure.Write.SQL.Contracts;

public interface ICollectionSummaryWriteRepository
{
    Task<long> InsertCollectionIntervalSummariesAsync(List<CollectionIntervalSummary> collectionIntervalSummaries);
    Task<long> InsertCollectionDailySummariesAsync(List<CollectionDailySummary> collectionDailySummaries);
    Task<long> InsertCollectionMonthlySummariesAsync(List<CollectionMonthlySummary> collectionMonthlySummaries);
}
