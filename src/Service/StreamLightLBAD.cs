/*
 * Talks to an inspection device over two channels: a request/reply client (_Client) and a
 * subscription channel (_Sub). Initialize registers a parser for every topic and attaches
 * OnSubscribe, so both properties must be assigned and Initialize called before any request method
 * runs. Each request method sends one value under its topic through RequestNReply, logs the reply
 * and the elapsed time, and treats a null reply as failure. Cell info is first packed into a fixed
 * 84-byte block by MakeInfoData and StructToBytes. Messages arriving through the subscription are
 * only logged.
 */
using Aurora.Api;
using Aurora.Api.Devices;
using Aurora.Util;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace AuroraLBAD.Service
{
    public partial class StreamLightLBAD
    {
        /// <summary>
        /// 갭필 검사기 Log
        /// </summary>
        private static readonly Logger Log = new Logger("StreamLightLBAD");

        /// <summary>
        /// Stream Client 
        /// </summary>
        public StreamLightClient _Client { get; set; }
        /// <summary>
        /// Stream Sub
        /// </summary>
        public StreamLightSub _Sub { get; set; }

        /// <summary>
        /// Topics used with _Client; each request method sends under one of these, and Initialize
        /// gives each a request and a reply parser.
        /// </summary>
        public const string MESSAGE_PC_LBAD_READY_STATUS = "PcLBADReadyStatus";     // 갭필 검사기 상태 체크 요청
        public const string MESSAGE_PC_LBAD_WELDING_TRIGGER = "PcLBADWeldingTrigger";       // 카메라 Trigger On (용접 시작)
        public const string MESSAGE_PC_LBAD_WELDING_STOP = "PcLBADWeldingStop";     // 용접 종료 Stop
        public const string MESSAGE_PC_LBAD_JUDGEMENT_COMPLETE = "PcLBADJudgementComplete";     // 판정완료 값 수신
        public const string MESSAGE_PC_LBAD_CELL_INFO = "PcLBADCellinfo";     // Cell정보 전송    
        /// <summary>
        /// Topics received through _Sub and dispatched to OnSubscribe.
        /// </summary>
        public const string MESSAGE_LBAD_FEATURE_DATA = "LBADFeatureData";     // 검사데이터 수신
        public const string MESSAGE_LBAD_RAW_DATA = "LBADRawData";     // 카메라 Raw Data 수신 테스트
        public const string MESSAGE_LBAD_ALIVE = "LBADAlive";     // Alive         

        public Int16 LBADAlive { get; set; }

        /// <summary>
        /// Values sent as request payloads; a caller picks Ready_Off or Ready_On for
        /// SendReadyStatus, while each other value is fixed by the method that sends it.
        /// </summary>
        public enum eRequestData
        {
            Ready_Off = 1000,
            Ready_On = 1001,
            Welding_Trigger = 4000,
            Welding_Stop = 5000,
            Judge_Complete = 6000
        }

        /// <summary>
        /// Judgement codes accepted from the judgement-complete reply; NO_RESPONSE is also returned
        /// locally when the reply is missing or unlisted.
        /// </summary>
        public enum eJudgeFlag
        {
            NO_RESPONSE = -1,
            OK = 6000,
            WARNING = 6001,
            NA = 6002,
            NG = 6003,
            ERROR = 6004
        }

        /// <summary>
        /// Packed by MakeInfoData into 84 bytes: two 40-byte ASCII fields, then two 16-bit numbers,
        /// with no padding because every field aligns on two bytes.
        /// </summary>
        public unsafe struct stCellInfoData
        {
            public fixed byte chLotID[40];
            public fixed byte chCellID[40];
            public Int16 nRecipeID;
            public Int16 nModelID;
        }

        /// <summary>
        /// Deserialized from JSON on the raw-data topic; OnSubscribe has no case for this topic.
        /// </summary>
        public class LBAD_Raw_Data
        {
            public int  ChannelSize { get; set; }
            public int  BeadSize { get; set; }
        }
        /// <summary>
        /// Deserialized from JSON on the feature-data topic; unlike the socket record in
        /// LBAD_PILOT, it carries one value per statistic rather than four.
        /// </summary>
        public class LBAD_Feature_Data
        {
            public string LotID { get; set; }
            public string CellID { get; set; }
            public short RecipeID { get; set; }
            public Int16 ResultFlag { get; set; }
            public double Avg { get; set; }
            public double Min { get; set; }
            public double Max { get; set; }
            public double Stddev { get; set; }
            public double RateDifference { get; set; }
            public double CenterX { get; set; }
            public double CenterY { get; set; }
            public double Circularity { get; set; }
            public double OuterDiameter { get; set; }
        }

        /// <summary>
        /// _Client and _Sub must be assigned first, or the first AddParser call throws
        /// NullReferenceException; calling this twice attaches OnSubscribe twice, so each
        /// subscribed message would be handled twice.
        /// </summary>
        public void Initialize()
        {
            _Client.AddParser(MESSAGE_PC_LBAD_READY_STATUS, new StreamNumberParser<int>(), new StreamNumberParser<int>());
			_Client.AddParser(MESSAGE_PC_LBAD_WELDING_TRIGGER, new StreamNumberParser<int>(), new StreamNumberParser<int>());
			_Client.AddParser(MESSAGE_PC_LBAD_WELDING_STOP, new StreamNumberParser<int>(), new StreamNumberParser<int>());
			_Client.AddParser(MESSAGE_PC_LBAD_JUDGEMENT_COMPLETE, new StreamNumberParser<int>(), new StreamNumberParser<int>());
			// Cell info is sent as a byte block, so its first parser differs from the numeric ones
			// above; the replies on every client topic are parsed as numbers.
			_Client.AddParser(MESSAGE_PC_LBAD_CELL_INFO, new StreamStringParser(), new StreamNumberParser<int>());
			_Sub.AddParser(MESSAGE_LBAD_ALIVE, new StreamJsonParser<int>());
			_Sub.AddParser(MESSAGE_LBAD_FEATURE_DATA, new StreamJsonParser<LBAD_Feature_Data>());
			_Sub.AddParser(MESSAGE_LBAD_RAW_DATA, new StreamJsonParser<LBAD_Raw_Data>());
			// Only subscription messages reach OnSubscribe; replies on client topics come back
			// directly as the return value of RequestNReply.
			_Sub.Subscribed += OnSubscribe;
		}

        List<LBAD_Feature_Data> LBADFeatureDataList = new List<LBAD_Feature_Data>();
        List<LBAD_Raw_Data> LBADRawDataList = new List<LBAD_Raw_Data>();

        /// <summary>
        /// Returns true for any non-null reply; the number in the reply is logged but not compared
        /// with the request.
        /// </summary>
        public bool SendReadyStatus(eRequestData data)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            Log.I("StreamLight PcLBADReadyStatus Request", "SendReadyStatus");

            // A null reply is the only failure this method detects.
            object reply = _Client.RequestNReply(data, MESSAGE_PC_LBAD_READY_STATUS);

            if (reply != null)
            {
                int Replydata = (int)reply;
                Log.I("StreamLight " + MESSAGE_PC_LBAD_READY_STATUS + " Reply Result : " + Replydata, "SendReadyStatus");
                sw.Stop();
                Log.I("StreamLight " + MESSAGE_PC_LBAD_READY_STATUS + " Complete time : " + sw.ElapsedMilliseconds, "SendReadyStatus");
            }
            else
            {
                Log.E("StreamLight PcLBADReadyStatus reply is null!", "SendReadyStatus");
                sw.Stop();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the reply is a boxed int; its value is logged, not checked.
        /// </summary>
        public bool SendCellInfo(string lotID, string cellID, int recipeNo, int modelID)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            byte[] SendString;
            // Builds the 84-byte payload; MakeInfoData cuts IDs to 40 characters and zero-fills
            // shorter ones.
            MakeInfoData(lotID, cellID, recipeNo, modelID, out SendString);
            object reply = _Client.RequestNReply(SendString, MESSAGE_PC_LBAD_CELL_INFO);

            if (reply != null)
            {
                // The numeric reply parser gives the result code.
                if (reply is int subCode)
                {
                    Log.I("StreamLight " + MESSAGE_PC_LBAD_CELL_INFO + " Reply Result : " + subCode, "SendCellInfo");
                    sw.Stop();
                    Log.I("StreamLight " + MESSAGE_PC_LBAD_CELL_INFO + " Complete time : " + sw.ElapsedMilliseconds, "SendCellInfo");
                    return true;
                }
            }
            else
            {
                Log.E("StreamLight PcLBADCellinfo reply is null!", "SendCellInfo");
                sw.Stop();
                return false;
            }
            // Reached when the reply is not a number, which counts as failure.
            return false;
        }

        /// <summary>
        /// Sends Welding_Trigger (4000); as in SendReadyStatus, success means only that a reply
        /// arrived.
        /// </summary>
        public bool SetWeldTriggerOn()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            object reply = _Client.RequestNReply(eRequestData.Welding_Trigger, MESSAGE_PC_LBAD_WELDING_TRIGGER);

            if (reply != null)
            {
                int Replydata = (int)reply;
                Log.I("StreamLight " + MESSAGE_PC_LBAD_WELDING_TRIGGER + " Reply Result : " + Replydata, "SetWeldTriggerOn");
                sw.Stop();
                Log.I("Stream " + MESSAGE_PC_LBAD_WELDING_TRIGGER + " Complete time : " + sw.ElapsedMilliseconds, "SetWeldTriggerOn");
                return true;
            }
            else
            {
                Log.E("StreamLight PcLBADWeldingTrigger reply is null!", "SetWeldTriggerOn");
                sw.Stop();
                return false;
            }
        }

        /// <summary>
        /// Sends Welding_Stop (5000) and treats any non-null reply as success.
        /// </summary>
        public bool SendWeldingStop()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            object reply = _Client.RequestNReply(eRequestData.Welding_Stop, MESSAGE_PC_LBAD_WELDING_STOP);

            if (reply != null)
            {
                int Replydata = (int)reply;
                Log.I("StreamLight " + MESSAGE_PC_LBAD_WELDING_STOP + " Reply Result : " + Replydata, "SendWeldingStop");
                sw.Stop();
                Log.I("Stream " + MESSAGE_PC_LBAD_WELDING_STOP + " Complete time : " + sw.ElapsedMilliseconds, "SendWeldingStop");
                return true;
            }
            else
            {
                Log.E("StreamLight PcLBADWeldingStop reply is null!", "SendWeldingStop");
                return false;
            }
        }

        /// <summary>
        /// Maps the numeric reply onto eJudgeFlag. For example, 6003 returns NG, while 6005 is
        /// logged as abnormal and returns NO_RESPONSE.
        /// </summary>
        public eJudgeFlag CheckJudgeComplete()
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            object reply = _Client.RequestNReply(eRequestData.Judge_Complete, MESSAGE_PC_LBAD_JUDGEMENT_COMPLETE);

            if (reply != null)
            {
                int subCode = (int)reply;
                Log.I("StreamLight " + MESSAGE_PC_LBAD_JUDGEMENT_COMPLETE + " Reply Result : " + subCode, "CheckJudgeComplete");

                // IsDefined checks the int against every enum value, so a reply of -1 also passes
                // and comes back as NO_RESPONSE.
                if (Enum.IsDefined(typeof(eJudgeFlag), subCode))
                {
                    sw.Stop();
                    Log.I("Stream " + MESSAGE_PC_LBAD_JUDGEMENT_COMPLETE + " Complete time : " + sw.ElapsedMilliseconds, "CheckJudgeComplete");
                    return (eJudgeFlag)subCode;
                }
                else
                {
                    Log.E("StreamLight " + MESSAGE_PC_LBAD_JUDGEMENT_COMPLETE + " reply is abnormal value : " + subCode + "!", "CheckJudgeComplete");
                    sw.Stop();
                }
            }
            else
            {
                Log.E("StreamLight PcLBADJudgementComplete reply is null!", "CheckJudgeComplete");
                sw.Stop();
            }
            // NO_RESPONSE unless the reply maps to a defined flag.
            return eJudgeFlag.NO_RESPONSE;
        }
        
        /// <summary>
        /// Each ID is cut to its first 40 characters and encoded as ASCII, so any non-ASCII
        /// character becomes '?'. The new struct starts zeroed, so a shorter ID leaves trailing
        /// zero bytes, while a 40-character ID fills its field with no terminating zero.
        /// </summary>
        unsafe void MakeInfoData(string lotID, string cellID, int recipeNo, int modelID, out byte[] SendString)
        {
            stCellInfoData stData = new stCellInfoData();
            Encoding.ASCII.GetBytes(lotID.AsSpan(0, Math.Min(lotID.Length, 40)), new Span<byte>(stData.chLotID, 40));
            Encoding.ASCII.GetBytes(cellID.AsSpan(0, Math.Min(cellID.Length, 40)), new Span<byte>(stData.chCellID, 40));
            // The casts keep only the low 16 bits, so a recipe number of 70000 is sent as 4464.
            stData.nRecipeID = (Int16)recipeNo;
            stData.nModelID = (Int16)modelID;

            SendString = StructToBytes(stData);
        }

        /// <summary>
        /// Copies the struct's marshaled layout into a new array through unmanaged memory; the
        /// finally block frees that memory even if marshaling throws.
        /// </summary>
        public static byte[] StructToBytes<T>(T structure) where T : struct
        {
            int size = Marshal.SizeOf(typeof(T));
            byte[] bytes = new byte[size];
            IntPtr ptr = Marshal.AllocHGlobal(size);
            try
            {
                Marshal.StructureToPtr(structure, ptr, true);
                Marshal.Copy(ptr, bytes, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return bytes;
        }
        /// <summary>
        /// This handler is static, so it can reach only the static Log, not the instance lists.
        /// Alive messages are ignored and raw-data messages match no case, so feature data is the
        /// only topic that has any effect, and it is only logged.
        /// </summary>
        static void OnSubscribe(string from, string topic, object data)
        {
            switch (topic)
            {
                case MESSAGE_LBAD_ALIVE:
                    break;

                case MESSAGE_LBAD_FEATURE_DATA:
                    LBAD_Feature_Data LBADFeatureData = data as LBAD_Feature_Data;
                    Log.I("StreamLight LBAD Feature Data : " 
                          + $"LotID {LBADFeatureData.LotID}, CellID {LBADFeatureData.CellID}, RecipeID {LBADFeatureData.RecipeID}, ResultFlag {LBADFeatureData.ResultFlag}, "
                          + $"Avg {LBADFeatureData.Avg}, Min {LBADFeatureData.Min}, Max {LBADFeatureData.Max}, Stddev {LBADFeatureData.Stddev}, "
                          + $"RateDifference {LBADFeatureData.RateDifference}, CenterX {LBADFeatureData.CenterX}, CenterY {LBADFeatureData.CenterY}, "
                          + $"Circularity {LBADFeatureData.Circularity}, OuterDiameter {LBADFeatureData.OuterDiameter}"
                          , "OnSubscribe");

                    break;
            }
        }
    }
}
