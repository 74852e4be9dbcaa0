/*
 * Declares the write operations on collection configurations: insert, update and upsert a whole
 * record, set deep crawl by path, and delete by id. Each returns a Task with no result.
 */
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.SQL.Models.Domain;

namespace WelbeRex.Core.Infrastructure.SQL.Contracts.IRepositories
{
    public interface ICollectionConfigurationWriteRepository
    {
        Task InsertAsync(CollectionConfigurations collectionConfiguration);
        Task UpdateAsync(CollectionConfigurations collectionConfiguration);
        Task UpsertAsync(CollectionConfigurations collectionConfiguration);
        Task UpdateDeepCrawlAsync(string path, bool deepcrawl);
        Task DeleteAsync(long id);
    }
}
