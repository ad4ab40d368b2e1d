namespace SampleApp.Components.Pages;

public partial class OrdersPage
{
}
