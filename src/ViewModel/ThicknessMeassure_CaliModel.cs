/*
 * Drives the wafer thickness measurement screen. It moves the stage to the rotation center of the
 * selected camera, starts the auto-focus task in either a single or a full-range mode, and turns
 * the focus result it later receives into a total wafer thickness. Results reach it through the
 * event aggregator, which this view model joins only in LoadedCommand, and camera changes reach it
 * through AutoFocusOperation's CameraEvent. Each of these callbacks is marshalled onto the
 * dispatcher captured at construction. A measured thickness changes WaferInfoParameter only in
 * memory and only within the configured limit, and Apply writes the open recipe parameter after
 * the user confirms.
 */
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using ZallaVoGeneralLog.Extension;
using ZallavoFramework.Core.Common.Command;
using ZallavoFramework.Core.Interfaces;
using MwFramework.Controls.UIControl;
using MwFramework.Controls.UIControl.ViewModel;
using MwFramework.ManagerService;
using Stylet;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MessageBox = ZallavoControl.Controls.MessageBox;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    /// <summary>
    /// Receives auto-focus results and motion start/stop notices. Both handlers do their work
    /// through a blocking Invoke, so the publishing thread waits until the UI update has finished.
    /// </summary>
    public class ThicknessMeassure_CaliModel : BaseViewModel, IHandle<AutoFocus_ResultEvent>, IHandle<MotionStatusEvent>
    {
        /// <summary>
        /// Stays null until a recipe is open. LoadedCommand replaces it only with a non-null value,
        /// so an earlier parameter is kept if the recipe is later closed.
        /// </summary>
        private WaferInfoParameter _waferInfoParameter = null;
        public WaferInfoParameter WaferInfoParameter
        {
            get { return _waferInfoParameter; }
            set
            {
                _waferInfoParameter = value;
                RaisePropertyChanged("WaferInfoParameter");
            }
        }

        private IParamList _paramList;
        private AutoFocusMotion _autoFocusMotion;

        /// <summary>
        /// Set by MoveToCenter to the camera whose rotation center and focus height it moves to.
        /// </summary>
        private MwCameraExtend _useCamera = null;

        /// <summary>
        /// Last focus value reported by an auto-focus result, exposed through Focus.
        /// </summary>
        private double _focus = 0;

        private MotionStatus _motionStatus = new MotionStatus();
        public MotionStatus MotionStatus
        {
            get => _motionStatus;
            set
            {
                _motionStatus = value;
                RaisePropertyChanged("MotionStatus");
            }
        }

        /// <summary>
        /// Dispatcher of the thread that constructed the view model; event handlers Invoke onto it
        /// so that property changes and message boxes happen on that thread.
        /// </summary>
        private readonly Dispatcher _currentDispatcher = null;


        public double Focus
        {
            get { return _focus; }
            set
            {
                _focus = value;
                RaisePropertyChanged("Focus");
            }
        }

        public ICommand MoveToCenterCommand { get; set; }

        public ICommand MeassureCommand { get; set; }

        public ICommand AllRangeMeassureCommand { get; set; }

        public ICommand ApplyCommand { get; set; }


        public ThicknessMeassure_CaliModel()
        {
            _currentDispatcher = Dispatcher.CurrentDispatcher;
            MoveToCenterCommand = new DelegateCommand(MoveToCenter);
            MeassureCommand = new DelegateCommand(Meassure);
            AllRangeMeassureCommand = new DelegateCommand(AllRangeMeassure);
            ApplyCommand = new DelegateCommand(Apply);

            // The parameter manager is kept as an IParamList, and the recipe lookups here, in
            // LoadedCommand and in Apply all go through this field.
            _paramList = IoC.Get<IParameterManager>() as IParamList;
            // Null when no recipe is open; Handle(AutoFocus_ResultEvent) then only shows the
            // measured thickness, because there is no parameter to record it in.
            _waferInfoParameter = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;

            // The auto-focus task instance comes from TaskManager and is reused by both measure
            // commands.
            _autoFocusMotion = TaskManager.Instance.GetIntance(typeof(AutoFocusMotion)) as AutoFocusMotion;

            // Removing before adding keeps this instance's handler registered at most once on the
            // shared AutoFocusOperation instance.
            AutoFocusOperation.Instance.CameraEvent -= AutoFocus_CameraEvent;
            AutoFocusOperation.Instance.CameraEvent += AutoFocus_CameraEvent;
        }
        /// <summary>
        /// 移动到测量位置
        /// </summary>
        /// <param name="obj"></param>
        private void MoveToCenter(object obj)
        {
            try
            {
                // The camera selected in the camera-axis device list decides both the rotation
                // center and the focus height used below.
                _useCamera = GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera;
                var point = Algorithm.Instance.GetRotateCenter_Ruler(_useCamera.Id);
                //单独移动
                SafeMotorMotion.SafeAbsoluteMove_X(point.X);
                SafeMotorMotion.SafeAbsoluteMove_Y(point.Y);
                //机台Z移动到对焦位置
                SafeMotorMotion.SafeMoveToCameraFocus(_useCamera.Id);
            }
            catch (Exception ex)
            {
                // A failure in any move is logged with its full stack trace and shown as an alarm
                // box; moves that already ran are not undone.
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void Meassure(object obj)
        {
            try
            {

                // Reset to false on every start, whatever an earlier caller left in the flag.
                _autoFocusMotion.IsCameraAxisViewDoAutoFocus = false;
                // The task starts asynchronously, so the command returns at once and the result
                // arrives later through Handle(AutoFocus_ResultEvent); passing false here instead
                // of true is the only difference from AllRangeMeassure.
                TaskManager.Instance.AsyncStart(_autoFocusMotion, false);
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void AllRangeMeassure(object obj)
        {
            try
            {

                _autoFocusMotion.IsCameraAxisViewDoAutoFocus = false;
                // Same start as Meassure, with the second argument set to true.
                TaskManager.Instance.AsyncStart(_autoFocusMotion, true);
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void Apply(object obj)
        {
            try
            {
                var result = MessageBox.Show("是否保存", null, "确认保存", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
                // Any answer other than OK returns without writing anything.
                if (result != MessageBoxResult.OK)
                    return;
                _paramList.GetRecipeOpenParameter<WaferInfoParameter>().Write();
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public void Handle(AutoFocus_ResultEvent message)
        {
            // Invoke blocks the publishing thread until the thickness check and any message box
            // have finished.
            _currentDispatcher.Invoke(() =>
              {
                  var parameterManager = IoC.Get<IParameterManager>() as IParamList;
                  var semiParameter = parameterManager.GetParameter<SemiConfigParameter>();
                  Focus = message.Focus;
                  // Thickness is derived from the reported focus for the camera selected at this
                  // moment, which AutoFocus_CameraEvent may have just changed.
                  SafeMotorMotion.MotionInitial.CalculateWaferThickness(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, message.Focus, out double thickness);
                  // There are three outcomes: with no recipe the value is only shown; a change
                  // larger than ThicknessChangelimit with IsThicknessChangeAlarm on shows a
                  // warning and keeps the old value; otherwise the value is stored. For example,
                  // TotalThickness 0.775, measured 0.800 and limit 0.02 give 0.025 > 0.02, so with
                  // the alarm on nothing is stored, and with it off 0.800 is stored.
                  if (WaferInfoParameter == null)
                  {
                      MessageBox.Show(string.Format("测量总厚度为{0}mm，未打开配方，厚度未保存", thickness), null, null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                  }
                  else if (Math.Abs(WaferInfoParameter.TotalThickness - thickness) > semiParameter.SemiConfigItem.ThicknessChangelimit && semiParameter.SemiConfigItem.IsThicknessChangeAlarm)
                  {
                      MessageBox.Show(string.Format("测量总厚度为{0}mm，厚度误差大于{1}mm", thickness, semiParameter.SemiConfigItem.ThicknessChangelimit), null, null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                  }
                  else
                  {
                      // Only this branch changes TotalThickness, and only in memory; Apply is the
                      // step that calls Write.
                      WaferInfoParameter.TotalThickness = thickness;
                  }
              });

        }

        public void LoadedCommand(object sender, RoutedEventArgs e)
        {
            try
            {
                // A sender that is not a UserControl throws here and ends in the catch; a null
                // sender passes the cast and is stopped by the null check.
                UserControl usercontrol = (UserControl)sender;
                if (usercontrol != null)
                {
                    // The subscription and parameter refresh happen only while the control is
                    // visible.
                    if (usercontrol.IsVisible)
                    {
                        var eventAggregator = IoC.Get<IEventAggregator>();
                        // Unsubscribing first keeps a single subscription when the view is loaded
                        // more than once.
                        eventAggregator.Unsubscribe(this);
                        eventAggregator.Subscribe(this);
                        // A missing recipe leaves the current WaferInfoParameter in place instead
                        // of clearing it.
                        WaferInfoParameter param = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                        if (param != null)
                        {
                            WaferInfoParameter = param;
                        }
                        if (GlobalDevice.CameraAxisDevices != null)
                        {
                            // Clears the shapes drawn on the camera view, when the device list
                            // exists.
                            GlobalDevice.CameraAxisDevices.Shapes.Clear();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public void Handle(MotionStatusEvent message)
        {
            _currentDispatcher.Invoke(() =>
            {
                // IsInStillness is the inverse of IsStart, and the existing MotionStatus object is
                // changed rather than replaced.
                MotionStatus.IsInStillness = !message.IsStart;
            });
        }

        private void AutoFocus_CameraEvent(string cameraId)
        {
            _currentDispatcher.Invoke(() =>
            {
                // The flag is cleared before SelectedIndex changes, so code that reacts to the new
                // selection sees it as false.
                DefaultConfig.Data.CuttingDataManager.CameraChangedMove = false;
                // FindIndex gives -1 when no hardware device has a camera with this id, and that
                // -1 is assigned as the selection.
                GlobalDevice.CameraAxisDevices.SelectedIndex = GlobalDevice.CameraAxisDevices.HardwareDeviceList.FindIndex(w => w.Camera.Id == cameraId);
                GlobalDevice.CameraAxisDevices.Shapes.Clear();
            });
        }
    }
}
