/*
 * Builds one flat list of validation findings from four sources, in a fixed order. The first is
 * service branches already recorded on controller actions and minimal endpoints. The second is
 * DataAnnotations validation attributes on model properties, resolved through the compilation. The
 * third is services registered against FluentValidation.IValidator<…>, and the fourth is syntax
 * walks of entry-point bodies for parameter null comparisons and ModelState.IsValid reads. Only
 * the body-level pass writes diagnostics: an exception while walking or recording one entry point
 * becomes a warning, and the loop moves on to the next entry point.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis.Level4;

public static class ValidationFlowAnalyzer
{
    public static List<ValidationFlowEntry> Analyze(
        AstPayload payload,
        IReadOnlyList<EntryPoint> entryPoints,
        Compilation entryCompilation,
        List<DiagnosticEntry> diagnostics)
    {
        var result = new List<ValidationFlowEntry>();

        // The call order fixes the order of entries in the result, so output is grouped by source
        // with guard clauses first.
        CollectGuardClauses(payload, result);

        CollectValidationAttributes(payload, entryCompilation, result);
        CollectFluentValidators(payload, result);
        CollectBodyLevelChecks(entryPoints, result, diagnostics);

        return result;
    }

    // ─── Guard clauses (already present in the AST) ─────────────────────────

    private static void CollectGuardClauses(AstPayload payload, List<ValidationFlowEntry> result)
    {
        foreach (var controller in payload.Controllers)
        {
            foreach (var action in controller.Actions)
            {
                // For example, action Create on Shop.OrdersController gets the owner
                // "Shop.OrdersController.Create".
                var owner = $"{controller.FullyQualifiedName}.{action.Name}";
                foreach (var branch in action.ServiceBranches)
                {
                    // Detail prefers the guarded invocation's expression, such as "guards result
                    // of _svc.Find(id)", and falls back to the raw condition text when the branch
                    // guards no call.
                    result.Add(new ValidationFlowEntry
                    {
                        Owner = owner,
                        Kind = "guard-clause",
                        Detail = branch.GuardedInvocation is not null
                            ? $"guards result of {branch.GuardedInvocation.Expression}"
                            : branch.ConditionText,
                        FilePath = action.FilePath,
                        LineNumber = branch.LineNumber,
                        Evidence = EvidenceInfo.ControlFlow("high")
                    });
                }
            }
        }

        foreach (var endpoint in payload.Endpoints)
        {
            // Endpoints have no type to own them, so the owner is verb plus route, such as "GET
            // /orders/{id}".
            var owner = $"{endpoint.HttpMethod} {endpoint.Route}";
            foreach (var branch in endpoint.ServiceBranches)
            {
                result.Add(new ValidationFlowEntry
                {
                    Owner = owner,
                    Kind = "guard-clause",
                    Detail = branch.GuardedInvocation is not null
                        ? $"guards result of {branch.GuardedInvocation.Expression}"
                        : branch.ConditionText,
                    FilePath = endpoint.FilePath,
                    LineNumber = branch.LineNumber,
                    Evidence = EvidenceInfo.ControlFlow("high")
                });
            }
        }
    }

    // ─── Validation attributes / FluentValidation validators ────────────────

    private static void CollectValidationAttributes(
        AstPayload payload, Compilation compilation, List<ValidationFlowEntry> result)
    {
        foreach (var model in payload.Models)
        {
            // A model without a fully qualified name cannot be looked up by metadata name, so it
            // is skipped.
            if (model.FullyQualifiedName is null) continue;

            // Metadata lookup expects the open type name with its arity, so "Ns.Page<T>" becomes
            // "Ns.Page`1".
            var symbol = compilation.GetTypeByMetadataName(ModelAnalyzer.ToMetadataName(model.FullyQualifiedName));
            // A name that is not found in the compilation yields null and the model contributes
            // nothing.
            if (symbol is null) continue;

            // GetMembers returns only members declared on this type, so attributes on inherited
            // properties are not reported here.
            foreach (var property in symbol.GetMembers().OfType<IPropertySymbol>())
            {
                foreach (var attr in property.GetAttributes())
                {
                    // AttributeClass is null when the attribute type cannot be resolved, and such
                    // attributes are skipped.
                    if (attr.AttributeClass is not { } attrClass) continue;
                    if (!AttributeHelpers.IsOrDerivesFrom(attrClass, "System.ComponentModel.DataAnnotations.ValidationAttribute"))
                        continue;

                    // One entry is added per attribute, and no line number is set. The detail uses
                    // the class name with its suffix, so [Required] on Email becomes "Email:
                    // [RequiredAttribute]".
                    result.Add(new ValidationFlowEntry
                    {
                        Owner = model.FullyQualifiedName,
                        Kind = "validation-attribute",
                        Detail = $"{property.Name}: [{attrClass.Name}]",
                        FilePath = model.FilePath,
                        Evidence = EvidenceInfo.Attribute("high")
                    });
                }
            }
        }
    }

    private static void CollectFluentValidators(AstPayload payload, List<ValidationFlowEntry> result)
    {
        foreach (var service in payload.Services)
        {
            if (service.InterfaceName is null) continue;
            // This is an ordinal prefix test on the interface's text, so only names spelled with
            // this exact namespace and casing match.
            if (!service.InterfaceName.StartsWith("FluentValidation.IValidator<", StringComparison.Ordinal))
                continue;

            result.Add(new ValidationFlowEntry
            {
                Owner = service.InterfaceName,
                Kind = "fluent-validator",
                Detail = string.Join(", ", service.Implementations),
                FilePath = service.FilePath,
                Evidence = EvidenceInfo.Symbol("high")
            });
        }
    }

    // ─── Body-level checks: parameter null checks and ModelState.IsValid ────

    private static void CollectBodyLevelChecks(
        IReadOnlyList<EntryPoint> entryPoints,
        List<ValidationFlowEntry> result,
        List<DiagnosticEntry> diagnostics)
    {
        foreach (var entry in entryPoints)
        {
            var body = SyntaxBodyHelper.ExtractBody(entry.Method);
            // When no body is extracted, the entry point contributes no entries.
            if (body is null) continue;

            // The file path comes from the first declaring syntax reference only.
            var filePath = entry.Method.DeclaringSyntaxReferences.First().SyntaxTree.FilePath;

            try
            {
                // A new walker is used per entry point, so matches are limited to this method's
                // own parameters.
                var walker = new NullCheckWalker(entry.Method.Parameters);
                walker.Visit(body);

                foreach (var (line, paramName) in walker.NullChecks)
                {
                    result.Add(new ValidationFlowEntry
                    {
                        Owner = entry.OwnerKey,
                        Kind = "null-check",
                        Detail = $"parameter '{paramName}' checked against null",
                        FilePath = filePath,
                        LineNumber = line,
                        Evidence = EvidenceInfo.Syntax("medium")
                    });
                }

                foreach (var line in walker.ModelStateChecks)
                {
                    result.Add(new ValidationFlowEntry
                    {
                        Owner = entry.OwnerKey,
                        Kind = "model-state-check",
                        Detail = "ModelState.IsValid",
                        FilePath = filePath,
                        LineNumber = line,
                        Evidence = EvidenceInfo.Syntax("medium")
                    });
                }
            }
            catch (Exception ex)
            {
                diagnostics.Add(new DiagnosticEntry
                {
                    Severity = "warning",
                    Message = $"Level 4 validation-flow analysis failed for '{entry.OwnerKey}': {ex.Message}"
                });
            }
        }
    }

    private sealed class NullCheckWalker(IEnumerable<IParameterSymbol> parameters) : CSharpSyntaxWalker
    {
        /// <summary>
        /// The set is case-sensitive, matching how C# compares identifiers.
        /// </summary>
        private readonly HashSet<string> _parameterNames =
            new(parameters.Select(p => p.Name), StringComparer.Ordinal);

        public List<(int Line, string ParameterName)> NullChecks { get; } = [];
        public List<int> ModelStateChecks { get; } = [];

        public override void VisitBinaryExpression(BinaryExpressionSyntax node)
        {
            // Only == and != are checked, and `x is null` is a pattern expression in Roslyn, so it
            // is not recorded here.
            if (node.IsKind(SyntaxKind.EqualsExpression) || node.IsKind(SyntaxKind.NotEqualsExpression))
            {
                // Trying both operand orders lets `null == order` and `order != null` both match.
                var matched = MatchNullComparison(node.Left, node.Right) ?? MatchNullComparison(node.Right, node.Left);
                if (matched is not null)
                {
                    // StartLinePosition is zero-based, so adding 1 gives editor-style line
                    // numbers.
                    NullChecks.Add((node.GetLocation().GetLineSpan().StartLinePosition.Line + 1, matched));
                }
            }

            // Visiting children keeps nested comparisons, so `a == null || b == null` records both
            // a and b.
            base.VisitBinaryExpression(node);
        }

        public override void VisitMemberAccessExpression(MemberAccessExpressionSyntax node)
        {
            // This is a purely syntactic match on the bare identifier, so
            // `this.ModelState.IsValid` does not match because its receiver is a member access.
            if (node.Name.Identifier.Text == "IsValid" &&
                node.Expression is IdentifierNameSyntax { Identifier.Text: "ModelState" })
            {
                ModelStateChecks.Add(node.GetLocation().GetLineSpan().StartLinePosition.Line + 1);
            }

            base.VisitMemberAccessExpression(node);
        }

        private string? MatchNullComparison(ExpressionSyntax possibleIdentifier, ExpressionSyntax possibleNull)
        {
            // One side must be the literal null, otherwise the comparison is not a null check.
            if (possibleNull is not LiteralExpressionSyntax literal || !literal.IsKind(SyntaxKind.NullLiteralExpression))
                return null;

            // Both `request` and `request.Body` map to request, but `request.Body.Id` does not
            // match because its receiver is itself a member access.
            var name = possibleIdentifier switch
            {
                IdentifierNameSyntax id => id.Identifier.Text,
                MemberAccessExpressionSyntax { Expression: IdentifierNameSyntax target } => target.Identifier.Text,
                _ => null
            };

            // Names that are not parameters, such as locals or fields, return null and are
            // ignored.
            return name is not null && _parameterNames.Contains(name) ? name : null;
        }
    }
}
