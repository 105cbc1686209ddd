using System.Windows;

namespace DorriRen;

public partial class App : Application
{
}
