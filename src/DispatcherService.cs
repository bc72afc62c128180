/*
 * Runs delegates on the thread of an assigned WPF Dispatcher, and calls them directly when no
 * dispatcher is set or the caller is already on its thread.
 */
using Rendario.Applications.Perseus.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Windows.Threading;

namespace Maps.Plugins.Services
{
    public class DispatcherService : IDispatcherService, IDispatcherContainer
    {
        public Dispatcher Dispatcher { get; set; }
        public void Invoke(Delegate method, params object[] args)
        {
            if (Dispatcher != null)
            {
                if (!Dispatcher.CheckAccess())
                {
                    // Blocks until the dispatcher thread has run the delegate.
                    Dispatcher.Invoke(method, DispatcherPriority.Normal, args);
                    return;
                }
            }
            
            // On this inline path, DynamicInvoke wraps an exception from the delegate in
            // TargetInvocationException.
            method.DynamicInvoke(args);
        }

        public void BeginInvoke(Delegate method, params object[] args)
        {
            if (Dispatcher != null)
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(method, DispatcherPriority.Normal, args);
                    return;
                }
            }
               
            // When no marshalling is needed, this BeginInvoke runs synchronously before returning,
            // unlike the posted case.
            method.DynamicInvoke(args);
        }

        public void BeginInvoke(Action method)
        {
            if (Dispatcher != null)
            {
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.BeginInvoke(method, DispatcherPriority.Normal);
                    return;
                }
            }
            
            method();
        }
    }
}
