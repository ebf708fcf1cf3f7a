/*
 * Shared enums for the module names, the keys under which modules publish data, and the states of
 * the chamber platform and process chamber, plus a lookup from module to the text shown to the
 * operator. PMEntity casts PMState values to int as its state machine states and publishes its
 * state under PM_STATE.
 */
namespace Torrozo.Hestia.Common
{
    public enum ModuleName
    {
        System,
        RT,
        PM,
        TM,
        JOB,
        ChamberPlatform
    }

    public static class ModuleNameString
    {
        /// <summary>
        /// The module's name as shown to the operator.
        /// </summary>
        public static string ToCstring(ModuleName module)
        {
            switch (module)
            {
                case ModuleName.System:
                    return "系统";
                case ModuleName.RT:
                    return "RT";
                case ModuleName.PM:
                    return "腔体";
                case ModuleName.TM:
                    return "传输平台";
                case ModuleName.JOB:
                    return "作业";
                // Modules without their own text, such as ChamberPlatform, show the enum name
                // itself.
                default:
                    return module.ToString();
            }
        }
    }

    public enum StateData
    {
        CHA_PLATFORM_STATE,
        PM_STATE
    }

    public enum ChamberPlatformState
    {
        Offline,
        OnlineWaitLoad,
        OnlineProcess,
        Error
    }

    public enum PMState
    {
        Idle,
        PumpingDown,
        Venting,
        CyclePurging,
        LeakChecking,
        Processing,
        Paused,
        Error
    }
}
