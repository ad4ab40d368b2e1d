/*
 * Writes each log message straight to the console, prefixed with its kind, Info or Output.
 */
namespace Radzen.Server
{
    public class ConsoleLogger : ILogger
    {
        public void Info(string message)
        {
            System.Console.WriteLine("Info: " + message);
        }

        public void Output(string message)
        {
            System.Console.WriteLine("Output: " + message);
        }
    }
}
