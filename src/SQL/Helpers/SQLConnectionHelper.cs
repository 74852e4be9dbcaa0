/*
 * Reads connection strings from configuration: each kind is the connection string named after its
 * enum member, so DefaultRetryLogicConnection is ConnectionStrings:DefaultRetryLogicConnection.
 */
using Microsoft.Extensions.Configuration;
using WelbeRex.Core.Infrastructure.Domain.Enums;
using WelbeRex.Core.Infrastructure.SQL.Contracts;

namespace WelbeRex.Core.Infrastructure.SQL.Helpers;

public class SQLConnectionHelper : ISQLConnectionHelper
{
    private readonly IConfiguration _configuration;

    public SQLConnectionHelper(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public string GetConnectionStringByType(ConnectionStringType connectionStringType)
    {
        return _configuration.GetConnectionString(connectionStringType.ToString())!;
    }
}
