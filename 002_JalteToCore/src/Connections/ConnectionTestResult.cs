/*
 * Carries the result of a connection test as a success flag plus a message, built through Ok or
 * Fail.
 */
namespace JalteTo.Core.Connections;

public sealed class ConnectionTestResult
{
    public bool Success { get; init; }
    public string Message { get; init; } = string.Empty;

    public static ConnectionTestResult Ok(string message) => new() { Success = true, Message = message };

    public static ConnectionTestResult Fail(string message) => new() { Success = false, Message = message };
}
