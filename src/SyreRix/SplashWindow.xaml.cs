using System.Windows;

namespace SyreRix
{
	/// <summary>
	/// The splash: ProductLogo and one mark per loading stage of the launcher that it shows.
	/// </summary>
	public partial class SplashWindow : Window
	{
		public SplashWindow(StartupLauncher launcher)
		{
			InitializeComponent();
			launcher.ConfigureSplashWindow(this);
			DataContext = launcher;
		}
	}
}
