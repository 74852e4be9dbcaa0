/*
 * The period length that platform buyer and seller counts are written for.
 */
namespace WelbeRex.Core.Infrastructure.Domain.Enums;

public enum BuyersAndSellersIntervalType
{
    Daily,
    Weekly,
    Monthly,
    Yearly,
}
