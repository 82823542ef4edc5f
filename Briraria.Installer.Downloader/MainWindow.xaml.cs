/*
 * Installs or updates the "gordon-installer" package from the public feed into the user scope,
 * then starts its UI executable from the installed folder and ends this process. The click handler
 * creates an installer session and sets its feed and then its scope before the package installer
 * is built from it. The handler installs only when the package reports that it can be installed or
 * updated; otherwise it launches the copy that is already installed.
 */
namespace Briraria.Installer.Downloader
{
	using Briraria.Installer.Common;
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Windows;

	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		private UpdateContext _context;
		public string InstallerText = "Click on the button to install the BRIRARIA Gordon Installer";

		public MainWindow()
		{
			this.InitializeComponent();
			this.progressBar.Visibility = Visibility.Hidden;
		}

		public bool ShowLoader { get; set; }

		private async void Install(object sender, RoutedEventArgs e)
		{
			// The button stays disabled until the finally block, so a second click can't start
			// another install while this one runs.
			this.button.IsEnabled = false;
			try
			{
				var session = await InstallerSession.Create("Gordon Installer");
				session.CurrentFeed = await session.Provider.ByName(Constants.PublicFeedName);
				session.AssertCurrentFeed().PackageFeed.NonInteractive = true;
				session.CurrentScope = await InstallerScope.ById(Constants.UserScopeId);
				PackageInstaller installer = new(session);
				this.progressBar.Visibility = Visibility.Visible;
				Package package = (await installer.ListPackages(true)).Where(o => o.Id == "gordon-installer").FirstOrDefault();
				if (package is not null)
				{
					if (package.CanInstall || package.CanUpdate)
					{
						// The list is fetched again after installing so the package object
						// reflects the new install state, including InstalledFolder used below.
						await installer.Install(package, null);
						package = (await installer.ListPackages(true)).Where(o => o.Id == "gordon-installer").FirstOrDefault();
					}

					Process.Start(new ProcessStartInfo()
					{
						FileName = Path.Combine(package.InstalledFolder.FullName, "Briraria.Installer.UI.exe")
					});
					// Ends this process once the UI has been started, so nothing after this line
					// runs.
					Environment.Exit(0);
				}
				else
				{
					MessageBox.Show("Cannot find package BRIRARIA Gordon Installer");
				}
			}
			catch (Exception ex)
			{
				// Any failure in creating the session, selecting the feed or scope, listing or
				// installing is shown by its message, and the finally block then restores the
				// button and hides the progress bar.
				MessageBox.Show(ex.Message);
			}
			finally
			{
				this.button.IsEnabled = true;
				this.progressBar.Visibility = Visibility.Hidden;
			}
		}
	}
}
