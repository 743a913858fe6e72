// Stand-in for the maker's MwFramework (device, motion, camera-control and parameter-manager
// framework; its older name is ZalmeFen): axes, cameras and lights as plain devices, the recipe
// and parameter manager, motions (DelegateBase) and the auto-focus controller, with only the
// members that the wafer calibration page calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using MwFramework.ATFComponent.Interface;
using MwFramework.Controls.UIControl;
using MwFramework.Controls.VisionFileView.ViewModel;
using MwFramework.Device.Motion;
using Zallavo.SemiFramework;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using ZallavoFramework.Core.Interfaces;

namespace MwFramework.ATFComponent.Interface
{
    /// <summary>
    /// The Z axis and camera that an auto-focus controller drives.
    /// </summary>
    public interface IAutoFocusInterface
    {
        MwCamera Camera { get; set; }

        bool AbsoluateMoveZAxis(double pos, double vel);

        bool RelativeMoveZAxis(double pos, double vel);

        void TriggerStart();

        void TriggerEnd();
    }
}

namespace MwFramework.ATFComponent
{
    /// <summary>
    /// Auto-focus trigger controller: from InitPos it steps Z FocusCnt times by FocusStep (in µm)
    /// and triggers one camera frame at each step.
    /// </summary>
    public class ATFController
    {
        private readonly IAutoFocusInterface _focus;
        private bool _triggerSent;

        public ATFController(IAutoFocusInterface focus, int triggerDelay, int channelIndex)
        {
            _focus = focus;
        }

        public double FocusCnt { get; set; }

        public double FocusStep { get; set; }

        public double InitPos { get; set; }

        public double InitSpeed { get; set; }

        public double MoveSpeed { get; set; }

        public double RetSpeed { get; set; }

        /// <summary>
        /// Accepts the trigger positions when the sweep has at least one step.
        /// </summary>
        public bool SendTriggerPos()
        {
            _triggerSent = FocusCnt > 0;
            return _triggerSent;
        }

        /// <summary>
        /// Runs one focus sweep. Fails when no trigger positions were accepted.
        /// </summary>
        public bool Run()
        {
            if (!_triggerSent || _focus.Camera == null)
            {
                return false;
            }
            _focus.AbsoluateMoveZAxis(InitPos, InitSpeed);
            _focus.TriggerStart();
            for (int i = 0; i < FocusCnt; i++)
            {
                _focus.Camera.Trigger();
                _focus.RelativeMoveZAxis(FocusStep / 1000, MoveSpeed);
            }
            _focus.TriggerEnd();
            _focus.AbsoluateMoveZAxis(InitPos, RetSpeed);
            return true;
        }

        public void Clear()
        {
            _triggerSent = false;
        }

        public void DisconnectDriver()
        {
            _triggerSent = false;
        }
    }
}

namespace MwFramework.Controls.UIControl
{
    /// <summary>
    /// A camera as the camera control shows it.
    /// </summary>
    public class MwCameraExtend
    {
        public MwCameraExtend(string id, MwCamera camera)
        {
            Id = id;
            Name = id;
            Camera = camera;
        }

        public string Id { get; }

        public string Name { get; set; }

        public MwCamera Camera { get; }

        public CameraData SnapImage()
        {
            return Camera.SnapImage(1000);
        }
    }

    /// <summary>
    /// A light channel; it keeps its intensity.
    /// </summary>
    public class MwLight
    {
        public MwLight(string name)
        {
            Name = name;
        }

        public string Name { get; set; }

        public int Intensity { get; set; }

        public void SetIntensity(int intensity)
        {
            Intensity = intensity;
        }
    }
}

namespace MwFramework.Controls.UIControl
{
    /// <summary>
    /// Plain stand-in for the camera and axis control: it shows the control handed to ElementHost.
    /// </summary>
    public class CameraAxisControl : System.Windows.Controls.ContentControl
    {
        public System.Windows.UIElement ElementHost
        {
            get { return Content as System.Windows.UIElement; }
            set { Content = value; }
        }
    }
}

namespace MwFramework.Controls.UIControl.ViewModel
{
    /// <summary>
    /// Base view model of the camera-control framework.
    /// </summary>
    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

namespace MwFramework.Controls.VisionFileView.ViewModel
{
    /// <summary>
    /// The pattern template editor's model: where templates are saved.
    /// </summary>
    public class CameraModelViewModel : MwFramework.Controls.UIControl.ViewModel.BaseViewModel
    {
        private string _templatePath;

        public string TemplatePath
        {
            get { return _templatePath; }
            set { _templatePath = value; RaisePropertyChanged(nameof(TemplatePath)); }
        }

        public bool IsShowFoldDialog { get; set; } = true;
    }
}

namespace MwFramework.Controls.PatternTemplate.ViewModel
{
    /// <summary>
    /// The pattern template editor's service: the cameras and axes it works with.
    /// </summary>
    public class MatchTemplateService
    {
        public MatchTemplateService(List<HardwareDevice> cameras, IAxis axisX, IAxis axisY, IAxis axisZ, IAxis axisTurn)
        {
            Cameras = cameras;
        }

