/*
 * Runs the client once from the command line: it takes a password and a request argument, picks
 * the KSeF API address from the request's environment code or configuration, and registers the
 * client, cryptography, settings, request model, work service and Serilog file logging in a
 * generic host. Bad arguments exit with -1 before the host is built; otherwise one scoped service
 * does its work and the process returns 0.
 */
using KSeF.Client.DI;
using Ksp.KSeFClient;
using Ksp.KSeFClient.Core;
using Ksp.KSeFClient.Model;
using Ksp.KSeFClient.Utils;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;
using System.Security.Cryptography;

internal class Program
{
    private static async Task<int> Main(string[] args)
    {
        HostApplicationBuilder builder = Host.CreateApplicationBuilder(args);

        // Built apart from the host builder: appsettings.json is optional and environment
        // variables override it; it feeds the base address, ClientSettings and Serilog.
        IConfigurationBuilder configBuilder = new ConfigurationBuilder().SetBasePath(System.IO.Directory.GetCurrentDirectory()).AddJsonFile("appsettings.json", optional: true, reloadOnChange: true).AddEnvironmentVariables();
        IConfigurationRoot configuration = configBuilder.Build();

        // Exactly two arguments are required, the password first; any other count exits with -1
        // and logs nothing.
        if (args.Length != 2)
            return -1;

        var password = args[0];
        var requestModel = Common.GetRequestModel(args[1]);
        if (requestModel == null) 
            return -1;
        // The password is set on the model, which is later registered as a singleton so the
        // service receives it.
        requestModel.User.Password = password;

        var baseUrl = "https://api-test.ksef.mf.gov.pl";
        // Example: "D" gives the demo address and "P" production; "T" and any other code,
        // including a lowercase one, keep the test address.
        switch (requestModel.User.Environment)
        {
            case "T":
                break;
            case "D":
                baseUrl = "https://api-demo.ksef.mf.gov.pl";
                break;
            case "P":
                baseUrl = "https://api.ksef.mf.gov.pl";
                break;
            default:
                break;
        }
        // KSeFBaseUrl (appsettings.json or the environment) replaces the address when it is set.
        if (!string.IsNullOrEmpty(configuration["KSeFBaseUrl"]))
            baseUrl = configuration["KSeFBaseUrl"]!;

        ClientSettings settings = new ClientSettings();
        // Values in the ClientSettings section overwrite the new instance's defaults; a missing
        // section leaves them unchanged.
        configuration.Bind("ClientSettings", settings);

        builder.Services.AddKSeFClient(options =>
        {
            options.BaseUrl = baseUrl;
            options.WebProxy = null; // Można ustawić proxy jeżeli jest potrzebne
            options.CustomHeaders = new Dictionary<string, string>();
        });

        // Rejestracja kryptografii
        builder.Services.AddCryptographyClient(KSeF.Client.Api.Services.CryptographyServiceWarmupMode.Eager);

        builder.Services.AddSingleton(requestModel);
        builder.Services.AddSingleton<IClientSettings>(settings);
        builder.Services.AddScoped<IKspKSeFService, KspKSeFService>();

        // Add logging.
        builder.Services.AddLogging();

        // Add ApiLimitService.
        builder.Services.AddSingleton<IKsefApiLimitService, KsefApiLimitService>();

        // Serilog takes its levels from configuration and writes a verbose file named with the
        // start time, rolled daily or at 10,000,000 bytes, keeping 7 files.
        builder.Services.AddLogging(loggingBuilder =>
        {
            Serilog.ILogger seriLog = new LoggerConfiguration()
                .ReadFrom.Configuration(configuration)
                .WriteTo.File($@"Logs/log-{DateTime.Now.ToString("yyyy-MM-dd-HH-mm.fff")}.txt", Serilog.Events.LogEventLevel.Verbose, rollOnFileSizeLimit: true, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}", flushToDiskInterval: new TimeSpan(0, 0, 0, 1), rollingInterval: RollingInterval.Day, shared: true, fileSizeLimitBytes: 10000000, retainedFileCountLimit: 7)
                .CreateLogger();
            loggingBuilder.AddSerilog(seriLog);
        });
        // Maps the XML-DSig ECDSA-SHA256 URI to this signature description so .NET XML signing can
        // resolve it, before any work runs.
        CryptoConfig.AddAlgorithm(typeof(KSeF.Client.Extensions.Ecdsa256SignatureDescription), new string[1] { "http://www.w3.org/2001/04/xmldsig-more#ecdsa-sha256" });
        using IHost host = builder.Build();
        await host.StartAsync();
        IHostApplicationLifetime lifetime = host.Services.GetRequiredService<IHostApplicationLifetime>();

        // The service is scoped, so it is resolved from a scope of its own, not from the root.
        using IServiceScope scope = host.Services.CreateScope();
        var service = scope.ServiceProvider.GetRequiredService<IKspKSeFService>();
        // The stopping token lets a shutdown request cancel the work; the host is then stopped and
        // awaited before returning 0.
        await service.DoWork(lifetime.ApplicationStopping);

        lifetime.StopApplication();
        await host.WaitForShutdownAsync();

        return 0;
    }
}
