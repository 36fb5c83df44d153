/*
 * Lets the user pick a container of the computer's domain and hands its LDAP path to a step.
 * ActiveDirectoryBrowserVM owns the tree root and the selection; each DirectoryContainerVM holds
 * one container and a reference back to the browser, so selecting a node in the tree sets the
 * browser's SelectedItem, which Validate checks before SetUserInput reads it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dalnovik.DependencyManagement;
using Dalnovik.Identity;
using Dalnovik.Net.ActiveDirectory;
using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.ViewModel
{
    /// <summary>
    /// The directory tree of the computer's domain (organizational units and containers) to pick
    /// an LDAP path from. The domain is read when the tree is first shown, each container's
    /// children when it is first expanded.
    /// </summary>
    public class ActiveDirectoryBrowserVM : DialogData
    {
        private ReadOnlyCollection<DirectoryContainerVM> _items;
        private DirectoryContainerVM _selectedItem;

        public ReadOnlyCollection<DirectoryContainerVM> Items
        {
            get
            {
                // Built on the first read only, so the domain is looked up once and later reads
                // return the same one-node collection.
                if (_items == null)
                {
                    var domain = DomainIdentity.FromCurrentComputer();
                    var root = new ActiveDirectoryContainer(domain.LdapPath.Value, domain.DnsName.Value, null);
                    _items = new List<DirectoryContainerVM> { new DirectoryContainerVM(root, this) }.AsReadOnly();
                }
                return _items;
            }
        }

        /// <summary>
        /// The container selected in the tree, or null.
        /// </summary>
        public DirectoryContainerVM SelectedItem
        {
            get { return _selectedItem; }
            set
            {
                // Setting the same node again raises no notification.
                if (value != _selectedItem)
                {
                    _selectedItem = value;
                    OnPropertyChanged("SelectedItem");
                }
            }
        }

        public override bool Validate(out string message)
        {
            message = "You have to select a container";
            return SelectedItem != null;
        }

        public override void SetUserInput(StepBase stepCommand)
        {
            // Relies on Validate having passed: with no selection, SelectedItem.Path throws a
            // NullReferenceException.
            stepCommand.InputProperties["LdapPath"] = SelectedItem.Path;
        }
    }

    /// <summary>
    /// One container of the tree; selecting it makes it the browser's SelectedItem.
    /// </summary>
    public class DirectoryContainerVM : NotifyObjectBase
    {
        private readonly ActiveDirectoryContainer _container;
        private readonly ActiveDirectoryBrowserVM _browser;
        private ReadOnlyCollection<DirectoryContainerVM> _children;
        private bool _isSelected;

        public DirectoryContainerVM(ActiveDirectoryContainer container, ActiveDirectoryBrowserVM browser)
        {
            _container = container;
            _browser = browser;
        }

        public string Name
        {
            get { return _container.Name; }
        }

        public string Path
        {
            get { return _container.LdapPath; }
        }

        public ReadOnlyCollection<DirectoryContainerVM> Children
        {
            get
            {
                // Queried on the first read and cached, so expanding a node again does not reload
                // its children, and changes in the directory after that are not seen.
                return _children ?? (_children = _container.GetOUs(true).Select(child => new DirectoryContainerVM(child, _browser)).ToList().AsReadOnly());
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Deselecting leaves the browser's SelectedItem as it was; only selecting a node
                // replaces it, and the notification is raised on every set.
                _isSelected = value;
                if (value)
                    _browser.SelectedItem = this;
                OnPropertyChanged("IsSelected");
            }
        }
    }
}
