using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis;

/// <summary>
/// Walks a method body and captures control-flow signals: if/switch/ternary/try-catch/throw.
/// For each branch, resolves the resulting response and correlates with service invocations and
/// response-producing expressions found in the same branch subtree.
/// </summary>
public static class BranchAnalyzer
{
    const int MaxConditionTextLength = 200;

    public static MethodAnalysisResult Analyze(SyntaxNode body, SemanticModel semanticModel, ServiceClassificationMap classifications, IReadOnlyList<Compilation> allCompilations)
    {
        var result = new MethodAnalysisResult();
        var visited = new HashSet<IMethodSymbol>(SymbolEqualityComparer.Default);
        var classifiedContainingTypes = new HashSet<INamedTypeSymbol>(SymbolEqualityComparer.Default);

        var walker = new Walker(semanticModel, classifications, result, visited, classifiedContainingTypes, allCompilations, depth: 0);
        walker.Visit(body);
        return result;
    }

    /// <summary>
    /// Recursive CSharpSyntaxWalker. Invocations are captured as they are visited; when we
    /// hit an if-statement we look for a service invocation on the same line or just before
    /// it — if found, we correlate it with whatever the immediate return-statement emits.
    /// </summary>
    sealed class Walker : CSharpSyntaxWalker
    {
        const int MaxFollowDepth = 6;

        readonly SemanticModel _model;
        readonly ServiceClassificationMap _classifications;
        readonly MethodAnalysisResult _result;
        readonly HashSet<IMethodSymbol> _visitedMethods;
        readonly HashSet<INamedTypeSymbol> _classifiedContainingTypes;
        readonly IReadOnlyList<Compilation> _allCompilations;
        readonly int _depth;

        /// <summary>
        /// Invocations observed at the current walker's scope. When a BranchNode fires, it uses
        /// this list to correlate a service invocation with the response emitted inside the branch.
        /// </summary>
        readonly List<InvocationNode> _localInvocations = new();

        public Walker(SemanticModel model, ServiceClassificationMap classifications, MethodAnalysisResult result, HashSet<IMethodSymbol> visitedMethods, HashSet<INamedTypeSymbol> classifiedContainingTypes, IReadOnlyList<Compilation> allCompilations, int depth)
        {
            _model = model;
            _classifications = classifications;
            _result = result;
            _visitedMethods = visitedMethods;
            _classifiedContainingTypes = classifiedContainingTypes;
            _allCompilations = allCompilations;
            _depth = depth;
        }

        public override void VisitInvocationExpression(InvocationExpressionSyntax node)
        {
            TryRecordInvocation(node);
            TryRecordResponseFactory(node);
            // Response factories are checked for every invocation, before recursing, so nested
            // calls such as Ok(Map(x)) record the outer response first; FindResponseIn below uses
            // the same resolver but only for the branch's own summary.
            base.VisitInvocationExpression(node);
        }

        public override void VisitIfStatement(IfStatementSyntax node)
        {
            var line = LineOf(node);
            // A guard is an if with no else whose body is a lone return or throw, either bare or
            // as the only statement of a block. A block with a log call before the return is
            // treated as a plain "if".
            var isGuard = IsImmediateReturnOrThrow(node.Statement) && node.Else is null;

            var branch = new BranchNode
            {
                Kind = isGuard ? "guard-clause" : "if",
                LineNumber = line,
                ConditionText = SafeText(node.Condition),
                ResultingResponse = FindResponseIn(node.Statement),
            };
            _result.Branches.Add(branch);

            // The condition is visited first, so a service call inside it, such as
            // "if (!await _svc.ExistsAsync(id))", is recorded before the correlation below.
            Visit(node.Condition);

            // Correlate: if a service invocation sits on the if's line or just before it, tie it
            // to the response emitted by the immediate return inside this branch.
            var guardedService = FindPrecedingOrContainedServiceInvocation(node);
            if (isGuard && guardedService is not null)
            {
                _result.ServiceBranches.Add(new ServiceBranch
                {
                    Kind = "guard-clause",
                    LineNumber = line,
                    ConditionText = branch.ConditionText,
                    ResultingResponse = branch.ResultingResponse,
                    GuardedInvocation = guardedService,
                });
            }

            // Emit an explicit `else` marker so Gui can draw the alternate arrow from the
            // fork diamond. The else_clause's inner statement is traversed separately by
            // base.VisitIfStatement, which recurses through node.Else. That means every
            // response/service/exception inside the else body also lands in the regular
            // lists — the else marker is an additional branch signal, not a replacement.
            if (node.Else is { } elseClause)
            {
                var elseLine = LineOf(elseClause);
                _result.Branches.Add(new BranchNode
                {
                    Kind = "else",
                    LineNumber = elseLine,
                    ConditionText = null,
                    ResultingResponse = FindResponseIn(elseClause.Statement),
                });
            }

            // The branch entries are added before recursing, so an outer if precedes the branches
            // nested inside it in _result.Branches. The condition was visited above.
            Visit(node.Statement);
            Visit(node.Else);
        }

