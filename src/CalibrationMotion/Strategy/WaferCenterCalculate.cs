/*
 * A process-wide entry point for wafer-center calibration that forwards every call to one
 * strategy, chosen once when the singleton is built. The strategy type comes from a named step's
 * CaliClass setting and is created by reflection. Without that step or with an empty setting,
 * WaferCenterCalculateByPoint is used.
 */
using System;
using System.Reflection;
using System.Runtime.Remoting;
using Zallavo.SemiFramework.DefaultConfig.Config;
using MwFramework.ManagerService;
using MwFramework.Controls.UIControl;
using Zallavo.SemiFramework.WaferCalibration.Parameter;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy
{
    public class WaferCenterCalculate
    {
        /// <summary>
        /// volatile together with the second null check inside the lock lets concurrent first
        /// callers create only one instance.
        /// </summary>
        private static volatile WaferCenterCalculate instance;
        private static readonly object syncRoot = new object();
        public static WaferCenterCalculate Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null) { instance = new WaferCenterCalculate(); }
                    }
                }
                return instance;
            }
        }
        private IWaferCenterCalculate _waferCenterCalculate;
        public WaferCenterCalculate()
        {
            StepItem step = StepConfigManager.Instance.GetStepItem("边缘识别");
            if(step != null && step.CaliClass != "")
            {
                string assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                // The class is looked up inside the executing assembly under a
                // CalibrationMotion.Strategy namespace prefixed with the assembly name. For
                // example, a CaliClass of WaferCenterCalculateByWafer yields "<assembly
                // name>.CalibrationMotion.Strategy.WaferCenterCalculateByWafer".
                string instanceName = $"{assemblyName}.CalibrationMotion.Strategy.{step.CaliClass}";
                _waferCenterCalculate = CreateInstance(assemblyName, instanceName);
            }
            else
            {
                _waferCenterCalculate = new WaferCenterCalculateByPoint();
            }
        }

        //晶圆中心标定
        public bool CenterCalculate(DelegateBase motion, double angleCH1, MwCameraExtend useCamera, WaferCenterCalibrationParameter waferCenterInspectParameter)
        {
            return _waferCenterCalculate.CaliWaferCenter(motion, angleCH1, useCamera, waferCenterInspectParameter);
        }
        public void InspectTest(MwCameraExtend useCamera, string modelName)
        {
            _waferCenterCalculate.InspectTest(useCamera,modelName);
        }


        private IWaferCenterCalculate CreateInstance(string assemblyName,string typeName)
        {
            ObjectHandle handle = Activator.CreateInstance(assemblyName,typeName);
            // as yields null when the created type does not implement IWaferCenterCalculate.
            return handle.Unwrap() as IWaferCenterCalculate;
        }

    }
}
