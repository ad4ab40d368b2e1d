/*
 * Turns a collection of Razor intermediate nodes back into Razor-like markup text. One walker
 * appends to a shared StringBuilder as it descends. C# expressions get an `@` before their tokens,
 * and attribute values get their prefix. The bind formatting call is stripped from the token
 * stream.
 */
using Microsoft.AspNetCore.Razor.Language;
using Microsoft.AspNetCore.Razor.Language.Extensions;
using Microsoft.AspNetCore.Razor.Language.Intermediate;
using System;
using System.Linq;
using System.Text;

namespace Radzen.Server
{
    public class TokenVisitor : IntermediateNodeWalker
    {
        private readonly StringBuilder builder;

        public override void VisitCSharpExpressionAttributeValue(CSharpExpressionAttributeValueIntermediateNode node)
        {
            // The prefix, such as the space and quote before the value, is written before the `@`
            // so the expression sits inside the attribute.
            builder.Append(node.Prefix);
            builder.Append('@');
            foreach (var child in node.Children)
            {
                child.Accept(this);
            }
        }

        public override void VisitCSharpExpression(CSharpExpressionIntermediateNode node)
        {
            builder.Append('@');
            foreach (var child in node.Children)
            {
                child.Accept(this);
            }
        }

        public override void VisitHtmlAttributeValue(HtmlAttributeValueIntermediateNode node)
        {
            builder.Append(node.Prefix);
            foreach (var child in node.Children)
            {
                child.Accept(this);
            }
        }

        public override void VisitToken(IntermediateToken node) 
        {
            // The formatting call and every token that is exactly `)` are skipped, so bound values
            // come out as the bare expression.
            if (node.Content == "Microsoft.AspNetCore.Components.BindConverter.FormatValue(" || node.Content == ")")
            {
                return;
            }
            // C# tokens starting with a dollar sign are wrapped in parentheses so an interpolated
            // string stays one expression after the at sign.
            if (node.IsCSharp && node.Content.StartsWith("$"))
            {
                builder.Append('(');
                builder.Append(node.Content);
                builder.Append(')');
                return;
            }
            builder.Append(node.Content);
        }

        public TokenVisitor(StringBuilder builder)
        {
            this.builder = builder;
        }

        /// <summary>
        /// All nodes share one builder, so their outputs are joined with no separator.
        /// </summary>
        public static string Serialize(IntermediateNodeCollection nodes)
        {
            var builder = new StringBuilder();
            var visitor = new TokenVisitor(builder);
            foreach (var node in nodes)
            {
                node.Accept(visitor);
            }

            return builder.ToString();
        }
    }
}
