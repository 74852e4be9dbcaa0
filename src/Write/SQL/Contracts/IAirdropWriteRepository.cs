/*
 * Registers Solana wallets for the airdrop and records claim statuses.
 */
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.Write.SQL.Models.Airdrop;

namespace WelbeRex.Core.Infrastructure.Write.SQL.Contracts;

public interface IAirdropWriteRepository
{
    Task<string?> InsertSolanaWalletAsync(SolanaWallet solanaWallet);
    Task UpdateClaimStatusAsync(ClaimStatus claimStatus);
}
