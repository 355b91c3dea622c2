using System.Windows;

namespace Selvedor.Setup
{
    public partial class App : Application
    {
    }
}
