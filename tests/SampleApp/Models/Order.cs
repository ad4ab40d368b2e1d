/*
 * Plain order data that OrderService returns and OrdersPage rounds.
 */
namespace SampleApp.Models;

public class Order
{
    public int Id { get; set; }

    public string Customer { get; set; }

    public decimal Total { get; set; }
}
