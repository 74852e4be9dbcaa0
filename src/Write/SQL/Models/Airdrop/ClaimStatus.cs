/*
 * The airdrop claim status of a wallet.
 */
namespace WelbeRex.Core.Infrastructure.Write.SQL.Models.Airdrop;

public class ClaimStatus
{
    public string WalletAddress { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
}
