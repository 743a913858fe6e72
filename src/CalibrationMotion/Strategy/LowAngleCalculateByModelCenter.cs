/*
 * Measures how far the wafer is rotated relative to the camera by matching a template in a fresh
 * snapshot, and can optionally correct that rotation. The matched cross point is converted to real
 * coordinates. The angle of the line from the computed wafer center to that point, minus a
 * configured base angle, becomes the correction. When correction is requested, the turn axis is
 * moved by that amount, and the axis reading afterwards seeds the per-channel angles in the
 * cutting data, which are then written back. Otherwise the values are only shown to the operator.
 */
using System;
using System.Windows;
using ZallavoControl.Controls;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Config;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using ZallavoFramework.Core.Interfaces;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using ZallaVoGeneralLog.Extension;
using MwFramework.Controls.UIControl;
using MwFramework.ManagerService;
using Stylet;
using SemiTermDef = Zallavo.SemiFramework.DefaultConfig.SemiTermDef;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy
{
    /// <summary>
    /// 通过模板中心计算相机和晶圆中心的角度并判断是否补偿
    /// </summary>
    public class LowAngleCalculateByModelCenter : ILowAngleCalculate
    {
        /// <summary>
        /// Returns true only when the match succeeds with a non-null result. Both out values are
        /// cleared first, so they are assigned on every path, including the exception path.
        /// </summary>
        public bool GetLowAngle(MwCameraExtend useCamera, LowAngleCalibrationParameter lowAngleCalibrationSetting, bool isNeedAdjust,out double angle, out ImageIdentificationResult result )
        {
            angle = 0;
            result = null;
            try
            {
                string modelFileName = lowAngleCalibrationSetting.ModelFileName;
                // The current commanded camera X/Y is handed to the matcher together with the
                // snapshot.
                Point axisXY = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                if (VisionProcess.Instance.PatternModel(useCamera.SnapImage(), useCamera.Id, modelFileName, axisXY, ref result))
                {
                    if (result == null)
                    {
                        ZallavoControl.Controls.MessageBox.Show("识别失败，结果为空");
                        return false;
                    }

                    //目的：把识别的结果与机械角度在补正模式时传给接口供进行角度补正
                    double camAngle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                    // The wafer center is taken at the turn axis's current commanded angle, which
                    // is the angle the snapshot was taken at, since nothing moves in between.
                    Point waferCenter = CommonOperation.Instance.GetWaferCenter_Real(camAngle, true);
                    // result.Cross is mapped into the real coordinate system, so both ends of the
                    // line are in the same units before the angle is taken.
                    Point cross = Algorithm.Instance.GetRealByCameraPixelPoint(useCamera.Id, result.Cross);
                    angle = Algorithm.Instance.GetTwoPointLineAngle_Real(waferCenter, cross);
                    // Example: a line angle of 12.5 with AngleBase 10 gives a correction of 2.5; a
                    // line already at the base angle gives 0.
                    angle -= lowAngleCalibrationSetting.AngleBase;

                    if (isNeedAdjust)
                    {
                        // Relative move by the computed correction, followed by a wait with
                        // effectively no timeout, so the axis is read again only after the move.
                        SafeMotorMotion.SafeRelativeMove_Turn(angle, true, false);
                        SafeMotorMotion.WaitPosition_Turn(int.MaxValue);

                        IParamList paramGet = (IParamList)IoC.Get<IParameterManager>();

                        // This reading, not the computed correction, becomes the first listed
                        // channel's angle.
                        double camReadAngle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                        ChannelData channelData_0 = CuttingDataManager.CuttingData.ChannelDataList.Find(
                             w => w.ChannelType == SemiTermDef.EChannelType.CH1);
                        // With no CH1 entry, the cutting data is first initialised from the
                        // recipe's channel count. If the recipe has no wafer info, nothing is
                        // initialised or written, and the method still returns true.
                        if (channelData_0 == null)
                        {
                            WaferInfoParameter waferInfoParameter =
                                paramGet.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                            if (waferInfoParameter != null)
                            {
                                CuttingDataManager.CuttingData.Initial(waferInfoParameter.ChannelNum);
                                WaferChannelListItem channellist =
                                    paramGet.GetRecipeOpenParameter<WaferChannelListItem>()
                                        ?.Parameter;
                                // Chains angles along the recipe's channel order. The first listed
                                // channel takes the axis reading, and each later one takes the
                                // previous channel's stored angle plus the difference of their
                                // recipe angles. Example: recipe angles 0 and 90 with a reading of
                                // 1.2 give 1.2 and 91.2.
                                for (int i = 0; i < channellist.WaferChannelList.Count; i++)
                                {
                                    if (i == 0)
                                    {
                                        var type = channellist.WaferChannelList[i].ChannelType;
                                        channelData_0 = CuttingDataManager.CuttingData.ChannelDataList.Find(
                                            w => w.ChannelType == type);

                                        channelData_0.ChannelAngle = camReadAngle;
                                    }
                                    else
                                    {
                                        var offsetAngle = channellist.WaferChannelList[i].Angle
                                                          - channellist.WaferChannelList[i - 1].Angle;

                                        var channelTypePre = channellist.WaferChannelList[i - 1].ChannelType;
                                        var channelType = channellist.WaferChannelList[i].ChannelType;

                                        var channelData_pre =
                                            CuttingDataManager.CuttingData.ChannelDataList.Find(w =>
                                                w.ChannelType == channelTypePre);
                                        var channelData_now =
                                            CuttingDataManager.CuttingData.ChannelDataList.Find(w =>
                                                w.ChannelType == channelType);
                                        channelData_now.ChannelAngle = channelData_pre.ChannelAngle + offsetAngle;
                                    }
                                }

                                // Persists the channel angles only after every channel in the list
                                // has been set.
                                CuttingDataManager.CuttingData.Write();
                            }
                        }
                        else
                        {
                            // Same chaining as the initialisation branch, but on the existing
                            // cutting data; the first listed channel is looked up by its own type,
                            // not assumed to be CH1.
                            WaferChannelListItem channellist =
                                paramGet.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                            for (int i = 0; i < channellist.WaferChannelList.Count; i++)
                            {
                                if (i == 0)
                                {
                                    var type = channellist.WaferChannelList[i].ChannelType;
                                    channelData_0 = CuttingDataManager.CuttingData.ChannelDataList.Find(
                                        w => w.ChannelType == type);
                                    channelData_0.ChannelAngle = camReadAngle;
                                }
                                else
                                {
                                    var offsetAngle = channellist.WaferChannelList[i].Angle
                                                      - channellist.WaferChannelList[i - 1].Angle;

                                    var channelTypePre = channellist.WaferChannelList[i - 1].ChannelType;
                                    var channelType = channellist.WaferChannelList[i].ChannelType;

                                    var channelData_pre = CuttingDataManager.CuttingData.ChannelDataList.Find(w =>
                                        w.ChannelType == channelTypePre);
                                    var channelData_now = CuttingDataManager.CuttingData.ChannelDataList.Find(
                                        w => w.ChannelType == channelType);

                                    channelData_now.ChannelAngle = channelData_pre.ChannelAngle + offsetAngle;
                                }
                            }
                            // Same persistence step as in the initialisation branch.
                            CuttingDataManager.CuttingData.Write();
                        }



                    }
                    else
                    {
                        // Without adjustment, the axis does not move. A report shows the template
                        // center, the template angle and the computed correction, each to four
                        // decimals.
                        ZallavoControl.Controls.MessageBox.Show(
                            $"模板中心:【X:{result.RulerCenter.X.ToString("#0.0000")}】,【Y:{ result.RulerCenter.Y.ToString("#0.0000")}】 模板角度:【{ result.Angle.ToString("#0.0000")}】 需要调整的角度:【{angle.ToString("#0.0000")}】");
                    }
                    // Success is reported whether or not the axis was moved.
                    return true;

                }
                else
                {
                    if (result == null)
                    {
                        ZallavoControl.Controls.MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
                    }
                    else
                    {
                        // These two matcher error strings are shown verbatim; any other error text
                        // is replaced by the generic failure message.
                        if (result.ErrString == "未制作模板" || result.ErrString == "图像宽高设置有误")
                        {
                            ZallavoControl.Controls.MessageBox.Show(result.ErrString, "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                        else
                        {
                            ZallavoControl.Controls.MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
                        }
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                // The full exception goes to the log while the operator sees only its message;
                // angle keeps any value computed before the exception.
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                ZallavoControl.Controls.MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }
    }
}
