// Console host, the start of the app where a phone's platform would be: ConsoleHost SERVER_URL.
// It shows the page as text; typing 1, 2 or 3 presses that button, and the end of input ends it.
using System;
using Xamarin.Forms;

namespace ConsoleHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            Page page = Platform.Start(args[0], app =>
            {
                Label status = app.MainPage.FindByName<Label>("StatusLabel");
                Label inputs = app.MainPage.FindByName<Label>("InputsLabel");
                Console.WriteLine(status.Text);
                for (int i = 1; i <= 3; i++)
                    Console.WriteLine(i + ": " + app.MainPage.FindByName<Button>("b" + i).Text);
                Console.WriteLine("Commands:");
                string shown = "";
                inputs.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName != "Text")
                        return;
                    Console.WriteLine(inputs.Text.Substring(0, inputs.Text.Length - shown.Length - 1));
                    shown = inputs.Text;
                };
                status.PropertyChanged += (sender, e) =>
                {
                    if (e.PropertyName == "Text")
                        Console.WriteLine(status.Text);
                };
            }).MainPage;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                Button button = page.FindByName<Button>("b" + line.Trim());
                if (button != null)
                    Device.BeginInvokeOnMainThread(((IButtonController)button).SendClicked);
            }
        }
    }
}
