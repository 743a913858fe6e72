// Stand-in for the maker's ZallavoControl (WPF control library): its MessageBox calls WPF's,
// StepFrameItem is a TabItem, and ParameterHelper signals that edited values were accepted.
using System;
using System.Windows;
using System.Windows.Controls;

namespace ZallavoControl.Controls
{
    /// <summary>
    /// Message box with the maker's argument order: text, (unused) owner name, caption, buttons,
    /// image, default result.
    /// </summary>
    public static class MessageBox
    {
        public static MessageBoxResult Show(string messageBoxText)
        {
            return System.Windows.MessageBox.Show(messageBoxText);
        }

        public static MessageBoxResult Show(string messageBoxText, string owner, string caption, MessageBoxButton button = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None, MessageBoxResult defaultResult = MessageBoxResult.None)
        {
            return System.Windows.MessageBox.Show(messageBoxText, caption, button, icon, defaultResult);
        }
    }

    /// <summary>
    /// One step of the step wizard.
    /// </summary>
    public class StepFrameItem : TabItem
    {
    }

    /// <summary>
    /// The step wizard: its steps are StepFrameItem tabs. CompleteCommand completes the selected
    /// step and raises the bubbling CompleteChanged event with that step.
    /// </summary>
    public class StepFrame : TabControl
    {
        public static readonly RoutedEvent CompleteChangedEvent = EventManager.RegisterRoutedEvent(
            "CompleteChanged", RoutingStrategy.Bubble, typeof(EventHandler<ZallavoControl.Data.FunctionEventArgs<object>>), typeof(StepFrame));

        public static readonly System.Windows.Input.RoutedCommand CompleteCommand = new System.Windows.Input.RoutedCommand("Complete", typeof(StepFrame));

        public StepFrame()
        {
            CommandBindings.Add(new System.Windows.Input.CommandBinding(CompleteCommand, (sender, e) => RaiseEvent(
                new ZallavoControl.Data.FunctionEventArgs<object>(SelectedItem) { RoutedEvent = CompleteChangedEvent, Source = this })));
        }

        public event EventHandler<ZallavoControl.Data.FunctionEventArgs<object>> CompleteChanged
        {
            add { AddHandler(CompleteChangedEvent, value); }
            remove { RemoveHandler(CompleteChangedEvent, value); }
        }

        public static void AddCompleteChangedHandler(DependencyObject element, EventHandler<ZallavoControl.Data.FunctionEventArgs<object>> handler)
        {
            ((UIElement)element).AddHandler(CompleteChangedEvent, handler);
        }

        public static void RemoveCompleteChangedHandler(DependencyObject element, EventHandler<ZallavoControl.Data.FunctionEventArgs<object>> handler)
        {
            ((UIElement)element).RemoveHandler(CompleteChangedEvent, handler);
        }
    }
}

namespace ZallavoControl.Data
{
    /// <summary>
    /// Event arguments that carry a value.
    /// </summary>
    public class FunctionEventArgs<T> : RoutedEventArgs
    {
        public FunctionEventArgs(T info)
        {
            Info = info;
        }

        public T Info { get; set; }
    }
}

namespace ZallavoControl.Tools
{
    /// <summary>
    /// Tells the editor that the values of a parameter were saved.
    /// </summary>
    public class ParameterHelper
    {
        public event EventHandler ValueAccepted;

        public void RaiseValueAccept()
        {
            ValueAccepted?.Invoke(this, EventArgs.Empty);
        }
    }
}
