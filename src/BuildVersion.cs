/*
 * Holds the add-on's build version as a single constant string.
 */
namespace CasualtiesAnalyzer;

internal static class BuildVersion
{
    public const string Value = "0.1.0.26";
}
