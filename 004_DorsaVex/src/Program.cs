/*
 * Sets up NLog in code, then builds and runs an ASP.NET Core web host that can also run as a
 * Windows service named DorsaVex. Connection values are bound once from the
 * ConnectionPluginSettings section and shared as a singleton. When the plugin is Nexo, startup
 * reads the database version, picks an SDK folder (configured path first, then automatic search),
 * initializes the assembly resolver and tests operator login; every outcome is only logged, so
 * startup always continues. Plugin services are scoped, and any exception during building or
 * running reaches the outer catch.
 */
using System.Diagnostics;
using System.Text;
using NexoPlugin.Services;
using NexoPlugin;
using NLog;
using NLog.Web;
using DorsaVex.Interface;
using DorsaVex.Services;
using DorsaVex.Settings;
using OptimaPlugin.Services;
using LogLevel = NLog.LogLevel;

namespace DorsaVex;

internal class Program
{
    private static void Main(string[] args)
    {
        try
        {
            // Each entry holds the timestamp, the level left-aligned in five characters, the
            // logger and the message; the onexception part is added only when an exception is
            // attached and lists its type, message, method, stack trace and up to five inner
            // exceptions.
            const string logLayout = "${longdate} | ${level:uppercase=true:padding=-5} | ${logger} | ${message}" +
                                      "${onexception:${newline}  WYJĄTEK: ${exception:format=Type,Message,Method}" +
                                      "${newline}  STACK: ${exception:format=StackTrace}" +
                                      "${newline}  INNER: ${exception:format=:innerFormat=Type,Message:maxInnerExceptionLevel=5:separator= | }}";

            var config = new NLog.Config.LoggingConfiguration();

            // ${shortdate} in the name starts a new file each day in a Logs folder under the base
            // directory, and UTF-8 keeps Polish characters readable.
            var fileTarget = new NLog.Targets.FileTarget("fileTarget")
            {
                FileName = "${basedir}/Logs/log${shortdate}.log",
                Layout = logLayout,
                Encoding = Encoding.UTF8
            };

            var consoleTarget = new NLog.Targets.ConsoleTarget("consoleTarget")
            {
                Layout = logLayout
            };

            // Targety
            config.AddTarget(fileTarget);
            config.AddTarget(consoleTarget);

            // Reguły: ASP.NET Core – tylko Warning+
            config.AddRule(LogLevel.Warn, LogLevel.Fatal, fileTarget, "Microsoft.*");
            // Each rule pairs a level range and a logger-name pattern with one target, so every
            // pattern is added twice to reach both the file and the console.
            config.AddRule(LogLevel.Warn, LogLevel.Fatal, consoleTarget, "Microsoft.*");
            config.AddRule(LogLevel.Warn, LogLevel.Fatal, fileTarget, "System.*");
            config.AddRule(LogLevel.Warn, LogLevel.Fatal, consoleTarget, "System.*");

            // Catch-all rule: Info and above from any logger goes to both targets.
            config.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget, "*");
            config.AddRule(LogLevel.Info, LogLevel.Fatal, consoleTarget, "*");

            // Diagnostyka: logger ASP.NET Core dla requestów – tylko Info
            config.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget, "Microsoft.AspNetCore.Hosting.Diagnostics");
            config.AddRule(LogLevel.Info, LogLevel.Fatal, consoleTarget, "Microsoft.AspNetCore.Hosting.Diagnostics");

            config.AddRule(LogLevel.Warn, LogLevel.Fatal, fileTarget, "Microsoft.*");
            config.AddRule(LogLevel.Warn, LogLevel.Fatal, consoleTarget, "Microsoft.*");
            config.AddRule(LogLevel.Warn, LogLevel.Fatal, fileTarget, "System.*");
            config.AddRule(LogLevel.Warn, LogLevel.Fatal, consoleTarget, "System.*");
            config.AddRule(LogLevel.Info, LogLevel.Fatal, fileTarget, "*");
            config.AddRule(LogLevel.Info, LogLevel.Fatal, consoleTarget, "*");

            // Assigning the configuration activates these rules, which must happen before the
            // first GetCurrentClassLogger call and before UseNLog so that startup messages already
            // use these targets.
            LogManager.Configuration = config;

            // Falls back to "Nieznana" when the assembly carries no version.
            var wersja = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "Nieznana";
            LogManager.GetCurrentClassLogger().Warn(">>> WERSJA Z DIAGNOSTYKĄ " + wersja + " <<<");

            var builder = WebApplication.CreateBuilder(args);

            // Removing the default providers lets UseNLog route all Microsoft.Extensions.Logging
            // output through the NLog rules above.
            builder.Logging.ClearProviders();
            builder.Host.UseNLog();

            // Under the Windows service manager the host follows the service lifetime; started
            // from a console it runs as a normal process.
            builder.Services.AddWindowsService(options =>
            {
                options.ServiceName = "DorsaVex";
            });

