using Microsoft.AspNetCore.SignalR;

namespace Radzen.Server
{
    /// <summary>
    /// Class ProjectHub.
    /// Implements the <see cref="Microsoft.AspNetCore.SignalR.Hub" />
    /// </summary>
    /// <seealso cref="Microsoft.AspNetCore.SignalR.Hub" />
    public class ProjectHub : Hub
    {
    }
}
