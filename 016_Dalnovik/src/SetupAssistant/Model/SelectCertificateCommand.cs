using System;
using System.Security.Cryptography.X509Certificates;
using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Asks for a certificate from the store named by the StoreName and StoreLocation attributes
    /// (by default the computer's personal store); its thumbprint is kept in the input property
    /// Thumbprint.
    /// </summary>
    [StepCommand(StepType.SelectCertificate)]
    public class SelectCertificateCommand : StepBase
    {
        public SelectCertificateCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        public StoreName StoreName
        {
            get { return (StoreName)Enum.Parse(typeof(StoreName), GetProperty("StoreName", StoreName.My.ToString())); }
        }

        public StoreLocation StoreLocation
        {
            get { return (StoreLocation)Enum.Parse(typeof(StoreLocation), GetProperty("StoreLocation", StoreLocation.LocalMachine.ToString())); }
        }

        protected internal override void Execute()
        {
            VMServices.GetUserInput(this);
        }

        /// <summary>
        /// Done when the chosen certificate is in the store.
        /// </summary>
        protected internal override bool Validate()
        {
            var thumbprint = GetInputProperty("Thumbprint");
            if (string.IsNullOrEmpty(thumbprint))
            {
                return false;
            }

            var store = new X509Store(StoreName, StoreLocation);
            store.Open(OpenFlags.ReadOnly);
            try
            {
                return store.Certificates.Find(X509FindType.FindByThumbprint, thumbprint, false).Count > 0;
            }
            finally
            {
                store.Close();
            }
        }
    }
}
