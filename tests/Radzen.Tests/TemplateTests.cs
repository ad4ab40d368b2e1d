/*
 * Tests the template endpoints: listing by tag, reading a config, listing settings, inferring page
 * names, and generating files. The generate test copies the sample, opens its project and listens
 * on the project hub for a build result. It then renders EntityPage and checks the written page,
 * the navigation link and the rebuild, and finally applies a one-off template from a temp folder.
 * TemplateEditTests calls TemplateService and the syntax-tree helpers directly, with no server,
 * and checks both the edits and that an edit with nothing to do returns the same instance.
 */
using System.Net;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Radzen.Server;
using Xunit;

namespace Radzen.Tests;

[Collection("Server")]
public class TemplateTests(ServerFixture server)
{
    /// <summary>
    /// Templates ships in a folder next to the server assembly.
    /// </summary>
    static readonly string Templates = Path.Combine(Path.GetDirectoryName(ServerFixture.ServerDll()), "Templates");

    [Fact]
    public async Task GetTemplatesFiltersByTag()
    {
        // An empty tag list returns every template, keyed by its path, so only the file name is
        // compared.
        var all = (await server.PostJsonAsync("/getTemplates", new { tags = Array.Empty<string>() })).AsObject();
        var deploy = (await server.PostJsonAsync("/getTemplates", new { tags = new[] { "DEPLOY" } })).AsObject();

        Assert.Equal(new[] { "AzureDeploy", "EntityPage", "FolderDeploy" }, all.Select(t => Path.GetFileName(t.Key)).Order());
        // Filtering by tag narrows to the deploy templates, whose display names differ from their
        // folder names; Order() makes the check independent of response order.
        Assert.Equal(new[] { "Azure", "Folder" }, deploy.Select(t => t.Value["name"].GetValue<string>()).Order());
    }

    [Fact]
    public async Task GetTemplateAnswersTheConfig()
    {
        // The source here is a bare template name, not a path.
        var config = await server.PostJsonAsync("/getTemplate", new { source = "EntityPage" });

        Assert.Equal("navigation", config["transformations"][0]["actions"][0]["type"].GetValue<string>());
    }

    [Fact]
    public async Task TemplateSettingsListsIncludedParameters()
    {
        var settings = (await server.PostJsonAsync("templateSettings", new { })).AsObject();

        // Title must appear exactly once with default "Data", while Entity must not be listed.
        Assert.Equal("Data", Assert.Single(settings, s => s.Key == "Title").Value["default"].GetValue<string>());
        Assert.DoesNotContain(settings, s => s.Key == "Entity");
    }

    [Fact]
    public async Task InferPageNameMakesTypeNames()
    {
        // "order_detail" becomes "OrderDetail", and the entity set name "order details" becomes
        // the route "OrderDetails".
        var names = await server.PostJsonAsync("inferPageName", new { entity = new { name = "order_detail", entitySetName = "order details" } });

        Assert.Equal("OrderDetail", names["pageName"].GetValue<string>());
        Assert.Equal("OrderDetails", names["routePath"].GetValue<string>());
        // A name starting with a digit gets a leading underscore, so "1st order" becomes
        // "_1stOrder".
        Assert.Equal("_1stOrder", (await server.PostJsonAsync("inferPageName", new { entity = new { name = "1st order" } }))["pageName"].GetValue<string>());
    }

