/*
 * Builds one auth-flow entry for every controller action and endpoint, pairing the authorization
 * data already stored on it with the ClaimsPrincipal member uses found in entry-point method
 * bodies. Analyze first calls ScanClaimsAccess, which returns those uses keyed by owner string.
 * Analyze then walks actions and endpoints, builds the same style of owner key and looks it up. No
 * owner is skipped: where nothing was found, an entry gets an empty authorization object or claims
 * list.
 */
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Syntax;
using RoslynAstCli.Analysis.Level4;
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis.Level5;

/// <summary>
/// Optional Level 5: consolidates the authorization data already collected per action/endpoint
/// into one auth-flow view, and adds semantic-model identification of ClaimsPrincipal member
/// access inside each entry-point method body.
/// </summary>
public static class AuthFlowAnalyzer
{
    public static List<AuthFlowEntry> Analyze(AstPayload payload, IReadOnlyList<EntryPoint> entryPoints, SymbolIndex index, List<DiagnosticEntry> diagnostics)
    {
        var flows = new List<AuthFlowEntry>();
        var claimsAccessById = ScanClaimsAccess(entryPoints, index, diagnostics);

        foreach (var controller in payload.Controllers)
        {
            foreach (var action in controller.Actions)
            {
                var owner = $"{controller.FullyQualifiedName}.{action.Name}";
                flows.Add(new AuthFlowEntry
                {
                    Owner = owner,
                    Authorization = action.Authorization ?? new AuthorizationInfo(),
                    ClaimsAccess = claimsAccessById.TryGetValue(owner, out var claims) ? claims : new List<ClaimsAccessEntry>(),
                });
            }
        }
        foreach (var endpoint in payload.Endpoints)
        {
            var owner = $"{endpoint.HttpMethod} {endpoint.Route}";
            flows.Add(new AuthFlowEntry
            {
                Owner = owner,
                Authorization = endpoint.Authorization ?? new AuthorizationInfo(),
                ClaimsAccess = claimsAccessById.TryGetValue(owner, out var claims) ? claims : new List<ClaimsAccessEntry>(),
            });
        }

        return flows;
    }

    private static Dictionary<string, List<ClaimsAccessEntry>> ScanClaimsAccess(IReadOnlyList<EntryPoint> entryPoints, SymbolIndex index, List<DiagnosticEntry> diagnostics)
    {
        var result = new Dictionary<string, List<ClaimsAccessEntry>>(StringComparer.Ordinal);

        foreach (var entryPoint in entryPoints)
        {
            var bodyNode = SyntaxBodyHelper.ExtractBody(entryPoint.Method);
            // An entry point with no body, or whose symbol is in no indexed compilation, is
            // skipped without a diagnostic.
            if (bodyNode == null) continue;
            var compilation = index.FindCompilationContaining(entryPoint.Method);
            if (compilation == null) continue;
            try
            {
                // The model comes from the first declaring syntax tree. Any exception from here
                // through the scan becomes a warning diagnostic, and that entry point then adds no
                // claims.
                var model = compilation.GetSemanticModel(entryPoint.Method.DeclaringSyntaxReferences.First().SyntaxTree);
                var claims = new List<ClaimsAccessEntry>();

                foreach (var memberAccess in bodyNode.DescendantNodes().OfType<MemberAccessExpressionSyntax>())
                {
                    var memberName = memberAccess.Name.Identifier.Text;
                    // Each member access is judged by its receiver's type. For User.Identity.Name
                    // only the User.Identity access counts, recorded as identity-name with member
                    // Identity, because the outer receiver is not a ClaimsPrincipal.
                    var receiverType = model.GetTypeInfo(memberAccess.Expression).Type;
                    bool isClaimsPrincipal = receiverType != null && (AttributeHelpers.IsOrDerivesFrom(receiverType, WellKnownSymbols.ClaimsPrincipal)
                                              || receiverType.ToDisplayString() == WellKnownSymbols.ClaimsPrincipal);
                    if (!isClaimsPrincipal) continue;

                    var kind = memberName switch
                    {
                        "FindFirst" or "FindAll" => "find-first",
                        "HasClaim" => "has-claim",
                        "IsInRole" => "is-in-role",
                        "Name" or "Identity" => "identity-name",
                        _ => null,
                    };
                    if (kind == null) continue;

                    claims.Add(new ClaimsAccessEntry
                    {
                        Kind = kind,
                        MemberName = memberName,
                        LineNumber = memberAccess.GetLocation().GetLineSpan().StartLinePosition.Line + 1,
                    });
                }

                // Only non-empty lists are stored, and a later entry point with the same OwnerKey
                // overwrites an earlier one.
                if (claims.Count > 0) result[entryPoint.OwnerKey] = claims;
            }
            catch (Exception ex)
            {
                diagnostics.Add(new DiagnosticEntry { Severity = "warning", Message = $"Level 5 auth-flow claims-access scan failed for '{entryPoint.OwnerKey}': {ex.Message}" });
            }
        }

        return result;
    }
}
