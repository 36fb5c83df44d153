// Stands in for Licenser of Xceed's WPF DataGrid: the place where a program sets its grid licence key. The
// stand-in only holds the key; WPF's DataGrid, which does the work here, needs none.
namespace Xceed.Wpf.DataGrid
{
    /// <summary>
    /// Holds the grid licence key the program sets before its first grid is made.
    /// </summary>
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }
}
