/*
 * Runs a manual two-point angle calibration for a wafer on a turn axis. The operator marks two
 * features with the camera, the turn axis is rotated by the angle of the line between them, and
 * the resulting turn angle is stored as a channel angle. LoadedCommand has to run first: it takes
 * the recipe mode from the view, fills _paramList (the only place it is assigned), places two
 * default target points in wafer coordinates and resets the step flags. Set1stPoint and
 * Set2ndPoint record ruler positions, CalculateAngleAndAdjust turns the axis from them in a
 * background task, and SetChannelAngle writes the angle into the cutting data. The point fields,
 * step flags and _currentChannelType are shared by all the handlers, and the enable flags lead the
 * operator through point 1, point 2, adjust, then save.
 */
using Controls = ZallavoControl.Controls;
using ZallavoFramework.Core.Common.Command;
using ZallavoFramework.Core.Interfaces;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using System;
using Zallavo.SemiFramework.WaferCalibration.View;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ZallaVoGeneralLog;
using ZallaVoGeneralLog.Extension;
using MwFramework.Controls.UIControl.ViewModel;
using MwFramework.ManagerService;
using SemiTermDef = Zallavo.SemiFramework.DefaultConfig.SemiTermDef;

namespace Zallavo.SemiFramework.WaferCalibration.ViewModel
{
    /// <summary>
    /// 角度校准-手动模式的ViewModel
    /// </summary>
    public partial class ManualAngleAdjust_CaliModel : BaseViewModel
    {
        /// <summary>
        /// 第一个点
        /// </summary>
        private Point _point_1 = new Point();
        /// <summary>
        /// 第二个点
        /// </summary>
        private Point _point_2 = new Point();
        /// <summary>
        /// 工件坐标系下的第一个点
        /// </summary>
        private Point _point_in_wafer_1 = new Point();
        /// <summary>
        /// 工件坐标系下的第二个点
        /// </summary>
        private Point _point_in_wafer_2 = new Point();
        /// <summary>
        /// 角度调整值
        /// </summary>
        private double _adjustAngle;
        /// <summary>
        /// 是否可以进行角度调整
        /// </summary>
        private bool _canAngleAdjust = false;
        /// <summary>
        /// 是否可以设置CH1角度
        /// </summary>
        private bool _canSetCH1Angle = false;
        /// <summary>
        /// 是否已经设置第一点坐标
        /// </summary>
        private bool _alreadySetP1Pos = false;
        /// <summary>
        /// 是否已经设置第二点坐标
        /// </summary>
        private bool _alreadySetP2Pos = false;
        /// <summary>
        /// 是否设置第一个点命令能用
        /// </summary>
        private bool _set1ndPtCommandEnable = true;
        /// <summary>
        /// 是否设置第二个点命令能用
        /// </summary>
        private bool _set2ndPtCommandEnable = false;
        /// <summary>
        /// 配方参数列表
        /// </summary>
        private IParamList _paramList;
        /// <summary>
        /// 是否在配方里
        /// </summary>
        private bool _isInRecipe = false;

        /// <summary>
        /// Button caption for the save step. LoadedCommand replaces it with the CH1 or CH2 text
        /// together with _currentChannelType, so the caption always names the channel
        /// SetChannelAngle will write.
        /// </summary>
        private string _setChannelAngleCommandContent = "设为CH1调整后角度";

        /// <summary>
        /// Channel that SetChannelAngle writes. CH1 is only the starting value; LoadedCommand sets
        /// it from the recipe mode and the current turn angle.
        /// </summary>
        private SemiTermDef.EChannelType _currentChannelType = SemiTermDef.EChannelType.CH1;

        /// <summary>
        /// Turn-axis command position read right after the adjusting move, so the operator can see
        /// the angle that SetChannelAngle will later save.
        /// </summary>
        double _finalAngle;
        public double AdjustAngle
        {
            get { return _adjustAngle; }

            set
            {
                _adjustAngle = value; RaisePropertyChanged("AdjustAngle");
            }
        }

        public double FinalAngle
        {
            get { return _finalAngle; }

            set
            {
                _finalAngle = value; RaisePropertyChanged("FinalAngle");
            }
        }

