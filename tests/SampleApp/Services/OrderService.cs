/*
 * Returns a fixed list of two orders as an already completed task, so the page loads without a
 * data store.
 */
using SampleApp.Models;

namespace SampleApp.Services;

public class OrderService
{
    public Task<List<Order>> GetOrdersAsync()
    {
        return Task.FromResult(new List<Order>
        {
            new Order { Id = 1, Customer = "Alfreds", Total = 120 },
            new Order { Id = 2, Customer = "Bottom-Dollar", Total = 80 }
        });
    }
}
