/*
 * Drives a manual wafer-edge calibration screen: the operator moves the camera axes to a stored
 * edge inspection position, turns the wafer in steps of a set interval, and captures the axis X/Y
 * and the turn relative to the channel-1 angle as points in a bound list. The wafer center and
 * radius are then derived from those points. Two points use a chord and the turn between them;
 * three or more use a circle fit. Before either, every point is rotated back to the channel-1
 * frame. The result must pass tolerance checks against the rotation center and the recipe diameter
 * before it is written to the cutting data. The constructor reads recipe parameters and picks the
 * camera, and LoadedCommand, run when the view is shown, reapplies camera settings and lights and
 * clears the captured points.
 */
using ZallavoControl.Tools;
using ZallavoFramework.Core.Common.Command;
using ZallavoFramework.Core.Interfaces;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Zallavo.SemiFramework.DefaultConfig.Extends;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using MwFramework.Controls.UIControl;
using Stylet;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZallavoControl.Controls;
using MwFramework.Controls.UIControl.ViewModel;
using MwFramework.ManagerService;
using Zallavo.SemiFramework.DefaultConfig.Data;
using SemiTermDef = Zallavo.SemiFramework.DefaultConfig.SemiTermDef;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    public class WaferEdgeManualInspectViewModel : Screen
    {

        /// <summary>
        /// Each of these commands is a DelegateCommand created at the end of the constructor and
        /// bound by the view.
        /// </summary>
        public ICommand MoveToCurrentPosCommand { get; set; }

        public ICommand RotateAngleCommand { get; set; }

        public ICommand AddCurrentPosCommand { get; set; }

        public ICommand DeleteSelectPosCommand { get; set; }

        public ICommand CalculateWaferCenterCommand { get; set; }

        public ICommand SaveWaferEdgeInspectConfigCommand { get; set; }

        public ICommand DeleteAllPosCommand { get; set; }

        private IMotionInitial _motionInitial;
        /// <summary>
        /// Taken from SafeMotorMotion.MotionInitial in the constructor; its WaferEdgeInspectPos
        /// gives the target of MoveToCurrentPos.
        /// </summary>
        public IMotionInitial MotionInitial
        {
            get { return _motionInitial; }
            set { _motionInitial = value; OnPropertyChanged("MotionInitial"); }
        }

        private MotionStatus _motionStatus;
        /// <summary>
        /// IsInStillness is set false while a background move runs and back to true in a finally
        /// block, so it is restored even when the move throws.
        /// </summary>
        public MotionStatus MotionStatus
        {
            get { return _motionStatus; }
            set { _motionStatus = value; OnPropertyChanged("MotionStatus"); }
        }
        /// <summary>
        /// Camera of the hardware device whose camera Id matches the step item's camera name; it
        /// stays null when the step item or device is not found, which makes MoveToCurrentPos throw
        /// and AddCurrentPos refuse to capture.
        /// </summary>
        private MwCameraExtend _useCamera;
        private CameraPorpertyExtend _currentCam;
        /// <summary>
        /// Assigned through the field in the constructor, so no change notification is raised for
        /// the first value.
        /// </summary>
        public CameraPorpertyExtend CurrentCam
        {
            get { return _currentCam; }
            set { _currentCam = value; OnPropertyChanged("CurrentCam"); }
        }
        private WaferCenterCalibrationParameter _waferCenterInspectParameter;
        /// <summary>
        /// The WaferEdgeCali section of the align parameter; it supplies RotateInterval, the center
        /// and radius limits, gain, exposure and light values, and is replaced from the recipe each
        /// time the view loads.
        /// </summary>
        public WaferCenterCalibrationParameter WaferCenterInspectParameter
        {
            get { return _waferCenterInspectParameter; }
            set { _waferCenterInspectParameter = value; OnPropertyChanged("WaferCenterInspectParameter"); }
        }

        private ObservableCollectionExtension<WaferRegionManualPosInfo> _waferRegionPointsList;
        public ObservableCollectionExtension<WaferRegionManualPosInfo> WaferRegionPointsList
        {
            get { return _waferRegionPointsList; }
            set { _waferRegionPointsList = value; OnPropertyChanged("WaferRegionPointsList"); }
        }
        public WaferRegionManualPosInfo _selectedWaferRegionPoint;
        /// <summary>
        /// IsEdgePointSelected is recomputed only here, on every selection change, so it is false
        /// whenever the selection is null or not an item of the list.
        /// </summary>
        public WaferRegionManualPosInfo SelectedWaferRegionPoint
        {
            get { return _selectedWaferRegionPoint; }
            set
            {
                _selectedWaferRegionPoint = value;
                OnPropertyChanged("SelectedWaferRegionPoint");
                IsEdgePointSelected = WaferRegionPointsList.Contains(SelectedWaferRegionPoint);
            }
        }

        /// <summary>
        /// Last Index handed out; AddCurrentPos pre-increments it, so the first captured point is
        /// numbered 1.
        /// </summary>
        private int _pointIndex;

        private bool _isEdgePointSelected;
        public bool IsEdgePointSelected
        {
            get { return _isEdgePointSelected; }
            set { _isEdgePointSelected = value; OnPropertyChanged("IsEdgePointSelected"); }
        }

        /// <summary>
        /// Parameter manager from the IoC container, cast to IParamList; every recipe parameter in
        /// this class is read through it.
        /// </summary>
        private IParamList _paramList;

        /// <summary>
        /// Fitted center converted to ruler coordinates with GetRuler; set only after all tolerance
        /// checks pass.
        /// </summary>
        public double WaferCenterRulerX
        {
            get { return _waferCenterRulerX; }
            set { _waferCenterRulerX = value; OnPropertyChanged("WaferCenterRulerX"); }
        }
        private double _waferCenterRulerX;

        public double WaferCenterRulerY
        {
            get { return _waferCenterRulerY; }
            set { _waferCenterRulerY = value; OnPropertyChanged("WaferCenterRulerY"); }
        }

        private double _waferCenterRulerY;

        public double Radius
        {
            get { return _radius; }
            set { _radius = value; OnPropertyChanged("Radius"); }
        }

        private ParameterHelper _parameterHelper = new ParameterHelper();
        public ParameterHelper ParameterHelper
        {
            get { return _parameterHelper; }
            set { _parameterHelper = value; OnPropertyChanged("ParameterHelper"); }
        }

        private double _radius;
        /// <summary>
        /// Channel-1 angle read once in the constructor; it stays 0 when the recipe has no channel
        /// list, and AddCurrentPos subtracts it from the turn axis position.
        /// </summary>
        double _initialAngle;
        public WaferEdgeManualInspectViewModel()
        {
            _motionInitial = SafeMotorMotion.MotionInitial;
            _motionStatus = new MotionStatus();
            _waferRegionPointsList = new ObservableCollectionExtension<WaferRegionManualPosInfo>();
            _pointIndex = 0;

            _paramList = IoC.Get<IParameterManager>() as IParamList;
            // When the recipe has no align parameter a local default is built; Initial(2) is also
            // run when the high-angle calibration list is empty.
            var alignParam = _paramList.GetRecipeOpenParameter<WaferAlignParameter>()?.Parameter;
            if (alignParam == null)
            {
                alignParam = new WaferAlignParameter();
                alignParam.Initial(2);
            }
            if (alignParam.HighAngleCaliList.HighAngleCalibrationList.Count == 0)
            {
                alignParam.Initial(2);
            }

            // SaveWaferEdgeInspectConfig later writes the recipe's align parameter, which holds
            // this section.
            WaferCenterInspectParameter = alignParam.WaferEdgeCali;

            var channelListParameter = _paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
            if (channelListParameter != null  )
            {
                if(channelListParameter.WaferChannelList!=null)
                {
                    // Only the CH1 channel supplies the reference angle used to measure each
                    // point's relative turn.
                    var channel = channelListParameter.WaferChannelList
                                                .Find(w => w.ChannelType == SemiTermDef.EChannelType.CH1);
                    _initialAngle = channel.Angle;
                }
            }
            // The step item names the camera this screen uses; without it no camera is chosen.
            var stepItem = DefaultConfig.Config.StepConfigManager.Instance.GetStepItem("边缘识别");
            if (stepItem != null)
            {
                var hardwareDevice = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == stepItem.CameraName);
                if (hardwareDevice != null)
                {
                    _useCamera = hardwareDevice.Camera;
                    _currentCam = new CameraPorpertyExtend(hardwareDevice.Camera.Camera);
                }
            }
            MoveToCurrentPosCommand = new DelegateCommand(MoveToCurrentPos);
            RotateAngleCommand = new DelegateCommand(RotateAngle);
            AddCurrentPosCommand = new DelegateCommand(AddCurrentPos);
            DeleteSelectPosCommand = new DelegateCommand(DeleteSelectPos);
            CalculateWaferCenterCommand = new DelegateCommand(CalculateWaferCenter);
            SaveWaferEdgeInspectConfigCommand = new DelegateCommand(SaveWaferEdgeInspectConfig);
            DeleteAllPosCommand = new DelegateCommand(DeleteAllPos);
        }

        /// <summary>
        /// Only starts a background task and returns; the outer catch sees only failures to start
        /// the task, while errors during the move are logged and shown by the inner catch.
        /// </summary>
        private void MoveToCurrentPos(object obj)
        {
            try
            {
                //移动到当前坐标
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        MotionStatus.IsInStillness = false;
                        // Camera switching is disabled for the whole move and re-enabled in the
                        // finally block, so the selected camera cannot change between the checks
                        // and the moves.
                        GlobalDevice.CameraAxisDevices.CameraSwitchEnable = false;
                        // The stored inspection position is expressed in the axes of the use
                        // camera.
                        double current_x = MotionInitial.WaferEdgeInspectPos.WaferEdgeInspectPosX;
                        double current_y = MotionInitial.WaferEdgeInspectPos.WaferEdgeInspectPosY;
                        if (_useCamera == null)
                        {
                            throw new Exception("使用相机连接状态检测失败");
                        }
                        // When the selected camera is the use camera the stored position is driven
                        // directly; the order is X, Y, focus, then turn to the channel-1 angle.
                        if (GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id == _useCamera.Id)
                        {
                            SafeMotorMotion.SafeAbsoluteMove_X(current_x, true, false);
                            SafeMotorMotion.SafeAbsoluteMove_Y(current_y, true, false);
                            SafeMotorMotion.SafeMoveToCameraFocus(_useCamera.Id, true, false);
                            // The channel list is read again from the current recipe, so the turn
                            // target follows the recipe at the time of the press rather than the
                            // constructor's _initialAngle.
                            IParamList paramList = IoC.Get<IParameterManager>() as IParamList;
                            var channelListParameter = paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                            var channel = channelListParameter.WaferChannelList
                                                .Find(w => w.ChannelType == SemiTermDef.EChannelType.CH1);
                            var initialAngle = channel.Angle;
                            SafeMotorMotion.SafeAbsoluteMove_Turn(initialAngle, true, false);
                        }
                        else
                        {
                            //将使用相机坐标系转换到当前相机坐标系下
                            Point current_real = Zallavo.SemiFramework.DefaultConfig.Vision.Algorithm.Instance.GetRealByCamera(_useCamera.Id, new Point(current_x, current_y));
                            // The use camera's position is first mapped to real coordinates, then
                            // to the selected camera's ruler, so the selected camera looks at the
                            // same physical point.
                            Point current_ruler = Zallavo.SemiFramework.DefaultConfig.Vision.Algorithm.Instance.GetRulerInCamera(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, current_real);
                            SafeMotorMotion.SafeAbsoluteMove_X(current_ruler.X, true, false);
                            SafeMotorMotion.SafeAbsoluteMove_Y(current_ruler.Y, true, false);
                            // Focus uses the selected camera, which now looks at the point.
                            SafeMotorMotion.SafeMoveToCameraFocus(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, true, false);

                            IParamList paramList = IoC.Get<IParameterManager>() as IParamList;
                            var channelListParameter = paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                            var channel = channelListParameter.WaferChannelList
                                                .Find(w => w.ChannelType == SemiTermDef.EChannelType.CH1);
                            var initialAngle = channel.Angle;
                            // Like the other branch, the table turns to the channel-1 angle last,
                            // so a point captured right after this move has a relative angle near
                            // 0.
                            SafeMotorMotion.SafeAbsoluteMove_Turn(initialAngle, true, false);
                        }
                    }
                    catch (Exception ex)
                    {
                        ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(),"SemiFramework");
                        ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                    }
                    finally
                    {
                        MotionStatus.IsInStillness = true;
                        GlobalDevice.CameraAxisDevices.CameraSwitchEnable = true;
                    }
                });
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(),"SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString());
            }
        }
        /// <summary>
        /// Runs the turn on a background task with no camera check, so it acts whatever camera is
        /// selected.
        /// </summary>
        private void RotateAngle(object obj)
        {
            try
            {
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        MotionStatus.IsInStillness = false;
                        // Each press turns the wafer by exactly one RotateInterval. AddCurrentPos
                        // reads the turn it reaches.
                        SafeMotorMotion.SafeRelativeMove_Turn(WaferCenterInspectParameter.RotateInterval, true, true);
                    }
                    catch (Exception ex)
                    {
                        ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(),"SemiFramework");
                        ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                    }
                    finally
                    {
                        MotionStatus.IsInStillness = true;
                    }
                });
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(),"SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Runs synchronously on the calling thread. It checks, in order, that the use camera
        /// exists, that it is the selected camera (a reference comparison, unlike the Id comparison
        /// in MoveToCurrentPos), and that it is grabbing.
        /// </summary>
        private void AddCurrentPos(object obj)
        {
            try
            {
                if ((_useCamera == null) || (_useCamera.Camera == null))
                {
                    ZallavoControl.Controls.MessageBox.Show("使用相机连接异常", "", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                    return;
                }
                //如果选中的相机不是使用相机
                if (GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera != _useCamera)
                {
                    ZallavoControl.Controls.MessageBox.Show("请先选中" + _useCamera.Name, null, "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                    return;
                }
                if (!_useCamera.Camera.IsGrabbing)
                {
                    ZallavoControl.Controls.MessageBox.Show("请打开相机连续采集", "", "提示", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                    return;
                }
                // X and Y are read with GetCmdPosition in the use camera's axes;
                // CalculateWaferCenter later converts them with that camera's mapping.
                double currentX = GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition();
                double currentY = GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition();
                // The angle is the table's actual turn from the channel-1 angle, so a point taken
                // after MoveToCurrentPos gets 0 and one taken after two 30° turns gets 60, however
                // many points were captured or deleted before.
                double currentAngle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition() - _initialAngle;
                // Index = ++_pointIndex: with points 1 and 2 in the list the new point gets 3.
                WaferRegionPointsList.Add(new WaferRegionManualPosInfo() { Index = ++_pointIndex, X = currentX, Y = currentY, RelativeAngle = currentAngle });
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(),"SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Renumbering runs even when nothing is selected, so Index always matches the 1-based list
        /// position afterwards.
        /// </summary>
        private void DeleteSelectPos(object obj)
        {
            try
            {
                if (SelectedWaferRegionPoint != null)
                {
                    this.WaferRegionPointsList.Remove(SelectedWaferRegionPoint);
                }
                // Example: removing point 2 from [1, 2, 3] leaves the old point 3 renumbered as 2.
                for (int i = 0; i < WaferRegionPointsList.Count; i++)
                {
                    WaferRegionPointsList[i].Index = i + 1;
                }
                // The remaining points keep their stored RelativeAngle and are only renumbered.
                // Resetting the counter to Count numbers the next capture Count + 1.
                _pointIndex = WaferRegionPointsList.Count;
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(),"SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Nothing is written and the display is not updated unless the fit succeeds and all three
        /// tolerance checks pass; any exception is logged and shown.
        /// </summary>
        private void CalculateWaferCenter(object obj)
        {
            try
            {
                // This calls the out-parameter overload, which throws with fewer than two points.
                // All three tolerance checks below must pass before anything is stored.
                CalculateWaferCenter(out double center_x, out double center_y, out double radius);

                // The fitted center is compared with the real-coordinate rotation center; for
                // example, a center 0.03 off in X passes an X limit of 0.05.
                Point waferCenter = Zallavo.SemiFramework.DefaultConfig.Vision.Algorithm.Instance.GetRotateCenter_Real();
                //判断是否是离群点，根据误差限制
                if (Math.Abs(center_x - waferCenter.X) > WaferCenterInspectParameter.WaferCenterLimit_X)
                {
                    throw new Exception("计算晶圆中心X方向误差过大！误差: " + Math.Abs(center_x - waferCenter.X).ToString("#0.0000") + " 请重新校正");
                }
                if (Math.Abs(center_y - waferCenter.Y) > WaferCenterInspectParameter.WaferCenterLimit_Y)
                {
                    throw new Exception("计算晶圆中心Y方向误差过大！误差: " + Math.Abs(center_y - waferCenter.Y).ToString("#0.0000") + " 请重新校正");
                }
                // The expected radius is half the recipe diameter; a diameter of 200 expects 100,
                // so a fitted 100.04 passes a radius limit of 0.05 and 100.06 fails.
                WaferInfoParameter waferInfoParameter = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                if (Math.Abs(radius - waferInfoParameter.Diameter / 2.0) > WaferCenterInspectParameter.WaferRadiusLimit)
                {
                    throw new Exception("计算晶圆半径误差过大！误差: " + Math.Abs(radius - waferInfoParameter.Diameter / 2.0).ToString("#0.0000") + " 请重新校正");
                }
                // The cutting data is written before the ruler conversion and the display update,
                // so the stored center stays in real coordinates.
                CuttingDataManager.CuttingData.WaferCenter_Real_X = center_x;
                CuttingDataManager.CuttingData.WaferCenter_Real_Y = center_y;
                CuttingDataManager.CuttingData.Radius = radius;
                CuttingDataManager.CuttingData.Write();
                Point center_ruler = Zallavo.SemiFramework.DefaultConfig.Vision.Algorithm.Instance.GetRuler(new Point(center_x, center_y));
                WaferCenterRulerX = center_ruler.X;
                WaferCenterRulerY = center_ruler.Y;
                Radius = radius;
                ZallavoControl.Controls.MessageBox.Show("标定完成");

            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(),"SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Writes the whole align parameter of the open recipe, including the WaferEdgeCali section
        /// edited on this screen, and then raises the value-accepted notification.
        /// </summary>
        private void SaveWaferEdgeInspectConfig(object obj)
        {
            try
            {
                _paramList.GetRecipeOpenParameter<WaferAlignParameter>().Write();
                ParameterHelper.RaiseValueAccept();

            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(),"SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Resetting the counter to 0 makes the next captured point number 1 again.
        /// </summary>
        private void DeleteAllPos(object obj)
        {
            try
            {
                this.WaferRegionPointsList.Clear();
                _pointIndex = 0;
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(),"SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Every point is converted from the use camera to real coordinates, rotated back by its
        /// own turn, and then fitted; _useCamera must be set for the conversion.
        /// </summary>
        private void CalculateWaferCenter(out double center_x, out double center_y, out double radius)
        {
            center_x = 0;
            center_y = 0;
            radius = 0;
            // With fewer than two points nothing can be fitted; the caller reports the exception
            // and stores nothing.
            if (WaferRegionPointsList.Count < 2)
            {
                //没有足够的点来拟合圆曲线
                throw new Exception("没有足够的点计算圆心");
            }
            else if (WaferRegionPointsList.Count == 2)
            {
                List<double> x_list = new List<double>();
                List<double> y_list = new List<double>();
                foreach (WaferRegionManualPosInfo item in WaferRegionPointsList)
                {
                    //使用相机坐标转换到实际坐标系下
                    Point realPoint = Zallavo.SemiFramework.DefaultConfig.Vision.Algorithm.Instance.GetRealByCamera(_useCamera.Id, new Point(item.X, item.Y));
                    //获取实际坐标系下的晶圆中心点
                    Point rotateCenter = Zallavo.SemiFramework.DefaultConfig.Vision.Algorithm.Instance.GetRotateCenter_Real();
                    // Each point is turned back by its own RelativeAngle about the rotation
                    // center. This places all points in the frame of the channel-1 angle, so they
                    // can be fitted as one circle.
                    Point rotatedPoint = Zallavo.SemiFramework.DefaultConfig.Vision.Algorithm.Instance.GetPointAfterRotation_Real(realPoint, rotateCenter, -item.RelativeAngle);
                    x_list.Add(rotatedPoint.X);
                    y_list.Add(rotatedPoint.Y);
                }
                // Turn between the two points in radians; relative angles of 0 and 60 give π/3.
                double angle = ((WaferRegionPointsList[1].RelativeAngle - WaferRegionPointsList[0].RelativeAngle) / 180) * Math.PI;
                double x0 = x_list[0];
                double y0 = y_list[0];
                double x1 = x_list[1];
                double y1 = y_list[1];

                // Chord length between the two back-rotated points.
                var chord = Math.Sqrt((x0 - x1) * (x0 - x1) + (y0 - y1) * (y0 - y1));
                // From chord = 2·r·sin(θ/2): a chord of 100 with a 60° turn gives sin(30°) = 0.5
                // and r = 100.
                radius = chord / 2 / (Math.Sin(angle / 2));

                // Points equidistant from both edge points satisfy x = intercept − m·y (the
                // perpendicular bisector). Both intercept and m divide by (x1 − x0), so the two
                // points must differ in X.
                var intercept = (x1 * x1 - x0 * x0 + y1 * y1 - y0 * y0) / (2 * (x1 - x0));
                var m = (y1 - y0) / (x1 - x0);

                // Substituting x = intercept − m·y into the circle of radius r about point 0 gives
                // the quadratic a·y² + b·y + c = 0 in the center's Y.
                var a = m * m + 1;
                var b = 2 * x0 * m - 2 * intercept * m - 2 * y0;
                var c = x0 * x0 - 2 * x0 * intercept + intercept * intercept + y0 * y0 - radius * radius;

                // The + root of the quadratic picks one of the two centers on the bisector.
                // Example: points (0,0) and (100,0) with r = 100 give intercept 50, m 0, a 1, b 0
                // and c −7500, so center_y ≈ 86.60 and center_x = 50, which is 100 from both
                // points.
                center_y = (-1 * b + Math.Sqrt(b * b - 4 * a * c)) / (2 * a);
                center_x = intercept - m * center_y;

                return;
            }
            // Three or more points: the same back-rotation, then FitCircle fits the center and
            // radius.
            List<double> point_x = new List<double>();
            List<double> point_y = new List<double>();
            foreach (WaferRegionManualPosInfo item in WaferRegionPointsList)
            {
                //使用相机坐标转换到实际坐标系下
                Point realPoint = Zallavo.SemiFramework.DefaultConfig.Vision.Algorithm.Instance.GetRealByCamera(_useCamera.Id, new Point(item.X, item.Y));
                //获取实际坐标系下的晶圆中心点
                Point rotateCenter = Zallavo.SemiFramework.DefaultConfig.Vision.Algorithm.Instance.GetRotateCenter_Real();
                // Same back-rotation as in the two-point case, so FitCircle receives every point
                // in the frame of the channel-1 angle.
                Point rotatedPoint = Zallavo.SemiFramework.DefaultConfig.Vision.Algorithm.Instance.GetPointAfterRotation_Real(realPoint, rotateCenter, -item.RelativeAngle);
                point_x.Add(rotatedPoint.X);
                point_y.Add(rotatedPoint.Y);
            }
            Zallavo.SemiFramework.DefaultConfig.Vision.Algorithm.Instance.FitCircle(point_x.ToArray(), point_y.ToArray(), out center_x, out center_y, out radius);
        }

        /// <summary>
        /// Handler for the view's Loaded event; it does nothing unless the control is visible.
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
                        // Re-reads WaferEdgeCali from the open recipe and copies the edge pattern
                        // point from MotionInitial into Point_X and Point_Y.
                        var alignParam = _paramList.GetRecipeOpenParameter<WaferAlignParameter>()?.Parameter;
                        if (alignParam != null)
                        {
                            this.WaferCenterInspectParameter = alignParam.WaferEdgeCali;
                            double pointX, pointY;
                            SafeMotorMotion.MotionInitial.GetWaferEdgePatternPoint(out pointX, out pointY);
                            this.WaferCenterInspectParameter.Point_X = pointX;
                            this.WaferCenterInspectParameter.Point_Y = pointY;
                        }
                        // Selects the use camera in the global device list, clears its drawn
                        // shapes, applies the parameter's gain and exposure, and turns on its
                        // lights.
                        if (GlobalDevice.CameraAxisDevices != null && _useCamera != null)
                        {
                            //channel1 相机使用自己的镜像和角度下的坐标
                            CuttingDataManager.CameraChangedMove = false;
                            GlobalDevice.CameraAxisDevices.SelectedIndex = GlobalDevice.CameraAxisDevices.HardwareDeviceList.FindIndex(w => w.Camera.Id == _useCamera.Id);
                            GlobalDevice.CameraAxisDevices.Shapes.Clear();
                            GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Gain = _waferCenterInspectParameter.Gain;
                            GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Exposure = _waferCenterInspectParameter.Exposure;
                            LightValueListParameter lightValueListParameter = _waferCenterInspectParameter.LightValueList;
                            CommonOperation.Instance.TurnLightsOn(lightValueListParameter, _useCamera.Id);
                        }
                        //清除标定点数据
                        this.WaferRegionPointsList.Clear();
                        _pointIndex = 0;

                    }
                }
            }
            catch (Exception ex)
            {
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(),"SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
    /// <summary>
    /// One captured edge point: its 1-based list position, the command X/Y of the camera axes, and
    /// the wafer rotation in degrees from the channel-1 angle.
    /// </summary>
    public class WaferRegionManualPosInfo : PropertyChangedBase
    {
        public int Index
        {
            get { return _index; }
            set { _index = value; OnPropertyChanged("Index"); }
        }
        private int _index;

        public double X
        {
            get { return _x; }
            set { _x = value; OnPropertyChanged("X"); }
        }
        private double _x;

        public double Y
        {
            get { return _y; }
            set { _y = value; OnPropertyChanged("Y"); }
        }
        private double _y;

        public double RelativeAngle
        {
            get { return _relativeAngle; }
            set { _relativeAngle = value; OnPropertyChanged("RelativeAngle"); }
        }
        private double _relativeAngle;

        /// <summary>
        /// AddCurrentPos uses this constructor with an object initializer, so each assignment
        /// raises its change notification.
        /// </summary>
        public WaferRegionManualPosInfo()
        { }
        /// <summary>
        /// Assigns the backing fields directly, so no change notifications are raised for these
        /// initial values.
        /// </summary>
        public WaferRegionManualPosInfo(int index, double x, double y, double relativeAngle)
        {
            _index = index;
            _x = x;
            _y = y;
            _relativeAngle = relativeAngle;
        }
    }
}
