/*
 * Tests the server's asset, theme, image, culture, localization and theme-property endpoints
 * against one shared copy of the sample project. The copy is prepared on first use with an image
 * under wwwroot/img, a German resource file for Home, and localization registered in Program.cs.
 * Each test posts JSON through the server fixture and compares the serialized answer. Tests that
 * change shared files put them back afterwards. The culture test also listens on /componentHub,
 * decoding each render batch from base64 to UTF-8 text and reading until the expected word
 * appears.
 */
using System.Net;
using System.Text;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR.Client;
using Xunit;

namespace Radzen.Tests;

[Collection("Server")]
public class AssetsTests(ServerFixture server)
{
    // A copy of the sample that registers localization, with an image and a German resource file
    // of Home.
    static string sample;

    /// <summary>
    /// The static field makes the copy once for all tests of the class. The project is opened
    /// through the fixture on every call.
    /// </summary>
    async Task<string> SampleAsync()
    {
        if (sample == null)
        {
            sample = ServerFixture.CopySample();
            Directory.CreateDirectory(Path.Combine(sample, "wwwroot", "img"));
            File.WriteAllBytes(Path.Combine(sample, "wwwroot", "img", "logo.png"), [137, 80, 78, 71]);
            File.WriteAllText(Path.Combine(sample, "Components", "Pages", "Home.de.resx"), "<root><data name=\"Title\"><value>Hallo</value></data><data name=\"Text\"><value>Welt</value></data></root>");
            // Replaces each occurrence of "var app", so localization services are registered
            // before the app is built. The culture test injects IStringLocalizer and relies on
            // this.
            File.WriteAllText(Path.Combine(sample, "Program.cs"), File.ReadAllText(Path.Combine(sample, "Program.cs")).Replace("var app", "builder.Services.AddLocalization();\nvar app"));
        }

        await server.OpenOnceAsync(Path.Combine(sample, "SampleApp.csproj"));

        return sample;
    }

    [Fact]
    public async Task AssetsOfTheHostPage()
    {
        var sample = await SampleAsync();
        var assets = await server.PostJsonAsync("/assets", new { fileName = Path.Combine(sample, "SampleApp.csproj") });

        // The sample's host page has no RadzenTheme yet, so no theme is reported.
        Assert.Equal("""["app.css","SampleApp.styles.css"]""", assets["styleSheets"].ToJsonString());
        Assert.Equal("""["_framework/blazor.web.js"]""", assets["scripts"].ToJsonString());
        Assert.Null(assets["theme"]);
    }

    [Fact]
    public async Task SetThemeRenamesTheThemeOfEitherForm()
    {
        var sample = await SampleAsync();
        var app = Path.Combine(sample, "Components", "App.razor");
        var index = Path.Combine(sample, "wwwroot", "index.html");
        var source = File.ReadAllText(app);

        try
        {
            // A RadzenTheme component after HeadOutlet is the component form. /assets then reports
            // its name, App.razor as its location, and outdated false.
            File.WriteAllText(app, source.Replace("<HeadOutlet />", "<HeadOutlet /><RadzenTheme Theme=\"material\" />"));
            var theme = (await server.PostJsonAsync("/assets", new { fileName = app }))["theme"];
            Assert.Equal(("material", app, false), ((string)theme["name"], (string)theme["location"], (bool)theme["outdated"]));

            // The theme node from /assets is sent back unchanged, so /setTheme knows which file
            // and which form to edit.
            await server.PostTextAsync("/setTheme", new { fileName = app, theme, value = "material-dark" });
            Assert.Contains("<RadzenTheme Theme=\"material-dark\" />", File.ReadAllText(app));

            // Without App.razor the index.html of the given wwwroot hosts the app, with the link form.
            File.Delete(app);
            // The link form carries the theme name inside the stylesheet path,
            // material-dark-base.css, and is reported as outdated.
            File.WriteAllText(index, "<link href=\"_content/Radzen.Blazor/css/material-dark-base.css\" rel=\"stylesheet\"><link rel=\"icon\" href=\"icon.png\">");
            theme = (await server.PostJsonAsync("/assets", new { fileName = app, wwwRoot = Path.GetDirectoryName(index) }))["theme"];
            Assert.Equal(("material-dark", true), ((string)theme["name"], (bool)theme["outdated"]));

            await server.PostTextAsync("/setTheme", new { fileName = app, theme, value = "fluent" });
            // In the link form the new name replaces the old one inside the path.
            Assert.Contains("css/fluent-base.css", File.ReadAllText(index));
        }
        finally
        {
            // Restores App.razor and removes index.html, so later tests see the sample as it was
            // prepared.
            File.WriteAllText(app, source);
            File.Delete(index);
        }
    }