        public List<HardwareDevice> Cameras { get; }

        public int SelectCameraIndex { get; set; }

        public CameraModelViewModel CameraModel { get; } = new CameraModelViewModel();
    }
}

namespace MwFramework.Device.Motion
{
    /// <summary>
    /// State of an axis.
    /// </summary>
    public class AxisState
    {
        public bool Servo { get; set; }

        public bool AlreadyHome { get; set; }

        public bool Moving { get; set; }
    }

    /// <summary>
    /// A motion axis.
    /// </summary>
    public interface IAxis
    {
        double GetCmdPosition();

        void GetState(ref AxisState state);

        void WaitPosition(int timeout = int.MaxValue);

        void AbsoluteMove(double position);

        void RelativeMove(double distance);

        void SetMotion(double velocity, double acceleration, double deceleration, double jerk);
    }

    /// <summary>
    /// Plain axis: it keeps its commanded position, is servo on and homed, and reaches a position at once.
    /// </summary>
    public class Axis : IAxis
    {
        private double _position;

        public double GetCmdPosition()
        {
            return _position;
        }

        public void GetState(ref AxisState state)
        {
            state.Servo = true;
            state.AlreadyHome = true;
            state.Moving = false;
        }

        public void WaitPosition(int timeout = int.MaxValue)
        {
        }

        public void AbsoluteMove(double position)
        {
            _position = position;
        }

        public void RelativeMove(double distance)
        {
            _position += distance;
        }

        /// <summary>
        /// The plain axis reaches every position at once, so it keeps no motion profile.
        /// </summary>
        public void SetMotion(double velocity, double acceleration, double deceleration, double jerk)
        {
        }
    }

    /// <summary>
    /// The camera axis group: X, Y, Z and turn axes, the camera devices, the selected one and the
    /// shapes drawn over its image.
    /// </summary>
    public class CameraAxisDevices : INotifyPropertyChanged
    {
        private int _selectedIndex = -1;

        public event PropertyChangedEventHandler PropertyChanged;

        public IAxis AxisX { get; set; } = new Axis();

        public IAxis AxisY { get; set; } = new Axis();

        public IAxis AxisZ { get; set; } = new Axis();

        public IAxis AxisTurn { get; set; } = new Axis();

        public List<HardwareDevice> HardwareDeviceList { get; } = new List<HardwareDevice>();

        public HardwareDevice SelectedHardwareDevice { get; private set; }

        /// <summary>
        /// Selects the device at this index of HardwareDeviceList and notifies the change; a change
        /// of camera is also published as a CameraSelectedChangedEvent.
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectedIndex; }
            set
            {
                string oldCameraId = SelectedHardwareDevice?.Camera?.Id;
                _selectedIndex = value;
                SelectedHardwareDevice = value >= 0 && value < HardwareDeviceList.Count ? HardwareDeviceList[value] : null;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedIndex)));
                string newCameraId = SelectedHardwareDevice?.Camera?.Id;
                if (newCameraId != null && newCameraId != oldCameraId)
                {
                    IoC.Get<Stylet.IEventAggregator>()?.Publish(new Zallavo.SemiFramework.DefaultConfig.Event.CameraSelectedChangedEvent(oldCameraId ?? "", newCameraId));
                }
            }
        }

        public bool CameraSwitchEnable { get; set; } = true;

        public ObservableCollection<ShapeDrawing> Shapes { get; } = new ObservableCollection<ShapeDrawing>();
    }
}

namespace MwFramework.ManagerService
{
    /// <summary>
    /// A machine parameter that the parameter manager holds.
    /// </summary>
    public interface IParameter
    {
    }

    /// <summary>
    /// An item of a machine parameter.
    /// </summary>
    public interface IParameterItem
    {
    }

    /// <summary>
    /// Base of a machine parameter.
    /// </summary>
    public abstract class ParameterBase : IParameter
    {
        public abstract void Copy(IParameter source);
    }

    /// <summary>
    /// A recipe parameter.
    /// </summary>
    public interface IRecipeParameter
    {
    }

    /// <summary>
    /// Reads the machine parameters and the open recipe's parameters.
    /// </summary>
    public interface IParamList
    {
        T GetParameter<T>() where T : class, IParameter;

        IRecipeProcessParameter<T> GetRecipeOpenParameter<T>() where T : class, IRecipeParameter;

        T GetRecipeParameter<T>() where T : class, IRecipeParameter;
    }

    /// <summary>
    /// A parameter of the open recipe and the file it is written to.
    /// </summary>
    public class RecipeProcessParameter<T> : IRecipeProcessParameter<T> where T : class
    {
        public RecipeProcessParameter(T parameter, string filePath)
        {
            Parameter = parameter;
            FilePath = filePath;
        }

        public T Parameter { get; }

        object IRecipeProcessParameter.Parameter => Parameter;

        public string FilePath { get; }

