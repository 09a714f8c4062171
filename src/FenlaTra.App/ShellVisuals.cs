/*
 * Provides the WPF visuals and display rows for a maintenance analysis run. AnalysisMotion is a
 * Grid base that recomputes whether motion is allowed whenever its window, visibility, system
 * animation setting or its IsRunning/Phase properties change, then hands that flag to UpdateMotion
 * in ScanOrbit or ActivityTrack. ModuleActivityRow keeps one module's state from
 * MaintenanceProgress and ModuleResult values and shares ColorFor with the visuals so colours
 * match by phase text. ActivityFeedRow and DashboardReading only format values for display.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using FenlaTra.Core;

namespace FenlaTra.App;

public abstract class AnalysisMotion : Grid
{
    /// <summary>
    /// A change to IsRunning or Phase goes through Change to Refresh, so either one redraws the
    /// control at once.
    /// </summary>
    public static readonly DependencyProperty IsRunningProperty =
        DependencyProperty.Register(nameof(IsRunning), typeof(bool), typeof(AnalysisMotion), new(false, Change));
    public static readonly DependencyProperty PhaseProperty =
        DependencyProperty.Register(nameof(Phase), typeof(string), typeof(AnalysisMotion), new("En attente", Change));
    /// <summary>
    /// The window seen at Loaded is kept so Unloaded detaches from that same window even if the
    /// tree has changed since.
    /// </summary>
    private Window? host;
    private bool ready;

    public bool IsRunning { get => (bool)GetValue(IsRunningProperty); set => SetValue(IsRunningProperty, value); }
    public string Phase { get => (string)GetValue(PhaseProperty); set => SetValue(PhaseProperty, value); }
    public bool IsAnimating { get; protected set; }
    public int MotionStarts { get; protected set; }
    public abstract double AnimationPosition { get; }

    protected AnalysisMotion()
    {
        // Activation, deactivation and minimising all trigger Refresh, so motion pauses when the
        // window loses focus or is minimised and resumes when it returns.
        Loaded += (_, _) =>
        {
            host = Window.GetWindow(this);
            if (host != null)
            {
                host.Activated += Activity;
                host.Deactivated += Activity;
                host.StateChanged += Activity;
            }
            // SystemParameters.StaticPropertyChanged is a static event; it is removed again on
            // Unloaded so the control does not stay referenced by it.
            SystemParameters.StaticPropertyChanged += Parameters;
            Refresh();
        };
        Unloaded += (_, _) =>
        {
            if (host != null)
            {
                host.Activated -= Activity;
                host.Deactivated -= Activity;
                host.StateChanged -= Activity;
            }
            SystemParameters.StaticPropertyChanged -= Parameters;
            // host is cleared before Refresh, so the allowed flag becomes false and any running
            // animation stops.
            host = null;
            Refresh();
        };
        IsVisibleChanged += (_, _) => Refresh();
    }
    private static void Change(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((AnalysisMotion)d).Refresh();
    private void Activity(object? s, EventArgs e) => Refresh();
    private void Parameters(object? s, System.ComponentModel.PropertyChangedEventArgs e) => Refresh();
    /// <summary>
    /// Refresh does nothing until Ready is called, so subclasses call it last in their constructor,
    /// after their elements exist.
    /// </summary>
    protected void Ready() { ready = true; Refresh(); }
    private void Refresh()
    {
        if (ready)
            UpdateMotion(IsLoaded && IsVisible && host is { IsActive: true, WindowState: not WindowState.Minimized } && SystemParameters.ClientAreaAnimation);
    }
    protected abstract void UpdateMotion(bool allowed);

    /// <summary>
    /// Builds an endless linear animation with its desired frame rate capped at 20 frames per
    /// second.
    /// </summary>
    protected static DoubleAnimation Loop(double from, double to, double seconds)
    {
        var animation = new DoubleAnimation(from, to, TimeSpan.FromSeconds(seconds)) { RepeatBehavior = RepeatBehavior.Forever };
        Timeline.SetDesiredFrameRate(animation, 20);
        return animation;
    }

    /// <summary>
    /// Returns a new brush on each call; any phase not listed, such as "Terminé" or "En cours",
    /// gets the default cyan.
    /// </summary>
    internal static Brush ColorFor(string phase) => phase switch
    {
        "Partiel" or "Indisponible" => new SolidColorBrush(Color.FromRgb(244, 196, 111)),
        "Erreur" => new SolidColorBrush(Color.FromRgb(244, 135, 135)),
        "Annulé" or "Non démarré" => new SolidColorBrush(Color.FromRgb(145, 160, 184)),
        _ => new SolidColorBrush(Color.FromRgb(84, 223, 242))
    };
}

public sealed class ScanOrbit : AnalysisMotion
{
    private readonly RotateTransform rotation;
    private readonly Ellipse ring, halo;
    private readonly Path sweep;
    /// <summary>
    /// Set on every update while running, so exactly one completion transition is counted when the
    /// run later stops in a final phase.
    /// </summary>
    private bool finishing;
    public int CompletionTransitions { get; private set; }
    public double CompletionOpacity => ring.Opacity;
    public override double AnimationPosition => rotation.Angle;

    public ScanOrbit()
    {
        rotation = new RotateTransform(0, 100, 100);
        ring = new Ellipse { StrokeThickness = 2, Margin = new Thickness(12) };
        halo = new Ellipse { StrokeThickness = 13, Margin = new Thickness(9), Opacity = .10 };
        sweep = new Path
        {
            Data = Geometry.Parse("M100,12 A88,88 0 1 1 12,100"),
            StrokeThickness = 4,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round
        };
        Width = 200; Height = 200; IsHitTestVisible = false; ClipToBounds = false;
        var layers = new Grid { Width = 200, Height = 200 };
        layers.Children.Add(halo);
        layers.Children.Add(ring);
        layers.Children.Add(sweep);
        sweep.RenderTransform = rotation;
        Children.Add(layers);
        Ready();
    }

    protected override void UpdateMotion(bool allowed)
    {
        if (IsRunning)
        {
            finishing = true;
            // Removing the opacity animation lets the local opacity set below show instead of an
            // animated value.
            ring.BeginAnimation(OpacityProperty, null);
        }
        ring.Stroke = halo.Stroke = sweep.Stroke = ColorFor(Phase);
        sweep.Visibility = IsRunning ? Visibility.Visible : Visibility.Hidden;
        ring.Opacity = IsRunning ? .20 : .85;
        bool shouldMove = IsRunning && allowed;
        if (shouldMove && !IsAnimating)
        {
            rotation.BeginAnimation(RotateTransform.AngleProperty, Loop(0, 360, 1.7));
            IsAnimating = true;
            MotionStarts++;
        }
        else if (!shouldMove && IsAnimating)
        {
            rotation.BeginAnimation(RotateTransform.AngleProperty, null);
            // The angle goes back to 0 when stopped, so AnimationPosition reads 0 between runs.
            rotation.Angle = 0;
            IsAnimating = false;
        }
        // The "or" patterns belong to the is-test, so Phase must be one of the four end states.
        // Example: a run ending in "Partiel" sets CompletionTransitions to 1 and fades the ring
        // from .25 to .85 over 260 ms; later refreshes skip this because finishing is reset.
        bool reachedEnd = !IsRunning && finishing && Phase is "Terminé" or "Partiel" or "Annulé" or "Erreur";
        if (reachedEnd)
        {
            finishing = false;
            CompletionTransitions++;
            if (allowed) ring.BeginAnimation(OpacityProperty,
                new DoubleAnimation(.25, .85, TimeSpan.FromMilliseconds(260)));
        }
        // Without permission to animate, any fade is dropped and the ring stays at its static .85.
        if (!allowed) ring.BeginAnimation(OpacityProperty, null);
    }
}

public sealed class ActivityTrack : AnalysisMotion
{
    private readonly Border fill = new()
    {
        CornerRadius = new CornerRadius(2),
        HorizontalAlignment = HorizontalAlignment.Left
    };
    private readonly Border pulse = new()
    {
        CornerRadius = new CornerRadius(2),
        HorizontalAlignment = HorizontalAlignment.Left
    };
    private readonly TranslateTransform shift = new();
    public override double AnimationPosition => shift.X;

    public ActivityTrack()
    {
        Height = 4;
        ClipToBounds = true;
        Children.Add(new Border { Background = new SolidColorBrush(Color.FromRgb(38, 51, 68)), CornerRadius = new(2) });
        Children.Add(fill);
        Children.Add(pulse);
        pulse.RenderTransform = shift;
        SizeChanged += (_, _) => RefreshSize();
        Ready();
    }
    /// <summary>
    /// The loop keeps the from/to values it was built with, so a resize while animating rebuilds
    /// it. Example: width 300 gives a 72-wide pulse moving from -72 to 300; width 50 gives the 24
    /// minimum.
    /// </summary>
    private void RefreshSize()
    {
        if (IsAnimating)
        {
            pulse.Width = Math.Max(24, ActualWidth * .24);
            shift.BeginAnimation(TranslateTransform.XProperty, Loop(-pulse.Width, Math.Max(1, ActualWidth), 1.25));
        }
        else
            UpdateMotion(false);
    }
    protected override void UpdateMotion(bool allowed)
    {
        fill.Background = pulse.Background = ColorFor(Phase);
        bool complete = Phase is "Terminé" or "Partiel";
        // The fill covers the full width only for "Terminé" or "Partiel" and is empty for every
        // other phase.
        fill.Width = complete ? ActualWidth : 0;
        pulse.Visibility = IsRunning ? Visibility.Visible : Visibility.Hidden;
        bool shouldMove = allowed && IsRunning;
        if (shouldMove && !IsAnimating)
        {
            pulse.Width = Math.Max(24, ActualWidth * .24);
            shift.BeginAnimation(TranslateTransform.XProperty, Loop(-pulse.Width, Math.Max(1, ActualWidth), 1.25));
            IsAnimating = true;
            MotionStarts++;
        }
        else if (!shouldMove && IsAnimating)
        {
            shift.BeginAnimation(TranslateTransform.XProperty, null);
            shift.X = 0;
            IsAnimating = false;
        }
    }
}

public sealed class ModuleActivityRow(string module, string icon) : Observable
{
    public string Module { get; } = module;
    public string Icon { get; } = icon;
    public string State { get; private set; } = "En attente";
    public string Operation { get; private set; } = "En attente de son tour";
    public int Elements { get; private set; }
    public string Unit { get; private set; } = "éléments";
    public bool Known { get; private set; }
    public bool IsBusy => State == "En cours";
    public Brush Tone => ScanOrbit.ColorFor(State);
    public string Counter => Known ? $"{Elements:N0} {Unit}" : "Compteur non disponible";
    public string Essential { get; private set; } = "";
    public string ProgressMeaning => IsBusy
        ? "Parcours indéterminé"
        : State is "Terminé" or "Partiel"
            ? "Étape close · état ci-dessus"
            : "Aucun total de fichiers présumé";

    public void Reset()
    {
        State = "En attente";
        Operation = "En attente de son tour";
        Elements = 0;
        Known = false;
        Essential = "";
        Changed(null);
    }
    public void Accept(MaintenanceProgress p)
    {
        // State becomes "En cours" only on a Started event; other events keep the current state
        // and change just the operation text.
        if (p.Event?.Kind == ActivityKind.Started) State = "En cours";
        Operation = p.Operation;
        // Counts are replaced only when the event reports them as known, so an event without a
        // known count keeps the last one.
        if (p.Event?.CountKnown == true)
        {
            Elements = p.Elements;
            Unit = p.Unit;
            Known = true;
        }
        // A progress report that carries a confirmed result ends the row the same way a direct
        // Finish call does.
        if (p.Confirmed is { } confirmed) Finish(confirmed);
        Changed(null);
    }
    public void Fail()
    {
        State = "Erreur";
        Operation = "Interrompu · voir les limites";
        Changed(null);
    }

    public void Finish(ModuleResult result)
    {
        // Unlisted states become "Erreur" when the result lists errors, otherwise "Indisponible".
        State = result.State switch
        {
            ModuleState.Complete => "Terminé",
            ModuleState.Partial => "Partiel",
            ModuleState.Canceled => "Annulé",
            ModuleState.NotStarted => "Non démarré",
            _ => result.Errors.Count > 0 ? "Erreur" : "Indisponible"
        };
        Operation = result.Summary;
        Elements = result.Elements;
        Unit = result.Unit;
        Known = result.CountKnown;
        // OPTIMIZER shows its first three results and other modules their first two, joined with "
        // · ".
        Essential = string.Join(" · ", result.Results.Take(Module == "OPTIMIZER" ? 3 : 2));
        Changed(null);
    }
}

public sealed record ActivityFeedRow(MaintenanceEvent Event)
{
    /// <summary>
    /// Shows the event time converted to local time, down to milliseconds.
    /// </summary>
    public string Time => Event.At.ToLocalTime().ToString("HH:mm:ss.fff");
    public string Module => Event.Module;
    /// <summary>
    /// Adds the count only when it is known; N0 groups thousands with the current culture's
    /// separator.
    /// </summary>
    public string Message => Event.Operation + (Event.CountKnown ? $" · {Event.Elements:N0} {Event.Unit}" : "");
}

public sealed record DashboardReading(string Title, string Value, string Detail, string? Expanded = null)
{
    /// <summary>
    /// Falls back to Detail when no expanded text was given.
    /// </summary>
    public string FullDetail => Expanded ?? Detail;
}
