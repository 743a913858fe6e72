/*
 * Steps an operator through teaching one die of the selected sub-street on a multi-size wafer.
 * First they record a block start point, and can move back to it. Then they record the die's
 * upper-left and lower-right corners, and finally save. Each point is stored as raw commanded X/Y
 * axis positions and converted to real coordinates through the vision algorithm for the teaching
 * camera. The converted values are written as the sub-street's Index_Y and the die's Index_X,
 * Width and Height. The Enable properties, reset by LoadedCommand and advanced by each step, keep
 * the buttons in that order. The three point fields carry data from one step to the next.
 */
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using ZallavoControl.Tools;
using ZallavoFramework.Core.Common.Command;
using MwFramework.Controls.UIControl.ViewModel;
using System;
using System.Windows;
using System.Windows.Input;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    public class MutiSizeCalibrationViewModel : BaseViewModel
    {
        #region 字段

        /// <summary>
        /// Starts as a new item so bindings have an object before LoadedCommand replaces it with
        /// the item of the selected channel calibration parameter. The setter notifies only when
        /// the reference actually changes.
        /// </summary>
        private WaferChannelItem _selectedWaferChannelItem = new WaferChannelItem();
        /// <summary>
        /// 标定显示参数(子切割道，芯片信息)
        /// </summary>
        public WaferChannelItem SelectedWaferChannelItem
        {
            get { return _selectedWaferChannelItem; }
            set
            {
                if (_selectedWaferChannelItem != value)
                {
                    _selectedWaferChannelItem = value;
                    this.RaisePropertyChanged("SelectedWaferChannelItem");
                }
            }
        }

        /// <summary>
        /// BtnSave calls RaiseValueAccept on this helper once the recipe parameter has been
        /// written.
        /// </summary>
        private ParameterHelper _parameterHelper = new ParameterHelper();
        public ParameterHelper ParameterHelper
        {
            get { return _parameterHelper; }
            set
            {
                _parameterHelper = value;
                this.RaisePropertyChanged("ParameterHelper");
            }
        }

        private bool _setBlockStartPointEnable;
        /// <summary>
        /// 设置起始点按钮使能
        /// </summary>
        public bool SetBlockStartPointEnable
        {
            get { return _setBlockStartPointEnable; }
            set
            {
                _setBlockStartPointEnable = value;
                this.RaisePropertyChanged("SetBlockStartPointEnable");
            }
        }

        private bool _moveToBlockStartPointEnable;
        /// <summary>
        /// 移动到起始点按钮使能
        /// </summary>
        public bool MoveToBlockStartPointEnable
        {
            get { return _moveToBlockStartPointEnable; }
            set
            {
                _moveToBlockStartPointEnable = value;
                this.RaisePropertyChanged("MoveToBlockStartPointEnable");
            }
        }

        private bool _setDieLeftUpPointEnable;
        /// <summary>
        /// 设置芯片左上点按钮使能
        /// </summary>
        public bool SetDieLeftUpPointEnable
        {
            get { return _setDieLeftUpPointEnable; }
            set
            {
                _setDieLeftUpPointEnable = value;
                this.RaisePropertyChanged("SetDieLeftUpPointEnable");
            }
        }

        /// <summary>
        /// Only SetDieLeftUpPoint turns this on. Setting or moving to the start point turns it off
        /// again, so a right-down corner always follows a left-up corner taken after the latest
        /// start-point action.
        /// </summary>
        private bool _setDieRightDownPointEnable;
        /// <summary>
        /// 设置芯片右下点按钮使能
        /// </summary>
        public bool SetDieRightDownPointEnable
        {
            get { return _setDieRightDownPointEnable; }
            set
            {
                _setDieRightDownPointEnable = value;
                this.RaisePropertyChanged("SetDieRightDownPointEnable");
            }
        }

        /// <summary>
        /// Only SetDieRightDownPoint sets this true, and every other step and LoadedCommand set it
        /// false. Recording a new start or left-up point therefore requires retaking the right-down
        /// corner before saving is allowed again.
        /// </summary>
        private bool _btnSaveEnable;
        /// <summary>
        /// 保存使能
        /// </summary>
        public bool BtnSaveEnable
        {
            get { return _btnSaveEnable; }
            set
            {
                _btnSaveEnable = value;
                this.RaisePropertyChanged("BtnSaveEnable");
            }
        }

        /// <summary>
        /// The else branches use Hidden rather than Collapsed, so in WPF the view keeps its layout
        /// space while not shown.
        /// </summary>
        private Visibility _thisVisibility;
        /// <summary>
        /// 切割道标定当前界面可视
        /// </summary>
        public Visibility ThisVisibility
        {
            get { return _thisVisibility; }
            set
            {
                _thisVisibility = value;
                this.RaisePropertyChanged("ThisVisibility");
            }
        }
        #endregion

        #region 命令

        /// <summary>
        /// 设置芯片起始点
        /// </summary>
        public ICommand SetBlockStartPointCommand { get; set; }
        /// <summary>
        /// 移动到芯片起始点
        /// </summary>
        public ICommand MoveToBlockStartPointCommand { get; set; }
        /// <summary>
        /// 设置芯片左上点
        /// </summary>
        public ICommand SetDieLeftUpPointCommand { get; set; }
        /// <summary>
        /// 设置芯片右下点
        /// </summary>
        public ICommand SetDieRightDownPointCommand { get; set; }
        /// <summary>
        /// 保存
        /// </summary>
        public ICommand BtnSaveCommand { get; set; }
        #endregion

        /// <summary>
        /// Obtained by casting the resolved IParameterManager. If the registered object does not
        /// implement IParamList, the constructor throws InvalidCastException.
        /// </summary>
        MwFramework.ManagerService.IParamList _paramList;

        /// <summary>
        /// These three hold commanded machine positions, not real coordinates; conversion happens
        /// each time they are used. Point is a struct, so X and Y are assigned into the fields
        /// directly. All three stay (0,0) until their step runs.
        /// </summary>
        System.Windows.Point _blockStartPoint = new System.Windows.Point();
        System.Windows.Point _dieLeftUpPoint = new System.Windows.Point();
        System.Windows.Point _dieRightDownPoint = new System.Windows.Point();

        /// <summary>
        /// 使用相机
        /// </summary>
        MwFramework.Controls.UIControl.MwCameraExtend _useCamera = null;
        /// <summary>
        /// Resolves the parameter list, wires the five commands, and looks up the teaching camera.
        /// It then sets the initial visibility.
        /// </summary>
        public MutiSizeCalibrationViewModel()
        {
            _paramList = (MwFramework.ManagerService.IParamList)IoC.Get<ZallavoFramework.Core.Interfaces.IParameterManager>();

            SetBlockStartPointCommand = new DelegateCommand(SetBlockStartPoint);
            MoveToBlockStartPointCommand = new DelegateCommand(MoveToBlockStartPoint);
            SetDieLeftUpPointCommand = new DelegateCommand(SetDieLeftUpPoint);
            SetDieRightDownPointCommand = new DelegateCommand(SetDieRightDownPoint);
            BtnSaveCommand = new DelegateCommand(BtnSave);

            // The camera comes from the step configuration entry named "切割道标定", matched by camera
            // Id against the hardware list. If the step or a matching device is missing,
            // _useCamera stays null. In that case the camera checks in every command compare the
            // selected camera against null.
            var step = DefaultConfig.Config.StepConfigManager.Instance.GetStepItem("切割道标定");
            if (step != null)
            {
                var device = DefaultConfig.GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == step.CameraName);
                if (device != null)
                {
                    _useCamera = device.Camera;
                }
            }

            // Visibility follows the open recipe's multi-size flag. It is set here and again on
            // every load, because the recipe can change while this view model lives. With no
            // recipe open the screen is hidden.
            var waferInfoParameter = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
            if (waferInfoParameter != null && waferInfoParameter.IsMultiSizeCut)
            {
                ThisVisibility = Visibility.Visible;
            }
            else
            {
                ThisVisibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Has the shape of a RoutedEventHandler and expects the user control as sender. Visibility
        /// is re-evaluated on every call. Only while the control is visible does it reload the
        /// channel item, switch to the teaching camera, clear shapes and reset the button sequence.
        /// </summary>
        public void LoadedCommand(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                var waferInfoParameter = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                if (waferInfoParameter != null && waferInfoParameter.IsMultiSizeCut)
                {
                    ThisVisibility = Visibility.Visible;
                }
                else
                {
                    ThisVisibility = Visibility.Hidden;
                }


                // A direct cast throws for any other sender type, and that exception lands in the
                // catch below. A null sender passes the cast and is skipped by the check.
                System.Windows.Controls.UserControl userControl = (System.Windows.Controls.UserControl)sender;
                if (userControl != null)
                {
                    if (userControl.IsVisible)
                    {
                        SelectedWaferChannelItem = WaferChannelCalibrationParameter.Instance.SelectedChannelCalibrationParameter.WaferChannelItem;

                        //自动切换视觉相机
                        if (DefaultConfig.GlobalDevice.CameraAxisDevices != null)
                        {
                            if (_useCamera != null)
                            {
                                // CameraChangedMove is set false first, so it already holds false
                                // at the moment SelectedIndex is assigned.
                                DefaultConfig.Data.CuttingDataManager.CameraChangedMove = false;
                                // Searches the same list the constructor searched, by the same
                                // camera Id. FindIndex yields -1 when no device matches, and that
                                // value is assigned as is.
                                DefaultConfig.GlobalDevice.CameraAxisDevices.SelectedIndex = DefaultConfig.GlobalDevice.CameraAxisDevices.HardwareDeviceList.FindIndex(w => w.Camera.Id == _useCamera.Id);

                                DefaultConfig.GlobalDevice.CameraAxisDevices.Shapes.Clear();
                            }
                        }

                        // Restarts the teaching sequence: only setting the start point is allowed
                        // after a load.
                        SetBlockStartPointEnable = true;
                        MoveToBlockStartPointEnable = false;
                        SetDieLeftUpPointEnable = false;
                        SetDieRightDownPointEnable = false;
                        BtnSaveEnable = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // The full exception text goes to the log and only its message is shown. The
                // button states stay as before the failing step, because they are set at the end
                // of the try block.
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }

        #region 函数
        /// <summary>
        /// 设置起始点
        /// </summary>
        /// <param name="obj"></param>
        private void SetBlockStartPoint(object obj)
        {
            try
            {
                if (DefaultConfig.GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera != _useCamera)
                {
                    ZallavoControl.Controls.MessageBox.Show("请先选中精相机", null, "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                    return;
                }
                if (_useCamera == null || _useCamera.Camera == null)
                {
                    ZallavoControl.Controls.MessageBox.Show("使用相机连接异常", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                    return;
                }

                if (_useCamera.Camera.IsGrabbing == false)
                {
                    ZallavoControl.Controls.MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                    return;
                }

                // Uses the commanded position, not a measured one, and stores it unconverted.
                // SetDieLeftUpPoint converts it later.
                _blockStartPoint.X = DefaultConfig.GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition();
                _blockStartPoint.Y = DefaultConfig.GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition();

                // Opens "move to start" and "set left-up"; the right-down corner and save stay
                // closed until the left-up corner is retaken.
                SetBlockStartPointEnable = true;
                MoveToBlockStartPointEnable = true;
                SetDieLeftUpPointEnable = true;
                SetDieRightDownPointEnable = false;
                BtnSaveEnable = false;
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }
        }
        /// <summary>
        /// 移动到起始点
        /// </summary>
        /// <param name="obj"></param>
        private void MoveToBlockStartPoint(object obj)
        {
            try
            {
                if (DefaultConfig.GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera != _useCamera)
                {
                    ZallavoControl.Controls.MessageBox.Show("请先选中精相机", null, "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                    return;
                }

                SafeMotorMotion.SafeMoveToCameraFocus(_useCamera.Id, true, false);

                SafeMotorMotion.SafeAbsoluteMove_X(_blockStartPoint.X, true, false);
                SafeMotorMotion.SafeAbsoluteMove_Y(_blockStartPoint.Y, true, false);

                SetBlockStartPointEnable = true;
                MoveToBlockStartPointEnable = true;
                SetDieLeftUpPointEnable = true;
                SetDieRightDownPointEnable = false;
                BtnSaveEnable = false;

            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }

        }
        /// <summary>
        /// 设置芯片左上点
        /// </summary>
        /// <param name="obj"></param>
        private void SetDieLeftUpPoint(object obj)
        {
            try
            {
                if (DefaultConfig.GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera != _useCamera)
                {
                    ZallavoControl.Controls.MessageBox.Show("请先选中精相机", null, "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                    return;
                }

                if (_useCamera == null || _useCamera.Camera == null)
                {
                    ZallavoControl.Controls.MessageBox.Show("使用相机连接异常", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                    return;
                }

                if (_useCamera.Camera.IsGrabbing == false)
                {
                    ZallavoControl.Controls.MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                    return;
                }

                if (SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem == null || SelectedWaferChannelItem.SubStreetList.SubStreetList.Count == 0 || !SelectedWaferChannelItem.SubStreetList.SubStreetList.Contains(SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem))
                {
                    ZallavoControl.Controls.MessageBox.Show("未选中子切割道", null, null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                    return;
                }

                if (SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.SelectedDieItem == null || SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.DieList.Count == 0 || !SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.DieList.Contains(SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.SelectedDieItem))
                {
                    ZallavoControl.Controls.MessageBox.Show("未选中需要示教的芯片", null, null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                    return;
                }

                // The stored left-up point is reused by SetDieRightDownPoint as the first corner
                // of the die size.
                _dieLeftUpPoint.X = DefaultConfig.GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition();
                _dieLeftUpPoint.Y = DefaultConfig.GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition();

                //使用具体实际坐标
                System.Windows.Point startRealPoint = DefaultConfig.Vision.Algorithm.Instance.GetRealByCamera(_useCamera.Id, _blockStartPoint);
                System.Windows.Point upRealPoint = DefaultConfig.Vision.Algorithm.Instance.GetRealByCamera(_useCamera.Id, _dieLeftUpPoint);

                // Both offsets are signed real-coordinate differences from the start point.
                // Example: start real (10.0, 20.0) and left-up real (12.5, 23.0) give the die
                // Index_X 2.5 and the sub-street Index_Y 3.0. The Y offset belongs to the
                // sub-street, so it is overwritten whichever die of that sub-street is taught
                // last.
                SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.Index_Y = upRealPoint.Y - startRealPoint.Y;
                SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.SelectedDieItem.Index_X = upRealPoint.X - startRealPoint.X;

                // Unlocks the right-down corner while save stays disabled.
                SetBlockStartPointEnable = true;
                MoveToBlockStartPointEnable = true;
                SetDieLeftUpPointEnable = true;
                SetDieRightDownPointEnable = true;
                BtnSaveEnable = false;
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }

        }
        /// <summary>
        /// 设置芯片右下点
        /// </summary>
        /// <param name="obj"></param>
        private void SetDieRightDownPoint(object obj)
        {
            try
            {
                if (DefaultConfig.GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera != _useCamera)
                {
                    ZallavoControl.Controls.MessageBox.Show("请先选中精相机", null, "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                    return;
                }

                if (_useCamera == null || _useCamera.Camera == null)
                {
                    ZallavoControl.Controls.MessageBox.Show("使用相机连接异常", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                    return;
                }

                if (_useCamera.Camera.IsGrabbing == false)
                {
                    ZallavoControl.Controls.MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                    return;
                }

                if (SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem == null || SelectedWaferChannelItem.SubStreetList.SubStreetList.Count == 0 || !SelectedWaferChannelItem.SubStreetList.SubStreetList.Contains(SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem))
                {
                    ZallavoControl.Controls.MessageBox.Show("未选中子切割道", null, null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                    return;
                }

                if (SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.SelectedDieItem == null || SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.DieList.Count == 0 || !SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.DieList.Contains(SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.SelectedDieItem))
                {
                    ZallavoControl.Controls.MessageBox.Show("未选中需要示教的芯片", null, null, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None);
                    return;
                }

                _dieRightDownPoint.X = DefaultConfig.GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition();
                _dieRightDownPoint.Y = DefaultConfig.GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition();

                // The left-up corner is converted again from its stored machine position, so both
                // corners go through the same camera mapping.
                System.Windows.Point upRealPoint = DefaultConfig.Vision.Algorithm.Instance.GetRealByCamera(_useCamera.Id, _dieLeftUpPoint);
                System.Windows.Point downRealPoint = DefaultConfig.Vision.Algorithm.Instance.GetRealByCamera(_useCamera.Id, _dieRightDownPoint);

                // Width and height are taken in real coordinates, like the offsets above. Math.Abs
                // keeps them non-negative whatever direction the axes were jogged between the two
                // corners. For example, real X going from 50.0 to 48.2 gives width 1.8.
                SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.SelectedDieItem.Width = Math.Abs(downRealPoint.X - upRealPoint.X);
                SelectedWaferChannelItem.SubStreetList.SelectedSubStreetItem.DieList.SelectedDieItem.Height = Math.Abs(downRealPoint.Y - upRealPoint.Y);

                SetBlockStartPointEnable = true;
                MoveToBlockStartPointEnable = true;
                SetDieLeftUpPointEnable = true;
                SetDieRightDownPointEnable = true;
                // This is the only place that enables save. Save itself leaves the flags as they
                // are, so it can be pressed again.
                BtnSaveEnable = true;
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }

        }
        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="obj"></param>
        private void BtnSave(object obj)
        {
            try
            {
                var result = ZallavoControl.Controls.MessageBox.Show("是否保存", null, "确认保存", MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
                if (result == MessageBoxResult.OK)
                {
                    // The write comes first. If it throws, RaiseValueAccept is skipped and the
                    // error is logged and shown. A null recipe parameter surfaces the same way, as
                    // an exception.
                    _paramList.GetRecipeOpenParameter<WaferChannelListItem>().Write();

                    ParameterHelper.RaiseValueAccept();
                }
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
            }

        }
        #endregion
    }
}
