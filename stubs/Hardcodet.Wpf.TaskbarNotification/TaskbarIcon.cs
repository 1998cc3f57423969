// Stand-in for the Hardcodet.Wpf.TaskbarNotification package, which is not served here.
// It hands all the tray work on to the served H.NotifyIcon.Wpf package's TaskbarIcon.
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using H.NotifyIcon;

namespace Hardcodet.Wpf.TaskbarNotification;

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    private readonly Dictionary<ImageSource, Icon> _icons = new();

    public TaskbarIcon()
    {
        // An icon created in code (not declared in XAML) appears only once it is created
        // explicitly; false leaves the process out of Efficiency Mode.
        ForceCreate(false);
    }

    /// <summary>
    /// Takes any bitmap (the base IconSource converts only a BitmapImage or a file-backed
    /// BitmapFrame). Each image becomes an icon once and is shown through UpdateIcon, which, unlike
    /// the Icon property, does not dispose the icon it replaces, so the walk frames can cycle.
    /// Null clears the icon.
    /// </summary>
    public new ImageSource? IconSource
    {
        set
        {
            Icon? icon = null;
            if (value is BitmapSource bitmap && !_icons.TryGetValue(bitmap, out icon))
            {
                using var stream = bitmap.ToStream(); // an ICO stream
                _icons[bitmap] = icon = new Icon(stream);
            }
            UpdateIcon(icon);
        }
    }
}
