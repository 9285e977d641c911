namespace FenlaTix.Setup
{
    public partial class App : System.Windows.Application
    {
    }
}
