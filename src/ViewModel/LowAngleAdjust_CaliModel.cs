/*
 * Drives the low-magnification angle calibration step: it edits the LowAngleCali section of the
 * open recipe's WaferAlignParameter, takes the die block size from the recipe's CH1 wafer channel,
 * and uses the camera named by the "低倍角度" step. Motion commands convert between wafer coordinates
 * and ruler coordinates through CommonOperation at the turn axis' current commanded angle, then
 * move X, Y and focus. SetCenterOffset stores the current stage point as a wafer-relative offset,
 * and MoveToSettingPos later drives back to it. The inspection commands run on a background task,
 * check the camera, exposure, gain and lights, call LowAngleCalculate.AngleCalculate, and marshal
 * overlays and bound properties back through the dispatcher captured at construction. Save writes
 * the recipe's WaferAlignParameter, and LoadedCommand reloads the settings and re-applies gain,
 * exposure and lights each time the view becomes visible.
 */
using System;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.IO;
using System.Windows.Threading;
using ZallavoFramework.Core.Interfaces;
using ZallavoFramework.Core;
using MwFramework.Controls.UIControl.ViewModel;
using MwFramework.Controls.UIControl;
using MwFramework.ManagerService;
using System.Windows.Controls;

using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Extends;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Zallavo.SemiFramework.WaferCalibration.View;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.Vision;

