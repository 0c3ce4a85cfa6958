/*
 * Wraps a stream service client around six named request-reply messages, each registered in the
 * constructor with a parser pair. Every public method sends one payload under one message name,
 * logs the reply and reports success by whether any reply came back, not by its value.
 * CheckJudgeComplete differs: it maps the integer reply onto eJudgeFlag and falls back to
 * NO_RESPONSE when the reply is missing or unknown.
 */
using System;
using Aurora.Api.Devices;
using Aurora.Util;

namespace AuroraLBAD.Services
{
    public class StreamLBADClient : StreamClient
    {
        public const string MESSAGE_PC_LBAD_READY_STATUS = "PcLBADReadyStatus";
        public const string MESSAGE_PC_LBAD_WELDING_TRIGGER = "PcLBADWeldingTrigger";
        public const string MESSAGE_PC_LBAD_WELDING_STOP = "PcLBADWeldingStop";
        public const string MESSAGE_PC_LBAD_JUDGEMENT_COMPLETE = "PcLBADJudgementComplete";
        public const string MESSAGE_PC_LBAD_CELL_ID = "PcLBADCellID";
        public const string MESSAGE_PC_LBAD_LOT_ID = "PcLBADLotID";

        public StreamLBADClient(string serviceName) : base(serviceName, null)
        {
            // The first parser of each pair matches what the methods below send, either the int 1
            // or a "CELL_ID_n" or "LOT_ID_n" string, and the second matches the int that every
            // reply is cast to.
            AddParser(MESSAGE_PC_LBAD_READY_STATUS, new StreamNumberParser<int>(), new StreamNumberParser<int>());
            AddParser(MESSAGE_PC_LBAD_WELDING_TRIGGER, new StreamNumberParser<int>(), new StreamNumberParser<int>());
            AddParser(MESSAGE_PC_LBAD_WELDING_STOP, new StreamNumberParser<int>(), new StreamNumberParser<int>());
            AddParser(MESSAGE_PC_LBAD_JUDGEMENT_COMPLETE, new StreamNumberParser<int>(), new StreamNumberParser<int>());
            AddParser(MESSAGE_PC_LBAD_CELL_ID, new StreamStringParser(), new StreamNumberParser<int>());
            AddParser(MESSAGE_PC_LBAD_LOT_ID, new StreamStringParser(), new StreamNumberParser<int>());
        }

        public bool CheckReadyStatus()
        {
            // The payload is always the constant 1, and the reply value is only logged, so any
            // non-null reply yields true.
            var Data = 1;
            var Result = RequestNReply(Data, MESSAGE_PC_LBAD_READY_STATUS);

            if (Result != null)
            {
                // Unboxing to int throws if the reply is not a boxed int, so a reply of another
                // type ends in an exception rather than in false.
                var stResult = (int)Result;
                _Log.I($"Stream {MESSAGE_PC_LBAD_READY_STATUS} Reply Result : {stResult}", "CheckReadyStatus");
                return true;
            }
            else
            {
                _Log.E($"Stream {MESSAGE_PC_LBAD_READY_STATUS} reply is null!", "CheckReadyStatus");
            }

            return false;
        }

        public bool SendCellID(int cellId)
        {
            // The int is formatted into a string, so cellId 42 sends "CELL_ID_42" and -5 sends
            // "CELL_ID_-5", matching the string parser registered for this message.
            var Data = $"CELL_ID_{cellId}";
            var Result = RequestNReply(Data, MESSAGE_PC_LBAD_CELL_ID);

            if (Result != null)
            {
                var stResult = (int)Result;
                _Log.I($"Stream {MESSAGE_PC_LBAD_CELL_ID} Reply Result : {stResult}", "SendCellID");
                return true;
            }
            else
            {
                _Log.E($"Stream {MESSAGE_PC_LBAD_CELL_ID} reply is null!", "SendCellID");
            }

            return false;
        }

        public bool SendLotID(int lotId)
        {
            // Built the same way as the cell ID, so lotId 7 sends "LOT_ID_7".
            var Data = $"LOT_ID_{lotId}";
            var Result = RequestNReply(Data, MESSAGE_PC_LBAD_LOT_ID);

            if (Result != null)
            {
                var stResult = (int)Result;
                _Log.I($"Stream {MESSAGE_PC_LBAD_LOT_ID} Reply Result : {stResult}", "SendLotID");
                return true;
            }
            else
            {
                _Log.E($"Stream {MESSAGE_PC_LBAD_LOT_ID} reply is null!", "SendLotID");
            }

            return false;
        }

        public bool SetWeldTriggerOn()
        {
            // Like CheckReadyStatus, the result reflects only whether a reply arrived, not whether
            // the trigger took effect.
            var Data = 1;
            var Result = RequestNReply(Data, MESSAGE_PC_LBAD_WELDING_TRIGGER);

            if (Result != null)
            {
                var stResult = (int)Result;
                _Log.I($"Stream {MESSAGE_PC_LBAD_WELDING_TRIGGER} Reply Result : {stResult}", "SetWeldTriggerOn");
                return true;
            }
            else
            {
                _Log.E($"Stream {MESSAGE_PC_LBAD_WELDING_TRIGGER} reply is null!", "SetWeldTriggerOn");
            }

            return false;
        }

        public bool SendWeldingStop()
        {
            var Data = 1;
            var Result = RequestNReply(Data, MESSAGE_PC_LBAD_WELDING_STOP);

            if (Result != null)
            {
                var stResult = (int)Result;
                _Log.I($"Stream {MESSAGE_PC_LBAD_WELDING_STOP} Reply Result : {stResult}", "SendWeldingStop");
                return true;
            }
            else
            {
                _Log.E($"Stream {MESSAGE_PC_LBAD_WELDING_STOP} reply is null!", "SendWeldingStop");
            }

            return false;
        }

        public eJudgeFlag CheckJudgeComplete()
        {
            var Data = 1;
            var Result = RequestNReply(Data, MESSAGE_PC_LBAD_JUDGEMENT_COMPLETE);

            if (Result != null)
            {
                var stResult = (int)Result;
                _Log.I($"Stream {MESSAGE_PC_LBAD_JUDGEMENT_COMPLETE} Reply Result : {stResult}", "CheckJudgeComplete");

                // Only -1 through 4 are defined, so a reply of 7 is logged as abnormal and yields
                // NO_RESPONSE, while a reply of -1 passes this check and returns NO_RESPONSE as
                // well, which callers cannot tell apart from a missing reply.
                if (Enum.IsDefined(typeof(eJudgeFlag), stResult))
                {
                    return (eJudgeFlag)stResult;
                }
                else
                {
                    _Log.E($"Stream {MESSAGE_PC_LBAD_JUDGEMENT_COMPLETE} reply is abnormal value : {stResult}!", "CheckJudgeComplete");
                }
            }
            else
            {
                _Log.E($"Stream {MESSAGE_PC_LBAD_JUDGEMENT_COMPLETE} reply is null!", "CheckJudgeComplete");
            }

            // Reached both when the reply is null and when it is an undefined number.
            return eJudgeFlag.NO_RESPONSE;
        }

        /// <summary>
        /// The values 0 to 4 are passed through unchanged from the reply integer, and NO_RESPONSE
        /// (-1) is what CheckJudgeComplete returns when no usable reply arrives.
        /// </summary>
        public enum eJudgeFlag
        {
            NO_RESPONSE = -1,
            OK = 0,
            NG = 1,
            NA = 2,
            FAILED = 3,
            ERROR = 4
        }
    }
}
