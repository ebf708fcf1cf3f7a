namespace Torrozo.RT
{
    /// <summary>
    /// Operator operations; RTEntity handles every name but the Job* ones, which JobEntity
    /// subscribes itself.
    /// </summary>
    public enum RtOperation
    {
        DeviceOps,
        PumpDown,
        StopPumpDown,
        GasFlow,
        StopGasFlow,
        Cooling,
        StopCooling,
        RfPower,
        CyclePurge,
        Vent,
        Abort,
        ModifySC,
        LoadRecipe,
        RecipeSkipStep,
        RecipeResume,
        RecipeAbort,
        LeakCheck,
        ClearLeakCheckReult,
        SwitchOffBuzzer,
        SwitchOnBuzzerAndRed,
        AlarmResetFull,
        SaveMagazineType,
        AutoMode,
        ManualMode,
        JobStart,
        JobStop,
        JobContinue,
        JobProcessDone
    }
}
