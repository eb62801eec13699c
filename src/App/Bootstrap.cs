using System.Windows.Forms;

namespace App;

/// <summary>What the Windows Forms program sets up before its first window.</summary>
internal static class Bootstrap
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