        public override void VisitSwitchSection(SwitchSectionSyntax node)
        {
            // A section that mixes "case X:" with "default:" marks every one of its labels as
            // switch-default, because the flag is computed once per section.
            var isDefault = node.Labels.Any(l => l is DefaultSwitchLabelSyntax);
            foreach (var label in node.Labels)
            {
                _result.Branches.Add(new BranchNode
                {
                    Kind = isDefault ? "switch-default" : "switch-case",
                    LineNumber = LineOf(label),
                    ConditionText = label switch
                    {
                        CaseSwitchLabelSyntax c => SafeText(c.Value),
                        CasePatternSwitchLabelSyntax p => SafeText(p.Pattern) + (p.WhenClause is not null ? " " + SafeText(p.WhenClause) : string.Empty),
                        _ => null,
                    },
                    ResultingResponse = node.Statements.Count > 0 ? FindResponseIn(node.Statements[0]) : null,
                });
            }
            base.VisitSwitchSection(node);
        }

        public override void VisitConditionalExpression(ConditionalExpressionSyntax node)
        {
            _result.Branches.Add(new BranchNode
            {
                Kind = "ternary",
                LineNumber = LineOf(node),
                ConditionText = SafeText(node.Condition),
                ResultingResponse = null,
            });
            base.VisitConditionalExpression(node);
        }

        public override void VisitTryStatement(TryStatementSyntax node)
        {
            _result.Branches.Add(new BranchNode
            {
                Kind = "try",
                LineNumber = LineOf(node),
                ConditionText = null,
            });

            foreach (var clause in node.Catches)
            {
                // A bare "catch" or "catch { }" has no declaration and is reported as
                // System.Exception. An unresolved type gives null here, which is stored as-is.
                var typeName = clause.Declaration is null
                    ? WellKnownSymbols.SystemException
                    : _model.GetTypeInfo(clause.Declaration.Type).Type?.ToDisplayString();

                _result.Branches.Add(new BranchNode
                {
                    Kind = "catch",
                    LineNumber = LineOf(clause),
                    ConditionText = typeName,
                    ResultingResponse = FindResponseIn(clause.Block),
                });

                _result.Exceptions.Add(new ExceptionNode
                {
                    Kind = "catch",
                    ExceptionType = typeName,
                    LineNumber = LineOf(clause),
                });
            }

            if (node.Finally is not null)
            {
                _result.Branches.Add(new BranchNode
                {
                    Kind = "finally",
                    LineNumber = LineOf(node.Finally),
                    ConditionText = null,
                });
            }

            base.VisitTryStatement(node);
        }

        public override void VisitThrowStatement(ThrowStatementSyntax node)
        {
            ITypeSymbol? typeSymbol = null;
            // Only "throw new T(...)" yields a type. A rethrow ("throw;") or "throw ex;" records a
            // throw with a null ExceptionType.
            if (node.Expression is ObjectCreationExpressionSyntax oc)
            {
                typeSymbol = _model.GetTypeInfo(oc).Type;
            }

            _result.Exceptions.Add(new ExceptionNode
            {
                Kind = "throw",
                ExceptionType = typeSymbol?.ToDisplayString(),
                LineNumber = LineOf(node),
            });
            base.VisitThrowStatement(node);
        }

        // ---------- Invocation capture --------------------------------------------------

        private void TryRecordInvocation(InvocationExpressionSyntax node)
        {
            var symbol = _model.GetSymbolInfo(node);
            // Unresolved calls (e.g. dynamic or code with binding errors) are skipped entirely and
            // never reach the invocation lists.
            if (symbol.Symbol is not IMethodSymbol method)
            {
                return;
            }
            var containingType = method.ContainingType;
            var expr = SafeText(node.Expression);
            var isAwaited = node.Parent is AwaitExpressionSyntax;
            var kind = _classifications.Classify(containingType);

            var invocation = new InvocationNode
            {
                Expression = expr,
                DeclaringType = containingType?.ToDisplayString(),
                MethodName = method.Name,
                TargetKind = kind,
                LineNumber = LineOf(node),
                IsAwaited = isAwaited,
            };
            _result.Invocations.Add(invocation);
            // _localInvocations belongs to this walker alone. A nested walker created for a
            // followed method records into the shared _result but not into the caller's local
            // list, so followed calls never feed guard correlation.
            _localInvocations.Add(invocation);

            // If the target is a source-level local method, follow it and merge results
            // (including its service invocations) into the caller's bucket so the branch
            // correlation logic can see them.
            TryFollowLocalDelegation(method);
        }

