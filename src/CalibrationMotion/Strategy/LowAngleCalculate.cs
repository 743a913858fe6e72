/*
 * Keeps one shared LowAngleCalculate, created lazily under a lock, that passes low-magnification
 * angle measurement to an ILowAngleCalculate strategy. The constructor reads the step
 * configuration. A non-empty CaliClass names a type in this assembly's CalibrationMotion.Strategy
 * namespace, which is created by reflection. Otherwise LowAngleCalculateByModelAngle is used. The
 * strategy stays fixed once the singleton exists.
 */
using System;
using System.Reflection;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using Zallavo.SemiFramework.DefaultConfig.Config;
using MwFramework.Controls.UIControl;
using Zallavo.SemiFramework.WaferCalibration.Parameter;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy
{
    public class LowAngleCalculate
    {
        /// <summary>
        /// Marked volatile so that the unlocked null test sees a fully constructed object.
        /// </summary>
        private static volatile LowAngleCalculate instance;
        private static readonly object syncRoot = new object();

        public static LowAngleCalculate Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // The test is repeated inside the lock so that only the first thread to
                        // enter builds the instance.
                        if (instance == null)
                        {
                            instance = new LowAngleCalculate();
                        }
                    }
                }
                return instance;
            }
        }

        private ILowAngleCalculate _lowAngleCalculate;
        public LowAngleCalculate()
        {
            var stepItem = StepConfigManager.Instance.GetStepItem("低倍角度");
            // A missing step item or an empty CaliClass selects the model-angle default instead.
            if (stepItem != null && stepItem.CaliClass != "")
            {
                var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                var typeName = string.Format("{0}.CalibrationMotion.Strategy.{1}", assemblyName, stepItem.CaliClass);
                _lowAngleCalculate = CreateInstance(assemblyName, typeName);
            }
            else
            {
                _lowAngleCalculate = new LowAngleCalculateByModelAngle();
            }
        }
        /// <summary>
        /// Returns the strategy's success flag. The angle and result hold whatever GetLowAngle
        /// writes, and isNeedAdjust is passed through unchanged.
        /// </summary>
        public bool AngleCalculate(MwCameraExtend useCamera, LowAngleCalibrationParameter lowAngleCalibrationSetting, bool isNeedAdjust, out double angle, out ImageIdentificationResult result)
        {
            return _lowAngleCalculate.GetLowAngle(useCamera, lowAngleCalibrationSetting, isNeedAdjust, out angle, out result);
        }
        private ILowAngleCalculate CreateInstance(string assemblyName, string typeName)
        {
            System.Runtime.Remoting.ObjectHandle handle = Activator.CreateInstance(assemblyName, typeName);
            // The as cast gives null when the created type does not implement ILowAngleCalculate.
            return handle.Unwrap() as ILowAngleCalculate;
        }
    }
}
