/*
 * Matches a stored pattern model in a fresh camera snapshot and returns the matched angle. When
 * adjustment is requested, the matched point is rotated by that angle and checked against the
 * wafer center. If it lies within one die block, X, Y and turn are moved, the new point and turn
 * base angle are saved, and every channel angle is rebuilt from that base. Without adjustment the
 * match is only shown. Failures are shown in a message box and return false, and exceptions are
 * also logged.
 */
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.SemiTermDef;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using ZallavoControl.Controls;
using ZallavoFramework.Core.Interfaces;
using MwFramework.Controls.UIControl;
using MwFramework.ManagerService;
using System;
using System.Windows;
using MessageBox = ZallavoControl.Controls.MessageBox;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy
{
    /// <summary>
    /// Has no fields, so each call depends only on its arguments and the global devices, parameters
    /// and cutting data it reads.
    /// </summary>
    public class LowAngleCalculateByModelAngleAndAsBaseCenter : ILowAngleCalculate
    {
        /// <summary>
        /// Returns true after a successful match, either once the result is shown or once all
        /// checks pass and motion has finished. On any failure it returns false, with angle left at
        /// 0 or at the matched angle.
        /// </summary>
        public bool GetLowAngle(MwCameraExtend useCamera, LowAngleCalibrationParameter lowAngleCalibrationSetting, bool isNeedAdjust, out double angle, out ImageIdentificationResult result)
        {
            // Both out values must be assigned before the first return, including the one in the
            // catch block.
            angle = 0;
            result = null;
            try
            {
                string fileName = lowAngleCalibrationSetting.ModelFileName;
                // The camera position is built from commanded positions, not feedback, and goes to
                // the matcher with the snapshot.
                Point cameraPosition = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(), GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                if (VisionProcess.Instance.PatternModel(useCamera.SnapImage(), useCamera.Id, fileName, cameraPosition, ref result))
                {
                    // The matcher can report success and still leave result null, so this is
                    // checked before result.Angle is read.
                    if (result == null)
                    {
                        MessageBox.Show("识别失败，结果为空");
                        return false;
                    }
                    angle = result.Angle;

                    if (isNeedAdjust)
                    {
                        // An angle beyond ±45, for example -50, needs confirmation. The default
                        // button is No, so anything but Yes aborts before any motion.
                        if (Math.Abs(angle) > 45)
                        {
                            if (MessageBox.Show("匹配得到角度大于45，是否转动", null, "结果异常", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                            {
                                return false;
                            }
                        }

                        //1.获取识别点在世界坐标中的位置
                        Point worldImageIdentificationPoint = Algorithm.Instance.GetRealByCamera(useCamera.Id, result.RulerCenter);

                        //2.获取转动点在世界坐标中的位置
                        Point worldRotateCenter = Algorithm.Instance.GetRotateCenter_Real();

                        //3.利用识别点在中心世界坐标和转动点在世界坐标绕识别点顺时针旋转角度angle,求出识别点在旋转后的坐标
                        Point worldImageIdentificationPointAfterRotation = Algorithm.Instance.GetPointAfterRotation_Real(worldImageIdentificationPoint, worldRotateCenter, angle);

                        //4.获取wafer的理论中心在世界坐标中的位置
                        Point worldWaferCenter = CommonOperation.Instance.GetWaferCenter_Real((GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition() + angle), true);
                        // The wafer center is taken at the turn position plus angle, which is
                        // where the turn axis will be after the relative turn below. For example,
                        // a rotated X of 10.3 and a center X of 10.0 give offsetX 0.3.
                        double offsetX = worldImageIdentificationPointAfterRotation.X - worldWaferCenter.X;
                        double offsetY = worldImageIdentificationPointAfterRotation.Y - worldWaferCenter.Y;

                        IParamList paraList = (IParamList)IoC.Get<IParameterManager>();
                        WaferChannelListItem waferChannelTable = paraList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                        // The CH1 entry supplies the step limits used for both offset checks.
                        WaferChannelItem waferChannelItem = waferChannelTable.WaferChannelList.Find(w => w.ChannelType == EChannelType.CH1);
                        // Only a strictly larger offset aborts, so an offset equal to the block
                        // size passes. Both checks run before any motion, so a rejected point
                        // moves nothing.
                        if (Math.Abs(offsetX) > waferChannelItem.DieBlockWidth)
                        {
                            MessageBox.Show("设置点离圆心的距离大于一个Step,请重新设置");
                            return false;
                        }

                        if (Math.Abs(offsetY) > waferChannelItem.DieBlockHeight)
                        {
                            MessageBox.Show("设置点离圆心的距离大于一个Step,请重新设置");
                            return false;
                        }

                        //5.新算法：获取物理点worldImageIdentificationPointAfterRotation在无偏移与旋转情况下的像素点
                        Point worldWAfterRotationRuler = Algorithm.Instance.GetRulerInCamera(useCamera.Id, worldImageIdentificationPointAfterRotation);
                        // All three moves are started before any wait, so X, Y and turn run at the
                        // same time.
                        SafeMotorMotion.SafeAbsoluteMove_X(worldWAfterRotationRuler.X);
                        SafeMotorMotion.SafeAbsoluteMove_Y(worldWAfterRotationRuler.Y);
                        SafeMotorMotion.SafeRelativeMove_Turn(angle);

                        // The turn position read next must be the final one, so all three axes
                        // must finish first.
                        SafeMotorMotion.WaitPosition_X(int.MaxValue);
                        SafeMotorMotion.WaitPosition_Y(int.MaxValue);
                        SafeMotorMotion.WaitPosition_Turn(int.MaxValue);

                        lowAngleCalibrationSetting.LowCenterOffsetX = worldImageIdentificationPointAfterRotation.X;
                        lowAngleCalibrationSetting.LowCenterOffsetY = worldImageIdentificationPointAfterRotation.Y;
                        // The base angle is read after the turn has finished, so it already
                        // includes the relative turn by angle.
                        lowAngleCalibrationSetting.AngleBase = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();

                        // The same rotated point and base angle are stored both in the calibration
                        // setting and in the cutting data, and the cutting data is written out
                        // afterwards.
                        CuttingDataManager.CuttingData.LowCenter_Real_X = worldImageIdentificationPointAfterRotation.X;
                        CuttingDataManager.CuttingData.LowCenter_Real_Y = worldImageIdentificationPointAfterRotation.Y;
                        CuttingDataManager.CuttingData.LowCenterBaseAngle = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                        CuttingDataManager.CuttingData.Write();

                        // No motion happens between the earlier readings and this one, so this
                        // equals the base angle stored above.
                        double worldAngleBase = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition();
                        ChannelData channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == EChannelType.CH1);
                        // With no CH1 channel data, the channel list is first initialised from
                        // ChannelNum and then the angles are chained. If the wafer info parameter
                        // is missing, nothing is initialised and no channel angles change.
                        if (channelData == null)
                        {
                            WaferInfoParameter waferInfoParameter = paraList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                            if (waferInfoParameter != null)
                            {
                                CuttingDataManager.CuttingData.Initial(waferInfoParameter.ChannelNum);
                                WaferChannelListItem waferChannelList = paraList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                                for (int i = 0; i < waferChannelList.WaferChannelList.Count; i++)
                                {
                                    // The first recipe channel takes the base angle. Each later
                                    // channel takes the previous channel's angle plus the recipe
                                    // angle difference. For example, recipe angles 0 and 90 with
                                    // base 12.5 give 12.5 and 102.5, so only relative recipe
                                    // angles matter.
                                    if (i == 0)
                                    {
                                        EChannelType channelType = waferChannelList.WaferChannelList[i].ChannelType;
                                        channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == channelType);
                                        channelData.ChannelAngle = worldAngleBase;
                                    }
                                    else
                                    {
                                        double subChannelAngle = waferChannelList.WaferChannelList[i].Angle - waferChannelList.WaferChannelList[i - 1].Angle;
                                        EChannelType channelTypePre = waferChannelList.WaferChannelList[i - 1].ChannelType;
                                        EChannelType channelType = waferChannelList.WaferChannelList[i].ChannelType;
                                        ChannelData channelDataPre = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == channelTypePre);
                                        ChannelData channelDataSub = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == channelType);
                                        channelDataSub.ChannelAngle = channelDataPre.ChannelAngle + subChannelAngle;
                                    }
                                }
                                // Written only when the list was initialised and chained here.
                                CuttingDataManager.CuttingData.Write();
                            }
                        }
                        else
                        {
                            #region   	由于上面出现误差后，后面的再进行计算就是不准的了

                            // Existing channel data is still fully rebuilt from the new base, so
                            // no angle from an earlier base survives.
                            WaferChannelListItem waferChannelList = paraList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                            for (int i = 0; i < waferChannelList.WaferChannelList.Count; i++)
                            {
                                if (i == 0)
                                {
                                    EChannelType channelType = waferChannelList.WaferChannelList[i].ChannelType;
                                    channelData = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == channelType);
                                    // This overwrites the first recipe channel, found by its own
                                    // type, which need not be the CH1 entry found above.
                                    channelData.ChannelAngle = worldAngleBase;
                                }
                                else
                                {
                                    double subChannelAngle = waferChannelList.WaferChannelList[i].Angle - waferChannelList.WaferChannelList[i - 1].Angle;
                                    EChannelType channelTypePre = waferChannelList.WaferChannelList[i - 1].ChannelType;
                                    EChannelType channelType = waferChannelList.WaferChannelList[i].ChannelType;
                                    ChannelData channelDataPre = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == channelTypePre);
                                    ChannelData channelDataSub = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == channelType);
                                    channelDataSub.ChannelAngle = channelDataPre.ChannelAngle + subChannelAngle;
                                }
                            }
                            // Saves the recomputed channel angles.
                            CuttingDataManager.CuttingData.Write();
                            #endregion
                        }


                    }
                    else
                    {
                        // The check-only path moves nothing. Angle was set from result.Angle, so
                        // the last two values shown are the same.
                        MessageBox.Show($"模板中心:【X:{result.RulerCenter.X.ToString("#0.0000")}】,【Y:{result.RulerCenter.Y.ToString("#0.0000")}】 模板角度:【{result.Angle.ToString("#0.0000")}】 需要调整的角度:【{angle.ToString("#0.0000")}】");
                    }
                    return true;
                }
                else
                {
                    // A null result on failure gives only the generic alarm.
                    if (result == null)
                    {
                        MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                    else
                    {
                        // Only these two error texts are shown as they are. Any other error text
                        // gives the generic alarm.
                        switch (result.ErrString)
                        {
                            case "未制作模板":
                            case "图像宽高设置有误":
                                MessageBox.Show(result.ErrString, "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
                                break;
                            default:
                                MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Error);
                                break;
                        }
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including those from the motion calls and parameter lookups, is
                // logged with its full text, shown, and ends with false.
                ZallaVoGeneralLog.Extension.LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.ToString());
                return false;
            }
        }
    }
}
