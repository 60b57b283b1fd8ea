using System.Windows;

namespace QUARENEX
{
    public partial class App : Application
    {
    }
}
