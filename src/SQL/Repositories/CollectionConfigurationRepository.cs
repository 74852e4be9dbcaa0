/*
 * Names the log category of the collection configuration repositories.
 */
namespace WelbeRex.Core.Infrastructure.SQL.Repositories;

public class CollectionConfigurationRepository
{
}
