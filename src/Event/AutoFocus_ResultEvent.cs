/*
 * Carries the result of an autofocus run: the chosen focus position plus one gradient and one
 * deviation list per position. The constructor sets all three values, and plain properties read or
 * replace them.
 */
using System.Collections.Generic;

namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    /// <summary>
    /// 自动对焦算法结果
    /// </summary>
    public class AutoFocus_ResultEvent
    {
        /// <summary>
        /// 对焦点:最大梯度值对应的位置
        /// </summary>
        private double _focus;

        /// <summary>
        /// 每个位置的梯度实集
        /// </summary>
        private List<double> _gradients;

        /// <summary>
        /// 每个位置的梯度偏差值
        /// </summary>
        private List<double> _deviations;
       

        public double Focus { get => _focus; set => _focus = value; }
        public List<double> Gradients { get => _gradients; set => _gradients = value; }
        public List<double> Deviations { get => _deviations; set => _deviations = value; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="focus"></param>
        /// <param name="gradients"></param>
        /// <param name="deviations"></param>
        public AutoFocus_ResultEvent(double focus, List<double> gradients, List<double> deviations)
        {
            this._focus = focus;
            // The lists are kept by reference, so later changes the sender makes to them show up
            // here too, and either list may be null.
            this._gradients = gradients;
            this._deviations = deviations;
        }



        

       
    }
}
