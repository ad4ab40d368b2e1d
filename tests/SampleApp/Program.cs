/*
 * Startup for the sample app: Razor components with interactive server rendering, a scoped
 * OrderService, static assets, then run.
 */
using SampleApp.Components;
using SampleApp.Services;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddRazorComponents()
    .AddInteractiveServerComponents();
builder.Services.AddScoped<OrderService>();

var app = builder.Build();

app.UseAntiforgery();

app.MapStaticAssets();
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode();

app.Run();
