/*
 * Takes a share path from the user and passes it to a step as its Share input once it is found to
 * exist.
 */
using System.IO;
using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.ViewModel
{
    /// <summary>
    /// The share (a UNC path) to install to; it must exist.
    /// </summary>
    public class SelectShareData : DialogData
    {
        private string _share;

        public string Share
        {
            get { return _share; }
            set
            {
                if (value != _share)
                {
                    _share = value;
                    OnPropertyChanged("Share");
                }
            }
        }

        public override bool Validate(out string message)
        {
            message = "You have to enter an existing share";
            // Directory.Exists also returns false when the path cannot be reached or read, so the
            // share must be reachable now.
            return !string.IsNullOrEmpty(Share) && Directory.Exists(Share);
        }

        public override void SetUserInput(StepBase stepCommand)
        {
            stepCommand.InputProperties["Share"] = Share;
        }
    }
}
