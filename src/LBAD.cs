using System.Collections.Generic;
using Aurora.Api;
using Aurora.Api.Devices;
using AuroraLBAD.Device;

namespace AuroraLBAD
{
    /// <summary>
    /// LBAD Check 장비  (Standalone)
    /// </summary>
    public class LBAD : Aurora.Api.Device
    {
        /// <summary>
        /// 장비 인터페이스
        /// </summary>
        ILBAD _ILBAD;
        /// <summary>
        /// LBAD Config 
        /// </summary>
        public LBADConfig Config { get; set; }
        protected Logger Log = new Logger("LBAD");

        /// <summary>
        /// LBAD 생성자
        /// </summary>
        public LBAD(string deviceId) : base()
        {
            DeviceId = deviceId;
            // The simulation flag is passed to the device object once, at construction, so it must
            // already be set when this constructor runs.
            _ILBAD = new LBAD_PILOT(deviceId, IsSimul);
        }
        /// <summary>
        /// 장비 착공
        /// </summary>
        protected override int DoActivate(IDeviceConfig config)
        {
            // The config is stored even in simulation, so Config is set whenever activation
            // happens.
            Config = config as LBADConfig;
            // In simulation no connection is opened and activation always reports success.
            if (IsSimul) return 0;

            if (_ILBAD == null) return -1;

            // The return value of the socket connect becomes the activation result.
            return _ILBAD.Open(Config);
        }
        /// <summary>
        /// 장비 해제
        /// </summary>
        protected override int DoDeactivate()
        {
            // Disconnect runs in simulation too; the device object ignores it when Open never
            // stored a socket config.
            if (_ILBAD != null)
            {
                _ILBAD.DisConnect();
            }

            return 0;
        }
        /// <summary>
        /// Cell 정보 전송
        /// </summary>
        public int SendCellData()
        {
            // -17000 is the code every call here returns when the device is not activated.
            if (!IsActivated) return -17000;

            if (IsSimul) return 0;
            return _ILBAD.SendCellData();
        }
        /// <summary>
        /// Cell 정보 전송
        /// </summary>
        public int SendCellData(string strLotID ,string strCellID, int nRecipeID, int nModelID)
        {
            if (!IsActivated) return -17000;

            if (IsSimul) return 0;
            return _ILBAD.SendCellData(strLotID, strCellID, nRecipeID, nModelID);
        }
        /// <summary>
        /// 동작 결과 반환
        /// 이전 동작의 결과값 반환
        /// </summary>
        public int GetResult(out short result)
        {
            
            if (!IsActivated)
            {
                // On this failure path the result is -1, as when no record has been received yet.
                result = -1;
                return -17000;
            }
            // This is not skipped in simulation. It returns the result flag of the newest received
            // record, or -1 as both result and return code when none has arrived.
            result = _ILBAD.GetResult();
            return result == -1 ? -1 : 0;
        }

        public int GetResultDataList(out List<LBAD_PILOT.stReceiveData> ResultList)
        {
            if (!IsActivated)
            {
                ResultList = null;
                return -17000;
            }
            // The caller gets the same list the receive handler appends to, so clearing it or
            // receiving more data changes what the caller holds; lock it while iterating.
            return _ILBAD.GetResultDataList(out ResultList);
        }


        /// <summary>
        /// 장비 SW 개방
        /// </summary>
        public int Open(LBADConfig Config)
        {
            // Unlike DoActivate, this does not store the config and does not check activation.
            if (Config == null) return -1;
            if (IsSimul) return 0;
            return _ILBAD.Open(Config);
        }
        /// <summary>
        /// 장비 SW 연결 해제
        /// </summary>
        public void DisConnect()
        {
            if (!IsActivated) return;
            _ILBAD.DisConnect();
        }
        /// <summary>
        /// 장비 연결상태 조회
        /// </summary>
        public bool GetConnected()
        {
            if (!IsActivated) return false;
            if (IsSimul) return true;
            return _ILBAD.GetConnected();
        }
        /// <summary>
        /// 데이터 셋팅
        /// 장비 실행
        /// </summary>
        public int SendInfoData(string strLotID, string strCellID, int nRecipeID, int nModelID) 
        {
            if (!IsActivated)
                return -17000;
            // Unlike SendCellData, this has no simulation bypass, so in simulation it still goes
            // to the device object.
            return _ILBAD.SendInfoData(strLotID, strCellID, nRecipeID, nModelID);
        }

        /// <summary>
        /// 수신 결과 List 초기화
        /// </summary>
        public void ClearResultDataList()
        {
            if (!IsActivated) return;
            _ILBAD.ClearResultDataList();
        }
        public void SetReadybyAuto(bool isSeqInitialize)
        {
            if (!IsActivated) return;
            _ILBAD.SetReadybyAuto(isSeqInitialize);
        }
        public bool GetReadybyAuto()
        {
            if (!IsActivated) return false;
            return _ILBAD.GetReadybyAuto();
        }
    }
}
