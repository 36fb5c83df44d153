using System.Windows;

namespace Dalnovik.Adx.UI
{
    /// <summary>
    /// This is a derived type of the KewlButton which houses a specific command instance.
    /// </summary>
    public class CommandButton : KewlButton
    {
        /// <summary>
        /// The command this button runs; null until assigned.
        /// </summary>
        public CommandInstance CommandInstance { get; set; }
    }
}
