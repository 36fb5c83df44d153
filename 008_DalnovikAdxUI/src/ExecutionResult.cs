/*
 * Bindable record of one execution against an ADComputer, holding the target, a status, a result
 * string and a timestamp. Each setter raises PropertyChanged only when the new value differs from
 * the stored one. A new instance begins in the InProgress status.
 */
using System;
using System.ComponentModel;

namespace Dalnovik.Adx.UI {
   public class ExecutionResult : INotifyPropertyChanged {

      private ADComputer _computer;
      public ADComputer Computer {
         get {
            return _computer;
         }
         set {
            if (value != _computer) {
               _computer = value;
               OnPropertyChanged("Computer");
            }
         }
      }

      private ExecutionResultStatus _executionStatus;
      /// <summary>
      /// The timestamp can be written only through this method, and the Timestamp property exposes
      /// it only as text.
      /// </summary>
      public void SetTimestamp(DateTime timestamp) {
         {
            if (timestamp != _timestamp) {
               _timestamp = timestamp;
               OnPropertyChanged("Timestamp");
            }
         }
      }


      /// <summary>
      /// Formatted with the current culture's default pattern, and it shows DateTime's default
      /// value until SetTimestamp is called.
      /// </summary>
      public string Timestamp {
         get {
            return _timestamp.ToString();
         }
      }

      private string _result;
      public string Result {
         get {
            return _result;
         }
         set {
            if (value != _result) {
               _result = value;
               OnPropertyChanged("Result");
            }
         }
      }

      public ExecutionResultStatus Status {
         get {
            return _executionStatus;
         }
         set {
            if (value != _executionStatus) {
               _executionStatus = value;
               OnPropertyChanged("Status");
            }
         }
      }

      /// <summary>
      /// Assigning through the properties runs the same change check, but no handler can be
      /// attached yet, so nothing is raised here.
      /// </summary>
      public ExecutionResult(ADComputer computer) {
         Computer = computer;
         Status = ExecutionResultStatus.InProgress;
      }


      public event PropertyChangedEventHandler PropertyChanged;

      private void OnPropertyChanged(string info) {
         if (PropertyChanged != null) {
            PropertyChanged(this, new PropertyChangedEventArgs(info));
         }
      }

      private DateTime _timestamp;
   }
}
