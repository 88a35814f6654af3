/*
 * Contract for any type that exposes a section title and subtitle.
 */
namespace PeldeNor.Shared;

public interface ISurfaceSectionable
{
    string Title { get; }
    string Subtitle { get; }
}
