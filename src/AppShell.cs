/*
 * A Shell with one item that shows MainPage, built from a template.
 */
namespace pkteachers
{
    public class AppShell : Shell
    {
        public AppShell()
        {
            Items.Add(new ShellContent { ContentTemplate = new DataTemplate(typeof(MainPage)) });
        }
    }
}
