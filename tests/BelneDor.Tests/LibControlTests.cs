/*
 * Drives LibControl through the calls the pages make and checks the replies the library pushes
 * back. Each test writes key=value lines into its temp device file, points VALLERIX_DEVICE at it
 * and calls initialize with the matching vid and pid. It then issues requests and takes replies
 * from the shared list in arrival order. The constructor sets the path and registers the callback
 * before any request, and Dispose closes the device before deleting the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Xunit;

namespace BelneDor.Tests
{
    /// <summary>
    /// Drives LibControl as the pages call it, against the stand-in ValleRix.dll beside the tests.
    /// Each test writes its own device file. The library holds one device and one callback, so the
    /// tests stay in this one class, which xunit runs one test at a time.
    /// </summary>
    public class LibControlTests : IDisposable
    {
        private const ushort Vid = 0x1234;
        private const ushort Pid = 0xABCD;
        /// <summary>
        /// Static because the static callback delegate appends to it; the constructor empties it,
        /// so each test sees only its own replies.
        /// </summary>
        private static readonly List<LibControl.Result> replies = new List<LibControl.Result>();
        // Kept in a static field, as Page_MMI does, so the library's callback stays alive.
        private static readonly LibControl.SDK_ApiResultCallback render = result => replies.Add(result);
        /// <summary>
        /// xunit builds a new instance per test, so each test gets a fresh temp file path.
        /// </summary>
        private readonly string deviceFile = Path.GetTempFileName();

        // The stand-in reads VALLERIX_DEVICE with getenv, which Environment.SetEnvironmentVariable
        // does not reach on Linux.
        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        public LibControlTests()
        {
            // The final 1 makes the variable overwrite the path left by the previous test.
            setenv("VALLERIX_DEVICE", deviceFile, 1);
            LibControl.registerUpdateApiResultCallback(render);
            // Cleared after registering, so each test starts with no queued replies.
            replies.Clear();
        }

        public void Dispose()
        {
            LibControl.close();
            File.Delete(deviceFile);
        }

        private void Connect(string device)
        {
            // The header lines repeat Vid and Pid in hex; initialize only succeeds when they match
            // the file, as the first test shows.
            File.WriteAllText(deviceFile, "vid=0x1234\npid=0xABCD\n" + device);
            Assert.Equal((int)StatusCode.STATUS_SUCCESS, LibControl.initialize(Vid, Pid));
        }

        private LibControl.Result NextReply(MessageID id)
        {
            // Replies are consumed in arrival order; an empty list makes replies[0] throw, which
            // fails the test.
            LibControl.Result result = replies[0];
            replies.RemoveAt(0);
            Assert.Equal((int)id, result.msgID);
            Assert.Equal((int)StatusCode.STATUS_SUCCESS, result.statusCode);
            return result;
        }

        private static string Text(byte[] field)
        {
            // Device info fields are fixed-size byte arrays padded with NULs; trimming them leaves
            // the text, and an unset field reads back as empty.
            return Encoding.UTF8.GetString(field).TrimEnd('\0');
        }

        [Fact]
        public void InitializeOpensOnlyTheDeviceOfTheFile()
        {
            File.WriteAllText(deviceFile, "vid=0x1234\npid=0xABCD\n");
            Assert.Equal((int)StatusCode.STATUS_SUCCESS, LibControl.initialize(Vid, Pid));
            // Pid + 1 differs from the pid in the file, so the open fails.
            Assert.Equal((int)StatusCode.STATUS_FAIL, LibControl.initialize(Vid, Pid + 1));

            File.Delete(deviceFile);
            // With no device file, the same vid and pid no longer open.
            Assert.Equal((int)StatusCode.STATUS_FAIL, LibControl.initialize(Vid, Pid));
        }

        [Fact]
        public void InitializeRequestsReplyWithTheFilesValues()
        {
            // The enums are written as their numbers, here channel=1, device_type=0 and
            // tws_status=1.
            Connect($"channel={(int)GardavexAudioChannel.RIGHT}\ndevice_type={(int)GardavexDeviceType.lEFT_ON_HEAD}\n"
                + $"tws_status={(int)GardavexConnectionStatus.CONNECTED}\n");

            LibControl.GetAgentChannel();
            LibControl.GetDeviceType();
            LibControl.GetTwsConnectStatus();

            // Each Get call produces exactly one reply, in request order.
            Assert.Equal(GardavexAudioChannel.RIGHT, (GardavexAudioChannel)NextReply(MessageID.AGENT_CHANNEL).extra1);
            Assert.Equal(GardavexDeviceType.lEFT_ON_HEAD, (GardavexDeviceType)NextReply(MessageID.DEVICE_TYPE).extra1);
            Assert.Equal(GardavexConnectionStatus.CONNECTED, (GardavexConnectionStatus)NextReply(MessageID.TWS_STATUS).extra1);
            Assert.Empty(replies);
        }

        [Fact]
        public void DeviceInfoDecodesAgentAndPartner()
        {
            // Keys prefixed partner_ fill the partner record; the rest fill the agent's.
            Connect("fw_version=1.2.3\nmid=7\nmac=00:11:22:33:44:55\nname=Left bud\nuid=U-1\n"
                + "partner_fw_version=1.2.4\npartner_name=Right bud\n");
            LibControl.GetDeviceInfo();
            NextReply(MessageID.DEVICE_INFO);
            LibControl.GetDeviceInfoString(out LibControl.DeviceInformation agent, out LibControl.DeviceInformation partner);

            Assert.Equal("1.2.3", Text(agent.firmwareVer));
            // vid and pid come back as the file's header text, not as numbers.
            Assert.Equal("0x1234", Text(agent.deviceVid));
            Assert.Equal("0xABCD", Text(agent.devicePid));
            Assert.Equal("7", Text(agent.deviceMid));
            Assert.Equal("00:11:22:33:44:55", Text(agent.deviceMAC));
            Assert.Equal("Left bud", Text(agent.deviceName));
            Assert.Equal("U-1", Text(agent.deviceUid));
            Assert.Equal("1.2.4", Text(partner.firmwareVer));
            Assert.Equal("Right bud", Text(partner.deviceName));
            Assert.Equal("", Text(partner.deviceMAC));

            // Reconnecting with a new file and reading again without GetDeviceInfo shows the new
            // values, and partner fields missing from the file come back empty.
            Connect("fw_version=2.0\n");
            LibControl.GetDeviceInfoString(out agent, out partner);
            Assert.Equal("2.0", Text(agent.firmwareVer));
            Assert.Equal("", Text(partner.firmwareVer));
        }

        [Fact]
        public void BatteryReportsLeftAndRight()
        {
            Connect("battery_left=80\nbattery_right=35\n");
            LibControl.GetBatteryInfo();
            LibControl.Result battery = NextReply(MessageID.BATTERY_STATUS);
            // extra1 holds the left level and extra2 the right.
            Assert.Equal(80, battery.extra1);
            Assert.Equal(35, battery.extra2);
        }

        [Fact]
        public void AncSettingHoldsOnlyWhenSaved()
        {
            Connect("anc_filter=0\nanc_gain=3\npassthru_gain=6\n");
            // The set sends its own ANC_SETTING reply, so two replies follow: the set's, then the
            // get's with 2 and 8.
            LibControl.SetAncSetting(2, 8, false);
            LibControl.GetAncSetting();
            NextReply(MessageID.ANC_SETTING);
            LibControl.Result anc = NextReply(MessageID.ANC_SETTING);
            Assert.Equal(2, anc.extra1);
            Assert.Equal(8, anc.extra2);

            LibControl.close();
            // Reopening without rewriting the file: the unsaved setting is gone and extra1 is the
            // file's 0 again.
            Assert.Equal((int)StatusCode.STATUS_SUCCESS, LibControl.initialize(Vid, Pid));
            LibControl.GetAncSetting();
            Assert.Equal(0, NextReply(MessageID.ANC_SETTING).extra1);

            // With true, the values survive close and initialize, so the later get returns 5 and
            // 4.
            LibControl.SetAncSetting(5, 4, true);
            NextReply(MessageID.ANC_SETTING);
            LibControl.close();
            Assert.Equal((int)StatusCode.STATUS_SUCCESS, LibControl.initialize(Vid, Pid));
            LibControl.GetAncSetting();
            anc = NextReply(MessageID.ANC_SETTING);
            Assert.Equal(5, anc.extra1);
            Assert.Equal(4, anc.extra2);
        }

        [Fact]
        public void SidetoneLevelIsSet()
        {
            Connect("sidetone_level=-10\n");
            // A negative level passes through unchanged, in both the set's reply and a later get.
            LibControl.SetSidetoneLevel(-25);
            Assert.Equal(-25, NextReply(MessageID.SIDETONE_LEVEL).extra1);
            LibControl.GetSidetoneLevel();
            Assert.Equal(-25, NextReply(MessageID.SIDETONE_LEVEL).extra1);
        }

        [Fact]
        public void RequestWithoutDeviceFailsWithReason()
        {
            Connect("battery_left=80\n");
            LibControl.close();
            // A request after close still yields one reply through the callback, a failure with
            // its reason in extra3, a NUL-padded char array.
            LibControl.GetBatteryInfo();

            LibControl.Result result = Assert.Single(replies);
            Assert.Equal((int)MessageID.BATTERY_STATUS, result.msgID);
            Assert.Equal((int)StatusCode.STATUS_FAIL, result.statusCode);
            Assert.Equal("device not connected", new string(result.extra3).Trim('\0'));
        }
    }
}
