/*
 * A collection's volume and sales for the interval that starts at IntervalStart.
 */
using System;

namespace WelbeRex.Core.Infrastructure.Write.SQL.Models;

public class CollectionIntervalSummary
{
    public long ProductId { get; set; }
    public DateTime IntervalStart { get; set; }
    public decimal Volume { get; set; }
    public int Sales { get; set; }
}
