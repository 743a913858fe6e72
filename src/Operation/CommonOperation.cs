/*
 * Singleton of helpers for wafer calibration steps. It switches the four axes to common mode,
 * applies light intensities to a camera's lights, and converts points between wafer-relative,
 * machine and camera ruler coordinates. Conversions rotate stored centres about the rotation
 * centre from Vision.Algorithm. The wafer centre depends on IsUseEdgePattern: without it the
 * rotation centre is used, and with it the centre stored in the cutting data is turned from the
 * CH1 channel angle. isInRecipe picks the opened recipe's parameters over the current ones, and
 * the work range builds on the same wafer centre.
 */
using Zallavo.SemiFramework.DefaultConfig;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.SemiTermDef;
using Zallavo.SemiFramework.WaferCalibration.Parameter;
using ZallavoFramework.Core.Interfaces;
using MwFramework.Controls.UIControl.ViewModel;
using MwFramework.ManagerService;
using System;
using System.Windows;
using Vision = Zallavo.SemiFramework.DefaultConfig.Vision;

namespace Zallavo.SemiFramework.WaferCalibration.Operation
{
    /// <summary>
    /// 通用方法
    /// </summary>
    public class CommonOperation
    {
        #region 单例
        /// <summary>
        /// Lock object and volatile field for double-checked lazy creation of the single instance.
        /// </summary>
        private static readonly Object syncRoot = new Object();
        private static volatile CommonOperation instance;

