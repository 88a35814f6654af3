using System.Windows.Controls;

namespace PeldeNor.Shared;

/// <summary>
/// Prepared surface shell for page controls that need an explicit main/detail split.
/// It does not impose navigation or repository behavior.
/// </summary>
public class AppSplitSurface : Grid
{
    public AppSplitSurface()
    {
    }
}
