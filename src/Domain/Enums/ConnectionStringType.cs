/*
 * The kinds of connection string; each member names one in configuration.
 */
namespace WelbeRex.Core.Infrastructure.Domain.Enums;

public enum ConnectionStringType
{
    DefaultRetryLogicConnection,
}
