/*
 * Tests StreamLightLBAD (aliased Light) and StreamLBADClient against the topics that LBADInspector
 * serves through the in-process stream service. A new inspector and a new light are built for each
 * test, and the light is initialized in the constructor before any request. Some tests dispose the
 * inspector partway through, which withdraws its topics, to show what a request answers when no
 * peer serves it.
 */
using System;
using System.IO;
using System.Text;
using Aurora.Util;
using AuroraLBAD.Services;
using Stubs;
using Xunit;
using Light = AuroraLBAD.Service.StreamLightLBAD;

namespace AuroraLBAD.Tests
{
    public class StreamTests : IDisposable
    {
        /// <summary>
        /// Only the inspector's stream topics are used here. Port 0 just keeps its TCP listener
        /// from clashing with other tests.
        /// </summary>
        readonly LBADInspector _inspector = new LBADInspector(0);
        readonly Light _light = new Light { _Client = new StreamLightClient("LBAD"), _Sub = new StreamLightSub("LBAD") };
        readonly StreamLBADClient _client = new StreamLBADClient("LBAD");

        public StreamTests() => _light.Initialize();

        public void Dispose() => _inspector.Dispose();

        [Fact]
        public void Light_ReadyStatus()
        {
            Assert.True(_light.SendReadyStatus(Light.eRequestData.Ready_On));
            Assert.True(_light.SendReadyStatus(Light.eRequestData.Ready_Off));
            // Once the inspector is disposed, the topic has no server, the request gets null, and
            // SendReadyStatus returns false.
            _inspector.Dispose();
            Assert.False(_light.SendReadyStatus(Light.eRequestData.Ready_On));
        }

        [Fact]
        public void Light_CellInfo_InspectorGetsTheStructBytes()
        {
            Assert.True(_light.SendCellInfo("LOT_A", "CELL_A", 3, 4680));

            var info = _inspector.CellInfo;
            // The struct is 84 bytes, the 90-byte TCP frame without its first 6 bytes: lot ID at
            // 0, cell ID at 40, recipe at 80 and 4680 at 82, each offset 6 less than in the frame.
            Assert.Equal(84, info.Length);
            Assert.Equal("LOT_A", Encoding.ASCII.GetString(info, 0, 40).TrimEnd('\0'));
            Assert.Equal("CELL_A", Encoding.ASCII.GetString(info, 40, 40).TrimEnd('\0'));
            Assert.Equal(3, BitConverter.ToInt16(info, 80));
            Assert.Equal(4680, BitConverter.ToInt16(info, 82));
        }

        [Fact]
        public void Light_WeldTriggerAndStop()
        {
            Assert.True(_light.SetWeldTriggerOn());
            Assert.True(_light.SendWeldingStop());
        }

        [Fact]
        public void Light_JudgeComplete_MapsDefinedFlagsElseNoResponse()
        {
            // 6003 maps to NG, while 7 has no mapping and gives NO_RESPONSE. With no server, the
            // result is NO_RESPONSE as well.
            _inspector.Judgement = 6003;
            Assert.Equal(Light.eJudgeFlag.NG, _light.CheckJudgeComplete());
            _inspector.Judgement = 7;
            Assert.Equal(Light.eJudgeFlag.NO_RESPONSE, _light.CheckJudgeComplete());
            _inspector.Dispose();
            Assert.Equal(Light.eJudgeFlag.NO_RESPONSE, _light.CheckJudgeComplete());
        }

        [Fact]
        public void Light_FeatureDataIsLogged_AliveIsDropped()
        {
            // PublishFeatureData builds its data from the inspector's CellInfo, so cell info must
            // be sent first. ResultFlag is read at publish time, giving 2.
            _light.SendCellInfo("LOT_F", "CELL_F", 9, 1);
            _inspector.ResultFlag = 2;
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try
            {
                // An alive publication must write nothing at all to the captured console.
                _inspector.PublishAlive();
                Assert.Equal("", log.ToString());
                _inspector.PublishFeatureData();
            }
            finally { Console.SetOut(console); }
            Assert.Contains("LotID LOT_F, CellID CELL_F, RecipeID 9, ResultFlag 2", log.ToString());
        }

        [Fact]
        public void Client_ReadyWeldTriggerAndStop()
        {
            Assert.True(_client.CheckReadyStatus());
            Assert.True(_client.SetWeldTriggerOn());
            Assert.True(_client.SendWeldingStop());
        }

        [Fact]
        public void Client_CellAndLotIDsGoAsText()
        {
            Assert.True(_client.SendCellID(42));
            Assert.True(_client.SendLotID(7));
            // The client sends numbers, and the inspector gets them as text: 42 becomes CELL_ID_42
            // and 7 becomes LOT_ID_7.
            Assert.Equal("CELL_ID_42", _inspector.CellID);
            Assert.Equal("LOT_ID_7", _inspector.LotID);
        }

        [Fact]
        public void Client_JudgeComplete_MapsItsOwnFlagsElseNoResponse()
        {
            // The client maps values with its own enum, so 2 gives NA, while 6000 has no mapping
            // and gives NO_RESPONSE, as it does once the topic has no server.
            _inspector.Judgement = 2;
            Assert.Equal(StreamLBADClient.eJudgeFlag.NA, _client.CheckJudgeComplete());
            _inspector.Judgement = 6000;
            Assert.Equal(StreamLBADClient.eJudgeFlag.NO_RESPONSE, _client.CheckJudgeComplete());
            _inspector.Dispose();
            Assert.Equal(StreamLBADClient.eJudgeFlag.NO_RESPONSE, _client.CheckJudgeComplete());
        }
    }
}