        public bool CanAngleAdjust
        {
            get { return _canAngleAdjust; }

            set
            {
                _canAngleAdjust = value; RaisePropertyChanged("CanAngleAdjust");
            }
        }

        public bool CanSetCH1Angle
        {
            get { return _canSetCH1Angle; }

            set
            {
                _canSetCH1Angle = value; RaisePropertyChanged("CanSetCH1Angle");
            }
        }

        public bool AlreadySetPoint1Pos
        {
            get { return _alreadySetP1Pos; }

            // CanAngleAdjust is recomputed from both flags on every set. Setting point 1 while
            // point 2 is still false leaves it false; it becomes true only when both points are
            // marked. Any change is announced through CanAngleAdjust's own notification.
            set { _alreadySetP1Pos = value; CanAngleAdjust = (AlreadySetPoint1Pos && AlreadySetPoint2Pos); }
        }

        public bool AlreadySetPoint2Pos
        {
            get { return _alreadySetP2Pos; }

            // Same rule as AlreadySetPoint1Pos. Set2ndPoint sets this after point 1, which is what
            // enables the adjust step, and a finished adjustment clears both flags.
            set { _alreadySetP2Pos = value; CanAngleAdjust = (AlreadySetPoint1Pos && AlreadySetPoint2Pos); }
        }

        public bool Set1ndPtCommandEnable
        {
            get { return _set1ndPtCommandEnable; }

            set
            {
                _set1ndPtCommandEnable = value; RaisePropertyChanged("Set1ndPtCommandEnable");
            }
        }

        public bool Set2ndPtCommandEnable
        {
            get { return _set2ndPtCommandEnable; }

            set
            {
                _set2ndPtCommandEnable = value; RaisePropertyChanged("Set2ndPtCommandEnable");
            }
        }

        public string SetChannelAngleCommandContent
        {
            get { return _setChannelAngleCommandContent; }
            set { _setChannelAngleCommandContent = value;RaisePropertyChanged("SetChannelAngleCommandContent"); }
        }

        #region 属性
        /// <summary>
        /// 设置第一个点位置命令
        /// </summary>
        public ICommand Set1stPtCommand { get; set; }
        /// <summary>
        /// 设置第二个点位置命令
        /// </summary>
        public ICommand Set2ndPtCommand { get; set; }
        /// <summary>
        /// 计算并进行角度调整命令
        /// </summary>
        public ICommand CalculateAngleAndAdjustCommand { get; set; }
        /// <summary>
        /// 移动到第一个位置命令
        /// </summary>
        public ICommand MoveTo1stPtCommand { get; set; }
        /// <summary>
        /// 移动到第二个位置命令
        /// </summary>
        public ICommand MoveTo2ndPtCommand { get; set; }
        /// <summary>
        /// 记录CH1调整后的角度
        /// </summary>
        public ICommand SetChannelAngleCommand { get; set; } 
        /// <summary>
        /// Chooses between the recipe being edited (GetRecipeOpenParameter) and the active recipe
        /// (GetRecipeParameter) in every parameter lookup in this class.
        /// </summary>
        public bool IsInRecipe
        {
            get
            {
                return _isInRecipe;
            }

            set
            {
                // Writes the field without any notification. LoadedCommand sets it before
                // InitialPoint, so the point setup reads the matching recipe source.
                _isInRecipe = value;
            }
        }
        #endregion 属性

        #region 构造函数
        /// <summary>
        /// The constructor's isInRecipe is only a starting value, because LoadedCommand overwrites
        /// it with the view's setting. Each command is wired to one private handler.
        /// </summary>
        public ManualAngleAdjust_CaliModel(bool isInRecipe)
        {
            _isInRecipe = isInRecipe;
            //初始化命令
            Set1stPtCommand = new DelegateCommand(Set1stPoint);
            Set2ndPtCommand = new DelegateCommand(Set2ndPoint);
            CalculateAngleAndAdjustCommand = new DelegateCommand(CalculateAngleAndAdjust);
            MoveTo1stPtCommand = new DelegateCommand(MoveTo1stPt);
            MoveTo2ndPtCommand=new DelegateCommand(MoveTo2ndPt);
            SetChannelAngleCommand = new DelegateCommand(SetChannelAngle);
        }

