using CommonServiceLocator;
using GalaSoft.MvvmLight.Ioc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SoldeNia.Core.Desktop.IOC
{
    /// <summary>
    /// The program's container: the MvvmLight container, and CreateInstance, which builds a class
    /// from the arguments given and, for the rest of its constructor, from the container.
    /// </summary>
    public class SimpleIoc : ISimpleIoc
    {
        private readonly GalaSoft.MvvmLight.Ioc.SimpleIoc container;

        private SimpleIoc(GalaSoft.MvvmLight.Ioc.SimpleIoc container)
        {
            this.container = container;
        }

        public static SimpleIoc Default { get; } = new(GalaSoft.MvvmLight.Ioc.SimpleIoc.Default);

        /// <summary>
        /// Builds a <typeparamref name="T"/>; see <see cref="CreateInstance(string, Type, object[])"/>.
        /// A string given first is the key, which a string parameter takes only when no other
        /// argument fills it; else a string argument that no constructor parameter takes is the key.
        /// </summary>
        public T CreateInstance<T>(params object[] args) => args is [string key, .. var rest]
            ? (T)CreateInstance(key, typeof(T), [.. rest, key])
            : (T)CreateInstance(null, typeof(T), args);

        /// <summary>
        /// Builds <paramref name="type"/> with its preferred constructor, else the longest one
        /// that can be filled. Each parameter takes the first unused argument of its type, or an
        /// <see cref="IOCParameter"/> of its name; what is left comes from the container, under
        /// the key first, or is the parameter's default value.
        /// </summary>
        public object CreateInstance(string key, Type type, params object[] args)
        {
            args ??= Array.Empty<object>();
            var constructors = type.GetConstructors();
            var preferred = constructors.Where(c => c.GetCustomAttribute<PreferredConstructorAttribute>() != null).ToArray();
            foreach (var constructor in (preferred.Any() ? preferred : constructors).OrderByDescending(c => c.GetParameters().Length))
            {
                if (TryBind(constructor, key, args, out var values))
                {
                    return constructor.Invoke(values);
                }
            }

            throw new ActivationException($"No constructor of {type} can be filled.");
        }

        private bool TryBind(ConstructorInfo constructor, string key, object[] args, out object[] values)
        {
            var parameters = constructor.GetParameters();
            values = new object[parameters.Length];
            var bound = new bool[parameters.Length];
            var used = new bool[args.Length];
            for (var p = 0; p < parameters.Length; p++)
            {
                for (var a = 0; a < args.Length && !bound[p]; a++)
                {
                    if (used[a])
                    {
                        continue;
                    }

                    var value = args[a] is IOCParameter named
                        ? (named.ParameterName == parameters[p].Name ? named.ParameterValue : null)
                        : args[a];
                    if (value != null && parameters[p].ParameterType.IsInstanceOfType(value))
                    {
                        values[p] = value;
                        bound[p] = used[a] = true;
                    }
                }
            }

            key ??= args.Where((a, i) => !used[i]).OfType<string>().FirstOrDefault();
            for (var p = 0; p < parameters.Length; p++)
            {
                if (bound[p])
                {
                    continue;
                }

                if (TryResolve(parameters[p].ParameterType, key, out var value) || TryResolve(parameters[p].ParameterType, null, out value))
                {
                    values[p] = value;
                }
                else if (parameters[p].HasDefaultValue)
                {
                    values[p] = parameters[p].DefaultValue;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        private bool TryResolve(Type type, string key, out object value)
        {
            try
            {
                value = key == null ? container.GetInstance(type) : container.GetInstance(type, key);
                return value != null;
            }
            catch (ActivationException)
            {
                value = null;
                return false;
            }
        }

        public bool ContainsCreated<TClass>() => container.ContainsCreated<TClass>();

        public bool ContainsCreated<TClass>(string key) => container.ContainsCreated<TClass>(key);

        public bool IsRegistered<T>() => container.IsRegistered<T>();

        public bool IsRegistered<T>(string key) => container.IsRegistered<T>(key);

        public void Register<TInterface, TClass>() where TInterface : class where TClass : class => Register<TInterface, TClass>(false);

        /// <summary>
        /// The MvvmLight container asks that TClass derive from TInterface, which this interface
        /// does not say, so the call is made for the two types found at run time.
        /// </summary>
        public void Register<TInterface, TClass>(bool createInstanceImmediately) where TInterface : class where TClass : class
            => container.GetType().GetMethods()
                .Single(m => m.Name == nameof(Register) && m.GetGenericArguments().Length == 2 && m.GetParameters().Length == 1)
                .MakeGenericMethod(typeof(TInterface), typeof(TClass))
                .Invoke(container, new object[] { createInstanceImmediately });

        public void Register<TClass>() where TClass : class => container.Register<TClass>();

        public void Register<TClass>(bool createInstanceImmediately) where TClass : class => container.Register<TClass>(createInstanceImmediately);

        public void Register<TClass>(Func<TClass> factory) where TClass : class => container.Register(factory);

        public void Register<TClass>(Func<TClass> factory, bool createInstanceImmediately) where TClass : class => container.Register(factory, createInstanceImmediately);

        public void Register<TClass>(Func<TClass> factory, string key) where TClass : class => container.Register(factory, key);

        public void Register<TClass>(Func<TClass> factory, string key, bool createInstanceImmediately) where TClass : class => container.Register(factory, key, createInstanceImmediately);

        public void Reset() => container.Reset();

        public void Unregister<TClass>() where TClass : class => container.Unregister<TClass>();

        public void Unregister<TClass>(TClass instance) where TClass : class => container.Unregister(instance);

        public void Unregister<TClass>(string key) where TClass : class => container.Unregister<TClass>(key);

        public IEnumerable<TService> GetAllCreatedInstances<TService>() => container.GetAllCreatedInstances<TService>();

        public object GetService(Type serviceType) => container.GetService(serviceType);

        public object GetInstance(Type serviceType) => container.GetInstance(serviceType);

        public object GetInstance(Type serviceType, string key) => container.GetInstance(serviceType, key);

        public IEnumerable<object> GetAllInstances(Type serviceType) => container.GetAllInstances(serviceType);

        public TService GetInstance<TService>() => container.GetInstance<TService>();

        public TService GetInstance<TService>(string key) => container.GetInstance<TService>(key);

        public IEnumerable<TService> GetAllInstances<TService>() => container.GetAllInstances<TService>();
    }
}
