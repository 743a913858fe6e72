/*
 * Calibrates the die block height (DieBlockHeight) of the selected wafer channel in two ways: an
 * automatic scan run by a shared background motion task, and a manual measurement between two Y
 * positions. On the scan path, MoveToWaferUp moves Y a whole number of die heights from the chip
 * point, InspectLineAndMove can centre on a pattern match, SetLineCenter1 records the start point,
 * and StartScan hands settings to the motion task. The event handlers then report motion state and
 * a step offset, which AddStepOffset adds to the height and Save writes to the open recipe. On the
 * manual path, SetFirstLineCenter, MoveStepInterval and CaliStep must run in that order, and
 * CaliStep divides the Y travel by the step count kept in _stepNum. Enable flags gate each button,
 * LoadedCommand resets them, and the handlers marshal onto the dispatcher captured at
 * construction.
 */
using ZallaVoGeneralLog.Extension;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using ZallavoControl.Controls;
using ZallavoControl.Tools;
using ZallavoFramework.Core;
using ZallavoFramework.Core.Common.Command;
using ZallavoFramework.Core.Interfaces;
using MwFramework.Controls.UIControl;
using MwFramework.ManagerService;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Stylet;
using static Zallavo.SemiFramework.DefaultConfig.Vision.VisionProcess;
using MessageBox = ZallavoControl.Controls.MessageBox;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    /// <summary>
    /// Receives the step offset, pattern result and motion status events, but only after
    /// LoadedCommand has subscribed this instance to the event aggregator; until then none of the
    /// Handle methods run.
    /// </summary>
    public class WaferStepOffetCali_CaliModel : MwFramework.Controls.UIControl.ViewModel.BaseViewModel, IHandle<WaferStepOffetCali_StepOffsetEvent>,
        IHandle<PatternResultEvent>, IHandle<MotionStatusEvent>
    {
        #region 参数

        /// <summary>
        /// Set by SetLineCenter1 from the X axis command position and passed to the motion task as
        /// the first line centre's ruler X when a scan starts.
        /// </summary>
        private double _lineCenterPosition_X1;

        /// <summary>
        /// 选取的中心线X1
        /// </summary>
        public double LineCenterPosition_X1
        {
            get
            {
                return _lineCenterPosition_X1;
            }
            set
            {
                _lineCenterPosition_X1 = value;
                this.RaisePropertyChanged("LineCenterPosition_X1");
            }
        }

        private double _lineCenterPosition_Y1;

        /// <summary>
        /// 选取的中心线Y1
        /// </summary>
        public double LineCenterPosition_Y1
        {
            get
            {
                return _lineCenterPosition_Y1;
            }
            set
            {
                _lineCenterPosition_Y1 = value;
                this.RaisePropertyChanged("LineCenterPosition_Y1");
            }
        }

        /// <summary>
        /// 每次扫描步长（芯片个数）
        /// </summary>
        public int StepInterval
        {
            get
            {
                return _stepInterval;
            }
            set
            {
                _stepInterval = value;
                this.RaisePropertyChanged("StepInterval");
            }
        }

        /// <summary>
        /// Stays null unless the constructor finds the named step item and a device whose camera Id
        /// matches it. Every camera check below tests for null before use.
        /// </summary>
        private MwCameraExtend _useCamera = null;

        private double _stepOffset;

        /// <summary>
        /// 芯片连续y方向层高补偿量
        /// </summary>
        public double StepOffset
        {
            get { return _stepOffset; }
            set
            {
                _stepOffset = value;
                this.RaisePropertyChanged("StepOffset");
            }
        }

        private WaferChannelCalibrationParameter _waferChannelCalibrationParameter;

        /// <summary>
        /// 晶圆通道的参数
        /// </summary>
        public WaferChannelCalibrationParameter WaferChannelCalibrationParameter
        {
            get { return _waferChannelCalibrationParameter; }
            set
            {
                _waferChannelCalibrationParameter = value;
                this.RaisePropertyChanged("WaferChannelCalibrationParameter");
            }
        }

        /// <summary>
        /// Resolved once in the constructor. All recipe reads and writes (wafer info, channel list)
        /// go through it.
        /// </summary>
        private IParamList _paramList;

        /// <summary>
        /// Only IsInStillness is changed here, by Handle(MotionStatusEvent). It is true whenever
        /// the latest motion event reported a stop.
        /// </summary>
        private MotionStatus _motionStatus = new MotionStatus();

        /// <summary>
        /// 运动条件
        /// </summary>
        public MotionStatus MotionStatus
        {
            get { return _motionStatus; }
            set
            {
                _motionStatus = value;
                this.RaisePropertyChanged("MotionStatus");
            }
        }

        /// <summary>
        /// 扫描启动按钮
        /// </summary>
        public ICommand StartScanCommand { get; set; }

        /// <summary>
        /// 扫描停止按钮
        /// </summary>
        public ICommand StopScanCommand { get; set; }

        /// <summary>
        /// 添加层高补偿按钮
        /// </summary>
        public ICommand AddStepOffsetCommand { get; set; }

        /// <summary>
        /// The single motion task instance from TaskManager. StartScan configures it and starts it,
        /// and StopScan flags and cancels that same instance.
        /// </summary>
        private DelegateBase _waferStepOffetCaliMotion;

        /// <summary>
        /// Dispatcher of the thread that built this object. The event handlers and
        /// ShowPatternResult use Invoke on it, which blocks the caller until the UI work finishes.
        /// </summary>
        private Dispatcher _currentDispatcher;

        /// <summary>
        /// Turned on by SetLineCenter1 and by a motion stop event. Turned off by LoadedCommand,
        /// Save and a motion start event.
        /// </summary>
        private bool _startScanCommandEnable = false;

        /// <summary>
        /// 扫描启动按钮是否可用
        /// </summary>
        public bool StartScanCommandEnable
        {
            get { return _startScanCommandEnable; }
            set
            {
                _startScanCommandEnable = value;
                this.RaisePropertyChanged("StartScanCommandEnable");
            }
        }

        private bool _stopScanCommandEnable = false;

        /// <summary>
        /// 扫描停止按钮是否可用
        /// </summary>
        public bool StopScanCommandEnable
        {
            get { return _stopScanCommandEnable; }
            set
            {
                _stopScanCommandEnable = value;
                this.RaisePropertyChanged("StopScanCommandEnable");
            }
        }

        private bool _addStepOffsetCommandEnable = false;

        /// <summary>
        /// 添加层高补偿按钮是否可用
        /// </summary>
        public bool AddStepOffsetCommandEnable
        {
            get { return _addStepOffsetCommandEnable; }
            set
            {
                _addStepOffsetCommandEnable = value;
                this.RaisePropertyChanged("AddStepOffsetCommandEnable");
            }
        }

        /// <summary>
        /// 示教--点动到芯片中心
        /// </summary>
        public ICommand MoveToWaferUpCommand { get; set; }

        /// <summary>
        /// 保存按钮
        /// </summary>
        public ICommand SaveCommand { get; set; }

        private bool _saveCommandEnable = false;

        /// <summary>
        /// 保存按钮
        /// </summary>
        public bool SaveCommandEnable
        {
            get { return _saveCommandEnable; }
            set
            {
                _saveCommandEnable = value;
                this.RaisePropertyChanged("SaveCommandEnable");
            }
        }

        /// <summary>
        /// 识别一条中心线并移动到中心
        /// </summary>
        public ICommand InspectLineAndMoveCommand { get; set; }

        /// <summary>
        /// 选取中心线
        /// </summary>
        public ICommand SetLineCenter1Command { get; set; }

        /// <summary>
        /// Save calls RaiseValueAccept on this helper after the recipe write succeeds.
        /// </summary>
        private ParameterHelper _parameterHelper = new ParameterHelper();

        public ParameterHelper ParameterHelper
        {
            get
            {
                return this._parameterHelper;
            }
            set
            {
                _parameterHelper = value;
                this.RaisePropertyChanged("ParameterHelper");
            }
        }

        private bool _alreadySetLineCenter = false;

        private bool _calculateStepEnable;

        /// <summary>
        /// Derived state: the setters of AlreadySetLineCenter and AlreadyMoveInterval recompute it
        /// as the AND of the two. CaliStep also clears it directly after a successful calculation.
        /// </summary>
        public bool CalculateStepEnable
        {
            get { return _calculateStepEnable; }
            set { _calculateStepEnable = value; RaisePropertyChanged("CalculateStepEnable"); }
        }

        /// <summary>
        /// Setting this recomputes CalculateStepEnable with the new value, so calculation unlocks
        /// only when the first line is recorded and the interval move has been made.
        /// </summary>
        public bool AlreadySetLineCenter
        {
            get
            {
                return _alreadySetLineCenter;
            }
            set
            {
                _alreadySetLineCenter = value;
                CalculateStepEnable = AlreadyMoveInterval && AlreadySetLineCenter;
                this.RaisePropertyChanged("AlreadySetLineCenter");
            }
        }

        private bool _alreadyMoveInterval = false;

        /// <summary>
        /// Set by MoveStepInterval and cleared by CaliStep and LoadedCommand. It feeds
        /// CalculateStepEnable in the same way as AlreadySetLineCenter.
        /// </summary>
        public bool AlreadyMoveInterval
        {
            get
            {
                return _alreadyMoveInterval;
            }
            set
            {
                _alreadyMoveInterval = value;
                CalculateStepEnable = AlreadyMoveInterval && AlreadySetLineCenter;
            }
        }

        private bool _saveDataEnable = false;
        private bool _moveIntervalEnable = false;
        /// <summary>
        /// Raised by a successful CaliStep and cleared once SaveManual has published and written
        /// the new height.
        /// </summary>
        public bool SaveDataEnable
        {
            get { return _saveDataEnable; }
            set { _saveDataEnable = value; RaisePropertyChanged("SaveDataEnable"); }
        }
        /// <summary>
        /// Gates the manual first-line step. LoadedCommand clears it, and MoveToWaferUp or a
        /// finished CaliStep turns it back on.
        /// </summary>
        public bool SetLineCenterEnable
        {
            get { return _setLineCenterEnable; }
            set { _setLineCenterEnable = value; RaisePropertyChanged("SetLineCenterEnable"); }
        }
        /// <summary>
        /// Starts true, but LoadedCommand sets it false each time the view becomes visible.
        /// </summary>
        private bool _setLineCenterEnable = true;
        /// <summary>
        /// Turned on by SetFirstLineCenter and off by MoveStepInterval, so only one interval move
        /// can happen per measurement round.
        /// </summary>
        public bool MoveIntervalEnable
        {
            get { return _moveIntervalEnable; }
            set { _moveIntervalEnable = value; RaisePropertyChanged("MoveIntervalEnable"); }
        }

        public ICommand SetFirstLineCenterCommand { get; set; }

        public ICommand MoveStepIntervalCommand { get; set; }

        public ICommand CaliStepCommand { get; set; }

        public ICommand SaveCommandManual { get; set; }

        /// <summary>
        /// Percentage of the wafer diameter that MoveStepInterval travels. The default 10 means a
        /// tenth of the diameter, rounded down to whole die heights.
        /// </summary>
        private int _stepIntervalManual = 10;

        //手动计算层高中跳跃间隔芯片数量
        public int StepIntervalManual
        {
            get { return _stepIntervalManual; }
            set
            {
                _stepIntervalManual = value;
                this.RaisePropertyChanged("StepIntervalManual");
            }
        }

        /// <summary>
        /// Y command position recorded by SetFirstLineCenter. CaliStep measures from it to the
        /// current Y.
        /// </summary>
        private double _firstLineCenterPosition_Y;
        /// <summary>
        /// 扫描中的第一条线中心线
        /// </summary>
        public double FirstLineCenterPosition_Y
        {
            get { return _firstLineCenterPosition_Y; }
            set { _firstLineCenterPosition_Y = value; this.RaisePropertyChanged("FirstLineCenterPosition_Y"); }
        }

        /// <summary>
        /// Number of dies per scan step handed to the motion task by StartScan. Default 3.
        /// </summary>
        private int _stepInterval = 3;

        /// <summary>
        /// Last die height computed by CaliStep, written only after it passes the 0.01 check.
        /// </summary>
        private double _step;

        /// <summary>
        /// Count of die heights moved by the last call to MoveToWaferUp or MoveStepInterval,
        /// whichever ran most recently; CaliStep divides by it. Both callers force it to at least
        /// 1, so it is never zero. A negative MoveStepInterval percentage can make it negative.
        /// </summary>
        private int _stepNum = 1;

        private ISwitchViewMonitor _switchViewMonitor;

        #endregion

        /// <summary>
        /// Builds all commands, resolves services, takes the shared calibration parameter singleton
        /// and the motion task, and looks up the camera for the step configuration item.
        /// </summary>
        public WaferStepOffetCali_CaliModel()
        {
            // Captured here, so the object must be created on the thread that owns the bound UI
            // for the later Invoke calls to reach it.
            _currentDispatcher = Dispatcher.CurrentDispatcher;
            MoveToWaferUpCommand = new DelegateCommand(MoveToWaferUp);
            SetLineCenter1Command = new DelegateCommand(SetLineCenter1);
            InspectLineAndMoveCommand = new DelegateCommand(InspectLineAndMove);

            StartScanCommand = new DelegateCommand(StartScan);

            StopScanCommand = new DelegateCommand(StopScan);

            AddStepOffsetCommand = new DelegateCommand(AddStepOffset);

            SaveCommand = new DelegateCommand(Save);

            SetFirstLineCenterCommand = new DelegateCommand(SetFirstLineCenter);
            MoveStepIntervalCommand = new DelegateCommand(MoveStepInterval);
            CaliStepCommand = new DelegateCommand(CaliStep);
            SaveCommandManual = new DelegateCommand(SaveManual);

            // If the resolved manager does not implement IParamList, _paramList is null.
            // Recipe-reading commands then fail inside their try blocks and show an alarm message.
            _paramList = IoC.Get<IParameterManager>() as IParamList;
            _switchViewMonitor = IoC.Get<ISwitchViewMonitor>();
            WaferChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance;
            // The instance is typed as DelegateBase. StartScan and StopScan cast it back to
            // WaferStepOffetCaliMotion.
            _waferStepOffetCaliMotion = TaskManager.Instance.GetIntance(typeof(WaferStepOffetCaliMotion));
            // The step item supplies the camera name. If the item or a matching device is missing,
            // _useCamera remains null.
            StepItem step = Zallavo.SemiFramework.DefaultConfig.Config.StepConfigManager.Instance.GetStepItem("步进补偿");
            if (step != null)
            {
                // Matches on camera Id against the step item's CameraName and keeps only the first
                // matching device.
                var item = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == step.CameraName);
                if (item != null)
                {
                    _useCamera = item.Camera;
                }
            }
        }

        /// <summary>
        /// 示教--点动到芯片中心
        /// </summary>
        /// <param name="obj"></param>
        private void MoveToWaferUp(object obj)
        {
            try
            {
                // Converts the taught chip point from the high-angle parameters into a ruler point
                // at the current rotation, then moves Y away from it by whole die heights.
                HighAngleCalibrationParameter highAngleCalibrationParameter = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;

                // 获得当前旋转轴位置
                double turnPosition = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();

                // 获得芯片坐标系下的点在平台坐标系下的坐标
                Point curPoint = HighAngleCalculate.Instance.GetPointFromBaseToRuler(_useCamera, turnPosition, new Point(highAngleCalibrationParameter.Point_X, highAngleCalibrationParameter.Point_Y));

                // Travel is 40% of the wafer diameter. It uses the recipe's WaferInfoParameter
                // when one is open; otherwise it uses twice the cutting data radius.
                WaferInfoParameter waferInfoParameter = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                double distance = 0;
                if (waferInfoParameter != null)
                {
                    distance = waferInfoParameter.Diameter * 40 / 100;
                }
                else
                {
                    distance = CuttingDataManager.CuttingData.Radius * 2 * 40 / 100;
                }

                // Worked example: diameter 200 gives distance 80. With DieBlockHeight 0.3, 80 /
                // 0.3 = 266.67, truncated to 266. Any quotient below 1 becomes 1 below.
                _stepNum = (int)(distance / WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem.DieBlockHeight);

                if (_stepNum == 0)
                {
                    _stepNum = 1;
                }

                // Continuing the example, 0.3 × 266 = 79.8, so Y goes to curPoint.Y − 79.8, an
                // exact multiple of the current die height.
                double move = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem.DieBlockHeight * _stepNum;
                double moveYposition = curPoint.Y - move;
                // 移动到中心上一步层高

                SafeMotorMotion.SafeAbsoluteMove_Y(moveYposition, true, false);

                // After this move the manual first-line step is unlocked. This is the only way to
                // re-enable it after LoadedCommand, apart from a completed CaliStep.
                SetLineCenterEnable = true;
            }
            catch (Exception err)
            {
                LogManagerExtension.LogInfoWrite(err.ToString(), "SemiFramework");
                MessageBox.Show(err.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// 选取中心线
        /// </summary>
        /// <param name="obj"></param>
        private void SetLineCenter1(object obj)
        {
            try
            {
                // 获得当前的XY轴位置

                LineCenterPosition_X1 = GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition();
                LineCenterPosition_Y1 = GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition();

                // Recording a line centre is the precondition for starting a scan, because
                // StartScan passes these two values to the motion task.
                StartScanCommandEnable = true;
            }
            catch (Exception err)
            {
                LogManagerExtension.LogInfoWrite(err.ToString(), "SemiFramework");
                MessageBox.Show(err.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// 识别一条中心线并移动到中心
        /// </summary>
        /// <param name="obj"></param>
        private void InspectLineAndMove(object obj)
        {
            // Runs on a thread-pool task, so the camera snap, the pattern match and the axis waits
            // do not block the UI thread. Drawing is marshalled back through ShowPatternResult.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    // The camera must exist and be grabbing continuously. Otherwise the user is
                    // told and nothing moves.
                    if (_useCamera == null || _useCamera.Camera == null)
                    {
                        MessageBox.Show("使用相机连接异常", "", "提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                        return;
                    }

                    if (!_useCamera.Camera.IsGrabbing)
                    {
                        MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                        return;
                    }
                    double exposure = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.Exposure;
                    double gain = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.Gain;
                    // A zero exposure stops the run outright. A zero gain or a zero light value
                    // only asks for confirmation, and answering No stops the run.
                    if (exposure == 0)
                    {
                        MessageBox.Show("相机曝光值为【0】", "", "提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                        return;
                    }
                    if (gain == 0)
                    {
                        MessageBoxResult result = MessageBox.Show("相机增益为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No);
                        if (result == MessageBoxResult.No)
                        {
                            return;
                        }
                    }
                    LightValueListParameter lightValueListParameter = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.LightValueList;
                    // Each light in the high-angle light list is checked. One prompt is shown per
                    // light at zero intensity.
                    foreach (var item in lightValueListParameter)
                    {
                        if (item.Value == 0)
                        {
                            MessageBoxResult result = MessageBox.Show($"光源【{item.Name}】光强为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No);
                            if (result == MessageBoxResult.No)
                            {
                                return;
                            }
                        }
                    }

                    string modelPath = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.ModelFileName;


                    // Two passes: the first moves to the match found from the current position,
                    // and the second repeats the match from the new position to refine it. Any
                    // failure ends the loop early.
                    int retryNumber = 2;

                    ImageIdentificationResult imageIdentificationResult = null;
                    while (retryNumber > 0)
                    {
                        // 寻找识别得到的位置偏差

                        Point rulerCenter = new Point();

                        // The current X/Y command positions are passed as the model centre, so the
                        // match result comes back in ruler coordinates around where the stage is
                        // now.
                        Point modelCenter = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());


                        // The result variable is passed by reference and is shared between the two
                        // passes.
                        if (VisionProcess.Instance.PatternModel(_useCamera.SnapImage(), _useCamera.Id, modelPath, modelCenter, ref imageIdentificationResult))
                        {
                            rulerCenter = imageIdentificationResult.RulerCenter;

                            ShowPatternResult(imageIdentificationResult);
                            // A score below ModelPatternMinScore aborts the whole run before any
                            // move, even on the second pass.
                            if(imageIdentificationResult.Score<WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.ModelPatternMinScore)
                            {
                                MessageBox.Show($"模板得分小于设置值，请检查图像/模板文件重试！", null, "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                                return;
                            }

                            // 移动到识别点附近

                            SafeMotorMotion.SafeAbsoluteMove_X(rulerCenter.X, true, false);
                            SafeMotorMotion.SafeAbsoluteMove_Y(rulerCenter.Y, true, false);
                            // Both axes are waited on before the next pass snaps a new image, so
                            // the second match sees the stage at rest at the new position.
                            GlobalDevice.CameraAxisDevices.AxisX.WaitPosition(10000000);
                            GlobalDevice.CameraAxisDevices.AxisY.WaitPosition(10000000);
                        }
                        else
                        {
                            // On failure, a "no template" or "bad image size" error text is shown
                            // verbatim. Any other failure, or a null result, gets the generic
                            // recognition-failed message.
                            if (imageIdentificationResult == null)
                            {
                                MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                            }
                            else
                            {
                                if (imageIdentificationResult.ErrString == "未制作模板" || imageIdentificationResult.ErrString == "图像宽高设置有误")
                                {
                                    MessageBox.Show(imageIdentificationResult.ErrString, "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                                }
                                else
                                {
                                    MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                                }
                            }
                            // A failed match ends the loop, so no move happens on that pass.
                            break;
                        }

                        // Counts down only after a successful pass and move.
                        retryNumber--;
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                }
            });
        }

        /// <summary>
        /// 启动扫描
        /// </summary>
        /// <param name="obj"></param>
        private void StartScan(object obj)
        {
            try
            {
                // Copies the current UI state into the shared motion task before starting it. The
                // task reads these values when it runs, so they must be set first.
                WaferStepOffetCaliMotion waferStepOffetCaliMotion = (WaferStepOffetCaliMotion)_waferStepOffetCaliMotion;
                waferStepOffetCaliMotion.SelectedCamera = _useCamera;
                waferStepOffetCaliMotion.IsStopScan = false;
                waferStepOffetCaliMotion.HighAngleCalibrationSetting = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                waferStepOffetCaliMotion.WaferChannelItem = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem;
                waferStepOffetCaliMotion.StepInterval = StepInterval;

                // This can be null when no WaferInfoParameter is open in the recipe; it is passed
                // on as is.
                waferStepOffetCaliMotion.WaferInfoSetting = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;

                waferStepOffetCaliMotion.LineCenterPosition_Ruler_X_1 = LineCenterPosition_X1;
                waferStepOffetCaliMotion.LineCenterPosition_Ruler_Y_1 = LineCenterPosition_Y1;
                // Starts the task asynchronously. The button states then change through
                // Handle(MotionStatusEvent), not here.
                TaskManager.Instance.AsyncStart(_waferStepOffetCaliMotion, new object());
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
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
                // Sets the stop flag before Cancel, so the task can see a requested stop as well
                // as the cancellation.
                WaferStepOffetCaliMotion waferStepOffetCaliMotion = (WaferStepOffetCaliMotion)_waferStepOffetCaliMotion;
                waferStepOffetCaliMotion.IsStopScan = true;
                waferStepOffetCaliMotion.Cancel();
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Runs on the captured dispatcher. It shows the measured offset and enables adding it.
        /// </summary>
        public void Handle(WaferStepOffetCali_StepOffsetEvent message)
        {
            _currentDispatcher.Invoke(() =>
            {
                StepOffset = message.StepOffset;
                AddStepOffsetCommandEnable = true;
            });
        }

        /// <summary>
        /// 添加层高补偿
        /// </summary>
        /// <param name="obj"></param>
        private void AddStepOffset(object obj)
        {
            try
            {
                // Changes DieBlockHeight in memory only, for example 5.000 + 0.012 = 5.012.
                // Resetting StepOffset to 0 makes a repeated click add nothing more. Save persists
                // the change.
                WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem.DieBlockHeight += StepOffset;
                StepOffset = 0;
                SaveCommandEnable = true;
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// 保存层高补偿量
        /// </summary>
        /// <param name="obj"></param>
        private void Save(object obj)
        {
            try
            {
                // Only OK writes. Cancel leaves the in-memory height and the button states as they
                // are.
                MessageBoxResult messageBoxResult = MessageBox.Show("是否保存", null, "确认保存", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
                if (messageBoxResult == MessageBoxResult.OK)
                {
                    (_paramList.GetRecipeOpenParameter<WaferChannelListItem>()).Write();

                    // Called after the recipe's WaferChannelListItem parameter has been written.
                    ParameterHelper.RaiseValueAccept();

                    // Start and add are disabled after saving. Setting a line centre again
                    // re-enables start.
                    StartScanCommandEnable = false;
                    AddStepOffsetCommandEnable = false;
                }
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        public void ResultItemsClear()
        {
            // Clears every overlay shape on the UI thread about 600 ms after it is scheduled. Any
            // exception inside is swallowed.
            Task.Factory.StartNew(() =>
            {
                try
                {
                    System.Threading.Thread.Sleep(600);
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
        /// Replaces every overlay with the match rectangle, a cross marker and a label, then
        /// schedules their removal through ResultItemsClear.
        /// </summary>
        public void ShowPatternResult(ImageIdentificationResult result)
        {
            _currentDispatcher.Invoke(() =>
            {
                GlobalDevice.CameraAxisDevices.Shapes.Clear();
                GlobalDevice.CameraAxisDevices.Shapes.Add(new RectShapeDrawing()
                {
                    X = result.Rectangle.StartPoint.X,
                    Y = result.Rectangle.StartPoint.Y,
                    X1 = result.Rectangle.EndPoint.X,
                    Y1 = result.Rectangle.EndPoint.Y,
                });
                GlobalDevice.CameraAxisDevices.Shapes.Add(new ShapeDrawing()
                {
                    X = result.Cross.X,
                    Y = result.Cross.Y,
                });
                // The label sits 5 units right of and above the cross. Values use three decimals,
                // so 12.3456 is shown as 12.346.
                GlobalDevice.CameraAxisDevices.Shapes.Add(new TextShapeDrawing()
                {
                    X = result.Cross.X + 5,
                    Y = result.Cross.Y - 5,
                    Text = $"X: {result.Cross.X.ToString("#0.000")}, Y： {result.Cross.Y.ToString("#0.000")}， Score：{result.Score.ToString("#0.000")}"
                });
                // Called inside the dispatcher callback, so the 600 ms delay counts from when the
                // shapes have been added.
                ResultItemsClear();
            });
        }

        /// <summary>
        /// Runs only when the sender is a visible UserControl. It wires up events, selects and
        /// configures the step camera, and puts every button back in its initial state.
        /// </summary>
        public void LoadedCommand(object sender, RoutedEventArgs e)
        {
            try
            {
                var userControl = (System.Windows.Controls.UserControl)sender;
                if (userControl != null)
                {
                    if (userControl.IsVisible)
                    {
                        IEventAggregator eventAggregator = IoC.Get<IEventAggregator>();
                        // Unsubscribing before subscribing registers this instance with the
                        // aggregator again without stacking a second registration.
                        eventAggregator.Unsubscribe(this);
                        eventAggregator.Subscribe(this);
                        {
                            WaferChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance;
                            // Camera setup is skipped when no device list exists or no step camera
                            // was found. The button reset below still runs.
                            if (GlobalDevice.CameraAxisDevices != null && _useCamera != null)
                            {
                                // The CameraChangedMove flag is set to false before SelectedIndex
                                // changes to the step camera.
                                CuttingDataManager.CameraChangedMove = false;
                                GlobalDevice.CameraAxisDevices.SelectedIndex = GlobalDevice.CameraAxisDevices.HardwareDeviceList.FindIndex(w => w.Camera.Id == _useCamera.Id);
                                GlobalDevice.CameraAxisDevices.Shapes.Clear();
                                HighAngleCalibrationParameter highAngleCalibrationParameter = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                                // The selected device takes the exposure and gain from the
                                // high-angle parameters, and that camera's lights are switched on
                                // with the saved light values.
                                GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Gain = highAngleCalibrationParameter.Gain;
                                GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Exposure = highAngleCalibrationParameter.Exposure;
                                LightValueListParameter lightValueListParameter = highAngleCalibrationParameter.LightValueList;
                                CommonOperation.Instance.TurnLightsOn(lightValueListParameter, _useCamera.Id);
                            }

                            // All workflows start locked. The scan path reopens through
                            // SetLineCenter1, and the manual path through MoveToWaferUp.
                            StartScanCommandEnable = false;
                            StopScanCommandEnable = false;
                            AddStepOffsetCommandEnable = false;
                            SaveCommandEnable = false;
                            SetLineCenterEnable = false;
                            AlreadySetLineCenter = false;
                            AlreadyMoveInterval = false;
                            MoveIntervalEnable = false;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// ShowPatternResult invokes the dispatcher again itself. Calling Invoke on the
        /// dispatcher's own thread runs the work directly.
        /// </summary>
        public void Handle(PatternResultEvent message)
        {
            _currentDispatcher.Invoke(() =>
            {
                ShowPatternResult(message.Result);
            });
        }

        public void Handle(MotionStatusEvent message)
        {
            _currentDispatcher.Invoke(() =>
            {
                // IsInStillness is the inverse of IsStart, so it is true while the axes are
                // reported as stopped.
                MotionStatus.IsInStillness = !message.IsStart;
                if (message.IsStart)
                {
                    StartScanCommandEnable = false;
                    AddStepOffsetCommandEnable = false;
                    StopScanCommandEnable = true;
                    SaveCommandEnable = false;
                }
                else
                {
                    // A stop re-enables start only. Add becomes available again only when a step
                    // offset event arrives, and save only when AddStepOffset runs.
                    StartScanCommandEnable = true;
                    StopScanCommandEnable = false;
                }
            });
        }

        /// <summary>
        /// First manual step. It needs the step camera to be the selected device and to be
        /// grabbing, then records the current Y and unlocks the interval move.
        /// </summary>
        private void SetFirstLineCenter(object obj)
        {
            try
            {
                // A reference comparison: the device chosen in the UI must be the very camera
                // object found in the constructor.
                if (GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera != _useCamera)
                {
                    MessageBox.Show("请先选中精相机", null, "提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                    return;
                }
                if (!CheckCameraStatus())
                {
                    MessageBox.Show("请打开相机连续采集", null, "提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                    return;
                }
                // Only Y is kept; CaliStep uses the X position current at calculation time.
                FirstLineCenterPosition_Y = GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition();
                AlreadySetLineCenter = true;
                MoveIntervalEnable = true;
            }
            catch (Exception err)
            {
                LogManagerExtension.LogInfoWrite(err.ToString(), "SemiFramework");
                MessageBox.Show(err.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// 移动跳跃间隔
        /// </summary>
        /// <param name="obj"></param>
        private void MoveStepInterval(object obj)
        {
            try
            {
                if (GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera != _useCamera)
                {
                    MessageBox.Show("请先选中精相机", null, "提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                    return;
                }
                if (!CheckCameraStatus())
                {
                    MessageBox.Show("请打开相机连续采集", null, "提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                    return;
                }
                // A zero percentage would give no travel, so it is rejected here before any move.
                if (StepIntervalManual == 0)
                {
                    MessageBox.Show("跳跃间隔请设置非零值", null, "提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                    return;
                }
                // Worked example: diameter 300 at 10% gives distance 30. With DieBlockHeight 2.5,
                // 30 / 2.5 = 12 steps.
                WaferInfoParameter waferInfoParameter = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                double distance = 0;
                if (waferInfoParameter != null)
                {
                    distance = waferInfoParameter.Diameter * StepIntervalManual / 100;
                }
                else
                {
                    distance = CuttingDataManager.CuttingData.Radius * 2 * StepIntervalManual / 100;
                }

                // This overwrites any count set by MoveToWaferUp. CaliStep divides by the value
                // from whichever move ran last.
                _stepNum = (int)(distance / WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem.DieBlockHeight);

                if (_stepNum == 0)
                {
                    _stepNum = 1;
                }

                // A relative move of 2.5 × 12 = 30 in the example, so the stage travels exactly
                // _stepNum die heights from the recorded first line.
                double moveYPosition = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem.DieBlockHeight * _stepNum;
                // 移动到中心上一步层高
                SafeMotorMotion.SafeRelativeMove_Y(moveYPosition, true, false);
                AlreadyMoveInterval = true;
                // Locks further interval moves until CaliStep finishes the round, so _stepNum
                // still matches the single move that was made.
                MoveIntervalEnable = false;
            }
            catch (Exception err)
            {
                LogManagerExtension.LogInfoWrite(err.ToString(), "SemiFramework");
                MessageBox.Show(err.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Measures the Y travel from the recorded first line to the current position and divides
        /// it by _stepNum to get a new die height.
        /// </summary>
        private void CaliStep(object obj)
        {
            try
            {
                // 获得当前的XY轴位置
                double LineCenterPosition_X2 = GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition();
                double LineCenterPosition_Y2 = GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition();

                // Both points share the current X, so the distance measured depends only on the
                // two Y values.
                Point p1 = new Point(LineCenterPosition_X2, FirstLineCenterPosition_Y);
                Point p2 = new Point(LineCenterPosition_X2, LineCenterPosition_Y2);

                // Worked example: if the first line was at Y 100 and the stage is now at Y 130.15
                // after 12 steps, and the distance is the plain Y difference, then 30.15 / 12 ≈
                // 2.5125. Math.Abs keeps the result positive when the move went in the negative
                // direction.
                _step = Math.Abs(Algorithm.Instance.GetTwoPointYDistance_Ruler(p1, p2) / _stepNum);
                // A height of 0.01 mm or less is rejected and nothing changes, so the round can be
                // redone from the same first line.
                if (_step <= 0.01)
                {
                    MessageBox.Show("示教芯片高度小于0.01mm，请重新示教", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                    return;
                }
                // This replaces the height outright rather than adding to it. It stays in memory
                // until SaveManual writes it.
                WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem.DieBlockHeight = _step;
                CalculateStepEnable = false;
                SaveDataEnable = true;
                // Clears both round flags and re-enables SetFirstLineCenter, so another
                // measurement round can start at once.
                AlreadySetLineCenter = false;
                AlreadyMoveInterval = false;
                SetLineCenterEnable = true;

            }
            catch (Exception err)
            {
                LogManagerExtension.LogInfoWrite(err.ToString(), "SemiFramework");
                MessageBox.Show(err.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// On Yes, it announces the new height for this channel type and then writes the open
        /// recipe's WaferChannelListItem parameter.
        /// </summary>
        private void SaveManual(object obj)
        {
            try
            {
                MessageBoxResult resultMessage = MessageBox.Show("是否保存当前数据？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No);
                if (resultMessage == MessageBoxResult.Yes)
                {
                    // The event carries the channel type and the current DieBlockHeight. It is
                    // published before the recipe write, so subscribers see the value even if the
                    // write then throws.
                    IoC.Get<IEventAggregator>().Publish(new WaferStepAdjustEvent(WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType, WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem.DieBlockHeight));
                    SaveDataEnable = false;
                    (_paramList.GetRecipeOpenParameter<WaferChannelListItem>()).Write();
                }
            }
            catch (Exception err)
            {
                LogManagerExtension.LogInfoWrite(err.ToString(), "SemiFramework");
                MessageBox.Show(err.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Returns true only when the wrapper and its inner camera both exist and the camera is
        /// grabbing. Exceptions are logged and treated as not grabbing.
        /// </summary>
        private bool CheckCameraStatus()
        {
            try
            {
                if (_useCamera != null)
                {
                    if (_useCamera.Camera != null)
                    {
                        return _useCamera.Camera.IsGrabbing;
                    }
                }
                return false;
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                return false;
            }
        }
    }
}
