using System;
using System.Collections.Generic;
using System.Windows.Input;
using System.Windows.Data;
using Dalnovik.SetupAssistant.Model;
using Dalnovik.DependencyManagement;

namespace Dalnovik.SetupAssistant.ViewModel
{
    class ProductVM : ViewModelBase
    {
        #region Members

        readonly Product _product;
        bool _isDone;
        bool _isValidated;
        ProductDisplayState _productDisplayState;

        #endregion

        #region Properties

        public ListCollectionView Components { get; private set; }

        public LicenseVM License { get; private set; }

        public Product Item
        {
            get { return _product; }
        }

        public ComponentVM NextComponent
        {
            get
            {
                // This returns null on the last component and while the cursor is before the first
                // item.
                if (Components.CurrentPosition < Components.Count - 1)
                    return (ComponentVM)Components.GetItemAt(this.Components.CurrentPosition + 1);
                return null;
            }
        }

        public ICommand StartInstallationCommand
        {
            get
            {
                // Each read of a command property creates a new RelayCommand instance.
                return new RelayCommand((x) => StartInstallation());
            }
        }

        public ICommand AcceptEulaCommand
        {
            get
            {
                return new RelayCommand((x) => AcceptEula());
            }
        }

        public ICommand DisplayProductIntroductionCommand
        {
            get
            {
                return new RelayCommand((x) => VMServices.DisplayHelp(Item.StartPageFile), (x) => !String.IsNullOrEmpty(Item.StartPageFile));
            }
        }

        public ICommand ShowCurrentComponent
        {
            get
            {
                return new RelayCommand((x) => ProductDisplayState = ProductDisplayState.CurrentComponentInstallation, (x) => CanShowCurrentComponent);
            }
        }

        [DependsOn("IsNotDone")]
        [DependsOn("ProductIsInMenuMode")]
        public bool CanShowCurrentComponent
        {
            get { return IsNotDone && ProductIsInMenuMode && CurrentComponent != null; }
        }

        public bool HasAcceptedEula { get; set; }

        public ICommand SkipCurrentComponent
        {
            get
            {
                // Skipping is blocked once done, because SkipComponent dereferences
                // CurrentComponent.
                return new RelayCommand((x) => SkipComponent(), (x) => { return !IsDone; });
            }
        }

