/*
 * Returns a method-like declaration's body: the block body when present, otherwise the arrow
 * expression clause, or a lambda's block or expression body.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;

namespace RoslynAstCli.Analysis.Level4;

public static class SyntaxBodyHelper
{
    public static SyntaxNode? ExtractBody(SyntaxNode declaration)
    {
        // Other node kinds, and declarations with neither body form such as abstract methods,
        // yield null.
        return declaration switch
        {
            MethodDeclarationSyntax m => (SyntaxNode?)m.Body ?? m.ExpressionBody,
            LocalFunctionStatementSyntax lf => (SyntaxNode?)lf.Body ?? lf.ExpressionBody,
            AccessorDeclarationSyntax a => (SyntaxNode?)a.Body ?? a.ExpressionBody,
            ConstructorDeclarationSyntax c => (SyntaxNode?)c.Body ?? c.ExpressionBody,
            ParenthesizedLambdaExpressionSyntax p => p.Body,
            SimpleLambdaExpressionSyntax s => s.Body,
            _ => null
        };
    }

    public static SyntaxNode? ExtractBody(IMethodSymbol method)
    {
        var reference = method.DeclaringSyntaxReferences.FirstOrDefault();
        // Only the first declaring reference is used; metadata-only methods give null.
        return reference is null ? null : ExtractBody(reference.GetSyntax());
    }
}
