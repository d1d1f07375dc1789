// Stand-in for HighDpiMode and Application.SetHighDpiMode, which the WinForms of net48 lacks: the
// one value Startup uses, and a call that leaves the DPI mode as net48 sets it.
namespace System.Windows.Forms;

internal enum HighDpiMode
{
    SystemAware,
}

internal static class HighDpiModeExtensions
{
    extension(Application)
    {
        /// <summary>Returns false: the mode is not changed.</summary>
        public static bool SetHighDpiMode(HighDpiMode highDpiMode) => false;
    }
}
