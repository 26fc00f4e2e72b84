using System.Windows;

namespace WeldaZa
{
    public partial class App : Application
    {
    }
}
