/*
 * Test helpers: the SQL Server stand-in started in-process on a free port, connection helpers
 * built on it as a service builds them, and a logger that keeps what was logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Stubs.SqlServer;
using WelbeRex.Core.Infrastructure.SQL.Helpers;

namespace WelbeRex.Core.Infrastructure.Tests;

public sealed class StandIn : IDisposable
{
    private readonly TdsServer _server = new(0);

    public string ConnectionString(string database) => $"Server=127.0.0.1,{_server.Port};Database={database};User Id=sa;Password=x";

    /// <summary>A helper whose default connection string names that database.</summary>
    public SQLConnectionHelper Helper(string database) => HelperFor(ConnectionString(database));

    public static SQLConnectionHelper HelperFor(string connectionString) => new(new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:DefaultRetryLogicConnection"] = connectionString })
        .Build());

    public List<Dictionary<string, object?>> Rows(string database, string table) => _server.Procedures.Table(database, table).Rows;

    public void Dispose() => _server.Dispose();
}

public sealed class ListLogger<T> : ILogger<T>
{
    /// <summary>Each error logged: its exception and the values given for the message.</summary>
    public List<(Exception? Exception, List<object?> Values)> Errors { get; } = new();

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (logLevel == LogLevel.Error)
        {
            Errors.Add((exception, ((IEnumerable<KeyValuePair<string, object?>>)state!).Select(pair => pair.Value).ToList()));
        }
    }
}
