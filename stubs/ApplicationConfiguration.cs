// Stand-in (net48 only) for ApplicationConfiguration, which the Windows Forms source generator
// writes into every .NET project and which .NET Framework 4.8 lacks.
using System.Windows.Forms;

namespace WelsaRix;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
