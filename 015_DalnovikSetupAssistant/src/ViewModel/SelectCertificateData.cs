/*
 * Lists the certificates of one store when constructed and hands the chosen one's thumbprint to a
 * step as its Thumbprint input; Validate must pass before SetUserInput, which reads the selection.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Dalnovik.SetupAssistant.Model;

namespace Dalnovik.SetupAssistant.ViewModel
{
    /// <summary>
    /// A certificate of the step's store, chosen by the user; its thumbprint is the step's input.
    /// </summary>
    public class SelectCertificateData : DialogData
    {
        private X509Certificate2 _selectedCertificate;

        public SelectCertificateData(StoreName storeName, StoreLocation storeLocation)
        {
            var store = new X509Store(storeName, storeLocation);
            // Opened read-only, and closed in the finally block even when reading the certificates
            // throws.
            store.Open(OpenFlags.ReadOnly);
            try
            {
                // The list is taken once here, so the dialog does not see later changes to the
                // store.
                Certificates = new ReadOnlyCollection<X509Certificate2>(store.Certificates.Cast<X509Certificate2>().ToList());
            }
            finally
            {
                store.Close();
            }
        }

        public ReadOnlyCollection<X509Certificate2> Certificates { get; private set; }

        public X509Certificate2 SelectedCertificate
        {
            get { return _selectedCertificate; }
            set
            {
                // Compares references, so only assigning a different certificate object notifies.
                if (value != _selectedCertificate)
                {
                    _selectedCertificate = value;
                    OnPropertyChanged("SelectedCertificate");
                }
            }
        }

        public override bool Validate(out string message)
        {
            message = "You have to select a certificate";
            // Any certificate of the store passes; its validity or private key is not checked
            // here.
            return SelectedCertificate != null;
        }

        public override void SetUserInput(StepBase stepCommand)
        {
            stepCommand.InputProperties["Thumbprint"] = SelectedCertificate.Thumbprint;
        }
    }
}
