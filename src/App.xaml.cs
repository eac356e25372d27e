using System.Windows;
using NorbedexLibrary.Utility;

namespace Norbedex.Game.Launcher
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		public App()
		{
			// Set in the constructor so it runs before StartupUri opens MainWindow.
			SD.NewsAPIBase = "http://news-server.example:7780";
		}
	}
}
