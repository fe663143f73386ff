/*
 * Shows character info widgets and keeps them in step with session data. Initialize is called with
 * the session and hooks GMCP messages, connect and disconnect, profile loading and interpreter
 * variable changes. It then loads the active profile if there is one. Widgets come from the
 * profile or a preset and are seeded from current variables. After that, each GMCP package or
 * variable change is lower-cased and sent to the widgets that report handling it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using brimeVel.Client.UI;
using brimeVel.Client.UI.Session;
using brimeVel.Client.Core;

namespace brimeVel.Client.UI.Panels;

public partial class SessionInfoPanel : UserControl
{
    /// <summary>
    /// Set as the DataContext in the constructor.
    /// </summary>
    private readonly CharInfoPanelViewModel _vm = new();
    /// <summary>
    /// Null until Initialize runs; SeedFromCurrentVars does nothing while it is null.
    /// </summary>
    private SessionManager? _session;

    public SessionInfoPanel()
    {
        InitializeComponent();
        DataContext = _vm;
    }

    public void Initialize(SessionManager session)
    {
        _session = session;

        session.OnGmcpReceived += OnGmcp;

        // Both connecting and disconnecting clear the widget values.
        session.OnConnected    += () => _vm.ClearValues();
        session.OnDisconnected += () => _vm.ClearValues();

        // Queued on the UI thread without waiting for it.
        session.OnProfileLoading += profile =>
            Dispatcher.InvokeAsync(() => LoadProfile(profile));

        session.Interpreter.Variables.VariableChanged += (_, e) =>
        {
            // Runs directly on the UI thread; from any other thread it waits on Dispatcher.Invoke.
            // A null value is passed as "".
            if (Dispatcher.CheckAccess())
                OnVariableChanged(e.Name, e.NewValue ?? "");
            else
                Dispatcher.Invoke(() => OnVariableChanged(e.Name, e.NewValue ?? ""));
        };

        var initial = session.ActiveProfile;
        if (initial != null)
            LoadProfile(initial);
    }

    private void LoadProfile(ConnectionProfile profile)
    {
        var saved = profile.CharInfoWidgets;
        // A null or empty saved list falls back to the LegendMud preset.
        var widgets = saved is { Count: > 0 } ? saved : CharInfoPresets.LegendMud();
        _vm.LoadWidgets(widgets);
        // Fills the new widgets with existing variable values instead of waiting for the next
        // change.
        SeedFromCurrentVars();
    }

    private void SeedFromCurrentVars()
    {
        if (_session == null) return;
        foreach (var (name, value) in _session.Interpreter.Variables.GetAll())
        {
            // Widgets are always asked with lower-case names, matching OnVariableChanged.
            var lower = name.ToLowerInvariant();
            foreach (var widget in _vm.Widgets)
            {
                if (widget.HandlesVariable(lower))
                    widget.UpdateFromVariable(lower, value);
            }
        }
    }

    private void OnGmcp(string package, string json)
    {
        // For example, "Char.Vitals" is checked as "char.vitals".
        var pkg = package.ToLowerInvariant();
        foreach (var widget in _vm.Widgets)
        {
            if (widget.HandlesPackage(pkg))
                widget.UpdateFromJson(json);
        }
    }

    private void OnVariableChanged(string name, string value)
    {
        var n = name.ToLowerInvariant();
        foreach (var widget in _vm.Widgets)
        {
            if (widget.HandlesVariable(n))
                widget.UpdateFromVariable(n, value);
        }
    }
}
