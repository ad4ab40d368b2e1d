/*
 * Code-behind for the sample orders page. On initialization it loads orders from the injected
 * OrderService, sets Message before the call and on failure, rounds each total to two decimals,
 * and asks for a rerender. StatementsTests checks Load's statement shape and exact text.
 */
using Microsoft.AspNetCore.Components;
using SampleApp.Models;
using SampleApp.Services;

namespace SampleApp.Components.Pages;

public partial class OrdersPage
{
    [Inject]
    protected OrderService OrderService { get; set; }

    public string Title { get; set; } = "Orders";

    public string Message { get; set; }

    protected List<Order> Orders { get; set; } = new List<Order>();

    protected override async Task OnInitializedAsync()
    {
        await Load();
    }

    /// <summary>
    /// The test edits are inserted before this exact line, with its four-space indent; changing it
    /// breaks ServiceCallsAndOtherStatementsComeAsTheirClasses.
    /// </summary>
    protected async Task Load()
    {
        if (Orders.Count > 0)
        {
            Message = "Loaded";
        }
        else
        {
            Message = "Loading";
        }

        try
        {
            Orders = await OrderService.GetOrdersAsync();
        }
        catch (Exception ex)
        {
            Message = ex.Message;
        }

        foreach (var order in Orders)
        {
            order.Total = Math.Round(order.Total, 2);
        }

        StateHasChanged();
    }
}
