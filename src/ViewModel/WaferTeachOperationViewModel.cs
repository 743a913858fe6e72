/*
 * Backs a wafer teach operation panel. It exposes one visibility flag per operation command and
 * starts a shared auto-align motion with different step selections. The constructor loads the
 * recipe's open alignment parameter, takes the channel calibration singleton, fetches the motion
 * instance from the task manager and subscribes to the event aggregator. A
 * WaferTeachOperationVisibillityEvent sets the current operation type and decides which flags are
 * on, and a MotionStatusEvent updates the stillness state; both handlers run on the dispatcher
 * captured at construction. ManualAngle and BackToRecipe use the current and saved operation types
 * to enter and leave the manual angle mode.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Input;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion;
using ZallavoFramework.Core.Common;
using ZallavoFramework.Core.Common.Command;
using MwFramework.Controls.UIControl.ViewModel;
using MwFramework.ManagerService;
using MwFramework.ATFComponent;
using Zallavo.SemiFramework.DefaultConfig.Data;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    /// <summary>
    /// Receives both event types through Stylet's IHandle, so a single Handle overload exists per
    /// message type and is called by the aggregator this instance subscribes to in its constructor.
    /// </summary>
    public class WaferTeachOperationViewModel : MwFramework.Controls.UIControl.ViewModel.BaseViewModel,
        Stylet.IHandle<WaferTeachOperationVisibillityEvent>,
        Stylet.IHandle<MotionStatusEvent>
    {
        /// <summary>
        /// Like every flag below, the setter raises PropertyChanged on each assignment, even when
        /// the value does not change; Handle assigns all seven flags for every known operation
        /// type.
        /// </summary>
        public bool IsTurnToChannelVisible
        {
            get { return _isTurnToChannelVisible; }
            set { _isTurnToChannelVisible = value; RaisePropertyChanged("IsTurnToChannelVisible"); }
        }
        public bool IsAutoAlignTestVisible
        {
            get { return _isAutoAlignTestVisible; }
            set { _isAutoAlignTestVisible = value; RaisePropertyChanged("IsAutoAlignTestVisible"); }
        }
        public bool IsAutoAngleTestVisible
        {
            get { return _isAutoAngleTestVisible; }
            set { _isAutoAngleTestVisible = value; RaisePropertyChanged("IsAutoAngleTestVisible"); }
        }
        public bool IsAutoEdgePatternVisible
        {
            get { return _isAutoEdgePatternVisible; }
            set { _isAutoEdgePatternVisible = value; RaisePropertyChanged("IsAutoEdgePatternVisible"); }
        }
        public bool IsAutoLowAngleVisible
        {
            get { return _isAutoLowAngleVisible; }
            set { _isAutoLowAngleVisible = value; RaisePropertyChanged("IsAutoLowAngleVisible"); }
        }
        public bool IsAutoHighAngleVisible
        {
            get { return _isAutoHighAngleVisible; }
            set { _isAutoHighAngleVisible = value; RaisePropertyChanged("IsAutoHighAngleVisible"); }
        }

        /// <summary>
        /// Starts as the constructor's loaded or fallback parameter and is replaced by
        /// LoadedCommand whenever the recipe has an open alignment parameter at that moment.
        /// </summary>
        public WaferAlignParameter WaferAlignSetting
        {
            get { return _waferAlignSetting; }
            set { _waferAlignSetting = value; RaisePropertyChanged("WaferAlignSetting"); }
        }
        /// <summary>
        /// TurnToChannel reads the selected channel calibration from the backing field, so it
        /// follows whatever object this property last received.
        /// </summary>
        public WaferChannelCalibrationParameter WaferChannelCalibrationParameter
        {
            get { return _waferChannelCalibrationParameter; }
            set { _waferChannelCalibrationParameter = value; RaisePropertyChanged("WaferChannelCalibrationParameter"); }
        }

        public bool IsManualAngleVisible
        {
            get { return _isManualAngleVisible; }
            set { _isManualAngleVisible = value; RaisePropertyChanged("IsManualAngleVisible"); }
        }

        /// <summary>
        /// Handle(MotionStatusEvent) changes IsInStillness on the existing object without calling
        /// this setter, so any notification for that change must come from MotionStatus itself.
        /// </summary>
        public MotionStatus MotionStatus
        {
            get { return _motionStatus; }
            set { _motionStatus = value; RaisePropertyChanged("MotionStatus"); }
        }
        /// <summary>
        /// All eight commands are created once in the constructor and never reassigned inside this
        /// class.
        /// </summary>
        public ICommand TurnToChannelCommand { get; set; }
        public ICommand AutoAlignTestCommand { get; set; }
        public ICommand AutoAngleTestCommand { get; set; }
        public ICommand AutoEdgePatternCommand { get; set; }
        public ICommand AutoLowAngleCommand { get; set; }
        public ICommand AutoHighAngleCommand { get; set; }
        public ICommand ManualAngleCommand { get; set; }
        public ICommand BackToRecipeCommand { get; set; }

        private WaferAlignParameter _waferAlignSetting = null;
        /// <summary>
        /// This initial instance is replaced in the constructor by
        /// WaferChannelCalibrationParameter.Instance through the property setter.
        /// </summary>
        private WaferChannelCalibrationParameter _waferChannelCalibrationParameter = new WaferChannelCalibrationParameter();
        /// <summary>
        /// One motion object is shared by all five automatic commands; each command casts it to
        /// AutoAlignMotion and rewrites its flags before starting it.
        /// </summary>
        private DelegateBase _motion;


        private bool _isTurnToChannelVisible = false;
        private bool _isAutoAlignTestVisible = false;
        private bool _isAutoAngleTestVisible = false;
        private bool _isAutoEdgePatternVisible = false;
        private bool _isAutoLowAngleVisible = false;
        private bool _isAutoHighAngleVisible = false;
        private bool _isManualAngleVisible = false;
        /// <summary>
        /// Set only in Handle from the received event, so after ManualAngle publishes its event
        /// this becomes ManualAngle.
        /// </summary>
        private EWaferTeachOperationType _currentWaferTeachOperationType = EWaferTeachOperationType.NewTeach;
        /// <summary>
        /// Holds the operation type that was current when ManualAngle ran, so BackToRecipe can
        /// republish it and restore the earlier flags.
        /// </summary>
        private EWaferTeachOperationType _oldWaferTeachOperationType = EWaferTeachOperationType.NewTeach;

        private MotionStatus _motionStatus = new MotionStatus();

        /// <summary>
        /// Both Handle methods invoke onto this dispatcher, so the property setters run on the
        /// thread that built the view model.
        /// </summary>
        private Dispatcher _currentDispatcher;

        /// <summary>
        /// Obtained by casting the parameter manager with as; both the constructor and
        /// LoadedCommand read the recipe's open alignment parameter through it.
        /// </summary>
        private IParamList _paramList;
        public WaferTeachOperationViewModel()
            : base()
        {
            // Dispatcher.CurrentDispatcher gives the dispatcher of the constructing thread and
            // creates one if that thread has none.
            _currentDispatcher = Dispatcher.CurrentDispatcher;

            TurnToChannelCommand = new DelegateCommand(TurnToChannel);
            AutoAlignTestCommand = new DelegateCommand(AutoAlignTest);
            AutoAngleTestCommand = new DelegateCommand(AutoAngleTest);
            AutoEdgePatternCommand = new DelegateCommand(AutoEdgePattern);
            AutoLowAngleCommand = new DelegateCommand(AutoLowAngle);
            AutoHighAngleCommand = new DelegateCommand(AutoHighAngle);
            ManualAngleCommand = new DelegateCommand(ManualAngle);
            BackToRecipeCommand = new DelegateCommand(BackToRecipe);

            _paramList = IoC.Get<ZallavoFramework.Core.Interfaces.IParameterManager>() as IParamList;
            // The null-conditional access yields null when the recipe has no open alignment
            // parameter, which leads to the fallback below.
            _waferAlignSetting = _paramList.GetRecipeOpenParameter<WaferAlignParameter>()?.Parameter;
            if (_waferAlignSetting == null)
            {
                _waferAlignSetting = new WaferAlignParameter();
                // A freshly created parameter is always initialized with Initial(2) before use.
                _waferAlignSetting.Initial(2);
            }
            // A loaded parameter whose high-angle calibration list is empty is initialized again
            // with the same argument; a non-empty list is left untouched.
            if (_waferAlignSetting.HighAngleCaliList.HighAngleCalibrationList.Count == 0)
            {
                _waferAlignSetting.Initial(2);
            }
            // Assigning through the property rather than the field raises PropertyChanged for the
            // singleton.
            WaferChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance;

            // The instance is looked up by the AutoAlignMotion type; the test commands assume this
            // cast succeeds and any failure lands in their catch blocks.
            _motion = TaskManager.Instance.GetIntance(typeof(AutoAlignMotion));

            Stylet.IEventAggregator eventAggregator = IoC.Get<Stylet.IEventAggregator>();
            // Any existing registration of this instance is removed before it is added again.
            eventAggregator.Unsubscribe(this);
            eventAggregator.Subscribe(this);
        }

        private void TurnToChannel(object obj)
        {
            try
            {
                // The target angle is the ChannelAngle of the cutting data channel whose
                // ChannelType equals the type of the currently selected channel calibration
                // parameter.
                double channelAngle = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == _waferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType).ChannelAngle;
                // The turn axis moves to that absolute angle through the safe-motion helper; the
                // two boolean arguments are passed as given.
                Zallavo.SemiFramework.DefaultConfig.Motion.SafeMotorMotion.SafeAbsoluteMove_Turn(channelAngle, true, false);

            }
            catch (Exception ex)
            {
                // Every command handler follows this pattern: the full exception text is logged,
                // then only its message is shown in a modal box, so no exception leaves the
                // command.
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Full run: edge pattern, low angle, high angle and street calibration are all enabled,
        /// and the motion is marked as an auto-align test.
        /// </summary>
        private void AutoAlignTest(object obj)
        {
            try
            {

                // Because the motion object is shared, every flag is written explicitly here and
                // in the sibling commands; a flag left out would keep the value from the previous
                // command.
                AutoAlignMotion motion = (AutoAlignMotion)_motion;

                motion.IsDoWaferEdgePattern = true;
                motion.IsDoLowAngleAdjust = true;
                motion.IsDoHighAngleAdjust = true;
                motion.IsDoStreetCali = true;
                motion.IsAutoAlignTest = true;

                // A new empty object is passed as the start context on each run.
                object context = new object();
                TaskManager.Instance.AsyncStart(motion, context);
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Runs the three angle steps (edge pattern, low angle, high angle) but clears street
        /// calibration and the auto-align test flag.
        /// </summary>
        private void AutoAngleTest(object obj)
        {
            try
            {

                AutoAlignMotion motion = (AutoAlignMotion)_motion;

                motion.IsDoWaferEdgePattern = true;
                motion.IsDoLowAngleAdjust = true;
                motion.IsDoHighAngleAdjust = true;
                motion.IsDoStreetCali = false;
                motion.IsAutoAlignTest = false;

                object context = new object();
                TaskManager.Instance.AsyncStart(motion, context);
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Enables only the edge pattern step; the other four flags are cleared.
        /// </summary>
        private void AutoEdgePattern(object obj)
        {
            try
            {

                AutoAlignMotion motion = (AutoAlignMotion)_motion;

                motion.IsDoWaferEdgePattern = true;
                motion.IsDoLowAngleAdjust = false;
                motion.IsDoHighAngleAdjust = false;
                motion.IsDoStreetCali = false;
                motion.IsAutoAlignTest = false;

                object context = new object();
                TaskManager.Instance.AsyncStart(motion, context);
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Enables only the low angle adjustment; the other four flags are cleared.
        /// </summary>
        private void AutoLowAngle(object obj)
        {
            try
            {
                AutoAlignMotion motion = (AutoAlignMotion)_motion;

                motion.IsDoWaferEdgePattern = false;
                motion.IsDoLowAngleAdjust = true;
                motion.IsDoHighAngleAdjust = false;
                motion.IsDoStreetCali = false;
                motion.IsAutoAlignTest = false;

                object context = new object();
                TaskManager.Instance.AsyncStart(motion, context);
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Enables only the high angle adjustment; the other four flags are cleared.
        /// </summary>
        private void AutoHighAngle(object obj)
        {
            try
            {

                AutoAlignMotion motion = (AutoAlignMotion)_motion;

                motion.IsDoWaferEdgePattern = false;
                motion.IsDoLowAngleAdjust = false;
                motion.IsDoHighAngleAdjust = true;
                motion.IsDoStreetCali = false;
                motion.IsAutoAlignTest = false;

                object context = new object();
                TaskManager.Instance.AsyncStart(motion, context);
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Enters the manual angle mode: the current type is saved, the router pushes the
        /// WaferCalibration route, and a ManualAngle event is published.
        /// </summary>
        private void ManualAngle(object obj)
        {
            try
            {
                // The type must be saved before publishing, since this instance's own Handle will
                // overwrite the current type with ManualAngle.
                _oldWaferTeachOperationType = _currentWaferTeachOperationType;
                IRouter router = IoC.Get<IRouter>();
                router.Push("WaferCalibration");

                Stylet.IEventAggregator eventAggregator = IoC.Get<Stylet.IEventAggregator>();
                // With no aggregator the route is still pushed but no event is sent, so the flags
                // and current type stay unchanged.
                if (eventAggregator is null)
                {
                    return;
                }
                // This instance receives its own event, which hides all seven flags and marks
                // ManualAngle as current.
                eventAggregator.Publish(new WaferTeachOperationVisibillityEvent(EWaferTeachOperationType.ManualAngle));
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }

        }

        /// <summary>
        /// Behaves differently depending on mode: in manual angle mode it only restores the saved
        /// operation state, otherwise it navigates back.
        /// </summary>
        private void BackToRecipe(object obj)
        {
            try
            {
                // Republishing the saved type makes Handle restore both the current type and the
                // flags that were in effect before ManualAngle, with no router call.
                if (_currentWaferTeachOperationType == EWaferTeachOperationType.ManualAngle)
                {
                    Stylet.IEventAggregator eventAggregator = IoC.Get<Stylet.IEventAggregator>();
                    if (eventAggregator is null)
                    {
                        return;
                    }
                    eventAggregator.Publish(new WaferTeachOperationVisibillityEvent(_oldWaferTeachOperationType));
                }
                else
                {
                    // Outside manual angle mode the router goes back a step and the view switch
                    // monitor's ReleaseSwicthView is called afterwards.
                    IRouter router = IoC.Get<IRouter>();
                    router.GoBack();
                    IoC.Get<Interfaces.ISwitchViewMonitor>().ReleaseSwicthView();
                }
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Refreshes the alignment setting when the view is loaded; errors are logged and shown
        /// like the commands' errors.
        /// </summary>
        public void LoadedCommand(object sender, RoutedEventArgs e)
        {
            try
            {
                // A sender that is not a UserControl makes the cast throw, which the catch block
                // reports; a null sender passes the cast and is stopped by the check below.
                UserControl userControl = (UserControl)sender;
                if (userControl != null)
                {
                    // Only a visible control triggers the refresh, so a Loaded event from a hidden
                    // view keeps the current setting.
                    if (userControl.IsVisible)
                    {
                        // Without an open alignment parameter the current settings, the
                        // constructor's fallback included, are kept.
                        WaferAlignParameter alignSetting = _paramList.GetRecipeOpenParameter<WaferAlignParameter>()?.Parameter;
                        if (alignSetting != null)
                        {
                            WaferAlignSetting = alignSetting;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }

        }
        /// <summary>
        /// Maps the operation type to the seven visibility flags; Invoke is synchronous, so the
        /// publishing thread waits until the flags are set.
        /// </summary>
        public void Handle(WaferTeachOperationVisibillityEvent message)
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                // The current type is stored before the switch, so a type with no case below still
                // becomes current while every flag keeps its previous value.
                _currentWaferTeachOperationType = message.WaferTeachOperationType;
                // For example LowAngle shows turn-to-channel, edge pattern and manual angle;
                // HighAngle shows the same plus low angle; StreetCali and StepCali show the angle
                // test; NewTeachFinish shows only the align test; NewTeach and ManualAngle hide
                // everything.
                switch (message.WaferTeachOperationType)
                {
                    case EWaferTeachOperationType.NewTeach:
                        IsTurnToChannelVisible = false;
                        IsAutoAlignTestVisible = false;
                        IsAutoAngleTestVisible = false;
                        IsAutoEdgePatternVisible = false;
                        IsAutoLowAngleVisible = false;
                        IsAutoHighAngleVisible = false;
                        IsManualAngleVisible = false;
                        break;
                    case EWaferTeachOperationType.EdgePattren:
                        IsTurnToChannelVisible = true;
                        IsAutoAlignTestVisible = false;
                        IsAutoAngleTestVisible = false;
                        IsAutoEdgePatternVisible = false;
                        IsAutoLowAngleVisible = false;
                        IsAutoHighAngleVisible = false;
                        IsManualAngleVisible = false;
                        break;
                    case EWaferTeachOperationType.LowAngle:
                        IsTurnToChannelVisible = true;
                        IsAutoAlignTestVisible = false;
                        IsAutoAngleTestVisible = false;
                        IsAutoEdgePatternVisible = true;
                        IsAutoLowAngleVisible = false;
                        IsAutoHighAngleVisible = false;
                        IsManualAngleVisible = true;
                        break;
                    case EWaferTeachOperationType.HighAngle:
                        IsTurnToChannelVisible = true;
                        IsAutoAlignTestVisible = false;
                        IsAutoAngleTestVisible = false;
                        IsAutoEdgePatternVisible = true;
                        IsAutoLowAngleVisible = true;
                        IsAutoHighAngleVisible = false;
                        IsManualAngleVisible = true;
                        break;
                    case EWaferTeachOperationType.StreetCali:
                        IsTurnToChannelVisible = true;
                        IsAutoAlignTestVisible = false;
                        IsAutoAngleTestVisible = true;
                        IsAutoEdgePatternVisible = false;
                        IsAutoLowAngleVisible = false;
                        IsAutoHighAngleVisible = false;
                        IsManualAngleVisible = true;
                        break;
                    case EWaferTeachOperationType.ThicknessMeassure:
                        IsTurnToChannelVisible = true;
                        IsAutoAlignTestVisible = false;
                        IsAutoAngleTestVisible = false;
                        IsAutoEdgePatternVisible = false;
                        IsAutoLowAngleVisible = false;
                        IsAutoHighAngleVisible = false;
                        IsManualAngleVisible = false;
                        break;
                    case EWaferTeachOperationType.StepCali:
                        IsTurnToChannelVisible = true;
                        IsAutoAlignTestVisible = false;
                        IsAutoAngleTestVisible = true;
                        IsAutoEdgePatternVisible = false;
                        IsAutoLowAngleVisible = false;
                        IsAutoHighAngleVisible = false;
                        IsManualAngleVisible = true;
                        break;
                    case EWaferTeachOperationType.NewTeachFinish:
                        IsTurnToChannelVisible = false;
                        IsAutoAlignTestVisible = true;
                        IsAutoAngleTestVisible = false;
                        IsAutoEdgePatternVisible = false;
                        IsAutoLowAngleVisible = false;
                        IsAutoHighAngleVisible = false;
                        IsManualAngleVisible = false;
                        break;
                    case EWaferTeachOperationType.ManualAngle:
                        IsTurnToChannelVisible = false;
                        IsAutoAlignTestVisible = false;
                        IsAutoAngleTestVisible = false;
                        IsAutoEdgePatternVisible = false;
                        IsAutoLowAngleVisible = false;
                        IsAutoHighAngleVisible = false;
                        IsManualAngleVisible = false;
                        break;
                }
            }));
        }

        /// <summary>
        /// Tracks motion start and stop: a message with IsStart true clears IsInStillness, and
        /// false sets it, on the dispatcher thread.
        /// </summary>
        public void Handle(MotionStatusEvent message)
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                MotionStatus.IsInStillness = !message.IsStart;
            }));
        }
    }
}