    [Fact]
    public async Task ImagesOfWwwroot()
    {
        var sample = await SampleAsync();
        var images = await server.PostJsonAsync("/images", new { });

        // Serialize writes the path as a JSON string with its escapes, so the comparison holds
        // whatever characters the temporary path contains.
        Assert.Equal($$"""[{"url":"img/logo.png","fileName":{{System.Text.Json.JsonSerializer.Serialize(Path.Combine(sample, "wwwroot", "img", "logo.png"))}}}]""", images.ToJsonString());
    }

    [Fact]
    public async Task CulturesAndLocalizationOfAPage()
    {
        var sample = await SampleAsync();
        var home = Path.Combine(sample, "Components", "Pages", "Home.razor");

        // Cultures come from Home.<culture>.resx files beside the page; only the German one
        // exists.
        Assert.Equal("""["de"]""", (await server.PostJsonAsync("/cultures", new { fileName = home })).ToJsonString());
        // A requested culture without a resource file answers an empty object, as fr does here.
        Assert.Equal("""{"de":{"Title":"Hallo","Text":"Welt"},"fr":{}}""", (await server.PostJsonAsync("/localization", new { fileName = home, cultures = new[] { "de", "fr" } })).ToJsonString());
    }

    [Fact]
    public async Task APageRendersInTheSetCulture()
    {
        var home = Path.Combine(await SampleAsync(), "Components", "Pages", "Home.razor");
        var counter = Path.Combine(Path.GetDirectoryName(home), "Counter");
        await using var hub = await server.ConnectAsync("/componentHub");
        var batches = Channel.CreateUnbounded<string>();
        // The first argument of each batch is ignored. The decoded text goes into an unbounded
        // channel, so no batch is lost while the test posts.
        hub.On<int, string>("renderBatch", (_, batch) => batches.Writer.TryWrite(Encoding.UTF8.GetString(Convert.FromBase64String(batch))));
        await hub.InvokeAsync("Render", home);
        // One timeout covers every wait below. When it expires, ReadAsync throws and fails the
        // test instead of hanging. Each loop discards batches until one holds the expected text.
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(1));

