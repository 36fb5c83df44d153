// Stands in for DataGridControl of Xceed's WPF DataGrid: a read-only grid of the objects in ItemsSource with the
// columns given in Columns. It hands both on to a WPF System.Windows.Controls.DataGrid that it shows as its content.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/datagrid", "Xceed.Wpf.DataGrid")]

namespace Xceed.Wpf.DataGrid
{
    /// <summary>
    /// A grid whose rows are the items of ItemsSource and whose columns show the item property each
    /// Column names.
    /// </summary>
    public class DataGridControl : ContentControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(DataGridControl),
                new PropertyMetadata(null, (d, e) => ((DataGridControl)d)._grid.ItemsSource = (IEnumerable)e.NewValue));

        private readonly System.Windows.Controls.DataGrid _grid = new System.Windows.Controls.DataGrid
        {
            AutoGenerateColumns = false,
            IsReadOnly = true
        };

        private readonly ColumnCollection _columns;

        public DataGridControl()
        {
            _columns = new ColumnCollection(_grid.Columns);
            Content = _grid;
        }

        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }

        public ColumnCollection Columns
        {
            get { return _columns; }
        }
    }
}
