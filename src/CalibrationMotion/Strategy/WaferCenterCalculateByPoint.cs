/*
 * Collects wafer edge points from several turn-axis orientations. Calibration turns the axis to
 * four angles spaced by RotateInterval from the CH1 angle and detects edge points at each stop. It
 * rotates those points back to the starting orientation and publishes them per stop together with
 * their camera coordinates. The axis is returned to the CH1 angle only after all four stops
 * succeed. The test path runs a single detection without rotation and publishes the unrotated
 * points.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using ZallavoControl.Controls;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.ExceptionExtends;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.Event;
using ZallaVoGeneralLog.Extension;
using MwFramework.Controls.UIControl;
using MwFramework.ManagerService;
using Stylet;
using Zallavo.SemiFramework.WaferCalibration.Parameter;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy
{
    /// <summary>
    /// 通过边缘求取晶圆中心
    /// </summary>
    public class WaferCenterCalculateByPoint : IWaferCenterCalculate
    {
        /// <summary>
        /// Example: angleCH1 10 and RotateInterval 90 visit 10, 100, 190 and 280. A failed
        /// detection returns false at once, leaving the axis at that stop.
        /// </summary>
        public bool CaliWaferCenter(DelegateBase motion, double angleCH1, MwCameraExtend useCamera, WaferCenterCalibrationParameter waferCenterInspectParameter)
        {
            try
            {
                for (int i = 0; i < 4; i++)
                {
                    // Checked before each stop, so a cancel request ends the sequence between
                    // moves.
                    motion.CheckCancel();
                    SafeMotorMotion.SafeAbsoluteMove_Turn(angleCH1 + waferCenterInspectParameter.RotateInterval * i, false, true);
                    // Fixed 500 ms pause after the move before the snapshot is taken.
                    Thread.Sleep(500);

                    if (!InspectPoint(i, useCamera, waferCenterInspectParameter))
                    {
                        return false;
                    }
                }

                SafeMotorMotion.SafeAbsoluteMove_Turn(angleCH1, false, true);
                return true;
            }
            catch (ImageIdentifyException ex)
            {
                // Image identification errors are only logged, with no message box, and yield
                // false.
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                return false;
            }
            catch (OperationCanceledException ex)
            {
                // Cancellation is passed on to the caller rather than reported as a failed
                // calibration.
                throw ex;
            }
            catch (Exception ex)
            {
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        public void InspectTest(MwCameraExtend useCamera, string modelFileName)
        {
            Point ptMove = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
            Point[] ptsInCamera = new Point[1];
            var cameraData = useCamera.Camera.SnapImage(2000);
            if (cameraData == null) throw new Exception("请打开相机连续采集");
            Point[] ptsInMachine;
            // Unlike the calibration path, a failed detection here only shows a message; a null
            // snapshot still throws.
            if (!VisionProcess.Instance.EdgePattern(cameraData, useCamera.Id, modelFileName, ptMove, ref ptsInCamera, out ptsInMachine))
            {
                ZallavoControl.Controls.MessageBox.Show("识别失败");
            }
            else
            {
                var eventAgg = IoC.Get<IEventAggregator>();
                eventAgg?.Publish(new WaferEdgeInspectByPointEvent(new List<Point>(ptsInCamera),new List<Point>(ptsInMachine)));
            }
        }


        private bool InspectPoint(int index, MwCameraExtend useCamera, WaferCenterCalibrationParameter waferCenterInspectParameter)
        {
            string modelFileName = waferCenterInspectParameter.ModelFileName;
            Point ptMove = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
            // The array is passed by ref, so after the call the loop below follows whatever length
            // EdgePattern left in it.
            Point[] ptsInCamera = new Point[1];
            Point[] ptsInMachine;
            if (!VisionProcess.Instance.EdgePattern(useCamera.Camera.SnapImage(2000), useCamera.Id, modelFileName, ptMove, ref ptsInCamera, out ptsInMachine))
            {
                ZallavoControl.Controls.MessageBox.Show("识别失败");
                return false;
            }

            List<Point> machinePoints = new List<Point>();
            List<Point> cameraPoints = new List<Point>();

            for (int i = 0; i < ptsInCamera.Length; i++)
            {
                double angle = waferCenterInspectParameter.RotateInterval * index;

                //修正后的识别边缘点坐标
                Point ptRealCam = Algorithm.Instance.GetRealByCamera(useCamera.Id, ptsInCamera[i]);// 实际坐标
                Point center = Algorithm.Instance.GetRotateCenter_Real();
                // Rotating by minus this stop's offset about the real rotation center reverses the
                // turn made for the stop. Points from every stop therefore share the orientation
                // of stop 0.
                Point ptAfterRotation = Algorithm.Instance.GetPointAfterRotation_Real(ptRealCam, center, -angle);//旋转之后的位置
                machinePoints.Add(ptAfterRotation);

                //低倍率相机坐标
                Point ptLowCam = Algorithm.Instance.GetRulerInCamera(useCamera.Id, ptAfterRotation);//机械坐标转低倍率
                cameraPoints.Add(ptLowCam);

            }

            var eventAgg = IoC.Get<IEventAggregator>();
            // Each event carries its stop index, the rotated machine points, their camera
            // coordinates and the unrotated machine points returned by EdgePattern.
            eventAgg?.Publish(new WaferEdgeCali_PointsEvent(index, machinePoints, cameraPoints, new List<Point>(ptsInMachine)));
            return true;
        }

    }
}
