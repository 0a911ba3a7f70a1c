// Stand-in for the vendor's PLC library PLCAP: the WMX PLC device's alarm reports.
using System;

namespace PLCAP
{
    public class Alm
    {
        public struct AlmStructure
        {
            public string UnitID;
            public int ALID;
            public int ALCD;
            public string Content_CN;
            public string Content_EN;
            public string Remarks;
            public DateTime Date;
            public int ADDR;
            public int State;
        }

        public event Action<AlmStructure> AlmReport;

        public void RaiseAlmReport(AlmStructure e) => AlmReport?.Invoke(e);
    }
}
