using CommonServiceLocator;
using System;

namespace SoldeNia.Core.Desktop.IOC
{
    /// <summary>
    /// A container that can also serve as both a CommonServiceLocator locator and an
    /// IServiceProvider.
    /// </summary>
    public interface ISimpleIoc : IServiceLocator, IServiceProvider
    {
        #region Public Methods

        /// <summary>
        /// ContainsCreated reports an instance that has already been built, while IsRegistered
        /// reports only that a registration exists.
        /// </summary>
        bool ContainsCreated<TClass>();

        bool ContainsCreated<TClass>(string key);

        bool IsRegistered<T>();

        bool IsRegistered<T>(string key);

        void Register<TInterface, TClass>()
            where TInterface : class
            where TClass : class;

        /// <summary>
        /// createInstanceImmediately builds the TClass when it is registered instead of on first
        /// request.
        /// </summary>
        void Register<TInterface, TClass>(bool createInstanceImmediately)
            where TInterface : class
            where TClass : class;

        //
        // Summary:
        //     Registers a class.
        //
        // Type parameters:
        //   TClass:
        //     The class that is being registered.
        void Register<TClass>() where TClass : class;

        //
        // Summary:
        //     Registers a class.
        //
        // Parameters:
        //   createInstanceImmediately:
        //     True if you want the IoC container to build a new instance of TClass. False
        //     otherwise.
        //
        // Type parameters:
        //   TClass:
        //     The class that is being registered.
        void Register<TClass>(bool createInstanceImmediately) where TClass : class;

        //
        // Summary:
        //     Registers a class with a Func that will be called everytime a new instance of
        //     the TClass is needed.
        //
        // Parameters:
        //   factory:
        //     A Func that will create a new instance on TClass.
        //
        // Type parameters:
        //   TClass:
        //     The class that is being registered.
        void Register<TClass>(Func<TClass> factory) where TClass : class;

        //
        // Summary:
        //     Registers a class with a Func that will be called everytime a new instance of
        //     the TClass is needed.
        //
        // Parameters:
        //   factory:
        //     A Func that will create a new instance of TClass.
        //
        //   createInstanceImmediately:
        //     True if you want the IoC container to build a new instance of TClass using the
        //     factory Func. False otherwise.
        //
        // Type parameters:
        //   TClass:
        //     The class that is being registered.
        void Register<TClass>(Func<TClass> factory, bool createInstanceImmediately) where TClass : class;

        //
        // Summary:
        //     Registers a class with a Func that will be called everytime a new instance of
        //     the TClass is needed.
        //
        // Parameters:
        //   factory:
        //     A Func that will create a new instance on TClass.
        //
        //   key:
        //     An optional key to identify the registration.
        //
        // Type parameters:
        //   TClass:
        //     The class that is being registered.
        //
        // Exceptions:
        //   System.ArgumentNullException:
        //     The key is null.
        //
        //   System.ArgumentException:
        //     The key is an empty string.
        void Register<TClass>(Func<TClass> factory, string key) where TClass : class;

        //
        // Summary:
        //     Registers a class with a Func that will be called everytime a new instance of
        //     the TClass is needed.
        //
        // Parameters:
        //   factory:
        //     A Func that will create a new instance of TClass.
        //
        //   key:
        //     An optional key to identify the registration.
        //
        //   createInstanceImmediately:
        //     True if you want the IoC container to build a new instance of TClass using the
        //     factory Func. False otherwise.
        //
        // Type parameters:
        //   TClass:
        //     The class that is being registered.
        //
        // Exceptions:
        //   System.ArgumentNullException:
        //     The key is null.
        //
        //   System.ArgumentException:
        //     The key is an empty string.
        void Register<TClass>(Func<TClass> factory, string key, bool createInstanceImmediately) where TClass : class;

        //
        // Summary:
        //     Resets the IoC container and removes/unregisters all instances.
        void Reset();

        //
        // Summary:
        //     Removes a registered class. The removed class will not be destroyed and is not
        //     disposed.
        //
        // Type parameters:
        //   TClass:
        //     The class that is being removed/unregistered.
        void Unregister<TClass>() where TClass : class;

        //
        // Summary:
        //     Removes a registered class. The removed class will not be destroyed and is not
        //     disposed.
        //
        // Parameters:
        //   instance:
        //     The instance that must be removed/unregistered.
        //
        // Type parameters:
        //   TClass:
        //     The class that is being removed/unregistered.
        void Unregister<TClass>(TClass instance) where TClass : class;

        //
        // Summary:
        //     Removes a service attached to a specified key. The removed service will not be
        //     destroyed and is not disposed.
        //
        // Parameters:
        //   key:
        //     The key that will be used to identify the service instance to be removed.
        //
        // Type parameters:
        //   TClass:
        //     The class that is being removed/unregistered.
        void Unregister<TClass>(string key) where TClass : class;

        #endregion Public Methods
    }
}
