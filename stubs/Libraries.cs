// Stand-ins for what can't be had here: Ninject, Plugin.Sdk and Oem.Core (the maker's), IsExternalInit (net48 lacks it).
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Ninject
{
    public sealed class StandardKernel
    {
        private readonly Dictionary<Type, Type> _bindings = new();

        public BindingToSyntax<T> Bind<T>() => new(_bindings);
        /// <summary>
        /// Only bound types resolve here, through a parameterless constructor; real Ninject also
        /// self-binds concrete types and injects constructor arguments.
        /// </summary>
        public T Get<T>() => (T)Activator.CreateInstance(_bindings[typeof(T)]);
    }

    public sealed class BindingToSyntax<T>(Dictionary<Type, Type> bindings)
    {
        public void To<TImplementation>() where TImplementation : T => bindings[typeof(T)] = typeof(TImplementation);
    }
}

namespace Plugin.Sdk.Extensions
{
    public static class IntExtension
    {
        public static TimeSpan Seconds(int seconds) => TimeSpan.FromSeconds(seconds);
    }
}

namespace Oem.Core.Interfaces
{
    public interface ILoyaltyService
    {
        bool NavigatingOnPaymentScreenAction((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) arg);
    }
}

namespace System.Runtime.CompilerServices
{
    internal static class IsExternalInit;
}
