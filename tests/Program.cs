namespace MarVis_Auth.Tests
{
    static class Program
    {
        /// <summary>
        /// xunit's own entry point returns while the runner has a delay starting on a pool thread,
        /// and Mono then sometimes aborts at shutdown; Environment.Exit ends the process at once.
        /// </summary>
        static int Main(string[] args)
        {
            int result = Xunit.Runner.InProc.SystemConsole.ConsoleRunner.Run(args).GetAwaiter().GetResult();
            System.Environment.Exit(result);
            return result;
        }
    }
}
