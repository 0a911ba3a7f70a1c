/*
 * Walks through IPLCManager end to end. It attaches a printing handler to each manager event,
 * initializes the manager and writes and reads job and unit data for several cells. It then fires
 * device-side changes through the static PLC class and reads the manager's current-state
 * properties. Each handler releases a semaphore, and the main thread waits on it after every step
 * that should raise an event, so event output comes before the next step's output.
 */
using Garretor.Middleware;
using Garretor.Middleware.Entities;
using Garretor.Middleware.PLCWmx;
using PLCAP;
using System;
using System.Threading;

namespace Garretor.Middleware.PLCWmx.Example
{
    /// <summary>
    /// Job数据，从数据索引0开始存放
    /// </summary>
    public struct JobData : IJobInfo
    {
        public string JobId;
        public int Count;
    }

    /// <summary>
    /// Unit数据，从数据索引100开始存放
    /// </summary>
    public struct CellData
    {
        public string Recipe;
        public double Temperature;
    }

    public static class Program
    {
        /// <summary>
        /// Starts at zero, so each WaitEvent blocks until some handler has released once; a release
        /// from an event nobody waited for stays counted and satisfies the next wait early.
        /// </summary>
        static readonly SemaphoreSlim Received = new(0);

        /// <summary>
        /// 事件在其它线程上到达：打印后通知主线程
        /// </summary>
        static void Print(string Text)
        {
            Console.WriteLine(Text);
            Received.Release();
        }

        static void WaitEvent()
        {
            // On a three-second timeout it only prints a note, so a missing event does not stop
            // the remaining steps.
            if (!Received.Wait(TimeSpan.FromSeconds(3)))
            {
                Console.WriteLine("  (no event)");
            }
        }

        public static void Main()
        {
            IPLCManager manager = new WmxPLCManager();

            manager.OnEQPStatusChanged += (sender, e) => Print($"event status: {e.EQPStatusType.Key} = {e.EQPStatusType.Value}");
            manager.OnEQPLoginoutChanged += (sender, e) => Print($"event user: IsLogin {e.IsLogin}, Auto {e.Auto}, {e.UserName} ({e.Role})");
            manager.OnEQPAlarmHappened += (sender, e) => Print($"event alarm: {e.AlarmId} unit {e.UnitId} level {e.Level} {e.TitleEN} / {e.TitleCN} / {e.DescribeCN} at {e.Reserve0} addr {e.Reserve1} happen {e.Happen}");
            manager.OnEQPUnitChanged += (sender, e) => Print($"event unit: {e.EventType} unit {e.UnitNo} cell {e.CellNo} extra {string.Join(",", e.ExtraInfo)}");
            manager.OnOperationModeChanged += (sender, auto) => Print($"event operation mode: {(auto ? "auto" : "manual")}");

            Console.WriteLine($"Init: {manager.Init()}");
            // The tests show that Init raises OnOperationModeChanged with the current mode; that
            // is the event waited for here, which is why the handlers are attached before Init.
            WaitEvent();

            //写入并读回Job数据与Unit数据
            manager.SetUnitJobInfo(0, 1, new JobData { JobId = "J-001", Count = 25 });
            // Job data starts at data index 0 and unit data at index 100, so both structs share
            // unit 0 cell 1 without overwriting each other.
            manager.SetUnitObject(0, 1, new CellData { Recipe = "R-7", Temperature = 65.5 });
            JobData job = manager.GetUnitJobInfo<JobData>(0, 1);
            CellData cell = manager.GetUnitObject<CellData>(0, 1);
            Console.WriteLine($"job data of unit 0 cell 1: {job.JobId}, {job.Count}");
            Console.WriteLine($"unit data of unit 0 cell 1: {cell.Recipe}, {cell.Temperature}");

            //按字段名写入并读回
            manager.UnitCell<CellData>(1, 0).Setter("recipe", "R-9").Setter("Temperature", 70.25);
            Console.WriteLine($"UnitCell<CellData>(1, 0) Recipe: {manager.UnitCell<CellData>(1, 0).Getter<string>("Recipe")}");
            Console.WriteLine($"GetUnitObject<CellData>(1, 0) Temperature: {manager.GetUnitObject<CellData>(1, 0).Temperature}");

            // Sets the valve of unit 0 cell 1 on the device, so that row of GetAllUnitObject
            // reports valve true; the stage column comes from the unit's remarks ("Loader" or
            // "Stage").
            PLC.UnitObj[0].Vacuum[1].Valve = true;
            foreach (var (unit, cellNo, valve, stage, data) in manager.GetAllUnitObject<CellData>())
            {
                Console.WriteLine($"unit {unit} cell {cellNo} stage {stage} valve {valve}: {data.Recipe}, {data.Temperature}");
            }

            //模拟设备端事件
            PLC.RaiseEQPCurrentStatusChange(PLC.EQPStatus.Run);
            WaitEvent();
            // Printed after the wait, once the status handler has run; Run pairs with the value 2.
            Console.WriteLine($"CurrentStatusInfo: {manager.CurrentStatusInfo.EQPStatusType}");

            // After the logout, CurrentUserInfo keeps the user name with IsLogin false, as the
            // tests check for the logout's name.
            PLC.RaiseUserChageIn(Module1._User.Engineer, Module1.UserChageMode.Manual, "li");
            WaitEvent();
            PLC.RaiseUserChageOut(Module1._User.Engineer, Module1.UserChageMode.Auto, "li");
            WaitEvent();
            Console.WriteLine($"CurrentUserInfo: IsLogin {manager.CurrentUserInfo.IsLogin}, {manager.CurrentUserInfo.UserName}");

            // ALID becomes AlarmId, ALCD becomes Level, Date is formatted as yyyyMMddHHmmss, ADDR
            // becomes the address text, and State 1 gives Happen true.
            PLC.Alm.RaiseAlmReport(new Alm.AlmStructure
            {
                UnitID = "1",
                ALID = 1203,
                ALCD = 2,
                Content_CN = "真空异常",
                Content_EN = "Vacuum error",
                Remarks = "检查真空阀",
                Date = DateTime.Now,
                ADDR = 4096,
                State = 1
            });
            WaitEvent();

            // The unit number in the event comes from the UnitObject that raises it (1 here), and
            // the second argument becomes the cell number.
            PLC.UnitObj[1].RaiseChange(UnitObject.EventType.TransferIn, 0, new[] { "P-001" });
            WaitEvent();

            Console.WriteLine($"OperationMode: {manager.OperationMode()}");
            // Manual takes priority over auto, so the mode reads auto only when Manual[0] is false
            // and Auto[0] is true.
            PLC.Manual[0] = false;
            PLC.Auto[0] = true;
            WaitEvent();
            Console.WriteLine($"OperationMode: {manager.OperationMode()}");

            // The warning flag alone gives IsCurrentWarning true; once the serious flag is also
            // set, IsCurrentAlarm turns true and IsCurrentWarning false.
            PLC.报警 = true;
            Console.WriteLine($"warning flag: IsCurrentAlarm {manager.IsCurrentAlarm}, IsCurrentWarning {manager.IsCurrentWarning}");
            PLC.严重报警 = true;
            Console.WriteLine($"serious alarm flag: IsCurrentAlarm {manager.IsCurrentAlarm}, IsCurrentWarning {manager.IsCurrentWarning}");
        }
    }
}
