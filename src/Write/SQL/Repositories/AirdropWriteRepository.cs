/*
 * Writes airdrop data through two stored procedures on the default retry-logic connection: one
 * registers a Solana wallet and returns a string result, and the other records a claim status.
 * Each call opens its own connection, which is disposed when the method exits, even on failure.
 * Any exception is logged together with the exception's Data and the input model, then rethrown
 * unchanged to the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.SQL.Contracts;
using WelbeRex.Core.Infrastructure.SQL.Extensions;
using WelbeRex.Core.Infrastructure.Write.SQL.Contracts;
using WelbeRex.Core.Infrastructure.Write.SQL.Models.Airdrop;
using Microsoft.Extensions.Logging;

namespace WelbeRex.Core.Infrastructure.Write.SQL.Repositories;

public class AirdropWriteRepository : IAirdropWriteRepository
{
    private readonly ISQLConnectionHelper _sqlConnectionHelper;
    private readonly ILogger<AirdropWriteRepository> _logger;

    public AirdropWriteRepository(ISQLConnectionHelper sQLConnectionHelper, ILogger<AirdropWriteRepository> logger)
    {
        _sqlConnectionHelper = sQLConnectionHelper;
        _logger = logger;
    }

    /// <summary>
    /// The return type is nullable, so callers must be ready to receive null instead of a wallet
    /// result.
    /// </summary>
    public async Task<string?> InsertSolanaWalletAsync(SolanaWallet solanaWallet)
    {
        try
        {
            await using var con = new SqlConnection(_sqlConnectionHelper.GetConnectionStringByType(Domain.Enums.ConnectionStringType.DefaultRetryLogicConnection));
            // The whole wallet model is passed, so its public properties supply the procedure's
            // parameters.
            return await con.QueryFirstOrDefaultAsyncExt<string>("[airdrop].[insertSolanaWallet]", solanaWallet, commandType: CommandType.StoredProcedure);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "WelbeRex.Core.Infrastructure.Write.SQL.Repositories.AirdropWriteRepository.InsertSolanaWalletAsync - {@ExceptionAdditionalData} - {@SolanaWallet}", exception.Data, solanaWallet);
            // Logging happens before the rethrow, so the input is recorded even if the caller
            // swallows the exception, and `throw;` keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// Nothing is returned, so success shows only as the absence of an exception.
    /// </summary>
    public async Task UpdateClaimStatusAsync(ClaimStatus claimStatus)
    {
        try
        {
            await using var con = new SqlConnection(_sqlConnectionHelper.GetConnectionStringByType(Domain.Enums.ConnectionStringType.DefaultRetryLogicConnection));

            await con.ExecuteAsyncExt("[airdrop].[updateClaimStatus]", claimStatus, commandType: CommandType.StoredProcedure);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "WelbeRex.Core.Infrastructure.Write.SQL.Repositories.AirdropWriteRepository.UpdateClaimStatusAsync - {@ExceptionAdditionalData} - {@ClaimStatus}", exception.Data, claimStatus);
            throw;
        }
    }
}
