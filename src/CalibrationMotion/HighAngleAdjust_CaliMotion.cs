/*
 * Performs a high-magnification angle calibration that levels the Turn axis against a pattern
 * model and refines a stored reference point. Check validates the camera, the exposure, gain and
 * lights held in the settings, and the four axes. Do then moves to the camera's focus, applies
 * those lights and camera settings, and makes two levelling passes. The first pass measures two
 * points one die block apart and rotates once; the second measures points spread over part of the
 * wafer diameter and repeats until the angle is under AngleLimit. A final pattern search at the
 * reference writes the refined point back into the settings, and the three write-only properties
 * must be set before Check runs.
 */
using System;
using System.Windows;
using ZallavoControl.Controls;
using MwFramework.Controls.UIControl;
using MwFramework.ManagerService;
using MessageBox = ZallavoControl.Controls.MessageBox;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using ZallaVoGeneralLog.Extension;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion
{
    public class HighAngleAdjust_CaliMotion : DelegateBase
    {
        /// <summary>
        /// Supplies Camera for the checks and exposure and gain, Id for moves and coordinate
        /// conversions, and SnapImage for pattern searches.
        /// </summary>
        MwCameraExtend _selectedCamera;

        public MwCameraExtend SelectedCamera
        {
            set { _selectedCamera = value; }
        }


        /// <summary>
        /// Supplies exposure, gain, lights, the reference point, DistanceRate, AngleLimit and
        /// ModelFileName. Do writes the refined Point_X and Point_Y back into it.
        /// </summary>
        Parameter.HighAngleCalibrationParameter _highAngleCalibrationSetting;

        public Parameter.HighAngleCalibrationParameter HighAngleCalibrationSetting
        {
            set { _highAngleCalibrationSetting = value; }
        }

        /// <summary>
        /// Only DieBlockWidth is read; it sets the spacing of the measurement points.
        /// </summary>
        Parameter.WaferChannelItem _waferChannelItem;

        public Parameter.WaferChannelItem WaferChannelItem
        {
            set { _waferChannelItem = value; }
        }


        /// <summary>
        /// Pivot for GetPointAfterRotate_Ruler. Only the index-0 pass sets it, from its first found
        /// point, and later passes keep that value.
        /// </summary>
        private Point _angleAlignPoint_Ruler = new Point();

        public HighAngleAdjust_CaliMotion()
        {

        }


        public override bool Check(object state)
        {
            // Null camera or null driver fails before any other test.
            if (_selectedCamera == null || _selectedCamera.Camera == null)
            {
                MessageBox.Show("使用相机连接异常", "", "提示",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk,
                    System.Windows.MessageBoxResult.None);
                return false;
            }

            if (_selectedCamera.Camera.IsGrabbing == false)
            {
                MessageBox.Show("请打开相机连续采集", "", "提示",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk,
                    System.Windows.MessageBoxResult.None);
                return false;
            }

            // These are the exposure and gain Do will apply, not the values the camera currently
            // holds.
            double cExposureTime = _highAngleCalibrationSetting.Exposure;
            double dGain = _highAngleCalibrationSetting.Gain;
            // A zero exposure aborts. A zero gain, or any light entry at 0, asks Yes/No with No as
            // the default.
            if (cExposureTime == 0)
            {
                MessageBox.Show("相机曝光值为【0】", "", "提示",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk,
                    System.Windows.MessageBoxResult.None);
                return false;
            }
            if (dGain == 0)
            {
                var result = MessageBox.Show("相机增益为【0】，是否继续？", "", "提示",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Asterisk,
                    System.Windows.MessageBoxResult.No);
                if (result == MessageBoxResult.No)
                {
                    return false;
                }
            }
            var lightValueListParameter = _highAngleCalibrationSetting.LightValueList;
            foreach (var item in lightValueListParameter)
            {
                if (item.Value == 0)
                {
                    var result = MessageBox.Show($"光源【{item.Name}】光强为【0】，是否继续？", "", "提示",
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Asterisk,
                        System.Windows.MessageBoxResult.No);
                    if (result == MessageBoxResult.No)
                    {
                        return false;
                    }
                }
            }
            // X, Y, Turn and Z must each be servo-enabled and then homed; the first failing test
            // shows one alarm and returns false.
            MwFramework.Device.Motion.AxisState stateX = new MwFramework.Device.Motion.AxisState();
            DefaultConfig.GlobalDevice.CameraAxisDevices.AxisX.GetState(ref stateX);
            if (!stateX.Servo)
            {
                MessageBox.Show("X轴未上使能",
                    "",
                    "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand,
                    System.Windows.MessageBoxResult.None);
                return false;
            }

            if (!stateX.AlreadyHome)
            {
                MessageBox.Show("X轴未回零",
                    "",
                    "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand,
                    System.Windows.MessageBoxResult.None);
                return false;
            }

            MwFramework.Device.Motion.AxisState stateY = new MwFramework.Device.Motion.AxisState();
            DefaultConfig.GlobalDevice.CameraAxisDevices.AxisY.GetState(ref stateY);
            if (!stateY.Servo)
            {
                MessageBox.Show("Y轴未上使能", "", "报警", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand,
                    System.Windows.MessageBoxResult.None);
                return false;
            }

            if (!stateY.AlreadyHome)
            {
                MessageBox.Show("Y轴未回零", "", "报警", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand,
                    System.Windows.MessageBoxResult.None);
                return false;
            }

            MwFramework.Device.Motion.AxisState stateTurn = new MwFramework.Device.Motion.AxisState();
            DefaultConfig.GlobalDevice.CameraAxisDevices.AxisTurn.GetState(ref stateTurn);
            if (!stateTurn.Servo)
            {
                MessageBox.Show("Turn轴未上使能", "", "报警", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand,
                    System.Windows.MessageBoxResult.None);
                return false;
            }

            if (!stateTurn.AlreadyHome)
            {
                MessageBox.Show("Turn轴未回零", "", "报警", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand,
                    System.Windows.MessageBoxResult.None);
                return false;
            }

            MwFramework.Device.Motion.AxisState stateZ = new MwFramework.Device.Motion.AxisState();
            DefaultConfig.GlobalDevice.CameraAxisDevices.AxisZ.GetState(ref stateZ);
            if (!stateZ.Servo)
            {
                MessageBox.Show("Z轴未上使能", "", "报警", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand,
                    System.Windows.MessageBoxResult.None);
                return false;
            }

            if (!stateZ.AlreadyHome)
            {
                MessageBox.Show("Z轴未回零", "", "报警", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Hand,
                    System.Windows.MessageBoxResult.None);
                return false;
            }


            if (base.Check(state) == false)
            {
                return false;
            }

            // Published only after base.Check succeeds; Finish publishes the reverse pair.
            var aggregator = IoC.Get<Stylet.IEventAggregator>();
            aggregator?.Publish(new MotionStatusEvent(true, false));
            return true;
        }

        public override void Do(object state)
        {
                try
                {
                    // Order matters: common axis setup, then the move to this camera's focus, then
                    // lights, then exposure and gain. The CheckCancel after each stage lets a
                    // cancel stop the run between stages.
                    CommonOperation.Instance.SetAllAxisesCommon();
                    DefaultConfig.Motion.SafeMotorMotion.SafeMoveToCameraFocus(_selectedCamera.Id, true, true);
                    this.CheckCancel();

                    Parameter.LightValueListParameter lightValueListParameter = _highAngleCalibrationSetting.LightValueList;
                    CommonOperation.Instance.TurnLightsOn(lightValueListParameter, _selectedCamera.Id);
                    this.CheckCancel();

                    _selectedCamera.Camera.SetExposureTime(_highAngleCalibrationSetting.Exposure);
                    _selectedCamera.Camera.SetGain(_highAngleCalibrationSetting.Gain);
                    this.CheckCancel();

                    // First pass: converts the stored reference from base to ruler coordinates at
                    // the current commanded Turn, then measures there and one DieBlockWidth to the
                    // right. The index-0 pass rotates once and records the pivot.
                    int index = 0;
                    Point point_ruler = new Point(_highAngleCalibrationSetting.Point_X, _highAngleCalibrationSetting.Point_Y);
                    Point point_base = CalibrationMotion.Strategy.HighAngleCalculate.Instance.GetPointFromBaseToRuler(_selectedCamera, DefaultConfig.GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition(), point_ruler);
                    Point point_real_center = new Point(point_base.X, point_base.Y);
                    Point point_real_1 = new Point(point_real_center.X + _waferChannelItem.DieBlockWidth*1.0, point_real_center.Y);
                    AngleAdjustInHigh(index, point_real_center, point_real_1);

                    double fWafer_Big_Radius = 0;
                    // The radius comes from the cutting data when edge patterns are in use,
                    // otherwise from half the diameter in the open recipe.
                    if (DefaultConfig.Config.StepConfigManager.Instance.StepConfigItem.IsUseEdgePattern == true)
                    {
                        fWafer_Big_Radius = DefaultConfig.Data.CuttingDataManager.CuttingData.Radius;
                    }
                    else
                    {
                        var recipe = (MwFramework.ManagerService.IParamList)IoC.Get<ZallavoFramework.Core.Interfaces.IParameterManager>();
                        Parameter.WaferInfoParameter waferInfoParameter = (Parameter.WaferInfoParameter)recipe.GetRecipeOpenParameter<Parameter.WaferInfoParameter>()?.Parameter;
                        fWafer_Big_Radius = waferInfoParameter.Diameter / 2.0;
                    }

                    index = 1;
                    // Baseline span is DistanceRate percent of the diameter. For example, a radius
                    // of 100 at 80% gives a span of 160; with a 5 block width, blockCount =
                    // (int)(160/5/2) = 16, so the points lie ±80 from centre.
                    double fRange = fWafer_Big_Radius * 2.0 * _highAngleCalibrationSetting.DistanceRate / 100.0;
                    int blockCount = (int)(fRange / _waferChannelItem.DieBlockWidth / 2.0);
                    // Keeps at least one block so the two points never coincide. For example, a
                    // span of 6 with width 5 gives (int)0.6 = 0, which becomes 1, so the points
                    // lie ±5 from the centre.
                    if (blockCount == 0)
                    {
                        blockCount = 1;
                    }

                    // Recomputed because the first pass rotated Turn. The two points lie
                    // symmetrically at ±blockCount × DieBlockWidth.
                    point_base = CalibrationMotion.Strategy.HighAngleCalculate.Instance.GetPointFromBaseToRuler(_selectedCamera, DefaultConfig.GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition(), point_ruler);
                    point_real_center = new Point(point_base.X, point_base.Y);
                    point_real_1 = new Point(point_real_center.X - blockCount * _waferChannelItem.DieBlockWidth, point_real_center.Y);
                    Point point_real_2 = new Point(point_real_center.X + blockCount * _waferChannelItem.DieBlockWidth, point_real_center.Y);
                    AngleAdjustInHigh(index, point_real_1, point_real_2);

                    // Captured once so the base-to-ruler and ruler-to-base conversions use the
                    // same angle.
                    double fTurn = DefaultConfig.GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                    point_base = CalibrationMotion.Strategy.HighAngleCalculate.Instance.GetPointFromBaseToRuler(_selectedCamera, fTurn, point_ruler);
                    InspectPoint(point_base, out Point point_ruler_new);
                    // A search that failed has raised Cancel and left the point at (0,0); the run
                    // ends here before that point is stored.
                    this.CheckCancel();
                    Point point_base_new = CalibrationMotion.Strategy.HighAngleCalculate.Instance.GetPointFromRulerToBase(_selectedCamera, fTurn, point_ruler_new);
                    // Written back only if the final search converged and CheckCancel did not end
                    // the run.
                    _highAngleCalibrationSetting.Point_X = point_base_new.X;
                    _highAngleCalibrationSetting.Point_Y = point_base_new.Y;

                    var aggregator = IoC.Get<Stylet.IEventAggregator>();
                    // Reports the commanded Turn position after both passes.
                    aggregator?.Publish(new HighAngleAdjust_FinalAngleEvent(fTurn));
                    MessageBox.Show("角度校正完成");
                }
                catch (Exception ex)
                {
                    // A cancel, whether requested or raised after a failure already shown, ends
                    // the run silently. Any other fault is reported.
                    if (!(ex is OperationCanceledException))
                    {
                        // Logs the full text with its stack, and shows only the message.
                        LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                        MessageBox.Show(ex.Message.ToString(), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand, System.Windows.MessageBoxResult.None);
                    }
                }
        }

        public override void Finish()
        {
            base.Finish();
            var aggregator = IoC.Get<Stylet.IEventAggregator>();
            // Mirrors the start event that Check publishes.
            aggregator?.Publish(new MotionStatusEvent(false, true));
        }

        /// <summary>
        /// Moves X and Y to the point and waits, then snaps and searches for the model, comparing
        /// the found RulerCenter with the commanded stage position. If either offset exceeds 0.001,
        /// it moves to the found centre and searches again; when both are within tolerance, that
        /// centre is returned. For example, stage (10.000, 5.000) and found (10.004, 5.000) gives
        /// dx = 0.004, so it moves and snaps again.
        /// </summary>
        private void InspectPoint(Point point_in_real, out Point point)
        {
            // Set only on convergence; any other exit leaves it at (0,0) with Cancel raised.
            point = new Point();

            string strModelFolder = _highAngleCalibrationSetting.ModelFileName;

            double fTurn = DefaultConfig.GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();

            // 运动到位置
            DefaultConfig.Motion.SafeMotorMotion.SafeAbsoluteMove_X(point_in_real.X, false, false);
            DefaultConfig.Motion.SafeMotorMotion.SafeAbsoluteMove_Y(point_in_real.Y, false, false);
            DefaultConfig.Motion.SafeMotorMotion.WaitPosition_X(Int32.MaxValue);
            DefaultConfig.Motion.SafeMotorMotion.WaitPosition_Y(Int32.MaxValue);

            // attemptsLeft is a budget of 10 shared by moves and failed searches. retriesLeft
            // allows 3 consecutive failures and is reset by any match, so a fourth failure in a
            // row shows the alarm and calls Cancel.
            int retriesLeft = 3;
            int attemptsLeft = 10;
            DefaultConfig.Vision.ImageIdentificationResult imageIdentificationResult = null;
            while (attemptsLeft > 0)
            {
                // After Cancel below, the loop returns here with attemptsLeft unchanged, so this
                // check is what ends it.
                this.CheckCancel();
                // A 500 ms wait precedes every snap, so ten attempts spend at least 5 s waiting.
                System.Threading.Thread.Sleep(500);
                Point point_center = new Point();
                // Commanded, not measured, positions are both passed to the search and used as the
                // reference for the offset.
                Point stage_pos = new Point(DefaultConfig.GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), DefaultConfig.GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                if (DefaultConfig.Vision.VisionProcess.Instance.PatternModel(_selectedCamera.SnapImage(), _selectedCamera.Id, strModelFolder, stage_pos, ref imageIdentificationResult))
                {
                    retriesLeft = 3;
                    point_center = imageIdentificationResult.RulerCenter;
                    var aggregator = IoC.Get<Stylet.IEventAggregator>();
                    aggregator?.Publish(new PatternResultEvent(imageIdentificationResult));

                    double dis_x = point_center.X - stage_pos.X;
                    double dis_y = point_center.Y - stage_pos.Y;

                    if (Math.Abs(dis_x) > 0.001 || Math.Abs(dis_y) > 0.001)
                    {
                        DefaultConfig.Motion.SafeMotorMotion.SafeAbsoluteMove_X(point_center.X, false, false);
                        DefaultConfig.Motion.SafeMotorMotion.SafeAbsoluteMove_Y(point_center.Y, false, false);
                        DefaultConfig.Motion.SafeMotorMotion.WaitPosition_X(Int32.MaxValue);
                        DefaultConfig.Motion.SafeMotorMotion.WaitPosition_Y(Int32.MaxValue);
                    }
                    else
                    {
                        point.X = point_center.X;
                        point.Y = point_center.Y;
                        break;
                    }

                    // Decremented only when a move was needed; the converging iteration leaves the
                    // loop without counting.
                    attemptsLeft--;
                }
                else
                {
                    if (retriesLeft > 0)
                    {
                        attemptsLeft--;
                        retriesLeft--;
                    }
                    else
                    {
                        // A null result gets the generic message; the two specific error strings
                        // are shown as they are; any other error gets the generic one.
                        if (imageIdentificationResult == null)
                        {
                            MessageBox.Show("识别失败", "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand, System.Windows.MessageBoxResult.None);
                        }
                        else
                        {
                            if (imageIdentificationResult.ErrString == "未制作模板" || imageIdentificationResult.ErrString == "图像宽高设置有误")
                            {
                                MessageBox.Show(imageIdentificationResult.ErrString, "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand, System.Windows.MessageBoxResult.None);
                            }                                
                            else
                            {
                                MessageBox.Show("识别失败", "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand, System.Windows.MessageBoxResult.None);
                            }
                                
                        }
                            
                        this.Cancel();
                    }
                }
            }
            // Also reached through failures. For example, 7 moves followed by 3 failures uses all
            // 10 attempts, and the loop exits with this alarm instead of the failure alarm.
            if (attemptsLeft <= 0)
            {
                MessageBox.Show("寻找第一个点位置超过十次，请检查模板", "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand, System.Windows.MessageBoxResult.None);
                this.Cancel();
            }
        }

        /// <summary>
        /// Each iteration finds the pattern at both points, takes the angle of the line between
        /// them, publishes it, and turns by that angle relative to the current position. Pass 0
        /// stops after one rotation. Later passes repeat, up to 10 times, until |angle| &lt;
        /// AngleLimit.
        /// </summary>
        private void AngleAdjustInHigh(int index, Point point_real_1, Point point_real_2)
        {
            int attemptsLeft = 10;
            while (attemptsLeft > 0)
            {
                Point point_found_1 = new Point();
                Point point_found_2 = new Point();

                InspectPoint(point_real_1, out point_found_1);
                if (index == 0)
                {
                    _angleAlignPoint_Ruler.X = point_found_1.X;
                    _angleAlignPoint_Ruler.Y = point_found_1.Y;
                }

                InspectPoint(point_real_2, out point_found_2);
                // Stops before an angle is computed from a point a failed search left at (0,0).
                this.CheckCancel();
                double angle = DefaultConfig.Vision.Algorithm.Instance.GetTwoPointLineAngle_Ruler(point_found_1, point_found_2);
                {
                    var aggregator = IoC.Get<Stylet.IEventAggregator>();
                    aggregator?.Publish(new HighAngleAdjust_AngleAdjustEvent(angle));
                }
                // The rotation is applied before the limit test, so even the final small angle is
                // corrected.
                DefaultConfig.Motion.SafeMotorMotion.SafeRelativeMove_Turn(angle, false, true);
                Point point_real_new = CommonOperation.Instance.GetPointAfterRotate_Ruler(_selectedCamera.Id, this._angleAlignPoint_Ruler, angle);
                Point point_wafer_new = CommonOperation.Instance.GetPointFromRulerToWafer(_selectedCamera.Id, DefaultConfig.GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition(), point_real_new, true);
                if (index > 0)
                {
                    // For example, with AngleLimit 0.01, a measured 0.005 ends the pass, while
                    // 0.02 triggers another measurement.
                    if (Math.Abs(angle) < _highAngleCalibrationSetting.AngleLimit)
                    {
                        break;
                    }
                }
                else
                {
                    break;
                }

                attemptsLeft--;
            }

            if (attemptsLeft <= 0)
            {
                MessageBox.Show($"第{index}次精调超过十次，没有达到第一次精调标准，请检查模板", "",
                    "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand,
                    System.Windows.MessageBoxResult.None);
                this.Cancel();
            }
            // Stops Do here if this pass, or a search inside it, raised Cancel.
            this.CheckCancel();
        }
    }
}