using ZallaVoGeneralLog.Extension;
using ZallavoControl.Controls;
using SemiTermDef = Zallavo.SemiFramework.DefaultConfig.SemiTermDef;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    /// <summary>
    /// Every public property setter below raises change notification under its own name, even when
    /// the new value equals the old one.
    /// </summary>
    public class LowAngleAdjust_CaliModel : BaseViewModel
    {
        /// <summary>
        /// Angle returned by the last successful AngleCalculate call in InspectAndAdjust; it is
        /// only displayed here and is never fed back into any calculation.
        /// </summary>
        private double _angleAdjust = 0;
        /// <summary>
        /// Commanded turn axis position, read just after that AngleCalculate call returns, so it
        /// reflects whatever turn position the call leaves behind.
        /// </summary>
        private double _finalAngle = 0;
        /// <summary>
        /// Replaced wholesale in the constructor and in LoadedCommand; it holds the centre offsets,
        /// exposure, gain, light list and template file name that every command reads or writes.
        /// </summary>
        private LowAngleCalibrationParameter _lowAngleCalibrationSetting = null;
        /// <summary>
        /// Channel whose DieBlockWidth and DieBlockHeight bound the offset accepted by
        /// SetCenterOffset.
        /// </summary>
        private WaferChannelItem waferChannelItem = null;
        #region 属性
        //相机
        MwCameraExtend _useCamera = null;
        #region 显示属性
        public double AngleAdjust
        {
            get { return _angleAdjust; }
            set
            {
                _angleAdjust = value;
                RaisePropertyChanged("AngleAdjust");
            }
        }
        public double FinalAngle
        {
            get { return _finalAngle; }
            set
            {
                _finalAngle = value;
                RaisePropertyChanged("FinalAngle");
            }
        }
        public LowAngleCalibrationParameter LowAngleCalibrationSetting
        {
            get { return _lowAngleCalibrationSetting; }
            set
            {
                _lowAngleCalibrationSetting = value;
                RaisePropertyChanged("LowAngleCalibrationSetting");
            }
        }

        /// <summary>
        /// Resolved through IoC with an "as" cast, so a manager that is not an IParamList leaves
        /// this null and the constructor's first call on it throws, because the constructor has no
        /// try block.
        /// </summary>
        private IParamList _paramList;
        /// <summary>
        /// Starts true so the button is enabled; InspectAndAdjust clears it and its finally block
        /// restores it.
        /// </summary>
        private bool _inspectAndAdjustCommandEnable = true;
        #endregion
        #region 相机属性
        /// <summary>
        /// Dispatcher.CurrentDispatcher of the constructing thread; the view model must be built on
        /// the UI thread for the Invoke calls from background tasks to reach the thread that owns
        /// Shapes and the bound properties.
        /// </summary>
        Dispatcher _currentDispatcher;
        /// <summary>
        /// Set directly through the field in the constructor, so no change notification fires for
        /// that first value.
        /// </summary>
        private CameraPorpertyExtend _currentCam;
        public CameraPorpertyExtend CurrentCam
        {
            get { return _currentCam; }
            set
            {
                _currentCam = value;
                RaisePropertyChanged("CurrentCam");
            }
        }
        #endregion

        /// <summary>
        /// Bound to the enabled state of the inspect-and-adjust button, which stays disabled while
        /// the background task runs, including every early return, because the restore sits in a
        /// finally block.
        /// </summary>
        public bool InspectAndAdjustCommandEnable
        {
            get { return _inspectAndAdjustCommandEnable; }
            set
            {
                _inspectAndAdjustCommandEnable = value;
                RaisePropertyChanged("InspectAndAdjustCommandEnable");
            }
        }
        #endregion 属性

        /// <summary>
        /// Save calls RaiseValueAccept on this helper only after the recipe parameter has been
        /// written.
        /// </summary>
        private ZallavoControl.Tools.ParameterHelper _parameterHelper = new ZallavoControl.Tools.ParameterHelper();
        public ZallavoControl.Tools.ParameterHelper ParameterHelper
        {
            get { return _parameterHelper; }
            set
            {
                _parameterHelper = value;
                RaisePropertyChanged("ParameterHelper");
            }
        }
        #region Command
        #region 界面Button设置
        /// <summary>
        /// Each command is assigned once in the constructor as a DelegateCommand that wraps the
        /// private handler of the same purpose.
        /// </summary>
        public ICommand MoveToWaferCenterLowCommand { get; set; }
        public ICommand SetCenterOffsetCommand { get; set; }

        public ICommand GetCurrentVisionParaCommand { get; set; }
        public ICommand MakeModelCommand { get; set; }
        public ICommand InspectTestDieLowCommand { get; set; }
        public ICommand InspectAndAdjustCommand { get; set; }
        public ICommand SaveCommand { get; set; }


        public ICommand MoveToSettingPosCommand { get; set; }
        #endregion

        #endregion
        /// <summary>
        /// Captures the dispatcher before anything else so later tasks can marshal back. It needs
        /// Application.Current.MainWindow to exist, because it becomes the owner of the template
        /// editor window.
        /// </summary>
        public LowAngleAdjust_CaliModel()
        {
            this._currentDispatcher = Dispatcher.CurrentDispatcher;
            MoveToWaferCenterLowCommand = new ZallavoFramework.Core.Common.Command.DelegateCommand(MoveToWaferCenterLow);
            SetCenterOffsetCommand = new ZallavoFramework.Core.Common.Command.DelegateCommand(SetCenterOffset);
            GetCurrentVisionParaCommand = new ZallavoFramework.Core.Common.Command.DelegateCommand(GetCurrentVisionPara);
            MakeModelCommand = new ZallavoFramework.Core.Common.Command.DelegateCommand(MakeModel);
            InspectTestDieLowCommand = new ZallavoFramework.Core.Common.Command.DelegateCommand(InspectTestDieLow);
            InspectAndAdjustCommand = new ZallavoFramework.Core.Common.Command.DelegateCommand(InspectAndAdjust);
            SaveCommand = new ZallavoFramework.Core.Common.Command.DelegateCommand(Save);

            MoveToSettingPosCommand = new ZallavoFramework.Core.Common.Command.DelegateCommand(MoveToSettingPos);

            this._paramList = IoC.Get<IParameterManager>() as IParamList;
            // The null-conditional access yields null when the open recipe has no
            // WaferAlignParameter entry, and the same holds for the channel list on the next line.
            WaferAlignParameter wafer = _paramList.GetRecipeOpenParameter<WaferAlignParameter>()?.Parameter;
            WaferChannelListItem waferList = _paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
            // Without a recipe entry, a fresh WaferAlignParameter is built locally and initialised
            // with Initial(2).
            if (wafer == null)
            {
                wafer = new WaferAlignParameter();
                wafer.Initial(2);
            }
            // A recipe entry with an empty high-angle calibration list is also re-initialised in
            // place, so it is the recipe's own object that Initial(2) changes.
            if (wafer.HighAngleCaliList.HighAngleCalibrationList.Count == 0)
            {
                wafer.Initial(2);
            }
            this.LowAngleCalibrationSetting = wafer.LowAngleCali;
            waferChannelItem = new WaferChannelItem();
            if (waferList != null)
            {
                // The last channel of type CH1 wins; with none, waferChannelItem stays a new
                // empty item and its die block sizes are the ones used by SetCenterOffset.
                for (int i = 0; i < waferList.WaferChannelList.Count; i++)
                {
                    if (waferList.WaferChannelList[i].ChannelType == SemiTermDef.EChannelType.CH1)
                    {
                        waferChannelItem = waferList.WaferChannelList[i];
                    }
                }
            }
            // If the step or a hardware device whose camera Id matches the step's CameraName is
            // missing, _useCamera and _currentCam stay null. The inspection commands then report a
            // camera connection problem, while the motion commands throw on _useCamera.Id and show
            // an alarm box.
            StepItem step = StepConfigManager.Instance.GetStepItem("低倍角度");
            if (step != null)
            {
                var hardwareDevice = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == step.CameraName);
                if (hardwareDevice != null)
                {
                    _useCamera = hardwareDevice.Camera;
                    _currentCam = new CameraPorpertyExtend(hardwareDevice.Camera.Camera);
                }
            }

            // One editor window is created and reused for the life of this view model. The Closing
            // handler keeps it alive, and removing the handler before adding it keeps it
            // subscribed exactly once.
            _modelEditWindow = new ModelEditWindow();
            _modelEditWindow.Owner = Application.Current.MainWindow;
            _modelEditWindow.Closing -= ModelEditWindow_Closing;
            _modelEditWindow.Closing += ModelEditWindow_Closing;
        }
        /// <summary>
        /// Selects this step's camera device, turns the stored wafer offset into ruler coordinates
        /// at the current turn angle, then moves X, then Y, then focus. It passes false as the
        /// first flag where MoveToWaferCenterLow passes true.
        /// </summary>
        private void MoveToSettingPos(object obj)
        {
            try
            {
                if (GlobalDevice.CameraAxisDevices != null && _useCamera != null)
                {
                    CuttingDataManager.CameraChangedMove = false;
                    GlobalDevice.CameraAxisDevices.SelectedIndex = GlobalDevice.CameraAxisDevices.HardwareDeviceList.FindIndex(w => w.Camera.Id == _useCamera.Id);
                    GlobalDevice.CameraAxisDevices.Shapes.Clear();
                }
                // The offset is the wafer-relative point stored by SetCenterOffset; with both
                // values at 0 the target is the wafer centre itself.
                Point offset = new Point(_lowAngleCalibrationSetting.LowCenterOffsetX, _lowAngleCalibrationSetting.LowCenterOffsetY);
                // The commanded, not the measured, turn position is used, so the conversion
                // follows the angle last sent to the axis.
                double theta = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                var final = CommonOperation.Instance.GetPointFromWaferToRuler(_useCamera.Id, theta, offset, true);
                SafeMotorMotion.SafeAbsoluteMove_X(final.X, false, false);
                SafeMotorMotion.SafeAbsoluteMove_Y(final.Y, false, false);
                SafeMotorMotion.SafeMoveToCameraFocus(_useCamera.Id, false, false);
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }

        /// <summary>
        /// Cancels the close and hides the window instead, so the single instance created in the
        /// constructor can be shown again by MakeModel.
        /// </summary>
        private void ModelEditWindow_Closing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            this._modelEditWindow.Hide();
        }
        /// <summary>
        /// 到达晶圆圆心
        /// </summary>
        /// <param name="obj"></param>
        private void MoveToWaferCenterLow(object obj)
        {
            try
            {
                if (GlobalDevice.CameraAxisDevices != null && _useCamera != null)
                {
                    CuttingDataManager.CameraChangedMove = false;
                    GlobalDevice.CameraAxisDevices.SelectedIndex = GlobalDevice.CameraAxisDevices.HardwareDeviceList.FindIndex(w => w.Camera.Id == _useCamera.Id);
                    GlobalDevice.CameraAxisDevices.Shapes.Clear();
                }
                // Asks CommonOperation for the wafer centre in ruler coordinates for this camera
                // at the current commanded turn angle, then moves X, Y and focus in that order.
                var final = CommonOperation.Instance.GetWaferCenter_Ruler(_useCamera.Id, GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition(), true);
                SafeMotorMotion.SafeAbsoluteMove_X(final.X, true, false);
                SafeMotorMotion.SafeAbsoluteMove_Y(final.Y, true, false);
                SafeMotorMotion.SafeMoveToCameraFocus(_useCamera.Id, true, false);
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }
        /// <summary>
        /// 设置偏移点
        /// </summary>
        /// <param name="obj"></param>
        private void SetCenterOffset(object obj)
        {
            try
            {
                // Reads the stage's commanded X and Y and converts them back to wafer coordinates
                // with GetPointFromRulerToWafer. This is the inverse of the conversion that
                // MoveToSettingPos applies.
                double theta = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                Point point = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                var axisTurnPos = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                Point finalPos = CommonOperation.Instance.GetPointFromRulerToWafer(_useCamera.Id, axisTurnPos, point, true);
                var offsetX = finalPos.X;
                var offsetY = finalPos.Y;
                // Each axis is checked on its own against one die block. With DieBlockWidth 5 and
                // DieBlockHeight 4, an offset of (3.2, -4.5) is rejected on Y and nothing is
                // stored, while (3.2, -3.9) is accepted.
                if (Math.Abs(offsetX) > waferChannelItem.DieBlockWidth)
                {
                    ZallavoControl.Controls.MessageBox.Show("设置点离圆心的距离大于一个Step,请重新设置", null, null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                    return;
                }
                if (Math.Abs(offsetY) > waferChannelItem.DieBlockHeight)
                {
                    ZallavoControl.Controls.MessageBox.Show("设置点离圆心的距离大于一个Step,请重新设置", null, null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                    return;
                }
                // The values are changed only in memory; they reach the recipe file when Save
                // writes WaferAlignParameter.
                _lowAngleCalibrationSetting.LowCenterOffsetX = offsetX;
                _lowAngleCalibrationSetting.LowCenterOffsetY = offsetY;
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }
        /// <summary>
        /// 获得当前Vision参数
        /// </summary>
        /// <param name="obj"></param>
        private void GetCurrentVisionPara(object obj)
        {
            try
            {
                // If the step is missing, stepItem is null and the NullReferenceException lands in
                // the catch and shows an alarm box.
                var stepItem = StepConfigManager.Instance.GetStepItem("低倍角度");
                string cameraName = stepItem.CameraName;
                HardwareDevice item = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == cameraName);
                ObservableCollection<MwFramework.Controls.UIControl.MwLight> mwLightList = item.Lights;
                //保存光源
                for (int i = 0; i < this._lowAngleCalibrationSetting.LightValueList.Count; i++)
                {
                    this._lowAngleCalibrationSetting.LightValueList[i].Value = mwLightList[i].Intensity;
                }
                this._lowAngleCalibrationSetting.Gain = item.Gain;
                this._lowAngleCalibrationSetting.Exposure = item.Exposure;

            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }
        private ModelEditWindow _modelEditWindow;
        /// <summary>
        /// 制作模板
        /// </summary>
        /// <param name="obj"></param>
        private void MakeModel(object obj)
        {
            try
            {
                // Only a window that is currently active and minimised is restored to normal size
                // before it is shown.
                if (this._modelEditWindow.IsActive)
                {
                    if (this._modelEditWindow.WindowState == WindowState.Minimized)
                    {
                        this._modelEditWindow.WindowState = WindowState.Normal;
                    }
                }

                string modelName = _lowAngleCalibrationSetting.ModelFileName;
                string modelPath = VisionProcess.Instance.CurrentRecipePath + modelName;
                if (!Directory.Exists(modelPath))
                {
                    Directory.CreateDirectory(modelPath);
                }
                if (_modelEditWindow.MatchTemplateViewModel.Service.Cameras != null && _modelEditWindow.MatchTemplateViewModel.Service.Cameras.Count > 0)
                {
                    // FindIndex gives -1 when no camera in the template service matches
                    // _useCamera; a null _useCamera throws here and is reported by the catch.
                    _modelEditWindow.MatchTemplateViewModel.Service.SelectCameraIndex = _modelEditWindow.MatchTemplateViewModel.Service.Cameras.FindIndex(w => w.Camera.Id == _useCamera.Id);
                }
                _modelEditWindow.ModelViewItem.TemplatePath = modelPath;
                _modelEditWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }
        /// <summary>
        /// Waits about 600 ms on a background task, then clears the overlay on the UI thread, so
        /// results drawn by ShowPatternResult stay visible briefly. Any failure in the task is
        /// silently dropped.
        /// </summary>
        public void ResultItemsClear()
        {
            Task.Factory.StartNew(() =>
            {
                try
                {
                    Thread.Sleep(600);
                    _currentDispatcher.Invoke(new Action(() => { GlobalDevice.CameraAxisDevices.Shapes.Clear(); }));
                }
                catch (Exception)
                {
                }
            });
        }
        /// <summary>
        /// 低倍角度检测校正
        /// </summary>
        /// <param name="obj"></param>
        private void InspectTestDieLow(object obj)
        {
            try
            {
                // The checks and the calculation run on a thread-pool task; this outer try only
                // catches failures in starting the task.
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        // The checks run in a fixed order: camera present, camera grabbing,
                        // exposure not zero (a hard stop), gain zero (ask, with No as the
                        // default), then each light at zero (one question per light, and any No
                        // aborts).
                        if (_useCamera == null || _useCamera.Camera == null)
                        {
                            ZallavoControl.Controls.MessageBox.Show("使用相机连接异常", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                            return;
                        }
                        if (!_useCamera.Camera.IsGrabbing)
                        {
                            ZallavoControl.Controls.MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                            return;
                        }
                        double exposureValue = this.LowAngleCalibrationSetting.Exposure;
                        double gainValue = this.LowAngleCalibrationSetting.Gain;
                        if (exposureValue == 0)
                        {
                            ZallavoControl.Controls.MessageBox.Show("相机曝光值为【0】", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                            return;
                        }
                        if (gainValue == 0)
                        {
                            MessageBoxResult result = ZallavoControl.Controls.MessageBox.Show("相机增益为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                            if (result == MessageBoxResult.No)
                            {
                                return;
                            }
                        }
                        LightValueListParameter listParam = this.LowAngleCalibrationSetting.LightValueList;
                        foreach (LightValueParameter item in listParam)
                        {
                            if (item.Value == 0)
                            {
                                MessageBoxResult resultLight = ZallavoControl.Controls.MessageBox.Show("光源【" + item.Name + "】光强为【0】是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                                if (resultLight == MessageBoxResult.No)
                                {
                                    return;
                                }
                            }
                        }
                        double angle;
                        ImageIdentificationResult rst;
                        // The result is drawn only when AngleCalculate reports success; a false
                        // return ends the task without any message.
                        if (LowAngleCalculate.Instance.AngleCalculate(_useCamera, this.LowAngleCalibrationSetting, false, out angle, out rst))
                        {
                            ShowPatternResult(rst);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                        ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
                    }
                });
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }
        /// <summary>
        /// Invoke is synchronous, so the calling task waits until the UI thread has replaced the
        /// overlay with a match rectangle, a cross point and a label.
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
                    Y1 = result.Rectangle.EndPoint.Y
                });
                GlobalDevice.CameraAxisDevices.Shapes.Add(new ShapeDrawing()
                {
                    X = result.Cross.X,
                    Y = result.Cross.Y
                });
                // The label sits 5 units right of the cross and 5 units lower in Y. Each number
                // gets three decimals, so a cross at (123.4567, 89.1) with score 0.98765 reads "X:
                // 123.457, Y： 89.100， Score：0.988".
                GlobalDevice.CameraAxisDevices.Shapes.Add(new TextShapeDrawing()
                {
                    X = result.Cross.X + 5,
                    Y = result.Cross.Y - 5,
                    Text = string.Format("X: {0}, Y： {1}， Score：{2}",
                                            result.Cross.X.ToString("#0.000"), result.Cross.Y.ToString("#0.000"), result.Score.ToString("#0.000"))
                });
                // Starts the delayed clear from inside the UI callback; it does not block, because
                // the wait runs on its own task and only the final clear comes back through the
                // dispatcher.
                ResultItemsClear();
            }));
        }

        /// <summary>
        /// Same order of checks as InspectTestDieLow, but it calls AngleCalculate with true and, on
        /// success, publishes the returned angle and the turn axis position afterwards.
        /// </summary>
        private void InspectAndAdjust(object obj)
        {

            // Cleared on the calling thread before the task starts, so a second click cannot start
            // an overlapping run.
            InspectAndAdjustCommandEnable = false;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    if (_useCamera == null || _useCamera.Camera == null)
                    {
                        ZallavoControl.Controls.MessageBox.Show("使用相机连接异常", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                        return;
                    }
                    if (!_useCamera.Camera.IsGrabbing)
                    {
                        ZallavoControl.Controls.MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                        return;
                    }
                    double exposureValue = this.LowAngleCalibrationSetting.Exposure;
                    double gainValue = this.LowAngleCalibrationSetting.Gain;
                    if (exposureValue == 0)
                    {
                        ZallavoControl.Controls.MessageBox.Show("相机曝光值为【0】", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                        return;
                    }
                    if (gainValue == 0)
                    {
                        MessageBoxResult result = ZallavoControl.Controls.MessageBox.Show("相机增益为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                        if (result == MessageBoxResult.No)
                        {
                            return;
                        }
                    }
                    LightValueListParameter listParam = this.LowAngleCalibrationSetting.LightValueList;
                    foreach (LightValueParameter item in listParam)
                    {
                        if (item.Value == 0)
                        {
                            MessageBoxResult resultLight = ZallavoControl.Controls.MessageBox.Show("光源【" + item.Name + "】光强为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                            if (resultLight == MessageBoxResult.No)
                            {
                                return;
                            }
                        }
                    }
                    int time = 3;//粗调三次
                    double angle = 360;
                    //粗定位
                    ImageIdentificationResult rst;
                    // The initial 360 is always replaced, since the out parameter must be assigned
                    // by AngleCalculate before it returns.
                    if (LowAngleCalculate.Instance.AngleCalculate(_useCamera, this.LowAngleCalibrationSetting, true, out angle, out rst))
                    {
                        ShowPatternResult(rst);
                        // The bound properties are set through the dispatcher because this code
                        // runs on the background task.
                        _currentDispatcher.Invoke(new Action(() =>
                        {
                            AngleAdjust = angle;
                            if (GlobalDevice.CameraAxisDevices != null && GlobalDevice.CameraAxisDevices.AxisTurn != null)
                            {
                                // FinalAngle is updated only when the device collection and its
                                // turn axis both exist; otherwise it keeps its previous value
                                // while AngleAdjust still changes.
                                FinalAngle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                            }
                        }));

                    }
                    time--;
                    if (time == 0)
                    {
                        ZallavoControl.Controls.MessageBox.Show("粗调三次没达到误差范围,请重新调整", null, null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                    }
                }
                catch (Exception ex)
                {
                    LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                    ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
                }
                finally
                {
                    SetInspectAndAdjustEnable();
                }
            });
        }
        /// <summary>
        /// Called from the task's finally block, so it marshals to the UI thread before touching
        /// the bound property.
        /// </summary>
        private void SetInspectAndAdjustEnable()
        {
            _currentDispatcher.Invoke(new Action(() =>
            {
                InspectAndAdjustCommandEnable = true;
            }));
        }

        private void Save(object obj)
        {
            try
            {
                // Writes nothing unless the operator answers OK; Cancel is the default result.
                if (ZallavoControl.Controls.MessageBox.Show("是否保存", null, "确认保存", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK) return;
                // Writes the recipe's WaferAlignParameter, from which LowAngleCalibrationSetting
                // was taken. If the recipe has no such entry, the call throws and the catch shows
                // an alarm box.
                _paramList.GetRecipeOpenParameter<WaferAlignParameter>().Write();
                ParameterHelper.RaiseValueAccept();
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }
        /// <summary>
        /// Handles the view's Loaded event and does work only when the control is visible. A sender
        /// that is not a UserControl throws on the cast and ends in the catch.
        /// </summary>
        public void LoadedCommand(object sender, RoutedEventArgs e)
        {
            try
            {
                UserControl uc = (UserControl)sender;
                if (uc != null)
                {
                    if (uc.IsVisible)
                    {
                        WaferAlignParameter wafer = _paramList.GetRecipeOpenParameter<WaferAlignParameter>()?.Parameter;
                        WaferChannelListItem waferList = _paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                        // Settings are replaced only when the recipe has a WaferAlignParameter;
                        // otherwise the previously loaded object stays in use.
                        if (wafer != null)
                        {
                            this.LowAngleCalibrationSetting = wafer.LowAngleCali;
                        }
                        if (waferList != null)
                        {
                            // The CH1 channel is re-selected only when a channel list exists, and
                            // a list without CH1 resets it to an empty item.
                            waferChannelItem = new WaferChannelItem();
                            if (waferList != null)
                            {
                                for (int i = 0; i < waferList.WaferChannelList.Count; i++)
                                {
                                    if (waferList.WaferChannelList[i].ChannelType == SemiTermDef.EChannelType.CH1)
                                    {
                                        waferChannelItem = waferList.WaferChannelList[i];
                                    }
                                }
                            }
                        }
                        // Without a camera device nothing is applied to the hardware, but the
                        // parameters above have still been reloaded.
                        if (GlobalDevice.CameraAxisDevices != null && _useCamera != null)
                        {
                            CuttingDataManager.CameraChangedMove = false;
                            GlobalDevice.CameraAxisDevices.SelectedIndex = GlobalDevice.CameraAxisDevices.HardwareDeviceList.FindIndex(w => w.Camera.Id == _useCamera.Id);
                            GlobalDevice.CameraAxisDevices.Shapes.Clear();

                            // Gain and exposure are written to SelectedHardwareDevice after
                            // SelectedIndex has been pointed at this step's camera, and the stored
                            // light values are switched on for that camera.
                            GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Gain = _lowAngleCalibrationSetting.Gain;
                            GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Exposure = _lowAngleCalibrationSetting.Exposure;
                            CommonOperation.Instance.TurnLightsOn(_lowAngleCalibrationSetting.LightValueList, _useCamera.Id);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }
    }
}
