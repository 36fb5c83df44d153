/*
 * Runs the control's Storyboard resource named Animation while the control is enabled and stops it
 * while disabled. The state is applied once when the control loads and again each time IsEnabled
 * flips.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Dalnovik.SetupAssistant.View
{
    /// <summary>
    /// Represents a UserControl that renders a busy animation in a standard WPF application.
    /// </summary>
    public partial class BusyAnimation : UserControl
    {
        #region Fields (1) 

        private Storyboard _animation;

        #endregion Fields 

        #region Constructors (1) 

        /// <summary>
        /// Initializes a new instance of the BusyAnimation class.
        /// </summary>
        public BusyAnimation()
        {
            this.InitializeComponent();
            this.Loaded += this.BusyAnimation_Loaded;
        }

        #endregion Constructors 

        #region Properties (1) 

        private Storyboard Animation
        {
            get
            {
                if (this._animation == null)
                {
                    // Looked up once and cached. FindResource throws if the key is missing, and a
                    // resource that is not a Storyboard leaves null here.
                    this._animation = this.FindResource("Animation") as Storyboard;
                }
                return this._animation;
            }
        }

        #endregion Properties 

        #region Methods (3) 

        // Private Methods (3) 

        private void BusyAnimation_Loaded(object sender, RoutedEventArgs e)
        {
            this.SetAnimationState(this.IsEnabled);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            if (e.Property == UIElement.IsEnabledProperty
                && (bool)e.NewValue != (bool)e.OldValue)
            {
                this.SetAnimationState((bool)e.NewValue);
            }
            // The base call keeps WPF's normal property-change handling for every property.
            base.OnPropertyChanged(e);
        }

        private void SetAnimationState(bool run)
        {
            if (run)
            {
                // Passing true makes the storyboard controllable, which Stop(this) needs in order
                // to halt it later.
                this.Animation.Begin(this, true);
            }
            else if (!run)
            {
                this.Animation.Stop(this);
            }
        }

        #endregion Methods 
    }
}