        private void TryFollowLocalDelegation(IMethodSymbol method)
        {
            // Depth counts followed hops from the entry method; with 6, a chain stops after six
            // nested walkers.
            if (_depth >= MaxFollowDepth)
            {
                return;
            }
            // _visitedMethods is shared across every walker for one Analyze call, so a method
            // followed once is never walked again, even if a second caller reaches it. This also
            // stops recursion.
            if (!_visitedMethods.Add(method))
            {
                return;
            }

            var syntaxRef = method.DeclaringSyntaxReferences.FirstOrDefault();
            if (syntaxRef is null)
            {
                return;
            }
            var tree = syntaxRef.SyntaxTree;
            // Only methods whose syntax is in the current compilation are followed; partial
            // methods and other declarations after the first syntax reference are ignored.
            if (!_model.Compilation.ContainsSyntaxTree(tree))
            {
                // Method lives outside the compilation currently being walked (e.g., in another
                // assembly). We handle that case upstream when asking for dependencies.
                return;
            }

            // Properties, constructors, lambdas and accessors fall to null and are not followed.
            var body = syntaxRef.GetSyntax() switch
            {
                MethodDeclarationSyntax m => (SyntaxNode?)m.Body ?? m.ExpressionBody,
                LocalFunctionStatementSyntax f => (SyntaxNode?)f.Body ?? f.ExpressionBody,
                _ => null,
            };
            if (body is null)
            {
                return;
            }

            // One-level transitive dep discovery: if the called method lives in a different
            // class/type than the one the walker was bootstrapped from, classify its
            // constructor-injected deps so Gui draws them as dashed '--' edges.
            var containingType = method.ContainingType;
            // Each containing type is classified at most once per Analyze call because the set is
            // shared. The entry method's own type is not pre-seeded, so the first followed call
            // into it triggers classification too.
            if (containingType is not null && _classifiedContainingTypes.Add(containingType))
            {
                var (_, services, repos, subClassifications) = ServiceAnalyzer.AnalyzeConstructorDependencies(containingType, _allCompilations);
                // Merging mutates the shared classification map, so invocations visited after this
                // point may classify differently than ones visited earlier in the same method.
                _classifications.MergeFrom(subClassifications);
                _result.DiscoveredServices.AddRange(services);
                _result.DiscoveredRepositories.AddRange(repos);
            }

            // A semantic model is built for the callee's tree, since the caller's model cannot
            // bind nodes from another tree.
            var calleeModel = _model.Compilation.GetSemanticModel(tree);
            var inner = new Walker(calleeModel, _classifications, _result, _visitedMethods, _classifiedContainingTypes, _allCompilations, _depth + 1);
            inner.Visit(body);
        }

        /// <summary>
        /// A service invocation on the same line as an <c>if</c> is correlated with the branch.
        /// If there is none (guard clause shaped <c>if (x == null)</c> preceded by a call),
        /// we look at invocations recorded shortly before it.
        /// </summary>
        private InvocationNode? FindPrecedingOrContainedServiceInvocation(IfStatementSyntax ifNode)
        {
            var ifLine = LineOf(ifNode);
            // First: any service invocation recorded on the same line as the IfStatement.
            var sameLine = _localInvocations
                .Where(i => i.TargetKind is "service" or "repository")
                .FirstOrDefault(i => i.LineNumber.HasValue && i.LineNumber.Value == ifLine);
            if (sameLine is not null)
            {
                return sameLine;
            }

            // Otherwise: the most recent service invocation preceding the branch by up to 3 lines
            // (the typical `var user = _service(); if (user == null) { return NotFound(); }` shape).
            return _localInvocations
                .Where(i => i.TargetKind is "service" or "repository")
                .Where(i => i.LineNumber.HasValue && i.LineNumber.Value < ifLine && (ifLine - i.LineNumber.Value) <= 3)
                .OrderByDescending(i => i.LineNumber)
                .FirstOrDefault();
        }

