/*
 * Maintains collection configuration rows and registers collections in shard databases. The
 * insert, update, upsert, deep-crawl and delete methods each open a connection with the default
 * retry-logic connection string and call one stored procedure with an anonymous parameter object.
 * The two shard methods instead take the connection string from the caller, so they write to
 * whichever shard database that string names. One of them uses a plain SqlCommand so it can hand
 * back the procedure's integer return value. Every method logs its inputs on failure and rethrows.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.Domain.Collections;
using WelbeRex.Core.Infrastructure.SQL.Contracts;
using WelbeRex.Core.Infrastructure.SQL.Extensions;
using WelbeRex.Core.Infrastructure.SQL.Repositories;
using WelbeRex.Core.Infrastructure.Write.SQL.Contracts;
using Microsoft.Extensions.Logging;

namespace WelbeRex.Core.Infrastructure.Write.SQL.Repositories;

public class CollectionConfigurationWriteRepository : ICollectionConfigurationWriteRepository
{
    private readonly ISQLConnectionHelper _sQLConnectionHelper;
    private readonly ILogger<CollectionConfigurationRepository> _logger;

    public CollectionConfigurationWriteRepository(ISQLConnectionHelper sQLConnectionHelper, ILogger<CollectionConfigurationRepository> logger)
    {
        _sQLConnectionHelper = sQLConnectionHelper;
        _logger = logger;
    }

    /// <summary>
    /// commandTimeout is in seconds and defaults to 60. This is the only method here that lets the
    /// caller choose a timeout, and a null is forwarded as given.
    /// </summary>
    public async Task InsertAsync(CollectionConfigurations collectionConfiguration, int? commandTimeout = 60)
    {
        try
        {
            await using var con = new SqlConnection(_sQLConnectionHelper.GetConnectionStringByType(Domain.Enums.ConnectionStringType.DefaultRetryLogicConnection));

            // Each property name becomes the parameter name, so adding, renaming or removing a
            // property here changes what the procedure receives, and both must change together.
            // Unlike UpdateAsync, no Id is sent.
            await con.ExecuteAsyncExt("[app].[collectionInsert]", new
            {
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
                collectionConfiguration.TokenUriOverride,
            }, commandType: System.Data.CommandType.StoredProcedure, commandTimeout: commandTimeout);
        }
        catch (Exception exception)
        {
            // Every catch in this class logs the exception's Data plus the inputs and then uses
            // `throw;`, so the caller still sees the original exception and stack trace.
            _logger.LogError(exception, "WelbeRex.Core.Infrastructure.Write.SQL.Repositories.CollectionConfigurationWriteRepository.InsertAsync - {@ExceptionAdditionalData} - {@CollectionConfigurationParameters}", exception.Data, collectionConfiguration);
            throw;
        }
    }

    /// <summary>
    /// Sends the same columns as InsertAsync plus Id, and gives no timeout argument.
    /// </summary>
    public async Task UpdateAsync(CollectionConfigurations collectionConfiguration)
    {
        try
        {
            await using var con = new SqlConnection(_sQLConnectionHelper.GetConnectionStringByType(Domain.Enums.ConnectionStringType.DefaultRetryLogicConnection));

            await con.ExecuteAsyncExt("[app].[collectionUpdate]", new
            {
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
            }, commandType: System.Data.CommandType.StoredProcedure);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "WelbeRex.Core.Infrastructure.Write.SQL.Repositories.CollectionConfigurationWriteRepository.UpdateAsync - {@ExceptionAdditionalData} - {@CollectionConfigurationParameters}", exception.Data, collectionConfiguration);
            throw;
        }
    }

    /// <summary>
    /// Sends a different parameter shape from InsertAsync and UpdateAsync. ProductPath goes out as
    /// Path, Platform and ConnectionString are sent instead of PlatformId and ShardId, and no Id is
    /// included.
    /// </summary>
    public async Task UpsertAsync(CollectionConfigurations collectionConfiguration)
    {
        try
        {
            await using var con = new SqlConnection(_sQLConnectionHelper.GetConnectionStringByType(Domain.Enums.ConnectionStringType.DefaultRetryLogicConnection));

            // UpdatedOn is stamped in UTC at call time rather than read from the model, so two
            // calls with the same model send different timestamps.
            await con.ExecuteAsyncExt("[app].[updateCollection]", new
            {
                Path = collectionConfiguration.ProductPath,
                Name = collectionConfiguration.Name,
                collectionConfiguration.SearchPriority,
                Description = collectionConfiguration.Description,
                Platform = collectionConfiguration.Platform,
                ConnectionString = collectionConfiguration.ConnectionString,
                IconURL = collectionConfiguration.IconURL,
                BypassImgResizer = collectionConfiguration.BypassImgResizer,
                RefreshAttributes = collectionConfiguration.RefreshAttributes,
                DeepCrawl = collectionConfiguration.DeepCrawl,
                DeepCrawlerAPI = collectionConfiguration.DeepCrawlerAPI,
                IsEnabled = collectionConfiguration.IsEnabled,
                IsSalesOnly = collectionConfiguration.IsSalesOnly,
                IsShow = collectionConfiguration.IsShow,
                TwitterURL = collectionConfiguration.TwitterURL,
                WebsiteURL = collectionConfiguration.WebsiteURL,
                DiscordURL = collectionConfiguration.DiscordURL,
                InstagramURL = collectionConfiguration.InstagramURL,
                PlaceholderImage = collectionConfiguration.PlaceholderImage,
                CreationBlock = collectionConfiguration.CreationBlock,
                IsPricingEnabled = collectionConfiguration.IsPricingEnabled,
                ContractStandard = collectionConfiguration.ContractStandard,
                TokenUriOverride = collectionConfiguration.TokenUriOverride,
                UpdatedOn = DateTime.UtcNow,
            }, commandType: System.Data.CommandType.StoredProcedure);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "WelbeRex.Core.Infrastructure.Write.SQL.Repositories.CollectionConfigurationWriteRepository.UpsertAsync - {@ExceptionAdditionalData} - {@CollectionConfigurationParameters}", exception.Data, collectionConfiguration);
            throw;
        }
    }

    /// <summary>
    /// Changes only the deep-crawl flag of the collection at path. The two arguments travel as
    /// parameters named path and deepcrawl.
    /// </summary>
    public async Task UpdateDeepCrawlAsync(string path, bool deepcrawl)
    {
        try
        {
            await using var con = new SqlConnection(_sQLConnectionHelper.GetConnectionStringByType(Domain.Enums.ConnectionStringType.DefaultRetryLogicConnection));

            await con.ExecuteAsyncExt("[app].[updateDeepCrawl]", new
            {
                path,
                deepcrawl,
            }, commandType: System.Data.CommandType.StoredProcedure);
        }
        catch (Exception exception)
        {
            // The parameters are rebuilt into a new anonymous object for the log because the
            // object sent to the procedure was created inline inside the try.
            _logger.LogError(exception, "WelbeRex.Core.Infrastructure.Write.SQL.Repositories.CollectionConfigurationWriteRepository.UpdateDeepCrawlAsync - {@ExceptionAdditionalData} - {@CollectionConfigurationParameters}", exception.Data, new
            {
                path,
                deepcrawl,
            });
            throw;
        }
    }

    public async Task DeleteAsync(long id)
    {
        try
        {
            await using var con = new SqlConnection(_sQLConnectionHelper.GetConnectionStringByType(Domain.Enums.ConnectionStringType.DefaultRetryLogicConnection));

            await con.ExecuteAsyncExt("[app].[CollectionDelete]", new
            {
                id,
            }, commandType: System.Data.CommandType.StoredProcedure);
        }
        catch (Exception exception)
        {
            // There is no model here, so the bare id is logged as the structured value.
            _logger.LogError(exception, "WelbeRex.Core.Infrastructure.Write.SQL.Repositories.CollectionConfigurationWriteRepository.DeleteAsync - {@ExceptionAdditionalData} - {@CollectionConfigurationParameters}", exception.Data, id);
            throw;
        }
    }

    /// <summary>
    /// Uses the caller's connection string instead of the helper, so the address is written to the
    /// shard database that string points to. shardPlatformId is sent under the parameter name
    /// platformId.
    /// </summary>
    public async Task InsertContractAddressInShardAsync(string sqlConnectionString, long shardPlatformId, int productId, string address)
    {
        // The parameter object is built before the try so the same values can be logged in the
        // catch.
        var param = new
        {
            platformId = shardPlatformId,
            productId,
            address,
        };

        try
        {
            await using var con = new SqlConnection(sqlConnectionString);

            await con.ExecuteAsyncExt("[crawler].[insertAddress]", param, commandType: System.Data.CommandType.StoredProcedure);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "WelbeRex.Core.Infrastructure.Write.SQL.Repositories.CollectionConfigurationWriteRepository.InsertContractAddressInShardAsync - {@ExceptionAdditionalData} - {@CollectionConfigurationParameters}", exception.Data, param);
            throw;
        }
    }

    /// <summary>
    /// Reads the procedure's return value, so it builds a SqlCommand with a ReturnValue parameter
    /// instead of using the extension call.
    /// </summary>
    public async Task<int> InsertProductPathInShardAsync(string sqlConnectionString, string productPath, string name)
    {
        // This object feeds only the log entry; the command gets its own @PATH and @NAME
        // parameters below, so a change to one must be copied to the other.
        var param = new
        {
            path = productPath,
            name,
        };

        try
        {
            await using var connection = new SqlConnection(sqlConnectionString);

            // A SqlCommand needs an open connection before it can execute, so the connection is
            // opened explicitly here.
            await connection.OpenAsync();

            using var command = new SqlCommand("[crawler].[insertProduct]", connection)
            {
                CommandType = System.Data.CommandType.StoredProcedure
            };

            command.Parameters.AddWithValue("@PATH", productPath);
            command.Parameters.AddWithValue("@NAME", name);

            // AddWithValue does NOT define direction
            var returnParameter = command.Parameters.Add("@ReturnVal", SqlDbType.Int);
            returnParameter.Direction = ParameterDirection.ReturnValue;

            // The return parameter's Value is filled only once execution completes; before this
            // line it holds null.
            await command.ExecuteNonQueryAsync();

            // grab result
            var result = (int)returnParameter.Value;

            // The unboxed int goes back to the caller unchanged.
            return result;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "WelbeRex.Core.Infrastructure.Write.SQL.Repositories.CollectionConfigurationWriteRepository.InsertProductPathInShardAsync - {@ExceptionAdditionalData} - {@CollectionConfigurationParameters}", exception.Data, param);
            throw;
        }
    }
}