            var connectionPluginSettings = new ConnectionPluginSettings();
            // Bound once at startup, so keys missing from configuration leave the matching
            // properties null.
            builder.Configuration.GetSection("ConnectionPluginSettings").Bind(connectionPluginSettings);
            builder.Services.AddSingleton(connectionPluginSettings);

            // ==================== Nexo: diagnostyka wersji + wskazany SDK ====================
            // Jeśli wersja SDK (z .dll) zgadza się z bazą, używamy
            // SDK z CustomSettings:NexoSDKPath.
            // Jeśli niezgodne — ostrzegamy w logu i przechodzimy na auto-wyszukiwanie.
            if (connectionPluginSettings.PluginName?.ToUpper() == "NEXO")
            {
                // ToUpper makes the plugin name check case-insensitive, and a null PluginName
                // skips the whole Nexo block.
                var logger = LogManager.GetCurrentClassLogger();
                var nazwaBazy = connectionPluginSettings.DataBase;

                var ustawieniaCfg = builder.Configuration.GetSection("CustomSettings");
                var sciezkaWskazanaU = ustawieniaCfg["NexoSDKPath"] ?? "";
                // The SQL database name is built with a "Nexo_" prefix, e.g. DataBase "Firma"
                // reads version data from "Nexo_Firma".
                var baza = NexoWersjaChecker.OdczytajWersjeBazy(connectionPluginSettings.SqlServer,
                    connectionPluginSettings.SqlLogin, connectionPluginSettings.SqlPassword, "Nexo_" + nazwaBazy);
                // A result beginning with "(" carries error text rather than a version; no SDK or
                // resolver is set up, but the web host still starts.
                if (baza.StartsWith("("))
                {
                    logger.Error("Nexo: BŁĄD POŁĄCZENIA Z BAZĄ - przerywam inicjalizację Nexo. " +
                        "Sprawdź SqlServer w konfiguracji. Szczegóły: {Blad}", baza);
                }
                else
                {
                logger.Info("Nexo: wersja bazy = {Baza}", baza);

                // Stays null until a step chooses a folder; still null after step 2 means the
                // resolver is never initialized.
                string? finalnySdk = null;

                // KROK 1: jeśli użytkownik wskazał ścieżkę w konfiguracji → sprawdź czy zgodna z bazą
                if (!string.IsNullOrWhiteSpace(sciezkaWskazanaU))
                {
                    var sdkZCfg = NexoWersjaChecker.OdczytajWersjeSdkZPliku(sciezkaWskazanaU);
                    logger.Info("Nexo: NexoSDKPath='{Cfg}', wersja SDK w tej ścieżce = {W}", sciezkaWskazanaU, sdkZCfg);

                    // The configured path is used only when both reads returned a version and the
                    // two strings match ignoring case; otherwise the code falls through to
                    // automatic search.
                    if (!sdkZCfg.StartsWith("(") && !baza.StartsWith("(") &&
                        string.Equals(sdkZCfg, baza, StringComparison.OrdinalIgnoreCase))
                    {
                        finalnySdk = sciezkaWskazanaU;
                        logger.Info("Nexo: używam SDK z konfiguracji (wersja zgodna z bazą): {Path}", finalnySdk);
                    }
                    else
                    {
                        logger.Warn("Niepoprawne NexoSDKPath, popraw - lub skasuj, SDK wyszuka się automatycznie. " +
                            "Wersja SDK w konfiguracji ({Cfg}) nie zgadza się z bazą ({Baza}). " +
                            "Przechodzę na auto-wyszukiwanie...", sdkZCfg, baza);
                    }
                }

                // KROK 2: jeśli lub konfiguracja nie wskazuje lub niezgodne → auto-wyszukiwanie
                if (finalnySdk == null)
                {
                    // Receives the database name without the "Nexo_" prefix and returns a folder
                    // or null; the diagnostic text is logged either way.
                    var sdkAuto = NexoDeploymentFinder.Znajdz(nazwaBazy, out var diag);
                    logger.Info("Nexo deployment (auto): {Diag}", diag);
                    if (sdkAuto != null)
                    {
                        finalnySdk = sdkAuto;
                        logger.Info("Nexo: używam SDK z deploymentu (auto): {Path}", finalnySdk);
                    }
                }

                // KROK 3: ustawiamy resolver (lub nie) + sprawdzamy połączenie
                if (finalnySdk != null)
                {
                    // Called at most once per startup, and only with the folder chosen above.
                    NexoAssemblyResolver.Initialize(finalnySdk);

                    // Re-read because a folder found by automatic search has not been
                    // version-checked yet; a mismatch is only logged as a warning.
                    var sdkPo = NexoWersjaChecker.OdczytajWersjeSdkZPliku(finalnySdk);
                    if (string.Equals(sdkPo, baza, StringComparison.OrdinalIgnoreCase))
                    {
                        logger.Info("Nexo: wersje ZGODNE - SDK={Sdk}, Baza={Baza}", sdkPo, baza);
                    }
                    else
                    {
                        logger.Warn("Nexo: NIEZGODNOŚĆ WERSJI! SDK={Sdk} vs Baza={Baza} - Sfera może odmówić.", sdkPo, baza);
                    }

                    var wynikLogu = NexoWersjaChecker.TestLogowaniaOperatora(
                        connectionPluginSettings.SqlServer,
                        "Nexo_" + nazwaBazy,
                        connectionPluginSettings.SqlLogin,
                        connectionPluginSettings.SqlPassword,
                        connectionPluginSettings.UserLogin,
                        connectionPluginSettings.UserPassword);
                    // Only the exact string "OK" counts as success; any other result is treated as
                    // error text and logged without stopping startup.
                    if (wynikLogu == "OK")
                        logger.Info("Nexo: logowanie operatora '{U}' - OK", connectionPluginSettings.UserLogin);
                    else
                        logger.Error("Nexo: BŁĄD logowania operatora '{U}' - sprawdź UserLogin/UserPassword. {Blad}",
                            connectionPluginSettings.UserLogin, wynikLogu);
                }
                }
            }

