/*
 * A collection's configuration row, as the collection configuration repository sends it.
 */
namespace WelbeRex.Core.Infrastructure.Domain.Collections;

/// <summary>
/// ProductPath and Name start as empty strings and not null. The other strings start as null,
/// numbers at 0 and flags at false.
/// </summary>
public class CollectionConfigurations
{
    /// <summary>
    /// Stays 0 unless set. The example sets it only for UpdateAsync, and DeleteAsync takes an Id of
    /// its own.
    /// </summary>
    public long Id { get; set; }
    public string ProductPath { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public int SearchPriority { get; set; }
    public string? Description { get; set; }
    public long PlatformId { get; set; }
    public long ShardId { get; set; }
    public string? Platform { get; set; }
    /// <summary>
    /// The example stores the Shard1 connection string here, built from the default one.
    /// </summary>
    public string? ConnectionString { get; set; }
    public string? IconURL { get; set; }
    public bool BypassImgResizer { get; set; }
    public bool RefreshAttributes { get; set; }
    public bool DeepCrawl { get; set; }
    public string? DeepCrawlerAPI { get; set; }
    public bool IsEnabled { get; set; }
    public bool IsSalesOnly { get; set; }
    public bool IsShow { get; set; }
    public string? TwitterURL { get; set; }
    public string? WebsiteURL { get; set; }
    public string? DiscordURL { get; set; }
    public string? InstagramURL { get; set; }
    public string? PlaceholderImage { get; set; }
    public long CreationBlock { get; set; }
    public bool IsPricingEnabled { get; set; }
    public string? ContractStandard { get; set; }
    public string? TokenUriOverride { get; set; }
}
