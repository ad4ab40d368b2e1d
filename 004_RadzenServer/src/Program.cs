using McMaster.Extensions.CommandLineUtils;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.DependencyInjection;

namespace Radzen.Server;

/// <summary>
/// With no command the program serves the IDE; "analyze" renders every page of a project.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        // MSBuild must be located before any method that uses the workspace types is compiled.
        Microsoft.Build.Locator.MSBuildLocator.RegisterDefaults();

        return Run(args);
    }

    private static int Run(string[] args)
    {
        // Unknown arguments are collected instead of rejected, so host arguments such as --urls
        // reach Serve.
        var app = new CommandLineApplication { Name = "RadzenServer", UnrecognizedArgumentHandling = UnrecognizedArgumentHandling.CollectAndContinue };

        app.HelpOption();

        app.Command("analyze", command =>
        {
            command.Description = "Loads a project and renders its pages and layouts.";
            command.HelpOption();

            var path = command.Argument("path", "The .csproj or .sln to analyze.").IsRequired();
            var output = command.Option("--output <FILE>", "Writes the report to this file.", CommandOptionType.SingleValue);
            var parallel = command.Option("--parallel", "Renders the files in parallel.", CommandOptionType.NoValue);
            var all = command.Option("--all", "Renders every component, not only pages and layouts.", CommandOptionType.NoValue);
            var load = command.Option("--load", "Only loads and builds the project.", CommandOptionType.NoValue);

            command.OnExecuteAsync(async token =>
            {
                var services = new ServiceCollection();

                services.AddLogging();
                // Registered so SolutionContext can resolve IHubContext<ProjectHub>, though no hub
                // is mapped in this mode.
                services.AddSignalR();
                services.AddSingleton<ILogger, ConsoleLogger>();
                AddServices(services);

                using var provider = services.BuildServiceProvider();

                // A failure propagates out of Execute; a completed run always returns 0.
                await new ProjectAnalyzer(output).AnalyzeAsync(path.Value, provider, parallel.HasValue(), all.HasValue(), load.HasValue());

                return 0;
            });
        });

        // Runs only when no command is given.
        app.OnExecute(() => Serve(app.RemainingArguments.ToArray()));

        return app.Execute(args);
    }

    /// <summary>
    /// Shared by both modes. Each mode registers its own ILogger before calling this.
    /// </summary>
    private static void AddServices(IServiceCollection services)
    {
        // Running inside Visual Studio is a mode of a host this program does not have.
        services.AddSingleton(provider => new SolutionContext(provider.GetRequiredService<ILogger>(), provider.GetRequiredService<IHubContext<ProjectHub>>(), false));
        services.AddSingleton<SolutionFacade>();
        services.AddSingleton<ComponentHubService>();
        services.AddSingleton<BuildService>();
        services.AddSingleton<DeployService>();
        services.AddSingleton<TemplateService>();
        services.AddSingleton<ITemplateWriter, DefaultTemplateWriter>();
        services.AddSingleton<TemplateEngine>();
        services.AddSingleton<DatabaseService>();
        services.AddSingleton<Analyzer>();
        services.AddSingleton<Compiler>();
        services.AddSingleton<Renderer>();
    }

    private static int Serve(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        builder.Services.AddControllers().AddJsonOptions(options => options.JsonSerializerOptions.Converters.Add(new ObjectToInferredTypesConverter()));
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<ILogger, Logger>();
        builder.Services.AddSingleton<IBackgroundTaskQueue, BackgroundTaskQueue>();
        builder.Services.AddHostedService<LoggerService>();
        AddServices(builder.Services);

        var app = builder.Build();

        // Static files come first and are answered before routing sees the request.
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new StaticFileProvider(app.Services.GetRequiredService<SolutionFacade>()) });
        app.UseRouting();
        app.MapControllers();
        app.MapHub<ProjectHub>("/projectHub");
        app.MapHub<ComponentHub>("/componentHub");
        // Runs matched endpoints at this point. Without it they would run at the end of the
        // pipeline, behind RequestHandler, which never calls the next middleware.
        app.UseEndpoints(_ => { });

        // The older command endpoint never calls the next middleware, so it answers only what no
        // route took.
        app.UseMiddleware<RequestHandler>();

        // Blocks until the host stops.
        app.Run();

        return 0;
    }
}
