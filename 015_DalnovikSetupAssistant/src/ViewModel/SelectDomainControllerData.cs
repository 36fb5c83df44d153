/*
 * Offers the current domain's controllers for selection. The constructor shows a one-item
 * placeholder view at once. A BackgroundWorker then enumerates and sorts the controllers. On
 * completion it swaps in a view of the real list, preselects the first controller if nothing was
 * chosen, and starts tracking the view's current item. The chosen name must be non-empty and is
 * added to the step inputs under DomainController.
 */
#region using

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Windows.Data;

using Dalnovik.SetupAssistant.Model;

#endregion

namespace Dalnovik.SetupAssistant.ViewModel
{
	internal class SelectDomainControllerData : DialogData
	{
		private ListCollectionView _domainControllers;

		private string _selectedDomainController;

		public SelectDomainControllerData()
		{
			// Resolved synchronously before the worker starts, so the worker reads a Domain that
			// is already set.
			Domain = Domain.GetCurrentDomain();

			// Dummy exists only to carry a Name for the loading text. It never becomes a
			// selection, since CurrentChanged is attached only to the real view.
			var placeHolders = new List<Dummy> { new Dummy { Name = "Loading domain controllers..." } };
			DomainControllers = new ListCollectionView(placeHolders);

			var worker = new BackgroundWorker();
			worker.DoWork += worker_DoWork;
			worker.RunWorkerCompleted += worker_RunWorkerCompleted;
			worker.RunWorkerAsync();
		}

		public Domain Domain { get; set; }

		public ListCollectionView DomainControllers
		{
			get
			{
				return _domainControllers;
			}
			set
			{
				if (value != _domainControllers)
				{
					_domainControllers = value;
					OnPropertyChanged("DomainControllers");
				}
			}
		}

		public string SelectedDomainController
		{
			get
			{
				return _selectedDomainController;
			}
			set
			{
				if (value != _selectedDomainController)
				{
					_selectedDomainController = value;
					OnPropertyChanged("SelectedDomainController");
				}
			}
		}

		#region DialogData Members

		public override bool Validate(out string message)
		{
			if (String.IsNullOrEmpty(SelectedDomainController))
			{
				message = "You have to select or type the name of a domain controller";
				return false;
			}

			message = string.Empty;
			return true;
		}

		public override void SetUserInput(StepBase stepBase)
		{
			// Adds the value only when the key is absent. A value already in the inputs is kept,
			// and Add can't throw on a duplicate key.
			if (!stepBase.InputProperties.ContainsKey("DomainController"))
			{
				stepBase.InputProperties.Add("DomainController", SelectedDomainController);
			}
		}

		#endregion

		/// <summary>
		/// Runs on the worker thread and passes the sorted list back through e.Result rather than
		/// touching bound properties.
		/// </summary>
		private void worker_DoWork(object sender, DoWorkEventArgs e)
		{
			var domainControllers = Domain.DomainControllers.Cast<DomainController>().ToList();
			domainControllers.Sort(DcComparer);
			e.Result = domainControllers;
		}

		/// <summary>
		/// Orders controllers by name, ignoring case; for example, dc2 sorts before DC3.
		/// </summary>
		private static int DcComparer(DirectoryServer dc1, DirectoryServer dc2)
		{
			return String.Compare(dc1.Name, dc2.Name, StringComparison.OrdinalIgnoreCase);
		}

		private void worker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
		{
			// RunWorkerCompleted is raised through the synchronization context captured when the
			// worker started. When the worker is started on the UI thread, the view swap happens
			// there. If DoWork threw, e.Error is set and the placeholder view stays.
			var domainControllers = e.Error == null ? e.Result as List<DomainController> : null;
			if (domainControllers != null)
			{
				DomainControllers = new ListCollectionView(domainControllers);
				// A name typed before loading finished is not overwritten.
				if (String.IsNullOrEmpty(SelectedDomainController) && domainControllers.Count > 0)
				{
					SelectedDomainController = domainControllers[0].Name;
				}
				// Subscribed after the preselection, so only later moves of the view's current
				// item update SelectedDomainController.
				DomainControllers.CurrentChanged += DomainControllers_CurrentChanged;
			}
		}

		private void DomainControllers_CurrentChanged(object sender, EventArgs e)
		{
			var collection = sender as ListCollectionView;
			if (collection != null)
			{
				var controller = collection.CurrentItem as DomainController;
				if (controller != null)
				{
					SelectedDomainController = controller.Name;
				}
			}
		}

		public class Dummy
		{
			public string Name { get; set; }
		}
	}
}
