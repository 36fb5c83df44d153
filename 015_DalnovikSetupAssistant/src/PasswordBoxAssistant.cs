/*
 * Makes a PasswordBox's text bindable through attached properties, since its Password is not a
 * dependency property. BindPassword turns syncing on by hooking PasswordChanged, and BoundPassword
 * carries the text both ways. The private UpdatingPassword flag marks changes that came from
 * typing so they are not written back into the box. Typed text flows through HandlePasswordChanged
 * into BoundPassword, while a new value from the binding flows through OnBoundPasswordChanged into
 * box.Password.
 */
using System.Windows;
using System.Windows.Controls;

namespace Dalnovik.SetupAssistant
{
    public static class PasswordBoxAssistant
    {
        public static readonly DependencyProperty BindPassword = DependencyProperty.RegisterAttached(
          "BindPassword", typeof(bool), typeof(PasswordBoxAssistant),
          new PropertyMetadata(false, OnBindPasswordChanged));

        /// <summary>
        /// The metadata does not request two-way binding by default, so a binding that should
        /// receive typed text has to set Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty BoundPassword =
            DependencyProperty.RegisterAttached("BoundPassword", typeof(string), typeof(PasswordBoxAssistant),
                new FrameworkPropertyMetadata(string.Empty, OnBoundPasswordChanged));

        private static readonly DependencyProperty UpdatingPassword =
            DependencyProperty.RegisterAttached("UpdatingPassword", typeof(bool), typeof(PasswordBoxAssistant));

        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            PasswordBox box = d as PasswordBox;

            // only handle this event when the property is attached to a PasswordBox
            // and when the BindPassword attached property has been set to true
            if (box == null || !GetBindPassword(d))
            {
                // A BoundPassword value set while BindPassword is still false is not copied into
                // the box, even after binding is turned on later.
                return;
            }

            // avoid recursive updating by ignoring the box's changed event
            box.PasswordChanged -= HandlePasswordChanged;

            string newPassword = (string)e.NewValue;

            // True only while HandlePasswordChanged is pushing typed text, and in that case the
            // box already holds this value.
            if (!GetUpdatingPassword(box))
            {
                box.Password = newPassword;
            }

            // Because of the removal above, this re-add leaves exactly one subscription.
            box.PasswordChanged += HandlePasswordChanged;
        }

        private static void OnBindPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            // when the BindPassword attached property is set on a PasswordBox,
            // start listening to its PasswordChanged event

            PasswordBox box = dp as PasswordBox;

            if (box == null)
            {
                return;
            }

            // OldValue is false the first time, from the registered default, so a first set only
            // subscribes.
            bool wasBound = (bool)(e.OldValue);
            bool needToBind = (bool)(e.NewValue);

            if (wasBound)
            {
                box.PasswordChanged -= HandlePasswordChanged;
            }

            if (needToBind)
            {
                box.PasswordChanged += HandlePasswordChanged;
            }
        }

        private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
        {
            // OnBindPasswordChanged hooks this handler only on PasswordBox instances.
            PasswordBox box = sender as PasswordBox;

            // set a flag to indicate that we're updating the password
            SetUpdatingPassword(box, true);
            // push the new password into the BoundPassword property
            SetBoundPassword(box, box.Password);
            // When the value changed, SetBoundPassword ran OnBoundPasswordChanged synchronously
            // under the flag, so clearing it here lets later values from the binding reach the
            // box.
            SetUpdatingPassword(box, false);
        }

        public static void SetBindPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(BindPassword, value);
        }

        public static bool GetBindPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(BindPassword);
        }

        public static string GetBoundPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(BoundPassword);
        }

        public static void SetBoundPassword(DependencyObject dp, string value)
        {
            dp.SetValue(BoundPassword, value);
        }

        private static bool GetUpdatingPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(UpdatingPassword);
        }

        private static void SetUpdatingPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(UpdatingPassword, value);
        }
    }
}
