/*
 * Request carrying a sequence of culture names for a localization lookup.
 */
using System.Collections.Generic;

namespace Radzen.Server
{
    public class GetLocalizationRequest : Request
    {
        public IEnumerable<string> Cultures { get; set; }
    }
}
