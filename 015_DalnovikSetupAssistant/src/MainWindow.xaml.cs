using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant
{
    /// <summary>
    /// The list of products. Its DataContext is the products (IEnumerable of ProductVM): they are
    /// listed once, and the window asks for their EULAs and opens the product window for the one
    /// whose installation starts.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            DataContextChanged += DataContextChangedHandler;
        }

        private void DataContextChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The products come as a query that makes new view models on each enumeration, so the
            // list and the handlers take the same ones.
            var products = ((IEnumerable<ProductVM>)e.NewValue).ToList();
            foreach (var product in products)
            {
                product.OnShowEula += ShowEulaHandler;
                product.OnStartInstallation += StartInstallationHandler;
                product.ComponentInstallationDisplayed += ComponentInstallationDisplayedHandler;
            }
            productList.ItemsSource = products;
        }

        /// <summary>
        /// Shows the product's EULAs (files under Products) and accepts them when the user agrees;
        /// a product without EULAs is accepted at once.
        /// </summary>
        private void ShowEulaHandler(object sender, ShowEulaEventArgs e)
        {
            var eulas = e.Product.Item.Eula;
            foreach (var eula in eulas)
                VMServices.DisplayHelp(Path.Combine("Products", eula.FileName));

            if (eulas.Count == 0 ||
                MessageBox.Show(this, "Do you accept " + string.Join(", ", eulas.Select(eula => eula.DisplayName)) + "?",
                                e.Product.Item.DisplayName, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                e.Product.AcceptEulaCommand.Execute(null);
            }
        }

        private void StartInstallationHandler(object sender, StartInstalllationEventArgs e)
        {
            var productWindow = new ProductWindow { DataContext = e.Product, Owner = this };
            productWindow.ShowDialog();
        }

        /// <summary>
        /// The steps of a component are validated again when its installation view opens, so it
        /// shows what is done now.
        /// </summary>
        private void ComponentInstallationDisplayedHandler(object sender, EventArgs e)
        {
            var component = ((ProductVM)sender).CurrentComponent;
            if (component != null)
                component.RefreshCommand.Execute(null);
        }
    }
}
