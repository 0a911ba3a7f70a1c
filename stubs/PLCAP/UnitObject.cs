// Stand-in for the vendor's PLC library PLCAP: one unit of the WMX PLC device, its cells' data kept in memory.
using System;
using System.Collections.Generic;

namespace PLCAP
{
    public class UnitObject
    {
        public enum EventType : byte
        {
            TransferIn = 0,
            TransferOut = 1,
            Insert = 2,
            InsertOut = 3,
            InfoChange = 4
        }

        public struct VacuumInfo
        {
            public bool Valve;
        }

        private readonly int num;
        private readonly Dictionary<int, string>[] data;

        public UnitObject(int Num, int DataNum, string Remarks)
        {
            num = Num;
            this.DataNum = DataNum;
            this.Remarks = Remarks;
            Vacuum = new VacuumInfo[DataNum];
            data = new Dictionary<int, string>[DataNum];
            for (int i = 0; i < DataNum; i++)
            {
                data[i] = new Dictionary<int, string>();
            }
        }

        public event Action<object, EventType, int, int, string[]> Change;

        public int DataNum { get; }

        public VacuumInfo[] Vacuum { get; }

        public string Remarks { get; set; }

        public string get_Data(int Cell, int No) => data[Cell].TryGetValue(No, out string Value) ? Value : "";

        public void set_Data(int Cell, int No, string Value) => data[Cell][No] = Value;

        public void RaiseChange(EventType Type, int No, string[] ExData) => Change?.Invoke(this, Type, num, No, ExData);
    }
}
