/*
 * Keeps one shared HighAngleCalculate, built on first access to Instance under a lock. It passes
 * moves to the angle template centre, and point conversions between ruler and base coordinates, to
 * an IHighAngleCalculate strategy. The constructor picks that strategy once. A configured
 * CaliClass is created by reflection from this assembly's CalibrationMotion.Strategy namespace,
 * and otherwise HighAngleCalculateBaseOnWafer is used. Every caller of Instance shares that
 * choice.
 */
using Zallavo.SemiFramework.DefaultConfig.Config;
using MwFramework.Controls.UIControl;
using MwFramework.Device.Motion;
using Zallavo.SemiFramework.DefaultConfig.Data;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using Zallavo.SemiFramework.DefaultConfig.Vision;
using System;
using System.Windows;
using System.Reflection;

namespace Zallavo.SemiFramework.WaferCalibration.CalibrationMotion.Strategy
{
    public class HighAngleCalculate
    {
        /// <summary>
        /// Marked volatile so that a thread reading a non-null instance outside the lock sees a
        /// fully constructed object.
        /// </summary>
        private static volatile HighAngleCalculate instance;
        private static readonly object syncRoot = new object();
        public HighAngleCalculate()
        {
            var stepItem = StepConfigManager.Instance.GetStepItem("高倍角度");
            // A missing step item or an empty CaliClass falls through to the wafer-based default
            // in the else branch.
            if (stepItem != null && stepItem.CaliClass != "")
            {
                var assemblyName = Assembly.GetExecutingAssembly().GetName().Name;
                // For example, an assembly named A and a CaliClass of HighAngleCalculateBaseOnLow
                // give A.CalibrationMotion.Strategy.HighAngleCalculateBaseOnLow.
                var typeName = string.Format("{0}.CalibrationMotion.Strategy.{1}", assemblyName, stepItem.CaliClass);
                _highAngleCalculate = CreateInstance(assemblyName, typeName);
            }
            else
            {
                _highAngleCalculate = new HighAngleCalculateBaseOnWafer();
            }
        }

        private IHighAngleCalculate _highAngleCalculate;

        public static HighAngleCalculate Instance
        {
            get
            {
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        // The second test inside the lock stops two threads that both passed the
                        // outer test from each building an instance.
                        if (instance == null)
                        {
                            instance = new HighAngleCalculate();
                        }
                    }
                }
                return instance;
            }
        }

        /// <summary>
        /// 移动到角度模板的中心
        /// </summary>
        public void MoveToBaseCenter(MwCameraExtend useCamera)
        {
            _highAngleCalculate.MoveToBaseCenter(useCamera);
        }

        /// <summary>
        /// 角度模板坐标系到空间坐标系
        /// </summary>
        public Point GetPointFromRulerToBase(MwCameraExtend useCamera, double desAngle, Point point_ruler)
        {
            return _highAngleCalculate.GetPointFromRulerToBase(useCamera, desAngle, point_ruler);
        }
        /// <summary>
        /// 转塔用空间坐标系到角度模板坐标系
        /// </summary>
        public Point GetPointFromBaseToRuler(MwCameraExtend useCamera, double desAngle, Point point_in_base)
        {
            return _highAngleCalculate.GetPointFromBaseToRuler(useCamera, desAngle, point_in_base);
        }

        private IHighAngleCalculate CreateInstance(string assemblyName, string typeName)
        {
            System.Runtime.Remoting.ObjectHandle handle = Activator.CreateInstance(assemblyName, typeName);
            // Unwrap returns the created object, and the as cast gives null when that object does
            // not implement IHighAngleCalculate.
            return handle.Unwrap() as IHighAngleCalculate;
        }

    }
}
