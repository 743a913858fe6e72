/*
 * Runs an operator's step-by-step street calibration for the selected wafer channel. It moves the
 * camera axes to a stored reference point and matches a pattern template to record where it lies
 * on the wafer. It then derives the offset from that point to the current axis position and passes
 * these values to a StreetCaliMotion task that scans. Each command sets an Already… flag, and
 * LoadedCommand clears them all on every visible load. Shared state is held in singletons:
 * WaferChannelCalibrationParameter.Instance, CuttingDataManager.CuttingData and
 * GlobalDevice.CameraAxisDevices. Matching runs on a worker task and draws through the dispatcher
 * captured at construction.
 */
using MwFramework.Controls.UIControl;
using MwFramework.Controls.UIControl.ViewModel;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using ZallavoFramework.Core.Common.Command;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion;
using Zallavo.SemiFramework.WaferCalibration.Event;
using System.Threading.Tasks;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using ZallavoFramework.Core;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy;
using MwFramework.ManagerService;
using ZallavoControl.Controls;
using System.Threading;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.SemiTermDef;
using Stylet;
using ZallavoControl.Tools;
using ZallaVoGeneralLog.Extension;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using MessageBox = ZallavoControl.Controls.MessageBox;
namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    /// <summary>
    /// 切割道标定认线
    /// </summary>
    public class StreetCali_Cali_WideModel : BaseViewModel, IHandle<MotionStatusEvent>
    {
        #region 参数
        /// <summary>
        /// Every command reads SelectedChannelCalibrationParameter from this object, so whichever
        /// channel it has selected is the one being calibrated.
        /// </summary>
        private WaferChannelCalibrationParameter _waferChannelCalibrationParameter;
        public WaferChannelCalibrationParameter WaferChannelCalibrationParameter
        {
            get
            {
                return _waferChannelCalibrationParameter;
            }

            set
            {
                _waferChannelCalibrationParameter = value;
                // Raised on every assignment, including when LoadedCommand assigns the same
                // singleton again, so bindings re-read the channel settings on each load.
                RaisePropertyChanged("WaferChannelCalibrationParameter");
            }
        }
        
        /// <summary>
        /// Handle changes IsInStillness on this same instance instead of assigning a new one, so
        /// this setter and its change notification run only when a whole MotionStatus is assigned.
        /// </summary>
        public MotionStatus MotionStatus
        {
            get { return _motionStatus; }
            set
            {
                _motionStatus = value;
                RaisePropertyChanged("MotionStatus");
            }
        }

        /// <summary>
        /// Ruler X/Y captured by SetOffset and handed to StartScan as the line centre; both stay 0
        /// if SetOffset has not yet completed in this instance.
        /// </summary>
        private double _lineCenterPosition_X1;
        private double _lineCenterPosition_Y1;
        /// <summary>
        /// 搜索步长
        /// </summary>
        private int _stepInterval = 3;
        /// <summary>
        /// Default search step of 3; StartScan copies the current value into
        /// StreetCaliMotion.StepInterval, and later edits are not passed to a scan that is already
        /// running.
        /// </summary>
        public int StepInterval
        {
            get { return _stepInterval; }
            set
            {
                _stepInterval = value;
                RaisePropertyChanged("StepInterval");
            }
        }

        #endregion

        #region 命令
        /// <summary>
        /// Moves the axes to the reference point derived from the stored wafer point and the
        /// current W angle.
        /// </summary>
        public ICommand MoveToHighAlignPointCommand { get; set; }
        /// <summary>
        /// 寻边并移动到寻边点
        /// </summary>
        public ICommand InspectPointAndMoveCommand { get; set; }
        /// <summary>
        /// 计算偏心距
        /// </summary>
        public ICommand SetOffsetCommand { get; set; }
        /// <summary>
        /// 开始采集
        /// </summary>
        public ICommand StartScanCommand { get; set; }
        /// <summary>
        /// 停止采集
        /// </summary>
        public ICommand StopScanCommand { get; set; }
        /// <summary>
        /// 保存
        /// </summary>
        public ICommand SaveCommand { get; set; }

        /// <summary>
        /// Records the first corner from the current X/Y readings.
        /// </summary>
        public ICommand FixUpPointCommand { get; set; }

        /// <summary>
        /// Records the second corner and moves the camera to the midpoint of the two corners.
        /// </summary>
        public ICommand FixDownPointCommand { get; set; }
        #endregion
        /// <summary>
        /// The dispatcher captured here belongs to the constructing thread, and ShowPatternResult,
        /// ResultItemsClear and Handle all marshal onto it, so the view model must be built on the
        /// thread that owns the bound shapes.
        /// </summary>
        public StreetCali_Cali_WideModel()
        {
            _currentDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

            MoveToHighAlignPointCommand = new DelegateCommand(MoveToHighAlignPoint);
            InspectPointAndMoveCommand = new DelegateCommand(InspectPointAndMove);
            SetOffsetCommand = new DelegateCommand(SetOffset);
            StartScanCommand = new DelegateCommand(StartScan);
            StopScanCommand = new DelegateCommand(StopScan);
            SaveCommand = new DelegateCommand(Save);
            FixUpPointCommand = new DelegateCommand(FixUpPoint);
            FixDownPointCommand = new DelegateCommand(FixDownPoint);

            // The cast to IParamList is needed because StartScan and Save read recipe parameters
            // through GetRecipeOpenParameter.
            _paramList = (IParamList)IoC.Get<ZallavoFramework.Core.Interfaces.IParameterManager>();

            WaferChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance;

            // Fetched once and reused, so StartScan and StopScan both act on the same motion
            // instance.
            _streetCaliMotion = TaskManager.Instance.GetIntance(typeof(StreetCaliMotion));

            var step = StepConfigManager.Instance.GetStepItem("切割道标定");

            if (step != null)
            {
                // If the step is missing or no hardware camera id equals step.CameraName,
                // _useCamera stays null. DoInspectPointAndMove reports that case, LoadedCommand
                // skips camera setup, and the other commands throw when they reach _useCamera.Id,
                // which their catch blocks log and show.
                var hardware = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == step.CameraName);
                if (hardware != null)
                    _useCamera = hardware.Camera;
            }
        }

        #region 命令处理
        /// <summary>
        /// 记录线的位置
        /// </summary>
        /// <param name="obj"></param>
        private void FixUpPoint(object obj)
        {
            try
            {
                // Stores the current X/Y readings, which FixDownPoint later pairs with the second
                // corner; if this never runs, _leftUpPoint stays (0,0).
                _leftUpPoint = new System.Windows.Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                AlreadySetLeftUpPoint = true;
            }
            catch (Exception e)
            {
                LogManagerExtension.LogInfoWrite(e.ToString(), "SemiFramework");
                MessageBox.Show(e.Message.ToString(), "异常提示", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }
        /// <summary>
        /// 记录线的位置
        /// </summary>
        /// <param name="obj"></param>
        private void FixDownPoint(object obj)
        {
            try
            {
                _rightDownPoint = new System.Windows.Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                // Both corners are converted to real coordinates before averaging, and the
                // midpoint is converted back to ruler values for the move. For example, real
                // corners (10, 20) and (30, 40) give the centre (20, 30).
                System.Windows.Point beginPoint = Algorithm.Instance.GetRealByCamera(_useCamera.Id, _leftUpPoint);
                System.Windows.Point endPoint = Algorithm.Instance.GetRealByCamera(_useCamera.Id, _rightDownPoint);
                System.Windows.Point GravityCenterPoint = new System.Windows.Point((beginPoint.X + endPoint.X) / 2, (beginPoint.Y + endPoint.Y) / 2);
                var GravityCenterPointInCamera = Algorithm.Instance.GetRulerInCamera(_useCamera.Id, GravityCenterPoint);
                // Focus is set before the X and Y moves. The flag is set only if all three calls
                // return without throwing.
                SafeMotorMotion.SafeMoveToCameraFocus(_useCamera.Id, true);
                SafeMotorMotion.SafeAbsoluteMove_X(GravityCenterPointInCamera.X);
                SafeMotorMotion.SafeAbsoluteMove_Y(GravityCenterPointInCamera.Y);
                AlreadySetRightDownPoint = true;
            }
            catch (Exception e)
            {
                LogManagerExtension.LogInfoWrite(e.ToString(), "SemiFramework");
                MessageBox.Show(e.Message.ToString(), "异常提示", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// 移动到高倍认线点
        /// </summary>
        /// <param name="obj"></param>
        private void MoveToHighAlignPoint(object obj)
        {           
            try
            {
                // Reads the wafer-relative Point_X/Point_Y that DoInspectPointAndMove saved, then
                // places it under the camera using the current W angle.
                HighAngleCalibrationParameter highAngleCalibrationParameter = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                double CurrentW = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();//获取W实际位置
                EChannelType channelType = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType;            
                //计算基准点到CCD的Ruler值
                Point CCDRuler = HighAngleCalculate.Instance.GetPointFromBaseToRuler(_useCamera, CurrentW, new Point(highAngleCalibrationParameter.Point_X, highAngleCalibrationParameter.Point_Y));
                // Find returns null when no channel entry has this type; the next assignment then
                // throws and the catch reports it.
                ChannelData channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == channelType);
                // The computed ruler position becomes the channel's reference before the axes move
                // there, so it is stored even if a later move throws.
                channelData.ReferenceXPosition = CCDRuler.X;
                channelData.ReferenceYPosition = CCDRuler.Y;
                SafeMotorMotion.SafeMoveToCameraFocus(_useCamera.Id,true);
                SafeMotorMotion.SafeAbsoluteMove_X(CCDRuler.X);
                SafeMotorMotion.SafeAbsoluteMove_Y(CCDRuler.Y);
                AlreadyMoveToHighAlignPoint = true;
            }
            catch (Exception e)
            {
                LogManagerExtension.LogInfoWrite(e.ToString(), "SemiFramework");
                MessageBox.Show(e.Message.ToString(), "异常提示", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
           
        }

        /// <summary>
        /// 寻边并移动到寻边点
        /// </summary>
        /// <param name="obj"></param>
        private void InspectPointAndMove(object obj)
        {
            // Starts the work on a thread-pool task so the snapshot, matching and axis waits do
            // not block the UI. The command returns before the step finishes, and failures are
            // handled inside DoInspectPointAndMove.
            Task.Factory.StartNew(new Action(DoInspectPointAndMove));
        }

        /// <summary>
        /// 识别模板并移动到识别点
        /// </summary>
        private void DoInspectPointAndMove()
        {
            try
            {
                // Checks run in order: camera present, grabbing, and non-zero exposure are hard
                // stops, while zero gain and zero light values only ask the operator, with No as
                // the default answer.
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
                if (exposure == 0)
                {
                    MessageBox.Show("相机曝光值为【0】", "", "提示", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
                    return;
                }
                if (gain == 0)
                {
                    MessageBoxResult gainResult = MessageBox.Show("相机增益为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No);
                    if (gainResult == MessageBoxResult.No)
                        return;
                }
                LightValueListParameter lightValueList = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.LightValueList;
                // Each light set to 0 gets its own prompt, and a No to any of them ends the step
                // before any image is taken.
                foreach (LightValueParameter lightValue in lightValueList)
                {
                    if (lightValue.Value == 0)
                    {
                        MessageBoxResult lightResult = MessageBox.Show(string.Concat("光源【", lightValue.Name, "】光强为【0】，是否继续？"), "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No);
                        if (lightResult == MessageBoxResult.No)
                            return;
                    }
                }
                HighAngleCalibrationParameter highAngleCalibrationParameter = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                string modelFileName = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.ModelFileName;
                ImageIdentificationResult patternResult = null;
                // The pattern match runs up to twice; after the first match the axes move to the
                // match centre, so the second pass re-matches from the new position and refines
                // the result. A failed match ends the step at once, left undone.
                int times = 2;
                while (times > 0)
                {
                    Point rulerCenter = new Point();
                    // The current axis position goes to the matcher with the snapshot; the match's
                    // RulerCenter is then used as an absolute X/Y target.
                    Point currentPoint = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                    if (VisionProcess.Instance.PatternModel(_useCamera.SnapImage(), _useCamera.Id, modelFileName, currentPoint, ref patternResult))
                    {
                        rulerCenter = patternResult.RulerCenter;
                        ShowPatternResult(patternResult);
                        //计算识别点在晶圆上的坐标
                        Point pointInWafer = CommonOperation.Instance.GetPointFromRulerToWafer(_useCamera.Id, GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition(), rulerCenter, true);
                        // Rejects a match farther than one die block from the centre on either
                        // axis. For example, with DieBlockWidth 5 and X = -6, |−6| = 6 > 5, so the
                        // step stops. Writes from an earlier pass stay in place.
                        if (Math.Abs(pointInWafer.X) > WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem.DieBlockWidth)
                        {
                            MessageBox.Show("设置点离圆心的距离大于一个Step,请重新设置", null, null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                            return;
                        }
                        if (Math.Abs(pointInWafer.Y) > WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem.DieBlockHeight)
                        {
                            MessageBox.Show("设置点离圆心的距离大于一个Step,请重新设置", null, null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                            return;
                        }
                        EChannelType channelType = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType;
                        ChannelData channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == channelType);
                        // The channel reference takes the match centre in ruler coordinates and is
                        // written to storage on every successful pass. Point_X/Point_Y are updated
                        // in memory only here.
                        channelData.ReferenceXPosition = rulerCenter.X;
                        channelData.ReferenceYPosition = rulerCenter.Y;
                        CuttingDataManager.CuttingData.Write();
                        highAngleCalibrationParameter.Point_X = pointInWafer.X;
                        highAngleCalibrationParameter.Point_Y = pointInWafer.Y;
                        SafeMotorMotion.SafeAbsoluteMove_X(rulerCenter.X);
                        SafeMotorMotion.SafeAbsoluteMove_Y(rulerCenter.Y);
                        // Both axes are waited on so the next pass's snapshot is taken at the new
                        // position.
                        GlobalDevice.CameraAxisDevices.AxisX.WaitPosition(10000000);
                        GlobalDevice.CameraAxisDevices.AxisY.WaitPosition(10000000);
                    }
                    else
                    {
                        // A null result or an unrecognised error shows a generic failure. Only the
                        // two known ErrString texts are shown as they are, and every branch ends
                        // the step.
                        if (patternResult == null)
                        {
                            MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                        }
                        else if (patternResult.ErrString == "未制作模板" || patternResult.ErrString == "图像宽高设置有误")
                        {
                            MessageBox.Show(patternResult.ErrString, "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                        }
                        else
                        {
                            MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                        }
                        return;
                    }
                    times--;
                }
                // Set only when both passes matched; every failure above returns first and leaves
                // this flag false.
                AlreadyInspectPointAndMove = true;
            }
            catch (Exception e)
            {
                LogManagerExtension.LogInfoWrite(e.ToString(), "SemiFramework");
                MessageBox.Show(e.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// 计算偏心距
        /// </summary>
        /// <param name="obj"></param>
        private void SetOffset(object obj)
        {

            try
            {
                HighAngleCalibrationParameter highAngleCalibrationParameter = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                // W is read at call time and used to map the stored wafer point back to ruler
                // coordinates, the same mapping MoveToHighAlignPoint uses.
                double CurrentW = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();//获取W实际位置
                EChannelType channelType = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType;                
                System.Windows.Point CCDRuler = new System.Windows.Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());//获取XY实际位置
                // Kept for StartScan, which passes these values to the motion as the line centre.
                _lineCenterPosition_X1 = CCDRuler.X;
                _lineCenterPosition_Y1 = CCDRuler.Y;
                //计算基准点到CCD的Ruler值
                Point pointInCamera = HighAngleCalculate.Instance.GetPointFromBaseToRuler(_useCamera, CurrentW, new Point(highAngleCalibrationParameter.Point_X, highAngleCalibrationParameter.Point_Y));
                // The offset is real(current X/Y) minus real(reference point). For example, a
                // current real position of (100.2, 50.0) and a reference of (100.0, 49.5) store
                // XOffsetToStreetCenter 0.2 and YOffsetToStreetCenter 0.5.
                Point CCDReal = Algorithm.Instance.GetRealByCamera(_useCamera.Id, CCDRuler);
                Point pointReal = Algorithm.Instance.GetRealByCamera(_useCamera.Id, pointInCamera);
                highAngleCalibrationParameter.XOffsetToStreetCenter = CCDReal.X - pointReal.X;
                highAngleCalibrationParameter.YOffsetToStreetCenter = CCDReal.Y - pointReal.Y;
                AlreadySetOffset = true;

            }
            catch (Exception e)
            {
                LogManagerExtension.LogInfoWrite(e.ToString(), "SemiFramework");
                MessageBox.Show(e.Message.ToString(), "异常提示", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// 开始采集
        /// </summary>
        /// <param name="obj"></param>
        private void StartScan(object obj)
        {
            try
            {
                // All inputs are set on the shared motion object before AsyncStart, so the scan
                // starts with the current camera, channel, line centre and step.
                var autoStreetCaliMotion = (StreetCaliMotion)_streetCaliMotion;
                // Reset to false so a stop flag left set by StopScan is not carried into this run.
                autoStreetCaliMotion.IsStopScan = false;
                autoStreetCaliMotion.SelectedCamera = _useCamera;
                // The null-conditional gives a null WaferInfoSetting when no WaferInfoParameter is
                // open in the recipe.
                autoStreetCaliMotion.WaferInfoSetting = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                autoStreetCaliMotion.HighAngleCalibrationSetting = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                autoStreetCaliMotion.WaferChannelItem = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem;
                autoStreetCaliMotion.LineCenterPosition_Ruler_X_1 = _lineCenterPosition_X1;
                autoStreetCaliMotion.LineCenterPosition_Ruler_Y_1 = _lineCenterPosition_Y1;
                autoStreetCaliMotion.StepInterval = StepInterval;              
                // A new empty object is the only argument passed to AsyncStart.
                object arg = new object();
                TaskManager.Instance.AsyncStart(_streetCaliMotion, arg);
            }
            catch (Exception e)
            {
                LogManagerExtension.LogInfoWrite(e.ToString(), "SemiFramework");
                MessageBox.Show(e.Message.ToString(), "异常提示", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// 停止采集
        /// </summary>
        /// <param name="obj"></param>
        private void StopScan(object obj)
        {
            try
            {
                var autoStreetCaliMotion = (StreetCaliMotion)_streetCaliMotion;
                // The stop flag is set before Cancel is called on the same instance.
                autoStreetCaliMotion.IsStopScan = true;
                _streetCaliMotion.Cancel();
            }
            catch (Exception e)
            {
                LogManagerExtension.LogInfoWrite(e.ToString(), "SemiFramework");
                MessageBox.Show(e.Message.ToString(), "异常提示", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        private void Save(object obj)
        {
            try
            {
                // Writing continues only on OK; Cancel or closing the dialog returns with nothing
                // saved.
                MessageBoxResult result = MessageBox.Show("是否保存", null, "确认保存", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
                if (result != MessageBoxResult.OK)
                    return;
                // Writes the open recipe's WaferAlignParameter, then accepts parameter values.
                // IsVertifyEnabled becomes true only if both calls return without throwing.
                _paramList.GetRecipeOpenParameter<WaferAlignParameter>().Write();
                ParameterHelper.RaiseValueAccept();
                IsVertifyEnabled = true;
            }
            catch (Exception e)
            {
                LogManagerExtension.LogInfoWrite(e.ToString(), "SemiFramework");
                MessageBox.Show(e.Message.ToString(), "异常提示", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }

        public void ResultItemsClear()
        {
            // Clears the overlay about 600 ms after a result is drawn. It is called from inside
            // ShowPatternResult's dispatcher delegate, but the wait runs on a background task and
            // only the clear is sent back to the dispatcher. Any exception is swallowed, so a
            // failed clear leaves the shapes in place.
            Task.Factory.StartNew(() =>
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
            });
        }
        public void ShowPatternResult(ImageIdentificationResult result)
        {
            // Invoke is synchronous, so the matching worker waits until the shapes are drawn.
            // Previous shapes are replaced by the match rectangle, a cross mark and a label offset
            // by +5 in X and −5 in Y. Values are formatted to three decimals, so 12.3456 shows as
            // 12.346.
            _currentDispatcher.Invoke(new Action(() =>
            {
                GlobalDevice.CameraAxisDevices.Shapes.Clear();
                GlobalDevice.CameraAxisDevices.Shapes.Add(new RectShapeDrawing()
                {
                    X = result.Rectangle.StartPoint.X,
                    Y = result.Rectangle.StartPoint.Y,
                    X1 = result.Rectangle.EndPoint.X,
                    Y1 = result.Rectangle.EndPoint.Y
                });
                GlobalDevice.CameraAxisDevices.Shapes.Add(new ShapeDrawing()
                {
                    X = result.Cross.X,
                    Y = result.Cross.Y
                });

                GlobalDevice.CameraAxisDevices.Shapes.Add(new TextShapeDrawing()
                {
                    X = result.Cross.X + 5,
                    Y = result.Cross.Y - 5,
                    Text = string.Format("X: {0}, Y： {1}， Score：{2}", result.Cross.X.ToString("#0.000"), result.Cross.Y.ToString("#0.000"), result.Score.ToString("#0.000"))
                });

                ResultItemsClear();
            }));
        }
        #endregion

        #region
        /// <summary>
        /// Handles the view's Loaded event. Nothing happens unless the control is visible, and any
        /// exception is logged and shown.
        /// </summary>
        public void LoadedCommand(object sender, RoutedEventArgs e)
        {
            try
            {
                UserControl userControl = (UserControl)sender;
                if (userControl != null)
                {
                    if (userControl.IsVisible)
                    {
                        var eventAggregator = IoC.Get<IEventAggregator>();
                        // Unsubscribing before subscribing keeps repeated loads from registering
                        // this handler more than once.
                        eventAggregator.Unsubscribe(this);
                        eventAggregator.Subscribe(this);

                        WaferChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance;

                        //设置工作区域的显示图像
                        if (GlobalDevice.CameraAxisDevices != null && _useCamera != null)
                        {
                            //设置工作区域的显示图像
                            CuttingDataManager.CameraChangedMove = false;
                            // CameraChangedMove is cleared before the selected device changes.
                            // FindIndex returns −1 when no device has this camera id.
                            GlobalDevice.CameraAxisDevices.SelectedIndex = GlobalDevice.CameraAxisDevices.HardwareDeviceList.FindIndex(w => w.Camera.Id == _useCamera.Id);
                            GlobalDevice.CameraAxisDevices.Shapes.Clear();

                            //更新光源
                            HighAngleCalibrationParameter highAngleCalibrationParameter = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                            // The selected channel's gain, exposure and lights are applied on
                            // every load, the same values DoInspectPointAndMove checks before
                            // matching.
                            GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Gain = highAngleCalibrationParameter.Gain;
                            GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Exposure = highAngleCalibrationParameter.Exposure;
                            LightValueListParameter lightValueList = highAngleCalibrationParameter.LightValueList;
                            CommonOperation.Instance.TurnLightsOn(lightValueList, _useCamera.Id);
                        }
                        // All progress flags are reset so each visit to the view starts the
                        // sequence fresh.
                        IsVertifyEnabled = false;
                        AlreadyMoveToHighAlignPoint = false;
                        AlreadyInspectPointAndMove = false;
                        AlreadySetOffset = false;
                        AlreadySave = false;
                        AlreadySetLeftUpPoint = false;
                        AlreadySetRightDownPoint = false;
                    }

                }
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "异常提示", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
        }
        #endregion

        

        #region handle
        /// <summary>
        /// Invoke runs the update on the captured dispatcher whatever thread delivers the event.
        /// IsInStillness becomes true when the message reports that motion has not started.
        /// </summary>
        public void Handle(MotionStatusEvent message)
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                MotionStatus.IsInStillness = !message.IsStart;
            }));
        }
      
        #endregion
        #region Field
        private MotionStatus _motionStatus = new MotionStatus();
        /// <summary>
        /// Stays null unless the constructor finds hardware whose camera matches the calibration
        /// step.
        /// </summary>
        private MwCameraExtend _useCamera = null;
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
                RaisePropertyChanged("ParameterHelper");
            }
        }
        private IParamList _paramList;


        /// <summary>
        /// Task from TaskManager; StartScan and StopScan cast it to StreetCaliMotion to set its
        /// fields before starting or cancelling.
        /// </summary>
        DelegateBase _streetCaliMotion;

        /// <summary>
        /// Corners in ruler coordinates, both (0,0) until FixUpPoint and FixDownPoint record them.
        /// </summary>
        Point _leftUpPoint = new Point();
        Point _rightDownPoint = new Point();
        Dispatcher _currentDispatcher;
        /// <summary>
        /// Set true only by Save and false by LoadedCommand.
        /// </summary>
        private bool _isVertifyEnabled = false;
        /// <summary>
        /// 是否允许比对画线位置
        /// </summary>
        public bool IsVertifyEnabled
        {
            get { return _isVertifyEnabled; }
            set
            {
                _isVertifyEnabled = value;
                RaisePropertyChanged("IsVertifyEnabled");
            }
        }

        private bool _alreadyMoveToHighAlignPoint = false;
        /// <summary>
        /// 是否已移动到高倍认线点
        /// </summary>
        public bool AlreadyMoveToHighAlignPoint
        {
            get { return _alreadyMoveToHighAlignPoint; }
            set
            {
                _alreadyMoveToHighAlignPoint = value;
                RaisePropertyChanged("AlreadyMoveToHighAlignPoint");
            }
        }
        private bool _alreadyInspectPointAndMove = false;
        /// <summary>
        /// 是否已寻边并移动到寻边点
        /// </summary>
        public bool AlreadyInspectPointAndMove
        {
            get { return _alreadyInspectPointAndMove; }
            set
            {
                _alreadyInspectPointAndMove = value;
                RaisePropertyChanged("AlreadyInspectPointAndMove");
            }
        }

        private bool _alreadySetOffset = false;
        /// <summary>
        /// 是否已计偏心距
        /// </summary>
        public bool AlreadySetOffset
        {
            get { return _alreadySetOffset; }
            set
            {
                _alreadySetOffset = value;
                RaisePropertyChanged("AlreadySetOffset");
            }
        }


        /// <summary>
        /// Cleared by LoadedCommand with the other progress flags.
        /// </summary>
        private bool _alreadySave = false;
        /// <summary>
        /// 是否已保存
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
        /// Set by FixUpPoint once the first corner is recorded.
        /// </summary>
        private bool _alreadySetLeftUpPoint = false;

        public bool AlreadySetLeftUpPoint
        {
            get { return _alreadySetLeftUpPoint; }
            set
            {
                _alreadySetLeftUpPoint = value;
                RaisePropertyChanged("AlreadySetLeftUpPoint");
            }
        }
        /// <summary>
        /// Set by FixDownPoint only after the midpoint moves are issued without an exception.
        /// </summary>
        private bool _alreadySetRightDownPoint = false;
        public bool AlreadySetRightDownPoint
        {
            get { return _alreadySetRightDownPoint; }
            set
            {
                _alreadySetRightDownPoint = value;
                RaisePropertyChanged("AlreadySetRightDownPoint");
            }
        }
        #endregion
    }
}
