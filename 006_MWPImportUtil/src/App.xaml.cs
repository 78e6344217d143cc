using System.Windows;
using System.Windows.Threading;

namespace MWPImportUtil
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : System.Windows.Application
    {
    }
}
