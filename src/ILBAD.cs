/*
 * Defines the contract for an LBAD device driver: open it with an LBADConfig, track connection,
 * alarm and enable state, send cell or info data, then collect and clear stReceiveData results.
 */
using System.Collections.Generic;
using static AuroraLBAD.Device.LBAD_PILOT;

namespace AuroraLBAD
{
    public interface ILBAD
    {

        int Open(LBADConfig Config);
        void DisConnect();
        bool GetConnected();
        short GetResult();
        int GetAlarm();
        int GetEnable();
        int SendCellData();
        int SendCellData(string strLotID, string strCellID, int nRecipeID, int nModelID);
        /// <summary>
        /// The int return carries the status, and the results are handed back through the out list.
        /// </summary>
        int GetResultDataList(out List<stReceiveData> ResultList);


        int SendInfoData(string strLotID, string strCellID, int nRecipeID, int nModelID);

        void ClearResultDataList();
        void SetReadybyAuto(bool isSeqInitialize);
        bool GetReadybyAuto();
    }
}