    [Fact]
    public async Task GenerateWritesThePageLinksItAndRebuilds()
    {
        // Works on a copy, so the written page and layout do not change the shared sample other
        // tests read.
        var sample = ServerFixture.CopySample();
        await server.OpenAsync(Path.Combine(sample, "SampleApp.csproj"));
        await using var hub = await server.ConnectAsync("/projectHub");
        // Continuations run asynchronously, so they do not run inline on the hub's callback.
        var built = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Whichever of the success or failure messages arrives first settles the task; TrySet
        // ignores any later one.
        hub.On<string>("didBuildProject", path => built.TrySetResult(path));
        hub.On<object>("didFailToBuildProject", error => built.TrySetException(new InvalidOperationException($"didFailToBuildProject {error}")));
        // The generic property type checks HTML escaping: IEnumerable<Order> must be written as
        // IEnumerable&lt;Order&gt;.
        var entity = new { name = "Customer", entitySetName = "Customers", properties = new[] { new { name = "Id", type = "int" }, new { name = "Orders", type = "IEnumerable<Order>" } } };

        var result = await server.PostJsonAsync("/generate", new { source = Path.Combine(Templates, "EntityPage"), dest = sample, overwrite = false, parameters = new { entity, title = "Customers" } });

        var page = Path.Combine(sample, "Components", "Pages", "Customers.razor");
        Assert.Equal(page, result["open"].GetValue<string>());
        Assert.Equal("@page \"/customers\"\n<PageTitle>Customers</PageTitle>\n\n<h1>Customers</h1>\n\n<ul>\n    <li>Id: int</li>\n    <li>Orders: IEnumerable&lt;Order&gt;</li>\n</ul>\n", File.ReadAllText(page));
        // The new link is appended after the existing Counter link, just before the closing nav
        // tag.
        Assert.Contains("    <a href=\"counter\">Counter</a>\n    <a href=\"customers\">Customers</a>\n</nav>", File.ReadAllText(Path.Combine(sample, "Components", "Layout", "MainLayout.razor")));
        // This generate call has no skipBuild, so it triggers a build; the hub must report the
        // project path within three minutes.
        Assert.Equal(Path.Combine(sample, "SampleApp.csproj"), await built.Task.WaitAsync(TimeSpan.FromMinutes(3)));

        var banner = Directory.CreateTempSubdirectory("radzen-tests").FullName;
        Directory.CreateDirectory(Path.Combine(banner, ".radzen"));
        // A component action with line, column and length all "0" inserts the partial at the very
        // start of the included page.
        File.WriteAllText(Path.Combine(banner, ".radzen", "template.json"), """{"parameters":{},"transformations":[{"actions":[{"type":"component","template":"Banner.partial.cshtml","include":["Components/Pages/Customers.razor"],"line":"0","column":"0","length":"0"}]}]}""");
        File.WriteAllText(Path.Combine(banner, "Banner.partial.cshtml"), "<b/>\n");
        // skipBuild avoids a second build.
        await server.PostJsonAsync("/generate", new { source = banner, dest = sample, skipBuild = true, parameters = new { } });
        Assert.StartsWith("<b/>\n@page \"/customers\"\n", File.ReadAllText(page));
    }

    [Fact]
    public async Task GenerateKeepsAnExistingFileWithoutOverwrite()
    {
        // A fresh folder per run, so the first generate always starts empty.
        var dest = Path.Combine(Path.GetTempPath(), "radzen-tests", Guid.NewGuid().ToString("N"));
        var request = new { source = Path.Combine(Templates, "FolderDeploy"), dest, overwrite = false, skipBuild = true, parameters = new { name = "Local" } };

        var first = await server.PostJsonAsync("/generate", request);
        var profile = first["open"].GetValue<string>();

        // The name parameter "Local" becomes the publish profile's file name.
        Assert.Equal(Path.Combine(dest, "Properties", "PublishProfiles", "Local.pubxml"), profile);
        Assert.Contains("<PublishDir>bin/publish/</PublishDir>", File.ReadAllText(profile));

        File.WriteAllText(profile, "kept");
        // With overwrite false, the second run writes nothing: no output names, and the edited
        // content stays.
        var second = await server.PostJsonAsync("/generate", request);

        Assert.Empty(second["outputFileNames"].AsArray());
        Assert.Equal("kept", File.ReadAllText(profile));
    }

    [Fact]
    public async Task GenerateNamesAMissingRequiredParameter()
    {
        // Leaving out entity gives 400 Bad Request, with a message that names the parameter
        // capitalized as Entity.
        var response = await server.PostAsync("/generate", new { source = Path.Combine(Templates, "EntityPage"), dest = Path.GetTempPath(), parameters = new { title = "Orders" } });

        Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        Assert.Contains("Missing value for required parameter Entity.", await response.Content.ReadAsStringAsync());
    }
}

