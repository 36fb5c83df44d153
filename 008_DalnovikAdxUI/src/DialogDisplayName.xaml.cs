/*
 * Modal window that asks for a display name and binds its controls to itself. The typed text is
 * kept in DisplayName, and the OK handler closes the window with DialogResult set to true.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;


namespace Dalnovik.Adx.UI {
   /// <summary>
   /// Interaction logic for DialogDisplayName.xaml
   /// </summary>
   public partial class DialogDisplayName : Window, INotifyPropertyChanged {
      public DialogDisplayName() {
         InitializeComponent();
         // The window is its own binding source, so the XAML binds straight to DisplayName and
         // IsInputOk.
         DataContext = this;
         txtDisplayName.Focus();
      }

      private string displayName;
      public string DisplayName {
         get {
            return displayName;
         }
         set {
            if (value != displayName) {
               displayName = value;
               if (PropertyChanged != null) {
                  PropertyChanged(this, new PropertyChangedEventArgs("DisplayName"));
                  // IsInputOk is derived from DisplayName, so its change has to be announced here
                  // too, or bindings to it would keep the stale value.
                  PropertyChanged(this, new PropertyChangedEventArgs("IsInputOk"));
               }
            }
         }
      }

      /// <summary>
      /// False only for null or empty text, so whitespace such as " " counts as valid.
      /// </summary>
      public bool IsInputOk {
         get {
            return !String.IsNullOrEmpty(DisplayName);
         }
      }

      public event PropertyChangedEventHandler PropertyChanged;

      private void btnOk_Click(object sender, RoutedEventArgs e) {
         DialogResult = true;
         Close();
      }
   }
}
