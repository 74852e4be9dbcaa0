/*
 * A platform's unique buyer and seller counts for the period that starts on Date.
 */
using System;

namespace WelbeRex.Core.Infrastructure.Domain.V3.BuyersAndSellers;

public class BuyersAndSellersCountModel
{
    public long PlatformId { get; set; }
    public DateTime Date { get; set; }
    public int UniqueBuyers { get; set; }
    public int UniqueSellers { get; set; }
}
