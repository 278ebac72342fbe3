// Stand-in for the HandyControl package, which is not served here: its Window, as plain as WPF's.
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://handyorg.github.io/handycontrol", "HandyControl.Controls")]

namespace HandyControl.Controls
{
    public class Window : System.Windows.Window
    {
    }
}
