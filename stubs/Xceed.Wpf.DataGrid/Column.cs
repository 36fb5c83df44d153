// Stands in for Column and ColumnCollection of Xceed's WPF DataGrid: a column shows the item property named by
// FieldName, Width pixels wide; Index is its place in the grid's columns. Each hands on to a text column of the
// WPF DataGrid behind DataGridControl.
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Windows.Controls;
using System.Windows.Data;

namespace Xceed.Wpf.DataGrid
{
    /// <summary>
    /// One column: the item property it shows (also its header) and its width.
    /// </summary>
    public class Column
    {
        private readonly DataGridTextColumn _gridColumn = new DataGridTextColumn { Width = new DataGridLength(125) };
        private string _fieldName;

        public string FieldName
        {
            get { return _fieldName; }
            set
            {
                _fieldName = value;
                _gridColumn.Header = value;
                _gridColumn.Binding = new Binding(value);
            }
        }

        public double Width
        {
            get { return _gridColumn.Width.Value; }
            set { _gridColumn.Width = new DataGridLength(value); }
        }

        public int Index
        {
            get { return _gridColumn.DisplayIndex; }
        }

        internal DataGridColumn GridColumn
        {
            get { return _gridColumn; }
        }
    }

    /// <summary>
    /// The columns of a DataGridControl, kept in step with the WPF grid's columns.
    /// </summary>
    public class ColumnCollection : ObservableCollection<Column>
    {
        private readonly ObservableCollection<DataGridColumn> _gridColumns;

        internal ColumnCollection(ObservableCollection<DataGridColumn> gridColumns)
        {
            _gridColumns = gridColumns;
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            _gridColumns.Clear();
            foreach (var column in this)
            {
                _gridColumns.Add(column.GridColumn);
            }

            base.OnCollectionChanged(e);
        }
    }
}