public class TemplateEditTests
{
    [Fact]
    public void MarkupEditsFindTheirElementOnce()
    {
        var service = new TemplateService();
        var layout = "<div id=\"menu\"><nav>\n    <nav>\n        <a href=\"\">Home</a>\n    </nav>\n</nav></div>\n";

        // Both links are added inside the outer nav, after its inner nav.
        var navigation = service.AddToNavigation("MainLayout.razor", layout, new[] { "Orders", "Home" });

        Assert.Equal("<div id=\"menu\"><nav>\n    <nav>\n        <a href=\"\">Home</a>\n    </nav>\n    <a href=\"orders\">Orders</a>\n    <a href=\"home\">Home</a>\n</nav></div>\n", navigation);
        // Running again with a link that is already present returns equal text, so links are not
        // duplicated.
        Assert.Equal(navigation, service.AddToNavigation("MainLayout.razor", navigation, new[] { "Orders" }));
        // The "#menu" selector inserts the markup at the start of that element's content, on a new
        // indented line.
        Assert.StartsWith("<div id=\"menu\">\n    <b/><nav>", service.InsertMarkup("x", layout, "#menu", "<b/>"));
        // With no aside element, the same string instance comes back unchanged.
        Assert.Same(layout, service.AppendMarkup("x", layout, "aside", "<b/>"));

        var page = service.AddAuthorize("@page \"/a\"\n@page \"/b\"\n<h1>A</h1>");

        // The attribute goes after the last @page line.
        Assert.Equal("@page \"/a\"\n@page \"/b\"\n@attribute [Authorize]\n<h1>A</h1>", page);
        Assert.True(service.HasAuthorizeAttribute(page));
        Assert.Same(page, service.AddAuthorize(page));
        Assert.Equal("@using A\n@using B\n", service.InsertText("@using A", "@using B"));
        // InsertText adds a missing line after the text with a newline, and leaves a line that
        // already exists alone.
        Assert.Equal("@using A\n", service.InsertText("@using A\n", "@using A"));
    }

    [Fact]
    public void CodeEditsFollowTheirAnchors()
    {
        var program = "using Microsoft.AspNetCore.Builder;\nusing Microsoft.Extensions.DependencyInjection;\n\nvar builder = WebApplication.CreateBuilder(args);\nbuilder.Services.AddRazorComponents();\nbuilder.Services.AddScoped<object>();\nvar app = builder.Build();\napp.UseAntiforgery();\napp.MapStaticAssets();\napp.Run();\n";
        // References every trusted platform assembly of the test host, so the semantic model can
        // bind WebApplication and the service calls.
        var references = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")).Split(Path.PathSeparator).Select(path => MetadataReference.CreateFromFile(path));
        var compilation = CSharpCompilation.Create("App", new[] { CSharpSyntaxTree.ParseText(program, path: "Program.cs") }, references);
        var startup = compilation.FindStartup();
        var model = compilation.GetSemanticModel(startup);

        // Skips the two usings, the blank line and the builder line, drops the empty piece after
        // the final newline, and joins the rest with "|".
        string Lines(SyntaxTree tree) => string.Join("|", tree.ToString().Split('\n').Skip(4).SkipLast(1));

        // A new service registration goes after the last builder.Services call and before Build.
        Assert.Equal("builder.Services.AddRazorComponents();|builder.Services.AddScoped<object>();|builder.Services.AddScoped<string>();|var app = builder.Build();|app.UseAntiforgery();|app.MapStaticAssets();|app.Run();",
            Lines(startup.AddConfigure(model, "builder.Services.AddScoped<string>();", null)));
        // A call that differs only in spacing counts as already present, so the tree is returned
        // unchanged.
        Assert.Same(startup, startup.AddConfigure(model, "builder.Services.AddScoped< object >();", null));
        // Without an anchor, the Use call lands after UseAntiforgery and before MapStaticAssets.
        Assert.Contains("app.UseAntiforgery();|app.UseRouting();|app.MapStaticAssets();", Lines(startup.AddUse(model, "app.UseRouting();", null, null)));
        Assert.Contains("app.UseX();|app.MapStaticAssets();", Lines(startup.AddUse(model, "app.UseX();", "MapStaticAssets", null)));
        // Matching ignores whitespace inside the call, so the extra space still deletes the
        // registration.
        Assert.DoesNotContain("AddScoped", startup.DeleteCode("builder.Services.AddScoped<object>( );").ToString());
        Assert.EndsWith("app.MapStaticAssets();|var host = app;|host.Run();", Lines(startup.ReplaceCode("app.Run();", "var host = app;\nhost.Run();")));
        Assert.EndsWith("app.UseY();|app.Run();", Lines(startup.AddCode("app.UseY();", "app.Run();")));
        // An anchor that is not in the file returns the same tree.
        Assert.Same(startup, startup.AddCode("app.UseY();", "await host.RunAsync();"));
        // A new using lands after the existing ones, and adding it twice writes it once.
        Assert.StartsWith("using Microsoft.AspNetCore.Builder;\nusing Microsoft.Extensions.DependencyInjection;\nusing System.Text;\n\n", startup.AddImport("System.Text").AddImport("System.Text").ToString());
        // The edited tree keeps its file path.
        Assert.Equal("Program.cs", startup.AddImport("System.Text").FilePath);
    }
}
