/*
 * The Solana address registered for a wallet taking part in the airdrop.
 */
namespace WelbeRex.Core.Infrastructure.Write.SQL.Models.Airdrop;

public class SolanaWallet
{
    public string WalletAddress { get; set; } = string.Empty;
    public string SolanaAddress { get; set; } = string.Empty;
}
