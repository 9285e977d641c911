namespace FenlaTix.Setup {
    /// <summary>
    /// App
    /// </summary>
    public partial class App : System.Windows.Application {
    }
}
