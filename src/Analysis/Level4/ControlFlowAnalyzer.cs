using Microsoft.CodeAnalysis;
using RoslynAstCli.Model;
using CodeSyntax = Microsoft.CodeAnalysis.CSharp.Syntax;

namespace RoslynAstCli.Analysis.Level4;

/// <summary>
/// Level 4 control-flow detector. For each entry point's method body,
/// emits best-effort <c>loops[]</c> (every <c>for</c>, <c>foreach</c>,
/// <c>while</c>, <c>do-while</c> statement in the body) and
/// <c>switchExpressions[]</c> entries (every C# 8+ switch expression),
/// plus an <c>earlyReturnCount</c> that counts <c>return</c>/<c>throw</c>
/// statements with block depth &gt; 1 as a cheap "this method bails out
/// inside a branch" signal.
///
/// These are syntax-only walks — no SemanticModel needed. Bodies that
/// the body-extraction helper can't return are skipped silently since
/// this is best-effort analysis.
/// </summary>
public static class ControlFlowAnalyzer
{
    /// <summary>
    /// Condition text longer than 200 characters is cut to 200 and gets "..." appended, giving 203
    /// characters.
    /// </summary>
    private const int MaxConditionTextLength = 200;

    /// <summary>
    /// Runs the Level 4 control-flow walk over the supplied entry points.
    /// </summary>
    public static List<MethodControlFlow> Analyze(IReadOnlyList<EntryPoint> entryPoints, List<DiagnosticEntry> diagnostics)
    {
        var all = new List<MethodControlFlow>();
        foreach (var entry in entryPoints)
        {
            // Only entry-point bodies are scanned, not the methods the call graph reached from
            // them.
            var body = SyntaxBodyHelper.ExtractBody(entry.Method);
            if (body is null)
            {
                continue;
            }
            try
            {
                var walker = new Walker();
                walker.Visit(body);
                // Entries with no loops, no switch expressions and no early exits produce no row,
                // so absence from the output means nothing was found, not that analysis failed.
                if (walker.Loops.Count == 0 && walker.SwitchExpressions.Count == 0 && walker.EarlyReturnCount == 0)
                {
                    continue;
                }

                all.Add(new MethodControlFlow
                {
                    Owner = entry.OwnerKey,
                    Loops = walker.Loops,
                    SwitchExpressions = walker.SwitchExpressions,
                    EarlyReturnCount = walker.EarlyReturnCount,
                });
            }
            catch (Exception ex)
            {
                diagnostics.Add(new DiagnosticEntry
                {
                    Severity = "warning",
                    Message = $"Level 4 control-flow analysis failed for '{entry.OwnerKey}': {ex.Message}",
                });
            }
        }

        return all;
    }

    /// <summary>
    /// CSharpSyntaxWalker that collects loops, switch expressions, and
    /// early-return counts for a single method body. Block depth is
    /// tracked so that a <c>return</c> or <c>throw</c> nested deeper
    /// than the body's own block counts as an early exit.
    /// </summary>
    private sealed class Walker : Microsoft.CodeAnalysis.CSharp.CSharpSyntaxWalker
    {
        public List<LoopNode> Loops { get; } = [];
        public List<SwitchExpressionNode> SwitchExpressions { get; } = [];
        public int EarlyReturnCount { get; private set; }

        private int _blockDepth;

        public override void VisitBlock(CodeSyntax.BlockSyntax node)
        {
            // Only block statements raise the depth; an unbraced `if (x) return;` inside the body
            // stays at depth 1 and is not counted as early.
            _blockDepth++;
            base.VisitBlock(node);
            _blockDepth--;
        }

        /// <summary>
        /// Lambdas and local functions with block bodies inside the method also raise the depth, so
        /// their ordinary returns count as early exits of the outer method.
        /// </summary>
        public override void VisitReturnStatement(CodeSyntax.ReturnStatementSyntax node)
        {
            // First block is the method body itself (depth 1) — a
            // `return` or `throw` deeper than that is an early-exit.
            if (_blockDepth > 1) EarlyReturnCount++;
            base.VisitReturnStatement(node);
        }

        public override void VisitThrowStatement(CodeSyntax.ThrowStatementSyntax node)
        {
            // Throw expressions such as `x ?? throw ...` are not throw statements and are never
            // counted.
            if (_blockDepth > 1) EarlyReturnCount++;
            base.VisitThrowStatement(node);
        }

        public override void VisitForStatement(CodeSyntax.ForStatementSyntax node)
        {
            Loops.Add(new LoopNode
            {
                Kind = "for",
                LineNumber = LineOf(node),
                ConditionText = SafeText(node.Condition),
            });
            // Base calls keep nested loops and switch expressions visited, so an inner loop gets
            // its own row.
            base.VisitForStatement(node);
        }

        public override void VisitForEachStatement(CodeSyntax.ForEachStatementSyntax node)
        {
            // A foreach has no condition expression, so the text is always null.
            Loops.Add(new LoopNode
            {
                Kind = "foreach",
                LineNumber = LineOf(node),
                ConditionText = null,
            });
            base.VisitForEachStatement(node);
        }

        public override void VisitWhileStatement(CodeSyntax.WhileStatementSyntax node)
        {
            Loops.Add(new LoopNode
            {
                Kind = "while",
                LineNumber = LineOf(node),
                ConditionText = SafeText(node.Condition),
            });
            base.VisitWhileStatement(node);
        }

        public override void VisitDoStatement(CodeSyntax.DoStatementSyntax node)
        {
            Loops.Add(new LoopNode
            {
                Kind = "do-while",
                LineNumber = LineOf(node),
                ConditionText = SafeText(node.Condition),
            });
            base.VisitDoStatement(node);
        }

        public override void VisitSwitchExpression(CodeSyntax.SwitchExpressionSyntax node)
        {
            SwitchExpressions.Add(new SwitchExpressionNode
            {
                LineNumber = LineOf(node),
                ArmCount = node.Arms.Count,
                HasDiscardArm = node.Arms.Any(a => a.Pattern is CodeSyntax.DiscardPatternSyntax),
            });
            base.VisitSwitchExpression(node);
        }

        private static int LineOf(SyntaxNode node) => node.GetLocation().GetLineSpan().StartLinePosition.Line + 1;

        /// <summary>
        /// Condition text good enough for the agent's needs. Truncates to
        /// 200 chars so a multi-line LINQ predicate doesn't blow the budget.
        /// </summary>
        private static string? SafeText(SyntaxNode? node)
        {
            if (node is null)
            {
                return null;
            }
            var text = node.ToString();
            return text.Length <= MaxConditionTextLength
                ? text
                : text[..MaxConditionTextLength] + "...";
        }
    }
}
