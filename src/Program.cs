/*
 * Starts the app by applying project configuration and running MainForm.
 */
using WelsaRix.UI;

namespace WelsaRix;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }
}
