using System;
using System.ComponentModel;
using Dalnovik.DependencyManagement;

namespace Dalnovik.SetupAssistant.ViewModel
{
    /// <summary>
    /// Runs slow work (directory look-ups) off the UI thread and hands its result back on the
    /// thread that started it; IsWorking is true meanwhile, for a busy animation to bind to.
    /// </summary>
    public class UIWorker : NotifyObjectBase
    {
        private bool _isWorking;

        public bool IsWorking
        {
            get { return _isWorking; }
            private set
            {
                if (value != _isWorking)
                {
                    _isWorking = value;
                    OnPropertyChanged("IsWorking");
                }
            }
        }

        /// <summary>
        /// Runs work on a background thread, then finished with its result. When work throws,
        /// failed gets the exception; without a failed handler the error is shown to the user.
        /// </summary>
        public void Execute<T>(Func<T> work, Action<T> finished, Action<Exception> failed)
        {
            var worker = new BackgroundWorker();
            worker.DoWork += (sender, e) => e.Result = work();
            worker.RunWorkerCompleted += (sender, e) =>
                {
                    IsWorking = false;
                    if (e.Error == null)
                        finished((T)e.Result);
                    else if (failed != null)
                        failed(e.Error);
                    else
                        VMServices.DisplayError(e.Error, string.Empty);
                };
            IsWorking = true;
            worker.RunWorkerAsync();
        }
    }
}
