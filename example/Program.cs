using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Braridex.IO.Example
{
    /// <summary>
    /// Usage: Example.exe API-ADDRESS LICENCE-KEY [SESSION-CODE | wait]
    /// Starts Braridex.IO, then creates a session, fetches the one with the given code, or waits
    /// for an agent to start one. Enter stops it.
    /// </summary>
    internal static class Program
    {
        private static async Task Main(string[] args)
        {
            // Mono's MessageBox is a Form: the default prompts would leave a context on the pool thread that never pumps.
            WindowsFormsSynchronizationContext.AutoInstall = false;

            if (args.Length < 2)
            {
                Console.WriteLine("Usage: Example.exe API-ADDRESS LICENCE-KEY [SESSION-CODE | wait]");
                return;
            }

            var braridex = BraridexIO.Instance;
            braridex.Api = new Uri(args[0]);
            braridex.License = args[1];
            braridex.SessionUpdated += session => Console.WriteLine($"Session {session.Code}: {session.State}");
            braridex.SessionEnded += session => Console.WriteLine($"Session {session.Code} ended");

            await braridex.Start();
            Console.WriteLine($"Device: {braridex.DeviceId}");

            if (args.Length > 2 && args[2] == "wait")
            {
                Console.WriteLine("Waiting for an agent to start a session");
            }
            else
            {
                var session = args.Length > 2 ? await braridex.GetSession(args[2]) : await braridex.CreateSession();
                Console.WriteLine(session != null ? $"Session code: {session.Code}" : "No such session");
            }

            Console.WriteLine("Press Enter to stop");
            Console.ReadLine();
            await braridex.Stop();
        }
    }
}
