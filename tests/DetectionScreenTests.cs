/*
 * Tests the running station from outside. Station.Start brings it up, and results arrive as
 * length-framed JSON over a TCP connection to port 12503. Control JSON is caught by a UDP socket
 * bound where the station sends it, and the device is worked by clicks, typing and mouse commands
 * whose effects are read back from Device.Screen's text. Each test starts the station itself and
 * advances it with Station.Frames or Station.RunUntil, so sending and checking alternate with
 * frames. The last test checks PacketDecoder alone, on the same framing that Frame builds.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace ET
{
    /// <summary>The detection screen as the station uses it: results over TCP, control packets over UDP, the device's clicks, typing and mouse.</summary>
    public class DetectionScreenTests
    {
        /// <summary>
        /// Record times are seconds: Timer_Sum 754 is expected as 累積:12:34 and Timer 95 as 01:35,
        /// shown in red with Alert true. JObject.Parse accepts the single quotes.
        /// </summary>
        private const string Lists = "{'Tracking_List_FireFighter':[{'ID':1,'FF_Number':'FF-017','FF_Name':'陳大明'},{'ID':2,'FF_Number':'FF-023','FF_Name':'林小華'}]," +
            "'Tracking_List_Other':[{'ID':3}],'Record_List_Detect_In':[{'FF_Number':'FF-017','FF_Name':'陳大明','Count':2,'Timer_Sum':754,'Timer':95,'Alert':true}]," +
            "'Record_List_Detect_Out':[{'FF_Number':'FF-023','FF_Name':'林小華','Count':1}]}";

        /// <summary>
        /// Builds a packet in the station's framing: two digits giving how many digits the length
        /// has, then the body's UTF-8 byte length in decimal, then the body. A 7-byte body starts
        /// "017", and a 123-byte body starts "03123".
        /// </summary>
        private static byte[] Frame(string json)
        {
            byte[] body = Encoding.UTF8.GetBytes(json);
            string length = body.Length.ToString();
            byte[] packet = Encoding.ASCII.GetBytes(length.Length.ToString("00") + length);
            Array.Resize(ref packet, packet.Length + body.Length);
            body.CopyTo(packet, packet.Length - body.Length);
            return packet;
        }

        /// <summary>
        /// Adds a blank PNG of the given size to the lists as Result_Image_Base64 and sends it on a
        /// new TCP connection, which is closed on return. The screen reports the image by its size,
        /// so a distinct size tells one result from the next.
        /// </summary>
        private static void SendResult(int width, int height, string lists)
        {
            JObject result = JObject.Parse(lists);
            result["Result_Image_Base64"] = Convert.ToBase64String(new Texture2D(width, height).EncodeToPNG());
            using var client = new TcpClient("127.0.0.1", 12503);
            client.GetStream().Write(Frame(result.ToString()));
        }

        /// <summary>
        /// Hands a check of the device's screen text to Station.RunUntil and returns its answer.
        /// </summary>
        private static bool Shows(string text) => Station.RunUntil(() => Device.Screen().Contains(text));

        private static JObject Receive(UdpClient udp)
        {
            var from = new IPEndPoint(IPAddress.Any, 0);
            return JObject.Parse(Encoding.UTF8.GetString(udp.Receive(ref from)));
        }

        /// <summary>
        /// Binds loopback port 12603, where the station sends its control JSON. The five-second
        /// receive timeout makes a missing message throw instead of hanging the test.
        /// </summary>
        private static UdpClient Server() => new UdpClient(new IPEndPoint(IPAddress.Loopback, 12603)) { Client = { ReceiveTimeout = 5000 } };

        /// <summary>
        /// The frame after the command lets the station handle the event before the caller checks
        /// the result.
        /// </summary>
        private static void Mouse(float x, float y, string what)
        {
            Assert.True(Device.Run($"mouse {x} {y} {what}"));
            Station.Frames(1);
        }

        [Fact]
        public void ResultShowsImageListsAndFrame_AndAFollowingOneOnlyItsItems()
        {
            Station.Start();
            SendResult(64, 36, Lists);
            // The image size in the screen text shows that this result, and not an earlier one,
            // has been handled.
            Assert.True(Shows("image 64x36"));
            string screen = Device.Screen();
            foreach (string text in new[] { ".ID.1:FF-017 陳大明", ".ID.2:FF-023 林小華", "\"1.ID.3\"", "\"1.FF-017\"", "陳大明 2次", "累積:12:34", "計時:<color=red>01:35</color>", "\"1.FF-023\"", "林小華 1次", "WaringFrame image" })
            {
                Assert.Contains(text, screen);
            }

            // Only the first 10 bytes of a packet are sent before the connection closes. The next
            // result, on a new connection, must still be read whole.
            using (var gone = new TcpClient("127.0.0.1", 12503)) gone.GetStream().Write(Frame(Lists), 0, 10); // a client gone mid-packet
            SendResult(48, 36, "{'Tracking_List_FireFighter':[{'ID':5,'FF_Number':'FF-030','FF_Name':'王'}],'Tracking_List_Other':[]}");
            Assert.True(Shows("image 48x36"));
            screen = Device.Screen();
            Assert.Contains(".ID.5:FF-030 王", screen);
            Assert.Contains("WaringFrame off", screen);
            // The second result has no record lists, so the earlier records and their counts must
            // be gone and the warning frame off.
            foreach (string text in new[] { "FF-017", "FF-023", "ID.3", "次" }) Assert.DoesNotContain(text, screen);
        }

        [Fact]
        public void ServerButtonsFiltersAndDeleteSendTheirControlJson()
        {
            Station.Start();
            Assert.True(Device.Click("Btn_StopRecognition")); // no one listens yet: lost, without losing the next one too
            // The two frames let the station get past that failed send before the socket is bound.
            // That way the first message received below comes from the first click in the list.
            Station.Frames(2);
            using UdpClient udp = Server();
            (string button, string key, JToken value)[] clicks =
            {
                ("Btn_StartRecognition", "IsEnable_Inference", true), ("Btn_StopRecognition", "IsEnable_Inference", false),
                ("Btn_StartDetect", "IsEnable_Detect_InOut", true), ("Btn_StopDetect", "IsEnable_Detect_InOut", false),
                ("Btn_FilterDetect_1", "Show_Inference_Result_Mode", "ALL"), ("Btn_FilterDetect_2", "Show_Inference_Result_Mode", "FireFighter"),
                ("Btn_FilterDetect_3", "Show_Inference_Result_Mode", "FireFighter_FF_Number"), ("Btn_FilterDetect_4", "Show_Inference_Result_Mode", "FireFighter_Equipment"),
            };
            // One message is read per click, in click order. An extra or missing message makes a
            // later comparison fail or time out.
            foreach (var (button, key, value) in clicks)
            {
                Assert.True(Device.Click(button));
                JObject sent = Receive(udp);
                Assert.Equal("Control", (string)sent["MessageType"]);
                Assert.Equal(value, sent[key]);
            }

            Assert.False(Device.Click("Btn_DeleteDetect")); // inside the hidden settings panel
            Assert.True(Device.Click("Btn_OpenSetting"));
            Assert.True(Device.Click("Btn_DeleteDetect"));
            // Deleting the zone also turns in/out detection off and resets the zone width field to
            // 0.
            JObject delete = Receive(udp);
            Assert.True((bool)delete["Delete_Detect_InOut_Zone"]);
            Assert.False((bool)delete["IsEnable_Detect_InOut"]);
            Assert.Contains("InputField_ZoneInA field \"0\"", Device.Screen());
            Assert.True(Device.Click("Btn_SettingOkay"));
            Assert.Contains("Group_Setting hidden", Device.Screen());
        }

        [Fact]
        public void DetectionArea_AbcWithTheMouse_Widths_Ok_AndItsThreeMessages()
        {
            Station.Start();
            using UdpClient udp = Server();
            // An empty result still carries a 320x180 image. That image sets the scale by which
            // the mouse coordinates below become texture pixels.
            SendResult(320, 180, "{}");
            Assert.True(Shows("image 320x180"));
            // The drawing panel's overlay material receives the points and widths as shader
            // values, read back below by name.
            Material overlay = Game.Scene.GetComponent<UIComponent>().Get(UIType.UIDraw).GameObject.GetComponentInChildren<RawImage>().material;

            // Checks that the message box shows the text, then closes it with its OK button.
            void Message(string text)
            {
                Assert.Contains($"Text_Content \"{text}\"", Device.Screen());
                Assert.True(Device.Click("Btn_OK"));
                Assert.Contains("MessageBoxPanel hidden", Device.Screen());
            }

            Assert.True(Device.Click("Btn_OpenSetting"));
            Assert.True(Device.Click("Btn_SettingDetectAreaWidth"));
            // Asking for widths before any ABC point is set gives a message.
            Message("請先設定ABC點");
            // Choosing the ABC tool closes the settings panel. Reopening it and confirming with no
            // points given asks for the full ABC flow.
            Assert.True(Device.Click("Btn_SettingDetectAreaPointABC"));
            Assert.True(Device.Click("Btn_OpenSetting"));
            Assert.True(Device.Click("Btn_SettingOkay"));
            Message("請設定完整ABC點的流程");

            // The image fills the left 1440x1080 as 1440x810 from y 135: 4.5 screen pixels a texture pixel.
            Assert.True(Device.Click("Btn_OpenSetting"));
            Assert.True(Device.Click("Btn_SettingDetectAreaPointABC"));
            Mouse(270, 540, "down");
            // 270 / 4.5 = 60, and (540 - 135) / 4.5 = 90.
            Assert.Equal(new Vector4(60, 90, 0, 0), overlay.GetVector("_A"));
            // B is taken where the button comes up: 1170 / 4.5 = 260, at the same height of 90.
            Mouse(700, 540, "drag");
            Mouse(1170, 540, "drag");
            Mouse(1170, 540, "up");
            Assert.Equal(new Vector4(260, 90, 0, 0), overlay.GetVector("_B"));
            Mouse(720, 765, "down");
            Mouse(720, 765, "up");
            // 720 / 4.5 = 160 and (765 - 135) / 4.5 = 140. Once C is set, the settings panel is
            // shown again.
            Assert.Equal(new Vector4(160, 140, 0, 0), overlay.GetVector("_C"));
            Assert.Contains("Group_Setting shown", Device.Screen());

            Assert.True(Device.Click("Btn_SettingDetectAreaWidth"));
            Assert.True(Device.Type("InputField_ZoneInA", "30"));
            Assert.True(Device.Run("type InputField_ZoneInB 45"));
            Assert.True(Device.Type("InputField_ZoneOutA", "20"));
            // ZoneOutB is left empty, so Okay below sends the points but then asks for the widths.
            Assert.True(Device.Run("type InputField_ZoneOutB"));
            // The two in-zone widths already reach the overlay as rectangle heights, with the
            // rectangles shown, before Okay is pressed.
            Assert.Equal((30f, 45f, 1f), (overlay.GetFloat("_RectAHeightPx"), overlay.GetFloat("_RectBHeightPx"), overlay.GetFloat("_ShowRects")));
            Assert.True(Device.Click("Btn_SettingOkay"));
            // The sent points count y from the image's other edge, as 179 - y: 90 becomes 89 and
            // 140 becomes 39, while x stays the same.
            Assert.Equal("[[60,89],[260,89],[160,39]]", Receive(udp)["Points_ABC"].ToString(Newtonsoft.Json.Formatting.None));
            Message("請輸入進出偵測區域的寬度");

            Assert.True(Device.Click("Btn_OpenSetting"));
            Assert.True(Device.Type("InputField_ZoneOutB", "25"));
            Assert.True(Device.Click("Btn_SettingOkay"));
            // With every width given, Okay sends the widths alone, without the points again, and
            // the rectangles are hidden.
            JObject widths = Receive(udp);
            Assert.Equal("[30,45][20,25]", widths["In_Zone_AB_Width"].ToString(Newtonsoft.Json.Formatting.None) + widths["Out_Zone_AB_Width"].ToString(Newtonsoft.Json.Formatting.None));
            Assert.Null(widths["Points_ABC"]);
            Assert.Equal(0f, overlay.GetFloat("_ShowRects"));
        }

        [Fact]
        public void LoadingScreenFollowsLoadingShort_AndMessageBoxAnswersYesNo()
        {
            Station.Start();
            // The panel is expected to follow the event at once, with no frames run in between.
            Game.EventSystem.Publish(new EventType.LoadingShort { IsEnable = true });
            Assert.Contains("LoadingPanel shown", Device.Screen());
            Game.EventSystem.Publish(new EventType.LoadingShort { IsEnable = false });
            Assert.Contains("LoadingPanel hidden", Device.Screen());

            bool? answer = null;
            // A yes/no box shows Yes and No instead of OK. No calls back with false and closes the
            // box.
            UIMessageBoxComponent.Instance.Show_YesNo("Delete?", yes => answer = yes);
            string screen = Device.Screen();
            Assert.Contains("Btn_Yes button", screen);
            Assert.DoesNotContain("Btn_OK button", screen);
            Assert.True(Device.Click("Btn_No"));
            Assert.False(answer);
            Assert.Contains("MessageBoxPanel hidden", Device.Screen());
        }

        [Fact]
        public void PacketDecoder_PacketSplitAcrossReads_AndTwoPacketsInOneRead()
        {
            var decoder = new PacketDecoder();
            byte[] one = Frame("{\"a\":\"陳\"}"), two = Frame("{\"b\":2}");
            // The packet starts "0211" because its body is 11 UTF-8 bytes, with 陳 taking three.
            // After 1 and then 4 bytes the header is whole but only one body byte has arrived, so
            // nothing decodes.
            decoder.AppendData(one, 1);
            Assert.False(decoder.TryDecode(out _));
            decoder.AppendData(one[1..], 4);
            Assert.False(decoder.TryDecode(out _));
            decoder.AppendData(one[5..], one.Length - 5);
            Assert.True(decoder.TryDecode(out string json));
            Assert.Equal("{\"a\":\"陳\"}", json);
            // A packet decodes only once, and nothing is left behind it.
            Assert.False(decoder.TryDecode(out _));

            byte[] both = new byte[one.Length + two.Length];
            one.CopyTo(both, 0);
            two.CopyTo(both, one.Length);
            // Two packets in one read come out one per TryDecode call, in order.
            decoder.AppendData(both, both.Length);
            Assert.True(decoder.TryDecode(out json));
            Assert.Equal("{\"a\":\"陳\"}", json);
            Assert.True(decoder.TryDecode(out json));
            Assert.Equal("{\"b\":2}", json);
            Assert.False(decoder.TryDecode(out _));
        }
    }
}
