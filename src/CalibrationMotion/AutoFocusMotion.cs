/*
 * Checks that the camera and lights are usable and that the X, Y, Turn and Z axes are ready, then
 * runs either a focus over the low and high cameras or a single focus on the selected camera.
 * Check and Do both read the same boxed bool state, where true means all cameras, so the caller
 * must pass the same value to both. Check stops at the first failed test with a message, then
 * defers to base.Check, and only then publishes MotionStatusEvent(true, false). Finish publishes
 * MotionStatusEvent(false, true) and sets IsDone.
 */
using System;
using ZallavoFramework.Core.Common;
using MwFramework.Controls.UIControl.ViewModel;
using MwFramework.ManagerService;
using ZallavoControl.Controls;
using Zallavo.SemiFramework.WaferCalibration.Event;
using MwFramework.Device.Motion;
using ZallaVoGeneralLog.Extension;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion
{
    public class AutoFocusMotion : DelegateBase
    {
        /// <summary>
        /// Passed unchanged to AutoFocusOperation.AutoFocus on the single-camera path; the
        /// all-cameras path does not read it.
        /// </summary>
        public bool IsCameraAxisViewDoAutoFocus = false;

        /// <summary>
        /// Cleared each time CheckVision runs and set only at the end of Finish, so it reads true
        /// only between a finished run and the next check.
        /// </summary>
        public bool IsDone = false;

        public AutoFocusMotion()
        {
        }

        /// <summary>
        /// Reads exposure and gain from the device's camera through ref arguments. A zero exposure
        /// aborts with no choice. A zero gain, or any light at intensity 0, asks a Yes/No question
        /// whose default is No. Each dark light prompts separately, so three dark lights can mean
        /// three prompts, and the first No returns false.
        /// </summary>
        bool CheckVision(HardwareDevice hardwareDevice)
        {
            IsDone = false;
            double cExposureTime = 0;
            double dGain = 0;
            hardwareDevice.Camera.Camera.GetExposureTime(ref cExposureTime);
            hardwareDevice.Camera.Camera.GetGain(ref dGain);
            // Exact comparison with 0: any nonzero exposure passes, however small.
            if (cExposureTime == 0)
            {
                MessageBox.Show(string.Format("{0}曝光值为【0】", hardwareDevice.Camera.Name), "", "提示",
                    System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk,
                    System.Windows.MessageBoxResult.None);
                return false;
            }
            if (dGain == 0)
            {
                var result = MessageBox.Show(string.Format("{0}增益为【0】，是否继续？", hardwareDevice.Camera.Name), "",
                    "提示",
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Asterisk,
                    System.Windows.MessageBoxResult.No);
                if (result == System.Windows.MessageBoxResult.No)
                {
                    return false;
                }
            }
            foreach (var item in hardwareDevice.Lights)
            {
                if (item.Intensity == 0)
                {
                    var result = MessageBox.Show(string.Format("{0}光强为【0】，是否继续？", item.Name), "", "提示",
                        System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Asterisk,
                        System.Windows.MessageBoxResult.No);
                    if (result == System.Windows.MessageBoxResult.No)
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        public override bool Check(object state)
        {
            // A direct unboxing cast, so a state that is not a bool throws instead of returning
            // false.
            var isFocusAllCameras = (bool)state;

            if (isFocusAllCameras)
            {
                // Takes the first device whose camera Id contains "Low" and then the first
                // containing "High". The low camera is checked first, so a No on the low camera
                // means the high camera is never checked.
                HardwareDevice hardwareDevice =
                    DefaultConfig.GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w =>
                        w.Camera.Id.Contains("Low"));
                if (CheckVision(hardwareDevice) == false)
                    return false;
                hardwareDevice = DefaultConfig.GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w =>
                    w.Camera.Id.Contains("High"));
                if (CheckVision(hardwareDevice) == false)
                    return false;
            }
            else
            {

                // Looks the selected device up again in the list by camera Id, so it is the first
                // list entry with that Id that gets checked.
                HardwareDevice selectedDevice =
                    DefaultConfig.GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w =>
                        w.Camera.Id == DefaultConfig.GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Camera.Id);
                if (CheckVision(selectedDevice) == false)
                    return false;
            }


            // Axes are tested in the order X, Y, Turn, Z, each for servo enable and then for
            // homing. The first failure shows one alarm and returns, so at most one axis alarm
            // appears per check.
            AxisState stateX = new AxisState();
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

            AxisState stateY = new AxisState();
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

            AxisState stateTurn = new AxisState();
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


                AxisState stateZ = new AxisState();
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


            // The base check runs only after every device test has passed.
            if (base.Check(state) == false)
            {
                return false;
            }


            // Published only when the whole check succeeds; if no aggregator is registered, no
            // event is sent.
            var aggregator = IoC.Get<Stylet.IEventAggregator>();
            aggregator?.Publish(new MotionStatusEvent(true, false));

            return true;
        }

        /// <summary>
        /// A failed focus call returns silently with no completion message, since the focus
        /// operation has shown its own. Any exception is logged and shown.
        /// </summary>
        public override void Do(object state)
        {
                try
                {
                    // Same cast and meaning as in Check. The focus routine chosen here matches the
                    // cameras Check validated only if the same state is passed.
                    var isFocusAllCameras = (bool)state;
                    if (isFocusAllCameras)
                    {
                        if (Operation.AutoFocusOperation.Instance.AutoFocusAllRange() == false)
                        {
                            return;
                        }
                    }
                    else
                    {
                        if (Operation.AutoFocusOperation.Instance.AutoFocus(IsCameraAxisViewDoAutoFocus) == false)
                        {
                            return;
                        }
                    }

                    // Reached only when the chosen focus call returned true.
                    MessageBox.Show("自动对焦完成");
                }
                catch (Exception ex)
                {
                    // The full exception text, stack included, goes to the log; the operator sees
                    // only the message.
                    LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                    MessageBox.Show(ex.Message.ToString(), "", "报警", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Hand, System.Windows.MessageBoxResult.None);
                }
        }

        public override void Finish()
        {
            // IsDone becomes true only after the base finish and the status event.
            base.Finish();
            var aggregator = IoC.Get<Stylet.IEventAggregator>();
            aggregator?.Publish(new MotionStatusEvent(false, true));
            IsDone = true;
        }
    }
}
