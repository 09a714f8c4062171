using System.Windows;
using System.Windows.Media;

namespace FenlaTra.App;

/// <summary>
/// Static star field behind the pages. Positions are fractions of the area, drawn from a fixed
/// seed, so every start shows the same sky and a resize only rescales it. Nothing moves.
/// </summary>
public sealed class SpaceBackdrop : FrameworkElement
{
    private static readonly (double X, double Y, double Radius, Brush Fill)[] Stars = Create();
    private static readonly Brush Glow = Frozen(new RadialGradientBrush(Color.FromArgb(46, 120, 90, 220), Colors.Transparent)
    { Center = new(.78, .18), GradientOrigin = new(.78, .18), RadiusX = .6, RadiusY = .6 });

    public SpaceBackdrop() => IsHitTestVisible = false;

    private static (double, double, double, Brush)[] Create()
    {
        var random = new Random(20240611);
        return Enumerable.Range(0, 110).Select(_ => (random.NextDouble(), random.NextDouble(), .5 + random.NextDouble() * 1.1,
            Frozen(new SolidColorBrush(Color.FromArgb((byte)random.Next(60, 200), 220, 232, 255))))).ToArray();
    }
    internal static Brush Frozen(Brush brush) { brush.Freeze(); return brush; }

    protected override void OnRender(DrawingContext dc)
    {
        var size = RenderSize;
        dc.DrawRectangle(Glow, null, new Rect(size));
        foreach (var (x, y, radius, fill) in Stars) dc.DrawEllipse(fill, null, new Point(x * size.Width, y * size.Height), radius, radius);
    }
}

/// <summary>
/// Three fixed meteor streaks over the backdrop: a bright head fading into its tail. Decorative
/// only; the streaks are drawn once per layout and never animated.
/// </summary>
public sealed class ShootingStarsLayer : FrameworkElement
{
    // Head and tail as fractions of the area; each tail points up and to the left of its head.
    private static readonly (Point Head, Point Tail)[] Streaks =
        [(new(.62, .16), new(.50, .08)), (new(.90, .44), new(.82, .385)), (new(.34, .72), new(.27, .675))];

    public ShootingStarsLayer() => IsHitTestVisible = false;

    protected override void OnRender(DrawingContext dc)
    {
        var size = RenderSize;
        foreach (var (head, tail) in Streaks)
        {
            Point from = new(tail.X * size.Width, tail.Y * size.Height), to = new(head.X * size.Width, head.Y * size.Height);
            var brush = new LinearGradientBrush(Colors.Transparent, Color.FromArgb(170, 132, 230, 245), from, to) { MappingMode = BrushMappingMode.Absolute };
            dc.DrawLine(new Pen(SpaceBackdrop.Frozen(brush), 1.4), from, to);
            dc.DrawEllipse(Brushes.White, null, to, 1.6, 1.6);
        }
    }
}
