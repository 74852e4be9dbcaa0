/*
 * Writes collection configurations, and registers contract addresses and product paths in shard
 * databases.
 */
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.Domain.Collections;

namespace WelbeRex.Core.Infrastructure.Write.SQL.Contracts;

public interface ICollectionConfigurationWriteRepository
{
    /// <summary>
    /// The timeout is 60 unless the caller passes another value or null; the example passes 30.
    /// </summary>
    Task InsertAsync(CollectionConfigurations collectionConfiguration, int? commandTimeout = 60);
    Task UpdateAsync(CollectionConfigurations collectionConfiguration);
    Task UpsertAsync(CollectionConfigurations collectionConfiguration);
    Task UpdateDeepCrawlAsync(string path, bool deepcrawl);
    Task DeleteAsync(long id);
    /// <summary>
    /// The two shard methods take the shard's connection string from the caller instead of a kind
    /// of connection.
    /// </summary>
    Task InsertContractAddressInShardAsync(string sqlConnectionString, long shardPlatformId, int productId, string address);
    Task<int> InsertProductPathInShardAsync(string sqlConnectionString, string productPath, string name);
}
