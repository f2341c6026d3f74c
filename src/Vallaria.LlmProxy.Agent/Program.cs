using Vallaria.LlmProxy.Agent.Cli;

namespace Vallaria.LlmProxy.Agent;

/// <summary>
/// Allows tests to substitute (e.g. a fake upstream) the backend handler that would
/// normally be a <see cref="SocketsHttpHandler"/> to the local backend.
/// </summary>
public sealed record BackendHandlerFactory(Func<HttpMessageHandler> Create);

/// <summary>
/// Entry point: hands the command line and the console streams to the CLI.
/// </summary>
public static class Program
{
    /// <summary>
    /// The CLI receives the console streams as parameters, and the int it returns becomes the
    /// process exit code.
    /// </summary>
    public static Task<int> Main(string[] args) => AgentCli.RunAsync(args, Console.In, Console.Out, Console.Error);
}
