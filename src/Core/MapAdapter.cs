using brimeVel.Client.Mapper;

namespace brimeVel.Client.Core;

/// <summary>
/// Joins the session's one map to whoever shows it. `#map read` and `#map create` change Map in
/// place, so a holder of it never needs a new one; RaiseUpdated tells the views to redraw.
/// </summary>
public sealed class MapAdapter
{
    public MapModel Map { get; } = new();

    public event Action? OnMapUpdated;

    public void RaiseUpdated() => OnMapUpdated?.Invoke();
}
