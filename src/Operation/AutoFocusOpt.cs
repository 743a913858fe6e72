/*
 * Adapts the Z axis and a camera to the autofocus interface; AutoFocusOperation.SendTriggerPos
 * builds the trigger controller with an instance of it. Moves and speed settings go through the
 * safe-motion helpers. TriggerStart and TriggerEnd toggle IsFocusing, which the frame handler in
 * AutoFocusOperation reads to decide whether to keep each frame.
 */
using System;
using System.Collections.Generic;
using MwFramework.ATFComponent.Interface;
using MwFramework.Device.Motion;
using Zallavo.SemiFramework.DefaultConfig.Motion;
using MwFramework.Device;
using Stylet;
using Zallavo.SemiFramework.DefaultConfig;
using MwFramework.ManagerService;
using ZallaVoGeneralLog.Extension;
using ZallavoControl.Controls;
using System.Windows;
using MessageBox = ZallavoControl.Controls.MessageBox;

namespace Zallavo.SemiFramework.WaferCalibration.Operation
{
   public class AutoFocusOpt: IAutoFocusInterface
    {
        #region 字段
        /// <summary>
        /// Z axis used for speed settings and position reads; the moves themselves go through the Z
        /// move helpers.
        /// </summary>
        private IAxis _axisZ;
        private List<CameraData> _datas = new List<CameraData>();
        #endregion
        #region 属性

        /// <summary>
        /// 标志是否一轮对焦结束
        /// </summary>
        public bool IsFocusing { get; set; }
        /// <summary>
        /// 相机对象
        /// </summary>
        public MwCamera Camera { get; set; }
        /// <summary>
        /// 串口号
        /// </summary>
        public string ComNo { get; set; }
        /// <summary>
        /// 采图缓存
        /// </summary>
        public List<CameraData> Datas
        {
            get
            {
               return _datas;
            }
        }
        #endregion
        public AutoFocusOpt(IAxis axisZ)
        {
            _axisZ = axisZ;
        }
        /// <summary>
        /// 绝对移动Z轴
        /// </summary>
        /// <param name="pos">绝对坐标位置</param>
        /// <param name="vel">移动速度</param>
        /// <returns></returns>
        public bool AbsoluateMoveZAxis(double pos, double vel)
        {
            try
            {
                // Sets the speed plus three values derived at 10, 10 and 100 times it, so speed 2
                // gives 2, 20, 20 and 200. SetZSpeed and RelativeMoveZAxis use the same ratios.
                SafeMotorMotion.SetMotionCommon(_axisZ,vel , vel * 10, vel * 10, vel * 100);
                SafeMotorMotion.SafeAbsoluteMove_Z(pos, false, true);
                return true;
            }
            catch (Exception ex)
            {
                // Failures are logged and shown, and the method returns false instead of throwing.
                LogManagerExtension.LogInfoWrite(ex.ToString(), "SemiFramework");
                MessageBox.Show(ex.Message.ToString(), "", "报警", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }
        /// <summary>
        /// 计算出指定内容运算的间歇区
        /// </summary>
        /// <param name="zvalue"></param>
        /// <returns></returns>
        public bool CaculateFocusValue(ref double zvalue)
        {
            // Reports false and leaves zvalue as passed in.
            return false;
        }
        /// <summary>
        /// 获取Z轴当前位置
        /// </summary>
        /// <returns></returns>
        public double GetFocusCurrentZValue()
        {
            return _axisZ.GetCmdPosition();
        }
        /// <summary>
        /// 相对移动Z轴
        /// </summary>
        /// <param name="pos">相对坐标位置</param>
        /// <param name="vel">移动速度</param>
        /// <returns></returns>
        public bool RelativeMoveZAxis(double pos, double vel)
        {
            try
            {
                SafeMotorMotion.SetMotionCommon(_axisZ, vel, vel * 10, vel * 10, vel * 100);
                // Unlike the absolute move, an exception here goes on to the caller.
                SafeMotorMotion.SafeRelativeMove_Z(pos, false, true);
                return true;
            }
            catch (Exception ex)
            {throw ex;
            }
        }
        /// <summary>
        /// 重置ROI
        /// </summary>
        /// <returns></returns>
        public bool ResetROI()
        {
            // Does nothing and reports success; SetROI behaves the same.
            return true;
        }
        /// <summary>
        /// 设置ROI
        /// </summary>
        /// <returns></returns>
        public bool SetROI()
        {
            return true;
        }
        /// <summary>
        /// 自动对焦过程设置速度
        /// </summary>
        /// <param name="sp"></param>
        public void SetZSpeed(double sp)
        {
            SafeMotorMotion.SetMotionCommon(_axisZ, sp, sp * 10, sp * 10, sp * 100);
        }
        /// <summary>
        /// 触发结束
        /// </summary>
        public void TriggerEnd()
        {
            // Ends frame collection, so the handler disposes later frames.
            IsFocusing = false;
        }
        /// <summary>
        /// 触发开始
        /// </summary>
        public void TriggerStart()
        {
            // Starts frame collection for the current sweep.
            IsFocusing = true;
        }
    }
}
