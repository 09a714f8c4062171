/*
 * These types support data binding: a base class raises property notifications, and a metric tile
 * holds one reading whose state turns Stale as it ages. UpdateFrom copies a newer tile's values
 * and raises notifications only for properties that actually changed. Tick lets a caller re-check
 * the state over time, so a tile that went stale without new data still notifies its bindings.
 */
using System.ComponentModel;
using System.Media;
using System.Runtime.CompilerServices;
using FenlaTra.Core;
namespace FenlaTra.App;
public abstract class Observable : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler?PropertyChanged;
    /// <summary>
    /// Passing no name raises the event with a null property name, which signals that all
    /// properties may have changed.
    /// </summary>
    protected void Changed(string? property=null){PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(property));}
}

public sealed class MetricTile:Observable
{
    private double? progress;
    /// <summary>
    /// previousState is the last State announced; Tick compares it with the freshly computed State.
    /// </summary>
    private FenlaTra.Core.Availability state,previousState;
    private DateTimeOffset at;
    private TimeSpan lifetime;
    public MetricTile(string title,string value,string detail,double?progress,FenlaTra.Core.Availability state,DateTimeOffset at,string source,TimeSpan lifetime)
    {Title=title;Value=value;Detail=detail;this.progress=progress;this.state=state;this.at=at;Source=source;this.lifetime=lifetime;previousState=State;}
    public string Title{get;}
    public string Value{get;private set;}
    public string Detail{get;private set;}
    /// <summary>
    /// A tile without progress shows 0.
    /// </summary>
    public double Progress=>progress??0;
    public string Source{get;private set;}
    /// <summary>
    /// Available or Partial data older than its lifetime is reported as Stale. Read at 12:00:00
    /// with a 5 s lifetime, it turns stale after 12:00:05. Other states pass through unchanged.
    /// </summary>
    public FenlaTra.Core.Availability State=>state is FenlaTra.Core.Availability.Available or FenlaTra.Core.Availability.Partial&&DateTimeOffset.UtcNow-at>lifetime?FenlaTra.Core.Availability.Stale:state;
    public string StateText=>$"{MetricMath.StateLabel(State)} · {at.ToLocalTime():HH:mm:ss}";
    public void UpdateFrom(MetricTile next)
    {
        // Old values are captured before the overwrite so only real differences raise
        // notifications.
        string oldValue=Value,oldDetail=Detail,oldSource=Source,oldText=StateText;double oldProgress=Progress;FenlaTra.Core.Availability old=State;
        (Value,Detail,Source,progress,state,at,lifetime)=(next.Value,next.Detail,next.Source,next.progress,next.state,next.at,next.lifetime);
        // Recording the new State here keeps the next Tick from announcing the same change again.
        previousState=State;
        if(oldValue!=Value)Changed(nameof(Value));if(oldDetail!=Detail)Changed(nameof(Detail));if(oldSource!=Source)Changed(nameof(Source));if(oldProgress!=Progress)Changed(nameof(Progress));if(old!=State)Changed(nameof(State));if(oldText!=StateText)Changed(nameof(StateText));
    }
    public void Tick()
    {var current=State;if(current!=previousState){previousState=current;Changed(nameof(State));Changed(nameof(StateText));}}
}
/// <summary>
/// Every column is already-formatted text.
/// </summary>
public sealed record ProcessRow(string Name,string Identity,string Cpu,string Ram,string Information);
