// Stand-in for WPF's PresentationFramework under Mono: the names of the WPF base types of the
// plug-ins' WPF classes, for Mono's type loader only. WPF itself does not run here.
[assembly: System.Reflection.AssemblyVersion("4.0.0.0")]

namespace System.Windows.Controls
{
    /// <summary>
    /// The base type of WPF user controls, as a name only.
    /// </summary>
    public class UserControl
    {
    }

    /// <summary>
    /// The WPF controls the plug-ins' XAML names its parts with, as names only.
    /// </summary>
    public class Button
    {
    }

    public class CheckBox
    {
    }

    public class StackPanel
    {
    }

    public class TextBlock
    {
    }
}

namespace System.Windows.Shapes
{
    /// <summary>
    /// The base type of WPF shapes, as a name only.
    /// </summary>
    public class Shape
    {
    }
}