        private void TryRecordResponseFactory(InvocationExpressionSyntax node)
        {
            if (ResolveResponseFactory(node) is { } response)
            {
                _result.InferredResponses.Add(response);
            }
        }

        /// <summary>
        /// Walks the statement looking for a response-producing invocation (Ok/Created/NotFound/...).
        /// Because branch bodies often begin with a `return`, we take the first matching invocation.
        /// </summary>
        private ResponseTypeNode? FindResponseIn(SyntaxNode? node)
        {
            if (node is null)
            {
                return null;
            }
            // Descendants are enumerated in document order, so the outermost or earliest response
            // factory wins; e.g. for "return cond ? Ok(a) : NotFound();" the result is Ok.
            foreach (var inv in node.DescendantNodesAndSelf().OfType<InvocationExpressionSyntax>())
            {
                var response = ResolveResponseFactory(inv);
                if (response is not null)
                {
                    return response;
                }
            }
            return null;
        }

        private ResponseTypeNode? ResolveResponseFactory(InvocationExpressionSyntax node)
        {
            var symbol = _model.GetSymbolInfo(node);
            if (symbol.Symbol is not IMethodSymbol method)
            {
                return null;
            }

            var containing = method.ContainingType;
            if (containing is null)
            {
                return null;
            }

            // ControllerBase helpers (Ok/NotFound/...) and Microsoft.AspNetCore.Http.Results.*
            // / TypedResults.* both resolve here.
            // The helper must be declared on ControllerBase or Controller themselves, so a
            // controller's own methods, such as a private mapper, are not taken for responses.
            var isControllerBase = containing.ToDisplayString() is WellKnownSymbols.ControllerBase or WellKnownSymbols.Controller;
            var isMinimalResultsStatic = containing.ToDisplayString() is WellKnownSymbols.ResultsStaticClass or WellKnownSymbols.TypedResultsStaticClass;
            if (!isControllerBase && !isMinimalResultsStatic)
            {
                return null;
            }

            // A recognised controller or Results call whose name is not in the status table still
            // yields a response with status 0 and the method's return type, so unknown helpers are
            // recorded rather than dropped.
            if (!WellKnownSymbols.ControllerHelperMethodStatusCodes.TryGetValue(method.Name, out var statusCode))
            {
                return new ResponseTypeNode
                {
                    StatusCode = default,
                    Type = method.ReturnType.ToDisplayString(),
                    Source = "branch-inference",
                };
            }

            // StatusCode takes the status as a runtime argument; try to lift the constant.
            if (statusCode == -1)
            {
                var args = node.ArgumentList.Arguments;
                if (args.Count > 0)
                {
                    var constValue = _model.GetConstantValue(args[0].Expression);
                    if (constValue.HasValue && constValue.Value is int iv)
                    {
                        statusCode = iv;
                    }
                    else
                    {
                        return new ResponseTypeNode { StatusCode = default, Type = null, Source = "branch-inference" };
                    }
                }
            }

            // The payload is the value argument, the last one: Ok(dto), Created(uri, dto),
            // CreatedAtAction(name, values, dto). StatusCode(code) with the code alone has none.
            string? typeName = null;
            var argList = node.ArgumentList.Arguments;
            if (argList.Count > (method.Name == "StatusCode" ? 1 : 0))
            {
                typeName = _model.GetTypeInfo(argList[^1].Expression).Type?.ToDisplayString();
            }

            return new ResponseTypeNode
            {
                StatusCode = statusCode,
                Type = typeName,
                Source = "branch-inference",
            };
        }

        private static bool IsImmediateReturnOrThrow(StatementSyntax? statement)
        {
            // `return X;` or `throw new Y(...)` directly, or a block with exactly one such statement.
            if (statement is ReturnStatementSyntax || statement is ThrowStatementSyntax)
            {
                return true;
            }
            if (statement is BlockSyntax block && block.Statements.Count == 1
                && (block.Statements[0] is ReturnStatementSyntax || block.Statements[0] is ThrowStatementSyntax))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Roslyn lines are zero-based; +1 makes them match editor line numbers, which the 3-line
        /// window above relies on.
        /// </summary>
        private static int LineOf(SyntaxNode node) => node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;

        private static string SafeText(SyntaxNode? node)
        {
            if (node is null)
            {
                return string.Empty;
            }
            var text = node.ToString();
            // Truncated text is 200 characters plus "...", so the stored string can be up to 203
            // long.
            return text.Length > MaxConditionTextLength ? text[..MaxConditionTextLength] + "..." : text;
        }
    }
}
