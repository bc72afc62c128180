/*
 * Maps service types to creation functions and builds each service lazily, once, either on first
 * request or when InitializeServices creates them all. A plain lock guards the registration table
 * and a per-record lock guards each creation. A Mutex held across InitializeServices lets other
 * threads block in WaitForServiceInitialized until the initialized flag is set. A type registered
 * after InitializeServices has run is created only when first requested.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Maps.Plugins.Interfaces.Services.ServiceLocator;

// ReSharper disable CheckNamespace

namespace Maps.Plugins.Services.ServiceLocator
    // ReSharper restore CheckNamespace
{
    /// <summary>
    /// This class implements a service locator ala http://msdn.microsoft.com/en-us/library/ff921122.aspx
    /// </summary>
    public class ServiceLocator : IPluginsServiceLocator, Maps.Plugins.Interfaces.IServiceLocator, IDisposable
    {
        #region Public Interface

        /// <summary>
        /// Indicates whether <see cref="InitializeServices"/> has been called
        /// </summary>
        public bool IsServicesInitialized { get; private set; }

        /// <summary>
        /// Registers a service with the locator
        /// </summary>
        public void RegisterService<T>(Func<object?> creationFunc)
        {
            // Dictionary.Add throws ArgumentException if the type is already registered; nothing
            // is created at this point.
            lock (this.servicesLock)
            {
                this.services.Add(typeof (T), new ServiceRecord(creationFunc));
            }
        }

        /// <summary>
        /// Attempts to find a service with a given type
        /// </summary>
        public bool IsServiceRegistered<T>()
        {
            lock (this.servicesLock)
            {
                return this.services.ContainsKey(typeof(T));
            }
        }

        /// <summary>
        /// Gets a service of a given type from the locator
        /// </summary>
        public T GetService<T>()
        {
            // Unregistered types throw KeyNotFoundException; the cast below throws
            // InvalidCastException if the creation function returns an object of another type.
            if (!IsServiceRegistered<T>())
            {
                throw new KeyNotFoundException(string.Format("No service registered for type {0}", typeof(T)));
            }
            lock (this.servicesLock)
            {
                // Creation may run here inside servicesLock; Monitor locks are reentrant, so a
                // creation function may itself call GetService for other services on the same
                // thread.
                return (T)this.services[typeof(T)].GetService()!;
            }
        }

        /// <summary>
        /// Initializes all registered services
        /// </summary>
        public void InitializeServices()
        {
            // Held across the creation pass and the event so that WaitForServiceInitialized
            // callers block here. A Mutex must be released by the thread that took it, which the
            // finally ensures even if a creation function throws.
            this.serviceInitializationMutex.WaitOne();

            try
            {
                lock (this.servicesLock)
                {
                    foreach (var service in this.services.Values)
                    {
                        // Services already created by an earlier GetService are left as they are.
                        service.CreateServiceIfNeeded();
                    }
                }

                this.OnServicesIntitialized();
            }
            finally
            {
                this.serviceInitializationMutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Occurs when the services have all been instantiated
        /// </summary>
        public event EventHandler? ServicesIntitialized;

        private void OnServicesIntitialized()
        {
            // The flag is set before handlers run and while the Mutex is still held, so waiting
            // threads see it as soon as they acquire the Mutex.
            this.IsServicesInitialized = true;

            // The sender is null, not this locator.
            this.ServicesIntitialized?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// Blocks the current thread until services are all initialized (see <see cref="InitializeServices"/>)
        /// </summary>
        public void WaitForServiceInitialized()
        {
            // Each pass takes and releases the Mutex, which blocks while InitializeServices holds
            // it; if initialization has not started yet, the loop simply polls about every
            // millisecond.
            while (!this.IsServicesInitialized)
            {
                this.serviceInitializationMutex.WaitOne();
                this.serviceInitializationMutex.ReleaseMutex();
                Thread.Sleep(1);
            }
        }

        #endregion

        #region Private Fields

        private readonly Mutex serviceInitializationMutex = new Mutex();

        private readonly Dictionary<Type, ServiceRecord> services = new Dictionary<Type, ServiceRecord>();
        private readonly object servicesLock = new object();

        #endregion

        #region ServiceRecord

        private class ServiceRecord
        {
            private readonly Func<object?> creationFunc;
            private object? service;

            private readonly object lockObject=new object();

            public ServiceRecord(Func<object?> creationFunc)
            {
                this.creationFunc = creationFunc;
            }

            public object? GetService()
            {
                this.CreateServiceIfNeeded();
                return this.service;
            }

            public void CreateServiceIfNeeded()
            {
                lock (this.lockObject)
                {
                    // A creation function that returns null is called again on the next request,
                    // since null means not yet created.
                    if (this.service == null)
                    {
                        this.service = this.creationFunc();
                    }
                }
            }
        }

        #endregion

        #region IDisposable Members

        private bool disposed;

        /// <summary>
        /// Only the first call does any work; later calls return at once.
        /// </summary>
        public void Dispose()
        {
            if (!this.disposed)
            {
                this.OnDispose(true);
                this.disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                this.serviceInitializationMutex.Dispose();
            }
        }

        /// <summary>
        /// The finalizer passes false, so only an explicit Dispose releases the Mutex here.
        /// </summary>
        ~ServiceLocator()
        {
            this.OnDispose(false);
        }

        #endregion
    }
}
