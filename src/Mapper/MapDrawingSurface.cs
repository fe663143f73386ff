using System.Windows;
using System.Windows.Media;

namespace brimeVel.Client.Mapper;

/// <summary>
/// A visual host that exposes DrawingContext for high-performance map rendering.
/// </summary>
public class MapDrawingSurface : FrameworkElement
{
    private readonly DrawingVisual _visual = new();

    public MapDrawingSurface()
    {
        // The visual must be registered as a child and reported by the two overrides below, or it
        // won't render.
        AddVisualChild(_visual);
        ClipToBounds = true;
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _visual;

    /// <summary>
    /// Every point tested counts as a hit, so clicks land even where nothing is painted.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters p)
        => new PointHitTestResult(this, p.HitPoint);

    /// <summary>Opens a DrawingContext to paint the map.</summary>
    public DrawingContext Open() => _visual.RenderOpen();
}
