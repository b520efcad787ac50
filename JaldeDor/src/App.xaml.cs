using System.Windows;

namespace JaldeDor
{
    /// <summary>
    /// The desktop IDE; its resources hold the texts the screens look up.
    /// </summary>
    public partial class App : Application
    {
    }
}
