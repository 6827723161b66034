using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace XamarinDistributedDB
{
	public partial class App : Application
	{
		public App ()
		{
			InitializeComponent();

			// Constructing MainPage starts node registration and the database sync straight away.
			MainPage = new MainPage();
		}

		protected override void OnStart ()
		{
			// Handle when your app starts
		}

		protected override void OnSleep ()
		{
			// Handle when your app sleeps
		}

		protected override void OnResume ()
		{
			// Handle when your app resumes
		}
	}
}
