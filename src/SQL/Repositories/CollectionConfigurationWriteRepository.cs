/*
 * Writes collection configuration rows through five stored procedures, and every method follows
 * the same path. It looks up the Collections connection string, opens a fresh SqlConnection for
 * that one call, runs a procedure with an anonymous parameter object, and disposes the connection
 * on exit. No state is shared between calls except the injected helper and logger, so the methods
 * can run in any order. Any failure, including a failed connection-string lookup, is logged with
 * the exception's Data dictionary and the parameters sent, then rethrown to the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.SQL.Contracts;
using WelbeRex.Core.Infrastructure.SQL.Contracts.IRepositories;
using WelbeRex.Core.Infrastructure.SQL.Extensions;
using WelbeRex.Core.Infrastructure.SQL.Helpers;
using WelbeRex.Core.Infrastructure.SQL.Models.Domain;
using Microsoft.Extensions.Logging;

namespace WelbeRex.Core.Infrastructure.SQL.Repositories
{
    public class CollectionConfigurationWriteRepository : ICollectionConfigurationWriteRepository
    {
        /// <summary>
        /// Connection strings are never stored in the repository; every method asks this helper
        /// again on each call.
        /// </summary>
        private readonly ISQLConnectionHelper _sQLConnectionHelper;
        /// <summary>
        /// The log category comes from the CollectionConfigurationRepository type argument, not
        /// from this class.
        /// </summary>
        private readonly ILogger<CollectionConfigurationRepository> _logger;

        public CollectionConfigurationWriteRepository(
            ISQLConnectionHelper sQLConnectionHelper,
            ILogger<CollectionConfigurationRepository> logger)
        {
            _sQLConnectionHelper = sQLConnectionHelper;
            _logger = logger;
        }

        public async Task InsertAsync(
            CollectionConfigurations collectionConfiguration)
        {
            try
            {
                // The lookup sits inside the try, so a failure to get the connection string is
                // logged and rethrown the same way as a database failure.
                var cs = await _sQLConnectionHelper
                    .GetConnectionStringByType(ConnectionStringType.Collections);
                // The await using disposes the connection when the method leaves, on success or
                // exception, so no connection outlives a single call.
                await using var con = new SqlConnection(cs);
                // Each member of the anonymous object takes the name of the property it reads, so
                // these names are what ExecuteAsyncExt receives, and renaming a property on
                // CollectionConfigurations changes the name passed. InsertAsync sends no Id.
                await con.ExecuteAsyncExt(
                    "[app].[collectionInsert]",
                    new {
                        collectionConfiguration.ProductPath,
                        collectionConfiguration.Name,
                        collectionConfiguration.SearchPriority,
                        collectionConfiguration.Description,
                        collectionConfiguration.PlatformId,
                        collectionConfiguration.ShardId,
                        collectionConfiguration.IconURL,
                        collectionConfiguration.BypassImgResizer,
                        collectionConfiguration.RefreshAttributes,
                        collectionConfiguration.DeepCrawl,
                        collectionConfiguration.DeepCrawlerAPI,
                        collectionConfiguration.IsEnabled,
                        collectionConfiguration.IsSalesOnly,
                        collectionConfiguration.IsShow,
                        collectionConfiguration.TwitterURL,
                        collectionConfiguration.WebsiteURL,
                        collectionConfiguration.DiscordURL,
                        collectionConfiguration.InstagramURL,
                        collectionConfiguration.PlaceholderImage,
                        collectionConfiguration.CreationBlock,
                        collectionConfiguration.IsPricingEnabled,
                        collectionConfiguration.ContractStandard,
                        collectionConfiguration.TokenUriOverride
                    },
                    commandType: CommandType.StoredProcedure
                );
            }
            catch (Exception ex)
            {
                // The doubled braces in the interpolated string become single braces, leaving two
                // template placeholders that are filled in order by ex.Data and the configuration
                // object. The @ prefix asks structured logging providers to serialize them as
                // objects.
                _logger.LogError(ex,
                    $"WelbeRex.Core.Infrastructure.SQL.Repositories.{nameof(CollectionConfigurationWriteRepository)}.{nameof(InsertAsync)} - {{@ExceptionAdditionalData}} - {{@CollectionConfigurationParameters}}",
                    ex.Data, collectionConfiguration);
                // A bare throw rethrows the same exception with its original stack trace, so
                // callers still see the failure after it has been logged.
                throw;
            }
        }

        public async Task UpdateAsync(
            CollectionConfigurations collectionConfiguration)
        {
            try
            {
                var cs = await _sQLConnectionHelper
                    .GetConnectionStringByType(ConnectionStringType.Collections);
                await using var con = new SqlConnection(cs);
                // Sends the same parameter set as InsertAsync, with Id added at the front.
                await con.ExecuteAsyncExt(
                    "[app].[collectionUpdate]",
                    new {
                        collectionConfiguration.Id,
                        collectionConfiguration.ProductPath,
                        collectionConfiguration.Name,
                        collectionConfiguration.SearchPriority,
                        collectionConfiguration.Description,
                        collectionConfiguration.PlatformId,
                        collectionConfiguration.ShardId,
                        collectionConfiguration.IconURL,
                        collectionConfiguration.BypassImgResizer,
                        collectionConfiguration.RefreshAttributes,
                        collectionConfiguration.DeepCrawl,
                        collectionConfiguration.DeepCrawlerAPI,
                        collectionConfiguration.IsEnabled,
                        collectionConfiguration.IsSalesOnly,
                        collectionConfiguration.IsShow,
                        collectionConfiguration.TwitterURL,
                        collectionConfiguration.WebsiteURL,
                        collectionConfiguration.DiscordURL,
                        collectionConfiguration.InstagramURL,
                        collectionConfiguration.PlaceholderImage,
                        collectionConfiguration.CreationBlock,
                        collectionConfiguration.IsPricingEnabled,
                        collectionConfiguration.ContractStandard,
                        collectionConfiguration.TokenUriOverride
                    },
                    commandType: CommandType.StoredProcedure
                );
            }
            catch (Exception ex)
            {
                // Uses the same message template as InsertAsync; only the method name differs,
                // which is what tells the operations apart in the log.
                _logger.LogError(ex,
                    $"WelbeRex.Core.Infrastructure.SQL.Repositories.{nameof(CollectionConfigurationWriteRepository)}.{nameof(UpdateAsync)} - {{@ExceptionAdditionalData}} - {{@CollectionConfigurationParameters}}",
                    ex.Data, collectionConfiguration);
                throw;
            }
        }

        public async Task UpsertAsync(CollectionConfigurations collectionConfiguration)
        {
            try
            {
                var cs = await _sQLConnectionHelper
                    .GetConnectionStringByType(ConnectionStringType.Collections);
                await using var con = new SqlConnection(cs);
                // Unlike InsertAsync and UpdateAsync, this sends no Id and passes Platform and
                // ConnectionString where they pass PlatformId and ShardId. It also adds
                // LastUpdated, taken from DateTime.UtcNow when the parameter object is built, so
                // that value comes from the clock, not from the configuration object.
                await con.ExecuteAsyncExt(
                    "[app].[updateCollection]",
                    new {
                        collectionConfiguration.ProductPath,
                        collectionConfiguration.Name,
                        collectionConfiguration.SearchPriority,
                        collectionConfiguration.Description,
                        collectionConfiguration.Platform,
                        collectionConfiguration.ConnectionString,
                        collectionConfiguration.IconURL,
                        collectionConfiguration.BypassImgResizer,
                        collectionConfiguration.RefreshAttributes,
                        collectionConfiguration.DeepCrawl,
                        collectionConfiguration.DeepCrawlerAPI,
                        collectionConfiguration.IsEnabled,
                        collectionConfiguration.IsSalesOnly,
                        collectionConfiguration.IsShow,
                        collectionConfiguration.TwitterURL,
                        collectionConfiguration.WebsiteURL,
                        collectionConfiguration.DiscordURL,
                        collectionConfiguration.InstagramURL,
                        collectionConfiguration.PlaceholderImage,
                        collectionConfiguration.CreationBlock,
                        collectionConfiguration.IsPricingEnabled,
                        collectionConfiguration.ContractStandard,
                        collectionConfiguration.TokenUriOverride,
                        LastUpdated = DateTime.UtcNow
                    },
                    commandType: CommandType.StoredProcedure
                );
            }
            catch (Exception ex)
            {
                // The logged object is the whole configuration, not the anonymous parameter
                // object, so LastUpdated never appears in the log entry.
                _logger.LogError(ex,
                    $"WelbeRex.Core.Infrastructure.SQL.Repositories.{nameof(CollectionConfigurationWriteRepository)}.{nameof(UpsertAsync)} - {{@ExceptionAdditionalData}} - {{@CollectionConfigurationParameters}}",
                    ex.Data, collectionConfiguration);
                throw;
            }
        }

        /// <summary>
        /// Changes only the deep-crawl flag, and picks the collection by path rather than by Id.
        /// </summary>
        public async Task UpdateDeepCrawlAsync(string path, bool deepcrawl)
        {
            try
            {
                var cs = await _sQLConnectionHelper
                    .GetConnectionStringByType(ConnectionStringType.Collections);
                await using var con = new SqlConnection(cs);
                // The parameter names are path and deepcrawl, taken as written from the method's
                // own arguments.
                await con.ExecuteAsyncExt(
                    "[app].[updateDeepCrawl]",
                    new { path, deepcrawl }, commandType: CommandType.StoredProcedure);
            }
            catch (Exception ex)
            {
                // Logs a new anonymous object holding the same two values, under the same
                // placeholder name used elsewhere for whole configurations.
                _logger.LogError(ex,
                    $"WelbeRex.Core.Infrastructure.SQL.Repositories.{nameof(CollectionConfigurationWriteRepository)}.{nameof(UpdateDeepCrawlAsync)} - {{@ExceptionAdditionalData}} - {{@CollectionConfigurationParameters}}",
                    ex.Data, new {path, deepcrawl});
                // Rethrows after logging, the same as the other methods.
                throw;
            }
        }

        public async Task DeleteAsync(long id)
        {
            try
            {
                var cs = await _sQLConnectionHelper
                    .GetConnectionStringByType(ConnectionStringType.Collections);
                await using var con = new SqlConnection(cs);
                // Only the id is sent.
                await con.ExecuteAsyncExt(
                    "[app].[CollectionDelete]",
                    new { id }, commandType: CommandType.StoredProcedure);
            }
            catch (Exception ex)
            {
                // Here the CollectionConfigurationParameters placeholder receives the bare long id
                // rather than an object.
                _logger.LogError(ex,
                    $"WelbeRex.Core.Infrastructure.SQL.Repositories.{nameof(CollectionConfigurationWriteRepository)}.{nameof(DeleteAsync)} - {{@ExceptionAdditionalData}} - {{@CollectionConfigurationParameters}}",
                    ex.Data, id);
                // Rethrows after logging, so a failed delete still reaches the caller.
                throw;
            }
        }
    }
}
