#nullable disable
namespace App.Embedded
{
  /// <summary>
  /// These settings take effect only if they run before the first window or control is created.
  /// </summary>
  internal static class Startup
  {
    [global::System.STAThread]
    public static void Main()
    {
      global::System.Windows.Forms.Application.EnableVisualStyles();
      global::System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
      global::System.Windows.Forms.Application.SetHighDpiMode(global::System.Windows.Forms.HighDpiMode.SystemAware);
      global::System.Windows.Forms.Application.Run(new MainForm());
    }
  }
}
