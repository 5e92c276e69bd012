using System.Windows;

namespace JalvoDex
{
    public partial class App : Application
    {
    }
}
