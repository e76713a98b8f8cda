/*
 * Five roll-forward options, from disabled through latest major.
 */
namespace RoslynAstCli.Analysis;

public enum RollForwardPolicy
{
    Disable,
    LatestPatch,
    LatestFeature,
    LatestMinor,
    LatestMajor,
}
