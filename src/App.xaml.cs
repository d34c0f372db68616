using System.Windows;

namespace LorneRia.App
{
    public partial class App : Application
    {
    }
}
