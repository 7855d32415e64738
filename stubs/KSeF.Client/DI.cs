// Replacement for the KSeF.Client library: the registration of its clients and services.
using System.Net;
using KSeF.Client.Api.Services;
using KSeF.Client.Clients;
using KSeF.Client.Core.Interfaces.Clients;
using KSeF.Client.Core.Interfaces.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace KSeF.Client.DI
{
    public class KSeFClientOptions
    {
        public string BaseUrl { get; set; }
        public string BaseQRUrl { get; set; }
        public IWebProxy WebProxy { get; set; }
        public Dictionary<string, string> CustomHeaders { get; set; }
    }

    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// Registers IKSeFClient and IAuthorizationClient over an HttpClient for BaseUrl. The
        /// address is read at each call, so an empty one fails only when a call is made.
        /// </summary>
        public static IServiceCollection AddKSeFClient(this IServiceCollection services, Action<KSeFClientOptions> configure)
        {
            var options = new KSeFClientOptions();
            configure(options);
            services.AddSingleton(options);
            services.AddSingleton(sp => new KSeFClient(new HttpClient(options.WebProxy == null ? new HttpClientHandler() : new HttpClientHandler { Proxy = options.WebProxy }), options));
            services.AddSingleton<IKSeFClient>(sp => sp.GetRequiredService<KSeFClient>());
            services.AddSingleton<IAuthorizationClient>(sp => sp.GetRequiredService<KSeFClient>());
            return services;
        }

        public static IServiceCollection AddCryptographyClient(this IServiceCollection services, CryptographyServiceWarmupMode warmupMode)
        {
            services.AddSingleton<ICryptographyService>(sp => new CryptographyService(sp.GetRequiredService<KSeFClient>()));
            services.AddHostedService(sp => new CryptographyWarmup(sp.GetRequiredService<ICryptographyService>(), warmupMode));
            return services;
        }

        /// <summary>Fetches KSeF's public key when the host starts, waiting for it only when Eager.</summary>
        private class CryptographyWarmup : IHostedService
        {
            private readonly ICryptographyService service;
            private readonly CryptographyServiceWarmupMode mode;

            public CryptographyWarmup(ICryptographyService service, CryptographyServiceWarmupMode mode)
            {
                this.service = service;
                this.mode = mode;
            }

            public Task StartAsync(CancellationToken cancellationToken)
            {
                if (mode == CryptographyServiceWarmupMode.Eager) return service.WarmupAsync(cancellationToken);
                _ = service.WarmupAsync().ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                return Task.CompletedTask;
            }

            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }
}
