/*
 * Exercises small helpers in isolation: spreadsheet axis dependencies, char-based string search
 * with a comparison rule, template naming helpers and the project watcher's recovery after a
 * failing handler. StartTests uses the shared server process to check that /createDirectory
 * refuses a folder that already exists.
 */
using System.Globalization;
using System.Net;
using Radzen.Design;
using Radzen.Documents.Spreadsheet;
using Xunit;

namespace Radzen.Tests;

public class FoundationTests
{
    [Fact]
    public void AxisDependencyCoversItsColumnsOrRowsInclusively()
    {
        // Both dependencies span index 2 to 4. The assertions below treat the first CellRef
        // argument as the row and the second as the column.
        var columns = new AxisDependency(new Worksheet(), RangeKind.Columns, 2, 4, new Cell());
        var rows = new AxisDependency(new Worksheet(), RangeKind.Rows, 2, 4, new Cell());

        // The row does not matter for a column dependency, so row 100 still counts. Both end
        // columns are inside the span.
        Assert.True(columns.Contains(new CellRef(100, 2)));
        Assert.True(columns.Contains(new CellRef(0, 4)));
        // Column 5 is just past the span.
        Assert.False(columns.Contains(new CellRef(3, 5)));
        Assert.True(rows.Contains(new CellRef(3, 100)));
        Assert.False(rows.Contains(new CellRef(1, 3)));
    }

    [Fact]
    public void StringComparisonExtensionsKeepTheComparisonRule()
    {
        Assert.True("Abc".StartsWith('a', StringComparison.OrdinalIgnoreCase));
        Assert.False("Abc".StartsWith('a', StringComparison.Ordinal));
        Assert.True("abC".EndsWith('c', StringComparison.CurrentCultureIgnoreCase));
        // The search starts at index 1. Case is ignored, so 'c' at index 2 matches the search for
        // 'C'.
        Assert.Equal(2, "abcabc".IndexOf('C', 1, StringComparison.OrdinalIgnoreCase));
        // Only indexes 1 to 3 ("bca") are searched, and the ordinal comparison finds no upper-case
        // 'C'.
        Assert.Equal(-1, "abcabc".IndexOf('C', 1, 3, StringComparison.Ordinal));
        Assert.Equal(5, "abcabc".LastIndexOf('c', StringComparison.InvariantCulture));
    }

    [Fact]
    public void TemplateNameHelpers()
    {
        Assert.Equal("RadzenDataGrid<Ns.TItem>", Template.Class("Radzen.Blazor.RadzenDataGrid<Ns.TItem>"));
        Assert.Equal("OrderDetails", Template.Type("order details"));
        // The extension and static forms are checked together. The joined text must read exactly
        // OrderIdAndLineNo.
        Assert.Equal("OrderIdAndLineNo", "order_id".PascalCase() + "And" + Template.PascalCase("lineNo", true, false));
        Assert.Equal("orderID", Template.CamelCase("OrderID"));
        // The result may start with leading '2's, but what follows them must be exactly "orders".
        Assert.Equal("orders", Template.CamelCase("2Orders").TrimStart('2'));
        Assert.Equal("@class", Template.Variable("class"));
        Assert.Equal("_1st_place", Template.ToCandidateIdentifier("1st place"));
        // One level is four spaces. The empty middle line stays empty rather than becoming four
        // spaces.
        Assert.Equal("    a\n\n    b", Template.Indent("a\n\nb", 1));
        Assert.Equal("Order", Template.ExtractClrType("ICollection<App.Models.Order>"));
        Assert.Equal("DboGetOrders", Template.TrimAll("Dbo Get-Orders"));
    }

    [Fact]
    public async Task ProjectWatcherSendsTheNextBatchAfterAHandlerThrows()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        using var watcher = new Radzen.Server.ProjectWatcher(folder);
        // Continuations run asynchronously, so completing this source inside the handler does not
        // resume the test on the watcher's thread before the handler throws.
        var thrown = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var heard = new TaskCompletionSource();
        watcher.Changed += (_, changes) =>
        {
            // Only the first batch throws. TrySetResult returns false on every later call, so
            // those batches reach the check below.
            if (thrown.TrySetResult()) throw new IOException("handler failed");
            // A later batch may still carry a.cs changes, so any change ending in b.cs is enough.
            if (changes.Any(change => change.FullPath.EndsWith("b.cs"))) heard.TrySetResult();
        };

        File.WriteAllText(Path.Combine(folder, "a.cs"), "");
        // b.cs is written only after the throw, so its change arrives in a batch after the failing
        // one.
        await thrown.Task.WaitAsync(TimeSpan.FromSeconds(30));
        File.WriteAllText(Path.Combine(folder, "b.cs"), "");

        await heard.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }
}

/// <summary>
/// Shares the single server process that ServerFixture starts for the whole collection.
/// </summary>
[Collection("Server")]
public class StartTests(ServerFixture server)
{
    [Fact]
    public async Task CreateDirectoryAnswersOkThenBadRequest()
    {
        // A fresh Guid folder makes the first request create a new directory. The second request
        // then finds it already present.
        var path = Path.Combine(Path.GetTempPath(), "radzen-tests", Guid.NewGuid().ToString("N"));

        Assert.Equal(HttpStatusCode.OK, (await server.PostAsync("/createDirectory", new { fileName = path })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await server.PostAsync("/createDirectory", new { fileName = path })).StatusCode);
    }
}
