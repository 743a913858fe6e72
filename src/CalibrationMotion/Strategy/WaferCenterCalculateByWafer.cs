/*
 * Detects the whole wafer in one snapshot, obtaining its center, radius and edge points, and
 * publishes them with the center converted into real coordinates. The calibration path publishes a
 * calibration event, and on any exception shows its full text and returns false. The test path
 * publishes an inspection event instead. It throws on a null snapshot and only shows a message
 * when detection fails.
 */
using System;
using System.Linq;
using System.Windows;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.Event;
using MwFramework.Controls.UIControl;
using MwFramework.ManagerService;
using Stylet;
using ZallavoControl.Controls;
using Zallavo.SemiFramework.WaferCalibration.Parameter;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy
{
    public class WaferCenterCalculateByWafer : IWaferCenterCalculate
    {

        public bool CaliWaferCenter(DelegateBase motion, double angleCH1, MwCameraExtend useCamera, WaferCenterCalibrationParameter waferCenterInspectParameter)
        {
            try
            {
                string modelName = waferCenterInspectParameter.ModelFileName;
                Point ptMove = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                Point ptInCamera,calcPt,center;
                Point[] edgePoints;
                double radius;

                if (!VisionProcess.Instance.InspectWafer(useCamera.Camera.SnapImage(2000), useCamera.Id, modelName, ptMove, out ptInCamera, out center, out radius, out edgePoints))
                {
                    System.Windows.MessageBox.Show("识别点失败");
                    return false;
                }

                // Both the detected center and its real-coordinate conversion are published, so
                // consumers can use either frame.
                calcPt = Algorithm.Instance.GetRealByCameraPixelPoint(useCamera.Id, center);

                var eventAgg = IoC.Get<IEventAggregator>();
                eventAgg?.Publish(new WaferEdgeCali_PointsByWideAngleCameraEvent(calcPt,center,radius,edgePoints.ToList()));
                return true;
            }
            catch (Exception e)
            {
                // Nothing is logged here; the whole exception text, including its stack trace,
                // goes to the message box.
                System.Windows.MessageBox.Show(e.ToString());
                return false;
            }
        }
        public void InspectTest(MwCameraExtend useCamera, string modelFileName)
        {
            Point ptMove = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
            Point ptInCamera = new Point();
            Point center = new Point();
            double radius = 0;
            var cameraData = useCamera.Camera.SnapImage(2000);
            if (cameraData == null) throw new Exception("请打开相机连续采集");
            Point[] edgePoints;
            if (!VisionProcess.Instance.InspectWafer(cameraData, useCamera.Id, modelFileName, ptMove, out ptInCamera,out center,out radius,out edgePoints))
            {
                System.Windows.MessageBox.Show("识别点失败");
            }
            else
            {
                // ptInCamera is overwritten with the converted center, so the event carries that
                // point rather than the value returned by detection.
                ptInCamera = Algorithm.Instance.GetRealByCameraPixelPoint(useCamera.Id, center);

                var eventAgg = IoC.Get<IEventAggregator>();
                eventAgg?.Publish(new WaferEdgeInspectByWaferEvent(ptInCamera,center,radius,edgePoints.ToList()));
            }
        }
    }
}
