/*
 * Drives the street (cutting lane) calibration screen, letting the operator move to a stored
 * high-magnification alignment point, refine it with pattern recognition, record a street-center
 * offset, run a stepped scan and save the result. All commands read and write the selected channel
 * of the shared WaferChannelCalibrationParameter singleton, so they act on whichever channel is
 * selected at the moment a command runs. The camera is found once in the constructor.
 * LoadedCommand must run before the camera's gain, exposure and lights are applied and before
 * motion events are received. The intended order is move, inspect, set offset, scan and then save.
 * Each step sets its own flag, but no command checks those flags before it runs. UI-bound changes
 * from background threads are marshalled through the dispatcher captured at construction.
 */
using ZallavoControl.Controls;
using ZallavoControl.Tools;
using ZallavoFramework.Core;
using ZallavoFramework.Core.Common.Command;
using ZallavoFramework.Core.Interfaces;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.SemiTermDef;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using MwFramework.Controls.PatternTemplate;
using MwFramework.Controls.UIControl.ViewModel;
using MwFramework.ManagerService;
using Stylet;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using MwFramework.Controls.UIControl;
using MwFramework.ATFComponent;
using ZallaVoGeneralLog.Extension;
using MessageBox = ZallavoControl.Controls.MessageBox;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    /// <summary>
    /// 切割道标定model
    /// </summary>
    public class StreetCali_CaliModel : BaseViewModel, IHandle<MotionStatusEvent>
    {
        #region Declaration
        /// <summary>
        /// Default step count handed to the scan motion in StartScan. The setter accepts any
        /// integer, including zero or negative values, because nothing here checks the range.
        /// </summary>
        private int _stepInterval = 3;

        public int StepInterval
        {
            get { return _stepInterval; }
            set
            {
                _stepInterval = value;
                RaisePropertyChanged("StepInterval");
            }
        }

        /// <summary>
        /// 晶圆通道标定
        /// </summary>
        private WaferChannelCalibrationParameter _waferChannelCalibrationParameter = null;

        /// <summary>
        /// 晶圆通道标定
        /// </summary>
        public WaferChannelCalibrationParameter WaferChannelCalibrationParameter
        {
            // Always the shared singleton, assigned in the constructor and again on each load.
            // Every command dereferences SelectedChannelCalibrationParameter, so a missing
            // selection surfaces as a NullReferenceException that the command's catch block logs
            // and shows.
            get { return _waferChannelCalibrationParameter; }
            set
            {
                _waferChannelCalibrationParameter = value;
                RaisePropertyChanged("WaferChannelCalibrationParameter");
            }
        }

        /// <summary>
        /// 使用相机
        /// </summary>
        private MwCameraExtend _useCamera = null;

        /// <summary>
        /// 线段中心点坐标(X方向序强)
        /// </summary>
        private double _lineCenterPosition_X1;

        /// <summary>
        /// 线段中心点坐标(Y方向)
        /// </summary>
        private double _lineCenterPosition_Y1;

        /// <summary>
        /// 运动状态
        /// </summary>
        private MotionStatus _motionStatus = new MotionStatus();

        /// <summary>
        /// 运动状态
        /// </summary>
        public MotionStatus MotionStatus
        {
            // Updated only from Handle, so it reflects the last MotionStatusEvent received after
            // LoadedCommand subscribed this instance.
            get { return _motionStatus; }
            set
            {
                _motionStatus = value;
                RaisePropertyChanged("MotionStatus");
            }
        }

        /// <summary>
        /// 参数列表接口
        /// </summary>
        private IParamList _paramList = null;

        /// <summary>
        /// 切割道等间距运动
        /// </summary>
        private DelegateBase _streetCaliMotion = null;

        /// <summary>
        /// 线程应显示订阅
        /// </summary>
        private Dispatcher _currentDispatcher = null;

        /// <summary>
        /// 是否允许验证
        /// </summary>
        private bool _isVertifyEnabled = false;

        /// <summary>
        /// 是否允许验证
        /// </summary>
        public bool IsVertifyEnabled
        {
            // Turned on only after a confirmed Save, and turned off again every time the view is
            // loaded.
            get { return _isVertifyEnabled; }
            set
            {
                _isVertifyEnabled = value;
                RaisePropertyChanged("IsVertifyEnabled");
            }
        }

        /// <summary>
        /// 是否移动到了高倍对位点
        /// </summary>
        private bool _alreadyMoveToHighAlignPoint = false;

        /// <summary>
        /// 是否移动到了高倍对位点
        /// </summary>
        public bool AlreadyMoveToHighAlignPoint
        {
            // Set after the three moves in MoveToHighAlignPoint have been issued. LoadedCommand
            // resets it through its backing field.
            get { return _alreadyMoveToHighAlignPoint; }
            set
            {
                _alreadyMoveToHighAlignPoint = value;
                RaisePropertyChanged("AlreadyMoveToHighAlignPoint");
            }
        }
        /// <summary>
        /// 是否走了识别并移动
        /// </summary>
        private bool _alreadyInspectPointAndMove = false;

        /// <summary>
        /// 是否走了识别并移动
        /// </summary>
        public bool AlreadyInspectPointAndMove
        {
            // Set at the end of InspectPointAndMoveDo only when both recognition passes succeed.
            get { return _alreadyInspectPointAndMove; }
            set
            {
                _alreadyInspectPointAndMove = value;
                RaisePropertyChanged("AlreadyInspectPointAndMove");
            }
        }
        /// <summary>
        /// 是否走了设置偏移量
        /// </summary>
        private bool _alreadySetOffset = false;

        /// <summary>
        /// 是否走了设置偏移量
        /// </summary>
        public bool AlreadySetOffset
        {
            // Set by SetOffset after both street-center offsets have been written.
            get { return _alreadySetOffset; }
            set
            {
                _alreadySetOffset = value;
                RaisePropertyChanged("AlreadySetOffset");
            }
        }
        /// <summary>
        /// 是否保存验证
        /// </summary>
        private bool _alreadySave = false;

        /// <summary>
        /// 是否保存验证
        /// </summary>
        public bool AlreadySave
        {
            get { return _alreadySave; }
            set
            {
                _alreadySave = value;
                RaisePropertyChanged("AlreadySave");
            }
        }
        /// <summary>
        /// 参数库应用
        /// </summary>
        private ParameterHelper _parameterHelper = new ParameterHelper();

        /// <summary>
        /// 参数库应用
        /// </summary>
        public ParameterHelper ParameterHelper
        {
            // Save calls RaiseValueAccept on this helper after the recipe write succeeds.
            get { return _parameterHelper; }
            set
            {
                _parameterHelper = value;
                RaisePropertyChanged("ParameterHelper");
            }
        }
        #endregion Declaration

        #region Command
        /// <summary>
        /// 移动到高倍对位点命令
        /// </summary>
        public ICommand MoveToHighAlignPointCommand { get; set; }

        /// <summary>
        /// 识别并移动命令
        /// </summary>
        public ICommand InspectPointAndMoveCommand { get; set; }

        /// <summary>
        /// 设置偏移量命令
        /// </summary>
        public ICommand SetOffsetCommand { get; set; }
        /// <summary>
        /// 开始扫描
        /// </summary>
        public ICommand StartScanCommand { get; set; }

        /// <summary>
        /// 停止扫描
        /// </summary>
        public ICommand StopScanCommand { get; set; }

        /// <summary>
        /// 保存标定数据
        /// </summary>
        public ICommand SaveCommand { get; set; }
        #endregion Command

        public StreetCali_CaliModel()
        {
            // Captures the dispatcher of the constructing thread. Every later Invoke runs on that
            // thread, so the model must be built on the UI thread for the shape and status updates
            // to reach the view.
            _currentDispatcher = Dispatcher.CurrentDispatcher;
            MoveToHighAlignPointCommand = new DelegateCommand(MoveToHighAlignPoint);
            InspectPointAndMoveCommand = new DelegateCommand(InspectPointAndMove);
            SetOffsetCommand = new DelegateCommand(SetOffset);
            StartScanCommand = new DelegateCommand(StartScan);
            StopScanCommand = new DelegateCommand(StopScan);
            SaveCommand = new DelegateCommand(Save);
            this._paramList = (IParamList)IoC.Get<IParameterManager>();
            this.WaferChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance;
            // The motion task is fetched once and reused, so StartScan configures the same object
            // that StopScan later flags and cancels.
            _streetCaliMotion = TaskManager.Instance.GetIntance(typeof(StreetCaliMotion));

            // If the step or a matching camera device is not found, _useCamera stays null.
            // LoadedCommand then skips the camera setup, InspectPointAndMoveDo reports a camera
            // error, and the other commands throw and land in their catch blocks.
            StepItem step = StepConfigManager.Instance.GetStepItem("切割道标定");
            if (step != null)
            {
                HardwareDevice visionDevice = GlobalDevice.CameraAxisDevices.HardwareDeviceList
                    .Find(w => w.Camera.Id == step.CameraName);
                if (visionDevice != null)
                {
                    _useCamera = visionDevice.Camera;
                }
            }
        }
        #region CommandAction
        /// <summary>
        /// 获取新的对位点并将马达移动到该位置
        /// </summary>
        /// <param name="obj"></param> 
        private void MoveToHighAlignPoint(object obj)
        {
            try
            {
                var highAngleCalibrationParameter = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                // The commanded rotation angle is used so that the stored wafer-space point is
                // mapped to ruler coordinates for the current turn position.
                double convertAngle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                EChannelType channelType = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType;
                Point point = HighAngleCalculate.Instance.GetPointFromBaseToRuler(_useCamera, convertAngle, new Point(highAngleCalibrationParameter.Point_X, highAngleCalibrationParameter.Point_Y));
                // Find returns null when no ChannelData has the selected channel type, and the
                // assignments below then throw into the catch block.
                ChannelData channelData = CuttingDataManager.CuttingData.ChannelDataList
                    .Find(w => (w.ChannelType == channelType));

                // The reference position is only changed in memory here. Unlike the inspect step,
                // this path does not call CuttingDataManager.CuttingData.Write.
                channelData.ReferenceXPosition = point.X;
                channelData.ReferenceYPosition = point.Y;
                // Focus is moved first, then X and then Y. The flag is set after these calls
                // return, whether or not the axes have finished moving.
                SafeMotorMotion.SafeMoveToCameraFocus(_useCamera.Id, true, false);
                SafeMotorMotion.SafeAbsoluteMove_X(point.X, true, false);
                SafeMotorMotion.SafeAbsoluteMove_Y(point.Y, true, false);
                AlreadyMoveToHighAlignPoint = true;
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand,
                         System.Windows.MessageBoxResult.None);
            }
        }

        /// <summary>
        /// 来自新模型的检测命令
        /// </summary>
        /// <param name="obj"></param>
        private void InspectPointAndMove(object obj)
        {
            // Runs the recognition sequence off the UI thread so the blocking snaps and axis waits
            // do not freeze the view. Drawing goes through the dispatcher in ShowPatternResult.
            Task.Factory.StartNew(() =>
            {
                InspectPointAndMoveDo();
            });
        }

        /// <summary>
        /// 设置初始码值与中心偏移量
        /// </summary>
        /// <param name="obj"></param> 
        private void SetOffset(object obj)
        {
            try
            {
                HighAngleCalibrationParameter highAngleCalibrationParameter = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                double convertAngle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                EChannelType channelType = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType;
                Point point_ruler_new = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                // StartScan passes these values to the motion. If SetOffset has not run on this
                // instance, they stay at 0.
                _lineCenterPosition_X1 = point_ruler_new.X;
                _lineCenterPosition_Y1 = point_ruler_new.Y;
                // The base is the stored alignment point (Point_X, Point_Y) mapped to the ruler at
                // the current turn angle, the same mapping MoveToHighAlignPoint uses.
                Point point_ruler_base = HighAngleCalculate.Instance.GetPointFromBaseToRuler(_useCamera, convertAngle, new Point(highAngleCalibrationParameter.Point_X, highAngleCalibrationParameter.Point_Y));

                // Both points are converted to camera real coordinates so that the offset is
                // measured in that frame rather than as a raw ruler difference.
                Point point_camera_new = Algorithm.Instance.GetRealByCamera(_useCamera.Id, point_ruler_new);
                Point point_camera_base = Algorithm.Instance.GetRealByCamera(_useCamera.Id, point_ruler_base);

                // For example, if the new point converts to (100.5, 20.0) and the base converts to
                // (100.0, 20.3), the offsets become 0.5 and -0.3. These are stored on the selected
                // channel's parameter and are not written to disk here.
                highAngleCalibrationParameter.XOffsetToStreetCenter = point_camera_new.X - point_camera_base.X;
                highAngleCalibrationParameter.YOffsetToStreetCenter = point_camera_new.Y - point_camera_base.Y;
                AlreadySetOffset = true;
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand,
                         System.Windows.MessageBoxResult.None);
            }
        }

        /// <summary>
        /// 开始扫描
        /// </summary>
        /// <param name="obj"></param>
        private void StartScan(object obj)
        {
            try
            {
                // A direct cast, so if TaskManager returned another type, an InvalidCastException
                // is logged and shown instead of starting a scan.
                StreetCaliMotion motion = (StreetCaliMotion)_streetCaliMotion;

                // The stop flag is cleared first so that a flag left set by an earlier StopScan
                // does not carry over into this run.
                motion.IsStopScan = false;
                motion.SelectedCamera = _useCamera;

                // The null-conditional leaves WaferInfoSetting null when the open recipe has no
                // WaferInfoParameter. No scan-specific check is made here.
                motion.WaferInfoSetting = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                motion.HighAngleCalibrationSetting = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter
                    .HighAngleCalibrationParameter;
                motion.WaferChannelItem = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter
                    .WaferChannelItem;
                // The street-center position recorded by the last SetOffset call. It is 0,0 if
                // that step was skipped.
                motion.LineCenterPosition_Ruler_X_1 = _lineCenterPosition_X1;
                motion.LineCenterPosition_Ruler_Y_1 = _lineCenterPosition_Y1;
                motion.StepInterval = StepInterval;
                object arg = new object();
                // Starts the configured motion asynchronously, so this command returns right away.
                // Exceptions raised later inside the task are not caught by this try block.
                TaskManager.Instance.AsyncStart(_streetCaliMotion, arg);

            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand,
                         System.Windows.MessageBoxResult.None);
            }
        }
        /// <summary>
        /// 停止扫描
        /// </summary>
        /// <param name="obj"></param>
        private void StopScan(object obj)
        {
            try
            {
                StreetCaliMotion motion = (StreetCaliMotion)_streetCaliMotion;
                // The motion's stop flag is set before the task is cancelled, so both stop signals
                // are in place.
                motion.IsStopScan = true;
                _streetCaliMotion.Cancel();
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand,
                         System.Windows.MessageBoxResult.None);
            }
        }
        /// <summary>
        /// 保存数据
        /// </summary>
        /// <param name="obj"></param>
        private void Save(object obj)
        {
            try
            {
                // The dialog defaults to Cancel, and any result other than OK leaves without
                // writing.
                if (ZallavoControl.Controls.MessageBox.Show("是否保存", null, "确认保存",
                        System.Windows.MessageBoxButton.OKCancel,
                        System.Windows.MessageBoxImage.Question, System.Windows.MessageBoxResult.Cancel) !=
                    System.Windows.MessageBoxResult.OK)
                {
                    return;
                }
                // Writes the open recipe's WaferAlignParameter. If the recipe has none, the
                // resulting exception is caught and shown, and verification stays disabled.
                _paramList.GetRecipeOpenParameter<WaferAlignParameter>().Write();
                // Accepting values is run only after the write has returned without throwing.
                ParameterHelper.RaiseValueAccept();
                IsVertifyEnabled = true;
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand,
                         System.Windows.MessageBoxResult.None);
            }
        }
        #endregion CommandAction

        #region Methods

        /// <summary>
        /// 延时清除识别结果显示
        /// </summary>
        public void ResultItemsClear()
        {
            // Clears the overlay after a delay on a pool thread so the recognition drawing stays
            // visible briefly. Exceptions, including one from Invoke, are swallowed.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // A 600 ms pause is the time the result overlay stays on screen before it is
                    // cleared.
                    System.Threading.Thread.Sleep(600);

                    // The shapes collection is shown by the view, so it is cleared on the captured
                    // UI dispatcher.
                    _currentDispatcher.Invoke(() =>
                    {
                        GlobalDevice.CameraAxisDevices.Shapes.Clear();
                    });
                }
                catch (Exception)
                {
                }
            });
        }
        /// <summary>
        /// 展示识别结果
        /// </summary>
        public void ShowPatternResult(ImageIdentificationResult result)
        {
            // Invoke blocks the calling recognition thread until the drawing is done, so the
            // shapes exist before the axes move.
            _currentDispatcher.Invoke(() =>
            {
                // Earlier shapes are removed so that only the current match's rectangle, cross and
                // label are shown.
                GlobalDevice.CameraAxisDevices.Shapes.Clear();

                GlobalDevice.CameraAxisDevices.Shapes.Add(new RectShapeDrawing
                {
                    X = result.Rectangle.StartPoint.X,
                    Y = result.Rectangle.StartPoint.Y,
                    X1 = result.Rectangle.EndPoint.X,
                    Y1 = result.Rectangle.EndPoint.Y
                });
                GlobalDevice.CameraAxisDevices.Shapes.Add(new ShapeDrawing
                {
                    X = result.Cross.X,
                    Y = result.Cross.Y
                });
                // The label is offset 5 units right of and 5 units above the cross, using the
                // image's downward Y axis. Values are formatted to three decimals, so a score of
                // 0.8765 is shown as 0.877.
                GlobalDevice.CameraAxisDevices.Shapes.Add(new TextShapeDrawing
                {
                    X = result.Cross.X + 5,
                    Y = result.Cross.Y - 5,
                    Text = string.Format("X: {0}, Y： {1}， Score：{2}",
                    result.Cross.X.ToString("#0.000"), result.Cross.Y.ToString("#0.000"), result.Score.ToString("#0.000"))
                });
                // ResultItemsClear only starts a delayed task, so this call returns at once and
                // does not hold the dispatcher for 600 ms.
                ResultItemsClear();
            });
        }

        /// <summary>
        /// 界面加载命令
        /// </summary>
        public void LoadedCommand(object sender, RoutedEventArgs e)
        {
            try
            {
                // A direct cast throws when the sender is not a UserControl, and the catch block
                // then reports it, so the null check only guards a null sender.
                var userControl = (UserControl)sender;
                if (userControl != null)
                {
                    // Setup runs only while the control is visible, so a load event for a hidden
                    // view leaves the subscriptions and hardware settings untouched.
                    if (userControl.IsVisible)
                    {
                        var aggregator = IoC.Get<IEventAggregator>();
                        // Unsubscribing before subscribing keeps repeated loads from registering
                        // Handle more than once.
                        aggregator.Unsubscribe(this);
                        aggregator.Subscribe(this);
                        this.WaferChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance;
                        if (GlobalDevice.CameraAxisDevices != null && _useCamera != null)
                        {
                            // CameraChangedMove is cleared before SelectedIndex is changed on the
                            // next line.
                            CuttingDataManager.CameraChangedMove = false;
                            // FindIndex returns -1 if the camera is no longer in the device list,
                            // and that index is assigned as is.
                            GlobalDevice.CameraAxisDevices.SelectedIndex = GlobalDevice.CameraAxisDevices.HardwareDeviceList
                                .FindIndex(w => w.Camera.Id == _useCamera.Id);
                            GlobalDevice.CameraAxisDevices.Shapes.Clear();

                            HighAngleCalibrationParameter highAngleCalibrationParameter
                                = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                            // The selected channel's stored gain, exposure and light values are
                            // applied so the live image matches the conditions recorded with the
                            // calibration.
                            GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Gain = highAngleCalibrationParameter.Gain;
                            GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Exposure = highAngleCalibrationParameter.Exposure;
                            LightValueListParameter lightValueList
                                = highAngleCalibrationParameter.LightValueList;
                            CommonOperation.Instance.TurnLightsOn(lightValueList, _useCamera.Id);
                        }
                        // Progress flags are reset on every load, so the workflow starts over each
                        // time the view is shown.
                        IsVertifyEnabled = false;
                        _alreadyMoveToHighAlignPoint = false;
                        _alreadyInspectPointAndMove = false;
                        _alreadySetOffset = false;
                        _alreadySave = false;
                    }
                }
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand,
                         System.Windows.MessageBoxResult.None);
            }
        }
        #endregion Methods

        #region 事件

        /// <summary>
        /// Receives motion start and stop events after LoadedCommand subscribes this instance. The
        /// flag is written on the UI dispatcher because MotionStatus is bound.
        /// </summary>
        public void Handle(MotionStatusEvent message)
        {
            _currentDispatcher.Invoke(() =>
            {
                // A start event marks the machine as moving (IsInStillness false), and a stop
                // event marks it as still.
                MotionStatus.IsInStillness = !message.IsStart;
            });
        }

        #endregion 事件
        #region 识别并移动 按钮事件
        /// <summary>
        /// 识别并移动按钮方法
        /// </summary>
        private void InspectPointAndMoveDo()
        {
            try
            {
                // Camera checks come first because every later step snaps from this camera.
                if (_useCamera == null || _useCamera.Camera == null)
                {
                    MessageBox.Show("使用相机连接异常", "", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk,
                        System.Windows.MessageBoxResult.None);
                    return;
                }

                if (!_useCamera.Camera.IsGrabbing)
                {
                    MessageBox.Show("请打开相机连续采集", "", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk,
                        System.Windows.MessageBoxResult.None);
                    return;
                }
                double exposure = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter
                    .HighAngleCalibrationParameter.Exposure;
                double gain = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter
                    .HighAngleCalibrationParameter.Gain;

                // A zero exposure always aborts. A zero gain or zero light only asks the operator,
                // and both prompts default to No.
                if (exposure == 0)
                {
                    MessageBox.Show("相机曝光值为【0】", "", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk,
                        System.Windows.MessageBoxResult.None);
                    return;
                }
                if (gain == 0)
                {
                    MessageBoxResult messageResult =  MessageBox.Show("相机增益为【0】，是否继续？", "", "提示", 
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Asterisk,
                        System.Windows.MessageBoxResult.No);
                    if (messageResult == MessageBoxResult.No)
                    {
                        return;
                    }
                }

                LightValueListParameter lightValueList = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter
                    .HighAngleCalibrationParameter.LightValueList;
                // Each light with value 0 raises its own prompt, and answering No to any of them
                // cancels the whole run.
                foreach (var item in lightValueList)
                {
                    if (item.Value == 0)
                    {
                        MessageBoxResult lightResult = ZallavoControl.Controls.MessageBox.Show("光源【" + item.Name + "】光强为【0】，是否继续？"
                        , "", "提示", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Asterisk,
                       System.Windows.MessageBoxResult.No);
                        if (lightResult == MessageBoxResult.No)
                        {
                            return;
                        }

                    }
                }
                HighAngleCalibrationParameter highAngleCalibrationParameter =
                        WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                string modelFileName = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter
                .HighAngleCalibrationParameter.ModelFileName;
                ImageIdentificationResult result = null;
                // Two passes are made. The first match moves the axes onto the found center, and
                // the second snaps again at that new position and corrects any remaining error.
                // For example, a mark found 0.4 off the view center is moved onto, and the second
                // pass then measures only the small residual.
                for (int i = 2; i > 0; i--)
                {
                    Point point_ruler_new = new Point();
                    // The current commanded X/Y is passed with the image so the match result can
                    // be returned in ruler coordinates as RulerCenter.
                    Point point_ruler_fir = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(),
                        GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());

                    if ((VisionProcess.Instance.PatternModel(_useCamera.SnapImage(), _useCamera.Id, modelFileName, point_ruler_fir, ref result)))
                    {
                        point_ruler_new = result.RulerCenter;
                        ShowPatternResult(result);
                        // The matched ruler point is converted to wafer coordinates at the current
                        // turn angle for the range check and for storage.
                        Point point_wafer_new = CommonOperation.Instance.GetPointFromRulerToWafer(
                            _useCamera.Id, GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition(), point_ruler_new, true);
                        // The point must lie within one die block of the wafer origin on each
                        // axis. With DieBlockWidth 5, an X of -6.2 aborts the run, although
                        // anything the first pass has already written stays written.
                        if (Math.Abs(point_wafer_new.X) > WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter
                            .WaferChannelItem.DieBlockWidth)
                        {
                            MessageBox.Show("设置点离圆心的距离大于一个Step,请重新设置");
                            return;
                        }
                        if (Math.Abs(point_wafer_new.Y) > WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter
                            .WaferChannelItem.DieBlockHeight)
                        {
                            MessageBox.Show("设置点离圆心的距离大于一个Step,请重新设置");
                            return;
                        }

                        EChannelType channelType = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType;
                        ChannelData channelData = CuttingDataManager.CuttingData.ChannelDataList
                                                                .Find(w => (w.ChannelType == channelType));

                        // Unlike MoveToHighAlignPoint, this path writes the reference position to
                        // the cutting data file at once.
                        channelData.ReferenceXPosition = point_ruler_new.X;
                        channelData.ReferenceYPosition = point_ruler_new.Y;
                        CuttingDataManager.CuttingData.Write();
                        // The wafer point becomes the new base that MoveToHighAlignPoint and
                        // SetOffset convert back to ruler coordinates.
                        highAngleCalibrationParameter.Point_X = point_wafer_new.X;
                        highAngleCalibrationParameter.Point_Y = point_wafer_new.Y;

                        SafeMotorMotion.SafeAbsoluteMove_X(point_ruler_new.X, true, false);
                        SafeMotorMotion.SafeAbsoluteMove_Y(point_ruler_new.Y, true, false);
                        // Both axes are waited on so the second pass snaps only after motion has
                        // settled at the new position.
                        GlobalDevice.CameraAxisDevices.AxisX.WaitPosition(10000000);
                        GlobalDevice.CameraAxisDevices.AxisY.WaitPosition(10000000);
                    }
                    else
                    {
                        // A null result means the matcher returned no details, so a generic
                        // failure message is shown.
                        if (result == null)
                        {
                            MessageBox.Show("识别失败", "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand,
                             System.Windows.MessageBoxResult.None);
                            return;
                        }
                        // These two error texts are shown to the operator exactly as returned. Any
                        // other failure falls through to the generic message below.
                        if (result.ErrString == "未制作模板"|| result.ErrString == "图像宽高设置有误")
                        {
                            MessageBox.Show(result.ErrString, "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand,
                             System.Windows.MessageBoxResult.None);
                            return;
                        }

                        MessageBox.Show("识别失败", "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand,
                         System.Windows.MessageBoxResult.None);
                        return;
                    }
                }
                // Set only when every pass matched; a failed recognition returns first and leaves
                // this flag unset.
                AlreadyInspectPointAndMove = true;
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand,
                         System.Windows.MessageBoxResult.None);
            }
        }
        #endregion
    }
}
