using System.Windows;

namespace JaldaVo;

public partial class App : Application
{
}
