/*
 * Lets the user choose one group policy object from a list loaded by SetupGpoManager. BeginEdit
 * has a UIWorker run GetGpos and pass its name-sorted result to FinishAction, which appends it to
 * the bound Gpos collection. Selection lives in each item's IsSelected flag, and SelectedGPO is
 * the first flagged item. SetUserInput writes that item's name and path to the step inputs.
 */
#region using

using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using Dalnovik.Diagnostics;
using Dalnovik.SetupAssistant.Model;

using GpoInfo = Dalnovik.SetupAssistant.Model.GpoInfo;

#endregion

namespace Dalnovik.SetupAssistant.ViewModel
{
    public class SelectGPOData : DialogData
    {
        public GpoInfo SelectedGPO
        {
            get { return Gpos.FirstOrDefault(info => info.IsSelected); }
        }

        public void SetSelectedGpo(string gpoPath)
        {
            // Clears flags in order until a path matches (ignoring case), flags that item and
            // stops, so items after it are not visited. Every earlier item was cleared, so
            // SelectedGPO then returns the match. With no match, every item ends up unselected.
            foreach (GpoInfo gpoInfo in Gpos)
            {
                gpoInfo.IsSelected = false;

                if (String.Compare(gpoInfo.Path, gpoPath, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    gpoInfo.IsSelected = true;
                    break;
                }
            }
        }

        public UIWorker Worker { get; private set; }

        public ObservableCollection<GpoInfo> Gpos { get; private set; }

        public SelectGPOData()
        {
            Worker = new UIWorker();
            Gpos = new ObservableCollection<GpoInfo>();
        }

        #region DialogData Members

        public override bool Validate(out string message)
        {
            message = "You have to select a GPO";
            return SelectedGPO != null;
        }

        public override void SetUserInput(StepBase stepCommand)
        {
            // Relies on Validate having passed. SelectedGPO is searched again for each of the two
            // reads.
            stepCommand.InputProperties["SelectedGPO"] = SelectedGPO.Name;
            stepCommand.InputProperties["SelectedGPOPath"] = SelectedGPO.Path;
        }

        public override void BeginEdit()
        {
            // GetGpos is handed to the worker as the job, and FinishAction receives its result.
            Worker.Execute(GetGpos, FinishAction, null);
        }

        #endregion DialogData Members

        [SuppressMessage("Microsoft.Portability", "CA1903:UseOnlyApiFromTargetedFramework", MessageId = "System.Collections.ObjectModel.ObservableCollection`1<Dalnovik.SetupAssistant.Model.GpoInfo>.#.ctor(System.Collections.Generic.IEnumerable`1<Dalnovik.SetupAssistant.Model.GpoInfo>)")]
        private ObservableCollection<GpoInfo> GetGpos()
        {
            Tracer.LogEntrance();
            // Sorted by name before wrapping so the list is shown in alphabetical order.
            var gpos = new ObservableCollection<GpoInfo>(SetupGpoManager.GetPolicies().OrderBy(g => g.Name));
            return Tracer.LogExit(gpos);
        }

        private void FinishAction(ObservableCollection<GpoInfo> gpos)
        {
            // Items are appended to the existing collection instead of replacing it, so views
            // bound to Gpos keep the same instance.
            foreach (GpoInfo gpo in gpos)
                Gpos.Add(gpo);

            OnPropertyChanged("Gpos");
        }
    }
}
