/*
 * Matches a stored pattern model against a fresh camera snapshot to find the wafer's low-angle
 * rotation. When adjustment is requested, that angle becomes a center offset and a set of
 * per-channel cutting angles. The matched ruler center is converted to real coordinates and
 * rotated about the compensated rotation center. The wafer center at the resulting turn angle is
 * then subtracted from it. Offsets larger than one CH1 die block are rejected; otherwise they are
 * stored on the calibration parameter and the channel angle chain is written to the cutting data.
 * Each failure, including a caught exception, shows a message box and returns false.
 */
using System;
using System.Windows;
using ZallavoControl.Controls;
using ZallaVoGeneralLog.Extension;
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.WaferCalibration.Operation;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using ZallavoFramework.Core;
using ZallavoFramework.Core.Interfaces;
using MwFramework.Controls.UIControl;
using MwFramework.ManagerService;
using MessageBox = ZallavoControl.Controls.MessageBox;
using SemiTermDef = Zallavo.SemiFramework.DefaultConfig.SemiTermDef;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy
{
    public class LowAngleCalculateByModelAngle : ILowAngleCalculate
    {
        /// <summary>
        /// Returns true after a successful match, whether it only displays the match or completes
        /// the full adjustment. The calibration parameter and the cutting data are changed only on
        /// the adjusting path, and only after both offset checks pass.
        /// </summary>
        public bool GetLowAngle(MwCameraExtend useCamera, LowAngleCalibrationParameter lowAngleCalibrationSetting, bool isNeedAdjust, out double angle, out ImageIdentificationResult result)
        {
            // The out values are set before the try block so every return path leaves them
            // defined. An exception thrown after the match can still leave angle holding the
            // matched value.
            angle = 0;
            result = null;
            try
            {
                string modelFileName = lowAngleCalibrationSetting.ModelFileName;
                // The X and Y commanded positions, not measured feedback, are passed to the
                // matcher as the camera position for this snapshot.
                Point cameraPosition = new Point(GlobalDevice.CameraAxisDevices.AxisX.GetCmdPosition(),
                    GlobalDevice.CameraAxisDevices.AxisY.GetCmdPosition());
                // PatternModel fills result by ref, so result can be set even when the call
                // reports failure. The error branch below relies on that to show the matcher's own
                // error text.
                if (VisionProcess.Instance.PatternModel(useCamera.SnapImage(), useCamera.Id, modelFileName, cameraPosition, ref result))
                {
                    // A reported success with no result object is still treated as a failure, and
                    // angle stays 0.
                    if (result == null)
                    {
                        MessageBox.Show("识别失败，结果为空");
                        return false;
                    }

                    //识别结果成功且有效
                    angle = result.Angle;

                    // When adjusting, a matched angle above 45 in either direction needs an
                    // explicit Yes, and the dialog defaults to No. Declining returns false before
                    // any setting or cutting data is touched.
                    if (isNeedAdjust)
                    {
                        // 需要自动调整
                        if (Math.Abs(angle) > 45)
                        {
                            //识别的角度大于45
                            if (MessageBox.Show("匹配得到角度大于45，是否转动", null, "结果异常",
                                    MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) !=
                                MessageBoxResult.Yes)
                            {
                                //如果结果异常，角度大于45
                                //并且选择不转动，那么TorqueForce会不准，退出
                                return false;
                            }
                        }

                        // The ruler center is in this camera's image coordinates, so it is mapped
                        // to real coordinates before it is rotated by the matched angle.
                        Point modelResult = Algorithm.Instance.GetRealByCamera(useCamera.Id, result.RulerCenter);
                        //获取当前的补偿后的旋转中心
                        Point rotatePoint = Algorithm.Instance.GetRotateCenter_Real();
                        //以这个角度，这个相机旋转到这个位置，得到这个坐标位置
                        Point rotatedModelPoint = Algorithm.Instance.GetPointAfterRotation_Real(modelResult, rotatePoint,
                            angle);
                        //获得在对应角度晶圆中心位置
                        Point waferCenter = CommonOperation.Instance
                            .GetWaferCenter_Real(GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition() + angle, true);
                        // The offsets are the rotated model point minus the wafer center at that
                        // turn angle. For example, a rotated point of (10.2, 5.0) and a center of
                        // (10.0, 4.7) give offsets of 0.2 and 0.3.
                        var valueX = rotatedModelPoint.X - waferCenter.X;
                        var valueY = rotatedModelPoint.Y - waferCenter.Y;

        

                        // The parameter manager resolved here serves every recipe lookup below:
                        // the channel list, the wafer info and the channel list again for the
                        // angle chain.
                        IParamList paramList = (IParamList)IoC.Get<IParameterManager>();
                        var channelList = paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
   
                        // Both limits come from the CH1 channel's die block size. With a
                        // DieBlockWidth of 5, a valueX of 6 or -6 is rejected.
                        WaferChannelItem ch1Channel = channelList.WaferChannelList.Find(w => w.ChannelType == SemiTermDef.EChannelType.CH1);
                        // The comparison is strict, so an offset exactly equal to the die block
                        // width still passes.
                        if (Math.Abs(valueX) > ch1Channel.DieBlockWidth)
                        {
                            MessageBox.Show("设置点离圆心的距离大于一个Step,请重新设定");
                            return false;
                        }

                        // Height is checked on its own, so a point that fits the width can still
                        // be rejected here.
                        if (Math.Abs(valueY) > ch1Channel.DieBlockHeight)
                        {
                            MessageBox.Show("设置点离圆心的距离大于一个Step,请重新设定");
                            return false;
                        }

                        
                        // The offsets are stored only after both limit checks pass, so a rejected
                        // match keeps the previous values.
                        lowAngleCalibrationSetting.LowCenterOffsetX = valueX;
                        lowAngleCalibrationSetting.LowCenterOffsetY = valueY;

                        // Channel angles start from the commanded turn position plus the matched
                        // angle.
                        var torqueForce = GlobalDevice.CameraAxisDevices.AxisTurn.GetCmdPosition() + angle;
                        // The CH1 lookup only chooses between initialising the cutting data and
                        // updating it. In both branches c0 is then reassigned to whichever channel
                        // comes first in the recipe list.
                        ChannelData c0 = CuttingDataManager.CuttingData.ChannelDataList.Find(w => w.ChannelType == SemiTermDef.EChannelType.CH1);
                        // If no CH1 channel data exists, the cutting data is initialised with the
                        // recipe's channel count and then filled. When the wafer info parameter is
                        // absent, nothing is set or written.
                        if (c0 == null)
                        {
                            var waferinfo = paramList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
                            if (waferinfo != null)
                            {
                                // After initialisation, the loop looks up each recipe channel type
                                // in the freshly built list.
                                CuttingDataManager.CuttingData.Initial(waferinfo.ChannelNum);

                                var channelListItem = paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                                    
                                // The recipe list order defines the chain. The first entry gets
                                // the turn position plus the matched angle. Each later entry gets
                                // the previous channel's angle plus the difference of their recipe
                                // angles. For example, recipe angles 0 and 90 with a first angle of
                                // 1.5 give 1.5 and 91.5.
                                for (var i = 0; i < channelListItem.WaferChannelList.Count; i++)
                                {
                                    if (i == 0)
                                    {
                                        var channelType = channelListItem.WaferChannelList[i].ChannelType;
                                        c0 = CuttingDataManager.CuttingData.ChannelDataList.Find(w =>
                                            w.ChannelType == channelType);
                                        c0.ChannelAngle = torqueForce;
                                    }
                                    else
                                    {
                                        // Only differences between recipe angles are added, so
                                        // each channel keeps its recipe spacing from the first
                                        // one, whatever the matched angle is.
                                        var offset = channelListItem.WaferChannelList[i].Angle - channelListItem.WaferChannelList[i - 1].Angle;
                                        var channelTypePre = channelListItem.WaferChannelList[i - 1].ChannelType;
                                        var channelType = channelListItem.WaferChannelList[i].ChannelType;
                                        var cPre = CuttingDataManager.CuttingData.ChannelDataList.Find(w =>
                                            w.ChannelType == channelTypePre);
                                        var c = CuttingDataManager.CuttingData.ChannelDataList.Find(w =>
                                            w.ChannelType == channelType);
                                        c.ChannelAngle = cPre.ChannelAngle + offset;
                                    }
                                }

                                // The cutting data is saved only after every channel angle in the
                                // chain has been assigned.
                                CuttingDataManager.CuttingData.Write();
                            }
                        }
                        else
                        {
                            // Existing cutting data is not reinitialised here. The same chain
                            // overwrites the angle of each channel found in the recipe list.
                            var channelListItem = paramList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
                            for (var i = 0; i < channelListItem.WaferChannelList.Count; i++)
                            {
                                if (i == 0)
                                {
                                    var channelType = channelListItem.WaferChannelList[i].ChannelType;
                                    c0 = CuttingDataManager.CuttingData.ChannelDataList.Find(w =>
                                        w.ChannelType == channelType);
                                    c0.ChannelAngle = torqueForce;
                                }
                                else
                                {
                                    var offset = channelListItem.WaferChannelList[i].Angle - channelListItem.WaferChannelList[i - 1].Angle;
                                    var channelTypePre = channelListItem.WaferChannelList[i - 1].ChannelType;
                                    var channelType = channelListItem.WaferChannelList[i].ChannelType;
                                    var cPre = CuttingDataManager.CuttingData.ChannelDataList.Find(w =>
                                        w.ChannelType == channelTypePre);
                                    var c = CuttingDataManager.CuttingData.ChannelDataList.Find(w =>
                                        w.ChannelType == channelType);
                                    c.ChannelAngle = cPre.ChannelAngle + offset;
                                }
                            }

                            // Saves the updated angles, just as the initialising branch does.
                            CuttingDataManager.CuttingData.Write();
                        }
                    }
                    else
                    {
                        //不需要自动调整
                        MessageBox.Show(String.Format(
                            "模板中心:【X:{0}】,【Y:{1}】 模板角度:【{2}】 需要调整的角度:【{3}】",
                            result.RulerCenter.X.ToString("#0.0000"),
                            result.RulerCenter.Y.ToString("#0.0000"),
                            result.Angle.ToString("#0.0000"),
                            angle.ToString("#0.0000")));
                    }

                    // This point is reached after either a completed adjustment or the
                    // information-only dialog.
                    return true;
                }
                else
                {
                    // A null result gets the generic failure text. Two specific matcher error
                    // texts are shown as they are, and any other error text falls back to the
                    // generic message.
                    if (result == null)
                        MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
                    else if (result.ErrString == "未制作模板" || result.ErrString == "图像宽高设置有误")
                        MessageBox.Show(result.ErrString, "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
                    else
                        MessageBox.Show("识别失败", "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);

                    return false;
                }
            }
            catch (Exception exception)
            {
                // The full exception text, with its stack trace, is logged under the SemiFramework
                // category, while the operator sees only the message.
                LogManagerExtension.LogInfoWrite(exception.ToString(), "SemiFramework");
                MessageBox.Show(exception.Message.ToString() , "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.None);
                return false;
            }
        }
    }
}
