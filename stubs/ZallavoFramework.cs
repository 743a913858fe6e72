// Stand-in for the maker's ZallavoFramework (host application framework): view model base,
// commands, router, page and recipe interfaces, and the machine's motion settings interface,
// with only the members that the wafer calibration page calls.
using System;
using System.ComponentModel;
using System.Linq.Expressions;
using System.Windows.Input;
using Zallavo.SemiFramework.DefaultConfig.AutoFocus;
using Zallavo.SemiFramework.DefaultConfig.SemiTermDef;

namespace ZallavoFramework.Core.Attributes
{
    /// <summary>
    /// Marks a class that the host creates once.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class SingletonAttribute : Attribute
    {
    }
}

namespace ZallavoFramework.Core.Common
{
    /// <summary>
    /// Base view model that raises PropertyChanged by name or by a property expression.
    /// </summary>
    public class ViewModelBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void RaisePropertyChanged(string propertyName)
        {
            OnPropertyChanged(propertyName);
        }

        public void RaisePropertyChanged<T>(Expression<Func<T>> property)
        {
            OnPropertyChanged(((MemberExpression)property.Body).Member.Name);
        }
    }

    /// <summary>
    /// Navigates the host between its pages.
    /// </summary>
    public interface IRouter
    {
        void Push(string pageName);

        void GoBack();
    }
}

namespace ZallavoFramework.Core.Common.Command
{
    /// <summary>
    /// A command that runs an action with the command parameter.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action<object> _execute;

        public DelegateCommand(Action<object> execute)
        {
            _execute = execute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return true;
        }

        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}

namespace ZallavoFramework.Core.Interfaces
{
    /// <summary>
    /// A page that the host shows.
    /// </summary>
    public interface IPage
    {
    }

    /// <summary>
    /// The host's parameter manager (machine and recipe parameters).
    /// </summary>
    public interface IParameterManager
    {
    }

    /// <summary>
    /// A parameter of the open recipe, saved by Write.
    /// </summary>
    public interface IRecipeProcessParameter
    {
        object Parameter { get; }

        void Write();
    }

    /// <summary>
    /// A typed parameter of the open recipe.
    /// </summary>
    public interface IRecipeProcessParameter<out T> : IRecipeProcessParameter
    {
        new T Parameter { get; }
    }

    /// <summary>
    /// A motion that the task manager can run.
    /// </summary>
    public interface IRunDelegate
    {
        void Run(object state);
    }

    /// <summary>
    /// Position of the wafer edge inspection.
    /// </summary>
    public class WaferEdgeInspectPosition : ZallavoFramework.Core.Common.ViewModelBase
    {
        private double _waferEdgeInspectPosX;
        private double _waferEdgeInspectPosY;

        public double WaferEdgeInspectPosX
        {
            get { return _waferEdgeInspectPosX; }
            set { _waferEdgeInspectPosX = value; RaisePropertyChanged(nameof(WaferEdgeInspectPosX)); }
        }

        public double WaferEdgeInspectPosY
        {
            get { return _waferEdgeInspectPosY; }
            set { _waferEdgeInspectPosY = value; RaisePropertyChanged(nameof(WaferEdgeInspectPosY)); }
        }
    }

    /// <summary>
    /// The machine's motion settings: focus heights, auto-focus settings and taught positions.
    /// </summary>
    public interface IMotionInitial
    {
        WaferEdgeInspectPosition WaferEdgeInspectPos { get; }

        double GetCameraStageFocus(string cameraId);

        bool GetIsNeedSaveAutoFocusIamge();

        void GetWaferEdgePatternPoint(out double x, out double y);

        void RefreshAutoFocusData(ref string portName, ref AutoFocusConfig config, string cameraId, EAutoFocusMode mode, bool isTrigger);

        void CalculateWaferThickness(string cameraId, double focus, out double thickness);
    }
}
