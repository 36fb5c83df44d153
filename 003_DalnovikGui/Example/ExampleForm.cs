using System;
using System.Drawing;
using System.Windows.Forms;

namespace Dalnovik.Gui.Example
{
	/// <summary>
	/// The controls of Dalnovik.Gui on one form, as a program puts them: a help container around a
	/// collapsible panel (a nullable number and a button), a tree and a grid. The help pane shows
	/// the help of the control under the mouse; the form's bounds and the pane's open state are kept
	/// in the user's registry.
	/// </summary>
	internal class ExampleForm : Form
	{
		[STAThread]
		private static void Main()
		{
			GuiPersistance.InitializeGuiPersistance(@"Software\Dalnovik\Gui Example");
			Application.Run(new ExampleForm());
		}

		private ExampleForm()
		{
			Name = "ExampleForm";
			Text = "Dalnovik.Gui example";
			ClientSize = new Size(600, 360);

			var retries = new NullableIntField { Text = "Retry computers that did not answer", Maximum = 10, Value = 3, Location = new Point(8, 8), Width = 300, Tag = "Tick to retry, and set how often." };
			var status = new Label { Location = new Point(130, 48), AutoSize = true };
			var apply = new KewlButton { Text = "Apply", Location = new Point(8, 40), Size = new Size(100, 34), Tag = "Applies the retry setting." };
			apply.Click += (sender, e) => status.Text = retries.Value == null ? "No retries" : retries.Value + " retries";
			var panel = new KewlPanel { Text = "Schedule", Dock = DockStyle.Top, Height = 120, Tag = "Click the header to collapse or expand." };
			panel.ContainerPanel.Controls.AddRange(new Control[] { retries, apply, status });

			var tree = new KewlTreeView { Dock = DockStyle.Left, Width = 150, Tag = "The computers to work on." };
			var computers = new KewlTreeNode("Computers", SystemIcons.Information.ToBitmap());
			computers.Nodes.Add(new KewlTreeNode("PC1", SystemIcons.Shield.ToBitmap()));
			tree.Nodes.Add(computers);
			tree.ExpandAll();

			var grid = new KewlGrid { Dock = DockStyle.Fill };
			grid.Columns.Add("Computer", "Computer");
			grid.Columns.Add("State", "State");
			grid.Rows.Add("PC1", "Online");
			grid.Rows.Add("PC2", "Offline");
			grid.DisplayingCellHelp += delegate(int column, int row, out string helpText) { helpText = row < 0 ? "Click to sort." : "Computer " + grid.Rows[row].Cells[0].Value + " is " + grid.Rows[row].Cells[1].Value + "."; };

			var help = new KewlHelpContainer { Name = "help", Dock = DockStyle.Fill, HelpHeader = "Help" };
			// Docking takes the controls from the last added: the panel spans the top, the tree the left.
			help.ClientPanel.Controls.AddRange(new Control[] { grid, tree, panel });
			Controls.Add(help);

			Load += (sender, e) => GuiPersistance.LoadFormState(this);
			FormClosing += (sender, e) => GuiPersistance.SaveFormState(this);
		}
	}
}
