namespace Torrozo.Core.Common.DeviceData
{
    /// <summary>
    /// The transfer platform's signals as published in DATA under Device.&lt;module&gt;.&lt;name&gt;.
    /// </summary>
    public class AITTransferPlatformData
    {
        /// <summary>
        /// DeviceName, DeviceSchematicId and DisplayName identify the device; every other member is
        /// one signal.
        /// </summary>
        public string DeviceName { get; set; }
        public string DeviceSchematicId { get; set; }
        public string DisplayName { get; set; }
        /// <summary>
        /// DI_ and DO_ members are bools and AO_ members are floats.
        /// </summary>
        public bool DI_Material_not_cleared_alarm { get; set; }
        public bool DI_Unconfirmed_Cleared_can_not__auto_run { get; set; }
        public bool DI_Communication_failure_with_yaskawa_alarm { get; set; }
        public bool DI_Auto_runing_can_not_Manual { get; set; }
        public bool DI_EM_stop_can_not_manual_and_auto { get; set; }
        public bool DI_Alarming__can_not_auto_run { get; set; }
        public bool DI_Manual_model_can_not_auto_run { get; set; }
        public bool DI_LS_OUT_entrance_sticking__alarm { get; set; }
        public bool DI_TS_OUT_exit_sticking__alarm { get; set; }
        public bool DI_TS_OUT_entrance_sticking__alarm { get; set; }
        public bool DI_TS_IN_exit_sticking__alarm { get; set; }
        public bool DI_TS_IN_entrance_sticking__alarm { get; set; }
        public bool DI_PB_CHB_R1_sticking_alarm { get; set; }
        public bool DI_PB_CHB_R2_sticking_alarm { get; set; }
        public bool DI_PB_CHB_R3_sticking_alarm { get; set; }
        public bool DI_PB_CHB_R4_sticking_alarm { get; set; }
        public bool DI_PB_OUT_sticking__alarm { get; set; }
        public bool DI_recipe__uploaded { get; set; }
        public bool DI_Confirm_material_has_been_cleared { get; set; }
        public bool DI_Fb_LS_OUT_Positioning_target_floor { get; set; }
        public bool DI_Fb_LS_IN__Positioning_target_floor { get; set; }
        public bool DI_Fb_change_LS_IN_number_of_plies { get; set; }
        public bool DI_Fb_TM_Ask__auto_stop { get; set; }
        public bool DI_Fb_TM_Ask__auto_start { get; set; }
        public bool DI_Fb_TM_Ask_manual_model { get; set; }
        public bool DI_Fb_TM_Ask_auto_model { get; set; }
        public bool DI_Discharge_finish { get; set; }
        public bool DI_Feeding_complete { get; set; }
        public bool DI_Point__Replace_the__Finished_product_box { get; set; }
        public bool DI_Point__Replace_the_feeding_box { get; set; }
        public bool DI_TM_Auto_Running { get; set; }
        public bool DI_TM_Alarm__Model { get; set; }
        public bool DI_TM_Manual__Model_ { get; set; }
        public bool DI_TM_Auto_Model_ { get; set; }
        public bool DI_Init_Completed { get; set; }
        public bool DI_EMO { get; set; }
        public bool DI_Safe_Interlock { get; set; }
        /// <summary>
        /// Several DO_ members have a DI_ or DI_Fb_ member of the same name, e.g.
        /// DO_TM_Ask__auto_stop and DI_Fb_TM_Ask__auto_stop.
        /// </summary>
        public bool DO_recipe__uploaded { get; set; }
        public bool DO_Confirm_material_has_been_cleared { get; set; }
        public bool DO_LS_OUT_Positioning_target_floor { get; set; }
        public bool DO_LS_IN__Positioning_target_floor { get; set; }
        public bool DO_change_LS_IN_number_of_plies { get; set; }
        public bool DO_TM_Ask__auto_stop { get; set; }
        public bool DO_TM_Ask__auto_start { get; set; }
        public bool DO_TM_Ask_manual_model { get; set; }
        public bool DO_TM_Ask_auto_model { get; set; }
        public bool DO_chamber_closed { get; set; }
        public bool DO_chamber_opened { get; set; }
        public bool DO_ask__feeding_ { get; set; }
        public bool DO_TM_reset_PC_ { get; set; }
        public bool DO_TM_Init { get; set; }
        public float AO_PB_CHB_Motor_Initial_place { get; set; }
        public float AO_PB_CHB_Motor_push_in__place { get; set; }
        public float AO_PB_CHB_Motor_push_out__place { get; set; }
        public float AO_LS_IN_Motor_Initial_place { get; set; }
        public float AO_LS_IN_Motor_work_place { get; set; }
        public float AO_Product_margin { get; set; }
        public float AO_Product_width { get; set; }
        public float AO_Product_length { get; set; }
        public float AO_Product_floor_space { get; set; }
        public float AO_Product_number_of_plies { get; set; }
        public float AO_Exit_stick__time_ { get; set; }
        public float AO_Entrance_stick__time_ { get; set; }
        public float AO_Material_arrival_time { get; set; }
        public float AO_Box_arrival_time { get; set; }
        public float AO_L_R_Cylinder_arrival_time { get; set; }
        public float AO_U_D_Cylinder_arrival_time { get; set; }
        public float AO_LS_OUT_target_number_of_plies { get; set; }
        public float AO_LS_IN_target_number_of_plies { get; set; }
        public float AO_PB_IN_no_interference_position { get; set; }
        public float AO_PB_CHB__no_interference_position { get; set; }
        public float AO_Scan_position { get; set; }
        /// <summary>
        /// The AI_ ply counts are floats, while the AI_ station state values below are ints.
        /// </summary>
        public float AI_LS_IN_Station_number_of_plies { get; set; }
        public float AI_LS_OUT_Station_number_of_plies { get; set; }
        public int AI_LS_IN_Station_State_value { get; set; }
        public int AI_TS_IN_Station_State_value { get; set; }
        public int AI_PB_CHB_Station_State_value { get; set; }
        public int AI_TS_out__Station_State_value { get; set; }
        public int AI_LS_out__Station_State_value { get; set; }
    }

    /// <summary>
    /// Holds no members.
    /// </summary>
    public class AITRailData
    {
    }

    /// <summary>
    /// Device operations of the transfer platform, registered as "&lt;name&gt;.&lt;operation&gt;".
    /// </summary>
    public enum AITTransferPlatformOperation
    {
        /// <summary>
        /// Values count from 0 in declaration order; inserting a member shifts the numeric value of
        /// every later one.
        /// </summary>
        ChamberClosed,
        ChamberOpened,
        AskAutoModel,
        AskManualModel,
        AskAutoStart,
        AskAutoStop,
        AskFeeding,
        WaitUnload,
        ConfirmMaterialCleared,
        Init,
        RecipeUploaded,
        ChangeLoadStationInSlot,
        ChangeLoadStationOutSlot
    }
}
