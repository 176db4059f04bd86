using System.Windows.Controls;

namespace Talrelor.Deployment
{
    /// <summary>
    /// One of the task choices (install, remove, repair) on the option page; a plain button whose
    /// Click the page handles.
    /// </summary>
    public class TaskButton : Button
    {
    }
}
