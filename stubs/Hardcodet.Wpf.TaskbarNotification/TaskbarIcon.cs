// Stand-in for the Hardcodet.Wpf.TaskbarNotification package, which is not served here.
// It hands all the tray work on to the served H.NotifyIcon.Wpf package's TaskbarIcon.
namespace Hardcodet.Wpf.TaskbarNotification;

public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
{
    public TaskbarIcon()
    {
        // An icon created in code (not declared in XAML) appears only once it is created
        // explicitly; false leaves the process out of Efficiency Mode.
        ForceCreate(false);
    }
}
