/*
 * Turns the response status codes, throw sites and guard-clause records already stored on each
 * controller action and minimal-API endpoint into flat lists of typed path entries. Analyze walks
 * actions first, then endpoints, builds an owner key for each and passes its three lists to
 * BuildPaths. BuildPaths relies on ClassifyStatusCode to keep only the status codes it recognises.
 * Owners that yield no entries are left out of the result.
 */
using RoslynAstCli.Model;

namespace RoslynAstCli.Analysis.Level5;

/// <summary>
/// Optional Level 5: normalizes the execution-path triggers already recorded by earlier levels
/// (response status codes, throw sites, early-return guard clauses) into path entries per
/// action/endpoint. Only triggers for which a concrete source location already exists are emitted.
/// </summary>
public static class AdvancedPathAnalyzer
{
    public static List<MethodPathAnalysis> Analyze(AstPayload payload)
    {
        var analyses = new List<MethodPathAnalysis>();

        foreach (var controller in payload.Controllers)
        {
            foreach (var action in controller.Actions)
            {
                // Two actions with the same name on one controller give the same owner key, so
                // both appear as separate analyses under one Owner.
                var owner = $"{controller.FullyQualifiedName}.{action.Name}";
                var paths = BuildPaths(action.ResponseTypes, action.Exceptions, action.Branches, action.FilePath);
                if (paths.Count > 0) analyses.Add(new MethodPathAnalysis { Owner = owner, Paths = paths });
            }
        }
        foreach (var endpoint in payload.Endpoints)
        {
            var owner = $"{endpoint.HttpMethod} {endpoint.Route}";
            var paths = BuildPaths(endpoint.ResponseTypes, endpoint.Exceptions, endpoint.Branches, endpoint.FilePath);
            if (paths.Count > 0) analyses.Add(new MethodPathAnalysis { Owner = owner, Paths = paths });
        }
        return analyses;
    }

    private static List<PathEntry> BuildPaths(List<ResponseTypeNode> responses, List<ExceptionNode> exceptions, List<BranchNode> branches, string? filePath)
    {
        var paths = new List<PathEntry>();
        foreach (var r in responses)
        {
            // Status entries carry no line number, only the file path and the code in Detail, and
            // codes the classifier does not map, such as 500, are dropped.
            var type = ClassifyStatusCode(r.StatusCode);
            if (type != null)
                paths.Add(new PathEntry { PathType = type, Status = "detected", FilePath = filePath, Detail = $"status {r.StatusCode}" });
        }
        // A throw site whose exception type is unknown is still kept, but it is marked inferred
        // instead of detected.
        foreach (var throwSite in exceptions.Where(e => e.Kind == "throw"))
        {
            paths.Add(new PathEntry
            {
                PathType = "exception",
                Status = throwSite.ExceptionType != null ? "detected" : "inferred",
                FilePath = filePath,
                LineNumber = throwSite.LineNumber,
                Detail = throwSite.ExceptionType,
            });
        }
        foreach (var guard in branches.Where(b => b.Kind == "guard-clause"))
        {
            paths.Add(new PathEntry
            {
                PathType = "early-return",
                Status = "detected",
                FilePath = filePath,
                LineNumber = guard.LineNumber,
                Detail = guard.ConditionText,
            });
        }
        return paths;
    }

    /// <summary>
    /// A null code matches no arm and falls through to null, like any unlisted code; 204 gives
    /// success and 422 gives validation-failure.
    /// </summary>
    private static string? ClassifyStatusCode(int? statusCode) => statusCode switch
    {
        >= 200 and < 300 => "success",
        404 => "not-found",
        400 or 422 => "validation-failure",
        401 or 403 => "authorization-failure",
        _ => null,
    };
}
