using System.Windows;

namespace AlroNix.TimeClock;

public partial class App : Application
{
}
