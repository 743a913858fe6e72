/*
 * Drives the high-magnification angle calibration page. The constructor finds the camera for the
 * step named "高倍角度", caches the motion task and the parameter manager, and creates one reusable
 * template editor window. UI commands then move the camera axes, run template recognition on
 * snapshots, copy or apply light and camera settings, save the recipe, and start or cancel the
 * motion task. Once LoadedCommand subscribes the instance, events from the event aggregator update
 * the displayed angles, overlay shapes and motion state, and turn the final turn-axis position
 * into stored channel angles. Every step reads and writes the channel selected in the shared
 * WaferChannelCalibrationParameter singleton, and UI changes go through the dispatcher captured at
 * construction.
 */
using ZallaVoGeneralLog.Extension;
using ZallavoControl.Controls;
using ZallavoControl.Tools;
using ZallavoFramework.Core.Common.Command;
using ZallavoFramework.Core.Interfaces;
using Stylet;
using MwFramework.Controls.UIControl;
using MwFramework.Controls.UIControl.ViewModel;
using MwFramework.ManagerService;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Extends;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using SemiconductorVisionAlgorithm.SemiArithmeticWafer;
using SemiconductorVisionAlgorithm.SemiParams;
using SemiconductorVisionAlgorithm.SemiCalib;
using Zallavo.SemiFramework.WaferCalibration.View;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using System.IO;
using MessageBox = ZallavoControl.Controls.MessageBox;
using SemiTermDef = Zallavo.SemiFramework.DefaultConfig.SemiTermDef;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    /// <summary>
    /// The four IHandle implementations receive messages only after LoadedCommand has subscribed
    /// this instance to the IEventAggregator. Each handler marshals its work onto the captured
    /// dispatcher.
    /// </summary>
    public class HighAngleAdjust_CaliModel : BaseViewModel, IHandle<HighAngleAdjust_AngleAdjustEvent>, IHandle<HighAngleAdjust_FinalAngleEvent>, IHandle<PatternResultEvent>, IHandle<MotionStatusEvent>
    {
        #region 属性

        private double _angleAdjust2;

        /// <summary>
        /// Angle correction reported by the motion task. Handle(HighAngleAdjust_AngleAdjustEvent)
        /// sets it on the UI thread.
        /// </summary>
        public double AngleAdjust2
        {
            get { return _angleAdjust2; }
            set { _angleAdjust2 = value; RaisePropertyChanged("AngleAdjust2"); }
        }
        private double _finalAngle;

        /// <summary>
        /// Display value copied from HighAngleAdjust_FinalAngleEvent. The channel angles that get
        /// stored come from the turn axis position, not from this value.
        /// </summary>
        public double FinalAngle
        {
            get { return _finalAngle; }
            set { _finalAngle = value; RaisePropertyChanged("FinalAngle"); }
        }
        private WaferChannelCalibrationParameter _waferChannelCalibrationParameter;

        /// <summary>
        /// Holds the shared singleton instance. LoadedCommand assigns it again so bindings are
        /// notified, and every command reads SelectedChannelCalibrationParameter through it.
        /// </summary>
        public WaferChannelCalibrationParameter WaferChannelCalibrationParameter
        {
            get { return _waferChannelCalibrationParameter; }
            set { _waferChannelCalibrationParameter = value; RaisePropertyChanged("WaferChannelCalibrationParameter"); }
        }
        /// <summary>
        /// Stays null when the "高倍角度" step or a camera with a matching Id isn't found. The
        /// camera-selection blocks skip in that case, and the two recognition workers stop with a
        /// message.
        /// </summary>
        private MwCameraExtend _useCamera = null;       // 使用的相机
        /// <summary>
        /// Created by TaskManager as a HighAngleAdjust_CaliMotion. Start fills in its inputs before
        /// AsyncStart, and Stop calls Cancel on this same instance.
        /// </summary>
        private DelegateBase _highAngleAdjust_CaliMotion;   // 运动
        /// <summary>
        /// Source of the recipe parameters this page reads and writes: WaferAlignParameter,
        /// WaferInfoParameter and WaferChannelListItem.
        /// </summary>
        private IParamList _paramList;
        /// <summary>
        /// Dispatcher.CurrentDispatcher belongs to the constructing thread. The view model must
        /// therefore be created on the UI thread, or event handlers and overlay updates will run on
        /// the wrong dispatcher.
        /// </summary>
        private Dispatcher _currentDispatcher;  // 当前UI线程
        public ICommand MoveToWaferCenterCommand { get; set; }
        public ICommand InspectPointAndMoveCommand { get; set; }
        public ICommand InspectRangePointCommand { get; set; }
        public ICommand MoveToPointCommand { get; set; }
        public ICommand GetCurrentVisionParaCommand { get; set; }
        /// <summary>
        /// 制作模块
        /// </summary>
        public ICommand MakeModelCommand { get; set; }
        /// <summary>
        /// A single instance for the page's lifetime. ModelEditWindow_Closing hides it instead of
        /// closing it, so MakeModel can show it again.
        /// </summary>
        private ModelEditWindow _modelEditWindow;   // 模板编辑窗口
        public ICommand InspectPointTestCommand { get; set; }
        public ICommand SaveCommand { get; set; }
        public ICommand StartCommand { get; set; }
        public ICommand StopCommand { get; set; }
        /// <summary>
        /// IsInStillness is the inverse of the IsStart flag in the last MotionStatusEvent.
        /// </summary>
        private MotionStatus _motionStatus = new MotionStatus();

        public MotionStatus MotionStatus
        {
            get { return _motionStatus; }
            set { _motionStatus = value; RaisePropertyChanged("MotionStatus"); }
        }
        /// <summary>
        /// Save calls RaiseValueAccept on it only after the recipe write succeeds.
        /// </summary>
        private ParameterHelper _parameterHelper = new ParameterHelper();

        public ParameterHelper ParameterHelper
        {
            get { return _parameterHelper; }
            set { _parameterHelper = value; RaisePropertyChanged("ParameterHelper"); }
        }

        /// <summary>
        /// The constructor assigns the backing field directly, so no PropertyChanged is raised for
        /// that first value.
        /// </summary>
        private CameraPorpertyExtend _currentCam;

        public CameraPorpertyExtend CurrentCam
        {
            get { return _currentCam; }
            set { _currentCam = value; RaisePropertyChanged("CurrentCam"); }
        }

        /// <summary>
        /// Each command is bound to a private method. InspectRangePointCommand uses a lambda
        /// because InspectRangePoint takes no parameter.
        /// </summary>
        public HighAngleAdjust_CaliModel()
        {
            _currentDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
            MoveToWaferCenterCommand = new DelegateCommand(MoveToWaferCenter);
            InspectPointAndMoveCommand = new DelegateCommand(InspectPointAndMove);
            InspectRangePointCommand = new DelegateCommand(obj => InspectRangePoint());
            MoveToPointCommand = new DelegateCommand(MoveToPoint);
            GetCurrentVisionParaCommand = new DelegateCommand(GetCurrentVisionPara);
            MakeModelCommand = new DelegateCommand(MakeModel);
            InspectPointTestCommand = new DelegateCommand(InspectPointTest);
            SaveCommand = new DelegateCommand(Save);
            StartCommand = new DelegateCommand(Start);
            StopCommand = new DelegateCommand(Stop);
            // The returned instance is shared with Start and Stop, which later cast and cancel it.
            _highAngleAdjust_CaliMotion = TaskManager.Instance.GetIntance(typeof(HighAngleAdjust_CaliMotion));
            _paramList = IoC.Get<IParameterManager>() as IParamList;
            WaferChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance;

            // Looks up the step by the same name GetCurrentVisionPara uses. If the step or its
            // camera is missing, _useCamera and _currentCam stay null.
            var step = StepConfigManager.Instance.GetStepItem("高倍角度");

            if(step != null)
            {
                // Matches the hardware device whose camera Id equals the step's CameraName.
                // _useCamera keeps the wrapper and _currentCam wraps the underlying camera object.
                var cameraDevice = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == step.CameraName);
                if(cameraDevice!= null)
                {
                    _useCamera = cameraDevice.Camera;
                    _currentCam = new CameraPorpertyExtend(cameraDevice.Camera.Camera);
                }
            }
            // 模板编辑窗口
            _modelEditWindow = new ModelEditWindow();
            // Needs Application.Current and its MainWindow to exist when this view model is
            // constructed.
            _modelEditWindow.Owner = Application.Current.MainWindow;
            // Removing the handler before adding it keeps the handler attached exactly once.
            _modelEditWindow.Closing -= ModelEditWindow_Closing;
            _modelEditWindow.Closing += ModelEditWindow_Closing;
        }

        /// <summary>
        /// Cancelling the close keeps the window object alive, so later MakeModel calls can reuse
        /// it.
        /// </summary>
        private void ModelEditWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            e.Cancel = true;
            _modelEditWindow.Hide();
        }

        /// <summary>
        /// 移动到划片道中心
        /// </summary>
        /// <param name="obj"></param>
        private void MoveToWaferCenter(object obj)
        {
            try
            {
                // Makes the configured camera the selected device and clears old overlay shapes.
                // List.FindIndex yields -1 if no device matches.
                if (GlobalDevice.CameraAxisDevices != null && _useCamera != null)
                {
                    // 设置了这个值，选路相机为工作图像标记
                    CuttingDataManager.CameraChangedMove = false;
                    GlobalDevice.CameraAxisDevices.SelectedIndex = 
                        GlobalDevice.CameraAxisDevices.HardwareDeviceList.FindIndex(w => w.Camera.Id == _useCamera.Id);
                    GlobalDevice.CameraAxisDevices.Shapes.Clear();
                }
                // Runs even when the selection block was skipped, and _useCamera is passed as is.
                HighAngleCalculate.Instance.MoveToBaseCenter(_useCamera);
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        /// <summary>
        /// 识别中心点并移动
        /// </summary>
        /// <param name="obj"></param>
        private void InspectPointAndMove(object obj)
        {
            // Runs recognition on a thread-pool task so the UI stays responsive during snapshots
            // and axis moves.
            Task.Factory.StartNew(DoInspectPointAndMove);
        }

        /// <summary>
        /// 识别范围实验
        /// </summary>
        private void InspectRangePoint()
        {
            // Builds a 3x3 mosaic around the current position and counts template matches in it,
            // to check that the template is unique nearby. Example: with xSize 2000 px and
            // resolutionX 0.0005, roiWidth is 1.0 and actualX is 1.0 - 0.15 = 0.85, so the columns
            // sit at startX - 0.85, startX and startX + 0.85.
            try
            {
                string modelName;

                long x, y;
                long xSize, ySize;

                modelName = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.ModelFileName;
                x = 0;
                y = 0;
                xSize = 0;
                ySize = 0;
                // GetRoi fills the ROI offset and size through refs. Only xSize and ySize are used
                // afterwards.
                _useCamera.Camera.GetRoi(ref x, ref y, ref xSize, ref ySize);

                var cameraName = _useCamera.Id;
                double resolutionX, resolutionY;
                // 获取显微镜像元分辨率
                VisionProcess.Instance.GetCameraResolution(cameraName, out resolutionX, out resolutionY);
                // Field of view equals resolution times pixel count. Math.Abs keeps the step
                // positive if a resolution is negative.
                var roiWidth = Math.Abs(resolutionX * xSize);

                var roiHeight = Math.Abs(resolutionY * ySize);

                // 提前量
                var len = 150 / (double)1000;

                // 实际移动量
                var actualX = roiWidth - len;
                // The step is 0.15 shorter than the field of view, so neighbouring images overlap
                // by that amount.
                var actualY = roiHeight - len;

                // 获取当前坐标位置
                var startVal = new System.Windows.Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(),
                        GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                // Row-major order: the top row at Y + actualY first, each row running from -X to
                // +X. Index 4 is the start position. MosaicImage relies on this order for its 3 by
                // 3 layout.
                var movePoints = new System.Windows.Point[9];
                movePoints[0] = new System.Windows.Point(startVal.X - actualX, startVal.Y + actualY);
                movePoints[1] = new System.Windows.Point(startVal.X, startVal.Y + actualY);
                movePoints[2] = new System.Windows.Point(startVal.X + actualX, startVal.Y + actualY);

                movePoints[3] = new System.Windows.Point(startVal.X - actualX, startVal.Y);
                movePoints[4] = new System.Windows.Point(startVal.X, startVal.Y);
                movePoints[5] = new System.Windows.Point(startVal.X + actualX, startVal.Y);

                movePoints[6] = new System.Windows.Point(startVal.X - actualX, startVal.Y - actualY);
                movePoints[7] = new System.Windows.Point(startVal.X, startVal.Y - actualY);
                movePoints[8] = new System.Windows.Point(startVal.X + actualX, startVal.Y - actualY);

                Camera[] camArray = new Camera[9];
                for (var i = 0; i < movePoints.Length; i++)
                {
                    // Both axes must reach their targets before the snapshot, so the image matches
                    // its grid cell.
                    SafeMotorMotion.SafeAbsoluteMove_X(movePoints[i].X);
                    SafeMotorMotion.SafeAbsoluteMove_Y(movePoints[i].Y);
                    GlobalDevice.CameraAxisDevices.AxisX.WaitPosition();
                    GlobalDevice.CameraAxisDevices.AxisY.WaitPosition();
                    CameraData cameraData = _useCamera.SnapImage();
                    // dest wraps the snapshot's image handle with its size for the mosaic array.
                    Camera dest = new Camera();
                    dest.Ptr = ImageHelper.GetImageHandle(cameraData);
                    dest.Height = (int)cameraData.Height;
                    dest.Type = "byte";
                    dest.Width = (int)cameraData.Width;

                    camArray[i] = dest;

                    // Takes the drive letter of the application's base directory. The folder name
                    // is the current time to the second, and the folder is created if missing.
                    string drivePath = AppDomain.CurrentDomain.BaseDirectory.Split(':')[0];
                    string now = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
                    // 保存路径
                    string folderPath = drivePath + @":\MosaicImage\" + now;
                    // 判断路径是否存在
                    if (!Directory.Exists(folderPath))
                    {
                        Directory.CreateDirectory(folderPath);
                    }
                    // Each file is named by its grid index, 0 to 8.
                    string filePath = folderPath + @"\" + i.ToString() + ".bmp";
                    // Writes the same image handle as a bitmap through CalibManager.
                    CalibManager process = new CalibManager();
                    Camera bmpImage = new Camera((int)cameraData.Height,(int)cameraData.Width,"byte",ImageHelper.GetImageHandle(cameraData));
                    process.WriteImage(bmpImage, filePath);
                }

                // Returns the axes to the start position before stitching, and waits for both.
                SafeMotorMotion.SafeAbsoluteMove_X(startVal.X);
                SafeMotorMotion.SafeAbsoluteMove_Y(startVal.Y);

                GlobalDevice.CameraAxisDevices.AxisX.WaitPosition();
                GlobalDevice.CameraAxisDevices.AxisY.WaitPosition();

                // 图像拼接
                SemiWafer semiWafer = new SemiWafer();
                Camera mosaicImage = new Camera();
                // The mosaic is assembled from the nine images in movePoints order. A false result
                // stops with a message.
                bool result = semiWafer.MosaicImage(ref mosaicImage,camArray,3,3,5);
                if (!result)
                {
                    MessageBox.Show("图片拼接失败");
                    return;
                }
                int matchCount = 0;
                // More than one match means similar features surround the template, and the user
                // is asked to make a new one. Zero or one match gives no message.
                VisionProcess.Instance.PatternModels(mosaicImage,_useCamera.Id, modelName, ref matchCount);
                if (matchCount > 1)
                {
                    MessageBox.Show(string.Format("周围有{0}个相似特征点，请重新寻找特征点制作模板", matchCount));
                }
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }


        /// <summary>
        /// 移动到指定点
        /// </summary>
        /// <param name="obj"></param>
        private void MoveToPoint(object obj)
        {
            // Moves the camera onto the recognition point saved by DoInspectPointAndMove.
            try
            {
                if (GlobalDevice.CameraAxisDevices != null && _useCamera != null)
                {
                    // 设置了这个值，选路相机为工作图像标记
                    CuttingDataManager.CameraChangedMove = false;
                    GlobalDevice.CameraAxisDevices.SelectedIndex =
                        GlobalDevice.CameraAxisDevices.HardwareDeviceList.FindIndex(w => w.Camera.Id == _useCamera.Id);
                    GlobalDevice.CameraAxisDevices.Shapes.Clear();
                }
                // Point_X and Point_Y hold the base-relative offset stored by
                // DoInspectPointAndMove.
                HighAngleCalibrationParameter para = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                var channelAngle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                // Converts that offset into axis coordinates using the current turn axis angle.
                var pt = HighAngleCalculate.Instance.GetPointFromBaseToRuler(_useCamera, channelAngle, new System.Windows.Point(para.Point_X, para.Point_Y));
                // Focus is set first, then X and Y are commanded. Nothing here waits for the moves
                // to finish.
                SafeMotorMotion.SafeMoveToCameraFocus(_useCamera.Id);
                SafeMotorMotion.SafeAbsoluteMove_X(pt.X);
                SafeMotorMotion.SafeAbsoluteMove_Y(pt.Y);
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        /// <summary>
        /// 获取当前视觉光强
        /// </summary>
        /// <param name="obj"></param>
        private void GetCurrentVisionPara(object obj)
        {
            // Copies the live light intensities, gain and exposure of the step's camera into the
            // selected channel's parameters. This is the reverse of what LoadedCommand applies.
            try
            {
                var step = StepConfigManager.Instance.GetStepItem("高倍角度");
                var cameraName = step.CameraName;
                var camDevice = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == cameraName);
                var lights = camDevice.Lights;
                HighAngleCalibrationParameter highAngleMarkParameter = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                // Lights are paired by index with LightValueList, so both lists must be in the
                // same order. If the device has fewer lights than the list, the indexer throws and
                // the catch reports it.
                for(int i = 0;i< highAngleMarkParameter.LightValueList.Count;i++)
                {
                    highAngleMarkParameter.LightValueList[i].Value = lights[i].Intensity;
                }
                highAngleMarkParameter.Gain = camDevice.Gain;
                highAngleMarkParameter.Exposure = camDevice.Exposure;
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        /// <summary>
        /// Opens the shared template editor on the current recipe's template folder.
        /// </summary>
        private void MakeModel(object obj)
        {
            try
            {
                // Restores an active window that is minimized before showing it again.
                if (_modelEditWindow.IsActive)
                {
                    if (_modelEditWindow.WindowState == WindowState.Minimized)
                    {
                        _modelEditWindow.WindowState = WindowState.Normal;
                    }
                }

                string path = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.ModelFileName;

                // ModelFileName is appended directly to the recipe path and used as a folder,
                // which is created if missing.
                string templatePath = VisionProcess.Instance.CurrentRecipePath + path;
                // 判断路径是否存在
                if (!Directory.Exists(templatePath))
                {
                    Directory.CreateDirectory(templatePath);
                }
                // Preselects the editor's camera that matches _useCamera. FindIndex yields -1 if
                // none matches.
                if (_modelEditWindow.MatchTemplateViewModel.Service.Cameras != null && _modelEditWindow.MatchTemplateViewModel.Service.Cameras.Count > 0)
                {
                    _modelEditWindow.MatchTemplateViewModel.Service.SelectCameraIndex =
                        _modelEditWindow.MatchTemplateViewModel.Service.Cameras.FindIndex(w => w.Camera.Id == _useCamera.Id);
                }
                _modelEditWindow.ModelViewItem.TemplatePath = templatePath;
                // Modal. The Closing handler hides the window instead of closing it, so the same
                // instance is reused.
                _modelEditWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        /// <summary>
        /// 识别测试
        /// </summary>
        /// <param name="obj"></param>
        private void InspectPointTest(object obj)
        {
            Task.Factory.StartNew(DoInspectPointTest);
        }

        private void Save(object obj)
        {
            try
            {
                // Cancel is the default button. Anything other than OK leaves the recipe
                // unwritten.
                if (MessageBox.Show("是否保存", null, "确认保存", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
                // Writes the WaferAlignParameter of the open recipe, then signals ParameterHelper
                // that values were accepted.
                _paramList.GetRecipeOpenParameter<WaferAlignParameter>().Write();
                ParameterHelper.RaiseValueAccept();
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        /// <summary>
        /// The motion task's inputs must be set before AsyncStart, because it runs with whatever
        /// values it holds at that moment.
        /// </summary>
        private void Start(object obj)
        {
            try
            {
                // The cast assumes TaskManager returned a HighAngleAdjust_CaliMotion. Any other
                // type throws InvalidCastException, which the catch reports.
                var motion = (HighAngleAdjust_CaliMotion)_highAngleAdjust_CaliMotion;
                motion.SelectedCamera = _useCamera;
                motion.HighAngleCalibrationSetting = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                motion.WaferChannelItem = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem;
                TaskManager.Instance.AsyncStart(_highAngleAdjust_CaliMotion, new object());
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        private void Stop(object obj)
        {
            try
            {
                // Cancels the same task instance that Start launched.
                _highAngleAdjust_CaliMotion.Cancel();
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

       



        #endregion

        /// <summary>
        /// Runs from the view's Loaded event, and only while the view is visible. It re-subscribes
        /// to the aggregator, rebinds the parameter singleton, and restores the camera's saved
        /// gain, exposure and light settings.
        /// </summary>
        public void LoadedCommand(object sender, RoutedEventArgs e)
        {
            try
            {
                // A sender that isn't a UserControl throws InvalidCastException here, and the
                // catch reports it.
                UserControl userControl = (UserControl)sender;
                if (userControl != null)
                {
                    if (userControl.IsVisible)
                    {
                        IEventAggregator myAggregator = IoC.Get<IEventAggregator>();
                        // Unsubscribing first means repeated Loaded events leave a single
                        // subscription, so each message is handled once.
                        myAggregator.Unsubscribe(this);
                        myAggregator.Subscribe(this);
                        WaferChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance;

                        if (GlobalDevice.CameraAxisDevices != null && _useCamera != null)
                        {
                            // 设置了这个值，选路相机为工作图像标记
                            CuttingDataManager.CameraChangedMove = false;
                            GlobalDevice.CameraAxisDevices.SelectedIndex =
                                GlobalDevice.CameraAxisDevices.HardwareDeviceList.FindIndex(w => w.Camera.Id == _useCamera.Id);
                            GlobalDevice.CameraAxisDevices.Shapes.Clear();
                            var highAngleMarkParameter = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                            // These settings are applied to SelectedHardwareDevice, which the line
                            // above has just pointed at _useCamera's device.
                            GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Gain = highAngleMarkParameter.Gain;
                            GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Exposure = highAngleMarkParameter.Exposure;
                            CommonOperation.Instance.TurnLightsOn(highAngleMarkParameter.LightValueList, _useCamera.Id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        /// <summary>
        /// Dispatcher.Invoke is synchronous, so the publishing thread waits until the UI thread has
        /// set the value.
        /// </summary>
        public void Handle(HighAngleAdjust_AngleAdjustEvent message)
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                AngleAdjust2 = message.AngleAdjust;
            }));
        }

        /// <summary>
        /// Records the turn axis position as the selected channel's angle in the cutting data and
        /// saves it. Missing cutting data is first initialized from WaferInfoParameter.ChannelNum,
        /// and nothing is stored when that parameter is absent. In normal cut mode with CH2
        /// selected, AngleDifference becomes |CH2 - CH1|; for example, CH1 0.3 and CH2 90.1 give
        /// 89.8.
        /// </summary>
        public void Handle(HighAngleAdjust_FinalAngleEvent message)
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                FinalAngle = message.FinalAngle;
                // The angle is read from the axis when the event arrives, not taken from the
                // message.
                var angle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                var channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType);
                var waferInfoParam = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                var channelListItem = _paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;

                // Initialization happens only when WaferInfoParameter exists. Without it the
                // handler stores nothing.
                if (channelData == null)
                {
                    if(waferInfoParam !=null)
                    {
                        // 初始化
                        CuttingDataManager.CuttingData.Initial(waferInfoParam.ChannelNum);
                        // Looks up the channel again after Initial has rebuilt ChannelDataList.
                        channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType);
                        // For the central path, every channel in the recipe list gets an angle.
                        // The first channel takes the current turn-axis position. Each later
                        // channel takes the previous channel's stored angle plus the difference of
                        // their nominal recipe angles. For example, with nominal angles 0 and 90
                        // and a turn position of 0.3, the angles become 0.3 and 90.3. Without a
                        // recipe channel list only the selected channel's own angle is stored.
                        if(WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType == SemiTermDef.EChannelType.CH1 && channelListItem != null)
                        {
                            for(int i = 0; i< channelListItem.WaferChannelList.Count; i++)
                            {
                                if(i == 0)
                                {
                                    var type = channelListItem.WaferChannelList[i].ChannelType;
                                    channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == type);
                                    channelData.ChannelAngle = angle;
                                }
                                else
                                {
                                    double deltaAngle = channelListItem.WaferChannelList[i].Angle- channelListItem.WaferChannelList[i-1].Angle;
                                    var typePre = channelListItem.WaferChannelList[i - 1].ChannelType;
                                    var type = channelListItem.WaferChannelList[i].ChannelType;
                                    var pre = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == typePre);
                                    var current = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == type);
                                    current.ChannelAngle = pre.ChannelAngle + deltaAngle;
                                }
                            }
                        }
                        else
                        {
                            channelData.ChannelAngle = angle;
                        }
                        // The cutting data is saved before AngleDifference is computed, so both
                        // angles used come from the stored list.
                        CuttingDataManager.CuttingData.Write();

                        // waferInfoParam is known to be non-null inside this branch.
                        if (waferInfoParam.IsNormalCut)
                        {
                            if (WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType == SemiTermDef.EChannelType.CH2)
                            {
                                var central = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == SemiTermDef.EChannelType.CH1);
                                var surrounding = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == SemiTermDef.EChannelType.CH2);
                                // The absolute value keeps the difference positive whichever
                                // channel has the larger angle.
                                waferInfoParam.AngleDifference = Math.Abs(surrounding.ChannelAngle - central.ChannelAngle);
                                _paramList.GetRecipeOpenParameter<WaferInfoParameter>().Write();
                            }
                        }
                    }
                }
                else
                {
                    // Same angle assignment as the initialization branch, applied to existing
                    // cutting data.
                    if (WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType == SemiTermDef.EChannelType.CH1 && channelListItem != null)
                    {
                        for (int i = 0; i < channelListItem.WaferChannelList.Count; i++)
                        {
                            if (i == 0)
                            {
                                var type = channelListItem.WaferChannelList[i].ChannelType;
                                channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == type);
                                channelData.ChannelAngle = angle;
                            }
                            else
                            {
                                double deltaAngle = channelListItem.WaferChannelList[i].Angle - channelListItem.WaferChannelList[i - 1].Angle;
                                var typePre = channelListItem.WaferChannelList[i - 1].ChannelType;
                                var type = channelListItem.WaferChannelList[i].ChannelType;
                                var pre = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == typePre);
                                var current = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == type);
                                current.ChannelAngle = pre.ChannelAngle + deltaAngle;
                            }
                        }
                    }
                    else
                    {
                        channelData.ChannelAngle = angle;
                    }
                    CuttingDataManager.CuttingData.Write();

                    // In this branch WaferInfoParameter may be absent, so it is checked for null
                    // before use.
                    if (waferInfoParam != null && waferInfoParam.IsNormalCut)
                    {
                        if (WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType == SemiTermDef.EChannelType.CH2)
                        {
                            var central = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == SemiTermDef.EChannelType.CH1);
                            var surrounding = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == SemiTermDef.EChannelType.CH2);
                            waferInfoParam.AngleDifference = Math.Abs(surrounding.ChannelAngle - central.ChannelAngle);
                            _paramList.GetRecipeOpenParameter<WaferInfoParameter>().Write();
                        }
                    }

                }
            }));
        }

        /// <summary>
        /// Draws the overlay for a recognition result published by the motion task.
        /// </summary>
        public void Handle(PatternResultEvent message)
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                ShowPatternResult(message.Result);
            }));
        }

        /// <summary>
        /// Clears the overlay shapes about one second later, on a background task. Any exception
        /// raised there is ignored.
        /// </summary>
        public void ResultItemsClear()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Thread.Sleep(1000);
                    // Shapes are cleared through the dispatcher because the collection belongs to
                    // the UI.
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

        /// <summary>
        /// Replaces the overlay with the match rectangle, a cross at the center, and a label with
        /// X, Y and score to three decimals, placed 5 px right of and 5 px above the cross. Called
        /// from the UI thread or from worker tasks, so it always goes through Invoke.
        /// </summary>
        public void ShowPatternResult(ImageIdentificationResult result)
        {
            _currentDispatcher.Invoke(new Action(() =>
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
                GlobalDevice.CameraAxisDevices.Shapes.Add(new TextShapeDrawing()
                {
                    X = result.Cross.X + 5,
                    Y = result.Cross.Y - 5,
                    Text = string.Format("X: {0}, Y： {1}， Score：{2}", result.Cross.X.ToString("#0.000"), result.Cross.Y.ToString("#0.000"), result.Score.ToString("#0.000")),
                });
                // Schedules removal of these shapes about one second after they are drawn.
                ResultItemsClear();
            }));
        }

        public void Handle(MotionStatusEvent message)
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                // A starting motion makes IsInStillness false; a stopping one makes it true.
                MotionStatus.IsInStillness = !message.IsStart;
            }));
        }

        /// <summary>
        /// Runs on a worker task. It checks camera and lighting preconditions, recognizes the
        /// template, stores the offset from the base center, and centers the axes on the feature,
        /// repeating this a second time. It then runs InspectRangePoint. Exposure 0 stops the run,
        /// while gain 0 or any light at 0 asks for confirmation with No as the default.
        /// </summary>
        private void DoInspectPointAndMove()
        {
            try
            {
                if (_useCamera == null || _useCamera.Camera == null)
                {
                    MessageBox.Show("使用相机连接异常", "", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (!_useCamera.Camera.IsGrabbing)
                {
                    MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var exposure = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.Exposure;
                var gain = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.Gain;
                if (exposure == 0)
                {
                    MessageBox.Show("相机曝光值为【0】", "", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (gain == 0)
                {
                    var result = MessageBox.Show("相机增益为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No);
                    if (result == MessageBoxResult.No)
                    {
                        return;
                    }
                }

                var lightValueParameters = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.LightValueList;
                foreach (var lightValueParameter in lightValueParameters)
                {
                    if (lightValueParameter.Value == 0)
                    {
                        var result = MessageBox.Show($"光源【{lightValueParameter.Name}】光强为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo,
                            MessageBoxImage.Information, MessageBoxResult.No);
                        if (result == MessageBoxResult.No)
                        {
                            return;
                        }
                    }
                }

                var modelName = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.ModelFileName;

                // The second pass recognizes again after the first move, so the stored point and
                // the final position come from an image taken near the feature.
                var passesLeft = 2;
                while (passesLeft > 0)
                {
                    var point = new System.Windows.Point();
                    var startVal = new System.Windows.Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(),
                        GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                    var cameraData = _useCamera.SnapImage();
                    ImageIdentificationResult result = null;
                    // The current command position is passed as the reference for the match.
                    // result can stay null on failure.
                    if (VisionProcess.Instance.PatternModel(cameraData, _useCamera.Id, modelName, startVal, ref result))
                    {
                        // RulerCenter is the feature center in axis coordinates. This is where the
                        // axes move and what is stored as the reference position.
                        point = result.RulerCenter;
                        LogManagerExtension.LogInfoWrite($"识别并调整-模板识别Q值：{result.Score}", "SemiFramework");
                        ShowPatternResult(result);
                        var angle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                        var pt = HighAngleCalculate.Instance.GetPointFromRulerToBase(_useCamera, angle, point); // 上相机识别的坐标转换为下相机坐标
                        // The offset must stay within one die block in each direction. Example:
                        // pt.X 0.8 with DieBlockWidth 0.5 rejects the point, and nothing is stored
                        // or moved.
                        if (Math.Abs(pt.X) > WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem.DieBlockWidth)
                        {
                            MessageBox.Show("设置点离基准中心的距离大于一个Step,请重新设置");
                            return;
                        }
                        if (Math.Abs(pt.Y) > WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem.DieBlockHeight)
                        {
                            MessageBox.Show("设置点离基准中心的距离大于一个Step,请重新设置");
                            return;
                        }
                    
                        // 识别位置设置到参数表
                        WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.Point_X = pt.X;
                        WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.Point_Y = pt.Y;

                        var channelType = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType;
                        var channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == channelType);
                        // The reference position stores the absolute axis coordinate, not the
                        // base-relative offset.
                        channelData.ReferenceXPosition = point.X;
                        channelData.ReferenceYPosition = point.Y;
                        CuttingDataManager.CuttingData.Write();

                        SafeMotorMotion.SafeAbsoluteMove_X(point.X);
                        SafeMotorMotion.SafeAbsoluteMove_Y(point.Y);
                        GlobalDevice.CameraAxisDevices.AxisX.WaitPosition();
                        GlobalDevice.CameraAxisDevices.AxisY.WaitPosition();
                    }
                    else
                    {
                        if (result == null)
                        {
                            MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
                        }
                        else
                        {
                            // These two error strings are shown as they are. Any other failure
                            // shows the generic message.
                            if(result.ErrString == "未制作模板"|| result.ErrString == "图像宽高设置有误")
                            {
                                MessageBox.Show(result.ErrString, "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
                            }
                            else
                            {
                                MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
                            }
                            
                        }
                        // A failed pass only leaves the loop, so InspectRangePoint still runs.
                        // Only the earlier return paths skip it.
                        break;
                    }
                    passesLeft--;
                }
                // Runs on this worker task from the last position reached.
                InspectRangePoint();
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }

        /// <summary>
        /// Same preconditions as DoInspectPointAndMove, but uses a single snapshot. It only draws
        /// and reports the match center; nothing is moved or stored.
        /// </summary>
        private void DoInspectPointTest()
        {
            try
            {
                if (_useCamera == null || _useCamera.Camera == null)
                {
                    MessageBox.Show("使用相机连接异常", "", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                if (!_useCamera.Camera.IsGrabbing)
                {
                    MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var exposure = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.Exposure;
                var gain = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.Gain;
                if (exposure == 0)
                {
                    MessageBox.Show("相机曝光值为【0】", "", "提示", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (gain == 0)
                {
                    var confirm = MessageBox.Show("相机增益为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No);
                    if (confirm == MessageBoxResult.No)
                    {
                        return;
                    }
                }

                var lightValueParameters = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.LightValueList;
                foreach (var lightValueParameter in lightValueParameters)
                {
                    if (lightValueParameter.Value == 0)
                    {
                        var confirm = MessageBox.Show($"光源【{lightValueParameter.Name}】光强为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo,
                            MessageBoxImage.Information, MessageBoxResult.No);
                        if (confirm == MessageBoxResult.No)
                        {
                            return;
                        }
                    }
                }

                var modelName = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter.ModelFileName;

                var point = new System.Windows.Point();
                var startVal = new System.Windows.Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(),
                    GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                var cameraData = _useCamera.SnapImage();
                ImageIdentificationResult result = null;
                if (VisionProcess.Instance.PatternModel(cameraData, _useCamera.Id, modelName, startVal, ref result))
                {
                    point = result.RulerCenter;
                    LogManagerExtension.LogInfoWrite($"模板识别Q值：{result.Score}", "SemiFramework");
                    // 显示识别结果
                    ShowPatternResult(result);
                    // Shows the ruler-frame center to four decimals.
                    MessageBox.Show(string.Format("中心点坐标:【X:{0}】 【Y:{1}】", point.X.ToString("#0.0000"), point.Y.ToString("#0.0000")));
                }
                else
                {
                    if (result == null)
                    {
                        MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
                    }
                    else
                    {
                        // These two error strings are shown as they are. Any other failure shows
                        // the generic message.
                        if(result.ErrString == "未制作模板" || result.ErrString == "图像宽高设置有误")
                        {
                            MessageBox.Show(result.ErrString, "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
                        }
                        else
                        {
                            MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Stop);
            }
        }
    }
}
