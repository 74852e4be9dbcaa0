/*
 * A collection's volume and sales for the day that starts at Day.
 */
using System;

namespace WelbeRex.Core.Infrastructure.Write.SQL.Models;

public class CollectionDailySummary
{
    public long ProductId { get; set; }
    public DateTime Day { get; set; }
    public decimal Volume { get; set; }
    public int Sales { get; set; }
}