        public ICommand MoveBackCommand
        {
            get
            {
                return new RelayCommand((x) => MoveBack(), (x) => CanMoveBack);
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public ICommand FinishCommand
        {
            get
            {
                return new RelayCommand((x) => Finish(), (x) => IsDone);
            }
        }

        [DependsOn("CurrentComponent")]
        public bool IsCurrentComponentLastComponent
        {
            // This stays true after the product is done, because the cursor remains on the last
            // item.
            get { return Components.CurrentPosition == Components.Count - 1; }
        }

        [DependsOn("CurrentComponent")]
        public string NextComponentCaption
        {
            get
            {
                // This guard keeps NextComponent from being dereferenced when it is null on the
                // last component.
                if (IsCurrentComponentLastComponent)
                    return "Skip";

                return "Skip to " + this.NextComponent.Item.DisplayName;
            }
        }

        [DependsOn("CurrentComponent")]
        public bool IsCurrentComponentFirstComponent
        {
            get
            {
                return this.Components.CurrentPosition == 0;
            }
        }

        [DependsOn("ProductIsInComponentInstallMode")]
        [DependsOn("IsCurrentComponentFirstComponent")]
        public bool CanGoBack
        {
            get
            {
                // Unlike CanMoveBack, this also requires more than one component while in
                // installation view. With a single component, going back from that view is not
                // offered unless the cursor is past the first item.
                return (this.ProductIsInComponentInstallMode && !this.ProductHasSingleComponent) || !this.IsCurrentComponentFirstComponent;
            }
        }

        public ComponentVM CurrentComponent
        {
            get
            {
                if (Components.CurrentItem != null && !IsDone)
                    return (ComponentVM)Components.CurrentItem;
                return null;
            }
        }

        [DependsOn("ProductDisplayState")]
        public bool ProductIsInMenuMode
        {
            get { return this.ProductDisplayState == ProductDisplayState.ComponentMenu; }
        }

        [DependsOn("ProductDisplayState")]
        public bool ProductIsInComponentInstallMode
        {
            get { return this.ProductDisplayState == ProductDisplayState.CurrentComponentInstallation; }
        }

        public ProductDisplayState ProductDisplayState
        {
            get { return this._productDisplayState; }
            set
            {
                if (value != this._productDisplayState)
                {
                    this._productDisplayState = value;
                    this.OnPropertyChanged("ProductDisplayState");

                    // ComponentInstallationDisplayed is raised only on an actual change into the
                    // installation state, not when that state is set again.
                    if (value == ProductDisplayState.CurrentComponentInstallation)
                    {
                        if (this.ComponentInstallationDisplayed != null)
                            this.ComponentInstallationDisplayed(this, new EventArgs());
                    }
                }
            }
        }

        private bool CanMoveBack
        {
            get
            {
                // Going back is allowed from any non-menu view, or from the menu when the cursor
                // is not on the first component.
                return this.ProductDisplayState != ProductDisplayState.ComponentMenu || !this.IsCurrentComponentFirstComponent;
            }
        }

        public bool IsDone
        {
            get { return _isDone; }
            set
            {
                if (value != _isDone)
                {
                    _isDone = value;
                    OnPropertyChanged("IsDone");
                }
            }
        }

        [DependsOn("IsDone")]
        public bool IsNotDone
        {
            get { return !IsDone; }
        }

        public bool ProductHasSingleComponent
        {
            get { return Components.Count == 1; }
        }

        #endregion

        #region Constructors

        public ProductVM(Product product)
        {
            _product = product;

            var items = new List<ComponentVM>();

            if (product.RequiresLicense)
                License = new LicenseVM(product);

            foreach (var c in _product.Components)
            {
                var comp = new ComponentVM(c, this);

                comp.ComponentCompleted += new EventHandler<EventArgs>(ComponentVMComponentCompleted);
                items.Add(comp);
            }
            Components = new ListCollectionView(items);

            // Initialize requires at least one component in the product.
            Initialize();
        }

        #endregion

        #region Events

        public event EventHandler<EventArgs> EulaAccepted;
        public event EventHandler<EventArgs> InstallationFinished;
        public event EventHandler<EventArgs> ComponentInstallationDisplayed;

        public event EventHandler<StartInstalllationEventArgs> OnStartInstallation;
        public event EventHandler<ShowEulaEventArgs> OnShowEula;

        #endregion

        #region Methods

        void AcceptEula()
        {
            HasAcceptedEula = true;
            if (EulaAccepted != null)
                EulaAccepted(this, new EventArgs());
        }

        internal void SetActiveComponent(ComponentVM component)
        {
            var i = this.Components.IndexOf(component);
            if (i != -1)
            {
                var ci = this.Components.CurrentPosition;

                // While the product is done, CurrentComponent is null but the cursor still sits on
                // the last item. Adding one treats the position as one past the end. For example,
                // with 3 components done, ci becomes 3, so clicking index 1 runs MoveBack twice:
                // the first call only clears IsDone, and the second moves to index 1.
                if (CurrentComponent == null)
                    ci++;

                // If clicking the current component, show it
                if (i == ci)
                {
                    this.ShowCurrentComponent.Execute(null);
                }
                // If clicking a previous component, move back and show menu.
                else if (ci > i)
                {
                    var dif = ci - i;
                    // Each MoveBack steps one position, so it runs dif times. This only moves the
                    // cursor while the menu is shown. From the installation view, the first call
                    // just returns to the menu.
                    for (var p = 0; p <= dif - 1; p++)
                        MoveBackCommand.Execute(null);
                    return;
                }
                // If clicking a future component, skip forward to it, and show menu.
                else if (ci < i)
                {
                    var dif = i - ci;
                    // Each skip marks the current component as skipped unless it is completed,
                    // then advances one position. This lands on index i with the menu shown.
                    for (var p = 0; p <= dif - 1; p++)
                         SkipCurrentComponent.Execute(null);
                }
            }
        }

        void Finish()
        {
            if (InstallationFinished != null)
            {
                InstallationFinished(this, new EventArgs());
            }

            // Tracing reverts after the finished handlers run. StartInstallation switches tracing
            // to this product.
            TracerExtensions.RevertToGeneralTracing();
        }

        public void StartInstallation()
        {
            TracerExtensions.StartProductTracing(this._product.Id);

            // The EULA handler may accept synchronously. If it does, HasAcceptedEula is already
            // true at the next check, and the installation starts in the same call.
            if (!this.HasAcceptedEula && OnShowEula != null)
                OnShowEula(this, new ShowEulaEventArgs(this));

            if (this.HasAcceptedEula && OnStartInstallation != null)
            {
                if (this.HasAcceptedEula)
                {
                    // Every start resets progress to the first component. Validate runs the step
                    // validation only once per instance.
                    Initialize();
                    Validate();

                    OnStartInstallation(this, new StartInstalllationEventArgs(this));
                }
            }
        }

        void ComponentVMComponentCompleted(object sender, EventArgs e)
        {
            // If we only have a single component, skip the list and finish up
            if (this.ProductHasSingleComponent)
            {
                Finish();
                return;
            }

            MoveToNextComponent();

            //// When a component is finished, the menu should be shown, to signal the status.
            this.ProductDisplayState = ProductDisplayState.ComponentMenu;
        }

        void SkipComponent()
        {
            // A completed component keeps its completed state and is never marked skipped.
            // CurrentComponent is non-null here only because the command's CanExecute requires
            // !IsDone.
            if (!this.CurrentComponent.IsCompleted)
                this.CurrentComponent.IsSkipped = true;

            this.MoveToNextComponent();

            //// When a component is skipped, the menu should be shown, to signal the status.
            this.ProductDisplayState = ProductDisplayState.ComponentMenu;
        }

        void MoveToNextComponent()
        {
            this.CurrentComponent.IsActive = false;
            // The last component sets IsDone instead of moving the cursor. The cursor stays on the
            // last item, and CurrentComponent reads null from then on.
            if (this.IsCurrentComponentLastComponent)
            {
                // A single-component product finishes immediately without ever setting IsDone.
                if (this.ProductHasSingleComponent)
                {
                    Finish();
                    return;
                }
                IsDone = true;
            }
            else
            {
                Components.MoveCurrentToNext();
                this.CurrentComponent.IsActive = true;
                this.CurrentComponent.IsSkipped = false;
            }
            OnPropertyChanged("CurrentComponent");
        }

        public void Initialize()
        {
            // IsDone must be cleared first, because CurrentComponent returns null while the
            // product is done and the IsActive line below would then fail.
            IsDone = false;
            foreach (ComponentVM c in Components)
            {
                c.IsActive = false;
                c.IsSkipped = false;
            }

            Components.MoveCurrentToFirst();

            // This requires at least one component. With an empty product, CurrentComponent is
            // null and this line throws.
            this.CurrentComponent.IsActive = true;
            // A product with one component opens directly in its installation view instead of the
            // menu.
            this.ProductDisplayState = this.ProductHasSingleComponent ? ProductDisplayState.CurrentComponentInstallation : ProductDisplayState.ComponentMenu;
        }

        void MoveBack()
        {

            if (this.ProductDisplayState == ProductDisplayState.ComponentMenu)
            {
                // Going back from the done state only clears IsDone. The last component becomes
                // current again without moving the cursor.
                if (IsDone)
                {
                    IsDone = false;
                }
                else if (!IsCurrentComponentFirstComponent)
                {
                    this.CurrentComponent.IsActive = false;
                    Components.MoveCurrentToPrevious();
                }
                // This runs in both branches, so the component returned to is always reactivated
                // and un-skipped.
                this.CurrentComponent.IsActive = true;
                this.CurrentComponent.IsSkipped = false;
                OnPropertyChanged("CurrentComponent");
            }
            else
            {
                this.ProductDisplayState = ProductDisplayState.ComponentMenu;
            }
        }

        public void Validate()
        {
            // Validation of every component's steps happens once. Later starts do not repeat it.
            if (!_isValidated)
            {
                foreach (ComponentVM component in Components)
                    component.Item.ValidateSteps();

                _isValidated = true;
            }
        }

        #endregion
    }

    class ShowEulaEventArgs : EventArgs
    {
        public ProductVM Product { get; set; }

        public ShowEulaEventArgs(ProductVM product)
        {
            this.Product = product;
        }
    }

    class StartInstalllationEventArgs : EventArgs
    {
        public ProductVM Product { get; private set; }

        public StartInstalllationEventArgs(ProductVM product)
        {
            this.Product = product;
        }
    }
}
