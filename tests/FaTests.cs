/*
 * Drives the SECS/GEM host link end to end. Each test sends host messages through the
 * GEMController, which is read by reflection out of FaManager's host, and then checks replies,
 * sent messages, recipe files and chamber state. The constructor brings the link to ONLINE_REMOTE
 * before every test and reconnects first when an earlier test left it disconnected. Send is the
 * shared path: it fills a message body, sends it as a primary and polls for the matching reply.
 * PPSelect and the per-test lambdas build their bodies on top of Send. Settings changed here are
 * put back in finally blocks.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using FabConnect.SecsGemInterface;
using FabConnect.SecsGemInterface.Common;
using Torrozo.Core.RT.Event;
using Torrozo.Core.RT.IOCore;
using Torrozo.Core.RT.RecipeCenter;
using Torrozo.Core.RT.SCCore;
using Torrozo.Hestia.RT.Module;
using Torrozo.RT.FactoryAutomation;
using Xunit;

namespace Torrozo.Tests
{
    /// <summary>
    /// The RT collection makes xUnit run these tests one after another with the job and operation
    /// tests, because all of them drive the same singleton runtime.
    /// </summary>
    [Collection("RT")]
    public class FaTests
    {
        private readonly FaHost _host;
        private readonly GEMController _gem;

        /// <summary>
        /// Reads a private instance field by name. A misspelled name makes GetField return null, so
        /// GetValue throws NullReferenceException, and a wrong T throws InvalidCastException at the
        /// cast.
        /// </summary>
        private static T Field<T>(object obj, string name)
        {
            return (T)obj.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(obj);
        }

        /// <summary>
        /// xUnit builds a new instance per test, so this runs before each one. A link left
        /// disconnected is enabled and connected again. Going online and remote is repeated every
        /// time, which is why OperatorSwitchesTheLinkStates can open by expecting ONLINE_REMOTE.
        /// </summary>
        public FaTests()
        {
            Rt.Reset();
            _host = Field<FaHost>(FaManager.Instance, "_host");
            _gem = Field<GEMController>(_host, "_gem");
            if (!_host.IsConnected)
            {
                Rt.Do("FAEnable");
                _gem.HostConnect();
            }
            Rt.Do("FAOnline");
            Rt.Do("FARemote");
        }

        /// <summary>
        /// Sends a primary with the given stream and function and the body built by fill, then
        /// polls GetReply with the id from HostSendPrimary until a reply appears. The Assert makes
        /// a missing reply fail the test here instead of handing back null.
        /// </summary>
        private SECsMessage Send(int stream, int function, Action<SECsDataItem> fill)
        {
            var message = new SECsMessage(stream, function, true);
            fill(message.DataItem);
            long id = _gem.HostSendPrimary(message);
            SECsMessage reply = null;
            Assert.True(Wait.Until(() => (reply = _gem.GetReply(id)) != null));
            return reply;
        }

        /// <summary>
        /// Builds an S2F49 PP-SELECT command with two name/value pairs in the order given. Order
        /// matters: RecipeId then LotId is answered with HCACK 0, while LotId first gets 3 in the
        /// test below.
        /// </summary>
        private SECsMessage PPSelect(string first, string firstValue, string second, string secondValue)
        {
            return Send(2, 49, top =>
            {
                var list = top.AddList();
                list.Add("DATAID", 0);
                list.Add("OBJSPEC", "");
                list.Add("RCMD", "PP-SELECT");
                var pairs = list.AddList();
                var p1 = pairs.AddList();
                p1.Add("CPNAME", first);
                p1.Add("CPVAL", firstValue);
                var p2 = pairs.AddList();
                p2.Add("CPNAME", second);
                p2.Add("CPVAL", secondValue);
            });
        }

        /// <summary>
        /// Control state changes are checked right after each operator command, whereas spooling is
        /// awaited because its flag settles later. Ending with FADisable leaves the link
        /// disconnected for the next constructor to reconnect.
        /// </summary>
        [Fact]
        public void OperatorSwitchesTheLinkStates()
        {
            Assert.Equal("ONLINE_REMOTE", _host.FaControlState);
            Rt.Do("FALocal");
            Assert.Equal("ONLINE_LOCAL", _host.FaControlState);
            Rt.Do("FAOffline");
            Assert.Equal("EQUIPMENT_OFFLINE", _host.FaControlState);
            Rt.Do("FAEnableSpooling");
            Assert.True(Wait.Until(() => _host.IsSpoolingEnable));
            Rt.Do("FADisableSpooling");
            Assert.True(Wait.Until(() => !_host.IsSpoolingEnable));
            Rt.Do("FADisable");
            Assert.Equal("DISABLED", _host.FaCommunicationState);
            Assert.False(_host.IsConnected);
        }

        /// <summary>
        /// Disabling and re-enabling resets the link to NOT_CONNECTED. HostConnect then brings it
        /// straight to ONLINE_REMOTE and, after a delay, puts the process module into auto mode.
        /// ManualMode at the end hands the module back in manual mode.
        /// </summary>
        [Fact]
        public void EstablishedLinkGoesRemoteAndPutsTheChamberInAutoMode()
        {
            Rt.Do("FADisable");
            Rt.Do("FAEnable");
            Assert.Equal("NOT_CONNECTED", _host.FaCommunicationState);
            _gem.HostConnect();
            Assert.Equal("ONLINE_REMOTE", _host.FaControlState);
            Assert.True(Wait.Until(() => PMEntity.Instance.IsAutoMode));
            Rt.Do("ManualMode");
            Assert.True(Wait.Until(() => !PMEntity.Instance.IsAutoMode));
        }

        [Fact]
        public void PPSelectChoosesRecipeAndLotAndAnswersWaitingRails()
        {
            // With this setting on, a rail tag is sent to the host as a RecipeRequest and the scan
            // result waits for the answer. The finally block turns the setting off again because
            // it outlives this test.
            SC.SetItemValue("System_IsSendEAPBeforeEnter", true);
            try
            {
                // Tag index 3 pairs with rail 4 here, just as index 0 pairs with rail 1 and index
                // 1 with rail 2 in the job tests.
                Rt.SetTag(3, "T4");
                Wait.Set("DI_Rail4_StopBit", true);
                Assert.True(Wait.Until(() => _gem.GetSentEvents().Contains("RecipeRequest")));
                // No success signal yet, because the rail is held until the host replies.
                Assert.False(IO.DO["DO_ScanSucceeded"].Value);

                // The accepted PP-SELECT writes the recipe and lot into the chamber platform's
                // private fields and releases the waiting rail, which shows as DO_ScanSucceeded
                // turning on.
                var reply = PPSelect("RecipeId", "R1", "LotId", "L1");
                Assert.Equal("0", reply.DataItem[0]["HCACK"].ToString());
                Assert.Equal("R1", Field<string>(ChamberPlatformEntity.Instance, "_recipeName"));
                Assert.Equal("L1", Field<string>(ChamberPlatformEntity.Instance, "_lotid"));
                Assert.True(Wait.Until(() => IO.DO["DO_ScanSucceeded"].Value));

                // The same values with the pairs swapped are refused with HCACK 3.
                Assert.Equal("3", PPSelect("LotId", "L1", "RecipeId", "R1").DataItem[0]["HCACK"].ToString());
            }
            finally
            {
                SC.SetItemValue("System_IsSendEAPBeforeEnter", false);
            }
        }

        /// <summary>
        /// Remote commands go through S2F49 with an empty parameter list, and command returns the
        /// HCACK text of each reply. START is accepted from Offline and moves the platform to
        /// OnlineWaitLoad, where a second START gets 3. ENTERSTART sets _needContinue, ENTEREND
        /// clears it, and STOP returns the platform to Offline.
        /// </summary>
        [Fact]
        public void StartEnterStartAndStopDriveThePlatform()
        {
            Func<string, string> command = rcmd => Send(2, 49, top =>
            {
                var list = top.AddList();
                list.Add("DATAID", 0);
                list.Add("OBJSPEC", "");
                list.Add("RCMD", rcmd);
                list.AddList();
            }).DataItem[0]["HCACK"].ToString();

            Assert.Equal("0", command("START"));
            Assert.True(Wait.Until(() => JobTests.State() == Torrozo.Hestia.Common.ChamberPlatformState.OnlineWaitLoad));
            Assert.Equal("3", command("START"));
            Assert.Equal("0", command("ENTERSTART"));
            Assert.True(ChamberPlatformEntity.Instance._needContinue);
            Assert.Equal("0", command("ENTEREND"));
            Assert.False(ChamberPlatformEntity.Instance._needContinue);
            Assert.Equal("0", command("STOP"));
            Assert.True(Wait.Until(() => JobTests.State() == Torrozo.Hestia.Common.ChamberPlatformState.Offline));

            // The same START sent as an S2F41, whose body holds only RCMD, is accepted once the
            // platform is Offline again.
            var s2f41 = Send(2, 41, top => top.AddList().Add("RCMD", "START"));
            Assert.Equal("0", s2f41.DataItem[0]["HCACK"].ToString());
        }

        [Fact]
        public void ProcessProgramsAreSavedListedReadAndDeleted()
        {
            // PPBODY is sent as UTF-8 bytes, yet S7F5 and S7F25 hand it back as this same text.
            string body = "<Torrozo><TableSequenceData><Step Time=\"5\"/></TableSequenceData></Torrozo>";
            // S7F3 stores the program as a sequence file named by PPID, and ACKC7 0 is the answer
            // expected for it.
            Assert.Equal("0", Send(7, 3, top =>
            {
                var list = top.AddList();
                list.Add("PPID", "HostSeq");
                list.Add("PPBODY", Encoding.UTF8.GetBytes(body));
            }).DataItem["ACKC7"].ToString());
            Assert.True(RecipeFileManager.Instance.CheckSequenceFileExist("HostSeq"));

            Assert.Contains("HostSeq", Send(7, 19, top => { }).DataItem[0].Select(x => x.ToString()));
            Assert.Equal(body, Send(7, 5, top => top.Add("PPID", "HostSeq")).DataItem[0]["PPBODY"].ToString());
            // S7F1 asks to send a program of a given length. The grant text is 1 for a name that
            // already exists and 0 for an unknown one.
            Func<string, string> grant = name => Send(7, 1, top =>
            {
                var list = top.AddList();
                list.Add("PPID", name);
                list.Add("LENGTH", 10);
            }).DataItem["PPGNT"].ToString();
            Assert.Equal("1", grant("HostSeq"));
            Assert.Equal("0", grant("Unknown"));
            // S7F25 returns the program in formatted form, with MDLN TransferChamber and the whole
            // body under PPARM1 at index path [3][0][1]. An unknown PPID gets an empty list.
            var formatted = Send(7, 25, top => top.Add("PPID", "HostSeq")).DataItem[0];
            Assert.Equal("TransferChamber", formatted["MDLN"].ToString());
            Assert.Equal(body, formatted[3][0][1]["PPARM1"].ToString());
            Assert.Equal(0, Send(7, 25, top => top.Add("PPID", "Unknown")).DataItem[0].Count);

            // S7F17 deletes by PPID. A name with a parent-directory prefix is answered with 1 and
            // the file stays, while the plain name deletes it, so the test leaves no HostSeq
            // behind.
            Func<string, string> delete = name => Send(7, 17, top => top.AddList().Add("PPID", name)).DataItem["ACKC7"].ToString();
            Assert.Equal("1", delete("../HostSeq"));
            Assert.True(RecipeFileManager.Instance.CheckSequenceFileExist("HostSeq"));
            Assert.Equal("0", delete("HostSeq"));
            Assert.False(RecipeFileManager.Instance.CheckSequenceFileExist("HostSeq"));
        }

        /// <summary>
        /// S10F3 carries one line and is answered with function 4, while S10F5 carries several TEXT
        /// items in one list. Each received line is raised as a TerminalMessage event, which the
        /// events collector checks.
        /// </summary>
        [Fact]
        public void TerminalMessagesArePostedAndAccepted()
        {
            using (var events = new Events())
            {
                var single = Send(10, 3, top =>
                {
                    var list = top.AddList("Ln");
                    list.Add("TID", 0);
                    list.Add("TEXT", "hello");
                });
                Assert.Equal("0", single.DataItem["ACKC10"].ToString());
                Assert.Equal(4, single.Function);
                var multiple = Send(10, 5, top =>
                {
                    var list = top.AddList();
                    list.Add("TID", 0);
                    var lines = list.AddList();
                    lines.Add("TEXT", "one");
                    lines.Add("TEXT", "two");
                });
                Assert.Equal("0", multiple.DataItem["ACKC10"].ToString());
                Assert.True(events.Has("TerminalMessage", "hello") && events.Has("TerminalMessage", "one") && events.Has("TerminalMessage", "two"));
            }
        }

        [Fact]
        public void AlarmsAndEventsReachTheHost()
        {
            // An alarm and then a CarrierReadID notification are raised. The alarm must reach the
            // host as a stream 5 message tagged DefaultAlarm with the text in ALTX, and the
            // notification as an S6F11 whose LotId sits at [0][2].
            EV.PostMessage("Test", EventEnum.DefaultAlarm, "boom");
            EV.Notify("CarrierReadID", new System.Collections.Generic.Dictionary<string, string> { { "PortID", "P1" }, { "LotId", "Rail1:abc;" } });
            Func<SECsMessage, bool> alarm = x => x.Stream == 5 && x.Tag == "DefaultAlarm" && x.DataItem[0]["ALTX"].ToString().Contains("boom");
            Func<SECsMessage, bool> report = x => x.Stream == 6 && x.Function == 11 && x.DataItem[0][2]["LotId"].ToString() == "Rail1:abc;";
            Assert.True(Wait.Until(() => _gem.GetSentMessages().Any(alarm) && _gem.GetSentMessages().Any(report)));
            // The alarm goes out before the event queued after it.
            Assert.True(_gem.GetSentMessages().FindIndex(x => alarm(x)) < _gem.GetSentMessages().FindIndex(x => report(x)));
            // Resetting alarms sends a clear for the same alarm, which shows as the last sent
            // alarm carrying ALCD 0.
            Rt.Do("AlarmResetFull");
            Assert.True(Wait.Until(() => _gem.GetSentAlarms().Last().Tag == "DefaultAlarm" && _gem.GetSentAlarms().Last().DataItem[0]["ALCD"].ToString() == "0"));
        }

        [Fact]
        public void TerminalMessageToHostIsSentOnlyWhileConnected()
        {
            // A terminal message goes out as S10F1 only while connected. After HostDisconnect, the
            // test waits 200 ms and the second message must not appear. The next constructor
            // reconnects when it finds IsConnected false.
            _host.SendTerminalMessageToHost("to host");
            Assert.True(Wait.Until(() => _gem.GetSentMessages().Any(x => x.Stream == 10 && x.Function == 1 && x.DataItem[0]["TEXT"].ToString() == "to host")));
            _gem.HostDisconnect();
            _host.SendTerminalMessageToHost("lost");
            System.Threading.Thread.Sleep(200);
            Assert.DoesNotContain(_gem.GetSentMessages(), x => x.Stream == 10 && x.DataItem[0]["TEXT"].ToString() == "lost");
        }
    }
}
