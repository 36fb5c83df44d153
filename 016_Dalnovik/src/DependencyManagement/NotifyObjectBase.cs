using Dalnovik.DependencyManagement;
using System;
using System.Collections.Generic;

namespace Dalnovik.DependencyManagement
{
    /// <summary>
    /// Subscribers are not serialized, so a deserialized object starts with no PropertyChanged
    /// subscribers.
    /// </summary>
    [Serializable]
    public abstract class NotifyObjectBase : INotifyPropertyChangedPlus
    {
        // This field is marked transient because PropertyChanged delegate should only cause changes to a form but not a file.
        [NonSerialized]
        private System.ComponentModel.PropertyChangedEventHandler propertyChanged;
        
        // The dictionary is marked static because we can reuse PropertyChangedEventArgs since they are immutable.
        // We can eliminate cache and instantiate EventArgs every time we use PropertyChanged but it would add too much stress to GC. 
        // Suddenly spawning objects may decrease performance of your application.
        // The compromise here is that we have a cache that lives forever but since it only uses very little memory we can afford it.
        private static readonly Dictionary<string, System.ComponentModel.PropertyChangedEventArgs> eventArgumentsCache = new Dictionary<string, System.ComponentModel.PropertyChangedEventArgs>();

        // This lock should prove PropertyChangedEventArgs cache access to be thread safe.
        private static readonly object lockObject = new object();

        #region INotifyPropertyChanged Members

        /// <summary>
        /// With caching, the same name always yields the same instance, and the cache gains one
        /// entry per distinct name and never shrinks.
        /// </summary>
        private static System.ComponentModel.PropertyChangedEventArgs GetPropertyChangedEventArgs(string propertyName, bool useCache)
        {
            System.ComponentModel.PropertyChangedEventArgs eventArgs;

            // System.ComponentModel.PropertyChangedEventArgs are immutable so we can reuse them.
            if (useCache)
            {
                // The lookup and the Add share one lock, so two threads cannot both miss and then
                // Add the same key, which would throw.
                lock (lockObject)
                {
                    // We have to use dictionary because we cannot name the property statically.
                    if (!eventArgumentsCache.TryGetValue(propertyName, out eventArgs))
                    {
                        eventArgs = new System.ComponentModel.PropertyChangedEventArgs(propertyName);
                        eventArgumentsCache.Add(propertyName, eventArgs);
                    }
                }
            }
            else
            {
                eventArgs = new System.ComponentModel.PropertyChangedEventArgs(propertyName);
            }

            return eventArgs;
        }

        /// <summary>
        /// This public overload never uses the cache, so it allocates new arguments on every call.
        /// </summary>
        public void OnPropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName, false);
        }

        protected void OnPropertyChanged(string propertyName, bool useCache)
        {
            if (propertyName != null)
            {
                this.ValidateProperty(propertyName);
            }

            // The local copy keeps a concurrent unsubscribe from nulling the field between the
            // check and the call.
            var Event = this.propertyChanged;

            if (Event != null)
            {
                // If caching option is enabled this call refers a method that returns cached value.
                var eventArgs = GetPropertyChangedEventArgs(propertyName, useCache && propertyName != null);
                Event(this, eventArgs);
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
        {
            add
            {
                System.ComponentModel.PropertyChangedEventHandler newHandler;
                System.ComponentModel.PropertyChangedEventHandler oldHandler;
                System.ComponentModel.PropertyChangedEventHandler changedHandler;
                oldHandler = propertyChanged;
                // Lock-free update: the swap succeeds only if the field still holds the delegate
                // we built from; otherwise we retry with the value another thread stored.
                do
                {
                    changedHandler = oldHandler;
                    newHandler = (System.ComponentModel.PropertyChangedEventHandler)System.Delegate.Combine(changedHandler, value);
                    oldHandler = System.Threading.Interlocked.CompareExchange(ref propertyChanged, newHandler, changedHandler);
                } while ((object)oldHandler != (object)changedHandler);
            }

            remove
            {
                System.ComponentModel.PropertyChangedEventHandler newHandler;
                System.ComponentModel.PropertyChangedEventHandler oldHandler;
                System.ComponentModel.PropertyChangedEventHandler changedHandler;
                oldHandler = propertyChanged;
                do
                {
                    changedHandler = oldHandler;
                    // Remove drops the last matching occurrence; an absent handler leaves the list
                    // unchanged, and removing the only one yields null.
                    newHandler = (System.ComponentModel.PropertyChangedEventHandler)System.Delegate.Remove(changedHandler, value);
                    oldHandler = System.Threading.Interlocked.CompareExchange(ref propertyChanged, newHandler, changedHandler);
                } while ((object)oldHandler != (object)changedHandler);
            }
        }
        #endregion

        private void ValidateProperty(string name)
        {
            Type type = this.GetType();
            System.Reflection.PropertyInfo propertyInfo = type.GetProperty(name);
        }
    }
}
