/*
 * Backs a wafer edge calibration screen. It loads the edge calibration vision settings from the
 * open recipe, moves the axes to the stored edge inspect position, runs a pattern test, starts and
 * stops a region inspect motion task, and saves the recipe. Results come back as event aggregator
 * messages, and LoadedCommand subscribes to them. Each handler runs on the dispatcher captured in
 * the constructor, draws markers on the shared camera shape list that are cleared 600 ms later,
 * and shows the wafer center and radius. The four-position points message collects real edge
 * points per index and, at index 3, fits and checks circles before writing the center and radius
 * to the shared cutting data.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

using Stylet;

using MwFramework.Controls.UIControl.ViewModel;
using ZallavoFramework.Core.Interfaces;
using ZallavoFramework.Core.Common.Command;
using MwFramework.ManagerService;
using MwFramework.Controls.PatternTemplate;
using MwFramework.Controls.UIControl;

using ZallavoControl.Tools;

using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Zallavo.SemiFramework.DefaultConfig.Extends;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.Data;


using Zallavo.SemiFramework.WaferCalibration.Parameter;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy;

using ZallavoControl.Controls;
using MessageBox = ZallavoControl.Controls.MessageBox;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    /// <summary>
    /// Receives six message types through the Stylet event aggregator, but only after LoadedCommand
    /// has subscribed this instance while the view is visible.
    /// </summary>
    public class WaferEdgeCalibration_CaliViewModel : BaseViewModel, IHandle<WaferEdgeCali_PointsEvent>, IHandle<MotionStatusEvent>,
                                                      IHandle<WaferEdgeCali_PointsByWideAngleCameraEvent>,
                                                      IHandle<WaferEdgeInspectByPointEvent>, IHandle<WaferEdgeInspectByWaferEvent>,
                                                      IHandle<WaferEdgeInspectByFragmentEvent>
    {
        #region 命令
        public ICommand SetCurrentPosCommand { get; set; }
        public ICommand MoveToCurrentPosCommand { get; set; }
        public ICommand PatternTestCommand { get; set; }
        public ICommand SetVisionConfigCommand { get; set; }
        public ICommand StartCaliCommand { get; set; }
        public ICommand StopCaliCommand { get; set; }
        public ICommand SaveCommand { get; set; }
        #endregion

        #region 成员变量
        #region 窗体可更新成员变量
        /// <summary>
        /// Captured in the constructor, so every handler touches the shapes list,
        /// WaferRegionPointsList and the bound properties on the thread that created this view
        /// model.
        /// </summary>
        private Dispatcher _currentDispatcher;

        /// <summary>
        /// The edge calibration section of the recipe's WaferAlignParameter. LoadedCommand replaces
        /// it, and Save persists edits made to it by writing the whole open WaferAlignParameter.
        /// </summary>
        private WaferCenterCalibrationParameter _waferCenterInspectParameter;
        public WaferCenterCalibrationParameter WaferCenterInspectParameter
        {
            get => _waferCenterInspectParameter;
            set
            {
                _waferCenterInspectParameter = value;
                RaisePropertyChanged(nameof(WaferCenterInspectParameter));
            }
        }

		/// <summary>
		/// The parameter manager from IoC cast to IParamList. If it does not implement that
		/// interface, this is null and the next recipe lookup in the constructor throws.
		/// </summary>
		private IParamList _paramList = null;

		private IMotionInitial _motionInitial = null;
        public IMotionInitial MotionInitial
        {
            get => _motionInitial;
            set
            {
                _motionInitial = value;

                RaisePropertyChanged(nameof(MotionInitial));
            }
        }

		/// <summary>
		/// IsInStillness is cleared while MoveToCurrentPos runs, and it is set to the inverse of
		/// IsStart by each MotionStatusEvent.
		/// </summary>
		private MotionStatus _motionStatus = new MotionStatus();
		public MotionStatus MotionStatus
		{
			get => _motionStatus;
			set
			{
				_motionStatus = value;
				RaisePropertyChanged(nameof(MotionStatus));
			}
		}

        private CameraPorpertyExtend _currentCam = null;
        public CameraPorpertyExtend CurrentCam
        {
            get => _currentCam;
            set
            {
                _currentCam = value;
                RaisePropertyChanged(nameof(CurrentCam));
            }
        }

        /// <summary>
        /// Save calls RaiseValueAccept on this helper after the recipe has been written.
        /// </summary>
        private ParameterHelper _parameterHelper = new ParameterHelper();

        public ParameterHelper ParameterHelper
        {
            get
            {
                return _parameterHelper;
            }
            set
            {
                _parameterHelper = value;
                RaisePropertyChanged(nameof(ParameterHelper));
            }
        }

        /// <summary>
        /// Edge points in ruler coordinates, tagged with their capture index. StartCali and the
        /// by-point message clear it, and the four-position points message appends to it.
        /// </summary>
        private ObservableCollectionExtension<WaferRegionPosInfo> _waferRegionPointList = new ObservableCollectionExtension<WaferRegionPosInfo>();
        public ObservableCollectionExtension<WaferRegionPosInfo> WaferRegionPointsList
        {
            get => _waferRegionPointList;
            set
            {
                _waferRegionPointList = value;
                RaisePropertyChanged(nameof(WaferRegionPointsList));
            }
        }

        /// <summary>
        /// Backing field of WaferCenter_Real_X. The setter compares and stores the raw value, and
        /// only the getter rounds it.
        /// </summary>
        private double _waferCenter_Real_X = 0;
        /// <summary>
        /// Ruler (axis) coordinate of the wafer center, produced by Algorithm.GetRuler from the
        /// real center in the result handlers.
        /// </summary>
        public double WaferCenterRulerX
        {
            get => _waferCenterRulerX;
            set
            {
                if (_waferCenterRulerX != value)
                {
                    _waferCenterRulerX = value;
                    RaisePropertyChanged(nameof(WaferCenterRulerX));
                }
            }
        }

        private double _waferCenter_Real_Y = 0;
        public double WaferCenterRulerY
        {
            get => _waferCenterRulerY;
            set
            {
                if (_waferCenterRulerY != value)
                {
                    _waferCenterRulerY = value;
                    RaisePropertyChanged(nameof(WaferCenterRulerY));
                }
            }
        }

        /// <summary>
        /// Backing field of WaferCenterRulerX.
        /// </summary>
        private double _waferCenterRulerX = 0;
        public double WaferCenter_Real_X
        {
            get
            {
                // Rounds only for display. For example, a stored value of 12.3456789 reads back as
                // 12.34568.
                return Math.Round(_waferCenter_Real_X, 5);
            }
            set
            {
                if (_waferCenter_Real_X != value)
                {
                    _waferCenter_Real_X = value;
                    RaisePropertyChanged(nameof(WaferCenter_Real_X));
                }
            }
        }

        /// <summary>
        /// Backing field of WaferCenterRulerY.
        /// </summary>
        private double _waferCenterRulerY = 0;
        public double WaferCenter_Real_Y
        {
            get
            {
                return Math.Round(_waferCenter_Real_Y, 5);
            }
            set
            {
                if (_waferCenter_Real_Y != value)
                {
                    _waferCenter_Real_Y = value;
                    RaisePropertyChanged(nameof(WaferCenter_Real_Y));
                }
            }
        }

        private double _radius = 0;
        public double Radius
        {
            get
            {
                // Reads back to 4 decimals. For example, 99.87654 shows as 99.8765, while the
                // unrounded value is kept.
                return Math.Round(_radius, 4);
            }
            set
            {
                if (_radius != value)
                {
                    _radius = value;
                    RaisePropertyChanged(nameof(Radius));
                }
            }
        }
        #endregion

        #region 窗体不可更新成员变量
        /// <summary>
        /// The camera of the edge step's hardware device. It stays null when the step item or a
        /// matching device is missing, and MoveToCurrentPos, PatternTest and LoadedCommand check
        /// for that.
        /// </summary>
        private MwCameraExtend _useCamera = null;

        /// <summary>
        /// A task instance owned by TaskManager. StartCali and StopCali cast it to
        /// WaferRegionInspectMotion to set its fields before starting or stopping it.
        /// </summary>
        private DelegateBase _waferRegionInspectMotion = null;

        /// <summary>
        /// Real edge points keyed by capture index 0 to 3. An index 0 message recreates it, and the
        /// index 3 message fits circles from it.
        /// </summary>
        private Dictionary<int, List<Point>> _edgePointsDictionary = new Dictionary<int, List<Point>>();
        #endregion
        #endregion

        #region 构造函数
        /// <summary>
        /// Loads the edge parameters, wires the commands, finds the edge camera, then takes the
        /// motion task and the shared MotionInitial. Only the first step throws if the parameter
        /// manager is missing.
        /// </summary>
        public WaferEdgeCalibration_CaliViewModel()
        {
            _currentDispatcher = Dispatcher.CurrentDispatcher;

            _paramList = IoC.Get<IParameterManager>() as IParamList;

            // The null-conditional gives null when the open recipe has no WaferAlignParameter. A
            // fresh object is then initialized with 2 but is not part of the recipe.
            WaferAlignParameter waferAlignParameter = _paramList.GetRecipeOpenParameter<WaferAlignParameter>()?.Parameter;

            if (waferAlignParameter == null)
            {
                waferAlignParameter = new WaferAlignParameter();
                waferAlignParameter.Initial(2);
            }

            // An existing recipe parameter whose high-angle calibration list is empty is
            // re-initialized the same way before its edge section is taken.
            if (waferAlignParameter.HighAngleCaliList.HighAngleCalibrationList.Count == 0)
            {
                waferAlignParameter.Initial(2);
            }

            WaferCenterInspectParameter = waferAlignParameter.WaferEdgeCali;

            //命令行
            SetCurrentPosCommand = new DelegateCommand(SetCurrentPos);
            MoveToCurrentPosCommand = new DelegateCommand(MoveToCurrentPos);
            PatternTestCommand = new DelegateCommand(PatternTest);
            SetVisionConfigCommand = new DelegateCommand(SetVisionConfig);
            StartCaliCommand = new DelegateCommand(StartCali);
            StopCaliCommand = new DelegateCommand(StopCali);
            SaveCommand = new DelegateCommand(Save);
            //初始化参数
            StepItem stepitem = Zallavo.SemiFramework.DefaultConfig.Config.StepConfigManager.Instance.GetStepItem("边缘识别");
            // The step item is found by its name, and its CameraName is matched against each
            // device's camera Id. Either lookup failing leaves _useCamera and _currentCam null
            // without any message.
            if (stepitem != null)
            {
                HardwareDevice hardwareDevice = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == stepitem.CameraName);
                if (hardwareDevice != null)
                {
                    _useCamera = hardwareDevice.Camera;
                    _currentCam = new CameraPorpertyExtend(hardwareDevice.Camera.Camera);
                }
            }
            // _motionInitial is assigned through the field, so no property change is raised. None
            // is needed this early, because nothing is bound yet.
            _waferRegionInspectMotion = TaskManager.Instance.GetIntance(typeof(WaferRegionInspectMotion));
            _motionInitial = SafeMotorMotion.MotionInitial;
        }
        #endregion

        #region 命令行方法
        /// <summary>
        /// Stores the current command positions of X and Y as the edge inspect position in the
        /// shared MotionInitial. Nothing is written to disk here.
        /// </summary>
        private void SetCurrentPos(object obj)
        {
            MotionInitial.WaferEdgeInspectPos.WaferEdgeInspectPosX = GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition();
            MotionInitial.WaferEdgeInspectPos.WaferEdgeInspectPosY = GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition();
        }

        /// <summary>
        /// The motion runs on a pool thread, so the outer catch only sees a failure to start the
        /// task. Motion errors land in the inner catch.
        /// </summary>
        private void MoveToCurrentPos(object obj)
        {
            try
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // Camera switching is disabled and the still flag cleared for the move.
                        // The finally block restores both, even after a thrown exception.
                        MotionStatus.IsInStillness = false;
                        GlobalDevice.CameraAxisDevices.CameraSwitchEnable = false;

                        double x = MotionInitial.WaferEdgeInspectPos.WaferEdgeInspectPosX;
                        double y = MotionInitial.WaferEdgeInspectPos.WaferEdgeInspectPosY;
                        // This exception goes to the inner catch, which logs it and shows its
                        // text. No axis has moved at that point.
                        if (_useCamera == null)
                        {
                            throw new Exception("使用相机连接状态检测失败");
                        }

                        // When the edge camera is the selected one, the stored X/Y are used
                        // directly. The calls then run in sequence: X, then Y, then focus, then
                        // rotation.
                        if (GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id == _useCamera.Id)
                        {
                            SafeMotorMotion.SafeAbsoluteMove_X(x);
                            SafeMotorMotion.SafeAbsoluteMove_Y(y);
                            SafeMotorMotion.SafeMoveToCameraFocus(_useCamera.Id);

                            IParamList paramList = IoC.Get<IParameterManager>() as IParamList;
                            // If the open recipe has no channel list, or that list has no CH1
                            // entry, the lines below throw, and the inner catch reports it after
                            // X, Y and focus have already moved.
                            WaferChannelListItem waferChannelListItem = paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;

                            // The rotation axis is turned to the angle of the first channel of
                            // type CH1 in the open recipe's channel list.
                            WaferChannelItem wi = waferChannelListItem.WaferChannelList.Find(w => w.ChannelType == Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EChannelType.CH1);
                            double targetAngle = wi.Angle;
                            SafeMotorMotion.SafeAbsoluteMove_Turn(targetAngle);
                        }
                        else
                        {
                            // The stored position is in edge camera coordinates. It is converted
                            // to real coordinates through the edge camera, then to ruler
                            // coordinates of the selected camera, so the selected camera centers
                            // the same wafer spot.
                            Point realCheckPoint = Algorithm.Instance.GetRealByCamera(_useCamera.Id, new Point(x, y));
                            Point rulerPoint = Algorithm.Instance.GetRulerInCamera(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, realCheckPoint);
                            SafeMotorMotion.SafeAbsoluteMove_X(rulerPoint.X);
                            SafeMotorMotion.SafeAbsoluteMove_Y(rulerPoint.Y);
                            // Focus is moved for the selected camera, not the edge camera,
                            // matching the converted position.
                            SafeMotorMotion.SafeMoveToCameraFocus(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id);

                            IParamList paramList = IoC.Get<IParameterManager>() as IParamList;
                            WaferChannelListItem assistWaferChannelListItem = paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                            WaferChannelItem assistWi = assistWaferChannelListItem.WaferChannelList.Find(w => w.ChannelType == Zallavo.SemiFramework.DefaultConfig.SemiTermDef.EChannelType.CH1);
                            double targetAngle = assistWi.Angle;
                            SafeMotorMotion.SafeAbsoluteMove_Turn(targetAngle);
                        }
                    }
                    catch (Exception ee)
                    {
                        ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ee.ToString(), "SemiFramework");
                        MessageBox.Show(ee.Message.ToString(), "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    }
                    finally
                    {
                        MotionStatus.IsInStillness = true;
                        GlobalDevice.CameraAxisDevices.CameraSwitchEnable = true;
                    }
                });
            }
            catch (Exception ee)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ee.ToString(), "SemiFramework");
                MessageBox.Show(ee.Message.ToString(), "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Checks run in order: the camera connection, the selected camera, continuous grab, a
        /// non-zero exposure, then gain and each light level. Exposure 0 aborts the test. Gain 0 or
        /// a light at 0 asks the user, and the default answer stops the test.
        /// </summary>
        private void PatternTest(object obj)
        {
            // Runs on a pool thread, so the checks and their message boxes do not block the UI
            // thread. An early return skips InspectTest entirely.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // The model file name is read before any check, so a null parameter object
                    // fails here and is reported by the catch.
                    string filePath = _waferCenterInspectParameter.ModelFileName;

                    if (_useCamera == null || _useCamera.Camera == null)
                    {
                        MessageBox.Show("使用相机连接异常", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }

                    // A reference comparison: the selected device must hold the same camera object
                    // found in the constructor, not only one with an equal Id.
                    if (GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera != _useCamera)
                    {
                        MessageBox.Show($"请先选中{_useCamera.Name}", null, "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }

                    if (!_useCamera.Camera.IsGrabbing)
                    {
                        MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }

                    double exposure = _waferCenterInspectParameter.Exposure;
                    double gain = _waferCenterInspectParameter.Gain;

                    if (exposure == 0)
                    {
                        MessageBox.Show("相机曝光值为【0】", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                        return;
                    }

                    if (gain == 0)
                    {
                        // No is the default answer, so closing the dialog without choosing Yes
                        // also ends the test.
                        MessageBoxResult result = MessageBox.Show("相机增益为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                        if (result == MessageBoxResult.No)
                        {
                            return;
                        }
                    }

                    LightValueListParameter lightValueList = _waferCenterInspectParameter.LightValueList;

                    // A light whose name contains the given character sets
                    // IsEdgePatternUseBackLight before the zero check. For example, that light at
                    // 0 sets the flag false, and answering No then still leaves the flag false.
                    // Lights after a declined one are not examined.
                    foreach (var lightValue in lightValueList)
                    {
                        if (lightValue.Name.Contains("背"))
                        {
                            if (lightValue.Value == 0)
                            {
                                StepConfigManager.Instance.StepConfigItem.IsEdgePatternUseBackLight = false;
                            }
                            else
                            {
                                StepConfigManager.Instance.StepConfigItem.IsEdgePatternUseBackLight = true;
                            }
                        }
                        if (lightValue.Value == 0)
                        {
                            MessageBoxResult result = MessageBox.Show($"光源【{lightValue.Name}】光强为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                            if (result == MessageBoxResult.No)
                            {
                                return;
                            }
                        }
                    }
                    WaferCenterCalculate.Instance.InspectTest(_useCamera, filePath);
                }
                catch (Exception ee)
                {
                    ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ee.ToString(), "SemiFramework");
                    MessageBox.Show(ee.Message.ToString(), "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            });

        }

        /// <summary>
        /// Copies the live intensity of each light, plus the gain and exposure of the edge step's
        /// device, into the edit parameters. A missing step item or device throws, and the catch
        /// reports it.
        /// </summary>
        private void SetVisionConfig(object obj)
        {
            try
            {
                StepItem stepitem = Zallavo.SemiFramework.DefaultConfig.Config.StepConfigManager.Instance.GetStepItem("边缘识别");
                string cameraName = stepitem.CameraName;
                HardwareDevice hardwareDevice = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == cameraName);
                ObservableCollection<MwLight> mwLights = hardwareDevice.Lights;
                // Lights are matched by position. If the device has fewer lights, the index throws
                // after the earlier entries are copied. The cast truncates, so 35.7 becomes 35.
                for (int i = 0; i < _waferCenterInspectParameter.LightValueList.Count; i++)
                {
                    _waferCenterInspectParameter.LightValueList[i].Value = (int)mwLights[i].Intensity;
                }

                // Selects the first light value so the view has a current item once values are
                // refreshed.
                if (_waferCenterInspectParameter.LightValueList.Count > 0)
                {
                    _waferCenterInspectParameter.SelectedLightValue = _waferCenterInspectParameter.LightValueList[0];
                }

                _waferCenterInspectParameter.Gain = hardwareDevice.Gain;
                _waferCenterInspectParameter.Exposure = hardwareDevice.Exposure;

            }
            catch (Exception ee)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ee.ToString(), "SemiFramework");
                MessageBox.Show(ee.Message.ToString(), "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

		/// <summary>
		/// Configures the shared motion task and starts it asynchronously. The region list is
		/// cleared first, so points from this run are not mixed with older ones.
		/// </summary>
		private void StartCali(object obj)
		{
			try
			{
				WaferInfoParameter waferInfoParameter = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
				WaferRegionPointsList.Clear();
				WaferRegionInspectMotion waferRegionInspectMotion = (WaferRegionInspectMotion)_waferRegionInspectMotion;
				// IsStop is reset before starting, because StopCali leaves it true on the same
				// instance.
				waferRegionInspectMotion.IsStop = false;
				waferRegionInspectMotion.SelectedCamera = _useCamera;
				waferRegionInspectMotion.WaferCenterInspectParameter = _waferCenterInspectParameter;
				// A recipe without WaferInfoParameter passes null here, and this method does not
				// check for it.
				waferRegionInspectMotion.WaferInfoParameter = waferInfoParameter;

				object argument = new object();
				TaskManager.Instance.AsyncStart(_waferRegionInspectMotion, argument);
			}
			catch (Exception ee)
			{
				ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ee.ToString(), "SemiFramework");
				MessageBox.Show(ee.Message.ToString(), "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
			}
		}
		/// <summary>
		/// Sets the stop flag before calling Cancel on the same task instance, and the flag stays
		/// set until the next StartCali.
		/// </summary>
		private void StopCali(object obj)
        {
            try
            {
                WaferRegionInspectMotion waferRegionInspectMotion = (WaferRegionInspectMotion)_waferRegionInspectMotion;
                waferRegionInspectMotion.IsStop = true;
                waferRegionInspectMotion.Cancel();

            }
            catch (Exception ee)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ee.ToString(), "SemiFramework");
                MessageBox.Show(ee.Message.ToString(), "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Saves only on OK. Cancel, which is the default, or closing the dialog returns without
        /// writing.
        /// </summary>
        private void Save(object obj)
        {
            try
            {
                MessageBoxResult msgBoxResult = MessageBox.Show("是否保存", null, "确认保存", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
                if (msgBoxResult != MessageBoxResult.OK)
                    return;

                // Writes the open recipe's WaferAlignParameter. A recipe without one gives null
                // here, and the catch reports the exception.
                _paramList.GetRecipeOpenParameter<WaferAlignParameter>().Write();

                ParameterHelper.RaiseValueAccept();
            }
            catch (Exception ee)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ee.ToString(), "SemiFramework");
                MessageBox.Show(ee.Message.ToString(), "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }
        #endregion

        #region 事件方法
        /// <summary>
        /// Uses BeginInvoke, so the publisher does not wait, unlike the other handlers, which block
        /// on Invoke.
        /// </summary>
        public void Handle(WaferEdgeCali_PointsEvent message)
        {
            _currentDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    //测边 先采集坐标再处理
                    GlobalDevice.CameraAxisDevices.Shapes.Clear();
                    // The ruler list and the pixel list are read at the same index. The pixel list
                    // must be at least as long as the ruler list, or the loop throws partway
                    // through.
                    for (int i = 0; i < message.RulerEdgePointList.Count; i++)
                    {
                        WaferRegionPointsList.Add(new WaferRegionPosInfo(message.Index, message.RulerEdgePointList[i].X, message.RulerEdgePointList[i].Y));
                        ShowPatternResult(message.EdgePointPixelList[i]);
                    }

                    // Schedules the markers just drawn to be cleared after 600 ms, while the
                    // points stay in the list.
                    ResultItemsClear();
                    if (message.Index == 0)
                    {
                        _edgePointsDictionary = new Dictionary<int, List<Point>>();
                    }
                    // Index 0 starts a new set. A repeated index without an index 0 in between
                    // makes Add throw, and the catch shows it.
                    _edgePointsDictionary.Add(message.Index, message.RealEdgePointList);
                    //拟合圆心
                    if (message.Index == 3)
                    {
                        // Four circles, each fitted from three of the four point groups, must
                        // agree. For example, center X values of 10.001, 10.004, 9.999 and 10.002
                        // spread by 0.005, which fails against a limit of 0.003.
                        List<double> center_x = new List<double>();
                        List<double> center_y = new List<double>();
                        List<double> radius = new List<double>();

                        CalculateWaferCenter(new double[] { 0, 1, 2 }, out double a_x, out double a_y, out double a_radius);
                        center_x.Add(a_x);
                        center_y.Add(a_y);
                        radius.Add(a_radius);

                        CalculateWaferCenter(new double[] { 0, 1, 3 }, out double b_x, out double b_y, out double b_radius);
                        center_x.Add(b_x);
                        center_y.Add(b_y);
                        radius.Add(b_radius);

                        CalculateWaferCenter(new double[] { 1, 2, 3 }, out double c_x, out double c_y, out double c_radius);
                        center_x.Add(c_x);
                        center_y.Add(c_y);
                        radius.Add(c_radius);

                        CalculateWaferCenter(new double[] { 0, 2, 3 }, out double d_x, out double d_y, out double d_radius);
                        center_x.Add(d_x);
                        center_y.Add(d_y);
                        radius.Add(d_radius);

                        if (Math.Abs(center_x.Max() - center_x.Min()) > _waferCenterInspectParameter.WaferCenterLimit_X)
                        {
                            throw new Exception("计算晶圆中心X方向误差过大！误差: " + Math.Abs(center_x.Max() - center_x.Min()).ToString("#0.0000") + " 请重新校正");
                        }

                        if (Math.Abs(center_y.Max() - center_y.Min()) > _waferCenterInspectParameter.WaferCenterLimit_Y)
                        {
                            throw new Exception("计算晶圆中心Y方向误差过大！误差: " + Math.Abs(center_y.Max() - center_y.Min()).ToString("#0.0000") + " 请重新校正");
                        }

                        if (Math.Abs(radius.Max() - radius.Min()) > _waferCenterInspectParameter.WaferRadiusLimit)
                        {
                            throw new Exception("计算晶圆半径误差过大！误差: " + Math.Abs(radius.Max() - radius.Min()).ToString("#0.0000") + " 请重新校正");
                        }

                        // All four groups are fitted together, and that center must lie within the
                        // X/Y limits of the rotation center from Algorithm. Any throw below leaves
                        // the cutting data unchanged.
                        CalculateWaferCenter(new double[] { 0, 1, 2, 3 }, out double center_x_All, out double center_y_All, out double radius_All);
                        Point checkPoint = Algorithm.Instance.GetRotateCenter_Real();
                        if (Math.Abs(center_x_All - checkPoint.X) > _waferCenterInspectParameter.WaferCenterLimit_X)
                        {
                            throw new Exception("计算晶圆中心X方向误差过大！误差: " + Math.Abs(center_x_All - checkPoint.X).ToString("#0.0000") + " 请重新校正");
                        }
                        if (Math.Abs(center_y_All - checkPoint.Y) > _waferCenterInspectParameter.WaferCenterLimit_Y)
                        {
                            throw new Exception("计算晶圆中心Y方向误差过大！误差: " + Math.Abs(center_y_All - checkPoint.Y).ToString("#0.0000") + " 请重新校正");
                        }
                        WaferInfoParameter waferInfoParameter = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                        // The expected radius is half the recipe diameter. For example, a diameter
                        // of 200 expects 100, so a fit of 100.02 passes with a limit of 0.05. A
                        // null WaferInfoParameter throws here.
                        if (Math.Abs(radius_All - (waferInfoParameter.Diameter / 2)) > _waferCenterInspectParameter.WaferRadiusLimit)
                        {
                            throw new Exception("计算晶圆半径误差过大！误差: " + Math.Abs(radius_All - (waferInfoParameter.Diameter / 2)).ToString("#0.0000") + " 请重新校正");
                        }
                        //写入参数 
                        CuttingDataManager.CuttingData.WaferCenter_Real_X = center_x_All;
                        CuttingDataManager.CuttingData.WaferCenter_Real_Y = center_y_All;
                        CuttingDataManager.CuttingData.Radius = radius_All;
                        // Reached only when all six checks pass, so the cutting data only ever
                        // receives a center and radius that passed them.
                        CuttingDataManager.CuttingData.Write();

                        WaferCenter_Real_X = center_x_All;
                        WaferCenter_Real_Y = center_y_All;

                        // The displayed ruler center is derived from the full-fit real center,
                        // while the bound real values hold the unrounded fit.
                        Point checkPointRuler = Algorithm.Instance.GetRuler(new Point(center_x_All, center_y_All));

                        WaferCenterRulerX = checkPointRuler.X;
                        WaferCenterRulerY = checkPointRuler.Y;
                        Radius = radius_All;
                    }
                }
                catch (Exception ee)
                {
                    ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ee.ToString(), "SemiFramework");
                    MessageBox.Show(ee.Message.ToString(), "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }
            }));
        }
        #endregion
        /// <summary>
        /// Gathers the real points of the listed indexes in array order and fits one circle to
        /// them. An index missing from the dictionary adds no points.
        /// </summary>
        private void CalculateWaferCenter(double[] indexArray, out double center_x, out double center_y, out double radius)
        {
            List<double> pointsX = new List<double>();
            List<double> pointsY = new List<double>();
            for (int j = 0; j < indexArray.Length; j++)
            {
                foreach (var item in _edgePointsDictionary.Keys)
                {
                    // An int key is compared with a double. Whole numbers such as 2.0 match key 2
                    // exactly, and a fractional value matches nothing.
                    if (item == indexArray[j])
                    {
                        foreach (var point in _edgePointsDictionary[item])
                        {
                            pointsX.Add(point.X);
                            pointsY.Add(point.Y);
                        }
                    }
                }
            }

            Algorithm.Instance.FitCircle(pointsX.ToArray(), pointsY.ToArray(), out center_x, out center_y, out radius);
        }

        #region 方法
        /// <summary>
        /// Adds one marker at pixel coordinates to the shared shapes list. Every caller does this
        /// on the dispatcher thread.
        /// </summary>
        public void ShowPatternResult(Point mark)
        {
            GlobalDevice.CameraAxisDevices.Shapes.Add(new ShapeDrawing()
            {
                X = mark.X,
                Y = mark.Y,
            });
        }

        /// <summary>
        /// Does nothing unless the sender is visible. A sender that is not a UserControl throws on
        /// the cast, and the catch reports it.
        /// </summary>
        public void LoadedCommand(object sender, RoutedEventArgs e)
        {
            try
            {
                UserControl userControl = (UserControl)sender;
                if (userControl != null)
                {
                    if (userControl.IsVisible == true)
                    {
                        // Unsubscribing before subscribing keeps repeated loads from registering
                        // this instance twice.
                        var eventAggregator = IoC.Get<IEventAggregator>();
                        eventAggregator.Unsubscribe(this);
                        eventAggregator.Subscribe(this);

						// The edit parameters are reloaded from the recipe. Their Point_X/Point_Y
						// are overwritten with the pattern point from the shared MotionInitial.
						WaferAlignParameter waferAlignParameter = _paramList.GetRecipeOpenParameter<WaferAlignParameter>()?.Parameter;
						if (waferAlignParameter != null)
						{
							WaferCenterInspectParameter = waferAlignParameter.WaferEdgeCali;
							SafeMotorMotion.MotionInitial.GetWaferEdgePatternPoint(out double x, out double y);
							WaferCenterInspectParameter.Point_X = x;
							WaferCenterInspectParameter.Point_Y = y;
						}

                        if (GlobalDevice.CameraAxisDevices != null && _useCamera != null)
                        {
                            // CameraChangedMove is cleared before SelectedIndex changes. FindIndex
                            // returns -1 when no device has the edge camera's Id.
                            CuttingDataManager.CameraChangedMove = false;
                            GlobalDevice.CameraAxisDevices.SelectedIndex = GlobalDevice.CameraAxisDevices.HardwareDeviceList.FindIndex(w => w.Camera.Id == _useCamera.Id);
                            GlobalDevice.CameraAxisDevices.Shapes.Clear();

                            // Applies the saved gain and exposure to the now selected device, then
                            // turns on the saved light values for the edge camera.
                            GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Gain = _waferCenterInspectParameter.Gain;
                            GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Exposure = _waferCenterInspectParameter.Exposure;

                            LightValueListParameter lightValueListPar = _waferCenterInspectParameter.LightValueList;
                            CommonOperation.Instance.TurnLightsOn(lightValueListPar, _useCamera.Id);
                        }
                    }
                }

            }
            catch (Exception ee)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ee.ToString(), "SemiFramework");
                MessageBox.Show(ee.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        #endregion

        /// <summary>
        /// Invoke blocks the publisher until the UI-thread flag is set, so IsInStillness is true
        /// whenever the motion reports it is not starting.
        /// </summary>
        public void Handle(MotionStatusEvent message)
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                MotionStatus.IsInStillness = !message.IsStart;
            }));
        }

        /// <summary>
        /// Waits 600 ms on a pool thread, then clears the shapes on the dispatcher, and exceptions
        /// are ignored. Each call runs its own timer, so markers drawn by a later message are
        /// removed when an earlier call's timer ends.
        /// </summary>
        public void ResultItemsClear()
        {
            Task.Factory.StartNew(new Action(() =>
            {
                try
                {
                    Thread.Sleep(600);
                    _currentDispatcher.Invoke(new Action(() =>
                    {
                        GlobalDevice.CameraAxisDevices.Shapes.Clear();
                    }));

                }
                catch (Exception)
                {

                }
            }));
        }

        /// <summary>
        /// A wide-angle camera result. The center and radius checks only show messages, and the
        /// values are written to the cutting data whether or not a check fails.
        /// </summary>
        public void Handle(WaferEdgeCali_PointsByWideAngleCameraEvent message)
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                GlobalDevice.CameraAxisDevices.Shapes.Clear();
                ShowPatternResult(message.CenterPixel);

                for (int i = 0; i < message.EdgePointPixelList.Count; i++)
                {
                    ShowPatternResult(message.EdgePointPixelList[i]);
                }

                ResultItemsClear();

                Point RealCenter = message.CenterReal;
                Point checkPoint = Algorithm.Instance.GetRotateCenter_Real();
                // The X check and the Y check are exclusive, so at most one center message is
                // shown even when both are off.
                if (Math.Abs(RealCenter.X - checkPoint.X) > _waferCenterInspectParameter.WaferCenterLimit_X)
                {
                    MessageBox.Show("计算晶圆中心误差过大！请重新校正");
                }
                else if (Math.Abs(RealCenter.Y - checkPoint.Y) > _waferCenterInspectParameter.WaferCenterLimit_Y)
                {
                    MessageBox.Show("计算晶圆中心误差过大！请重新校正");
                }
                // This handler has no try/catch, so a missing WaferInfoParameter throws out of
                // Invoke to the thread that published the message.
                WaferInfoParameter waferInfoParameter = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                if (Math.Abs(message.Radius - (waferInfoParameter.Diameter / 2)) > _waferCenterInspectParameter.WaferRadiusLimit)
                {
                    MessageBox.Show("计算晶圆半径误差过大！请重新校正");
                }

                // 写入inspect参数 

                CuttingDataManager.CuttingData.WaferCenter_Real_X = RealCenter.X;
                CuttingDataManager.CuttingData.WaferCenter_Real_Y = RealCenter.Y;
                CuttingDataManager.CuttingData.Radius = message.Radius;
                CuttingDataManager.CuttingData.Write();

                Point rulerCenter = Algorithm.Instance.GetRuler(RealCenter);
                WaferCenterRulerX = rulerCenter.X;
                WaferCenterRulerY = rulerCenter.Y;
                WaferCenter_Real_X = RealCenter.X;
                WaferCenter_Real_Y = RealCenter.Y;
                Radius = message.Radius;
            }));
        }

        /// <summary>
        /// Replaces the region list with this message's ruler points, all tagged with index 1. The
        /// pixel list is read at the same index as the ruler list.
        /// </summary>
        public void Handle(WaferEdgeInspectByPointEvent message)
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                try
                {
                    GlobalDevice.CameraAxisDevices.Shapes.Clear();
                    WaferRegionPointsList.Clear();

                    for (int i = 0; i < message.EdgeRulerPoints.Count; i++)
                    {
                        WaferRegionPointsList.Add(new WaferRegionPosInfo(1, message.EdgeRulerPoints[i].X, message.EdgeRulerPoints[i].Y));
                        ShowPatternResult(message.EdgePixelPoints[i]);
                    }

                    ResultItemsClear();
                }
                catch (Exception ee)
                {
                    ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ee.ToString(), "SemiFramework");
                    MessageBox.Show(ee.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }));

        }

        /// <summary>
        /// Display only: the center and radius are shown, but nothing is checked or written to the
        /// cutting data.
        /// </summary>
        public void Handle(WaferEdgeInspectByWaferEvent message)
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                try
                {
                    GlobalDevice.CameraAxisDevices.Shapes.Clear();

                    ShowPatternResult(message.CenterPixel);
                    for (int i = 0; i < message.EdgePointPixelList.Count; i++)
                    {
                        ShowPatternResult(message.EdgePointPixelList[i]);
                    }

                    ResultItemsClear();
                    Point rulerCenter = Algorithm.Instance.GetRuler(message.CenterReal);
                    WaferCenterRulerX = rulerCenter.X;
                    WaferCenterRulerY = rulerCenter.Y;
                    WaferCenter_Real_X = message.CenterReal.X;
                    WaferCenter_Real_Y = message.CenterReal.Y;
                    Radius = message.Radius;
                }
                catch (Exception ee)
                {
                    ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ee.ToString(), "SemiFramework");
                    MessageBox.Show(ee.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }));

        }

        /// <summary>
        /// A test result only updates the displayed center. Otherwise, the placement is checked
        /// against the rotation center, and the edge pixels and the center are stored, but not the
        /// radius.
        /// </summary>
        public void Handle(WaferEdgeInspectByFragmentEvent message)
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                try
                {
                    GlobalDevice.CameraAxisDevices.Shapes.Clear();

                    ShowPatternResult(message.CenterPixel);
                    for (int i = 0; i < message.EdgePointPixelList.Count; i++)
                    {
                        ShowPatternResult(message.EdgePointPixelList[i]);
                    }

                    ResultItemsClear();

                    if (message.IsInspectTest)
                    {
                        Point rulerCenter = Algorithm.Instance.GetRuler(message.CenterReal);
                        WaferCenterRulerX = rulerCenter.X;
                        WaferCenterRulerY = rulerCenter.Y;
                        WaferCenter_Real_X = message.CenterReal.X;
                        WaferCenter_Real_Y = message.CenterReal.Y;
                    }
                    else
                    {
                        Point checkCenter = message.CenterReal;
                        Point checkPoint = Algorithm.Instance.GetRotateCenter_Real();
                        // A failed placement check only shows a message, and the cutting data
                        // below is still replaced.
                        if (Math.Abs(checkCenter.X - checkPoint.X) > _waferCenterInspectParameter.WaferCenterLimit_X)
                        {
                            MessageBox.Show("晶圆中心离台盘中心距离过大！请重新摆放");
                        }
                        else if (Math.Abs(checkCenter.Y - checkPoint.Y) > _waferCenterInspectParameter.WaferCenterLimit_Y)
                        {
                            MessageBox.Show("晶圆中心离台盘中心距离过大！请重新摆放");
                        }

                        //写入 cuttingdata参数
                        CuttingDataManager.CuttingData.EdgePixelPoints.Clear();
                        for (int i = 0; i < message.EdgePointPixelList.Count; i++)
                        {
                            Point pixelPoint = new Point(message.EdgePointPixelList[i].X, message.EdgePointPixelList[i].Y);
                            CuttingDataManager.CuttingData.EdgePixelPoints.Add(pixelPoint);
                        }

                        // In this branch, only the ruler center is updated on screen. The bound
                        // real center and Radius keep their previous values.
                        Point rulerCenter = Algorithm.Instance.GetRuler(checkCenter);
                        WaferCenterRulerX = rulerCenter.X;
                        WaferCenterRulerY = rulerCenter.Y;
                        CuttingDataManager.CuttingData.WaferCenter_Real_X = checkCenter.X;
                        CuttingDataManager.CuttingData.WaferCenter_Real_Y = checkCenter.Y;
                        CuttingDataManager.CuttingData.Write();
                    }
                }
                catch (Exception ee)
                {
                    ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ee.ToString(), "SemiFramework");
                    MessageBox.Show(ee.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }));

        }
    }
}
