/*
 * Finds MediatR message traffic in the analysed code and emits one entry per dispatch site and per
 * handler class. Analyze walks each reachable method's body, attributes its Send or Publish calls
 * to an owner and records the message type and resolved target. Dispatches are kept only when the
 * receiver's type matches one of the MediatR sender, mediator or publisher symbols. After every
 * method has been scanned, CollectHandlerDeclarations appends entries for the concrete handler
 * classes, so dispatch entries always come before handler entries in the result.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using RoslynAstCli.Analysis.Level4;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis.Level5;

public static class EventFlowAnalyzer
{
    public static List<EventFlowEntry> Analyze(
        IReadOnlyDictionary<string, IMethodSymbol> reachableMethods,
        Dictionary<string, List<string>> entryIdsByOwner,
        SymbolIndex index,
        List<DiagnosticEntry> diagnostics)
    {
        var result = new List<EventFlowEntry>();
        // Method id to owner lookup; a method with no listed owner falls back to its containing
        // type's display name.
        var ownerMap = DatabaseFlowAnalyzer.InvertOwnerMap(entryIdsByOwner);

        foreach (var (methodId, method) in reachableMethods)
        {
            var body = SyntaxBodyHelper.ExtractBody(method);
            // Methods with no extractable body or no owning compilation produce no entries and no
            // diagnostic.
            if (body is null) continue;

            var compilation = index.FindCompilationContaining(method);
            if (compilation is null) continue;

            try
            {
                // The semantic model comes from the first declaring syntax tree, which holds the
                // extracted body for any method declared in one file.
                var semanticModel = compilation.GetSemanticModel(method.DeclaringSyntaxReferences.First().SyntaxTree);

                var ownerId = ownerMap.TryGetValue(methodId, out var owner) ? owner : method.ContainingType?.ToDisplayString();

                foreach (var invocation in body.DescendantNodes().OfType<InvocationExpressionSyntax>())
                {
                    // The name check runs first because it is cheap, so the semantic lookup below
                    // only runs for calls spelled Send or Publish.
                    if (invocation.Expression is not MemberAccessExpressionSyntax { Name.Identifier.Text: "Send" or "Publish" } memberAccess)
                        continue;

                    var receiverType = semanticModel.GetTypeInfo(memberAccess.Expression).Type;

                    // A receiver counts when its type is, derives from or implements any of the
                    // three MediatR symbols, so calls through concrete mediator classes match as
                    // well as calls through the interfaces.
                    var isMediatR =
                        AttributeHelpers.IsOrDerivesFrom(receiverType, WellKnownSymbols.MediatRSender) ||
                        AttributeHelpers.IsOrDerivesFrom(receiverType, WellKnownSymbols.MediatRMediator) ||
                        AttributeHelpers.IsOrDerivesFrom(receiverType, WellKnownSymbols.MediatRPublisher) ||
                        AttributeHelpers.ImplementsInterface(receiverType, WellKnownSymbols.MediatRSender) ||
                        AttributeHelpers.ImplementsInterface(receiverType, WellKnownSymbols.MediatRMediator) ||
                        AttributeHelpers.ImplementsInterface(receiverType, WellKnownSymbols.MediatRPublisher);

                    if (!isMediatR)
                        continue;

                    var kind = memberAccess.Name.Identifier.Text == "Publish" ? "publish" : "send";
                    // The message type is the static type of the first argument, so a variable
                    // typed as a base or interface records that type and not the runtime message;
                    // a call with no arguments records null.
                    var requestArg = invocation.ArgumentList.Arguments.Count > 0
                        ? semanticModel.GetTypeInfo(invocation.ArgumentList.Arguments[0].Expression).Type?.ToDisplayString()
                        : null;

                    var symbolInfo = semanticModel.GetSymbolInfo(invocation);
                    result.Add(new EventFlowEntry
                    {
                        Owner = ownerId,
                        Kind = kind,
                        MessageType = requestArg,
                        TargetSymbol = (symbolInfo.Symbol as IMethodSymbol)?.ToDisplayString(),
                        FilePath = invocation.SyntaxTree.FilePath,
                        LineNumber = invocation.GetLocation().GetLineSpan().StartLinePosition.Line + 1,
                        Evidence = EvidenceInfo.Symbol("high"),
                    });
                }
            }
            catch (Exception ex)
            {
                // A failure affects only this method: entries already added for it are kept and
                // the loop moves on to the next method.
                diagnostics.Add(new DiagnosticEntry
                {
                    Severity = "warning",
                    Message = $"Level 5 event-flow analysis failed for '{methodId}': {ex.Message}",
                });
            }
        }

        CollectHandlerDeclarations(index, result);
        return result;
    }

    private static void CollectHandlerDeclarations(SymbolIndex index, List<EventFlowEntry> result)
    {
        foreach (var type in index.AllTypes)
        {
            if (type.TypeKind != TypeKind.Class || type.IsAbstract)
                continue;

            // Matching uses the generic definition's metadata name together with the MediatR
            // namespace, so closed handler types such as IRequestHandler<CreateOrder, int> are
            // recognised, and same-named interfaces from other namespaces are ignored.
            var implementsMediatR = type.AllInterfaces.Any(i =>
                (i.OriginalDefinition.MetadataName == "IRequestHandler`2" ||
                 i.OriginalDefinition.MetadataName == "IRequestHandler`1") &&
                i.OriginalDefinition.ContainingNamespace?.ToDisplayString() == "MediatR");

            var implementsNotificationHandler = type.AllInterfaces.Any(i =>
                i.OriginalDefinition.MetadataName == "INotificationHandler`1" &&
                i.OriginalDefinition.ContainingNamespace?.ToDisplayString() == "MediatR");

            if (!implementsMediatR && !implementsNotificationHandler) continue;

            result.Add(new EventFlowEntry
            {
                Owner = type.ToDisplayString(),
                Kind = "handler-declaration",
                MessageType = type.AllInterfaces
                    .FirstOrDefault(i => i.ContainingNamespace?.ToDisplayString() == "MediatR" && i.TypeArguments.Length > 0)
                    ?.TypeArguments[0].ToDisplayString(),
                TargetSymbol = type.ToDisplayString(),
                FilePath = type.DeclaringSyntaxReferences.FirstOrDefault()?.SyntaxTree.FilePath,
                LineNumber = type.DeclaringSyntaxReferences.FirstOrDefault()?.GetSyntax().GetLocation().GetLineSpan().StartLinePosition.Line + 1,
                Evidence = EvidenceInfo.Symbol("high"),
            });
        }
    }
}
