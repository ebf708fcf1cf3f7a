/*
 * Connects the equipment runtime to a SECS/GEM host through one GEMController. Initialize attaches
 * the controller's callbacks, loads the model file and starts a periodic monitor job. Host remote
 * commands (S2F41, S2F49) and primary messages (S7 process-program and S10 terminal messages) are
 * answered in place. Recipe storage goes to RecipeFileManager and equipment actions go to the
 * IHostCallback. Events and alarms from the equipment are only queued by the Notify methods; the
 * monitor job later copies status variable values, then drains the queue, setting each item's data
 * variables before its collection event or alarm so the report carries them. Initialize must run
 * before any handler or the monitor touches _equipment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using FabConnect.SecsGemInterface;
using FabConnect.SecsGemInterface.Common;
using FabConnect.SecsGemInterface.Common.ToolModel;
using FabConnect.SecsGemInterface.GemModel;
using Torrozo.Common.Util;
using Torrozo.Core.RT.Core;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.Log;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.Util;
using Torrozo.Hestia.RT.Properties;
using Torrozo.Hestia.RT.Module;
using System.Xml;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;

namespace Torrozo.RT.FactoryAutomation
{
    /// <summary>
    /// Implements IFaHost. All GEM state is held by _gem; the properties below only read it and
    /// format it as text or numbers.
    /// </summary>
    public class FaHost : IFaHost
    {
        /// <summary>
        /// The single controller that holds the host link and the loaded equipment model. Every
        /// property, handler and send in this class goes through it.
        /// </summary>
        private readonly GEMController _gem = new GEMController();
        /// <summary>
        /// Set only in Initialize and null before that. The S2F49 handler and SynchronizeSVIDValue
        /// call it without a null check.
        /// </summary>
        public IHostCallback _equipment;
        /// <summary>
        /// Created in Initialize to call MonitorFaTask repeatedly.
        /// </summary>
        private Torrozo.Core.Util.PeriodicJob _faMonitorThread;
        private HashSet<string> _systemBuildInEc = new HashSet<string>();
        /// <summary>
        /// Status variable logical names that SynchronizeSVIDValue skips. The equipment is never
        /// asked for these, and their model values are left as the controller has them.
        /// </summary>
        private HashSet<string> _systemBuildInVariables = new HashSet<string>();
        /// <summary>
        /// Written by the Notify methods from any caller thread and drained only by MonitorFaTask.
        /// It is created with capacity argument 300.
        /// </summary>
        private FixSizeQueue<FaEventItem> _lstEvent = new FixSizeQueue<FaEventItem>(300);

        /// <summary>
        /// Started in Initialize and stopped in Terminate.
        /// </summary>
        private FALogFileCleaner _logCleaner = new FALogFileCleaner();
        /// <summary>
        /// Last control state acted on by _gem_ControlStateChanged. It starts at the enum's default
        /// value.
        /// </summary>
        private ControlState _state = default(ControlState);
        /// <summary>
        /// Registered in Initialize and raised by DownLoadRecipe with the saved RecipeId.
        /// </summary>
        private const string EventRecipeSaveComplete = "RecipeSaveComplete";
        /// <summary>
        /// Registered in Initialize with format "{0}", so each host terminal line is shown
        /// unchanged as an alarm-level UI notification.
        /// </summary>
        private const string EventTerminalMessage = "TerminalMessage";
        public string FaCommunicationState
        {
            get
            {
                // The enum member name of the controller's communication state, such as
                // "ESTABLISHED".
                return _gem.CommunicationState.ToString();
            }
        }

        public string FaControlState
        {
            get
            {
                return _gem.ControlState.ToString();
            }
        }

        public string FaControlSubState
        {
            get
            {
                // Reports the controller's local/remote switch rather than the main control state.
                return _gem.ControlRemoteSwitch.ToString();
            }
        }

        public bool IsConnected
        {
            get
            {
                // Only the ESTABLISHED state counts as connected. A socket that is open but not
                // yet past communication establishment reads as false.
                return _gem.CommunicationState == CommunicationState.ESTABLISHED;
            }
        }

        public int SpoolingState
        {
            get
            {
                // The enum value cast to its integer, for callers that want a number instead of a
                // name.
                return (int)_gem.SpoolingState;
            }
        }

        public string SpoolingActual
        {
            get
            {
                // The spool counters and times are read from the model as the strings it stores,
                // with no parsing.
                return _gem.GetAttribute(FabConnect.SecsGemInterface.GemModel.GEMVariables.SpoolCountActual);
            }
        }

        public string SpoolingTotal
        {
            get
            {
                return _gem.GetAttribute(FabConnect.SecsGemInterface.GemModel.GEMVariables.SpoolCountTotal);
            }
        }

        public string SpoolingFullTime
        {
            get
            {
                return _gem.GetAttribute(FabConnect.SecsGemInterface.GemModel.GEMVariables.SpoolFullTime);
            }
        }

        public string SpoolingStartTime
        {
            get
            {
                return _gem.GetAttribute(FabConnect.SecsGemInterface.GemModel.GEMVariables.SpoolStartTime);
            }
        }

        public bool IsSpoolingEnable
        {
            get
            {
                // SpoolEnabled is read as an equipment constant. Convert.ToBoolean returns false
                // for a null string and throws FormatException for any text other than "True" or
                // "False", ignoring case and surrounding spaces.
                return Convert.ToBoolean(_gem.GetAttribute(FabConnect.SecsGemInterface.GemModel.GEMVariables.SpoolEnabled, AttributeType.EC));
            }
        }

        /// <summary>
        /// Call once, before anything else: it stores the callback, wires the controller events,
        /// loads the model, fills the built-in name sets, starts the log cleaner and monitor job,
        /// and registers the two UI events.
        /// </summary>
        public void Initialize(IHostCallback equipment, string modelFile)
        {
            _equipment = equipment;

            _gem.CommunicationStateChanged += OnCommunicationStateChanged;

            // Both remote command handlers return true after sending their own reply.
            _gem.RemoteCommandS2F41In += _gem_RemoteCommandS2F41In;
            _gem.RemoteCommandS2F49In += _gem_RemoteCommandS2F49In;
            // Every primary message also reaches _gem_PrimaryMessageIn. That handler only answers
            // the S7 and S10 functions it lists.
            _gem.PrimaryMessageIn += _gem_PrimaryMessageIn;

            _gem.ControlStateChanged += _gem_ControlStateChanged;

            _gem.ShowTrialMessageBox = false;

            // With automatic replies off, the S7 handlers below build and send their own
            // process-program replies.
            _gem.AutoPPDataReply = false;

            // Logs from the controller go to the runtime log directory.
            _gem.Initialize(modelFile, PathManager.GetLogDir());
            // The local IP from system config System_FaLocalIPAddress is written into the loaded
            // model's HSMS settings after Initialize. ReInitialize follows so the controller is
            // re-initialized after that change.
            _gem.EquipmentModel.GemConnection.HSMS.localIPAddress = SC.GetSCString("System_FaLocalIPAddress").Value;
            _gem.ReInitialize();

            // Replaces the set made by the field initializer. The names added below are the only
            // equipment constants it holds.
            _systemBuildInEc = new HashSet<string>();
            _systemBuildInEc.Add("EstablishCommunicationsTimeout");
            _systemBuildInEc.Add("MaxSpoolTransmit");
            _systemBuildInEc.Add("OverWriteSpool");
            _systemBuildInEc.Add("MaxSpoolCapacity");
            _systemBuildInEc.Add("SpoolEnabled");
            _systemBuildInEc.Add("TimeFormat");


            // Names added to the existing set. If Initialize runs again, the HashSet ignores
            // duplicates.
            _systemBuildInVariables.Add("AlarmsEnabled");
            _systemBuildInVariables.Add("AlarmsSet");
            _systemBuildInVariables.Add("Clock");
            _systemBuildInVariables.Add("ControlState");
            _systemBuildInVariables.Add("EventsEnabled");
            _systemBuildInVariables.Add("PPExecName");
            _systemBuildInVariables.Add("PreviousProcessState");
            _systemBuildInVariables.Add("ProcessState");
            _systemBuildInVariables.Add("SpoolCountActual");
            _systemBuildInVariables.Add("SpoolCountTotal");
            _systemBuildInVariables.Add("SpoolFullTime");
            _systemBuildInVariables.Add("SpoolStartTime");
            _systemBuildInVariables.Add("SpoolState");
            _systemBuildInVariables.Add("SpoolSubstate");

            _logCleaner.Run();

            // MonitorFaTask always returns true, and the job calls it with interval argument 200.
            // The two boolean flags are passed as shown.
            _faMonitorThread = new PeriodicJob(200, MonitorFaTask, "Monitor FA Thread", true, true);

            // The Host/TerminalMessage event is what OnReceivedSingleTerminalMessage and
            // OnReceivedMultipleTerminalMessage raise.
            EV.Subscribe(new EventItem("Host", EventTerminalMessage, "{0}", EventLevel.Alarm, EventType.EventUI_Notify));
            EV.Subscribe(new EventItem("Event", EventRecipeSaveComplete, "Event Recipe Save Complete"));
        }

        /// <summary>
        /// Reacts only when the control state actually differs from the last one seen, so repeated
        /// notifications of the same state post nothing. Entering ONLINE_REMOTE posts SetAutoMode to
        /// the PM entity.
        /// </summary>
        private void _gem_ControlStateChanged(object sender, SECsEventArgs e)
        {
            if (_state != _gem.ControlState)
            {
                _state = _gem.ControlState;
                if (_state == ControlState.ONLINE_REMOTE)
                {
                    EV.PostInfoLog("FA", Resources.HostControlModeChangeTo_stateNotifySystemChangeToAutoMode, (int)UiLogLevel.Lv2);
                    Singleton<PMEntity>.Instance.PostMsg(PMEntity.MSG.SetAutoMode);
                }
            }
        }

        /// <summary>
        /// Dispatches on the exact, case-sensitive method name; any other name does nothing. The
        /// spooling cases return at once and do their work on a pool thread, while the others call
        /// the controller on the caller's thread.
        /// </summary>
        public void Invoke(string method, object[] args)
        {
            switch (method)
            {
                case "FAEnable":
                    _gem.SetEnable();
                    break;
                case "FAOnline":
                    _gem.SetOnline();
                    break;
                case "FARemote":
                    _gem.SetRemote();
                    break;
                case "FADisable":
                    _gem.SetDisable();
                    break;
                case "FAOffline":
                    _gem.SetOffline();
                    break;
                case "FALocal":
                    _gem.SetLocal();
                    break;
                case "FAEnableSpooling":
                    SetEnableSpooling();
                    break;
                case "FADisableSpooling":
                    SetDisableSpooling();
                    break;
            }
        }

        /// <summary>
        /// Answers every S2F41 with S2F42 holding a list with HCACK 0. The command and its
        /// parameters are not read.
        /// </summary>
        private bool _gem_RemoteCommandS2F41In(SECsTransaction trans)
        {
            try
            {
                bool executedResult = true;
                SECsMessage message = _gem.Services.CustomMessage.CreateMessage(2, 42, false);
                message.DataItem.AddList();
                if (executedResult)
                    message.DataItem[0].Add("HCACK", 0, SECsFormat.BINARY);
                _gem.SendReply(message, trans.Id);
            }
            catch (Exception ex)
            {
                LOG.Write(string.Format("Handle_S2F41 Exception: {0}", ex.Message));
                // If building or sending the normal reply throws, the message is logged and the
                // host gets HCACK 3 with the exception text as CPVALUE.
                SECsMessage message = _gem.Services.CustomMessage.CreateMessage(2, 42, false);
                message.DataItem.AddList();
                message.DataItem[0].Add("HCACK", 3, SECsFormat.BINARY);
                message.DataItem[0].AddList();            //LIST item
                message.DataItem[0][1].AddList();        //LIST item,for parameter list
                message.DataItem[0][1].Add("CPVALUE", ex.Message, SECsFormat.ASCII);
                _gem.SendReply(message, trans.Id);
            }
            return true;
        }

        /// <summary>
        /// Handles S2F49 enhanced remote commands. The command name is taken from item 2 of the top
        /// list and compared in upper case, so "start" and "START" both match. GOREMOTE and unknown
        /// commands keep executedResult true and are acknowledged with HCACK 0.
        /// </summary>
        private bool _gem_RemoteCommandS2F49In(SECsTransaction trans)
        {
            try
            {
                bool executedResult = true;
                string reason = string.Empty;
                SECsMessage message = _gem.Services.CustomMessage.CreateMessage(2, 50, false);
                var command = trans.Primary.DataItem[0][2].ToString();
                switch (command.ToUpper())
                {
                    case "GOREMOTE":
                        break;
                    case "PP-SELECT":
                        // PP-SELECT requires a parameter list at item 3 whose first pair is named
                        // exactly "RecipeId" and whose second is named "LotId". Any other order or
                        // spelling throws and is answered by the catch block with HCACK 3.
                        if (trans.Primary.DataItem[0][3][0][0].ToString() != "RecipeId" || trans.Primary.DataItem[0][3][1][0].ToString() != "LotId")
                            throw new Exception("PP-SELECT Command Format Not Correct");
                        else
                        {
                            string sequenceName = trans.Primary.DataItem[0][3][0][1].ToString();
                            // The RecipeId value is used both as the recipe id and as the sequence
                            // name, so RunRecipe receives the same string twice.
                            string recipeId = sequenceName;
                            string lotId = trans.Primary.DataItem[0][3][1][1].ToString();
                            // The callback returns whether it accepted the command and gives a
                            // reason text for the reply when it did not.
                            executedResult = _equipment.RunRecipe(recipeId, lotId, sequenceName, out reason);
                        }
                        break;
                    case "START":
                        executedResult = _equipment.Start(out reason);
                        break;
                    case "ENTERSTART":
                        executedResult = _equipment.EnterStart(out reason);
                        break;
                    case "ENTEREND":
                        executedResult = _equipment.EnterEnd(out reason);
                        break;
                    case "STOP":
                        // The host's STOP command maps to the equipment's Abort.
                        executedResult = _equipment.Abort(out reason);
                        break;
                }


                message.DataItem.AddList();
                // On success the reply list holds only HCACK 0. On failure it holds HCACK 3
                // followed directly by the callback's reason as CPVALUE.
                if (executedResult)
                    message.DataItem[0].Add("HCACK", 0, SECsFormat.BINARY);
                else
                {
                    message.DataItem[0].Add("HCACK", 3, SECsFormat.BINARY);
                    message.DataItem[0].Add("CPVALUE", reason, SECsFormat.ASCII);
                }
                _gem.SendReply(message, trans.Id);
            }
            catch (Exception ex)
            {
                // Reached by any exception, including index errors from a primary message with
                // fewer items than the command needs. The exception text becomes the CPVALUE under
                // HCACK 3.
                SECsMessage message = _gem.Services.CustomMessage.CreateMessage(2, 50, false);
                message.DataItem.AddList();
                message.DataItem[0].Add("HCACK", 3, SECsFormat.BINARY);
                message.DataItem[0].AddList();            //LIST item
                message.DataItem[0][1].AddList();        //LIST item,for parameter list
                message.DataItem[0][1].Add("CPVALUE", ex.Message, SECsFormat.ASCII);
                _gem.SendReply(message, trans.Id);
            }

            return true;
        }

        /// <summary>
        /// Builds a key such as "S7F17" from stream 7 and function 17. Functions not listed are
        /// ignored here, and this handler sends no reply for them.
        /// </summary>
        private void _gem_PrimaryMessageIn(object sender, SECsPrimaryInEventArgs e)
        {
            var value = "S" + e.Inputs.Stream.ToString() + "F" + e.Inputs.Function.ToString();
            switch (value)
            {
                case "S7F1":
                    Handle_S7F1(e);
                    break;
                case "S7F3":
                    Handle_S7F3(e);
                    break;
                case "S7F5":
                    Handle_S7F5(e);
                    break;
                case "S7F17":
                    Handle_S7F17(e);
                    break;
                case "S7F19":
                    Handle_S7F19(e);
                    break;
                case "S7F25":
                    Handle_S7F25(e);
                    break;
                case "S10F5":
                    Handle_S10F5(e);
                    break;
                case "S10F3":
                    Handle_S10F3(e);
                    break;
            }
        }

        /// <summary>
        /// S7F17 delete request. An empty PPID list means delete every sequence; otherwise every
        /// name is validated before any deletion, so one bad name deletes nothing and the reply is
        /// CANT_PERFORM.
        /// </summary>
        private void Handle_S7F17(SECsPrimaryInEventArgs e)
        {
            try
            {
                var reason = string.Empty;
                if (e.Inputs.DataItem[0].Count == 0)
                {
                    LOG.Write("Handle_S7F17, delete all recipes");
                    DeleteAllRecipes(out reason);
                }
                else
                {
                    var recipes = new List<string>();
                    for (int i = 0; i < e.Inputs.DataItem[0].Count; i++)
                    {
                        var recipeName = e.Inputs.DataItem[0][i].ToString();
                        EnsureRecipeNameInRecipeFolder(recipeName);
                        recipes.Add(recipeName);

                        LOG.Write("Handle_S7F17, delete recipe:" + recipeName);
                    }
                    DeleteRecipe(recipes, out reason);
                }

                // The acknowledgement is OK whenever no exception was thrown. A sequence that
                // could not be deleted is reported only through the warning log in the delete
                // helpers.
                SECsMessage message = _gem.Services.ProcessProgram.DeleteProcessProgramAcknowledge((byte)DeletePPAcknowledge.OK);
                _gem.SendReply(message, e.TransactionID);
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S7F17 Exception: " + ex.Message);
                SECsMessage message = _gem.Services.ProcessProgram.DeleteProcessProgramAcknowledge((byte)DeletePPAcknowledge.CANT_PERFORM);
                _gem.SendReply(message, e.TransactionID);
            }
        }

        /// <summary>
        /// Deletes sequences in list order and stops at the first one that fails, so the sequences
        /// after it remain. The reason is always left empty.
        /// </summary>
        protected void DeleteAllRecipes(out string reason)
        {
            reason = string.Empty;
            var names = Singleton<RecipeFileManager>.Instance.GetSequenceNameList();
            foreach (var name in names)
            {
                if (!Singleton<RecipeFileManager>.Instance.DeleteSequence(name))
                {
                    EV.PostWarningLog("System", "Can not delete " + name + ", delete all failed.");
                    return;
                }
            }

            EV.PostInfoLog("System", "All recipe deleted");
        }

        /// <summary>
        /// Stops at the first sequence that fails to delete, leaving the rest of the list
        /// untouched. Each successful deletion is also posted as a warning-level log.
        /// </summary>
        protected void DeleteRecipe(List<string> recipeFiles, out string reason)
        {
            reason = string.Empty;
            foreach (var file in recipeFiles)
            {
                if (!Singleton<RecipeFileManager>.Instance.DeleteSequence(file))
                {
                    EV.PostWarningLog("System", "Can not delete " + file + ".");
                    return;
                }

                EV.PostWarningLog("System", "Delete recipe " + file + ".");
            }
        }

        /// <summary>
        /// S7F3 process program send. Item 0 is the PPID and item 1 is the body; a BINARY body is
        /// stored through DownLoadRecipeInByte and any other format through DownLoadRecipe.
        /// </summary>
        private void Handle_S7F3(SECsPrimaryInEventArgs e)
        {
            try
            {
                LOG.Write("Handle_S7F4, Request down load recipe");
                var recipeName = e.Inputs.DataItem[0][0].Value.ToString();
                EnsureRecipeNameInRecipeFolder(recipeName);
                var reason = string.Empty;
                var executedResult = false;
                var format = e.Inputs.DataItem[0][1].Format;

                if (format == SECsFormat.BINARY)
                {
                    executedResult = DownLoadRecipeInByte(recipeName, (byte[])e.Inputs.DataItem[0][1].Value, out reason);
                }
                else
                {
                    executedResult = DownLoadRecipe(recipeName, e.Inputs.DataItem[0][1].ToString(), out reason);
                }

                if (executedResult)
                {
                    SECsMessage message = _gem.Services.ProcessProgram.ProcessProgramAcknowledge((byte)ProcessProgramAcknowledgeCode.ProgramDataOK);
                    _gem.SendReply(message, e.TransactionID);
                }
                else
                {
                    // Any save failure is reported as NoMoreSpace, whatever the cause. Exceptions,
                    // including an invalid recipe name, get CantPerform instead.
                    SECsMessage message = _gem.Services.ProcessProgram.ProcessProgramAcknowledge((byte)ProcessProgramAcknowledgeCode.NoMoreSpace);
                    _gem.SendReply(message, e.TransactionID);
                }
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S7F4 exception:" + ex.Message);
                SECsMessage message = _gem.Services.ProcessProgram.ProcessProgramAcknowledge((byte)ProcessProgramAcknowledgeCode.CantPerform);
                _gem.SendReply(message, e.TransactionID);
            }
        }
        /// <summary>
        /// Saves the text with SaveAsRecipe under "System". Only a successful save raises
        /// RecipeSaveComplete with the RecipeId, so listeners never see failed downloads.
        /// </summary>
        protected bool DownLoadRecipe(string name, string content, out string reason)
        {
            bool result = false;
            reason = string.Empty;

            result = Singleton<RecipeFileManager>.Instance.SaveAsRecipe("System", name, content);
            if (!result)
            {
                reason = string.Format("save recipe content failed,recipeName:{0}", name);
                LOG.Write(reason);
            }
            else
            {
                var args = new SerializableDictionary<string, string>() { { "RecipeId", name } };
                EV.Notify(EventRecipeSaveComplete, args);
            }

            return result;
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and saves them through SaveSequence, passing false as the
        /// third argument. Unlike DownLoadRecipe, a successful save raises no RecipeSaveComplete
        /// event.
        /// </summary>
        protected bool DownLoadRecipeInByte(string name, byte[] content, out string reason)
        {
            bool result = false;
            reason = string.Empty;

            result = Singleton<RecipeFileManager>.Instance.SaveSequence(name, System.Text.Encoding.UTF8.GetString(content), false);
            if (!result)
            {
                reason = string.Format("save recipe content failed,recipeName:{0}", name);
                LOG.Write(reason);
            }

            return result;
        }

        /// <summary>
        /// S7F1 load inquiry. The grant is 1 (already have) when the PPID already exists in the
        /// sequence list and 0 otherwise.
        /// </summary>
        private void Handle_S7F1(SECsPrimaryInEventArgs e)
        {
            try
            {
                LOG.Write("Handle_S7F1, Process Program Load Inquire");
                string recipeName = e.Inputs.DataItem[0][0].Value.ToString();
                List<string> recipeList = Singleton<RecipeFileManager>.Instance.GetSequenceNameList();
                int status = 1;
                if (!recipeList.Contains(recipeName)) status = 0;

                SECsMessage message = _gem.Services.CustomMessage.CreateMessage(7, 2, false);
                message.DataItem.Add("PPGNT", status, SECsFormat.BINARY);
                _gem.SendReply(message, e.TransactionID);
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S7F1 exception:" + ex.Message);
                // Function 0 is the SECS abort reply, sent when the inquiry cannot be parsed or
                // the list cannot be read.
                SECsMessage message = _gem.Services.CustomMessage.CreateMessage(7, 0, false);
                _gem.SendReply(message, e.TransactionID);
            }
        }

        /// <summary>
        /// S7F5 process program request. The PPID is the top data item itself, not a list element.
        /// A found body is returned as a list of PPID and PPBODY.
        /// </summary>
        private void Handle_S7F5(SECsPrimaryInEventArgs e)
        {
            try
            {
                LOG.Write("Handle_S7F5,Used to request the transfer of a process program");
                string recipeName = e.Inputs.DataItem[0].ToString();
                EnsureRecipeNameInRecipeFolder(recipeName);
                string reason = string.Empty;
                var recipe = Singleton<RecipeFileManager>.Instance.GetSequence(recipeName, false);

                SECsMessage message = _gem.Services.CustomMessage.CreateMessage(7, 6, false);

                // A missing or empty sequence is answered with RVIACK 1 and a CPVALUE, and reason
                // is still empty at this point.
                if (!string.IsNullOrEmpty(recipe))
                {
                    message.DataItem.AddList();
                    message.DataItem[0].Add("PPID", recipeName, SECsFormat.ASCII);
                    message.DataItem[0].Add("PPBODY", recipe, SECsFormat.ASCII);
                    _gem.SendReply(message, e.TransactionID);
                }
                else
                {
                    message.DataItem.AddList();
                    message.DataItem[0].Add("RVIACK", 1, SECsFormat.BINARY);
                    message.DataItem[0].Add("CPVALUE", reason, SECsFormat.ASCII);
                    _gem.SendReply(message, e.TransactionID);
                }
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S7F6 exception:" + ex.Message);
                // On an exception the host gets S7F6 with an empty list rather than an abort.
                SECsMessage message = _gem.Services.CustomMessage.CreateMessage(7, 6, false);
                message.DataItem.AddList();
                _gem.SendReply(message, e.TransactionID);
            }
        }

        /// <summary>
        /// S7F19 directory request. The reply has one PPID per sequence name, in the order the
        /// manager returns them; with no sequences the list is empty.
        /// </summary>
        private void Handle_S7F19(SECsPrimaryInEventArgs e)
        {
            try
            {
                LOG.Write("Handle_S7F19, Request the transmission of the current equipment process program directory");
                List<string> recipeList = Singleton<RecipeFileManager>.Instance.GetSequenceNameList();
                SECsMessage message = _gem.Services.CustomMessage.CreateMessage(7, 20, false);
                message.DataItem.AddList();
                for (int i = 0; i < recipeList.Count; i++)
                {
                    message.DataItem[0].Add("PPID", recipeList[i], SECsFormat.ASCII);
                }
                _gem.SendReply(message, e.TransactionID);
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S7F19 exception:" + ex.Message);
                SECsMessage message = _gem.Services.CustomMessage.CreateMessage(7, 0, false);
                _gem.SendReply(message, e.TransactionID);
            }
        }

        /// <summary>
        /// S7F25 formatted upload. The reply list is PPID, MDLN, SOFTREV, then at index 3 a list of
        /// one CCODE 1 entry whose parameters are PPARM1..n. A recipe that can't be read is answered
        /// with an empty list.
        /// </summary>
        private void Handle_S7F25(SECsPrimaryInEventArgs e)
        {
            try
            {
                var recipename = e.Inputs.DataItem[0].Value.ToString();
                EnsureRecipeNameInRecipeFolder(recipename);
                LOG.Write("Handle_S7F25, request a particular process program from the other");
                SECsMessage message = _gem.Services.CustomMessage.CreateMessage(7, 26, false);
                message.DataItem.AddList();
                string reason;
                var recipe = GetRecipe(recipename, out reason);
                if (recipe.Count > 0 && !string.IsNullOrEmpty(recipe[0]))
                {
                    message.DataItem[0].Add("PPID", recipename, SECsFormat.ASCII);
                    // MDLN and SOFTREV come from the loaded equipment model's naming data.
                    message.DataItem[0].Add("MDLN", _gem.EquipmentModel.Nameable.model, SECsFormat.ASCII);
                    message.DataItem[0].Add("SOFTREV", _gem.EquipmentModel.Nameable.softwareRev, SECsFormat.ASCII);

                    message.DataItem[0].AddList();
                    message.DataItem[0][3].AddList();
                    message.DataItem[0][3][0].Add("CCODE", 1, SECsFormat.SINGLE_1BYTE_UNSIGNED_INTEGER);
                    message.DataItem[0][3][0].AddList();
                    // GetRecipe returns at most one string, so this loop adds only PPARM1, and
                    // that parameter holds the whole recipe text.
                    for (int i = 0; i < recipe.Count; i++)
                    {
                        message.DataItem[0][3][0][1].Add(String.Format("PPARM{0}", i + 1), recipe[i], SECsFormat.ASCII);
                    }
                }
                else
                {
                    EV.PostWarningLog("FA", "Request " + recipename + " failed, " + reason);
                }
                // The reply is sent in both cases. A recipe that can't be read leaves the top list
                // empty, as the summary above states.
                _gem.SendReply(message, e.TransactionID);
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S7F25 exception:" + ex.Message);
                SECsMessage message = _gem.Services.CustomMessage.CreateMessage(7, 0, false);
                _gem.SendReply(message, e.TransactionID);
            }
        }

        /// <summary>
        /// Throws ArgumentException for a null or empty name, a rooted path, or any ".." segment
        /// after splitting on both slash kinds. For example, "PMA\Process\..\x" is rejected, while
        /// "PMA\Process\a..b" passes because its segment is "a..b".
        /// </summary>
        private static void EnsureRecipeNameInRecipeFolder(string name)
        {
            if (string.IsNullOrEmpty(name) || System.IO.Path.IsPathRooted(name))
                throw new ArgumentException("Invalid recipe name: " + name);
            foreach (var part in name.Split('\\', '/'))
            {
                if (part == "..")
                    throw new ArgumentException("Invalid recipe name: " + name);
            }
        }

        /// <summary>
        /// Tries the sequence store first and falls back to the recipe store. On success the list
        /// holds exactly one string, which may be empty; on an exception the list is empty and
        /// reason holds the message.
        /// </summary>
        public List<string> GetRecipe(string pathName, out string reason)
        {
            List<string> recipe = new List<string>();
            reason = string.Empty;
            try
            {
                var content = string.Empty;
                if (Singleton<RecipeFileManager>.Instance.CheckSequenceFileExist(pathName))
                    content = Singleton<RecipeFileManager>.Instance.GetSequence(pathName, false);

                if (string.IsNullOrEmpty(content))
                {
                    // Bare PMA or PMB names are redirected to the Process folder, while Process
                    // and Clean paths are kept. For example, "PMA\r1" becomes "PMA\Process\r1",
                    // because Substring(3) keeps everything after the three-letter prefix.
                    if (pathName.StartsWith("PMA") && !pathName.StartsWith(@"PMA\Process") && !pathName.StartsWith(@"PMA\Clean"))
                        pathName = @"PMA\Process" + pathName.Substring(3);
                    if (pathName.StartsWith("PMB") && !pathName.StartsWith(@"PMB\Process") && !pathName.StartsWith(@"PMB\Clean"))
                        pathName = @"PMB\Process" + pathName.Substring(3);

                    // The empty first argument is passed as shown. The result may be null or
                    // empty, and it is still added to the list.
                    content = Singleton<RecipeFileManager>.Instance.LoadRecipe("", pathName, false);
                }
                recipe.Add(content);
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
                reason = ex.Message;
            }
            return recipe;
        }

        /// <summary>
        /// Flattens each Step under /Torrozo/TableSequenceData into lines of the form
        /// "STEP{n}/{attribute}:{value}", with n starting at 1. For example, Name="A" on the second
        /// step gives "STEP2/Name:A". On an exception, the lines gathered so far are returned and
        /// reason is set.
        /// </summary>
        public List<string> GetFormattedSequence(string sequenceName, out string reason)
        {
            List<string> recipe = new List<string>();
            try
            {
                var content = Singleton<RecipeFileManager>.Instance.GetSequence(sequenceName, false);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(content);
                var stepNodes = doc.SelectNodes("/Torrozo/TableSequenceData/Step");
                for (int j = 0; j < stepNodes.Count; j++)
                {
                    var parentElem = stepNodes[j] as XmlElement;
                    foreach (XmlAttribute stepAttribute in parentElem.Attributes)
                    {
                        recipe.Add(String.Format("STEP{0}/{1}:{2}", j + 1, stepAttribute.Name, stepAttribute.Value));
                    }
                }
                reason = string.Empty;
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
                reason = ex.Message;
            }
            return recipe;
        }
        /// <summary>
        /// Flattens /TableRecipeData steps three levels deep: step attributes, child attributes as
        /// "STEP1/Child:..." style paths, and grandchild attributes such as
        /// "STEP1/Child/Sub/Attr:V". Lines gathered before an exception are returned, and reason
        /// holds the message.
        /// </summary>
        public List<string> GetFormattedRecipe(string recipeName, out string reason)
        {
            List<string> recipe = new List<string>();
            try
            {
                var content = Singleton<RecipeFileManager>.Instance.LoadRecipe("", recipeName, false);
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(content);
                var stepNodes = doc.SelectNodes("/TableRecipeData/Step");
                for (int j = 0; j < stepNodes.Count; j++)
                {
                    var parentElem = stepNodes[j] as XmlElement;
                    foreach (XmlAttribute stepAttribute in parentElem.Attributes)
                    {
                        recipe.Add(String.Format("STEP{0}/{1}:{2}", j + 1, stepAttribute.Name, stepAttribute.Value));
                    }

                    foreach (XmlElement stepChildNode in parentElem.ChildNodes)
                    {
                        foreach (XmlAttribute stepChildNodeAttribute in stepChildNode.Attributes)
                        {
                            recipe.Add(String.Format("STEP{0}/{1}/{2}:{3}", j + 1, stepChildNode.Name, stepChildNodeAttribute.Name, stepChildNodeAttribute.Value));
                        }
                        foreach (XmlElement stepChildNodeSubNode in stepChildNode.ChildNodes)
                        {
                            foreach (XmlAttribute stepChildNodeSubNodeAttribute in stepChildNodeSubNode.Attributes)
                            {
                                recipe.Add(String.Format("STEP{0}/{1}/{2}/{3}:{4}", j + 1, stepChildNode.Name, stepChildNodeSubNode.Name, stepChildNodeSubNodeAttribute.Name, stepChildNodeSubNodeAttribute.Value));
                            }
                        }
                    }
                }
                reason = string.Empty;
            }
            catch (Exception ex)
            {
                LOG.Write(ex);
                reason = ex.Message;
            }
            return recipe;
        }
        /// <summary>
        /// S10F3 single terminal message. The text is looked up by item names "Ln" and "TEXT". The
        /// acknowledgement's function is forced to 4 so the reply goes out as S10F4.
        /// </summary>
        private void Handle_S10F3(SECsPrimaryInEventArgs e)
        {
            try
            {
                LOG.Write("Process host single terminal message");
                var terminalMessage = e.Inputs.DataItem["Ln"]["TEXT"].ToString();
                OnReceivedSingleTerminalMessage(terminalMessage);

                SECsMessage message = _gem.Services.TerminalDisplay.TerminalDisplayAcknowledge((byte)TerminalDisplayAcknowledgement.ACCEPTED);
                message.Function = 4;
                _gem.SendReply(message, e.TransactionID);
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S10F3 Exception: " + ex.Message);
                SECsMessage message = _gem.Services.TerminalDisplay.TerminalDisplayAcknowledge((byte)TerminalDisplayAcknowledgement.DENIED);
                message.Function = 4;
                _gem.SendReply(message, e.TransactionID);
            }
        }

        /// <summary>
        /// S10F5 multi-line terminal message. The lines are read from item 1 of the top list, and
        /// each value is cast to string, so a non-string item throws and gets DENIED.
        /// </summary>
        private void Handle_S10F5(SECsPrimaryInEventArgs e)
        {
            try
            {
                LOG.Write("Process host multiple terminal message");
                List<string> terminalMessage = new List<string>();

                for (int i = 0; i < e.Inputs.DataItem[0][1].Count; i++)
                {
                    terminalMessage.Add((String)e.Inputs.DataItem[0][1][i].Value);
                }

                OnReceivedMultipleTerminalMessage(terminalMessage);

                SECsMessage message = _gem.Services.TerminalDisplay.TerminalDisplayAcknowledge((byte)TerminalDisplayAcknowledgement.ACCEPTED);
                // The function is forced to 6 so the acknowledgement answers S10F5 as S10F6.
                message.Function = 6;
                _gem.SendReply(message, e.TransactionID);
            }
            catch (Exception ex)
            {
                LOG.Write("Handle_S10F5 Exception: " + ex.Message);
                SECsMessage message = _gem.Services.TerminalDisplay.TerminalDisplayAcknowledge((byte)TerminalDisplayAcknowledgement.DENIED);
                message.Function = 6;
                _gem.SendReply(message, e.TransactionID);
            }
        }

        /// <summary>
        /// Subclasses can override this to change how host text is shown. The base raises the
        /// TerminalMessage event registered in Initialize.
        /// </summary>
        protected virtual void OnReceivedSingleTerminalMessage(string terminalMessage)
        {
            EV.Notify("Host", EventTerminalMessage, terminalMessage);
        }


        /// <summary>
        /// Raises one TerminalMessage notification per line, in the order received.
        /// </summary>
        protected virtual void OnReceivedMultipleTerminalMessage(List<string> terminalMessage)
        {
            foreach (var msg in terminalMessage)
            {
                EV.Notify("Host", EventTerminalMessage, msg);
            }
        }

        /// <summary>
        /// Stops the log cleaner started in Initialize.
        /// </summary>
        public void Terminate()
        {
            _logCleaner.Stop();
        }

        public void Enable()
        {
            _gem.SetEnable();
        }

        public void Disable()
        {
            _gem.SetDisable();
        }

        /// <summary>
        /// The Notify methods only enqueue and return at once. The dictionaries are stored by
        /// reference and read later on the monitor thread, so callers should not change them after
        /// the call.
        /// </summary>
        public void NotifyEvent(string eventName, Dictionary<string, string> dvid, Dictionary<string, object> objDvid)
        {
            _lstEvent.Enqueue(new FaEventItem { dvid = dvid, objDvid = objDvid, EventName = eventName, IsAlarm = false });
        }

        public void NotifyAlarm(string alarmName, Dictionary<string, string> dvid, Dictionary<string, object> objDvid, string text)
        {
            _lstEvent.Enqueue(new FaEventItem { dvid = dvid, objDvid = objDvid, EventName = alarmName, IsAlarm = true, Text = text });
        }

        public void NotifyEvent(string eventName, Dictionary<string, string> dvid)
        {
            _lstEvent.Enqueue(new FaEventItem { dvid = dvid, EventName = eventName, IsAlarm = false });
        }

        public void NotifyAlarm(string alarmName, Dictionary<string, string> dvid, string text)
        {
            _lstEvent.Enqueue(new FaEventItem { dvid = dvid, EventName = alarmName, IsAlarm = true, Text = text });
        }

        /// <summary>
        /// These setters run on a pool thread and return before the controller call finishes. Any
        /// exception stays inside the task, and the caller never sees it.
        /// </summary>
        public void SetLocalControl()
        {
            Task.Factory.StartNew(() =>
            {
                _gem.SetLocal();
            });
        }

        public void SetRemoteControl()
        {
            Task.Factory.StartNew(() =>
            {
                _gem.SetRemote();
            });
        }

        public void SetEnableSpooling()
        {
            Task.Factory.StartNew(() =>
            {
                // SpoolEnabled is written as the text "true" or "false", which IsSpoolingEnable
                // then reads back through Convert.ToBoolean.
                _gem.SetAttribute(FabConnect.SecsGemInterface.GemModel.GEMVariables.SpoolEnabled, AttributeType.EC, "true");
            });
        }

        public void SetDisableSpooling()
        {
            Task.Factory.StartNew(() =>
            {
                _gem.SetAttribute(FabConnect.SecsGemInterface.GemModel.GEMVariables.SpoolEnabled, AttributeType.EC, "false");
            });
        }
        /// <summary>
        /// Each cycle first refreshes status variables, then drains every queued item. For each
        /// item, string data variables are set first, then object ones, then EventName, and finally
        /// the alarm or collection event is sent. An exception ends the cycle and the item being
        /// handled is lost, but later items wait for the next cycle.
        /// </summary>
        public bool MonitorFaTask()
        {
            FaEventItem ev = default(FaEventItem);
            try
            {
                SynchronizeSVIDValue();

                while (_lstEvent.TryDequeue(ref ev))
                {
                    if (ev.dvid != null)
                    {
                        foreach (var item in ev.dvid)
                        {
                            SetDVIDValue(item.Key, item.Value);
                        }
                    }

                    if (ev.objDvid != null)
                    {
                        foreach (var item in ev.objDvid)
                        {
                            SetDVIDValue(item.Key, item.Value);
                        }
                    }

                    // Written as a data variable so reports can include the event name. It is
                    // ignored when the model has no data variable with that logical name.
                    SetDVIDValue("EventName", ev.EventName);

                    if (ev.IsAlarm)
                    {
                        // Blocks until the alarm task finishes, so the next item's data variables
                        // cannot overwrite this alarm's. A task exception arrives here as an
                        // AggregateException and is caught below.
                        SetAlarm(ev.EventName, ev.Text).Wait();
                    }
                    else
                    {
                        SendEvent(ev.EventName);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return true;
        }

        /// <summary>
        /// When communication reaches ESTABLISHED, the controller is put online and then into
        /// remote control. Other states are ignored.
        /// </summary>
        private void OnCommunicationStateChanged(object sender, SECsEventArgs e)
        {
            if (_gem.CommunicationState == CommunicationState.ESTABLISHED)
            {
                _gem.SetOnline();
                _gem.SetRemote();
            }
        }

        /// <summary>
        /// Sends an S10F1 terminal request to the host. Any of the listed link states stops the
        /// send with a warning log. Otherwise the send runs on a pool thread, and its failure is
        /// not reported to the caller.
        /// </summary>
        public void SendTerminalMessageToHost(string message)
        {
            if (_gem.IsConnected == false || _gem.CommunicationState == CommunicationState.DISABLED || _gem.CommunicationState == CommunicationState.NOT_CONNECTED || _gem.CommunicationState == CommunicationState.CONNECT_FAIL)
            {
                EV.PostWarningLog("FA", "Host not connected, send terminal message failed.");
                return;
            }

            LOG.Write("Send terminal message to host:" + message);

            Task.Factory.StartNew(() =>
            {
                SECsMessage mess = _gem.Services.TerminalDisplay.TerminalRequest(message);
                _gem.Send(mess);
            });
        }
        /// <summary>
        /// Copies every non-built-in status variable from the equipment into the model. ARRAY
        /// variables get a list, with each string added as both name and value; a null or empty
        /// list clears the list. Other variables are set only when the value is non-empty, so an
        /// empty answer keeps the previous value.
        /// </summary>
        public void SynchronizeSVIDValue()
        {
            try
            {
                foreach (SVID svid in _gem.EquipmentModel.StatusVariables.SVIDCollection)
                {
                    if (svid != null && !_systemBuildInVariables.Contains(svid.logicalName))
                    {
                        if (svid.valueType == SECSFormats.ARRAY)
                        {
                            var value = _equipment.GetListSvidValue(svid.logicalName);
                            if (value != null && value.Count > 0)
                            {
                                SECsDataItem item = new SECsDataItem(SECsFormat.ARRAY);
                                foreach (string v in value)
                                {
                                    item.Add(v, v);
                                }
                                _gem.SetListAttribute(svid.logicalName, AttributeType.ECV, item);
                            }
                            else
                            {
                                SECsDataItem item = new SECsDataItem(SECsFormat.ARRAY);
                                item.Clear();
                                _gem.SetListAttribute(svid.logicalName, AttributeType.ECV, item);
                            }
                        }
                        else
                        {
                            string value = _equipment.GetSvidValue(svid.logicalName);
                            if (!string.IsNullOrEmpty(value))
                            {
                                if (svid.valueType == SECSFormats.BOOLEAN)
                                    value = ConvertToBoolean(value).ToString();
                                _gem.SetAttribute(svid.logicalName, AttributeType.ECV, value);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Write("Synchronize FA Model Data exception:" + ex.Message);
            }
        }

        /// <summary>
        /// Returns false, without writing, when the value is null, the model is not loaded, or no
        /// data variable has this logical name. Otherwise the first matching variable decides
        /// whether the value is normalised to "True" or "False".
        /// </summary>
        private bool SetDVIDValue(string localName, string value)
        {
            if (value == null)
                return false;

            if (_gem.EquipmentModel == null || !_gem.EquipmentModel.DataVariables.DVIDCollection.IsExistLogicalName(localName))
                return false;

            foreach (VariableType dvid in _gem.EquipmentModel.DataVariables.DVIDCollection)
            {
                if (dvid.logicalName == localName)
                {
                    if (dvid.valueType == SECSFormats.BOOLEAN)
                    {
                        value = ConvertToBoolean(value).ToString();
                    }
                    break;
                }
            }

            _gem.SetAttribute(localName, AttributeType.DV, value);

            return true;
        }

        /// <summary>
        /// Only "0" and any casing of "false" give false. Every other text, including the empty
        /// string and "no", gives true. Callers pass non-null text because ToLower would throw on
        /// null.
        /// </summary>
        private bool ConvertToBoolean(string value)
        {
            if (value == "0" || value.ToLower() == "false")
                return false;
            else
                return true;
        }

        /// <summary>
        /// Sends the collection event only if its name is among the enabled events. Disabled or
        /// unknown names are dropped silently, and errors are logged.
        /// </summary>
        private void SendEvent(string eventName)
        {
            try
            {
                if (_gem.EquipmentModel != null)
                {
                    var eventCollection = _gem.GetAllEnabledEvents();
                    if (eventCollection.Contains(eventName))
                    {
                        _gem.SendCollectionEvent(eventName);
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Write("SendEvent Error:" + ex.Message);
            }
        }

        /// <summary>
        /// Runs on a pool thread; the monitor waits for it, so the next item's data variables do
        /// not reach this alarm's report. The alarm description is replaced with text before the
        /// alarm is set, so the host receives this text. Alarms not enabled are ignored.
        /// </summary>
        public Task SetAlarm(string alarmTag, string text)
        {
            return Task.Factory.StartNew(() =>
            {
                System.Collections.ArrayList alarmCollection = _gem.GetAllEnabledAlarms();
                if (alarmCollection.Contains(alarmTag))
                {
                    _gem.EquipmentModel.Alarms[alarmTag].description = text;
                    _gem.SetAlarm(alarmTag);
                }
            });
        }

        /// <summary>
        /// Object overload used for objDvid values. Convert.ToString formats numbers with the
        /// current culture, so 1.5 may be written as "1,5".
        /// </summary>
        private bool SetDVIDValue(string localName, Object value)
        {
            if (value == null)
                return false;

            if (_gem.EquipmentModel == null || !_gem.EquipmentModel.DataVariables.DVIDCollection.IsExistLogicalName(localName))
                return false;

            foreach (VariableType dvid in _gem.EquipmentModel.DataVariables.DVIDCollection)
            {
                if (dvid.logicalName == localName)
                {
                    if (dvid.valueType == SECSFormats.BOOLEAN)
                    {
                        value = ConvertToBoolean(Convert.ToString(value)).ToString();
                    }
                    break;
                }
            }

            _gem.SetAttribute(localName, AttributeType.DV, Convert.ToString(value));

            return true;
        }

        /// <summary>
        /// Clears the named alarm only if it is currently set. A null or empty tag clears each
        /// alarm in the set list instead. Errors are logged, not thrown.
        /// </summary>
        public void ClearAlarm(string alarmTag)
        {
            try
            {
                var alarms = _gem.GetAllSetAlarms();
                if (alarms != null && alarms.Count > 0 && alarms.Contains(alarmTag))
                    _gem.ClearAlarm(alarmTag);

                if (string.IsNullOrEmpty(alarmTag))
                {
                    foreach (var item in alarms)
                    {
                        _gem.ClearAlarm(item.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                LOG.Write("Clear Alarm Error : " + ex.Message);
            }
        }
    }
}
