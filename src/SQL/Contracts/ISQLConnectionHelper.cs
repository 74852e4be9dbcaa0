/*
 * Hands the repositories the connection string for a kind of database.
 */
using WelbeRex.Core.Infrastructure.Domain.Enums;

namespace WelbeRex.Core.Infrastructure.SQL.Contracts;

public interface ISQLConnectionHelper
{
    string GetConnectionStringByType(ConnectionStringType connectionStringType);
}
