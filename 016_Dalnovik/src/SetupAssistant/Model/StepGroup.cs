/*
 * A named group of setup steps that can be shown or hidden, and which falls back to its Id when no
 * display name has been set.
 */
using System.Collections.ObjectModel;

namespace Dalnovik.SetupAssistant.Model
{
    public class StepGroup
    {
        private string _displayName;

        public StepGroup()
        {
            // The collection is created here and has no public setter, so callers always get a
            // non-null list to fill.
            Steps = new Collection<StepBase>();
        }

        public string Id { get; set; }

        public Collection<StepBase> Steps { get; private set; }

        public string Title { get; set; }

        /// <summary>
        /// If the stored display name is null or empty, the Id is returned instead, so the group's
        /// ToString output is never blank unless the Id is too.
        /// </summary>
        public string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(_displayName))
                {
                    return _displayName;
                }

                return Id;
            }
            set { _displayName = value; }
        }

        public bool IsVisible { get; set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }
}
