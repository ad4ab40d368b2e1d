namespace Radzen.Server
{
    /// <summary>
    /// The commands of the older command endpoint, answered from the opened solution.
    /// </summary>
    public partial class Analyzer
    {
        private readonly SolutionFacade facade;

        public Analyzer(SolutionFacade facade)
        {
            this.facade = facade;
        }

        // Filled by the older command endpoint issue (13).
        public void LoadProject(string projectPath) => throw new NotImplementedException();
        public Task<IDictionary<string, object>> AutoComplete(string fileName, string @namespace, string @class, string[] usings, string code, string filter) => throw new NotImplementedException();
        public Task<IDictionary<string, object>> Infer(string fileName, string @namespace, string @class, string[] usings, string resultType, string argsType, string expression) => throw new NotImplementedException();
        public Task<IDictionary<string, object>> GetMethods(string fileName, string @namespace, string @class) => throw new NotImplementedException();
        public Task<IDictionary<string, object>> GetSchemas() => throw new NotImplementedException();
    }
}
