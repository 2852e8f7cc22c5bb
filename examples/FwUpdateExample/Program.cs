/*
 * Runs one firmware update from the command line. With exactly two arguments, it passes the
 * display package version and share path, along with a console logger, to FwUpdateUtil, then
 * prints the returned success flag and status on two lines.
 */
namespace FwUpdateExample
{
    using System;
    using System.Diagnostics.Tracing;
    using IXVEVO.Displays.Log;
    using IXVEVO.Hinch.Host.FwUpdate;

    /// <summary>
    /// The caller's part: a logger that writes each line to the console.
    /// </summary>
    public class ConsoleLogger : ILogger
    {
        public void WriteLog(EventLevel level, string message)
        {
            Console.WriteLine(level + ": " + message);
        }

        public void LogException(Exception ex)
        {
            Console.WriteLine("Exception: " + ex);
        }
    }

    public static class Program
    {
        /// <summary>
        /// Usage: FwUpdateExample.exe displayPackageVersion sharePath
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: FwUpdateExample.exe <displayPackageVersion> <sharePath>");
                return 2;
            }

            var result = new FwUpdateUtil(new ConsoleLogger(), args[0], args[1]).DoFirmwareUpdate();
            Console.WriteLine(result.Item1);
            Console.WriteLine(result.Item2);
            // Exit code 0 means only that the update ran; a failed flash shows in the printed
            // false and status, not in the exit code.
            return 0;
        }
    }
}
