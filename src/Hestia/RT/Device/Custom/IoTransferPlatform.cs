/*
 * Drives a transfer platform by reading and writing named digital and analog signals and
 * configuration items, all bound by name from an XML device node. Initialize copies configuration
 * into analog outputs, pairs request outputs with the feedback inputs that confirm them, and
 * registers alarm inputs. It also publishes a data snapshot and registers device commands that set
 * request outputs. Monitor is then called repeatedly: it refreshes the configuration outputs,
 * clears acknowledged requests, evaluates alarms, watches the safe-door input and ends the reset
 * pulse that Reset starts. A scanner path works over up to four rails: GetScanResult reads tags
 * and notifies the host, RequestRecipeFromHost and IsHostRequestDone follow host replies, and
 * NotifyPLC reports the outcome on two outputs.
 */
using Torrozo.Core.Common.DeviceData;
using Torrozo.Core.Util;
using Torrozo.Hestia.Common;
using Torrozo.Hestia.RT.Properties;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Xml;
using System.Threading;

using Torrozo.Core.RT.Device;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.Recipe;
using Torrozo.Core.RT.SCCore;
using Torrozo.Core.RT.DataCenter;
using Torrozo.Core.RT.Device.Unit;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.IOCore;

using Torrozo.Hestia.RT.Module;
using Torrozo.Hestia.RT.Device;
using Torrozo.Hestia.RT.Device.Common;
using Torrozo.Core.RT.Device.Common;


using FabConnect;


namespace Torrozo.Hestia.RT.Device.Custom
{
    public class IoTransferPlatform : BaseDevice, IDevice
    {
        #region member
        
        /// <summary>
        /// Written on every Sc2AO pass from _scReplaceBoxTime, so any value set on it from outside
        /// lasts only until the next Monitor call.
        /// </summary>
        public AOAccessor _aoReplaceBoxTime;
        /// <summary>
        /// Configuration items bound in the constructor; Sc2AO copies them into the matching
        /// outputs on Initialize and on every Monitor call, narrowing doubles to float, so the
        /// configured values are what the outputs carry.
        /// </summary>
        private SCItem<Double> _scUpDownCylinderMoveTimeout;
        private SCItem<Double> _scLeftRightCylinderMoveTimeout;
        private SCItem<Double> _scBoxArriveTimeout;
        private SCItem<Double> _scMaterialArriveTimeout;
        private SCItem<Double> _scEntranceStickTimeout;
        private SCItem<Double> _scExitStickTimeout;
        /// <summary>
        /// In Sc2AO, _scPushBarInSafePosition and _scPushBarInInitialPlace feed the PB_IN
        /// no-interference output and AO_LS_IN_Motor_Initial_place respectively.
        /// </summary>
        private SCItem<Double> _scPushBarInSafePosition;
        private SCItem<Double> _scPushBarChamberSafePosition;
        private SCItem<Double> _scPushBarInInitialPlace;
        private SCItem<Double> _scPushBarInWorkPlace;
        private SCItem<Double> _scPushBarChamberInitialPlace;
        private SCItem<Double> _scPushBarChamberPushInPlace;
        private SCItem<Double> _scPushBarChamberPushOutPlace;
        /// <summary>
        /// Integer item copied to AO_TM_Origin_times in Sc2AO with no explicit cast.
        /// </summary>
        private SCItem<int> _scOriginTime;
        /// <summary>
        /// Mirrored to the DO_Safe_door__singal_work digital output by Sc2AO rather than to an
        /// analog output.
        /// </summary>
        private SCItem<bool> _scCheckSafeInterlock;
        private SCItem<Double> _scReplaceTheFeedingBoxPlace;
        private SCItem<Double> _scReplaceBoxTime;
        private readonly SCItem<bool> _scEnableScanner;
        private readonly SCItem<double> _scPHB_Scan_position;

        
        #endregion
        

        #region di
        
        /// <summary>
        /// True only when both replace-box inputs are set; the non-short-circuit &amp; reads both
        /// inputs, and for plain bools it gives the same result as &amp;&amp;.
        /// </summary>
        public bool IsJobDone
        {
            get
            {
                return DI_Point__Replace_the__Finished_product_box.Value & DI_Point__Replace_the_feeding_box.Value;
            }
        }

