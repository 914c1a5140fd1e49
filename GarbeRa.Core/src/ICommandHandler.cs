/// <summary>
/// A built-in MCP action. CommandExecutor dispatches an action key to its handler before any
/// Python script of the same name and sends back the returned message and data.
/// </summary>
public interface ICommandHandler
{
    CommandResult Handle(CommandContext ctx);
}
