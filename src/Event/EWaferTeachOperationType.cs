namespace Zallavo.SemiFramework.WaferCalibration.Event
{
    /// <summary>
    /// Teaching workflow steps; NewTeach starts and NewTeachFinish ends a session, while
    /// ManualAngle is a separate manual path.
    /// </summary>
    public enum EWaferTeachOperationType
    {
        /// <summary>
        /// 開始進入Wafer(校正用Wafer提供) Teaching
        /// </summary>
        NewTeach,

        /// <summary>
        /// 設定Wafer Pattren區域(用於Wafer Focus)
        /// </summary>
        EdgePattren,

        /// <summary>
        /// 設定低角度量測參數
        /// </summary>
        LowAngle,

        /// <summary>
        /// 設定高角度量測參數
        /// </summary>
        HighAngle,

        /// <summary>
        /// Street水平量測參數設定
        /// </summary>
        StreetCali,

        /// <summary>
        /// Thickness量測參數設定
        /// </summary>
        ThicknessMeassure,

        /// <summary>
        /// Close Side Setp 參數設定
        /// </summary>
        StepCali,

        /// <summary>
        /// 結束Teaching模式，機台回到待命狀態
        /// </summary>
        NewTeachFinish,

        /// <summary>
        /// 手動Teaching模式，設定低角度量測參數
        /// </summary>
        ManualAngle,
    }
}
