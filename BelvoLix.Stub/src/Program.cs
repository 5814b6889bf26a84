/*
 * The setup program's start: creates the WPF application, which lives until the flow returns,
 * and hands the parsed command line to SetupFlow, whose result is the exit code.
 */
using System.Windows;

namespace BelvoLix.Stub;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        _ = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        return SetupFlow.Run(CommandLine.Parse(args));
    }
}
