/*
 * Two choices of color value format: Normalized or Byte.
 */
namespace Vellafen.ContextPipeline.SolidWorksFeatureTreeExtractor.Services;

public enum ColorFormat
{
    Normalized,
    Byte
}
