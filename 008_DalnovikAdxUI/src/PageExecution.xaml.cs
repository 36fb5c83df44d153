/*
 * Wizard page that shows results in an Xceed data grid and, on every resize, widens the column
 * whose field is "Result" to fill the width the other columns leave free.
 */
namespace Dalnovik.Adx.UI
{
	using System;
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using Xceed.Wpf.DataGrid;


	/// <summary>
	/// Interaction logic for PageExecution.xaml
	/// </summary>
	public partial class PageExecution : WizardPage
	{
		public PageExecution()
		{
			InitializeComponent();
			dataGridControl1.SizeChanged += dataGridControl1_SizeChanged;
			return;
		}

		private int GetResultColumnIndex()
		{
			// With no "Result" column, FirstOrDefault yields 0, so the first column is the one
			// resized.
			return (from column in dataGridControl1.Columns
					where (string.Compare(column.FieldName, "Result", StringComparison.OrdinalIgnoreCase) == 0)
					select column.Index).FirstOrDefault();
		}

		private void dataGridControl1_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// A grid with zero or one column is left as is.
			if (dataGridControl1.Columns.Count > 1)
			{
				double usedSpace = 14;  // Initial value - space for scrollbar
				int resultColumnIndex = GetResultColumnIndex();

				for (int i = 0; i <= dataGridControl1.Columns.Count - 1; i++)
				{
					if (i != resultColumnIndex)
					{
						usedSpace += dataGridControl1.Columns[i].Width + 3; // Magic number 3 - I am not sure where it comes from.
					}
				}

				// Example: ActualWidth 600 with two other columns of 100 and 150 gives usedSpace
				// 14 + 103 + 153 = 270, so Result gets 330; it never drops below 50.
				dataGridControl1.Columns[resultColumnIndex].Width = Math.Max(dataGridControl1.ActualWidth - usedSpace, 50);
			}
		}

		/// <summary>
		/// Always false, so this page is never left through Next.
		/// </summary>
		public override bool HasNextButton
		{
			get
			{
				return false;
			}
		}
	}
}
