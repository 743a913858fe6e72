/*
 * Finds the wafer via a fragment template in one camera snapshot and publishes the detected
 * fragment point, edge point and wafer points as an event for other parts of the program. The
 * calibration path and the test path run the same detection at the current camera X/Y. The
 * calibration path turns failures into a message and a false return. The test path throws instead,
 * and marks its event with true rather than false.
 */
using System;
using System.Linq;
using System.Windows;
using ZallavoControl.Controls;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.ExceptionExtends;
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
    /// 通过碎片求取晶圆中心
    /// </summary>
    public class WaferCenterCalculateByFragment : IWaferCenterCalculate
    {
        public bool CaliWaferCenter(DelegateBase motion, double angleCH1, MwCameraExtend useCamera, WaferCenterCalibrationParameter waferCenterInspectParameter)
        {
            try
            {
                string modelName = waferCenterInspectParameter.ModelFileName;
                Point ptMove = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                Point fragPt, edgePt;
                Point[] waferPoints;
                // No axis moves here: the snapshot is taken wherever the camera stands, and its
                // commanded X/Y is passed along with it.
                if (!VisionProcess.Instance.InspectFragment(useCamera.Camera.SnapImage(2000), useCamera.Id, modelName, ptMove, out fragPt, out edgePt, out waferPoints))
                {
                    ZallavoControl.Controls.MessageBox.Show("识别点失败");
                    return false;
                }
                var eventAgg = IoC.Get<IEventAggregator>();
                // If no event aggregator is resolved, nothing is published, yet the call still
                // counts as success.
                eventAgg?.Publish(new WaferEdgeInspectByFragmentEvent(fragPt, edgePt, waferPoints.ToList(),false));
                return true;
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
            Point fragPt = new Point();
            Point edgePt = new Point();
            var cameraData = useCamera.Camera.SnapImage(2000);
            // A null snapshot becomes an exception asking the operator to start continuous
            // acquisition, before detection is attempted.
            if (cameraData == null) throw new Exception("请打开相机连续采集");
            Point[] waferPoints;
            if (!VisionProcess.Instance.InspectFragment(cameraData, useCamera.Id, modelFileName, ptMove, out fragPt, out edgePt, out waferPoints))
            {
                throw new Exception("识别点失败");
            }

            var eventAgg = IoC.Get<IEventAggregator>();
            // The true flag marks this event as coming from a test run rather than from
            // calibration.
            eventAgg?.Publish(new WaferEdgeInspectByFragmentEvent(fragPt, edgePt, waferPoints.ToList(),true));
        }
    }
}
