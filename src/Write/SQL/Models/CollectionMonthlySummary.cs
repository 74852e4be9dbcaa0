/*
 * A collection's volume and sales for the month that starts at Month.
 */
using System;

namespace WelbeRex.Core.Infrastructure.Write.SQL.Models;

public class CollectionMonthlySummary
{
    public long ProductId { get; set; }
    public DateTime Month { get; set; }
    public decimal Volume { get; set; }
    public int Sales { get; set; }
}
