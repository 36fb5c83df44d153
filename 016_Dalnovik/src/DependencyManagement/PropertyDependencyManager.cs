using System.Collections.Generic;
using Dalnovik.Reflection;

namespace Dalnovik.DependencyManagement
{
    /// <summary>
    /// Makes an object raise change notifications for the properties that name, through
    /// <see cref="DependsOnAttribute"/>, a property that has changed. A dependent property that
    /// other properties depend on in turn passes the notification on to them.
    /// </summary>
    public static class PropertyDependencyManager
    {
        /// <summary>
        /// Subscribes to the object's own change notifications and raises them for its dependent
        /// properties.
        /// </summary>
        /// <param name="item">The object whose dependent properties are to be notified.</param>
        public static void Register(INotifyPropertyChangedPlus item)
        {
            var dependentProperties = GetDependentProperties(item);
            if (dependentProperties.Count == 0)
            {
                return;
            }

            item.PropertyChanged += (sender, e) =>
            {
                List<string> dependents;
                if (e.PropertyName != null && dependentProperties.TryGetValue(e.PropertyName, out dependents))
                {
                    foreach (var dependent in dependents)
                    {
                        item.OnPropertyChanged(dependent);
                    }
                }
            };
        }

        /// <summary>
        /// Maps each property named in a <see cref="DependsOnAttribute"/> of the object's type to the
        /// properties that carry that attribute.
        /// </summary>
        private static Dictionary<string, List<string>> GetDependentProperties(INotifyPropertyChangedPlus item)
        {
            var result = new Dictionary<string, List<string>>();
            foreach (var property in item.GetType().GetProperties())
            {
                foreach (DependsOnAttribute attribute in ReflectionHelper.GetAttributes(property, typeof(DependsOnAttribute)))
                {
                    foreach (var source in attribute.Properties ?? new string[0])
                    {
                        List<string> dependents;
                        if (!result.TryGetValue(source, out dependents))
                        {
                            dependents = new List<string>();
                            result.Add(source, dependents);
                        }

                        dependents.Add(property.Name);
                    }
                }
            }

            return result;
        }
    }
}
