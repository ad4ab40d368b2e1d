/*
 * Request that adds a framework name to the inherited open-application request.
 */
namespace Radzen.Server
{
    public class ChangeFrameworkRequest : OpenApplicationRequest
    {
        public string Framework { get; set; }
    }
}