        /// <summary>
        /// Walks the trigger group and returns true on the first member whose input reads true; an
        /// empty group gives false. The members are the alarm inputs registered in Initialize,
        /// including the sticking warnings.
        /// </summary>
        public bool HasError
        {
            get
            {
                foreach (var trigger in _triggers.Members)
                {
                    if (trigger.Item1.Value)
                        return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The three mode properties each demand an exact pattern of the auto-mode, manual-mode and
        /// auto-running inputs. Example: auto=1, manual=0, running=0 gives IsAutoIdle; auto=1 and
        /// manual=1 together match none of them, so all three read false at once.
        /// </summary>
        public bool IsAutoIdle
        {
            get
            {
                return DI_TM_Auto_Model_.Value &&
                       !DI_TM_Manual__Model_.Value &&
                       !DI_TM_Auto_Running.Value;
            }
        }

        public bool IsAutoRunning
        {
            get
            {
                return DI_TM_Auto_Model_.Value &&
                       !DI_TM_Manual__Model_.Value &&
                       DI_TM_Auto_Running.Value;
            }
        }


        public bool IsManual
        {
            get
            {
                return !DI_TM_Auto_Model_.Value &&
                       DI_TM_Manual__Model_.Value &&
                       !DI_TM_Auto_Running.Value;
            }
        }

        public bool IsDischarged
        {
            get
            {
                return DI_Discharge_finish.Value;
            }
        }

        public bool IsFeeded
        {
            get
            {
                return DI_Feeding_complete.Value;
            }
        }

        /// <summary>
        /// Inverted reading: a false interlock input reports the door as open. Monitor feeds the
        /// same input into a falling-edge trigger to post a single message when this turns true.
        /// </summary>
        public bool IsSafeDoorOpen
        {
            get
            {
                return !DI_Safe_Interlock.Value;
            }
        }
        #endregion


        #region di

        #region AlarmList

        /// <summary>
        /// The alarm inputs in this list are registered with _triggers in Initialize; the recipe,
        /// confirm and Fb inputs further down are instead the feedback halves of the auto-reset
        /// pairs.
        /// </summary>
        public DIAccessor DI_Material_not_cleared_alarm
        {
            get; set;
        } 
        public DIAccessor DI_Unconfirmed_Cleared_can_not__auto_run
        {
            get; set;
        } 
        public DIAccessor DI_Communication_failure_with_yaskawa_alarm
        {
            get; set;
        } 
        public DIAccessor DI_Auto_runing_can_not_Manual
        {
            get; set;
        } 
        public DIAccessor DI_EM_stop_can_not_manual_and_auto
        {
            get; set;
        } 
        public DIAccessor DI_Alarming__can_not_auto_run
        {
            get; set;
        } 
        public DIAccessor DI_Manual_model_can_not_auto_run
        {
            get; set;
        } 
        public DIAccessor DI_LS_OUT_entrance_sticking__alarm
        {
            get; set;
        } 
        public DIAccessor DI_TS_OUT_exit_sticking__alarm
        {
            get; set;
        } 
        public DIAccessor DI_TS_OUT_entrance_sticking__alarm
        {
            get; set;
        } 
        public DIAccessor DI_TS_IN_exit_sticking__alarm
        {
            get; set;
        } 
        public DIAccessor DI_TS_IN_entrance_sticking__alarm
        {
            get; set;
        } 
        public DIAccessor DI_PB_OUT_sticking__alarm
        {
            get; set;
        } 
        public DIAccessor DI_PB_IN_R4_sticking_alarm
        {
            get; set;
        } 
        public DIAccessor DI_PB_IN_R3_sticking_alarm
        {
            get; set;
        } 
        public DIAccessor DI_PB_IN_R2_sticking_alarm
        {
            get; set;
        } 
        public DIAccessor DI_PB_IN_R1_sticking_alarm
        {
            get; set;
        } 
        public DIAccessor DI_PB_CHB_R4_sticking_alarm
        {
            get; set;
        } 
        public DIAccessor DI_PB_CHB_R3_sticking_alarm
        {
            get; set;
        } 
        public DIAccessor DI_PB_CHB_R2_sticking_alarm
        {
            get; set;
        } 
        public DIAccessor DI_PB_CHB_R1_sticking_alarm
        {
            get; set;
        } 
        /// <summary>
        /// These feedback inputs, together with DI_Init_Completed, each confirm one request output;
        /// Monitor turns the output off once its feedback reads true.
        /// </summary>
        public DIAccessor DI_recipe__uploaded
        {
            get; set;
        } 
        public DIAccessor DI_Confirm_material_has_been_cleared
        {
            get; set;
        } 
        public DIAccessor DI_Fb_LS_OUT_Positioning_target_floor
        {
            get; set;
        } 
        public DIAccessor DI_Fb_LS_IN__Positioning_target_floor
        {
            get; set;
        } 
        public DIAccessor DI_Fb_change_LS_IN_number_of_plies
        {
            get; set;
        } 
        public DIAccessor DI_Fb_TM_Ask__auto_stop
        {
            get; set;
        } 
        public DIAccessor DI_Fb_TM_Ask__auto_start
        {
            get; set;
        } 
        public DIAccessor DI_Fb_TM_Ask_manual_model
        {
            get; set;
        } 
        public DIAccessor DI_Fb_TM_Ask_auto_model
        {
            get; set;
        } 
        public DIAccessor DI_Discharge_finish
        {
            get; set;
        } 
        public DIAccessor DI_Feeding_complete
        {
            get; set;
        } 
        public DIAccessor DI_Point__Replace_the__Finished_product_box
        {
            get; set;
        } 
        public DIAccessor DI_Point__Replace_the_feeding_box
        {
            get; set;
        } 
        /// <summary>
        /// The auto-running, manual-mode and auto-mode inputs together feed IsAutoIdle,
        /// IsAutoRunning and IsManual.
        /// </summary>
        public DIAccessor DI_TM_Auto_Running
        {
            get; set;
        } 
        public DIAccessor DI_TM_Alarm__Model
        {
            get; set;
        } 
        public DIAccessor DI_TM_Manual__Model_
        {
            get; set;
        } 
        public DIAccessor DI_TM_Auto_Model_
        {
            get; set;
        } 
        public DIAccessor DI_Init_Completed
        {
            get; set;
        } 
        public DIAccessor DI_EMO
        {
            get; set;
        } 
        public DIAccessor DI_Safe_Interlock
        {
            get; set;
        }
        public DIAccessor DI_PB_CHB_push_out_fail_alarm
        {
            get; set;
        }
        public DIAccessor DI_OMRON_cpu_battery_alarm
        {
            get; set;
        }
        public DIAccessor DI_YASKAWA_cpu_battery_alarm
        {
            get; set;
        }
        public DIAccessor DI_Replace_the__box_overtime_alarm
        {
            get; set;
        }
        public DIAccessor DI_Replace_the_feeding_box_alarm
        {
            get; set;
        }
        public DIAccessor DI_recipe_not__uploaded_alarm
        {
            get; set;
        }
        public DIAccessor DI_BOX_not_placed_well_alarm
        {
            get; set;
        }

        #endregion
        #region Scanner

        /// <summary>
        /// Written only by Monitor, and only while the System_EnableScanner configuration value is
        /// true; while scanning is disabled it keeps the value it last had.
        /// </summary>
        public bool IsScanningTriggered { get; private set; } = false;
        public DIAccessor _diScanning { get; set; }

        #endregion

        #endregion

        #region do

        /// <summary>
        /// Request outputs; all of them except the chamber, feeding, reset, safe-door and scanner
        /// outputs are listed in the auto-reset table built in Initialize.
        /// </summary>
        public DOAccessor DO_recipe__uploaded
        {
            get; set;
        } 
        public DOAccessor DO_Confirm_material_has_been_cleared
        {
            get; set;
        } 
        public DOAccessor DO_LS_OUT_Positioning_target_floor
        {
            get; set;
        } 
        public DOAccessor DO_LS_IN__Positioning_target_floor
        {
            get; set;
        } 
        public DOAccessor DO_change_LS_IN_number_of_plies
        {
            get; set;
        } 
        public DOAccessor DO_TM_Ask__auto_stop
        {
            get; set;
        } 
        public DOAccessor DO_TM_Ask__auto_start
        {
            get; set;
        } 
        public DOAccessor DO_TM_Ask_manual_model
        {
            get; set;
        } 
        public DOAccessor DO_TM_Ask_auto_model
        {
            get; set;
        } 
        public DOAccessor DO_chamber_closed
        {
            get; set;
        } 
        public DOAccessor DO_chamber_opened
        {
            get; set;
        } 
        public DOAccessor DO_ask__feeding_
        {
            get; set;
        } 
        /// <summary>
        /// Pulsed on by Reset and switched off by Monitor once the reset timer reports more than
        /// 3000.
        /// </summary>
        public DOAccessor DO_TM_reset_PC_
        {
            get; set;
        } 
        public DOAccessor DO_TM_Init
        {
            get; set;
        } 
        /// <summary>
        /// Driven each cycle by Sc2AO from the _scCheckSafeInterlock configuration flag.
        /// </summary>
        public DOAccessor DO_Safe_door__singal_work
        {
            get; set;
        }
        #region scanner

        public DOAccessor _doEnableScan { get; set; }
        public DOAccessor _doScanSucceeded { get; set; }
        public DOAccessor _doScanFailed { get; set; }

        #endregion
        #endregion

        #region ao

        /// <summary>
        /// Analog outputs; most of them are overwritten from configuration on every Sc2AO pass,
        /// while the product dimension outputs, the LS_IN work position and the scan position are
        /// set from recipes.
        /// </summary>
        public AOAccessor AO_PB_CHB_Motor_Initial_place
        {
            get; set;
        } 
        public AOAccessor AO_PB_CHB_Motor_push_in__place
        {
            get; set;
        } 
        public AOAccessor AO_PB_CHB_Motor_push_out__place
        {
            get; set;
        } 
        public AOAccessor AO_LS_IN_Motor_Initial_place
        {
            get; set;
        } 
        public AOAccessor AO_LS_IN_Motor_work_place
        {
            get; set;
        } 
        public AOAccessor AO_Product_margin
        {
            get; set;
        } 
        public AOAccessor AO_Product_width
        {
            get; set;
        } 
        public AOAccessor AO_Product_length
        {
            get; set;
        } 
        public AOAccessor AO_Product_floor_space
        {
            get; set;
        } 
        public AOAccessor AO_Product_number_of_plies
        {
            get; set;
        } 
        public AOAccessor AO_Exit_stick__time_
        {
            get; set;
        } 
        public AOAccessor AO_Entrance_stick__time_
        {
            get; set;
        } 
        public AOAccessor AO_Material_arrival_time
        {
            get; set;
        } 
        public AOAccessor AO_Box_arrival_time
        {
            get; set;
        } 
        public AOAccessor AO_L_R_Cylinder_arrival_time
        {
            get; set;
        } 
        public AOAccessor AO_U_D_Cylinder_arrival_time
        {
            get; set;
        } 
        public AOAccessor AO_LS_OUT_target_number_of_plies
        {
            get; set;
        } 
        public AOAccessor AO_LS_IN_target_number_of_plies
        {
            get; set;
        } 
        public AOAccessor AO_PB_IN_no_interference_position
        {
            get; set;
        } 
        public AOAccessor AO_PB_CHB__no_interference_position
        {
            get; set;
        } 
        public AOAccessor AO_TM_Origin_times
        {
            get; set;
        } 
        public AOAccessor AO_Replace_the_feeding_box_place
        {
            get; set;
        }
        /// <summary>
        /// Bound to the XML name aoPB_CHB_scan_position, which differs from the property name; both
        /// recipe methods write it from the recipe entry's scan position.
        /// </summary>
        public AOAccessor _aoScan_position { get; set; }

        #endregion


        #region ai

        /// <summary>
        /// Read-only station values; the data snapshot passes the two ply counts as read and casts
        /// the five State_value inputs to int.
        /// </summary>
        public AIAccessor AI_LS_IN_Station_number_of_plies
        {
            get; set;
        }

        public AIAccessor AI_LS_OUT_Station_number_of_plies
        {
            get; set;
        }

        public AIAccessor AI_LS_IN_Station_State_value
        {
            get; set;
        }

        public AIAccessor AI_TS_IN_Station_State_value
        {
            get; set;
        }

        public AIAccessor AI_PB_CHB_Station_State_value
        {
            get; set;
        }

        public AIAccessor AI_TS_out__Station_State_value
        {
            get; set;
        }

        public AIAccessor AI_LS_out__Station_State_value
        {
            get; set;
        }

        #endregion


        #region Algorithms

        /// <summary>
        /// Pairs each request output with the feedback input that confirms it. Monitor clears an
        /// output once both the output and its feedback read true, so outputs in this table behave
        /// as hold-until-acknowledged signals. Outputs not listed, such as DO_chamber_closed or
        /// DO_ask__feeding_, keep their value until code writes them again.
        /// </summary>
        private Dictionary<DOAccessor, DIAccessor> _dicAutoResetDoList = new Dictionary<DOAccessor, DIAccessor>();
        /// <summary>
        /// Holds the alarm inputs and their messages: Initialize fills it, Monitor evaluates it,
        /// Reset resets it and HasError reads its members.
        /// </summary>
        private GroupDiTrigger _triggers = new GroupDiTrigger();
        /// <summary>
        /// Falling-edge trigger on DI_Safe_Interlock, so the safe-door message is posted once per
        /// true-to-false change instead of on every Monitor call.
        /// </summary>
        private F_TRIG _trigSafeDoorOpen = new F_TRIG();
        /// <summary>
        /// Started by Reset and read by Monitor to end the DO_TM_reset_PC_ pulse once its elapsed
        /// time exceeds 3000.
        /// </summary>
        private DeviceTimer _timerReset = new DeviceTimer();
        private readonly RD_TRIG _trigIsScanning = new RD_TRIG();

        #endregion

        #region Rail

        /// <summary>
        /// Four fixed slots filled from rail1 to rail4 in the constructor. Any slot may be null,
        /// and every loop over them skips null entries. Slot n holds XML rail n+1.
        /// </summary>
        public readonly Rail[] _Rails = new Rail[4];
        /// <summary>
        /// Written by GetScanResult only after every stopped rail's tag was read, so a -3 result
        /// leaves the previous value in place.
        /// </summary>
        public string RailJobID = "";

        #endregion

        /// <summary>
        /// Binds every signal and configuration item by a fixed element name from the device node;
        /// Module, Name, Display and DeviceID come from the node's module, id, display and
        /// schematicId attributes.
        /// </summary>
        public IoTransferPlatform(string module, XmlElement node)
        {
            Module = node.GetAttribute("module");
            Name = node.GetAttribute("id");
            Display = node.GetAttribute("display");
            DeviceID = node.GetAttribute("schematicId");

            //parse rails
            _Rails[0] = ParseDeviceNode<Rail>("rail1", node);
            // Rails are parsed as child devices named rail1 to rail4 and stored at indexes 0 to 3.
            _Rails[1] = ParseDeviceNode<Rail>("rail2", node);
            _Rails[2] = ParseDeviceNode<Rail>("rail3", node);
            _Rails[3] = ParseDeviceNode<Rail>("rail4", node);

            // Each input is looked up under the same name as its property; the scanner input is
            // bound under the shorter name diScanning.
            DI_Material_not_cleared_alarm = ParseDiNode("DI_Material_not_cleared_alarm", node);
            DI_Unconfirmed_Cleared_can_not__auto_run = ParseDiNode("DI_Unconfirmed_Cleared_can_not__auto_run", node);
            DI_Communication_failure_with_yaskawa_alarm = ParseDiNode("DI_Communication_failure_with_yaskawa_alarm", node);
            DI_Auto_runing_can_not_Manual = ParseDiNode("DI_Auto_runing_can_not_Manual", node);
            DI_EM_stop_can_not_manual_and_auto = ParseDiNode("DI_EM_stop_can_not_manual_and_auto", node);
            DI_Alarming__can_not_auto_run = ParseDiNode("DI_Alarming__can_not_auto_run", node);
            DI_Manual_model_can_not_auto_run = ParseDiNode("DI_Manual_model_can_not_auto_run", node);
            DI_LS_OUT_entrance_sticking__alarm = ParseDiNode("DI_LS_OUT_entrance_sticking__alarm", node);
            DI_TS_OUT_exit_sticking__alarm = ParseDiNode("DI_TS_OUT_exit_sticking__alarm", node);
            DI_TS_OUT_entrance_sticking__alarm = ParseDiNode("DI_TS_OUT_entrance_sticking__alarm", node);
            DI_TS_IN_exit_sticking__alarm = ParseDiNode("DI_TS_IN_exit_sticking__alarm", node);
            DI_TS_IN_entrance_sticking__alarm = ParseDiNode("DI_TS_IN_entrance_sticking__alarm", node);
            DI_PB_OUT_sticking__alarm = ParseDiNode("DI_PB_OUT_sticking__alarm", node);
            DI_PB_IN_R4_sticking_alarm = ParseDiNode("DI_PB_IN_R4_sticking_alarm", node);
            DI_PB_IN_R3_sticking_alarm = ParseDiNode("DI_PB_IN_R3_sticking_alarm", node);
            DI_PB_IN_R2_sticking_alarm = ParseDiNode("DI_PB_IN_R2_sticking_alarm", node);
            DI_PB_IN_R1_sticking_alarm = ParseDiNode("DI_PB_IN_R1_sticking_alarm", node);
            DI_PB_CHB_R4_sticking_alarm = ParseDiNode("DI_PB_CHB_R4_sticking_alarm", node);
            DI_PB_CHB_R3_sticking_alarm = ParseDiNode("DI_PB_CHB_R3_sticking_alarm", node);
            DI_PB_CHB_R2_sticking_alarm = ParseDiNode("DI_PB_CHB_R2_sticking_alarm", node);
            DI_PB_CHB_R1_sticking_alarm = ParseDiNode("DI_PB_CHB_R1_sticking_alarm", node);
            DI_recipe__uploaded = ParseDiNode("DI_recipe__uploaded", node);
            DI_Confirm_material_has_been_cleared = ParseDiNode("DI_Confirm_material_has_been_cleared", node);
            DI_Fb_LS_OUT_Positioning_target_floor = ParseDiNode("DI_Fb_LS_OUT_Positioning_target_floor", node);
            DI_Fb_LS_IN__Positioning_target_floor = ParseDiNode("DI_Fb_LS_IN__Positioning_target_floor", node);
            DI_Fb_change_LS_IN_number_of_plies = ParseDiNode("DI_Fb_change_LS_IN_number_of_plies", node);
            DI_Fb_TM_Ask__auto_stop = ParseDiNode("DI_Fb_TM_Ask__auto_stop", node);
            DI_Fb_TM_Ask__auto_start = ParseDiNode("DI_Fb_TM_Ask__auto_start", node);
            DI_Fb_TM_Ask_manual_model = ParseDiNode("DI_Fb_TM_Ask_manual_model", node);
            DI_Fb_TM_Ask_auto_model = ParseDiNode("DI_Fb_TM_Ask_auto_model", node);
            DI_Discharge_finish = ParseDiNode("DI_Discharge_finish", node);
            DI_Feeding_complete = ParseDiNode("DI_Feeding_complete", node);
            DI_Point__Replace_the__Finished_product_box = ParseDiNode("DI_Point__Replace_the__Finished_product_box", node);
            DI_Point__Replace_the_feeding_box = ParseDiNode("DI_Point__Replace_the_feeding_box", node);
            DI_TM_Auto_Running = ParseDiNode("DI_TM_Auto_Running", node);
            DI_TM_Alarm__Model = ParseDiNode("DI_TM_Alarm__Model", node);
            DI_TM_Manual__Model_ = ParseDiNode("DI_TM_Manual__Model_", node);
            DI_TM_Auto_Model_ = ParseDiNode("DI_TM_Auto_Model_", node);
            DI_Init_Completed = ParseDiNode("DI_Init_Completed", node);
            DI_EMO = ParseDiNode("DI_EMO", node);
            DI_Safe_Interlock = ParseDiNode("DI_Safe_Interlock", node);
            DI_PB_CHB_push_out_fail_alarm = ParseDiNode("DI_PB_CHB_push_out_fail_alarm", node);
            DI_OMRON_cpu_battery_alarm = ParseDiNode("DI_OMRON_cpu_battery_alarm", node);
            DI_YASKAWA_cpu_battery_alarm = ParseDiNode("DI_YASKAWA_cpu_battery_alarm", node);
            DI_Replace_the__box_overtime_alarm = ParseDiNode("DI_Replace_the__box_overtime_alarm", node);
            DI_Replace_the_feeding_box_alarm = ParseDiNode("DI_Replace_the_feeding_box_alarm", node);
            DI_recipe_not__uploaded_alarm = ParseDiNode("DI_recipe_not__uploaded_alarm", node);
            DI_BOX_not_placed_well_alarm = ParseDiNode("DI_BOX_not_placed_well_alarm", node);

            //scanner
            _diScanning = ParseDiNode("diScanning", node);


            // Outputs are bound the same way; the three scanner outputs use the names
            // doEnableScan, doScanSucceeded and doScanFailed.
            DO_recipe__uploaded = ParseDoNode("DO_recipe__uploaded", node);
            DO_Confirm_material_has_been_cleared = ParseDoNode("DO_Confirm_material_has_been_cleared", node);
            DO_LS_OUT_Positioning_target_floor = ParseDoNode("DO_LS_OUT_Positioning_target_floor", node);
            DO_LS_IN__Positioning_target_floor = ParseDoNode("DO_LS_IN__Positioning_target_floor", node);
            DO_change_LS_IN_number_of_plies = ParseDoNode("DO_change_LS_IN_number_of_plies", node);
            DO_TM_Ask__auto_stop = ParseDoNode("DO_TM_Ask__auto_stop", node);
            DO_TM_Ask__auto_start = ParseDoNode("DO_TM_Ask__auto_start", node);
            DO_TM_Ask_manual_model = ParseDoNode("DO_TM_Ask_manual_model", node);
            DO_TM_Ask_auto_model = ParseDoNode("DO_TM_Ask_auto_model", node);
            DO_chamber_closed = ParseDoNode("DO_chamber_closed", node);
            DO_chamber_opened = ParseDoNode("DO_chamber_opened", node);
            DO_ask__feeding_ = ParseDoNode("DO_ask__feeding_", node);
            DO_TM_reset_PC_ = ParseDoNode("DO_TM_reset_PC_", node);
            DO_TM_Init = ParseDoNode("DO_TM_Init", node);
            DO_Safe_door__singal_work = ParseDoNode("DO_Safe_door__singal_work", node);

            //scanner
            _doEnableScan = ParseDoNode("doEnableScan", node);
            _doScanSucceeded = ParseDoNode("doScanSucceeded", node);
            _doScanFailed = ParseDoNode("doScanFailed", node);



            AO_PB_CHB_Motor_Initial_place = ParseAoNode("AO_PB_CHB_Motor_Initial_place", node);
            AO_PB_CHB_Motor_push_in__place = ParseAoNode("AO_PB_CHB_Motor_push_in__place", node);
            AO_PB_CHB_Motor_push_out__place = ParseAoNode("AO_PB_CHB_Motor_push_out__place", node);
            AO_LS_IN_Motor_Initial_place = ParseAoNode("AO_LS_IN_Motor_Initial_place", node);
            AO_LS_IN_Motor_work_place = ParseAoNode("AO_LS_IN_Motor_work_place", node);
            AO_Product_margin = ParseAoNode("AO_Product_margin", node);
            AO_Product_width = ParseAoNode("AO_Product_width", node);
            AO_Product_length = ParseAoNode("AO_Product_length", node);
            _aoScan_position = ParseAoNode("aoPB_CHB_scan_position", node);

            AO_Product_floor_space = ParseAoNode("AO_Product_floor_space", node);
            AO_Product_number_of_plies = ParseAoNode("AO_Product_number_of_plies", node);
            AO_Exit_stick__time_ = ParseAoNode("AO_Exit_stick__time_", node);
            AO_Entrance_stick__time_ = ParseAoNode("AO_Entrance_stick__time_", node);
            AO_Material_arrival_time = ParseAoNode("AO_Material_arrival_time", node);
            AO_Box_arrival_time = ParseAoNode("AO_Box_arrival_time", node);
            AO_L_R_Cylinder_arrival_time = ParseAoNode("AO_L_R_Cylinder_arrival_time", node);
            AO_U_D_Cylinder_arrival_time = ParseAoNode("AO_U_D_Cylinder_arrival_time", node);
            AO_LS_OUT_target_number_of_plies = ParseAoNode("AO_LS_OUT_target_number_of_plies", node);
            AO_LS_IN_target_number_of_plies = ParseAoNode("AO_LS_IN_target_number_of_plies", node);
            AO_PB_IN_no_interference_position = ParseAoNode("AO_PB_IN_no_interference_position", node);
            AO_PB_CHB__no_interference_position = ParseAoNode("AO_PB_CHB__no_interference_position", node);
            AO_TM_Origin_times = ParseAoNode("AO_TM_Origin_times", node);
            AO_Replace_the_feeding_box_place = ParseAoNode("AO_Replace_the_feeding_box_place", node);
            _aoReplaceBoxTime = ParseAoNode("aoReplaceBoxTime", node);


            AI_LS_IN_Station_number_of_plies = ParseAiNode("AI_LS_IN_Station_number_of_plies", node);
            AI_LS_OUT_Station_number_of_plies = ParseAiNode("AI_LS_OUT_Station_number_of_plies", node);
            AI_LS_IN_Station_State_value = ParseAiNode("AI_LS_IN_Station_State_value", node);
            AI_TS_IN_Station_State_value = ParseAiNode("AI_TS_IN_Station_State_value", node);
            AI_PB_CHB_Station_State_value = ParseAiNode("AI_PB_CHB_Station_State_value", node);
            AI_TS_out__Station_State_value = ParseAiNode("AI_TS_out__Station_State_value", node);
            AI_LS_out__Station_State_value = ParseAiNode("AI_LS_out__Station_State_value", node);


            // Configuration items that feed Sc2AO: _scOriginTime is parsed as an integer,
            // _scCheckSafeInterlock and _scEnableScanner as booleans, and the rest as doubles.
            _scUpDownCylinderMoveTimeout = base.ParseScNodeDouble("scUpDownCylinderMoveTimeout", node);
            _scLeftRightCylinderMoveTimeout = base.ParseScNodeDouble("scLeftRightCylinderMoveTimeout", node);
            _scBoxArriveTimeout = base.ParseScNodeDouble("scBoxArriveTimeout", node);
            _scMaterialArriveTimeout = base.ParseScNodeDouble("scMaterialArriveTimeout", node);
            _scEntranceStickTimeout = base.ParseScNodeDouble("scEntranceStickTimeout", node);
            _scExitStickTimeout = base.ParseScNodeDouble("scExitStickTimeout", node);
            _scPushBarInSafePosition = base.ParseScNodeDouble("scPushBarInSafePosition", node);
            _scPushBarChamberSafePosition = base.ParseScNodeDouble("scPushBarChamberSafePosition", node);
            _scPushBarInInitialPlace = base.ParseScNodeDouble("scPushBarInInitialPlace", node);
            _scPushBarInWorkPlace = base.ParseScNodeDouble("scPushBarInWorkPlace", node);
            _scPushBarChamberInitialPlace = base.ParseScNodeDouble("scPushBarChamberInitialPlace", node);
            _scPushBarChamberPushInPlace = base.ParseScNodeDouble("scPushBarChamberPushInPlace", node);
            _scPushBarChamberPushOutPlace = base.ParseScNodeDouble("scPushBarChamberPushOutPlace", node);
            _scOriginTime = base.ParseScNodeInteger("scOriginTime", node);
            _scCheckSafeInterlock = base.ParseScNodeBool("scCheckSafeInterlock", node);
            _scReplaceTheFeedingBoxPlace = base.ParseScNodeDouble("scReplaceTheFeedingBoxPlace", node);
            _scReplaceBoxTime = base.ParseScNodeDouble("scReplaceBoxTime", node);
            _scEnableScanner = base.ParseScNodeBool("scEnableScanner", node);
            _scPHB_Scan_position = ParseScNodeDouble("scPHB_Scan_position", node);
        }
        /// <summary>
        /// Order matters: Sc2AO runs first so the outputs carry configured values from the start.
        /// The auto-reset table and the alarm group are filled next, before Monitor uses them.
        /// Last, the data snapshot and device commands are published. Returns true once all
        /// registrations are done.
        /// </summary>
        public bool Initialize()
        {
            Sc2AO();

            // Each entry means: clear this output once this input reads true. Example:
            // SetRecipeUploaded raises DO_recipe__uploaded; when DI_recipe__uploaded comes on, the
            // next Monitor call turns the output off. DO_TM_Init pairs with DI_Init_Completed. A
            // repeated key would overwrite its entry through the indexer instead of throwing.
            _dicAutoResetDoList[DO_recipe__uploaded] = DI_recipe__uploaded;
            _dicAutoResetDoList[DO_Confirm_material_has_been_cleared] = DI_Confirm_material_has_been_cleared;
            _dicAutoResetDoList[DO_LS_OUT_Positioning_target_floor] = DI_Fb_LS_OUT_Positioning_target_floor;
            _dicAutoResetDoList[DO_LS_IN__Positioning_target_floor] = DI_Fb_LS_IN__Positioning_target_floor;
            _dicAutoResetDoList[DO_change_LS_IN_number_of_plies] = DI_Fb_change_LS_IN_number_of_plies;
            _dicAutoResetDoList[DO_TM_Ask__auto_stop] = DI_Fb_TM_Ask__auto_stop;
            _dicAutoResetDoList[DO_TM_Ask__auto_start] = DI_Fb_TM_Ask__auto_start;
            _dicAutoResetDoList[DO_TM_Ask_manual_model] = DI_Fb_TM_Ask_manual_model;
            _dicAutoResetDoList[DO_TM_Ask_auto_model] = DI_Fb_TM_Ask_auto_model;
            _dicAutoResetDoList[DO_TM_Init] = DI_Init_Completed;

            // Alarm events from the group are attributed to this module and its display name.
            _triggers.Module = Module;
            _triggers.ModuleDisplay = Display;
            // These alarms use the group's plain two-argument Add.
            _triggers.Add(DI_Material_not_cleared_alarm, Resources.MaterialNotClearedAlarm);
            _triggers.Add(DI_Unconfirmed_Cleared_can_not__auto_run, Resources.UnconfirmedClearedCanNotAutoRun);
            _triggers.Add(DI_Communication_failure_with_yaskawa_alarm, Resources.CommunicationFailureWithYaskawaAlarm);
            _triggers.Add(DI_Auto_runing_can_not_Manual, Resources.AutoRuningCanNotManual);
            _triggers.Add(DI_EM_stop_can_not_manual_and_auto, Resources.EMStopCanNotManualAndAuto);
            _triggers.Add(DI_Alarming__can_not_auto_run, Resources.AlarmingCanNotAutoRun);
            _triggers.Add(DI_Manual_model_can_not_auto_run, Resources.ManualModelCanNotAutoRun);

            // Shared text appended to every sticking and push-out-fail message below; those
            // entries are added as DefaultWarning events with an extra false argument, unlike the
            // plain alarms around them.
            var stickError = Resources.IoTransferPlatform_Initialize_RNRNStickErrorPleaseRN1ManuallyFixTheIssueRN2ClickResetToContinueRun;
            _triggers.Add(DI_LS_OUT_entrance_sticking__alarm, Resources.LSOUTEntranceStickingAlarm + stickError, EventEnum.DefaultWarning, false);
            _triggers.Add(DI_TS_OUT_exit_sticking__alarm, Resources.TSOUTExitStickingAlarm + stickError, EventEnum.DefaultWarning, false);
            _triggers.Add(DI_TS_OUT_entrance_sticking__alarm, Resources.TSOUTEntranceStickingAlarm + stickError, EventEnum.DefaultWarning, false);
            _triggers.Add(DI_TS_IN_exit_sticking__alarm, Resources.TSINExitStickingAlarm + stickError, EventEnum.DefaultWarning, false);
            _triggers.Add(DI_TS_IN_entrance_sticking__alarm, Resources.TSINEntranceStickingAlarm + stickError, EventEnum.DefaultWarning, false);
            _triggers.Add(DI_PB_OUT_sticking__alarm, Resources.PBOUTStickingAlarm + stickError, EventEnum.DefaultWarning, false);
            _triggers.Add(DI_PB_IN_R4_sticking_alarm, Resources.PBINR4StickingAlarm + stickError, EventEnum.DefaultWarning, false);
            _triggers.Add(DI_PB_IN_R3_sticking_alarm, Resources.PBINR3StickingAlarm + stickError, EventEnum.DefaultWarning, false);
            _triggers.Add(DI_PB_IN_R2_sticking_alarm, Resources.PBINR2StickingAlarm + stickError, EventEnum.DefaultWarning, false);
            _triggers.Add(DI_PB_IN_R1_sticking_alarm, Resources.PBINR1StickingAlarm + stickError, EventEnum.DefaultWarning, false);
            _triggers.Add(DI_PB_CHB_R4_sticking_alarm, Resources.PBCHBR4StickingAlarm + stickError, EventEnum.DefaultWarning, false);
            _triggers.Add(DI_PB_CHB_R3_sticking_alarm, Resources.PBCHBR3StickingAlarm + stickError, EventEnum.DefaultWarning, false);
            _triggers.Add(DI_PB_CHB_R2_sticking_alarm, Resources.PBCHBR2StickingAlarm + stickError, EventEnum.DefaultWarning, false);
            _triggers.Add(DI_PB_CHB_R1_sticking_alarm, Resources.PBCHBR1StickingAlarm + stickError, EventEnum.DefaultWarning, false);
            _triggers.Add(DI_PB_CHB_push_out_fail_alarm, Resources.PB_CHBPushOutFailAlarm + stickError, EventEnum.DefaultWarning, false);
            // The remaining alarms, including the emergency-stop and TM alarm-mode inputs, use the
            // plain two-argument Add again.
            _triggers.Add(DI_OMRON_cpu_battery_alarm, Resources.OMRONCpuBatteryAlarm);
            _triggers.Add(DI_YASKAWA_cpu_battery_alarm, Resources.YASKAWACpuBatteryAlarm);
            _triggers.Add(DI_EMO, Resources.IoTransferPlatform_Initialize_EMOPushedAndNotReset);
            _triggers.Add(DI_TM_Alarm__Model, Resources.IoTransferPlatform_Initialize_TMAlarmed);
            _triggers.Add(DI_Replace_the__box_overtime_alarm, Resources.IoTransferPlatform_Initialize_ReplaceTheBoxOvertimeAlarm);
            _triggers.Add(DI_Replace_the_feeding_box_alarm, Resources.IoTransferPlatform_Initialize_ReplaceTheFeedingBoxAlarm);
            _triggers.Add(DI_recipe_not__uploaded_alarm, Resources.IoTransferPlatform_Initialize_RecipeNotUploadedAlarm);
            _triggers.Add(DI_BOX_not_placed_well_alarm, Resources.IoTransferPlatform_Initialize_BOXNotPlacedWellAlarm);

            //
            //DataCenter
            //
            DATA.Subscribe(string.Format("Device.{0}.{1}", Module, Name), () =>
            {
                // The factory builds a new snapshot object from the current accessor values each
                // time it is invoked, keyed as Device.{Module}.{Name}. The five station
                // State_value inputs are cast to int, which drops any fraction, e.g. 2.9 becomes
                // 2.
                return new AITTransferPlatformData()
                {
                    DeviceName = Name,
                    DeviceSchematicId = DeviceID,

                    DisplayName = Display,

                    DI_Material_not_cleared_alarm = DI_Material_not_cleared_alarm.Value,
                    DI_Unconfirmed_Cleared_can_not__auto_run = DI_Unconfirmed_Cleared_can_not__auto_run.Value,
                    DI_Communication_failure_with_yaskawa_alarm = DI_Communication_failure_with_yaskawa_alarm.Value,
                    DI_Auto_runing_can_not_Manual = DI_Auto_runing_can_not_Manual.Value,
                    DI_EM_stop_can_not_manual_and_auto = DI_EM_stop_can_not_manual_and_auto.Value,
                    DI_Alarming__can_not_auto_run = DI_Alarming__can_not_auto_run.Value,
                    DI_Manual_model_can_not_auto_run = DI_Manual_model_can_not_auto_run.Value,
                    DI_LS_OUT_entrance_sticking__alarm = DI_LS_OUT_entrance_sticking__alarm.Value,
                    DI_TS_OUT_exit_sticking__alarm = DI_TS_OUT_exit_sticking__alarm.Value,
                    DI_TS_OUT_entrance_sticking__alarm = DI_TS_OUT_entrance_sticking__alarm.Value,
                    DI_TS_IN_exit_sticking__alarm = DI_TS_IN_exit_sticking__alarm.Value,
                    DI_TS_IN_entrance_sticking__alarm = DI_TS_IN_entrance_sticking__alarm.Value,
                    DI_PB_CHB_R1_sticking_alarm = DI_PB_CHB_R1_sticking_alarm.Value,
                    DI_PB_CHB_R2_sticking_alarm = DI_PB_CHB_R2_sticking_alarm.Value,
                    DI_PB_CHB_R3_sticking_alarm = DI_PB_CHB_R3_sticking_alarm.Value,
                    DI_PB_CHB_R4_sticking_alarm = DI_PB_CHB_R4_sticking_alarm.Value,
                    DI_PB_OUT_sticking__alarm = DI_PB_OUT_sticking__alarm.Value,
                    DI_recipe__uploaded = DI_recipe__uploaded.Value,
                    DI_Confirm_material_has_been_cleared = DI_Confirm_material_has_been_cleared.Value,
                    DI_Fb_LS_OUT_Positioning_target_floor = DI_Fb_LS_OUT_Positioning_target_floor.Value,
                    DI_Fb_LS_IN__Positioning_target_floor = DI_Fb_LS_IN__Positioning_target_floor.Value,
                    DI_Fb_change_LS_IN_number_of_plies = DI_Fb_change_LS_IN_number_of_plies.Value,
                    DI_Fb_TM_Ask__auto_stop = DI_Fb_TM_Ask__auto_stop.Value,
                    DI_Fb_TM_Ask__auto_start = DI_Fb_TM_Ask__auto_start.Value,
                    DI_Fb_TM_Ask_manual_model = DI_Fb_TM_Ask_manual_model.Value,
                    DI_Fb_TM_Ask_auto_model = DI_Fb_TM_Ask_auto_model.Value,
                    DI_Discharge_finish = DI_Discharge_finish.Value,
                    DI_Feeding_complete = DI_Feeding_complete.Value,
                    DI_Point__Replace_the__Finished_product_box = DI_Point__Replace_the__Finished_product_box.Value,
                    DI_Point__Replace_the_feeding_box = DI_Point__Replace_the_feeding_box.Value,
                    DI_TM_Auto_Running = DI_TM_Auto_Running.Value,
                    DI_TM_Alarm__Model = DI_TM_Alarm__Model.Value,
                    DI_TM_Manual__Model_ = DI_TM_Manual__Model_.Value,
                    DI_TM_Auto_Model_ = DI_TM_Auto_Model_.Value,
                    DI_Init_Completed = DI_Init_Completed.Value,
                    DI_EMO = DI_EMO.Value,
                    DI_Safe_Interlock = DI_Safe_Interlock.Value,
                    DO_recipe__uploaded = DO_recipe__uploaded.Value,
                    DO_Confirm_material_has_been_cleared = DO_Confirm_material_has_been_cleared.Value,
                    DO_LS_OUT_Positioning_target_floor = DO_LS_OUT_Positioning_target_floor.Value,
                    DO_LS_IN__Positioning_target_floor = DO_LS_IN__Positioning_target_floor.Value,
                    DO_change_LS_IN_number_of_plies = DO_change_LS_IN_number_of_plies.Value,
                    DO_TM_Ask__auto_stop = DO_TM_Ask__auto_stop.Value,
                    DO_TM_Ask__auto_start = DO_TM_Ask__auto_start.Value,
                    DO_TM_Ask_manual_model = DO_TM_Ask_manual_model.Value,
                    DO_TM_Ask_auto_model = DO_TM_Ask_auto_model.Value,
                    DO_chamber_closed = DO_chamber_closed.Value,
                    DO_chamber_opened = DO_chamber_opened.Value,
                    DO_ask__feeding_ = DO_ask__feeding_.Value,
                    DO_TM_reset_PC_ = DO_TM_reset_PC_.Value,
                    DO_TM_Init = DO_TM_Init.Value,
                    AO_PB_CHB_Motor_Initial_place = AO_PB_CHB_Motor_Initial_place.Value,
                    AO_PB_CHB_Motor_push_in__place = AO_PB_CHB_Motor_push_in__place.Value,
                    AO_PB_CHB_Motor_push_out__place = AO_PB_CHB_Motor_push_out__place.Value,
                    AO_LS_IN_Motor_Initial_place = AO_LS_IN_Motor_Initial_place.Value,
                    AO_LS_IN_Motor_work_place = AO_LS_IN_Motor_work_place.Value,
                    AO_Product_margin = AO_Product_margin.Value,
                    AO_Product_width = AO_Product_width.Value,
                    AO_Product_length = AO_Product_length.Value,
                    AO_Product_floor_space = AO_Product_floor_space.Value,
                    AO_Product_number_of_plies = AO_Product_number_of_plies.Value,
                    AO_Exit_stick__time_ = AO_Exit_stick__time_.Value,
                    AO_Entrance_stick__time_ = AO_Entrance_stick__time_.Value,
                    AO_Material_arrival_time = AO_Material_arrival_time.Value,
                    AO_Box_arrival_time = AO_Box_arrival_time.Value,
                    AO_L_R_Cylinder_arrival_time = AO_L_R_Cylinder_arrival_time.Value,
                    AO_U_D_Cylinder_arrival_time = AO_U_D_Cylinder_arrival_time.Value,
                    AO_LS_OUT_target_number_of_plies = AO_LS_OUT_target_number_of_plies.Value,
                    AO_LS_IN_target_number_of_plies = AO_LS_IN_target_number_of_plies.Value,
                    AO_PB_IN_no_interference_position = AO_PB_IN_no_interference_position.Value,
                    AO_PB_CHB__no_interference_position = AO_PB_CHB__no_interference_position.Value,
                    AO_Scan_position = _aoScan_position.Value,
                    AI_LS_IN_Station_number_of_plies = AI_LS_IN_Station_number_of_plies.Value,
                    AI_LS_OUT_Station_number_of_plies = AI_LS_OUT_Station_number_of_plies.Value,
                    AI_LS_IN_Station_State_value = (int)AI_LS_IN_Station_State_value.Value,
                    AI_TS_IN_Station_State_value = (int)AI_TS_IN_Station_State_value.Value,
                    AI_PB_CHB_Station_State_value = (int)AI_PB_CHB_Station_State_value.Value,
                    AI_TS_out__Station_State_value = (int)AI_TS_out__Station_State_value.Value,
                    AI_LS_out__Station_State_value = (int)AI_LS_out__Station_State_value.Value
                };
            });
            //
            //DeviceCommand
            //
            DEVICE.Register(string.Format("{0}.{1}", Name, AITTransferPlatformOperation.ChamberClosed), SetChamberClosed);
            // Each command is registered as {Name}.{operation}; the handlers receive their
            // arguments as strings in param and return a reason text with their result.
            DEVICE.Register(string.Format("{0}.{1}", Name, AITTransferPlatformOperation.ChamberOpened), SetChamberOpened);
            DEVICE.Register(string.Format("{0}.{1}", Name, AITTransferPlatformOperation.AskAutoModel), SetAutoModel);
            DEVICE.Register(string.Format("{0}.{1}", Name, AITTransferPlatformOperation.AskManualModel), SetManualModel);
            DEVICE.Register(string.Format("{0}.{1}", Name, AITTransferPlatformOperation.AskAutoStart), SetAutoStart);
            DEVICE.Register(string.Format("{0}.{1}", Name, AITTransferPlatformOperation.AskAutoStop), SetAutoStop);
            DEVICE.Register(string.Format("{0}.{1}", Name, AITTransferPlatformOperation.AskFeeding), SetWaitLoadUnload);
            // WaitUnload writes no output; it only echoes param[0] in the reason and reports
            // success.
            DEVICE.Register(string.Format("{0}.{1}", Name, AITTransferPlatformOperation.WaitUnload), (out string reason, int time, object[] param) =>
             {
                 reason = string.Format("Set wait unload, " + param[0]);
                 return true;
             });
            DEVICE.Register(string.Format("{0}.{1}", Name, AITTransferPlatformOperation.ConfirmMaterialCleared), SetMaterialCleared);
            DEVICE.Register(string.Format("{0}.{1}", Name, AITTransferPlatformOperation.Init), SetInit);
            DEVICE.Register(string.Format("{0}.{1}", Name, AITTransferPlatformOperation.RecipeUploaded), SetRecipeUploaded);
            // ChangeLoadStationInSlot also raises a request output, while ChangeLoadStationOutSlot
            // only writes its analog value.
            DEVICE.Register(string.Format("{0}.{1}", Name, AITTransferPlatformOperation.ChangeLoadStationInSlot), SetLoadStationInSlot);
            DEVICE.Register(string.Format("{0}.{1}", Name, AITTransferPlatformOperation.ChangeLoadStationOutSlot), SetLoadStationOutSlot);
            return true;
        }
        /// <summary>
        /// Empty; termination writes no outputs.
        /// </summary>
        public void Terminate()
        {
        }
        /// <summary>
        /// Periodic cycle, in this order: configuration is copied to the outputs again,
        /// acknowledged requests are cleared, alarms are evaluated, the door edge is checked, the
        /// reset pulse is timed out and the scanning flag is refreshed.
        /// </summary>
        public void Monitor()
        {
            // Running Sc2AO every cycle lets configuration edits reach the outputs without a
            // restart; a manual write to one of those outputs lasts only until the next call.
            Sc2AO();
            //auto reset
            foreach (var kvp in _dicAutoResetDoList)
            {
                // Clears a request only while it is still on and its feedback reads true, so a
                // request whose feedback never arrives stays on.
                if (kvp.Key.Value && kvp.Value.Value)
                    kvp.Key.Value = false;
            }
            // Evaluates every registered alarm input and posts the matching messages through the
            // group.
            _triggers.Monitor();

            // Q is true for one call when the interlock drops from true to false, which is exactly
            // when IsSafeDoorOpen turns true.
            _trigSafeDoorOpen.CLK = DI_Safe_Interlock.Value;
            if (_trigSafeDoorOpen.Q)
            {
                EV.PostMessage(Module, EventEnum.DefaultOPError, Resources.IoTransferPlatform_Monitor_SafeDoorIsOpen);
            }

            // Ends the pulse started in Reset: the output goes off on the first call after the
            // timer reports more than 3000.
            if ( DO_TM_reset_PC_.Value && _timerReset.GetElapseTime()>3000)// DO_TM_reset_PC__ only pulse signal
                DO_TM_reset_PC_.Value = false;

            #region Scanner
            // Read fresh from the system configuration on every cycle.
            bool bEnable = SC.GetValue<bool>("System_EnableScanner");
            if (bEnable)
            {
                // Counts the non-null rails that report a stop signal; a null rail counts as no
                // signal. Example: rails 1 and 3 stopped gives 2 and sets the flag; no stopped
                // rail gives 0 and clears it.
                if ((_Rails?.Where(x => x?.StopSignal ?? false).Count() ?? 0) > 0)
                {
                    IsScanningTriggered = true;
                }
                else
                {
                    IsScanningTriggered = false;
                }
            }
            #endregion
        }
        /// <summary>
        /// Drops the opposite request first, so this pair never has both mode requests on at once;
        /// Monitor later clears the request set here once its feedback input comes on.
        /// </summary>
        internal void SetAuto()
        {
            DO_TM_Ask_manual_model.Value = false;
            DO_TM_Ask_auto_model.Value = true;
        }
        internal void SetManual()
        {
            DO_TM_Ask_auto_model.Value = false;
            DO_TM_Ask_manual_model.Value = true;
        }
        /// <summary>
        /// Uses the same drop-then-set order for the start and stop requests.
        /// </summary>
        internal void Run()
        {
            DO_TM_Ask__auto_stop.Value = false;
            DO_TM_Ask__auto_start.Value = true;
        }
        internal void Stop()
        {
            DO_TM_Ask__auto_start.Value = false;
            DO_TM_Ask__auto_stop.Value = true;
        }
        /// <summary>
        /// DO_ask__feeding_ has no feedback pairing, so it holds the given value until it is
        /// written again.
        /// </summary>
        internal void AskFeed(bool feed)
        {
            DO_ask__feeding_.Value = feed;
        }
        /// <summary>
        /// A discharge request is expressed by driving the auto-start request output, which Monitor
        /// clears once DI_Fb_TM_Ask__auto_start reports.
        /// </summary>
        internal void AskDischarge(bool discharge)
        {
            DO_TM_Ask__auto_start.Value = discharge;
        }

        /// <summary>
        /// Refuses to switch the init request on while the auto-running input is set, and then
        /// leaves the output unchanged; switching it off is always accepted. The reason text tells
        /// which case happened and, when the output was written, ends in ON or OFF.
        /// </summary>
        internal void InitDevice(bool init, out string reason)
        {
            if (init && DI_TM_Auto_Running.Value)
            {
                reason = Resources.IoTransferPlatform_InitDevice_TMRunningCanNotInitialize;
            }
            else
            {
                // An init request written here is cleared by Monitor once DI_Init_Completed comes
                // on.
                DO_TM_Init.Value = init;
                reason = string.Format(Resources.IoTransferPlatform_InitDevice_SetTMInitialize + (init ? "ON" : "OFF"));
            }
        }

        /// <summary>
        /// Copies configuration into the outputs. Each double is narrowed to float, so a value
        /// beyond float precision is rounded, e.g. 0.1 becomes about 0.100000001.
        /// AO_LS_IN_Motor_work_place is not written here; only UpdateRecipe sets it.
        /// </summary>
        private void Sc2AO()
        {
            AO_U_D_Cylinder_arrival_time.Value = (float)_scUpDownCylinderMoveTimeout.Value;
            AO_L_R_Cylinder_arrival_time.Value = (float)_scLeftRightCylinderMoveTimeout.Value;
            AO_Box_arrival_time.Value = (float)_scBoxArriveTimeout.Value;
            AO_Material_arrival_time.Value = (float)_scMaterialArriveTimeout.Value;
            AO_Entrance_stick__time_.Value = (float)_scEntranceStickTimeout.Value;
            AO_Exit_stick__time_.Value = (float)_scExitStickTimeout.Value;
            AO_PB_IN_no_interference_position.Value = (float)_scPushBarInSafePosition.Value;
            AO_PB_CHB__no_interference_position.Value = (float)_scPushBarChamberSafePosition.Value;
            AO_LS_IN_Motor_Initial_place.Value = (float)_scPushBarInInitialPlace.Value;
            AO_PB_CHB_Motor_Initial_place.Value = (float)_scPushBarChamberInitialPlace.Value;
            AO_PB_CHB_Motor_push_in__place.Value = (float)_scPushBarChamberPushInPlace.Value;
            AO_PB_CHB_Motor_push_out__place.Value = (float)_scPushBarChamberPushOutPlace.Value;
            AO_TM_Origin_times.Value = _scOriginTime.Value;
            AO_Replace_the_feeding_box_place.Value = (float)_scReplaceTheFeedingBoxPlace.Value;
            // Because the safety check flag drives a digital output, turning it off in
            // configuration turns this output off on the next call.
            DO_Safe_door__singal_work.Value = _scCheckSafeInterlock.Value;
            _aoReplaceBoxTime.Value = (float)_scReplaceBoxTime.Value;
            
        }

        /// <summary>
        /// Resets the alarm group and starts a timed pulse on DO_TM_reset_PC_ that Monitor ends. It
        /// also clears the scan result outputs and the state held by every non-null rail.
        /// </summary>
        public void Reset()
        {
            _triggers.Reset();
            // The timer is restarted before the output goes on, so Monitor's elapsed check
            // measures from this call.
            _timerReset.Start(0);
            DO_TM_reset_PC_.Value = true;

            #region Scanner

            // Both scan result outputs are cleared here and again in ResetPLCScanSignal, which
            // also posts a reset message.
            _doScanFailed.Value = false;
            // Sets the safe-door trigger's RST flag.
            _trigSafeDoorOpen.RST = true;
            _doScanSucceeded.Value = false;
            _trigIsScanning.RST = true;

            ResetPLCScanSignal();
            ClearRailScanner();

            #endregion
        }

        /// <summary>
        /// update recipe when feeding out
        /// </summary>
        /// <param name="content"></param>
        /// <param name="id"></param>
        private void UpdateRecipe(string content, string id)
        {
            // Parses the whole recipe XML passed in as text, then picks the entry whose id
            // matches; the outputs below take that entry's fields narrowed to float.
            var xmlHelper = new MagazineXmlHelper();

            xmlHelper.Init(content);

            MagazineNodeItem item = xmlHelper.GetRecipe(id);

            AO_Product_margin.Value = (float)item.AO_Product_margin;
            AO_Product_width.Value = (float)item.AO_Product_width;
            AO_Product_length.Value = (float)item.AO_Product_length;
            AO_Product_floor_space.Value = (float)item.AO_Product_floor_space;
            AO_Product_number_of_plies.Value = (float)item.AO_Product_number_of_plies;

            _aoScan_position.Value = (float)item.AO_PB_CHB__scan_position;

            // The uploaded flag is one of the auto-reset requests, so Monitor clears it once
            // DI_recipe__uploaded comes on.
            DO_recipe__uploaded.Value = true;
            // Only this id-based path writes the load-station work position; UpdateRecipeByName
            // leaves it as it was.
            AO_LS_IN_Motor_work_place.Value = (float)item.AO_LS_IN_Motor_work_place;
        }

        /// <summary>
        /// Works like UpdateRecipe except that the entry is looked up by recipe name and
        /// AO_LS_IN_Motor_work_place is not written.
        /// </summary>
        public void UpdateRecipeByName(string content, string name)
        {
            var xmlHelper = new MagazineXmlHelper();

            xmlHelper.Init(content);

            MagazineNodeItem item = xmlHelper.GetRecipeByName(name);

            AO_Product_margin.Value = (float)item.AO_Product_margin;
            AO_Product_width.Value = (float)item.AO_Product_width;
            AO_Product_length.Value = (float)item.AO_Product_length;
            AO_Product_floor_space.Value = (float)item.AO_Product_floor_space;
            AO_Product_number_of_plies.Value = (float)item.AO_Product_number_of_plies;

            _aoScan_position.Value = (float)item.AO_PB_CHB__scan_position;

            DO_recipe__uploaded.Value = true;
        }

        #region Scanner

        /// <summary>
        /// Event name under which GetScanResult sends the read tags to the host.
        /// </summary>
        private static string EventCarrierReadID = "CarrierReadID";

        /// <summary>
        /// railNum is a zero-based slot index from 0 to 3; a null slot is ignored, and an index
        /// outside that range throws IndexOutOfRangeException.
        /// </summary>
        private void SetProductCode(int railNum, float priorityCode)
        {
            if (_Rails[railNum] != null)
                _Rails[railNum].SetProductCode(priorityCode);
        }

        /// <summary>
        /// Calls Clear on every non-null rail; Reset relies on this to drop the scan state.
        /// </summary>
        internal void ClearRailScanner()
        {

            foreach (var rail in _Rails)
            {
                if (rail != null)
                    rail.Clear();
            }

        }
        /// <summary>
        /// Reads tags from every stopped rail and reports them. Returns -1 when the array has no
        /// slots, -2 when no non-null rail is stopped, -3 at the first stopped rail whose tag can't
        /// be read, and 1 after the host notification. Any() counts slots, not contents, so with
        /// every slot null it is the -2 check that returns.
        /// </summary>
        internal int GetScanResult()
        {
            //1. get rail material number error1
            if (!_Rails.Any())
                return -1;

            //2. get stop signal -error2
            if (!_Rails.Where(r => r != null).Any(r => r.StopSignal))
                return -2;

            //3. get barcode of each rails -error 3
            string railJobId = "";
            // Rails are visited in slot order, so the job id lists them from rail1 to rail4; rails
            // that are not stopped add nothing.
            foreach (var r in _Rails)
            {
                if (r == null)
                    continue;

                if (r.StopSignal)
                {
                    // ReadTag decides success, and the tag it leaves in MaterialTag is the one
                    // that goes into the job id.
                    if (r.ReadTag())
                    {
                        EV.PostMessage(Module, EventEnum.DefaultShow, string.Format("轨道 {0} 有料, 条码 {1}", r.Number, r.MaterialTag));
                    }
                    else
                    {
                        EV.PostMessage(Module, EventEnum.DefaultShow, string.Format("轨道 {0} 有料但是无法读取条码", r.Number));
                        // Returning here skips both the RailJobID update and the host
                        // notification, even if earlier rails were read.
                        return -3;
                    }

                    // Each stopped rail adds Name:Tag;. Example: stopped rails named N1 and N3
                    // with tags T1 and T3 give N1:T1;N3:T3;.
                    railJobId += $"{r.Name}:{r.MaterialTag};";
                }
            }


            RailJobID = railJobId;
            //4. notify host barcode

            var p1 = new SerializableDictionary<string, string>();
            // The host message carries this platform's name, or an empty string when Name is null,
            // as PortID, and the joined job id as LotId.
            p1.Add("PortID", Name ?? "");
            p1.Add("LotId", railJobId);

            // Sent only on the success path, after RailJobID has been updated.
            EV.Notify(EventCarrierReadID,p1);

            return 1;


        }
        /// <summary>
        /// Posts the priority level of each stopped rail, then reports the scan result on two
        /// outputs. Each branch clears the opposite output before setting its own, so this method
        /// never leaves both on. On failure it also stops scan triggering on every non-null rail.
        /// </summary>
        internal void NotifyPLC(bool bScanRes)
        {
            foreach (var m in _Rails)
            {
                if (m == null)
                    continue;
                if (m.StopSignal)
                {
                    EV.PostMessage(Module, EventEnum.DefaultShow, $"设置轨道 {m.Number} 优先级为 {m.Level} ");
                }
            }


            if (bScanRes)
            {

                _doScanFailed.Value = false;
                _doScanSucceeded.Value = true;

                EV.PostMessage(Module, EventEnum.DefaultShow, $"PLC扫码 成功");
            }
            else
            {
                _doScanSucceeded.Value = false;
                _doScanFailed.Value = true;

                foreach (var rail in _Rails)
                {
                    if (rail != null)
                    {
                        // Triggering is stopped on all non-null rails, whether or not they are
                        // stopped.
                        rail.StopTrigScan();
                        EV.PostMessage(Module, EventEnum.DefaultShow, rail.Name + " 关闭扫码器");
                    }

                }


                EV.PostMessage(Module, EventEnum.DefaultShow, $"PLC扫码 失败");
            }

        }

        /// <summary>
        /// Clears both scan result outputs and posts a reset message; Reset calls it.
        /// </summary>
        internal void ResetPLCScanSignal()
        {
            _doScanSucceeded.Value = false;
            _doScanFailed.Value = false;
            EV.PostMessage(Module, EventEnum.DefaultShow, $"PLC扫码 信号复位");
        }

        /// <summary>
        /// Asks the host about each non-null rail that holds a tag, without checking its stop
        /// signal; the replies come back through SetHostInfo.
        /// </summary>
        internal void RequestRecipeFromHost()
        {


            if (!_Rails.Any())
                return;

            foreach (var r in _Rails)
            {
                if (r == null)
                    continue;

                if (string.IsNullOrEmpty(r.MaterialTag))
                    continue;

                r.RequestHost();
            }


        }
        /// <summary>
        /// num is a zero-based slot index; null slots are ignored, and an index beyond 3 throws
        /// IndexOutOfRangeException.
        /// </summary>
        internal void SetHostInfo(int num, HostRespStatus respRes, string recipeName, int level, bool needProcess)
        {
            if (_Rails[num] != null)
                _Rails[num].SetHostInfo(respRes, recipeName, level, needProcess);
        }
        /// <summary>
        /// Returns false while any stopped, tagged rail still has an Unknown host status, and true
        /// otherwise. A Failed status posts an error but does not hold the sequence back. Example:
        /// rail 1 Successful and rail 2 Failed returns true with one error message; rail 2 Unknown
        /// returns false at once.
        /// </summary>
        internal bool IsHostRequestDone()
        {
            if (!_Rails.Any())
                return false;

            //当host失联的时候做个选项可以继续进行
            foreach (var r in _Rails)
            {
                if (r == null)
                    continue;

                // When barcode use, sending before entry and the continue flag are all set, every
                // non-null rail is marked Successful before it is checked, including rails without
                // a stop signal, so the call then returns true.
                if (ChamberPlatformEntity.Instance.BarcodeConfig_EnableBarcode
                    && ChamberPlatformEntity.Instance.System_IsSendEAPBeforeEnter
                    && ChamberPlatformEntity.Instance._needContinue) // the 'continue' is actived when user confirm continue to run
                {
                    r.HostStatus = HostRespStatus.Successful;
                }

                // Rails with no stop signal or no tag are not waited on.
                if (!r.StopSignal || string.IsNullOrEmpty(r.MaterialTag))
                    continue;
                

                switch (r.HostStatus)
                {
                    // Returns at the first rail still waiting, and posts its message again on each
                    // call while it waits.
                    case HostRespStatus.Unknown:
                        EV.PostMessage(Module, EventEnum.DefaultShow, $"轨道 {r.Number} 扫描到条码 {r.MaterialTag} 未接收到host 信息");
                        return false;
                    case HostRespStatus.Failed:
                        // Failed moves on to the next rail instead of returning.
                        EV.PostMessage(Module, EventEnum.DefaultOPError, $"轨道 {r.Number} 与host通信错误");
                        break; // don't error, I hope every device enter into error and then operator could easy to pinpoint where the issue is
                    case HostRespStatus.Successful:
                        EV.PostMessage(Module, EventEnum.DefaultShow, $"轨道 {r.Number} 与host通信成功");
                        break;
                    default:
                        break;
                }
            }

            // Also reached when no rail is stopped, since every rail is then skipped.
            return true;
        }
        #endregion

        #region DeviceCommand

        /// <summary>
        /// Device command handlers share one shape. param[0] must be a string: Convert.ToBoolean
        /// accepts True or False in any case and turns null into false. Any other text throws
        /// FormatException, and a non-string argument throws InvalidCastException. Each handler
        /// returns true whenever it completes.
        /// </summary>
        private bool? SetChamberClosed(out string reason, int time, object[] param)
        {
            DO_chamber_closed.Value = Convert.ToBoolean((string)param[0]);
            reason = string.Format("Set Chamber Closed, " + param[0]);
            return true;
        }

        private bool? SetChamberOpened(out string reason, int time, object[] param)
        {
            DO_chamber_opened.Value = Convert.ToBoolean((string)param[0]);
            reason = string.Format("Set Chamber Opened, " + param[0]);
            return true;
        }

        /// <summary>
        /// Writes only the auto-mode request and leaves the manual request as it is, unlike
        /// SetAuto; Monitor clears it once DI_Fb_TM_Ask_auto_model comes on.
        /// </summary>
        private bool? SetAutoModel(out string reason, int time, object[] param)
        {
            DO_TM_Ask_auto_model.Value = Convert.ToBoolean((string)param[0]);
            reason = string.Format("Set Auto Mode, " + param[0]);
            return true;
        }

        private bool? SetManualModel(out string reason, int time, object[] param)
        {
            DO_TM_Ask_manual_model.Value = Convert.ToBoolean((string)param[0]);
            reason = string.Format("Set Manual Mode, " + param[0]);
            return true;
        }

        /// <summary>
        /// The auto-start and auto-stop requests are set independently here, without the
        /// drop-then-set order used by Run and Stop.
        /// </summary>
        private bool? SetAutoStart(out string reason, int time, object[] param)
        {
            DO_TM_Ask__auto_start.Value = Convert.ToBoolean((string)param[0]);
            reason = string.Format("Set Auto Mode, " + param[0]);
            return true;
        }

        private bool? SetAutoStop(out string reason, int time, object[] param)
        {
            DO_TM_Ask__auto_stop.Value = Convert.ToBoolean((string)param[0]);
            reason = string.Format("Set Auto Mode, " + param[0]);
            return true;
        }

        /// <summary>
        /// Turning the wait request on needs the chamber lid to be Open; otherwise nothing is
        /// written and false is returned. Turning it off is never blocked.
        /// </summary>
        private bool? SetWaitLoadUnload(out string reason, int time, object[] param)
        {
            bool wait = Convert.ToBoolean((string)param[0]);
            if (wait && DeviceModel.ChamberLid.LidStatus != LidState.Open)
            {
                reason = string.Format("Chamber lid is not open, can not set wait load/unload signal");
                return false;
            }

            DO_ask__feeding_.Value = wait;
            reason = string.Format("Set wait load/unload, " + param[0]);
            return true;
        }

        /// <summary>
        /// Auto-reset by Monitor once DI_Confirm_material_has_been_cleared comes on.
        /// </summary>
        private bool? SetMaterialCleared(out string reason, int time, object[] param)
        {
            DO_Confirm_material_has_been_cleared.Value = Convert.ToBoolean((string)param[0]);
            reason = string.Format(Resources.SetMaterialCleared + param[0]);
            return true;
        }

        /// <summary>
        /// Returns true even when InitDevice refuses because the TM is running; that outcome shows
        /// only in reason.
        /// </summary>
        private bool? SetInit(out string reason, int time, object[] param)
        {
            InitDevice(Convert.ToBoolean((string)param[0]), out reason);
            return true;
        }

        /// <summary>
        /// param[0] is the recipe XML text and param[1] the id of the entry to apply.
        /// </summary>
        private bool? SetRecipeUploaded(out string reason, int time, object[] param)
        {
            UpdateRecipe((string)param[0], (string)param[1]);
            reason = string.Format(Resources.SetTMRecipeUploaded);
            return true;
        }

        private bool? SetLoadStationInSlot(out string reason, int time, object[] param)
        {
            AO_LS_IN_target_number_of_plies.Value = (float)Convert.ToDouble((string)param[0]);
            DO_change_LS_IN_number_of_plies.Value = true;
            reason = string.Format(Resources.LoadStationInSlotChanged);
            return true;
        }

        /// <summary>
        /// Only writes the outlet target; no request output is raised.
        /// </summary>
        private bool? SetLoadStationOutSlot(out string reason, int time, object[] param)
        {
            AO_LS_OUT_target_number_of_plies.Value = (float)Convert.ToDouble((string)param[0]);
            reason = string.Format(Resources.LoadStationOutSlotChanged);
            return true;
        }

        #endregion

    }
}
