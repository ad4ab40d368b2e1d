/*
 * Holds fixed lists of theme name strings shared through static fields.
 */
namespace Radzen.Server
{
    public static class Constants
    {
        public static readonly string[] Themes = new string[] { "default", "dark", "material", "material-dark", "standard", "fluent", "software", "humanistic" };

        /// <summary>
        /// Both entries also appear in Themes above.
        /// </summary>
        public static readonly string[] PremiumThemes = new string[] { "material-dark", "fluent" };
    }
}