            // The delegate runs when the options are first requested and copies the whole
            // CustomSettings section, the same one that supplied NexoSDKPath, into a string
            // dictionary, or an empty one if the section is missing.
            builder.Services.Configure<CustomSettings>(options =>
            {
                options.Values = builder.Configuration
                    .GetSection("CustomSettings")
                    .Get<Dictionary<string, string>>() ?? new Dictionary<string, string>();
            });

            builder.Services.AddScoped<PluginsServiceFactory>();

            // Resolved through the factory in each scope, so GetPluginService decides which
            // implementation a request receives.
            builder.Services.AddScoped<IPluginsServiceManager>(provider =>
            {
                var factory = provider.GetRequiredService<PluginsServiceFactory>();
                return factory.GetPluginService();
            });
            builder.Services.AddScoped<NexoPluginService>();
            builder.Services.AddScoped<NexoService>();

            builder.Services.AddScoped<OptimaPluginService>();
            builder.Services.AddScoped<OptimaService>();
            
            builder.Services.AddControllers();
            builder.Services.AddEndpointsApiExplorer();
            builder.Services.AddSwaggerGen();

            var app = builder.Build();

            // Requests are accepted from any origin, with any method and any header.
            app.UseCors(x => x.AllowAnyMethod()
                .AllowAnyHeader()
                .AllowAnyOrigin());

            // Middleware łapie wyjątki z pluginów Nexo/Optima
            app.Use(async (context, next) =>
            {
                try
                {
                    // Exceptions from all middleware and endpoints registered after this point
                    // propagate here, are logged with path, type, stack and inner exception, and
                    // become a 500 response.
                    await next();
                }
                catch (Exception ex)
                {
                    NLog.LogManager.GetCurrentClassLogger()
                        .Error("PIPELINE wyjątek na {Path}: {Msg}\nTYP: {Type}\nSTACK:\n{Stack}\nINNER: {Inner}",
                            context.Request.Path,
                            ex.Message,
                            ex.GetType().FullName,
                            ex.StackTrace,
                            ex.InnerException?.ToString() ?? "(brak)");
                    context.Response.StatusCode = 500;
                    await context.Response.WriteAsync("Błąd serwera: " + ex.Message);
                }
            });

            // Swagger JSON and UI are served only in the Development environment.
            if (app.Environment.IsDevelopment())
            {
                app.UseSwagger();
                app.UseSwaggerUI();
            }

            app.UseAuthorization();
            app.MapControllers();

            // The root and /health routes return the same payload, with the timestamp in local
            // server time.
            app.MapGet("/", () => Results.Ok(new { status = "healthy", service = "DorsaVex", timestamp = DateTime.Now }));
            app.MapGet("/health", () => Results.Ok(new { status = "healthy", service = "DorsaVex", timestamp = DateTime.Now }));
            
            // Blocks until the host stops; an exception thrown while running is also handled by
            // the outer catch.
            app.Run();
        }
        catch (Exception ex)
        {
            // True when started from a console: the error is printed and the window waits for a
            // key; as a service the exception is logged as Fatal instead.
            if (Environment.UserInteractive)
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Wystąpił krytyczny błąd:");
                Console.WriteLine();
                Console.WriteLine(ex.ToString());
                Console.ResetColor();
                Console.WriteLine();
                Console.WriteLine("Naciśnij dowolny klawisz, aby zakończyć...");
                Console.ReadKey();
            }
            else
            {
                LogManager.GetCurrentClassLogger().Fatal(ex, "Wystąpił krytyczny błąd");
            }
        }
    }
}