        try
        {
            await server.PostTextAsync("/setCulture", new { fileName = home, culture = "de" });
            // The rendered source reads Title through IStringLocalizer<Home>, so "Hallo" shows up
            // only once culture de applies.
            await server.PostTextAsync("/render", new { fileName = home, source = "@inject Microsoft.Extensions.Localization.IStringLocalizer<Home> L\n<h1>@L[\"Title\"]</h1>", layout = false });

            while (!(await batches.Reader.ReadAsync(timeout.Token)).Contains("Hallo")) { }

            // A type of the project, localized again after the culture changes, reads that culture's file.
            File.WriteAllText(counter + ".de.resx", "<root><data name=\"Title\"><value>Zaehler</value></data></root>");
            File.WriteAllText(counter + ".fr.resx", "<root><data name=\"Title\"><value>Compteur</value></data></root>");

            // Each culture is set and rendered in turn, and each must produce its own title from
            // Counter's files written above.
            foreach (var (culture, title) in new[] { ("de", "Zaehler"), ("fr", "Compteur") })
            {
                await server.PostTextAsync("/setCulture", new { fileName = home, culture });
                await server.PostTextAsync("/render", new { fileName = home, source = "@inject Microsoft.Extensions.Localization.IStringLocalizer<SampleApp.Components.Pages.Counter> C\n<h1>@C[\"Title\"]</h1>", layout = false });

                while (!(await batches.Reader.ReadAsync(timeout.Token)).Contains(title)) { }
            }
        }
        finally
        {
            // An empty culture clears the setting, and the Counter files are deleted so the other
            // tests find only Home's resources.
            await server.PostTextAsync("/setCulture", new { fileName = home, culture = "" });
            File.Delete(counter + ".de.resx");
            File.Delete(counter + ".fr.resx");
        }
    }

    [Fact]
    public async Task SaveLocalizationChangesAndAddsValues()
    {
        var sample = await SampleAsync();
        var counter = Path.Combine(sample, "Components", "Pages", "Counter.razor");
        // Kept is a key the save below does not mention.
        File.WriteAllText(Path.ChangeExtension(counter, "de.resx"), "<root><data name=\"Title\"><value>Zaehler</value></data><data name=\"Kept\"><value>bleibt</value></data></root>");

        await server.PostTextAsync("/saveLocalization", new { fileName = counter, values = new Dictionary<string, Dictionary<string, string>> { ["de"] = new() { ["Title"] = "Zaehlwerk", ["Click"] = "Klick" }, ["fr"] = new() { ["Title"] = "Compteur" } } });

        // Changed values replace old ones, and unmentioned keys stay in place. New keys follow
        // them, and a culture without a file (fr) gets one.
        Assert.Equal("""{"de":{"Title":"Zaehlwerk","Kept":"bleibt","Click":"Klick"},"fr":{"Title":"Compteur"}}""", (await server.PostJsonAsync("/localization", new { fileName = counter, cultures = new[] { "de", "fr" } })).ToJsonString());
        File.Delete(Path.ChangeExtension(counter, "de.resx"));
        File.Delete(Path.ChangeExtension(counter, "fr.resx"));
    }

    [Fact]
    public async Task ThemePropertiesOfAStyleSheet()
    {
        // A new file under the temp folder, so no sample file is touched.
        var css = Path.Combine(Path.GetTempPath(), "radzen-tests", Guid.NewGuid().ToString("N") + ".css");
        Directory.CreateDirectory(Path.GetDirectoryName(css));
        File.WriteAllText(css, "h1 { color: red; }\n");

        await server.PostTextAsync("/setThemeProperty", new { fileName = css, properties = new Dictionary<string, string> { ["--rz-primary"] = "#ff0000", ["--my-var"] = "1px" } });
        // The second call overwrites --rz-primary and adds --rz-base. --my-var is set but never
        // reported, since only the --rz- properties come back.
        await server.PostTextAsync("/setThemeProperty", new { fileName = css, properties = new Dictionary<string, string> { ["--rz-primary"] = "#00ff00", ["--rz-base"] = "#fff" } });
        Assert.Equal("""{"--rz-primary":"#00ff00","--rz-base":"#fff"}""", (await server.PostJsonAsync("/getThemeProperties", new { fileName = css })).ToJsonString());

        await server.PostTextAsync("/removeThemeProperty", new { fileName = css, name = "--rz-base" });
        Assert.Equal("""{"--rz-primary":"#00ff00"}""", (await server.PostJsonAsync("/getThemeProperties", new { fileName = css })).ToJsonString());

        await server.PostTextAsync("/resetTheme", new { fileName = css });
        // Reset drops the --rz- properties and leaves --my-var in a :root block after the original
        // rule. Line endings are normalized before comparing.
        Assert.Equal("h1 { color: red; }\n\n:root {\n    --my-var: 1px;\n}", File.ReadAllText(css).ReplaceLineEndings("\n"));
        // A file that does not exist answers BadRequest.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.PostAsync("/getThemeProperties", new { fileName = css + ".missing" })).StatusCode);
    }
}
