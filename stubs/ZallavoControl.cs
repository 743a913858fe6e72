// Stand-in for the maker's ZallavoControl (WPF control library): its MessageBox calls WPF's, the
// step wizard StepFrame is a TabControl of StepFrameItem tabs whose complete command walks the
// steps and raises CompleteChanged (with FunctionEventArgs) after the last, and ParameterHelper,
// which would tell the host's editor that edited values were accepted, tells nobody.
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
    /// step and moves on to the next; at the last step it raises the bubbling CompleteChanged
    /// event instead.
    /// </summary>
    public class StepFrame : TabControl
    {
        public static readonly RoutedEvent CompleteChangedEvent = EventManager.RegisterRoutedEvent(
            "CompleteChanged", RoutingStrategy.Bubble, typeof(EventHandler<ZallavoControl.Data.FunctionEventArgs<object>>), typeof(StepFrame));

        public static readonly System.Windows.Input.RoutedCommand CompleteCommand = new System.Windows.Input.RoutedCommand("Complete", typeof(StepFrame));

        public StepFrame()
        {
            CommandBindings.Add(new System.Windows.Input.CommandBinding(CompleteCommand, (sender, e) => Complete()));
        }

        private void Complete()
        {
            if (SelectedIndex < Items.Count - 1)
            {
                SelectedIndex++;
                return;
            }
            RaiseEvent(new ZallavoControl.Data.FunctionEventArgs<object> { RoutedEvent = CompleteChangedEvent, Source = this });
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
    }
}

namespace ZallavoControl.Data
{
    /// <summary>
    /// Arguments of the step wizard's CompleteChanged event.
    /// </summary>
    public class FunctionEventArgs<T> : RoutedEventArgs
    {
    }
}

namespace ZallavoControl.Tools
{
    /// <summary>
    /// Tells the editor that the values of a parameter were saved.
    /// </summary>
    public class ParameterHelper
    {
        /// <summary>
        /// The host's editor is not part of the page, so there is nobody to tell here.
        /// </summary>
        public void RaiseValueAccept()
        {
        }
    }
}
