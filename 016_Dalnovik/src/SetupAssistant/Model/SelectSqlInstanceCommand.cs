using Dalnovik.SetupAssistant.ViewModel;

namespace Dalnovik.SetupAssistant.Model
{
    /// <summary>
    /// Asks for a SQL Server instance ("SERVER\INSTANCE"), kept in the input property DatabaseInstance.
    /// </summary>
    [StepCommand(StepType.SelectSqlInstance)]
    public class SelectSqlInstanceCommand : StepBase
    {
        public SelectSqlInstanceCommand(Component parentComponent, string path)
            : base(parentComponent, path)
        {
        }

        public string DatabaseInstance
        {
            get { return GetInputProperty("DatabaseInstance"); }
        }

        protected internal override void Execute()
        {
            VMServices.GetUserInput(this);
        }

        /// <summary>
        /// Done once an instance is chosen.
        /// </summary>
        protected internal override bool Validate()
        {
            return !string.IsNullOrEmpty(DatabaseInstance);
        }
    }
}
