/*
 * Holds three named sets of segmentation thresholds and looks one up by name.
 */
namespace CyroLix.Engine;

/// <summary>
/// Thresholds NoteSegmenter reads. Conservative splits and keeps less, Sensitive more.
/// </summary>
public sealed record SegmentationProfile(
    string Name, double EnergyRatio, double MinimumEventSeconds, double StableSeconds, double FastStableSeconds,
    double BoundarySeconds, double FastBoundarySeconds, double ReattackSpacingScale, double ReattackDipRatio,
    double TransientScale, double VoicedCoverage)
{
    /// <summary>
    /// Arguments follow the parameter order. From Conservative to Sensitive every value falls
    /// except ReattackDipRatio, which rises from .4 to .6.
    /// </summary>
    public static SegmentationProfile Conservative { get; } = new("Conservative", .08, .08, .08, .04, .12, .07, 1.5, .4, 1.5, .6);
    public static SegmentationProfile Balanced { get; } = new("Balanced", .05, .06, .06, .03, .1, .055, 1, .5, 1, .5);
    public static SegmentationProfile Sensitive { get; } = new("Sensitive", .03, .04, .04, .02, .07, .04, .75, .6, .75, .4);

    /// <summary>
    /// Matching is exact and case-sensitive, and any other name throws.
    /// </summary>
    public static SegmentationProfile FromName(string name) =>
        new[] { Conservative, Balanced, Sensitive }.FirstOrDefault(p => p.Name == name)
        ?? throw new InvalidDataException("Unknown segmentation profile.");
}
