/*
 * Pairs a message with a response dictionary; both factories swap a null data argument for an
 * empty dictionary, so ResponseData is non-null after either.
 */
using System.Collections.Generic;

public class CommandResult
{
    /// <summary>
    /// Objects built directly, without a factory, keep this default message.
    /// </summary>
    public string ResultMessage { get; set; } = "No result.";
    public Dictionary<string, object> ResponseData { get; set; } = new Dictionary<string, object>();

    public static CommandResult Ok(string message, Dictionary<string, object> data = null)
    {
        return new CommandResult { ResultMessage = message, ResponseData = data ?? new Dictionary<string, object>() };
    }

    public static CommandResult Error(string message, Dictionary<string, object> data = null)
    {
        return new CommandResult { ResultMessage = message, ResponseData = data ?? new Dictionary<string, object>() };
    }
}