        /// <summary>
        /// 初始化角度校准用到的两个点的位置信息
        /// </summary>
        private void InitialPoint()
        {
            //获取当前的配方参数
            _paramList = IoC.Get<IParameterManager>() as IParamList;
            // In recipe mode the value comes from the open recipe's wrapper, and the
            // null-conditional turns a missing wrapper into null instead of an exception.
            WaferInfoParameter waferInfoParameter = null;
            if (_isInRecipe)
            {
                waferInfoParameter = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
            }
            else
            {
                waferInfoParameter = _paramList.GetRecipeParameter<WaferInfoParameter>();
            }

            // With no wafer parameter a freshly constructed default is used, so the default points
            // are built from its Diameter rather than left unset.
            if(waferInfoParameter == null)
            {
                waferInfoParameter = new WaferInfoParameter();
            }

            // Both default points lie on the wafer X axis, 0.4 diameter to either side of the
            // origin. For example, a diameter of 200 gives (-80, 0) and (80, 0), so MoveTo1stPt
            // and MoveTo2ndPt have targets before anything is marked.
            _point_in_wafer_1.X = -waferInfoParameter.Diameter * 0.4;
            _point_in_wafer_1.Y = 0;

            _point_in_wafer_2.X = waferInfoParameter.Diameter * 0.4;
            _point_in_wafer_2.Y = 0;
        }

