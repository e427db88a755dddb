/*
 * Runs an interactive console for driving payment devices by hand. Main builds configuration and
 * the service container, starts the initializer, loads the main-menu verbs, then loops reading,
 * parsing and running commands. Verb types are found by reflection and kept in Commands; menu
 * verbs replace that set, so what the user can type depends on the last menu chosen. Command
 * constructors read the static Provider, so it must be built before any parsing. Cancelling
 * MainToken ends the loop and stops the initializer.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CommandLine;
using draveza.service.payment.device;
using draveza.service.superio.debugApp.commands;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace draveza.service.payment.tools.debugApp
{
    public static class Program
    {
        /// <summary>
        /// ExitCommand cancels this. That ends MainProcess and fires the stop callback registered
        /// in InitializeAsync.
        /// </summary>
        public static CancellationTokenSource MainToken { get; private set; } = new CancellationTokenSource();
        public static IServiceProvider Provider { get; private set; }
        public static IConfiguration Configuration { get; private set; } 
        /// <summary>
        /// These are the verb types the parser accepts right now; each LoadVerbs call replaces the
        /// whole set.
        /// </summary>
        private static Type[] Commands { get; set; }

        private static ConsoleColor DefaultForegroundColor { get; set; }
        private static ConsoleColor DefaultBackgroundColor { get; set; }

        private static ConsoleColor UserMsgForegroundColor { get; } = ConsoleColor.Blue;
        private static ConsoleColor UserMsgBackgroundColor { get; } = ConsoleColor.White;

        private static ConsoleColor UserQueryForegroundColor { get; } = ConsoleColor.Blue;
        private static ConsoleColor UserQueryBackgroundColor { get; } = ConsoleColor.Black;

        private static ConsoleColor SeverMsgForegroundColor { get; } = ConsoleColor.Red;
        private static ConsoleColor SeverMsgBackgroundColor => DefaultForegroundColor;

        public static void Main(string[] args)
        {
            try
            {
                DefaultForegroundColor = Console.ForegroundColor;
                DefaultBackgroundColor = Console.BackgroundColor;   

                WriteMessageToUser("Running super io debug app");
                var services = SetupService();
                // The callback reads Configuration, which SetupService assigns, so that call must
                // come first. A missing Logging:LogLevel:Default key yields default(LogLevel),
                // which is Trace.
                services.AddLogging(loggingBuilder =>
                {
                    var level = Configuration.GetValue<LogLevel>("Logging:LogLevel:Default");
                    loggingBuilder.ClearProviders().SetMinimumLevel(level).AddConsole();
                });

                Provider = services.BuildServiceProvider();
                // This runs before any parsing, so the services are started before a command
                // constructor resolves a device from Provider.
                InitializeAsync(Provider).GetAwaiter().GetResult();
                LoadVerbs(typeof(IMainCommand));

                // Start arguments run once as a command; with none, the library's help verb lists
                // the main-menu verbs. If the start command is exit, MainToken is already
                // cancelled and the loop body never runs.
                if (args.Length > 0)
                {
                    WriteMessageToUser($"Running with starting args: {string.Join(" ", args)}");
                    ProcessOnce(args).GetAwaiter().GetResult();
                }
                else
                {
                    ProcessOnce(new[] { "help" }).GetAwaiter().GetResult();
                }

                MainProcess(MainToken.Token).GetAwaiter().GetResult();
                WriteMessageToUser("Exiting...");
            }
            catch (Exception ex)
            {
                WriteSeverToUser($"Error in main : {ex}");
            }
           
        }

        public static void WriteMessageToUser(string msg)
        {
            WriteToConsole(msg, UserMsgBackgroundColor, UserMsgForegroundColor);
        }

        public static void WriteInputQueryToUser(string msg)
        {
            WriteToConsole(msg, UserQueryBackgroundColor, UserQueryForegroundColor);
        }

        public static void WriteSeverToUser(string msg)
        {
            WriteToConsole(msg, SeverMsgBackgroundColor, SeverMsgForegroundColor);
        }

        public static Type[] LoadVerbs(Type commonType)
        {
            return LoadVerbs(new[] {commonType});
        }

        /// <summary>
        /// Keeps each type in this assembly that has VerbAttribute and is assignable to one of
        /// commonTypes, so passing typeof(MenuCommand) admits that class itself.
        /// </summary>
        public static Type[] LoadVerbs(Type[] commonTypes)
        {
            Commands = Assembly.GetExecutingAssembly().GetTypes()
                .Where(t => t.GetCustomAttribute<VerbAttribute>() != null && commonTypes.Any(c => c.IsAssignableFrom(t)))
                .ToArray();
            return Commands;
        }

        public static Task ProcessOnce(string[] args, CancellationToken token = default)
        {
            // The parser creates the matching verb class, so its constructor runs here.
            // WithParsedAsync calls Run only on a successful parse; help and parse errors are
            // reported by the default parser instead.
            return Parser.Default.ParseArguments(args, Commands)
                .WithParsedAsync(async obj =>
                {
                    await Run(obj, token);
                });
        }

        private static async Task InitializeAsync(IServiceProvider provider)
        {
            // ActivatorUtilities fills the constructor parameters from the provider, so the type
            // itself need not be registered.
            var initiliazer = ActivatorUtilities.CreateInstance<InitializeHostedService>(provider);

            await initiliazer.StartAsync(MainToken.Token);

            // Stopping uses its own token that cancels after 10000 ms, because MainToken is
            // already cancelled when this runs.
            MainToken.Token.Register(async () =>
            {
                await initiliazer.StopAsync(new CancellationTokenSource(10000).Token);
            });
        }

        private static IServiceCollection SetupService()
        {
            var services = new ServiceCollection();

            var IsDevelopment = 0;
            // The base path is the assembly's folder, so the files are found whatever the working
            // directory is. Build throws if the base file is missing. Later sources win, so
            // environment variables override it, and on Windows the optional Windows file
            // overrides both.
            var builder = new ConfigurationBuilder()
                .SetBasePath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))
                .AddJsonFile("debugAppsettings.json")
                .AddEnvironmentVariables();

            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                builder.AddJsonFile($"debugAppsettings.Windows.json", true);
            }

            if (IsDevelopment > 0) builder.AddJsonFile($"debugAppsettings.Development.json", true);

            Configuration = builder.Build();
            services.AddScoped(_ => Configuration);
            var startUp = new Startup(Configuration);
            startUp.ConfigureServices(services);
            return services;
        }

        private static async Task MainProcess(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                WriteInputQueryToUser("ENTER COMMAND");
                // Split() with no arguments splits on whitespace; two spaces in a row give an
                // empty entry.
                var args = Console.ReadLine().Split();
                // Exceptions are caught per command, so a failing command returns to the prompt
                // instead of ending the app.
                try
                {
                    await ProcessOnce(args, token);
                }
                catch (Exception ex)
                {
                    WriteSeverToUser("Unhandled exception :");
                    WriteSeverToUser($"{ex}");
                }
            }
        }

        private static async Task Run(object obj, CancellationToken token)
        {
            // A parsed verb that does not implement IConsoleCommand is reported, not run.
            if (obj is IConsoleCommand cmd)
            {
                await cmd.Run(token);
            }
            else
            {
                WriteSeverToUser("Unkown command");
            }
        }

        private static void WriteToConsole(string msg, ConsoleColor background, ConsoleColor foreground)
        {
            Console.BackgroundColor = background;
            Console.ForegroundColor = foreground;
            Console.WriteLine(msg);
            // This restores the console's default colours, so later output such as logging is not
            // tinted.
            Console.ResetColor();
        }
    }
}
