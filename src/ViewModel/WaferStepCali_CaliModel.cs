/*
 * Drives two manual stage-calibration workflows for the camera named by a step item from
 * StepConfigManager, and both read commanded axis positions while continuous acquisition is
 * running. In the die-size flow, SetLineCenter1 and SetLineCenter2 record two X/Y points,
 * CalculateStep turns their ruler distances into StepCH1 and StepCH2, and SaveDieSize writes those
 * to the open recipe's WaferInfoParameter. In the step flow, SetFirstLineCenter records a Y start,
 * MoveStepInterval jumps a whole number of blocks and keeps that count in _stepNum, CaliStep
 * divides the measured Y travel by it to get the channel's DieBlockHeight, and Save publishes and
 * writes that value. Boolean flags chain the steps by turning enable properties on and off, and
 * LoadedCommand resets them. Every command logs and shows its exceptions instead of throwing.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using ZallavoFramework.Core.Common.Command;
using ZallavoFramework.Core.Interfaces;
using ZallaVoGeneralLog.Extension;
using Zallavo.SemiFramework.WaferCalibration.Interfaces;
using Zallavo.SemiFramework.DefaultConfig;
using MwFramework.ManagerService;
using MwFramework.Controls.UIControl;
using ZallavoControl.Controls;
using Stylet;
using ZallavoFramework.Core;
using MwFramework.Controls.UIControl.ViewModel;
using System.Windows.Controls;
using MessageBox = ZallavoControl.Controls.MessageBox;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    public class WaferStepCali_CaliModel : BaseViewModel
    {        /// <summary>
             /// 移动中心指令
             /// </summary>
        public ICommand MoveToCenterCommand { get; set; }

        /// <summary>
        /// 设置中心线1指令
        /// </summary>
        public ICommand SetLineCenter1Command { get; set; }

        /// <summary>
        /// 设置中心线2指令
        /// </summary>
        public ICommand SetLineCenter2Command { get; set; }

        /// <summary>
        /// 计算步进
        /// </summary>
        public ICommand CalculateStepCommand { get; set; }

        /// <summary>
        /// 保存
        /// </summary>
        public ICommand SaveCommand { get; set; }

        /// <summary>
        /// 保存列尺寸
        /// </summary>
        public ICommand SaveDieSizeCommand { get; set; }
                
        /// <summary>
        /// 设置首根线中心线
        /// </summary>
        public ICommand SetFirstLineCenterCommand { get; set; }
        /// <summary>
        /// 跳跃指定步宽
        /// </summary>
        public ICommand MoveStepIntervalCommand { get; set; }

        /// <summary>
        /// 标定步宽
        /// </summary>
        public ICommand CaliStepCommand { get; set; }

        /// <summary>
        /// 中心线坐标1
        /// </summary>
        public double LineCenterPosition_X1 { get { return _lineCenterPosition_X1; } set { _lineCenterPosition_X1 = value; RaisePropertyChanged("LineCenterPosition_X1"); } }

        /// <summary>
        /// 中心线坐标2
        /// </summary>
        public double LineCenterPosition_X2 { get { return _lineCenterPosition_X2; } set { _lineCenterPosition_X2 = value; RaisePropertyChanged("LineCenterPosition_X2"); } }

        /// <summary>
        /// 中心线坐标1
        /// </summary>
        public double LineCenterPosition_Y1 { get { return _lineCenterPosition_Y1; } set { _lineCenterPosition_Y1 = value; RaisePropertyChanged("LineCenterPosition_Y1"); } }

        /// <summary>
        /// 中心线坐标2
        /// </summary>
        public double LineCenterPosition_Y2 { get { return _lineCenterPosition_Y2; } set { _lineCenterPosition_Y2 = value; RaisePropertyChanged("LineCenterPosition_Y2"); } }

        /// <summary>
        /// 芯片起始线中心线位置
        /// </summary>
        public double FirstLineCenterPosition_Y { get { return _firstLineCenterPosition_Y; } set { _firstLineCenterPosition_Y = value; RaisePropertyChanged("FirstLineCenterPosition_Y"); } }
        
        /// <summary>
        /// 采样芯片区间
        /// </summary>
        public int StepInterval { get => _stepInterval; set { _stepInterval = value; RaisePropertyChanged("StepInterval"); } }

        /// <summary>
        /// CH1通道步长
        /// </summary>
        public double StepCH1 { get => _stepCH1; set { _stepCH1 = value; RaisePropertyChanged("StepCH1"); } }

        /// <summary>
        /// CH2通道步长
        /// </summary>
        public double StepCH2 { get => _stepCH2; set { _stepCH2 = value; RaisePropertyChanged("StepCH2"); } }

        /// <summary>
        /// 参数
        /// </summary>
        public WaferChannelCalibrationParameter WaferChannelCalibrationParameter { get => _waferChannelCalibrationParameter; set { _waferChannelCalibrationParameter = value; RaisePropertyChanged("WaferChannelCalibrationParameter"); } }

        /// <summary>
        /// 计算步宽按钮是否使能
        /// </summary>
        public bool CalculateStepEnable { get => _calculateStepEnable; set { _calculateStepEnable = value; RaisePropertyChanged("CalculateStepEnable"); } }

        /// <summary>
        /// 保存步宽按钮是否使能
        /// </summary>
        public bool SaveDataEnable { get => _saveDataEnable; set { _saveDataEnable = value; RaisePropertyChanged("SaveDataEnable"); } }

        /// <summary>
        /// 设置中心按钮是否使能
        /// </summary>
        public bool SetLineCenterEnable { get => _setLineCenterEnable; set { _setLineCenterEnable = value; RaisePropertyChanged("SetLineCenterEnable"); }  }

        /// <summary>
        /// 按间隔移动按钮是否使能
        /// </summary>
        public bool MoveIntervalEnable { get => _moveIntervalEnable; set { _moveIntervalEnable = value; RaisePropertyChanged("MoveIntervalEnable"); } }

        /// <summary>
        /// 已经设置了中心
        /// </summary>
        public bool AlreadySetLineCenter { get => _alreadySetLineCenter; set {
                // CalculateStepEnable is recomputed as the AND of this flag and
                // AlreadyMoveInterval before this flag's own notification is raised. It becomes
                // true only after SetFirstLineCenter and MoveStepInterval have both succeeded, and
                // clearing either flag turns it false.
                _alreadySetLineCenter = value;
                CalculateStepEnable = AlreadyMoveInterval & AlreadySetLineCenter;
                RaisePropertyChanged("AlreadySetLineCenter"); 
            } }

        /// <summary>
        /// 已经跳跃间隔
        /// </summary>
        public bool AlreadyMoveInterval { get => _alreadyMoveInterval; set { _alreadyMoveInterval = value; CalculateStepEnable = AlreadyMoveInterval & AlreadySetLineCenter; } }

        /// <summary>
        /// 计算列尺寸按钮是否使能
        /// </summary>
        public bool CalDieSizeEnable { get => _calDieSizeEnable; set { _calDieSizeEnable = value; RaisePropertyChanged("CalDieSizeEnable"); }  }

        /// <summary>
        /// 保存列尺寸按钮是否使能
        /// </summary>
        public bool SaveDieSizeEnable { get => _saveDieSizeEnable; set { _saveDieSizeEnable = value; RaisePropertyChanged("SaveDieSizeEnable"); }  }
        /// <summary>
        /// 已经设置列尺寸1中心位置
        /// </summary>
        public bool AlreadySetLine1CenterPos { get => _alreadySetLine1CenterPos; set { _alreadySetLine1CenterPos = value; CalDieSizeEnable = AlreadySetLine1CenterPos & AlreadySetLine2CenterPos; } }

        /// <summary>
        /// 已经设置列尺寸2中心位置
        /// </summary>
        public bool AlreadySetLine2CenterPos { get => _alreadySetLine2CenterPos; set { _alreadySetLine2CenterPos = value; CalDieSizeEnable = AlreadySetLine1CenterPos & AlreadySetLine2CenterPos; } }
        #region 成员变量
        /// <summary>
        /// These are the commanded X/Y positions captured by SetLineCenter1 and SetLineCenter2.
        /// CalculateStep reads them as the two points whose X and Y ruler distances become the die
        /// width and height.
        /// </summary>
        double _lineCenterPosition_X1;
        double _lineCenterPosition_X2;
        double _lineCenterPosition_Y1;
        double _lineCenterPosition_Y2;
        /// <summary>
        /// Captured by SetFirstLineCenter; CaliStep uses it as the start of the measured Y travel.
        /// </summary>
        double _firstLineCenterPosition_Y;
        /// <summary>
        /// Holds the block height last computed by CaliStep, which is also copied into the selected
        /// channel's DieBlockHeight.
        /// </summary>
        double _step;
        double _dieBlockWidth;
        double _dieBlockHeight;
        bool _calculateStepEnable;
        WaferChannelCalibrationParameter _waferChannelCalibrationParameter;
        IEventAggregator _eventAggregator;
        /// <summary>
        /// Resolved with an as cast, so it is null if the parameter manager does not implement
        /// IParamList. Every recipe access would then throw inside the commands' try blocks.
        /// </summary>
        IParamList _paramList;
        ISwitchViewMonitor _switchViewMonitor;

        /// <summary>
        /// Set by MoveStepInterval and used as the divisor in CaliStep. Starting at 1 keeps that
        /// division defined if CaliStep runs before any jump.
        /// </summary>
        int _stepNum = 1;

        /// <summary>
        /// 计算得到的通道1每步步长
        /// </summary>
        double _stepCH1 = 4.025;

        /// <summary>
        /// 计算得到的通道2每步步长
        /// </summary>
        double _stepCH2 = 3.98;

        /// <summary>
        /// Starting interval for MoveStepInterval. Because it is divided by 100 there, 10 gives a
        /// jump of one tenth of the wafer diameter.
        /// </summary>
        int _stepInterval = 10;

        /// <summary>
        /// 已经设置了中心
        /// </summary>
        bool _alreadySetLineCenter = false;

        /// <summary>
        /// 已经跳跃间隔
        /// </summary>
        bool _alreadyMoveInterval = false;

        /// <summary>
        /// Of these enable states only SetLineCenterEnable starts true. MoveIntervalEnable is
        /// turned on by SetFirstLineCenter, SaveDataEnable by CaliStep, SaveDieSizeEnable by
        /// CalculateStep, and CalDieSizeEnable by recording both line centers.
        /// </summary>
        bool _saveDataEnable = false;
        bool _moveIntervalEnable = false;
        bool _setLineCenterEnable = true;
        bool _calDieSizeEnable = false;
        bool _saveDieSizeEnable = false;
        /// <summary>
        /// These two flags belong to the die-size flow. Each setter recomputes CalDieSizeEnable as
        /// the AND of both, so the calculation unlocks only after both line centers are recorded,
        /// in either order.
        /// </summary>
        bool _alreadySetLine1CenterPos = false;
        bool _alreadySetLine2CenterPos = false;
        #endregion
        #region 
        // 视觉
        MwCameraExtend _useCamera = null;
        #endregion
        /// <summary>
        /// Wires each command to its handler, resolves the parameter list and event aggregator from
        /// IoC, and binds WaferChannelCalibrationParameter to the shared instance. It then looks up
        /// the calibration camera.
        /// </summary>
        public WaferStepCali_CaliModel()
        {
            MoveToCenterCommand = new DelegateCommand(MoveToCenter);
            SetLineCenter1Command = new DelegateCommand(SetLineCenter1);
            SetLineCenter2Command = new DelegateCommand(SetLineCenter2);
            CalculateStepCommand = new DelegateCommand(CalculateStep);
            SaveCommand = new DelegateCommand(Save);
            SaveDieSizeCommand = new DelegateCommand(SaveDieSize);
            MoveStepIntervalCommand = new DelegateCommand(MoveStepInterval);
            CaliStepCommand = new DelegateCommand(CaliStep);
            SetFirstLineCenterCommand = new DelegateCommand(SetFirstLineCenter);
            _paramList = IoC.Get<IParameterManager>() as IParamList;
            _eventAggregator = IoC.Get<IEventAggregator>();
            WaferChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance;

            //获取cuttingConfig指定item的相机名
            StepItem stepItem = StepConfigManager.Instance.GetStepItem("步进初步标定");
            // The camera is matched by the id stored as CameraName in the step item. If the step
            // item or a matching device is missing, _useCamera stays null, so CheckCameraStatus
            // reports false and the methods that read _useCamera.Id end in their catch handler.
            if (null != stepItem)
            {
                var hardwareDevice = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find((w) => w.Camera.Id == stepItem.CameraName);
                if (hardwareDevice != null)
                {
                    _useCamera = hardwareDevice.Camera;
                }
            }
        }


        /// <summary>
        /// 移到中心命令
        /// </summary>
        /// <param name="obj"></param>
        private void MoveToCenter(object obj)
        {
            try
            {
                // The wafer center is computed from the camera id and the commanded angle of the
                // turn axis. X is moved before Y, and the focus move comes last.
                Point waferCenter = CommonOperation.Instance.GetWaferCenter_Ruler(_useCamera.Id, GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition(), true);

                SafeMotorMotion.SafeAbsoluteMove_X(waferCenter.X, true);
                SafeMotorMotion.SafeAbsoluteMove_Y(waferCenter.Y, true);
                SafeMotorMotion.SafeMoveToCameraFocus(_useCamera.Id, true);
            }
            catch (Exception ex)
            {
                // A failure in any step, including a null camera, is logged in full and shown as
                // an alarm box. Moves already made are not undone.
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void SetLineCenter1(object obj)
        {
            try
            {
                // Both guards return before any position is read. A click with the wrong camera
                // selected, or with acquisition stopped, leaves the earlier point and its flag
                // unchanged.
                if (GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera != _useCamera)
                {
                    MessageBox.Show("请先选中精相机", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                if (CheckCameraStatus() == false)
                {
                    MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                LineCenterPosition_X1 = GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition();
                LineCenterPosition_Y1 = GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition();
                //记录当前视角下精相机中心线1坐标位置
                AlreadySetLine1CenterPos = true;
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void SetLineCenter2(object obj)
        {
            try
            {
                // Uses the same guards and capture as SetLineCenter1, for the second point.
                // Setting its flag completes the pair that unlocks CalDieSizeEnable.
                if (GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera != _useCamera)
                {
                    MessageBox.Show("请先选中精相机", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                if (CheckCameraStatus() == false)
                {
                    MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                LineCenterPosition_X2 = GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition();
                LineCenterPosition_Y2 = GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition();
                //记录当前视角下精相机中心线2坐标位置
                AlreadySetLine2CenterPos = true;

            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void CalculateStep(object obj)
        {
            try
            {
                double lastXPos = GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition();
                Point point1 = new Point(LineCenterPosition_X1, LineCenterPosition_Y1);
                Point point2 = new Point(LineCenterPosition_X2, LineCenterPosition_Y2);

                // Width and height come from the two recorded points' ruler distances along X and
                // Y. For example, if the X distance comes out as 4.0 and the Y distance as 3.9,
                // StepCH2 becomes 4.0 and StepCH1 becomes 3.9.
                _dieBlockWidth = Algorithm.Instance.GetTwoPointXDistance_Ruler(point1, point2);
                double dieWidth = Algorithm.Instance.GetTwoPointXDistance_Ruler(point1, point2);
                double dieHeight = Algorithm.Instance.GetTwoPointYDistance_Ruler(point1, point2);
                // Any result at or below 0.01, including a negative one, returns here with nothing
                // changed, so both points and their flags are kept for another try.
                if (dieWidth <= 0.01)
                {
                    MessageBox.Show("示教芯片宽度小于0.01mm，请重新示教", "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                if (dieHeight <= 0.01)
                {
                    MessageBox.Show("示教芯片高度小于0.01mm，请重新示教", "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                // These values are only displayed until SaveDieSize copies them into the recipe.
                StepCH1 = dieHeight; //每步步长更改为两条中心线间距
                StepCH2 = dieWidth;

                CalDieSizeEnable = false;
                SaveDieSizeEnable = true;

                // Clearing both flags also recomputes CalDieSizeEnable to false, so both line
                // centers must be recorded again before the next calculation.
                AlreadySetLine1CenterPos = false;
                AlreadySetLine2CenterPos = false;
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void Save(object obj)
        {
            try
            {
                // The dialog defaults to Cancel, and only OK publishes and writes. The event
                // carries the selected channel's type and the DieBlockHeight stored by CaliStep.
                // It is published before the recipe is written, so the event has already gone out
                // if Write throws.
                MessageBoxResult result = MessageBox.Show("是否保存", "", "确认保存", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
                if (result == MessageBoxResult.OK)
                {
                    //发布修改存储步宽的信号
                    _eventAggregator.Publish(new WaferStepAdjustEvent(WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.ChannelType, WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem.DieBlockHeight));
                    //禁用保存按钮
                    SaveDataEnable = false;
                    _paramList.GetRecipeOpenParameter<WaferChannelListItem>().Write();
                }
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void SaveDieSize(object obj)
        {
            try
            {
                //不保存，丢掉
                MessageBoxResult result = MessageBox.Show("是否保存当前数据？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                // The dialog defaults to No. If no WaferInfoParameter is open, nothing is written
                // and SaveDieSizeEnable stays true. Otherwise the recipe's WaferInfoParameter is
                // written, then the channel list parameter.
                if (result == MessageBoxResult.Yes)
                {
                    var waferInfoParameter = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                    if (null != waferInfoParameter)
                    {
                        waferInfoParameter.StepCH1 = StepCH1;
                        waferInfoParameter.StepCH2 = StepCH2;
                        _paramList.GetRecipeOpenParameter<WaferInfoParameter>().Write();
                        //更新参数
                        _paramList.GetRecipeOpenParameter<WaferChannelListItem>().Write();

                        SaveDieSizeEnable = false;
                    }
                }
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        public void LoadedCommand(object sender, RoutedEventArgs e)
        {
            try
            {
                // A sender that is not a UserControl throws here and lands in the catch block. A
                // null sender passes the cast and returns, and a load while the control is hidden
                // changes nothing.
                UserControl userControl = (UserControl)sender;
                if (userControl == null)
                {
                    return;
                }
                if (!userControl.IsVisible)
                {
                    return;
                }
                // Recipe values replace the displayed steps, so the field defaults remain only
                // when no WaferInfoParameter is open.
                var waferInfoParameter = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                if (null != waferInfoParameter)
                {
                    StepCH1 = waferInfoParameter.StepCH1;
                    StepCH2 = waferInfoParameter.StepCH2;
                }
                WaferChannelCalibrationParameter = WaferChannelCalibrationParameter.Instance;
                if (GlobalDevice.CameraAxisDevices != null && _useCamera != null)
                {
                    // CameraChangedMove is cleared before SelectedIndex changes. The gain,
                    // exposure and lights for the newly selected device then come from the
                    // selected channel's high-angle calibration parameter.
                    CuttingDataManager.CameraChangedMove = false;
                    GlobalDevice.CameraAxisDevices.SelectedIndex = GlobalDevice.CameraAxisDevices.HardwareDeviceList.FindIndex((w) => w.Camera.Id == _useCamera.Id);
                    //清除所有形状
                    GlobalDevice.CameraAxisDevices.Shapes.Clear();
                    HighAngleCalibrationParameter highAngleCalibrationParameter = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.HighAngleCalibrationParameter;
                    //设置当前相机曝光增益
                    GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Gain = highAngleCalibrationParameter.Gain;
                    GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Exposure = highAngleCalibrationParameter.Exposure;
                    //打开光源
                    LightValueListParameter lightValueList = highAngleCalibrationParameter.LightValueList;
                    CommonOperation.Instance.TurnLightsOn(lightValueList, _useCamera.Id);
                }
                // Every visible load resets both flows to their starting state. Points or a start
                // line captured earlier must be captured again before either calculation unlocks.
                CalDieSizeEnable = false;
                SaveDieSizeEnable = false;
                AlreadySetLine1CenterPos = false;
                AlreadySetLine2CenterPos = false;
                SetLineCenterEnable = true;
                AlreadySetLineCenter = false;
                AlreadyMoveInterval = false;
                MoveIntervalEnable = false;

            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void SetFirstLineCenter(object obj)
        {
            try
            {
                if (GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera != _useCamera)
                {
                    MessageBox.Show("请先选中精相机", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                if (CheckCameraStatus() == false)
                {
                    MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                // Only Y is stored, because CaliStep measures along Y at the current X. Setting
                // AlreadySetLineCenter leaves CalculateStepEnable false until MoveStepInterval
                // sets AlreadyMoveInterval.
                FirstLineCenterPosition_Y = GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition();
                AlreadySetLineCenter = true;
                MoveIntervalEnable = true;
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void MoveStepInterval(object obj)
        {
            try
            {
                if (GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera != _useCamera)
                {
                    MessageBox.Show("请先选中精相机", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                if (CheckCameraStatus() == false)
                {
                    MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                // Zero is rejected. A negative interval passes and yields a negative jump, block
                // count and move, and CaliStep's Math.Abs then keeps the computed step positive.
                if (0 == StepInterval)
                {
                    MessageBox.Show("跳跃间隔请设置非零值", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                double jumpLength = 0.0;
                var waferInfoParameter = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                if (null != waferInfoParameter)
                {
                    // Worked example: a diameter of 200 with StepInterval 10 gives jumpLength =
                    // 200 * 10 / 100 = 20. The integer product is promoted by the double diameter,
                    // so nothing is truncated.
                    jumpLength = waferInfoParameter.Diameter * StepInterval / 100;
                }
                else
                {
                    //先以扩膜方案为直径，硅片或碳化硅方案为后续使用
                    jumpLength = CuttingDataManager.CuttingData.Radius * 2 * StepInterval / 100;
                }
                // Truncated to whole die blocks. With jumpLength 20 and a block height of 3,
                // this gives 6 blocks and an 18 mm move. A block height of 0 makes the division
                // infinite and the int cast gives an undefined value.
                _stepNum = (int)(jumpLength / WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem.DieBlockHeight);
                // A jump shorter than one block truncates to 0 and is raised to 1. The stage then
                // moves at least one block and CaliStep never divides by zero; for example, a jump
                // of 2 with a block height of 3 moves 3.
                if (0 == _stepNum)
                {
                    _stepNum = 1;
                }
                // The move is a whole number of current block heights rather than jumpLength
                // itself. CaliStep can then divide the measured travel by _stepNum to get the real
                // height of one block.
                double move_Y_Distance = WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem.DieBlockHeight * _stepNum;

                SafeMotorMotion.SafeRelativeMove_Y(move_Y_Distance, true);

                // Together with AlreadySetLineCenter this unlocks CalculateStepEnable. The jump
                // button stays off until SetFirstLineCenter runs again.
                AlreadyMoveInterval = true;
                MoveIntervalEnable = false;
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        private void CaliStep(object obj)
        {
            try
            {
                double lastXPos = GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition();
                double lastYPos = GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition();
                // Both points share the current X, so only the Y travel since SetFirstLineCenter
                // is measured. For example, a ruler distance of 18 after a 6-block jump gives a
                // step of 3.
                Point point1 = new Point(lastXPos, FirstLineCenterPosition_Y);
                Point point2 = new Point(lastXPos, lastYPos);

                _step = Math.Abs(Algorithm.Instance.GetTwoPointYDistance_Ruler(point1, point2) / _stepNum);
                // A result at or below 0.01 returns before DieBlockHeight or any flag changes.
                if (_step <= 0.01)
                {
                    MessageBox.Show("示教芯片高度小于0.01mm，请重新示教", "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                // The new height is stored only in memory on the selected channel item, and Save
                // later publishes and writes it. Clearing both flags turns CalculateStepEnable off
                // until the start line and the jump are done again.
                WaferChannelCalibrationParameter.SelectedChannelCalibrationParameter.WaferChannelItem.DieBlockHeight = _step;
                CalculateStepEnable = false;
                SaveDataEnable = true;
                AlreadySetLineCenter = false;
                AlreadyMoveInterval = false;
                SetLineCenterEnable = true;

            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// 检查相机状态
        /// </summary>
        /// <returns>true:已经打开;false:未打开</returns>
        private bool CheckCameraStatus()
        {
            // Reports IsGrabbing only when the extended camera and its inner Camera both exist. A
            // missing camera, or an exception that is logged but not shown, counts as not
            // grabbing, so callers show the start-acquisition prompt.
            try
            {
                if (_useCamera != null)
                {
                    if (_useCamera.Camera != null)
                    {
                        return _useCamera.Camera.IsGrabbing;
                    }
                }
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
            }
            return false;
        }
    }
}
