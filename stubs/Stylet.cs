// Stand-in for Stylet (MVVM framework, not served by this machine's NuGet): the event aggregator,
// IHandle<T>, PropertyChangedBase, Screen and the s:Action XAML extension, with only the members
// that the wafer calibration page calls.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

namespace Stylet
{
    /// <summary>
    /// Marker for a subscriber of the event aggregator.
    /// </summary>
    public interface IHandle
    {
    }

    /// <summary>
    /// A subscriber that handles messages of type T.
    /// </summary>
    public interface IHandle<in TMessageType> : IHandle
    {
        void Handle(TMessageType message);
    }

    /// <summary>
    /// Hands published messages to their subscribers.
    /// </summary>
    public interface IEventAggregator
    {
        void Subscribe(IHandle handler);

        void Unsubscribe(IHandle handler);

        void Publish(object message);
    }

    /// <summary>
    /// Hands each published message to every subscriber's IHandle&lt;T&gt; whose T the message is.
    /// </summary>
    public class EventAggregator : IEventAggregator
    {
        private readonly List<IHandle> _handlers = new List<IHandle>();
        private readonly object _lock = new object();

        public void Subscribe(IHandle handler)
        {
            lock (_lock)
            {
                if (!_handlers.Contains(handler))
                {
                    _handlers.Add(handler);
                }
            }
        }

        public void Unsubscribe(IHandle handler)
        {
            lock (_lock)
            {
                _handlers.Remove(handler);
            }
        }

        public void Publish(object message)
        {
            if (message == null)
            {
                throw new ArgumentNullException(nameof(message));
            }
            IHandle[] handlers;
            lock (_lock)
            {
                handlers = _handlers.ToArray();
            }
            foreach (IHandle handler in handlers)
            {
                foreach (Type handleType in handler.GetType().GetInterfaces()
                    .Where(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IHandle<>)
                        && t.GetGenericArguments()[0].IsInstanceOfType(message)))
                {
                    handleType.GetMethod("Handle").Invoke(handler, new[] { message });
                }
            }
        }
    }

    /// <summary>
    /// Base class that raises PropertyChanged.
    /// </summary>
    public class PropertyChangedBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// A view model shown by a view.
    /// </summary>
    public class Screen : PropertyChangedBase
    {
    }

    /// <summary>
    /// s:Action: binds an event of a view element to the public method of that name on the element's
    /// DataContext. The method takes no argument, (object sender) or (object sender, EventArgs e).
    /// </summary>
    public class ActionExtension : MarkupExtension
    {
        public ActionExtension(string method)
        {
            Method = method;
        }

        public string Method { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var target = (IProvideValueTarget)serviceProvider.GetService(typeof(IProvideValueTarget));
            Type handlerType = (target?.TargetProperty as EventInfo)?.EventHandlerType
                ?? (target?.TargetProperty as MethodInfo)?.GetParameters()[1].ParameterType;
            if (handlerType == null)
            {
                return this;
            }
            var element = target.TargetObject as FrameworkElement;
            var invoke = new Invoker { Element = element, Method = Method };
            MethodInfo handle = typeof(Invoker).GetMethod(nameof(Invoker.Invoke));
            return Delegate.CreateDelegate(handlerType, invoke, handle);
        }

        private class Invoker
        {
            public FrameworkElement Element;
            public string Method;

            public void Invoke(object sender, EventArgs e)
            {
                object context = Element?.DataContext;
                MethodInfo method = context?.GetType().GetMethod(Method);
                if (method == null)
                {
                    throw new MissingMethodException(context?.GetType().FullName, Method);
                }
                object[] args = new object[] { sender, e }.Take(method.GetParameters().Length).ToArray();
                method.Invoke(context, args);
            }
        }
    }
}
