/*
 * Builds a visible Windows tray icon that runs one callback when the icon is clicked and, if the
 * ShowBaloons setting allows, when a notice balloon is clicked. CreateTrayIcon chains one-line
 * helpers, each setting a single property or event on the NotifyIcon, then returns the icon to the
 * caller.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal static class TrayIcons
{
    public static NotifyIcon CreateTrayIcon(
        string text, Icon icon,
        EventHandler onClick)
    {
        var notifyIcon = CreateNotifyIcon();
        SetIcon(notifyIcon, icon);
        SetText(notifyIcon, text);
        AddClickHandler(notifyIcon, onClick);
        SetVisible(notifyIcon, true);

        // The balloon is added only when this setting reads true; it reuses onClick, so clicking
        // the balloon acts like clicking the icon.
        if (SettingsStore.GetAbsValue<bool>("ShowBaloons", true, true))
        {
            ShowBalloonTip(notifyIcon, 500, "NetBalancer", "Minimized to tray. Click here to restore.", ToolTipIcon.Info);
            AddBalloonTipClickHandler(notifyIcon, onClick);
        }

        return notifyIcon;
    }

    internal static NotifyIcon CreateNotifyIcon() => new NotifyIcon();

    internal static void SetIcon(NotifyIcon notifyIcon, Icon icon) => notifyIcon.Icon = icon;

    internal static void SetText(NotifyIcon notifyIcon, string text) => notifyIcon.Text = text;

    /// <summary>
    /// Handlers add up rather than replace each other, so registering the same one twice runs it
    /// twice per click.
    /// </summary>
    internal static void AddClickHandler(NotifyIcon notifyIcon, EventHandler handler) => notifyIcon.Click += handler;

    internal static void SetVisible(NotifyIcon notifyIcon, bool visible) => notifyIcon.Visible = visible;

    internal static void ShowBalloonTip(NotifyIcon notifyIcon, int timeout, string title, string text, ToolTipIcon tipIcon) => notifyIcon.ShowBalloonTip(timeout, title, text, tipIcon);

    internal static void AddBalloonTipClickHandler(NotifyIcon notifyIcon, EventHandler handler) => notifyIcon.BalloonTipClicked += handler;
}
