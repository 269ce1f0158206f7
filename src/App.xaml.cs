using System.Windows;

namespace DorneDor {
    /// <summary>
    /// App
    /// </summary>
    public partial class App : Application {
    }
}