        public void Write()
        {
            XmlFile.Write(FilePath, Parameter);
        }
    }

    /// <summary>
    /// The host's parameter manager: machine parameters found through MEF exports of IParameter,
    /// and the parameters of the recipe that is open.
    /// </summary>
    public class ParameterManager : IParameterManager, IParamList
    {
        private readonly List<IParameter> _parameters = new List<IParameter>();
        private readonly Dictionary<Type, IRecipeProcessParameter> _recipeParameters = new Dictionary<Type, IRecipeProcessParameter>();

        /// <summary>
        /// Adds every IParameter that these assemblies export.
        /// </summary>
        public void Compose(params Assembly[] assemblies)
        {
            var catalog = new AggregateCatalog(assemblies.Select(a => new AssemblyCatalog(a)));
            using (var container = new CompositionContainer(catalog))
            {
                _parameters.AddRange(container.GetExportedValues<IParameter>());
            }
        }

        public T GetParameter<T>() where T : class, IParameter
        {
            return _parameters.OfType<T>().FirstOrDefault();
        }

        public IRecipeProcessParameter<T> GetRecipeOpenParameter<T>() where T : class, IRecipeParameter
        {
            IRecipeProcessParameter parameter;
            return _recipeParameters.TryGetValue(typeof(T), out parameter) ? (IRecipeProcessParameter<T>)parameter : null;
        }

        public T GetRecipeParameter<T>() where T : class, IRecipeParameter
        {
            return GetRecipeOpenParameter<T>()?.Parameter;
        }

        /// <summary>
        /// Makes this parameter the open recipe's parameter of its type.
        /// </summary>
        public void SetRecipeParameter<T>(RecipeProcessParameter<T> parameter) where T : class
        {
            _recipeParameters[typeof(T)] = parameter;
        }

        public void CloseRecipe()
        {
            _recipeParameters.Clear();
        }
    }

    /// <summary>
    /// A recipe tab of the host's recipe editor.
    /// </summary>
    public interface IRecipeTab
    {
        void Load(RecipeService recipeService);
    }

    /// <summary>
    /// The host's recipe service: the open recipe's folder, whose tabs serve their parameters
    /// through the parameter manager.
    /// </summary>
    public class RecipeService
    {
        private readonly ParameterManager _parameterManager;

        public RecipeService(ParameterManager parameterManager)
        {
            _parameterManager = parameterManager;
        }

        public string CurRecipePath { get; private set; }

        public ParameterManager ParameterManager => _parameterManager;

        /// <summary>
        /// Opens the recipe in this folder: each tab loads its parameter from there, or creates it.
        /// </summary>
        public void Open(string recipePath, params IRecipeTab[] tabs)
        {
            _parameterManager.CloseRecipe();
            CurRecipePath = recipePath;
            Directory.CreateDirectory(recipePath);
            foreach (IRecipeTab tab in tabs)
            {
                tab.Load(this);
            }
        }
    }

    /// <summary>
    /// A recipe tab: its parameter is read from the file named by the tab's FileName in the
    /// recipe folder, or created by GetInstance when the recipe has none yet, and is saved there.
    /// </summary>
    public abstract class RecipeTabModelBase<T> : IRecipeTab where T : class, IRecipeParameter
    {
        public RecipeProcessParameter<T> RecipeParameter { get; private set; }

        public virtual T GetInstance()
        {
            return (T)Activator.CreateInstance(typeof(T));
        }

        public virtual void InjectProperties()
        {
        }

        public void Load(RecipeService recipeService)
        {
            string fileName = (string)GetType().GetProperty("FileName")?.GetValue(this) ?? typeof(T).Name + ".xml";
            string filePath = Path.Combine(recipeService.CurRecipePath, fileName);
            bool saved = File.Exists(filePath);
            T parameter = saved ? XmlFile.Read<T>(filePath) : GetInstance();
            RecipeParameter = new RecipeProcessParameter<T>(parameter, filePath);
            InjectProperties();
            recipeService.ParameterManager.SetRecipeParameter(RecipeParameter);
            if (!saved)
            {
                RecipeParameter.Write();
            }
        }
    }

    /// <summary>
    /// An item of the recipe editor's tree.
    /// </summary>
    public class RecipeItemViewModel
    {
        public bool IsHidden { get; set; }
    }

    /// <summary>
    /// A motion: Run checks, does and finishes; Cancel makes the next CheckCancel throw.
    /// </summary>
    public class DelegateBase : IRunDelegate
    {
        private volatile bool _isCancelled;

        public virtual bool Check(object state)
        {
            return true;
        }

        public virtual void Do(object state)
        {
        }

        public virtual void Finish()
        {
        }

        public void Run(object state)
        {
            _isCancelled = false;
            if (!Check(state))
            {
                return;
            }
            try
            {
                Do(state);
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                Finish();
            }
        }

        public void Cancel()
        {
            _isCancelled = true;
        }

        public void CheckCancel()
        {
            if (_isCancelled)
            {
                throw new OperationCanceledException();
            }
        }
    }
}
