using Aurora.Api;
using Aurora.Api.Devices;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;


namespace AuroraLBAD.Device
{
    public partial class LBAD_PILOT : SocketConn, ILBAD
    {

        private SocketConnConfig config;
        private bool IsSimul;
        protected Logger Log = new Logger("LBAD_PILOT");
        /// <summary>
        /// Set by the sequence. True means initial ready was completed in auto mode, false means
        /// manual mode.
        /// </summary>
        private bool IsReadyStatusbyAuto;       //Seq 초기 준비 완료 여부 =true : AutoMode, =false : ManualMode
        /// <summary>
        /// Every received frame is appended here until ClearResultDataList is called. Nothing else
        /// trims it. Access to it is locked on the list itself.
        /// </summary>
        public List<stReceiveData> lsResultdata;
        /// <summary>
        /// Received bytes not yet making a whole 258-byte frame.
        /// </summary>
        private List<byte> lsReceiveBuffer = new List<byte>();

        #region 송수신 구조체 생성
        /// <summary>
        /// Pack = 1 removes padding, giving 4+2+40+40+2+2 = 90 bytes on the wire.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct stSendData
        {
            public int nBodySize;
            public Int16 nCmd;               
            public fixed byte chLotID[40];
            public fixed byte chCellID[40];
            public Int16 nRecipeID;
            public Int16 nModelID;
        }

        /// <summary>
        /// Packed size is 90 header bytes + 4 arrays × 4 doubles × 8 = 128, plus 5 doubles × 8 =
        /// 40, for 258 bytes. OnReceive depends on this number.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public unsafe struct stReceiveData
        {
            public int nBodySize;
            public Int16 nCmd;
            public fixed byte chLotID[40];
            public fixed byte chCellID[40];
            public Int16 nRecipeID;
            public Int16 nResultFlag;
            public fixed double arrAverage[4];
            public fixed double arrMin[4];
            public fixed double arrMax[4];
            public fixed double arrStdev[4];
            public double dRateDifference;
            public double dCenterX;
            public double dCenterY;
            public double dCircularity;
            public double dOuterDiameter;
        }
        #endregion
        /// <summary>
        /// Command codes go in nCmd: 10 for cell info sent to the inspector, 20 for the result
        /// report it returns.
        /// </summary>
        const Int16 cmdSendInfo = 10;  // LotID, CellID, Recipe No 전송
        const Int16 cmdJobResultReport = 20;    // LotID, CellID, Recipe No, 판정결과 LBAD로 회신

        public LBAD_PILOT(string deviceid, bool isSimul) : base(deviceid, isSimul, SocketProtocol.TCP)
        {
            IsSimul = isSimul;
            lsResultdata = new List<stReceiveData>();
        }

        #region LBAD Interface
        /// <summary>
        /// LBAD 장비 초기화
        /// </summary>
        /// <returns></returns>
        public int Open(LBADConfig Config)
        {
            if (Config == null) return -1;
            if (IsSimul) return 0;

            // A non-socket ConnConfig becomes null here, and Connect receives null.
            config = Config.ConnConfig as SocketConnConfig;
            // A partial frame left from an earlier connection must not join the new stream.
            lsReceiveBuffer.Clear();

            return Connect(config);
        }

        /// <summary>
        /// LBAD 장비 연결 해제
        /// </summary>
        public void DisConnect()
        {
            // config stays null unless Open got past the simulation check, so Close is only called
            // after a real Open.
            if (config == null) return;
            Close();
        }

        /// <summary>
        /// 장비 SW와 소켓연결 상태 조회
        /// </summary>
        /// <returns></returns>
        public bool GetConnected()
        {
            if (IsSimul) return true;
            return IsConnected();
        }
        /// <summary>
        /// 실행 결과 반환
        /// 이전 결과 반환        
        /// </summary>
        public short GetResult()
        {
            // -1 when no record has been received yet.
            if (GetResultData(out stReceiveData ReceiveData) != 0) return -1;

            return ReceiveData.nResultFlag;
        }

        public int GetAlarm()
        {
            return 0;
        }

        public int GetEnable()
        {
            return 0;
        }

        /// <summary>
        /// LBAD에 Cell 정보 전송
        /// </summary>
        public int SendCellData()
        {
            // Fixed test identifiers, for sending without real lot or cell data.
            return SendInfoData("TEST_LOT_01", "TEST_CELL_01", 1, 4680);
        }

        public int SendCellData(string strLotID, string strCellID, int nRecipeID, int nModelID)
        {
            return SendInfoData(strLotID, strCellID, nRecipeID, nModelID);
        }

