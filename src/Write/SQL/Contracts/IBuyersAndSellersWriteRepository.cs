/*
 * Writes platform-wide unique buyer and seller counts; returns how many were not written.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using WelbeRex.Core.Infrastructure.Domain.Enums;
using WelbeRex.Core.Infrastructure.Domain.V3.BuyersAndSellers;

namespace WelbeRex.Core.Infrastructure.Write.SQL.Contracts;

public interface IBuyersAndSellersWriteRepository
{
    Task<long> InsertUniqueBuyersAndSellersCountsAsync(List<BuyersAndSellersCountModel> buyersAndSellersCounts, BuyersAndSellersIntervalType intervalType);
}
