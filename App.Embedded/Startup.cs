/*
 * Sets Windows Forms rendering and DPI mode, then runs MainForm's message loop until the form
 * closes.
 */
namespace App.Embedded
{
  internal static class Startup
  {
    [STAThread]
    public static void Main()
    {
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      Application.SetHighDpiMode(HighDpiMode.SystemAware);
      Application.Run(new MainForm());
    }
  }
}
