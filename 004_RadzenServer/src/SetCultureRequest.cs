/*
 * Request that carries one culture name as a string.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace Radzen.Server
{
    public class SetCultureRequest : Request
    {
        public string Culture { get; set; }
    }
}
