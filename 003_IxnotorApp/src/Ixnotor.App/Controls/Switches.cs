/*
 * Builds a compact ToggleSwitch that reports each user flip to a callback.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using System;
using Windows.UI;

namespace Ixnotor.App.Controls;

public static class Switches
{
    public static ToggleSwitch Make(FrameworkElement scope, bool isOn, Action<bool> changed, string name)
    {
        // Empty on/off labels, zero MinWidth and negative margins keep the switch small in its
        // row.
        var toggle = new ToggleSwitch
        {
            IsOn = isOn, OnContent = "", OffContent = "",
            MinWidth = 0, Margin = new Thickness(0, -3, -12, -3),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The handler reads IsOn, so the callback receives the new state; IsOn set above precedes
        // this subscription and raises no callback.
        toggle.Toggled += (_, _) => changed(toggle.IsOn);
        AutomationProperties.SetName(toggle, name);
        return toggle;
    }
}
