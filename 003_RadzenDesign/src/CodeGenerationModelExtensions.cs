/*
 * Radzen services are injected only when the request's vendor list exists and contains
 * "Radzen.Blazor"; a null list gives false.
 */
using System.Linq;

namespace Radzen.Design
{
    public static class CodeGenerationModelExtensions
    {
        public static bool ShouldInjectRadzenServices(this EmptyPageModel request)
        {
            return request.Vendors?.Contains("Radzen.Blazor") == true;
        }
    }
}