        /// <summary>
        /// LotID, CellID, Recipe No, Model 전송
        /// </summary>
        public unsafe int SendInfoData(string strLotID, string strCellID, int nRecipeID, int nModelID)
        {
            stSendData stData = new stSendData();
            stData.nCmd = cmdSendInfo;
            Encoding.ASCII.GetBytes(strLotID.AsSpan(0, Math.Min(strLotID.Length, 40)), new Span<byte>(stData.chLotID, 40));
            Encoding.ASCII.GetBytes(strCellID.AsSpan(0, Math.Min(strCellID.Length, 40)), new Span<byte>(stData.chCellID, 40));
            stData.nRecipeID = (Int16)nRecipeID;
            stData.nModelID = (Int16)nModelID;

            return Send(StructureToByte(stData));
        }
        #endregion

        protected override void OnReceive(object sender, AsyncSocketReceiveEventArgs e)
        {
            byte[] ReceiveData = e.ReceiveData;
            // TCP may split a frame across reads or join several in one: the bytes are buffered,
            // each whole 258-byte frame becomes one record and a partial one waits for the rest.
            if (ReceiveData == null) return;
            lsReceiveBuffer.AddRange(ReceiveData);
            while (lsReceiveBuffer.Count >= 258)
            {
                byte[] newReceive = new byte[258];
                // 258 bytes are copied so the buffer length equals the packed struct size
                // that BytesToObject checks.
                lsReceiveBuffer.CopyTo(0, newReceive, 0, 258);
                lsReceiveBuffer.RemoveRange(0, 258);

                stReceiveData recData = BytesToObject(newReceive);
                lock (lsResultdata) lsResultdata.Add(recData);
            }
        }

        /// <summary>
        /// 리스트 의 가장 마지막 요소 읽기
        /// </summary>
        /// <param name="ReceiveData"></param>
        /// <returns></returns>
        public int GetResultData(out stReceiveData ReceiveData)
        {
            lock (lsResultdata)
            {
                if (lsResultdata.Count > 0)
                {
                    // Returns the newest record. Older ones stay in the list.
                    ReceiveData = lsResultdata.Last();
                    return 0;
                }
                else
                {
                    ReceiveData = new stReceiveData();
                    // -1000000 signals an empty list. The out value is still a zeroed struct, so
                    // callers must check the return code.
                    return -1000000;
                }
            }
        }

        /// <summary>
        /// 리스트 반환하기
        /// </summary>
        /// <param name="ResultList"></param>
        /// <returns></returns>
        public int GetResultDataList(out List<stReceiveData> ResultList)
        {
            // This is the same list instance, not a copy: lock it while iterating.
            ResultList = lsResultdata;
            return 0;
        }

        public void ClearResultDataList()
        {
            if(lsResultdata != null)
            {
                lock (lsResultdata) lsResultdata.Clear();
            }
        }

        #region To Byte New
        byte[] StructureToByte(stSendData stData)
        {
            int rawDataSize = Marshal.SizeOf(typeof(stSendData));
            byte[] rawDatas = new byte[rawDataSize];

            IntPtr ptr = Marshal.AllocHGlobal(rawDataSize);
            // true tells the marshaler to free prior contents, but the block was just allocated.
            Marshal.StructureToPtr(stData, ptr, true);

            Marshal.Copy(ptr, rawDatas, 0, rawDataSize);
            Marshal.FreeHGlobal(ptr);

            return rawDatas;
        }
        #endregion
        #region 바이트 전송
        private stReceiveData BytesToObject(byte[] data)
        {
            IntPtr ptr = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, ptr, data.Length);
            stReceiveData datagram = (stReceiveData)Marshal.PtrToStructure(ptr, typeof(stReceiveData));
            Marshal.FreeHGlobal(ptr);
            // A size mismatch yields a zeroed record, and that record is still added to the list.
            // From OnReceive the input is always exactly 258 bytes.
            if (Marshal.SizeOf(datagram) != data.Length)
            {
                return new stReceiveData();
            }
            return datagram;
        }
        #endregion

        public void SetReadybyAuto(bool isSeqInitialize)        // AutoSeqChangeMode
        {
            if (isSeqInitialize)
            {
                IsReadyStatusbyAuto = true;
                Log.I(String.Format("LBAD IsReadyStatusbyAuto : {0}", IsReadyStatusbyAuto), "SetReadybyAuto");
            }
            else
            {
                IsReadyStatusbyAuto = false;
                Log.I(String.Format("LBAD IsReadyStatusbyAuto : {0}", IsReadyStatusbyAuto), "SetReadybyAuto");
			}
        }

        public bool GetReadybyAuto()
        {
            return IsReadyStatusbyAuto;
        }
    }
}
