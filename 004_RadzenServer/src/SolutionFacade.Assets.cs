using Microsoft.CodeAnalysis;
using Radzen.Design;

namespace Radzen.Server;

public partial class SolutionFacade
{
    // Filled by the theme, assets and localization issue (12).
    public AssetsResult GetAssets(string fileName, string wwwRoot) => throw new NotImplementedException();
    public IEnumerable<Image> GetImages() => throw new NotImplementedException();
    public Task<IEnumerable<string>> GetCultures(string fileName) => throw new NotImplementedException();
    public Task SetCultureAsync(string fileName, string culture) => throw new NotImplementedException();
    public object GetLocalization(GetLocalizationRequest request) => throw new NotImplementedException();
    public Task SaveLocalization(LocalizationRequest request) => throw new NotImplementedException();
    public Task SetTheme(string fileName, Theme theme, string value) => throw new NotImplementedException();
    public Task ResetTheme(string fileName) => throw new NotImplementedException();
    public Task RemoveThemeProperty(string fileName, string name) => throw new NotImplementedException();
    public Task SetThemeProperty(string fileName, IDictionary<string, string> properties) => throw new NotImplementedException();
    public Task<IDictionary<string, string>> GetThemeProperties(string fileName) => throw new NotImplementedException();
}