        /// <summary>
        /// 设置第一个点
        /// </summary>
        /// <param name="obj"></param>
        private void Set1stPoint(object obj)
        {
            try
            {
                // Set1stPoint checks in this order: camera object present, camera grabbing,
                // exposure not zero, then gain and each light intensity. Any failing check returns
                // before a position is recorded, so the step flags stay unchanged.
                if (GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera == null
                    || GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Camera == null)
                {
                    Controls.MessageBox.Show("使用相机连接异常", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                if (!GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Camera.IsGrabbing)
                {
                    Controls.MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }

                double exposure = GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Exposure;
                double gain = GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Gain;
                // Zero exposure is a hard stop with no choice, while zero gain and zero light
                // intensity only ask the operator and default to No.
                if (exposure == 0)
                {
                    Controls.MessageBox.Show("相机曝光值为【0】", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                if(gain == 0)
                {
                    MessageBoxResult result= Controls.MessageBox.Show("相机增益为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                    if(result == MessageBoxResult.No)
                    {
                        return;
                    }
                }

                // Each light with zero intensity asks separately. Answering No for any one light
                // abandons the whole step.
                foreach(var light in GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Lights)
                {
                    if (light.Intensity == 0)
                    {
                        MessageBoxResult result = Controls.MessageBox.Show("光源【" + light.Name + "】光强为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                        if (result == MessageBoxResult.No)
                        {
                            return;
                        }
                    }
                }

                //获取第一个点的位置
                _point_1.X = GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition();
                // The point is stored in ruler coordinates, taken from the X/Y command positions
                // at the moment of the click.
                _point_1.Y = GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition();
                // 用尺子上的坐标加上夹具的旋转量，计算转换到经由夹具旋转后在工件上的坐标
                double angle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                // The conversion depends on the camera id, the current turn angle and the recipe
                // mode, so the same ruler point maps to different wafer points at different turn
                // angles.
                _point_in_wafer_1 = CommonOperation.Instance.GetPointFromRulerToWafer(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, angle, _point_1, _isInRecipe);

                //对_point_in_wafer_2进行初始化，通过尺式坐标系旋转中心和_point_1计算
                WaferInfoParameter waferInfoParameter = null;
                // This lookup reads _paramList, which is filled only by InitialPoint. Without
                // LoadedCommand having run, this line fails and the catch below reports the
                // exception.
                if (_isInRecipe)
                {
                    waferInfoParameter = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                }
                else
                {
                    waferInfoParameter = _paramList.GetRecipeParameter<WaferInfoParameter>();
                }

                // When no wafer parameter is found, _point_in_wafer_2 keeps its previous value
                // (the default from InitialPoint or the last recorded point).
                if (waferInfoParameter != null)
                {
                    angle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                    // The rotation center in ruler coordinates decides which direction the
                    // suggested second point lies in, so it always sits across the center from
                    // point 1.
                    Point rotatePoint_Ruler = Algorithm.Instance.GetRotateCenter_Ruler(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id);
                    double distance = 0;
                    // The second point is 0.7 diameter away from point 1 in wafer X, toward the
                    // other side, and clamped to ±0.4 diameter. For example, with diameter 200 and
                    // point 1 at wafer X -60 left of center: -60 + 140 = 80, which is within the
                    // limit, so the result is 80. From -30 the sum is 110, which is clamped to 80.
                    // From 50 right of center: 50 - 140 = -90, which is clamped to -80.
                    if (_point_1.X > rotatePoint_Ruler.X)
                    {
                        //第一个点在旋转中心右侧时需要反方向移动0.7*直径
                        distance = -1 * waferInfoParameter.Diameter * 0.7;
                        if (_point_in_wafer_1.X + distance < -1 * waferInfoParameter.Diameter * 0.4)
                        {
                            _point_in_wafer_2.X = -1 * waferInfoParameter.Diameter * 0.4;
                        }
                        else
                        {
                            _point_in_wafer_2.X = _point_in_wafer_1.X + distance;
                        }
                    }
                    else
                    {
                        distance = waferInfoParameter.Diameter * 0.7;
                        if (_point_in_wafer_1.X + distance > waferInfoParameter.Diameter * 0.4)
                        {
                            _point_in_wafer_2.X = waferInfoParameter.Diameter * 0.4;
                        }
                        else
                        {
                            _point_in_wafer_2.X = _point_in_wafer_1.X + distance;
                        }
                    }
                    // Copying Y puts the suggested second point on a wafer-X line through point 1,
                    // which is where MoveTo2ndPt will drive the camera.
                    _point_in_wafer_2.Y = _point_in_wafer_1.Y;
                }

                //记录已经设置第一个点的坐标
                AlreadySetPoint1Pos = true;
                // Marking point 1 also enables marking point 2 and withdraws any pending save,
                // because the points in use have changed.
                Set1ndPtCommandEnable = true;
                Set2ndPtCommandEnable = true;
                CanSetCH1Angle = false;
            }
            catch(Exception e)
            {
                e.ToString().LogInfoWrite("SemiFramework");
                Controls.MessageBox.Show(e.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// 设置第二个点
        /// </summary>
        /// <param name="obj"></param>
        private void Set2ndPoint(object obj)
        {
            // Same camera, exposure, gain and light checks as Set1stPoint, in the same order, with
            // the same early returns.
            try
            {
                if (GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera == null
                    || GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Camera == null)
                {
                    Controls.MessageBox.Show("使用相机连接异常", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                if (!GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Camera.IsGrabbing)
                {
                    Controls.MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                double exposure = GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Exposure;
                double gain = GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Gain;
                if (exposure == 0)
                {
                    Controls.MessageBox.Show("相机曝光值为【0】", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    return;
                }
                if (gain == 0)
                {
                    MessageBoxResult result = Controls.MessageBox.Show("相机增益为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                    if (result == MessageBoxResult.No)
                    {
                        return;
                    }
                }
                foreach (var light in GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Lights)
                {
                    if (light.Intensity == 0)
                    {
                        MessageBoxResult result = Controls.MessageBox.Show("光源【" + light.Name + "】光强为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                        if (result == MessageBoxResult.No)
                        {
                            return;
                        }
                    }
                }

                //获取第二个点的位置
                _point_2.X = GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition();
                _point_2.Y = GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition();
                // 用尺子上的坐标加上夹具的旋转量，计算转换到经由夹具旋转后在工件上的坐标
                double angle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                // This overwrites the suggested second point computed in Set1stPoint with the
                // position actually marked.
                _point_in_wafer_2 = CommonOperation.Instance.GetPointFromRulerToWafer(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, angle, _point_2, _isInRecipe);

                //记录已经设置第二个点的坐标
                AlreadySetPoint2Pos = true;
                // Re-marking either point after an adjustment withdraws the save step, so the
                // angle that gets saved always follows a new adjustment.
                CanSetCH1Angle = false;
            }
            catch (Exception e)
            {
                e.ToString().LogInfoWrite("SemiFramework");
                Controls.MessageBox.Show(e.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// 执行角度校准
        /// </summary>
        /// <param name="obj"></param>
        private void CalculateAngleAndAdjust(object obj)
        {
            try
            {
                // The save step is disabled as soon as a new adjustment starts, and it is only
                // re-enabled once the turn move has finished.
                CanSetCH1Angle = false;
                // The button is disabled before the turn starts, so a second click cannot start a
                // second relative turn; marking the points enables it again.
                CanAngleAdjust = false;
                // The work runs as a separate task and this method returns at once. Any failure
                // inside the task is caught by the inner handler; the outer catch only covers
                // starting the task.
                Task.Factory.StartNew(() => {
                try {
                    //获取坐标调整量
                    double adjustAngle = Algorithm.Instance.GetTwoPointLineAngle_Ruler(_point_1, _point_2);
                    // Angles beyond ±45 degrees are rejected before anything moves. For example, a
                    // computed 50.0 degrees shows the alarm, and the points and axis stay as they
                    // were.
                    if(Math.Abs(adjustAngle)>45)
                    {
                        Controls.MessageBox.Show(string.Format("调整角度过大，值为{0}",adjustAngle.ToString("#0.0000")),  null,"报警", MessageBoxButton.OK, MessageBoxImage.Hand);
                        CanSetCH1Angle = false;
                        return;
                    }
                    //角度值
                    AdjustAngle = adjustAngle;

                    // The marked ruler points go through camera real coordinates, are rotated
                    // about the real rotation center by AdjustAngle, and are converted back to
                    // ruler coordinates. This predicts where the two features will be after the
                    // turn.
                    Point point_1 = new Point();
                    Point point_2 = new Point();
                    //根据计算出的结果进行角度调整
                    //根据标定角度进行坐标转换到相机坐标系下
                    point_1 = Algorithm.Instance.GetRealByCamera(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id,
                        new Point(_point_1.X, _point_1.Y));
                    point_2 = Algorithm.Instance.GetRealByCamera(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id,
                        new Point(_point_2.X, _point_2.Y));
                    //获取相机坐标系下的旋转中心，转换到机械坐标系的坐标
                    Point rotateCenter = Algorithm.Instance.GetRotateCenter_Real();
                    //基于旋转中心进行旋转
                    Point point_1_rotate = Algorithm.Instance.GetPointAfterRotation_Real(point_1, rotateCenter, AdjustAngle);
                    Point point_2_rotate = Algorithm.Instance.GetPointAfterRotation_Real(point_2, rotateCenter, AdjustAngle);
                    //结果坐标开始转换到表盘上的物理坐标
                    Point rulerPoint1 = Algorithm.Instance.GetRulerInCamera(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, point_1_rotate);
                    Point rulerPoint2 = Algorithm.Instance.GetRulerInCamera(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, point_2_rotate);
                    //这里的旋转到了下一个工位，需要转换到下一个工位坐标定义
                    double angle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition() + AdjustAngle;
                    _point_in_wafer_1 = CommonOperation.Instance.GetPointFromRulerToWafer(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, angle, rulerPoint1, _isInRecipe);
                    _point_in_wafer_2 = CommonOperation.Instance.GetPointFromRulerToWafer(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, angle, rulerPoint2, _isInRecipe);

                    // This is a relative turn by AdjustAngle, so its result depends on the axis
                    // position at this moment.
                    DefaultConfig.Motion.SafeMotorMotion.SafeRelativeMove_Turn(AdjustAngle, true, true);
                    // The position is read after the move call returns, and it is the value shown
                    // as the result of the adjustment.
                    FinalAngle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                    // Clearing both flags also forces CanAngleAdjust to false, so another
                    // adjustment needs both points marked again.
                    AlreadySetPoint1Pos = false;
                    AlreadySetPoint2Pos = false;
                    Controls.MessageBox.Show("调整完成", null, null, MessageBoxButton.OK);
                    // Saving is enabled only on this successful path. The 45-degree rejection and
                    // any exception leave it disabled.
                    CanSetCH1Angle = true;
                }
                catch (Exception e)
                {
                    e.ToString().LogInfoWrite("SemiFramework");
                    Controls.MessageBox.Show(e.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                });
            }
            catch (Exception e)
            {
                e.ToString().LogInfoWrite("SemiFramework");
                Controls.MessageBox.Show(e.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Converts stored wafer point 1 to ruler coordinates at the current turn angle, then moves
        /// X, then Y, then to the camera focus. The calls run in that order on the calling thread.
        /// </summary>
        private void MoveTo1stPt(object obj)
        {
            try
            {
                // 计算转换到经由夹具旋转量后被摆放在工作位上的工件上的坐标
                double angle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                // 把这个Wafer上的坐标，转换到标尺上的坐标
                var r = CommonOperation.Instance.GetPointFromWaferToRuler(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, angle, new Point(_point_in_wafer_1.X, _point_in_wafer_1.Y), _isInRecipe);
                // X and Y are absolute moves to the converted ruler position, so the result does
                // not depend on where the axes were before.
                DefaultConfig.Motion.SafeMotorMotion.SafeAbsoluteMove_X(r.X, true, false);
                DefaultConfig.Motion.SafeMotorMotion.SafeAbsoluteMove_Y(r.Y, true, false);
                DefaultConfig.Motion.SafeMotorMotion.SafeMoveToCameraFocus(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, true, false);
            }
            catch (Exception e)
            {
                e.ToString().LogInfoWrite("SemiFramework");
                Controls.MessageBox.Show(e.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// Mirror of MoveTo1stPt for wafer point 2. That point is either the suggested point, the
        /// one marked in Set2ndPoint, or the rotated one after an adjustment.
        /// </summary>
        private void MoveTo2ndPt(object obj)
        {
            try
            {
                // 计算转换到经由夹具旋转量后被摆放在工作位上的工件上的坐标
                double angle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                // 把这个Wafer上的坐标，转换到标尺上的坐标
                var r = CommonOperation.Instance.GetPointFromWaferToRuler(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, angle, new Point(_point_in_wafer_2.X, _point_in_wafer_2.Y), _isInRecipe);
                DefaultConfig.Motion.SafeMotorMotion.SafeAbsoluteMove_X(r.X, true, false);
                DefaultConfig.Motion.SafeMotorMotion.SafeAbsoluteMove_Y(r.Y, true, false);
                DefaultConfig.Motion.SafeMotorMotion.SafeMoveToCameraFocus(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id, true, false);
            }
            catch (Exception e)
            {
                e.ToString().LogInfoWrite("SemiFramework");
                Controls.MessageBox.Show(e.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }

        /// <summary>
        /// 实现CH1调整后角度写入
        /// </summary>
        /// <param name="obj"></param>
        private void SetChannelAngle(object obj)
        {
            try
            {
                // The saved angle is the turn axis command position at the time of the click, not
                // FinalAngle. Any manual turn made after the adjustment is therefore included.
                double angle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();

                // Looks up the cutting data entry for the channel LoadedCommand selected. If it is
                // missing, the cutting data is rebuilt from the recipe before writing.
                var currentChannelData = CuttingDataManager.CuttingData.ChannelDataList.Find(c => c.ChannelType == _currentChannelType);
                if (currentChannelData == null)
                {
                    WaferInfoParameter waferInfoParameter = null;
                    if (_isInRecipe)
                    {
                        waferInfoParameter = _paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                    }
                    else
                    {
                        waferInfoParameter = _paramList.GetRecipeParameter<WaferInfoParameter>();
                    }
                    if (waferInfoParameter != null)
                    {
                        // Rebuilds the channel list from the recipe's channel count. The lookup
                        // below is then repeated against the new list.
                        CuttingDataManager.CuttingData.Initial(waferInfoParameter.ChannelNum);
                        IParamList paramList = IoC.Get<IParameterManager>() as IParamList;//获取当前的配方参数
                        WaferChannelListItem waferChannelListitem = null;
                        if (_isInRecipe)
                        {
                            waferChannelListitem = paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                        }
                        else
                        {
                            waferChannelListitem = paramList.GetRecipeParameter<WaferChannelListItem>();
                        }

                        currentChannelData = CuttingDataManager.CuttingData.ChannelDataList.Find(c => c.ChannelType == _currentChannelType);

                        //如果是称重通道，则将该通道的角度写入，并且算出双通道配置的其他通道的角度
                        if (_currentChannelType == SemiTermDef.EChannelType.CH1)
                        {
                            // For CH1 the first recipe channel gets the current angle, and each
                            // later channel gets the previous channel's stored angle plus the
                            // recipe difference between the two. For example, recipe angles 0 and
                            // 90 with a current angle of 1.5 give 1.5 and 91.5.
                            for (int i =0;i< waferChannelListitem.WaferChannelList.Count;i++) 
                            {
                                if (i == 0)
                                {
                                    SemiTermDef.EChannelType curChannelType = waferChannelListitem.WaferChannelList[i].ChannelType;
                                    currentChannelData = CuttingDataManager.CuttingData.ChannelDataList.Find(c => c.ChannelType == curChannelType);
                                    currentChannelData.ChannelAngle = angle;
                                }
                                else
                                {
                                    double oriChannelDeltaAngle = waferChannelListitem.WaferChannelList[i].Angle 
                                        - waferChannelListitem.WaferChannelList[i-1].Angle;
                                    SemiTermDef.EChannelType channelTypePre = waferChannelListitem.WaferChannelList[i-1].ChannelType;
                                    SemiTermDef.EChannelType curChannelType = waferChannelListitem.WaferChannelList[i].ChannelType;
                                    ChannelData channelDataPre = CuttingDataManager.CuttingData.ChannelDataList.Find(c => c.ChannelType == channelTypePre);
                                    ChannelData channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(c => c.ChannelType == curChannelType);
                                    channelData.ChannelAngle = channelDataPre.ChannelAngle + oriChannelDeltaAngle;
                                }
                            }
                        }
                        else
                        {
                            // For any channel other than CH1 only that channel is written, and the
                            // other channels keep their stored angles.
                            currentChannelData.ChannelAngle = angle;
                        }
                        // Saves the updated cutting data, so the angle persists beyond this view.
                        CuttingDataManager.CuttingData.Write();
                        
                    }
                    else
                    {
                        // Without channel data or a wafer parameter nothing can be saved, so the
                        // flow is not reset and the angle can be saved again.
                        Controls.MessageBox.Show("未找到晶圆信息参数，角度未保存", "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
                        // Returning here skips the button reset below, so the save step stays
                        // available.
                        return;
                    }
                }
                else
                {
                    IParamList paramList = IoC.Get<IParameterManager>() as IParamList;
                    WaferChannelListItem waferChannelListitem = null;

                    if (_isInRecipe)
                    {
                        waferChannelListitem = paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                    }
                    else
                    {
                        waferChannelListitem = paramList.GetRecipeParameter<WaferChannelListItem>();
                    }

                    //如果当前是称重通道，则将该通道的角度写入，并且算出双通道配置的其他通道的角度
                    if (_currentChannelType == SemiTermDef.EChannelType.CH1)
                    {
                        // Same propagation as the rebuild branch above. Every later channel
                        // follows from the one before it, starting from the current angle.
                        for (int i = 0; i < waferChannelListitem.WaferChannelList.Count; i++)
                        {
                            if (i == 0)
                            {
                                SemiTermDef.EChannelType curChannelType = waferChannelListitem.WaferChannelList[i].ChannelType;
                                currentChannelData = CuttingDataManager.CuttingData.ChannelDataList.Find(c => c.ChannelType == curChannelType);
                                currentChannelData.ChannelAngle = angle;
                            }
                            else
                            {
                                double oriChannelDeltaAngle = waferChannelListitem.WaferChannelList[i].Angle
                                                            - waferChannelListitem.WaferChannelList[i - 1].Angle;
                                SemiTermDef.EChannelType channelTypePre = waferChannelListitem.WaferChannelList[i - 1].ChannelType;
                                SemiTermDef.EChannelType curChannelType = waferChannelListitem.WaferChannelList[i].ChannelType;
                                ChannelData channelDataPre = CuttingDataManager.CuttingData.ChannelDataList.Find(c => c.ChannelType == channelTypePre);
                                ChannelData channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(c => c.ChannelType == curChannelType);
                                channelData.ChannelAngle = channelDataPre.ChannelAngle + oriChannelDeltaAngle;
                            }
                        }
                    }
                    else
                    {
                        currentChannelData.ChannelAngle = angle;
                    }
                    // Saves the updated angles, just as in the rebuild branch.
                    CuttingDataManager.CuttingData.Write();
                }
                // After a save, the flow returns to marking point 1, with point 2 disabled until
                // point 1 is marked again.
                Set1ndPtCommandEnable = true;
                Set2ndPtCommandEnable = false;
            }
            catch (Exception e)
            {
                e.ToString().LogInfoWrite("SemiFramework");
                Controls.MessageBox.Show(e.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
        #endregion

        /// <summary>
        /// Called when the view loads. It resets the whole calibration flow, so each visit starts
        /// with no marked points and no save pending.
        /// </summary>
        public void LoadedCommand(object sender, RoutedEventArgs e)
        {
            //获取当前的界面从而取得角度校准的方式
            try
            {
                // The view passes itself as the sender; its IsInRecipe replaces the value given to
                // the constructor, and InitialPoint reads the matching recipe source.
                var view = (ManualAngleAdjust_Cali)sender;
                // A null sender stays null through the cast and skips the setup. A sender of
                // another type throws and is reported by the catch.
                if (view != null)
                {
                    // The property setter updates _isInRecipe before InitialPoint reads it.
                    IsInRecipe = view.IsInRecipe;
                    //初始化标定需要用到的两个点相关信息
                    InitialPoint();

                    //初始化各种参数
                    CanAngleAdjust = false;
                    CanSetCH1Angle = false;
                    AlreadySetPoint1Pos = false;
                    AlreadySetPoint2Pos = false;
                    if (GlobalDevice.CameraAxisDevices != null)
                    {
                        // Clears the shapes on the camera devices. The null check lets the reset
                        // proceed without them.
                        GlobalDevice.CameraAxisDevices.Shapes.Clear();//清除角度校准过程中产生的角度校准中心点和边沿点数据。
                    }
                    Set1ndPtCommandEnable = true;
                    Set2ndPtCommandEnable = false;

                    // In recipe mode the channel is always CH1, without looking at the turn axis.
                    if (_isInRecipe)
                    {
                        SetChannelAngleCommandContent = "设为CH1调整后角度";
                        _currentChannelType = SemiTermDef.EChannelType.CH1;
                    }
                    else
                    {
                        // Reads the active recipe's wafer parameter from _paramList, which
                        // InitialPoint has just filled.
                        WaferInfoParameter waferInfoParameter = _paramList.GetRecipeParameter<WaferInfoParameter>();

                        //当前角度和配方中的角度的比较，如果角度差在45°以内，则默认是称重通道1，否则是称重通道2
                        double currentAngle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();//当前角度
                        // A turn angle within 45 degrees of the recipe's AngleCH1 means CH1;
                        // otherwise CH2. With AngleCH1 = 0, a current angle of 30 gives CH1 and 90
                        // gives CH2. Without a wafer parameter it is CH1, as in recipe mode.
                        if (waferInfoParameter == null || Math.Abs(currentAngle - waferInfoParameter.AngleCH1) < 45)
                        {
                            // The caption and the channel are set together, so the button text
                            // matches the channel that SetChannelAngle will write.
                            SetChannelAngleCommandContent = "设为CH1调整后角度";
                            _currentChannelType = SemiTermDef.EChannelType.CH1;
                        }
                        else
                        {
                            SetChannelAngleCommandContent = "设为CH2调整后角度";
                            _currentChannelType = SemiTermDef.EChannelType.CH2;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                exception.ToString().LogInfoWrite("SemiFramework");
                Controls.MessageBox.Show(exception.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
            }
        }
    }
}
