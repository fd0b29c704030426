using System.Windows;

namespace FXTS2_Watchdog
{
    public partial class App : Application
    {
    }
}
