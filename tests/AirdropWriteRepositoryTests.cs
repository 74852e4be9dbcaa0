/*
 * Solana wallets registered for the airdrop and claim statuses.
 */
using System.Data.SqlClient;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.Write.SQL.Models.Airdrop;
using WelbeRex.Core.Infrastructure.Write.SQL.Repositories;
using Xunit;

namespace WelbeRex.Core.Infrastructure.Tests;

/// <summary>
/// All tests of this class share one StandIn through IClassFixture, so each test writes to its own
/// database name and sees only its own rows.
/// </summary>
public class AirdropWriteRepositoryTests(StandIn standIn) : IClassFixture<StandIn>
{
    private AirdropWriteRepository Repository(string database) => new(standIn.Helper(database), new ListLogger<AirdropWriteRepository>());

    [Fact]
    public async Task InsertSolanaWalletAsync_returns_the_Solana_address()
    {
        var address = await Repository("Wallets").InsertSolanaWalletAsync(new SolanaWallet { WalletAddress = "0x5290", SolanaAddress = "7xKXtg" });

        Assert.Equal("7xKXtg", address);
    }

    [Fact]
    public async Task UpdateClaimStatusAsync_sets_the_status_of_the_wallet()
    {
        var repository = Repository("Claims");
        await repository.InsertSolanaWalletAsync(new SolanaWallet { WalletAddress = "0x5290", SolanaAddress = "7xKXtg" });

        await repository.UpdateClaimStatusAsync(new ClaimStatus { WalletAddress = "0x5290", Status = "claimed" });

        // Assert.Single also shows that the insert left exactly one wallet row in the Claims
        // database.
        Assert.Equal("claimed", Assert.Single(standIn.Rows("Claims", "Wallets"))["Status"]);
    }

    [Fact]
    public async Task A_failed_call_is_logged_with_the_wallet_and_rethrown()
    {
        // Binding to port 0 takes a free port from the system. Stopping the listener again leaves
        // nothing listening there, so the connection is refused.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var logger = new ListLogger<AirdropWriteRepository>();
        // Connect Timeout=2 keeps the failing connection attempt short.
        var helper = StandIn.HelperFor($"Server=127.0.0.1,{port};Database=Wallets;User Id=sa;Password=x;Connect Timeout=2");
        var wallet = new SolanaWallet { WalletAddress = "0x5290", SolanaAddress = "7xKXtg" };

        var exception = await Assert.ThrowsAsync<SqlException>(() => new AirdropWriteRepository(helper, logger).InsertSolanaWalletAsync(wallet));

        // The logged error carries the same exception instance that was rethrown, and the second
        // value logged with it is the wallet object itself.
        Assert.Same(exception, Assert.Single(logger.Errors).Exception);
        Assert.Same(wallet, logger.Errors[0].Values[1]);
    }
}
