/*
 * Builds a service collection for rendering Razor components outside a normal web host. It loads
 * configuration from the given JSON files, then uses reflection to run the application's startup
 * and program hooks against that configuration. After that it registers fixed in-process services:
 * navigation that goes nowhere, authorization that always succeeds, a signed-in "admin" user, and
 * one shared HttpClient. The hooks run before the registrations below them, and a single resolve
 * returns the last registration for a service type, so those later registrations take precedence
 * over any the hooks add.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Endpoints;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.JSInterop;
using Radzen.Server;
using static Radzen.Server.ServiceCollectionExtensions;
using System.Security.Claims;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Routing;
using System.IO;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.AspNetCore.Components.WebAssembly.Authentication;

namespace Radzen.Server
{
    public static class ServiceCollectionExtensions
    {
        /// <summary>
        /// The appSettings paths are added in order, and null, empty or missing paths are skipped.
        /// If two files set the same key, the later file's value wins. Configuration is built
        /// before any hook runs, so each hook receives the final values.
        /// </summary>
        public static void AddRadzenServices(this ServiceCollection services, Type startupType, Type programType, IEnumerable<string> appSettings, ILogger logger = null)
        {
            IConfigurationBuilder configurationBuilder = new ConfigurationBuilder();

            foreach (var file in appSettings)
            {
                if (!string.IsNullOrEmpty(file) && File.Exists(file))
                {
                    configurationBuilder = configurationBuilder.AddJsonFile(file);
                }
            }

            var configuration = configurationBuilder.Build();

            services.AddSingleton<IConfiguration>(configuration);

            services.AddScoped<AuthenticationStateProvider, AuthenticationService>();

            if (startupType != null)
            {
                // Uses a constructor that takes IConfiguration when one exists, and otherwise the
                // parameterless one. If the type has neither, Activator throws outside any try
                // block and the whole method fails.
                object startup = startupType.GetConstructor(new Type[] { typeof(IConfiguration) }) != null ? Activator.CreateInstance(startupType, configuration) : Activator.CreateInstance(startupType);

                var configureDesignTimeServices = startupType.GetMethod("ConfigureDesignTimeServices");

                // Invoked with only the service collection and outside the try, so an exception
                // thrown by this hook propagates to the caller.
                configureDesignTimeServices?.Invoke(startup, new[] { services });

                var configureServices = startupType.GetMethod("ConfigureServices");

                try
                {
                    // Reflection wraps an exception thrown inside the hook in
                    // TargetInvocationException, which is why InnerException is logged. Startup
                    // continues after a failure.
                    configureServices?.Invoke(startup, new object[] { services, configuration });
                }
                catch (Exception ex)
                {
                    logger?.Output($"Error during application startup: {ex.InnerException}");
                }
            }

            if (programType != null)
            {
                var configure = programType.GetMethod("Configure");

                try
                {
                    // Configure is looked up as a static method. If programType has none,
                    // configure is null and the resulting NullReferenceException is caught below.
                    configure.Invoke(null, new object[] { services, configuration });
                }
                catch (Exception ex)
                {
                    // Exceptions whose text mentions '<Module>' are swallowed without logging; all
                    // others are logged through the optional logger.
                    if (!ex.ToString().Contains("'<Module>'"))
                    {
                        logger?.Output($"Error during application startup: {ex.InnerException}");
                    }
                }
            }

            services.AddScoped<IJSRuntime, RadzenJSRuntime>();
            // Resolves the same scoped IJSRuntime instance. The as cast yields null if that
            // runtime does not implement IJSInProcessRuntime.
            services.AddScoped<IJSInProcessRuntime>(s => s.GetRequiredService<IJSRuntime>() as IJSInProcessRuntime);

            services.AddScoped<RouterService>();
            services.AddScoped<RemoteRenderer>();
            services.AddScoped<Generator>();

            services.AddLogging();

            // Navigation is bound to UriHelper, so components see a fixed localhost address.
            services.AddScoped<NavigationManager, UriHelper>();
            services.AddScoped<IWebHostEnvironment, HostingEnvironment>();
            services.AddSingleton<IWebAssemblyHostEnvironment, WebAssemblyHostEnvironment>();

            services.AddSingleton<IHttpClientFactory, HttpClientFactory>();
            // Both the factory and direct HttpClient injection hand out the same static client.
            services.AddSingleton(HttpClientFactory.DefaultClient);
            services.AddSingleton<DiagnosticListener>(sp => new DiagnosticListener("Microsoft.AspNetCore"));
            // DiagnosticSource resolves to the same singleton listener as DiagnosticListener.
            services.AddSingleton<DiagnosticSource>(sp => sp.GetRequiredService<DiagnosticListener>());
            // Registered after AddLogging, so resolving ILoggerFactory returns this null factory
            // and log output is discarded.
            services.AddSingleton<ILoggerFactory>(new Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory());
            services.AddSingleton<ILogger<Microsoft.AspNetCore.Components.Infrastructure.ComponentStatePersistenceManager>, Microsoft.Extensions.Logging.Abstractions.NullLogger<Microsoft.AspNetCore.Components.Infrastructure.ComponentStatePersistenceManager>>();

            services.AddSingleton<IAuthorizationService, AuthorizationService>();
            services.AddMvc();
            services.AddRazorPages();

            services.AddRazorComponents();
            // Replace removes the first registration of this post-configure service type and adds
            // a no-op in its place. As a result, RazorComponentsServiceOptions are left unchanged
            // after configuration.
            services.Replace(ServiceDescriptor.Singleton(typeof(IPostConfigureOptions<RazorComponentsServiceOptions>), typeof(RazorComponentsServiceOptionsConfiguration)));
        }

        /// <summary>
        /// Every property is settable and starts null, except EnvironmentName, which defaults to
        /// "Development".
        /// </summary>
        public class HostingEnvironment : IWebHostEnvironment
        {
            public string WebRootPath { get; set; }
            public IFileProvider WebRootFileProvider { get; set; }

            public string ApplicationName { get; set; }

            public IFileProvider ContentRootFileProvider { get; set; }
            public string ContentRootPath { get; set; }
            public string EnvironmentName { get; set; } = "Development";
        }

        public class WebAssemblyHostEnvironment : IWebAssemblyHostEnvironment
        {
            public string Environment => "Development";
            public string BaseAddress => "http://localhost";
        }

        private class UriHelper : NavigationManager, IHostEnvironmentNavigationManager
        {
            /// <summary>
            /// The base URI and the current URI are both set to the localhost root once, at
            /// construction.
            /// </summary>
            public UriHelper() => Initialize(baseUri: "http://localhost/", uri: "http://localhost/");

            /// <summary>
            /// Does nothing, so navigation requests neither change Uri nor notify listeners.
            /// </summary>
            protected override void NavigateToCore(string uri, bool forceLoad) { }

            /// <summary>
            /// Ignores the values passed in, so host initialization cannot overwrite the URIs set
            /// in the constructor.
            /// </summary>
            void IHostEnvironmentNavigationManager.Initialize(string baseUri, string uri) { }
        }

        /// <summary>
        /// Both overloads report success for any user, resource, requirement set or policy name.
        /// </summary>
        private class AuthorizationService : IAuthorizationService
        {
            public Task<AuthorizationResult> AuthorizeAsync(ClaimsPrincipal user, object resource, IEnumerable<IAuthorizationRequirement> requirements)
            {
                return Task.FromResult(AuthorizationResult.Success());
            }

            public Task<AuthorizationResult> AuthorizeAsync(ClaimsPrincipal user, object resource, string policyName)
            {
                return Task.FromResult(AuthorizationResult.Success());
            }
        }

        private class AuthenticationService : AuthenticationStateProvider, IAccessTokenProvider
        {
            public override Task<AuthenticationState> GetAuthenticationStateAsync()
            {
                var principal = new ClaimsPrincipal();

                // Passing an authentication type makes the identity count as authenticated, and
                // its Name resolves to "admin". A new principal is built on every call.
                var claimsIdentity = new ClaimsIdentity(new Claim[]
                {
                    new Claim(ClaimTypes.Name, "admin"),
                    new Claim(ClaimTypes.Email, "admin")
                }, IdentityConstants.ApplicationScheme);

                principal.AddIdentity(claimsIdentity);

                return Task.FromResult(new AuthenticationState(principal));
            }

            public ValueTask<AccessTokenResult> RequestAccessToken()
            {
                // Returns success with an empty AccessToken and no redirect information. The
                // overload that takes options ignores them and delegates here.
                return new ValueTask<AccessTokenResult>(new AccessTokenResult(AccessTokenResultStatus.Success, new AccessToken(), null, null));
            }

            public ValueTask<AccessTokenResult> RequestAccessToken(AccessTokenRequestOptions options)
            {
                return RequestAccessToken();
            }
        }

        public class HttpClientFactory : IHttpClientFactory
        {
            /// <summary>
            /// A public, mutable static field. One client is shared across every name and every
            /// caller.
            /// </summary>
            public static HttpClient DefaultClient = new HttpClient();

            public HttpClient CreateClient(string name)
            {
                return DefaultClient;
            }
        }

        private class RazorComponentsServiceOptionsConfiguration : IPostConfigureOptions<RazorComponentsServiceOptions>
        {
            public void PostConfigure(string name, RazorComponentsServiceOptions options) { }
        }
    }
}
