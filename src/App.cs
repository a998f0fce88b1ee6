/*
 * Starts the application with an AppShell as its main page.
 */
namespace pkteachers
{
    public class App : Application
    {
        public App()
        {
            MainPage = new AppShell();
        }
    }
}
