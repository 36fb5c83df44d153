using Dalnovik.DependencyManagement;

namespace Dalnovik.SetupAssistant.ViewModel
{
    /// <summary>
    /// Base of the view models: change notification, where a change also notifies the properties
    /// that name the changed one in a [DependsOn] attribute.
    /// </summary>
    public abstract class ViewModelBase : NotifyObjectBase
    {
        protected ViewModelBase()
        {
            PropertyDependencyManager.Register(this);
        }
    }
}