        public static CommonOperation Instance
        {
            get
            {
                // The outer check avoids locking once the instance exists. The inner check stops
                // two threads that both saw null from each creating an instance.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new CommonOperation();
                        }
                    }
                }
                return instance;
            }
        }
        #endregion

        #region 方案专用方法

        /// <summary>
        /// 设置轴位置取值为公共模式
        /// </summary>
        public void SetAllAxisesCommon()
        {
            // Each of the four axes is switched to common mode separately, in the order X, Y, Z,
            // Turn.
            SafeMotorMotion.SetMotionCommon_X();
            SafeMotorMotion.SetMotionCommon_Y();
            SafeMotorMotion.SetMotionCommon_Z();
            SafeMotorMotion.SetMotionCommon_Turn();
        }

        /// <summary>
        /// 设置所有光源
        /// </summary>
        /// <param name="lightValueList"></param>
        public void TurnLightsOn(LightValueListParameter lightValueList, string cameraName)
        {
            // The name must match a configured camera Id, because Find yields null for no match
            // and reading Lights then throws.
            var cameraLights = GlobalDevice.CameraAxisDevices.HardwareDeviceList.Find(w => w.Camera.Id == cameraName).Lights;

            // Every light is compared by name with every entry. A light with no entry keeps its
            // intensity, and when names repeat, the last matching entry is the one that remains
            // set.
            foreach (var item in cameraLights)
            {
                foreach (var subItem in lightValueList)
                {
                    if (subItem.Name == item.Name)
                    {
                        item.SetIntensity(subItem.Value);
                    }
                }
            }
            //以下代码强制重新设置PLC光源，因为PLC光源是在StateChanged有重新赋值，导致此处设置无效
            if (GlobalDevice.CameraAxisDevices.SelectedHardwareDevice != null)
            {
                if (GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Lights.Count > 0)
                {
                    // This path selects the first light and gives it the first entry's value,
                    // whatever the names are. It requires lightValueList to have at least one
                    // entry and acts on the selected device, which need not be the named camera.
                    GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.SelectedIndex = 0;
                    GlobalDevice.CameraAxisDevices.SelectedHardwareDevice.Intensity = lightValueList[0].Value;
                }
            }
        }

        /// <summary>
        /// 获取硅片中心位置的机械坐标
        /// </summary>
        /// <param name="desAngle">目标位置角度</param>
        /// <returns></returns>
        public Point GetWaferCenter_Real(double desAngle, bool isInRecipe = false)
        {
            // Without edge pattern, the rotation centre is returned as the wafer centre, and
            // desAngle and isInRecipe have no effect.
            if (!DefaultConfig.Config.StepConfigManager.Instance.StepConfigItem.IsUseEdgePattern)
            {
                return Vision.Algorithm.Instance.GetRotateCenter_Real();
            }
            // With isInRecipe, the opened recipe's channel list is read, otherwise the current
            // recipe's. The ?. gives null when there is no opened parameter, and the Find below
            // then throws.
            IParamList gIParamList = (IParamList)IoC.Get<IParameterManager>();
            WaferChannelListItem waferChannelListItem = null;
            if (isInRecipe)
            {
                waferChannelListItem = gIParamList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
            }
            else
            {
                waferChannelListItem = gIParamList.GetRecipeParameter<WaferChannelListItem>();
            }
            // A CH1 channel must exist in the list, or waferChannelItem is null and reading its
            // Angle throws.
            WaferChannelItem waferChannelItem = waferChannelListItem.WaferChannelList.Find(w => w.ChannelType == EChannelType.CH1);

            // The stored wafer centre was taken at the CH1 channel angle. It is turned about the
            // rotation centre by the difference to the requested angle. For example, a channel at
            // 90 and desAngle 0 turn it by -90.
            double upDownAngle = desAngle - waferChannelItem.Angle;
            Point center = Vision.Algorithm.Instance.GetRotateCenter_Real();
            // The stored centre comes from the shared cutting data, so it must be filled before
            // this is called.
            Point pointBeforeRotate = new Point(CuttingDataManager.CuttingData.WaferCenter_Real_X, CuttingDataManager.CuttingData.WaferCenter_Real_Y);
            Point tagPoint = Vision.Algorithm.Instance.GetPointAfterRotation_Real(pointBeforeRotate, center, upDownAngle);
            return tagPoint;

        }

        /// <summary>
        /// 获取硅片中心位置的相机坐标
        /// </summary>
        /// <param name="cameraName">相机名称</param>
        /// <param name="desAngle">目标位置角度</param>
        /// <returns></returns>
        public Point GetWaferCenter_Ruler(string cameraName, double desAngle, bool isInRecipe = false)
        {
            // Same branching as GetWaferCenter_Real; without edge pattern, the rotation centre is
            // converted for the named camera.
            if (!DefaultConfig.Config.StepConfigManager.Instance.StepConfigItem.IsUseEdgePattern)
            {
                return Vision.Algorithm.Instance.GetRotateCenter_Ruler(cameraName);
            }
            IParamList gIParamList = (IParamList)IoC.Get<IParameterManager>();
            WaferChannelListItem waferChannelListItem = null;
            if (isInRecipe)
            {
                waferChannelListItem = gIParamList.GetRecipeOpenParameter<WaferChannelListItem>()?.Parameter;
            }
            else
            {
                waferChannelListItem = gIParamList.GetRecipeParameter<WaferChannelListItem>();
            }
            WaferChannelItem waferChannelItem = waferChannelListItem.WaferChannelList.Find(w => w.ChannelType == EChannelType.CH1);

            double upDownAngle = desAngle - waferChannelItem.Angle;
            Point center = Vision.Algorithm.Instance.GetRotateCenter_Real();
            Point pointBeforeRotate = new Point(CuttingDataManager.CuttingData.WaferCenter_Real_X, CuttingDataManager.CuttingData.WaferCenter_Real_Y);
            Point tagPoint = Vision.Algorithm.Instance.GetPointAfterRotation_Real(pointBeforeRotate, center, upDownAngle);
            // The rotation matches GetWaferCenter_Real; only this last step differs, mapping the
            // machine point into the camera's ruler coordinates.
            Point tagPoint_Ruler = Vision.Algorithm.Instance.GetRulerInCamera(cameraName, tagPoint);
            return tagPoint_Ruler;

        }

        /// <summary>
        /// 获取下通道硅片中心位置的机械坐标
        /// </summary>
        /// <param name="desAngle">目标位置角度</param>
        /// <returns></returns>
        public Point GetLowCenter_Real(double desAngle)
        {

            // The lower channel uses its own stored base angle and centre instead of the CH1
            // channel angle, and ignores IsUseEdgePattern. For example, base 30 and desAngle 120
            // give a 90 degree turn.
            double upDownAngle = desAngle - CuttingDataManager.CuttingData.LowCenterBaseAngle;
            Point center = Vision.Algorithm.Instance.GetRotateCenter_Real();
            Point pointBeforeRotate = new Point(CuttingDataManager.CuttingData.LowCenter_Real_X, CuttingDataManager.CuttingData.LowCenter_Real_Y);
            Point tagPoint = Vision.Algorithm.Instance.GetPointAfterRotation_Real(pointBeforeRotate, center, upDownAngle);
            return tagPoint;

        }

        /// <summary>
        /// 获取下通道硅片中心位置的相机坐标
        /// </summary>
        /// <param name="cameraName">相机名称</param>
        /// <param name="desAngle">目标位置角度</param>
        /// <returns></returns>
        public Point GetLowCenter_Ruler(string cameraName, double desAngle)
        {

            // Same rotation as GetLowCenter_Real, then converted to the named camera's ruler
            // coordinates.
            double upDownAngle = desAngle - CuttingDataManager.CuttingData.LowCenterBaseAngle;
            Point center = Vision.Algorithm.Instance.GetRotateCenter_Real();
            Point pointBeforeRotate = new Point(CuttingDataManager.CuttingData.LowCenter_Real_X, CuttingDataManager.CuttingData.LowCenter_Real_Y);
            Point tagPoint = Vision.Algorithm.Instance.GetPointAfterRotation_Real(pointBeforeRotate, center, upDownAngle);
            Point tagPoint_Ruler = Vision.Algorithm.Instance.GetRulerInCamera(cameraName, tagPoint);
            return tagPoint_Ruler;

        }

        /// <summary>
        /// 获取硅片的边界尺寸
        /// </summary>
        /// <param name="desAngle"></param>
        /// <param name="channelType"></param>
        /// <param name="max_real_x"></param>
        /// <param name="max_real_y"></param>
        /// <param name="min_real_x"></param>
        /// <param name="min_real_y"></param>
        public void GetWaferWorkRange(double desAngle, EChannelType channelType, out double max_real_x, out double max_real_y, out double min_real_x, out double min_real_y, bool isInRecipe = false)
        {
            // The outputs start at zero and are overwritten on every path that returns normally.
            max_real_x = 0;
            max_real_y = 0;
            min_real_x = 0;
            min_real_y = 0;
            // The range is built around the wafer centre at desAngle, in machine coordinates.
            Point point_wf_center = GetWaferCenter_Real(desAngle, isInRecipe);
            IParamList gIParamList = (IParamList)IoC.Get<IParameterManager>();
            WaferInfoParameter waferInfoParameter = null;
            if (isInRecipe)
            {
                waferInfoParameter = gIParamList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
            }
            else
            {
                waferInfoParameter = gIParamList.GetRecipeParameter<WaferInfoParameter>();
            }
            // The recipe radius bounds the round sides. For example, diameter 200 at centre (0,0)
            // gives -100 to 100 on both axes for a round wafer.
            double radius = waferInfoParameter.Diameter / 2;
            if (waferInfoParameter.WaferType == EWaferType.Round)
            {
                max_real_x = point_wf_center.X + radius;
                max_real_y = point_wf_center.Y + radius;
                min_real_x = point_wf_center.X - radius;
                min_real_y = point_wf_center.Y - radius;
            }
            else
            {
                double waferRadius = 0;
                // With edge pattern, the measured cutting-data radius feeds the flat distance,
                // while the other sides still use the recipe radius.
                if (DefaultConfig.Config.StepConfigManager.Instance.StepConfigItem.IsUseEdgePattern)
                {
                    waferRadius = CuttingDataManager.CuttingData.Radius;

                }
                else
                {
                    waferRadius = waferInfoParameter.Diameter / 2;

                }
                double flatDistance_half = waferInfoParameter.FlatDistance / 2;
                // Clamping half the flat width to the radius keeps the square root argument
                // non-negative; a flat as wide as the wafer gives y_distance 0.
                if (flatDistance_half > waferRadius)
                {
                    flatDistance_half = waferRadius;
                }
                // Distance from the centre to the flat edge. For example, radius 100 and flat
                // width 120 give half 60 and sqrt(10000 - 3600) = 80.
                double y_distance = Math.Sqrt(waferRadius * waferRadius - flatDistance_half * flatDistance_half);
                //由此达到四种边直接计算的目的
                EFlatPosition eWaferFlatPosition = GetCurrentEFlatPosition(channelType, isInRecipe);
                // Only the flat side moves in to y_distance: max Y for DegreeZero, min Y for
                // DegreeNintey, min X for DegreeOneEighty and max X for any other value.
                if (eWaferFlatPosition == EFlatPosition.DegreeZero)
                {
                    max_real_x = point_wf_center.X + radius;
                    max_real_y = point_wf_center.Y + y_distance;
                    min_real_x = point_wf_center.X - radius;
                    min_real_y = point_wf_center.Y - radius;
                }
                else if (eWaferFlatPosition == EFlatPosition.DegreeNintey)
                {
                    max_real_x = point_wf_center.X + radius;
                    max_real_y = point_wf_center.Y + radius;
                    min_real_x = point_wf_center.X - radius;
                    min_real_y = point_wf_center.Y - y_distance;
                }
                else if (eWaferFlatPosition == EFlatPosition.DegreeOneEighty)
                {
                    max_real_x = point_wf_center.X + radius;
                    max_real_y = point_wf_center.Y + radius;
                    min_real_x = point_wf_center.X - y_distance;
                    min_real_y = point_wf_center.Y - radius;
                }
                else
                {
                    max_real_x = point_wf_center.X + y_distance;
                    max_real_y = point_wf_center.Y + radius;
                    min_real_x = point_wf_center.X - radius;
                    min_real_y = point_wf_center.Y - radius;
                }

            }
        }

        /// <summary>
        /// 获取当前硅片Flat方向，考虑过阶处理
        /// </summary>
        /// <param name="channelType"></param>
        /// <param name="isInRecipe"></param>
        /// <returns></returns>
        private EFlatPosition GetCurrentEFlatPosition(EChannelType channelType, bool isInRecipe = false)
        {
            // The flat position and both channel angles are read from the opened or current
            // recipe, as isInRecipe picks. A null opened parameter throws when AngleCH2 is read.
            IParamList gIParamList = (IParamList)IoC.Get<IParameterManager>();
            WaferInfoParameter waferInfoParameter = null;
            if (isInRecipe)
            {
                waferInfoParameter = gIParamList.GetRecipeOpenParameter<WaferInfoParameter>()?.Parameter;
            }
            else
            {
                waferInfoParameter = gIParamList.GetRecipeParameter<WaferInfoParameter>();
            }
            // The wafer counts as stepped when the CH2 angle is greater than the CH1 angle. This
            // picks which of two mappings applies to the CH2 channel.
            bool isStep = waferInfoParameter.AngleCH2 > waferInfoParameter.AngleCH1;
            EFlatPosition eFlatPosition = waferInfoParameter.FlatPosition;
            // Stepped CH2 mapping: 0→180, 90→2NTend, 180→90, anything else→0.
            if (channelType == EChannelType.CH2 && isStep)
            {
                if (eFlatPosition == EFlatPosition.DegreeZero)
                {
                    eFlatPosition = EFlatPosition.DegreeOneEighty;
                }
                else if (eFlatPosition == EFlatPosition.DegreeNintey)
                {
                    eFlatPosition = EFlatPosition.Degree2NTend;
                }
                else if (eFlatPosition == EFlatPosition.DegreeOneEighty)
                {
                    eFlatPosition = EFlatPosition.DegreeNintey;
                }
                else
                {
                    eFlatPosition = EFlatPosition.DegreeZero;
                }
            }
            else if (channelType == EChannelType.CH2 && !isStep)
            {
                // Unstepped CH2 mapping: 0→2NTend, 90→180, 180→0, anything else→90.
                if (eFlatPosition == EFlatPosition.DegreeZero)
                {
                    eFlatPosition = EFlatPosition.Degree2NTend;
                }
                else if (eFlatPosition == EFlatPosition.DegreeNintey)
                {
                    eFlatPosition = EFlatPosition.DegreeOneEighty;
                }
                else if (eFlatPosition == EFlatPosition.DegreeOneEighty)
                {
                    eFlatPosition = EFlatPosition.DegreeZero;
                }
                else
                {
                    eFlatPosition = EFlatPosition.DegreeNintey;
                }
            }

            // Channels other than CH2 keep the recipe's flat position unchanged.
            return eFlatPosition;
        }

        /// <summary>
        /// 将硅片上的一个点位转换为相机坐标用于更新相机显示。
        /// </summary>
        /// <param name="cameraName">相机名称</param>
        /// <param name="desAngle">硅片当前角度</param>
        /// <param name="point_in_wafer">硅片上的一个点</param>
        /// <returns></returns>
        public Point GetPointFromWaferToRuler(string cameraName, double desAngle, Point point_in_wafer, bool isInRecipe = false)
        {
            // The wafer point is an offset from the wafer centre and is added without any rotation
            // of its own. For example, offset (10,-5) and centre (100,50) give machine (110,45)
            // before the camera conversion.
            Point pointInNewCoordinate = new Point();
            Point wfCenter = GetWaferCenter_Real(desAngle, isInRecipe);  //硅片中心的用户坐标
            pointInNewCoordinate.X = point_in_wafer.X + wfCenter.X;
            pointInNewCoordinate.Y = point_in_wafer.Y + wfCenter.Y;
            Point pointInRuler = Vision.Algorithm.Instance.GetRulerInCamera(cameraName, pointInNewCoordinate);
            return pointInRuler;
        }
        /// <summary>
        /// 将相对旋转中心的一个点位转换为相机坐标用于更新相机显示。
        /// </summary>
        /// <param name="cameraName"></param>
        /// <param name="desAngle"></param>
        /// <param name="point_in_wafer"></param>
        /// <param name="isInRecipe"></param>
        /// <returns></returns>
        public Point GetPointFromRotateCenterToRuler(string cameraName, double desAngle, Point point_in_wafer, bool isInRecipe = false)
        {
            Point pointInNewCoordinate = new Point();
            // The offset is added to the rotation centre rather than the wafer centre, so the
            // recipe and edge-pattern setting play no part here.
            Point wfCenter = Vision.Algorithm.Instance.GetRotateCenter_Real();  //旋转中心的机械坐标
            pointInNewCoordinate.X = point_in_wafer.X + wfCenter.X;
            pointInNewCoordinate.Y = point_in_wafer.Y + wfCenter.Y;
            Point pointInRuler = Vision.Algorithm.Instance.GetRulerInCamera(cameraName, pointInNewCoordinate);
            return pointInRuler;
        }
        /// <summary>
        /// 将相机坐标上的一个点位转换为硅片坐标用于更新计算CutWidth
        /// </summary>
        /// <param name="cameraName">相机名称</param>
        /// <param name="desAngle">硅片当前角度</param>
        /// <param name="point_ruler">相机坐标上的一个点</param>
        /// <returns></returns>
        public Point GetPointFromRulerToWafer(string cameraName, double desAngle, Point point_ruler, bool isInRecipe = false)
        {
            // This reverses GetPointFromWaferToRuler: the camera point goes to machine
            // coordinates, then the wafer centre at desAngle is subtracted.
            Point pointReal = Vision.Algorithm.Instance.GetRealByCamera(cameraName, point_ruler);
            Point wfCenter = GetWaferCenter_Real(desAngle, isInRecipe);
            Point pointInWafer = new Point(pointReal.X - wfCenter.X, pointReal.Y - wfCenter.Y);
            return pointInWafer;
        }

        /// <summary>
        /// 通过相机坐标系旋转某点
        /// </summary>
        /// <param name="cameraName">相机名称</param>
        /// <param name="pointBeforeRotate_ruler">旋转点</param>
        /// <param name="angle">旋转角度</param>
        /// <returns></returns>
        public Point GetPointAfterRotate_Ruler(string cameraName, Point pointBeforeRotate_ruler, double angle)
        {
            // The camera point goes to machine coordinates, is turned by angle about the rotation
            // centre, and returns to the same camera's ruler coordinates.
            Point center = Vision.Algorithm.Instance.GetRotateCenter_Real();
            Point pointBeforeRotate = Vision.Algorithm.Instance.GetRealByCamera(cameraName, pointBeforeRotate_ruler);
            Point tagPoint = Vision.Algorithm.Instance.GetPointAfterRotation_Real(pointBeforeRotate, center, angle);
            Point tagPoint_ruler = Vision.Algorithm.Instance.GetRulerInCamera(cameraName, tagPoint);
            return tagPoint_ruler;

        }

        /// <summary>
        /// 通过机械坐标系旋转某点
        /// </summary>
        /// <param name="pointBeforeRotate_real">旋转点</param>
        /// <param name="angle">旋转角度</param>
        /// <returns></returns>
        public Point GetPointAfterRotate_Real(Point pointBeforeRotate_real, double angle)
        {
            // This is the machine-coordinate form: only the turn about the rotation centre, with
            // no camera conversion.
            Point center = Vision.Algorithm.Instance.GetRotateCenter_Real();
            Point tagPoint = Vision.Algorithm.Instance.GetPointAfterRotation_Real(pointBeforeRotate_real, center, angle);
            return tagPoint;
        }

        #endregion
    }
}
