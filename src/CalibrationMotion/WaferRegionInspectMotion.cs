/*
 * Moves the camera to the wafer edge at the CH1 channel angle, applies the wafer-centre light and
 * camera settings, then hands off to WaferCenterCalculate to find the wafer centre, as a
 * DelegateBase job with Check, Do and Finish overrides. Settings arrive through write-only
 * properties and must be set before Check. Check requires the job's camera to be the stage's
 * currently selected camera, validates exposure, gain, lights and four axes, and records in the
 * step config whether a back light is in use. It publishes a motion-start event on success, and
 * Finish publishes the matching stop event.
 */
using ZallavoControl.Controls;
using MwFramework.Controls.UIControl;
using MwFramework.Controls.UIControl.ViewModel;
using MwFramework.Device.Motion;
using MwFramework.ManagerService;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy;
using Zallavo.SemiFramework.WaferCalibration.Event;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using ZallavoFramework.Core.Interfaces;
using Stylet;
using System.Windows;

using Vision = Zallavo.SemiFramework.DefaultConfig.Vision.Algorithm;
using MessageBox = ZallavoControl.Controls.MessageBox;
using System;
using SemiTermDef = Zallavo.SemiFramework.DefaultConfig.SemiTermDef;
using ZallaVoGeneralLog.Extension;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion
{
    public class WaferRegionInspectMotion : MwFramework.ManagerService.DelegateBase
    {
        MwCameraExtend _selectedCamera;
        IParamList _paramList;
        WaferCenterCalibrationParameter _waferCenterInspectParameter;
        WaferInfoParameter _waferInfoParameter;

        /// <summary>
        /// When true, Do rethrows any exception instead of reporting it.
        /// </summary>
        bool _isStop = false;

        public bool IsStop
        {
            get { return _isStop; }
            set { _isStop = value; }
        }

        public WaferCenterCalibrationParameter WaferCenterInspectParameter
        {
            set => _waferCenterInspectParameter = value;
        }
        public WaferInfoParameter WaferInfoParameter
        {
            set => _waferInfoParameter = value;
        }
        public MwCameraExtend SelectedCamera { set => _selectedCamera = value; }

        public WaferRegionInspectMotion()
        {
        }

        public override bool Check(object state)
        {
            // Reference comparison of cameras; when _selectedCamera is null this passes only if
            // the device's camera is also null, and the next test then rejects it.
            if (!(GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera == _selectedCamera))
            {
                MessageBox.Show($"请切换至{_selectedCamera?.Name}", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return false;
            }

            if (_selectedCamera == null || _selectedCamera.Camera == null)
            {
                MessageBox.Show("使用相机连接异常", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return false;
            }

            if (!_selectedCamera.Camera.IsGrabbing)
            {
                MessageBox.Show("请打开相机连续采集", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return false;
            }

            var exposure = _waferCenterInspectParameter.Exposure;
            var gain = _waferCenterInspectParameter.Gain;

            if (exposure == 0)
            {
                MessageBox.Show("相机曝光值为【0】", "", "提示", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return false;
            }

            if (gain == 0)
            {
                var result = MessageBox.Show("相机增益为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                if (result == MessageBoxResult.No)
                {
                    return false;
                }
            }

            var lightValueList = _waferCenterInspectParameter.LightValueList;
            foreach (var item in lightValueList)
            {
                // 背光源判断
                if (item.Name.Contains("背"))
                {
                    // The flag follows the value of each back light whose name matches, so with
                    // several matches the last one wins; it is written before the zero-light
                    // prompt and stays set even if Check later returns false.
                    if (item.Value == 0)
                    {
                        StepConfigManager.Instance.StepConfigItem.IsEdgePatternUseBackLight = false;
                    }
                    else
                    {
                        StepConfigManager.Instance.StepConfigItem.IsEdgePatternUseBackLight = true;
                    }
                }

                if (item.Value == 0)
                {
                    var result = MessageBox.Show($"光源【{item.Name}】光强为【0】，是否继续？", "", "提示", MessageBoxButton.YesNo, MessageBoxImage.Asterisk, MessageBoxResult.No);
                    if (result == MessageBoxResult.No)
                    {
                        return false;
                    }
                }
            }

            // Each axis must be servo-enabled and homed, checked for X, Y, Turn and Z in that
            // order.
            AxisState axisX = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisX.GetState(ref axisX);
            if (!axisX.Servo)
            {
                MessageBox.Show("X轴未上使能", "", "报警", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return false;
            }

            if (!axisX.AlreadyHome)
            {
                MessageBox.Show("X轴未回零", "", "报警", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return false;
            }

            AxisState axisY = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisY.GetState(ref axisY);
            if (!axisY.Servo)
            {
                MessageBox.Show("Y轴未上使能", "", "报警", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return false;
            }

            if (!axisY.AlreadyHome)
            {
                MessageBox.Show("Y轴未回零", "", "报警", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return false;
            }

            AxisState axisTurn = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisTurn.GetState(ref axisTurn);
            if (!axisTurn.Servo)
            {
                MessageBox.Show("Turn轴未上使能", "", "报警", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return false;
            }

            if (!axisTurn.AlreadyHome)
            {
                MessageBox.Show("Turn轴未回零", "", "报警", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return false;
            }

            AxisState axisZ = new AxisState();
            GlobalDevice.CameraAxisDevices.AxisZ.GetState(ref axisZ);
            if (!axisZ.Servo)
            {
                MessageBox.Show("Z轴未上使能", "", "报警", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return false;
            }

            if (!axisZ.AlreadyHome)
            {
                MessageBox.Show("Z轴未回零", "", "报警", MessageBoxButton.OK, MessageBoxImage.Asterisk, MessageBoxResult.None);
                return false;
            }

            if (!base.Check(state))
                return false;

            // The start event is sent only after base.Check passes; a missing aggregator still
            // lets Check succeed.
            var eventAggregator = IoC.Get<IEventAggregator>();
            if (eventAggregator == null) return true;
            eventAggregator.Publish(new MotionStatusEvent(true, false));

            return true;
        }

        public override void Do(object state)
        {
            try
            {
                CommonOperation.Instance.SetAllAxisesCommon();
                SafeMotorMotion.SafeMoveToCameraFocus(_selectedCamera.Id, true);
                // The edge move here and the turn move below are started with their wait flags
                // off; the waits come after the light and exposure setup, so that setup runs while
                // the axes are still moving.
                SafeMotorMotion.SafeMoveToWaferEdgePoint(axisWait: false);

                var paramList = (IParamList)IoC.Get<IParameterManager>();
                var channelListOpenedParameter = paramList.GetRecipeOpenParameter<WaferChannelListItem>();
                // The null-conditional and as give null when no recipe parameter is open or it has
                // another type; Find on the next line then throws into the catch below.
                var waferChannelListItem = channelListOpenedParameter?.Parameter as WaferChannelListItem;
                // The turn angle always comes from the CH1 entry of the opened recipe's
                // channel list, whatever channel is selected elsewhere.
                var waferChannelItem = waferChannelListItem.WaferChannelList.Find(w => w.ChannelType == SemiTermDef.EChannelType.CH1);
                var turnAngle = waferChannelItem.Angle;
                // The same angle is passed to CenterCalculate, so the calculation works at the
                // angle the turn axis was sent to.
                SafeMotorMotion.SafeAbsoluteMove_Turn(turnAngle, false);
                base.CheckCancel();

                var lightValueList = _waferCenterInspectParameter.LightValueList;
                CommonOperation.Instance.TurnLightsOn(lightValueList, _selectedCamera.Id);
                base.CheckCancel();

                var hardwareDeviceCollection = GlobalDevice.CameraAxisDevices.HardwareDeviceList;
                // Exposure and gain are set on the hardware device entry whose camera id matches,
                // not on the camera object itself; no match leaves hardwareDevice null and the
                // next line throws.
                var hardwareDevice = hardwareDeviceCollection.Find(w => w.Camera.Id == _selectedCamera.Id);
                hardwareDevice.Exposure = _waferCenterInspectParameter.Exposure;
                hardwareDevice.Gain = _waferCenterInspectParameter.Gain;
                base.CheckCancel();

                // All three axes must reach position before the centre calculation grabs images at
                // the edge.
                SafeMotorMotion.WaitPosition_X();
                SafeMotorMotion.WaitPosition_Y();
                SafeMotorMotion.WaitPosition_Turn();
                base.CheckCancel();

                // The calculation receives this job, the turn angle, the camera and the
                // parameters; its result only picks between the failure and completion messages.
                var isCalculated = WaferCenterCalculate.Instance.CenterCalculate(this, turnAngle, _selectedCamera, _waferCenterInspectParameter);
                if (!isCalculated)
                {
                    MessageBox.Show("标定失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                }
                else
                {
                    MessageBox.Show("标定完成");
                }
            }
            catch (Exception ex)
            {
                // An exception is passed on only when IsStop is set. Otherwise any fault but a
                // cancel is reported in place of the success or failure message.
                if (this._isStop)
                {
                    throw ex;
                }
                else if (!(ex is OperationCanceledException))
                {
                    LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                    MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
                }
            }
        }

        public override void Finish()
        {
            // The stop event pairs with the start event from Check, with both flags reversed.
            base.Finish();
            var eventAggregator = IoC.Get<IEventAggregator>();
            if (eventAggregator == null) return;
            eventAggregator.Publish(new MotionStatusEvent(false, true));
        }
    }
}
