/*
 * Entry point that sets UTF-8 on both console streams and registers OutlookService as the single
 * IOutlookService. It then blocks on McpServer.ListenAsync until standard input closes.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using TELDETRA.Outlook.MCP.Services;

namespace TELDETRA.Outlook.MCP
{
    class Program
    {
        /// <summary>
        /// Marks the main thread as a single-threaded apartment for the Outlook COM objects that
        /// OutlookService uses.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // UTF-8 on both streams keeps non-ASCII text, such as the tool descriptions and mail
            // subjects, intact on the protocol pipe.
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Console.InputEncoding = System.Text.Encoding.UTF8;

            Console.Error.WriteLine("[TELDETRA.Outlook.MCP] Server starting...");

            // Setup Dependency Injection
            var services = new ServiceCollection();
            services.AddSingleton<IOutlookService, OutlookService>();
            var serviceProvider = services.BuildServiceProvider();

            Console.Error.WriteLine("[TELDETRA.Outlook.MCP] Ready, listening on stdin...");

            var server = new McpServer(serviceProvider);
            server.ListenAsync().GetAwaiter().GetResult();
        }
    }
}
