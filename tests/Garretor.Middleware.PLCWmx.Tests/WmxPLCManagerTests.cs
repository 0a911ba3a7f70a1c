/*
 * Exercises WmxPLCManager against the static PLC: tests drive device-side changes through PLC's
 * Raise methods and fields, then check the manager's events, current-state properties and data
 * reads and writes. Collect gathers events into a thread-safe collection, and Next takes them with
 * a timeout, since events may arrive on other threads. PLC state is shared by all tests, so
 * several tests reset the flags and valves they set, while cell data written by one test stays
 * visible to later ones.
 */
using Garretor.Middleware;
using Garretor.Middleware.Entities;
using Garretor.Middleware.PLCWmx;
using Microsoft.Extensions.Logging;
using PLCAP;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Garretor.Middleware.PLCWmx.Tests
{
    /// <summary>
    /// Mixes string, int, bool and double fields to check that each type survives a write and a
    /// read back.
    /// </summary>
    public struct JobData : IJobInfo
    {
        public string JobId;
        public int Count;
        public bool Done;
        public double Thickness;
    }

    /// <summary>
    /// A negative short and a uint above int.MaxValue check that sign and range survive the round
    /// trip.
    /// </summary>
    public struct CellData
    {
        public string Recipe;
        public short Temperature;
        public uint Cycles;
    }

    /// <summary>
    /// PLC是静态的：所有用到它的测试都在这一个类（同一个collection）里，依次运行
    /// </summary>
    public class WmxPLCManagerTests
    {
        static IPLCManager NewManager()
        {
            IPLCManager manager = new WmxPLCManager();
            Assert.True(manager.Init());
            return manager;
        }

        /// <summary>
        /// The subscribe delegate receives the handler, so one helper can attach to any of the
        /// manager's events.
        /// </summary>
        static BlockingCollection<T> Collect<T>(Action<EventHandler<T>> subscribe)
        {
            var got = new BlockingCollection<T>();
            subscribe((sender, e) => got.Add(e));
            return got;
        }

        static T Next<T>(BlockingCollection<T> got)
        {
            // A five-second limit turns a missing event into a failed assertion instead of a hung
            // test.
            Assert.True(got.TryTake(out T item, TimeSpan.FromSeconds(5)), "event not raised");
            return item;
        }

        [Fact]
        public void NewManagerMapsThePLCEnumsAndInitSucceeds()
        {
            IPLCManager manager = new WmxPLCManager();

            // The key sequences are compared in order, so the dictionaries must list names in the
            // enum's declaration order.
            Assert.Equal(Enum.GetNames<PLC.EQPStatus>(), manager.DicEnumEQPStatus.Keys);
            Assert.Equal((ushort)PLC.EQPStatus.Down, manager.DicEnumEQPStatus["Down"]);
            Assert.Equal(Enum.GetNames<UnitObject.EventType>(), manager.DicEnumUnitEvent.Keys);
            Assert.Equal((byte)UnitObject.EventType.InsertOut, manager.DicEnumUnitEvent["InsertOut"]);
            Assert.True(manager.Init());
        }

        [Fact]
        public void StatusChangeUpdatesCurrentStatusAndRaisesEvent()
        {
            IPLCManager manager = NewManager();
            var got = Collect<EQPStatusInfo>(h => manager.OnEQPStatusChanged += h);

            PLC.RaiseEQPCurrentStatusChange(PLC.EQPStatus.Run);

            // Run is 2 in EQPStatus, so the event pairs the status name with its numeric value.
            Assert.Equal(new KeyValuePair<string, ushort>("Run", 2), Next(got).EQPStatusType);
            Assert.Equal("Run", manager.CurrentStatusInfo.EQPStatusType.Key);
        }

        [Fact]
        public void LoginAndLogoutUpdateCurrentUserAndRaiseEvent()
        {
            IPLCManager manager = NewManager();
            var got = Collect<EQPUserInfo>(h => manager.OnEQPLoginoutChanged += h);

            // Auto mode sets Auto true, and Role is the enum name of the user level.
            PLC.RaiseUserChageIn(Module1._User.Engineer, Module1.UserChageMode.Auto, "li");
            EQPUserInfo user = Next(got);
            Assert.True(user.Auto);
            Assert.True(user.IsLogin);
            Assert.Equal("li", user.UserName);
            Assert.Equal("Engineer", user.Role);

            // The logout comes from a different user; CurrentUserInfo takes that user's name and
            // role with IsLogin false.
            PLC.RaiseUserChageOut(Module1._User.Operator, Module1.UserChageMode.Manual, "wang");
            user = Next(got);
            Assert.False(user.Auto);
            Assert.False(user.IsLogin);
            Assert.Equal("wang", manager.CurrentUserInfo.UserName);
            Assert.Equal("Operator", manager.CurrentUserInfo.Role);
        }

        [Fact]
        public void AlarmReportIsMappedToAlarmInfo()
        {
            IPLCManager manager = NewManager();
            var got = Collect<EQPAlarmInfo>(h => manager.OnEQPAlarmHappened += h);
            var alarm = new Alm.AlmStructure
            {
                UnitID = "2",
                ALID = 1203,
                ALCD = 2,
                Content_CN = "真空异常",
                Content_EN = "Vacuum error",
                Remarks = "检查真空阀",
                Date = new DateTime(2026, 12, 11, 8, 30, 5),
                ADDR = 4096,
                State = 1
            };

            PLC.Alm.RaiseAlmReport(alarm);
            EQPAlarmInfo info = Next(got);
            // The text UnitID "2" becomes the number 2, the number ALID becomes the text "1203",
            // and ALCD becomes Level.
            Assert.Equal(("1203", 2, 2), (info.AlarmId, info.UnitId, info.Level));
            Assert.Equal(("真空异常", "Vacuum error", "检查真空阀"), (info.TitleCN, info.TitleEN, info.DescribeCN));
            // Date is expected as yyyyMMddHHmmss text, and ADDR as its decimal text.
            Assert.Equal(("20261211083005", "4096"), (info.Reserve0, info.Reserve1));
            Assert.True(info.Happen);

            // State 0 marks the alarm as cleared, so Happen turns false.
            alarm.State = 0;
            PLC.Alm.RaiseAlmReport(alarm);
            Assert.False(Next(got).Happen);
        }

        [Fact]
        public void UnitChangeRaisesProductInfo()
        {
            IPLCManager manager = NewManager();
            var got = Collect<EQPProductInfo>(h => manager.OnEQPUnitChanged += h);

            // UnitObj[1] yields UnitNo 1, and the cell argument 1 yields CellNo 1.
            PLC.UnitObj[1].RaiseChange(UnitObject.EventType.Insert, 1, new[] { "P001" });

            EQPProductInfo info = Next(got);
            Assert.Equal(("Insert", 1, 1), (info.EventType, info.UnitNo, info.CellNo));
            Assert.Equal(new[] { "P001" }, info.ExtraInfo);
        }

        [Fact]
        public void OperationModeIsRaisedAfterInitAndAtEachChange()
        {
            // Manual mode is set before Init so the mode that Init raises is known in advance:
            // false.
            PLC.Manual[0] = true;
            PLC.Auto[0] = false;
            IPLCManager manager = new WmxPLCManager();
            var got = Collect<bool>(h => manager.OnOperationModeChanged += h);

            Assert.True(manager.Init());
            Assert.False(Next(got));

            PLC.Manual[0] = false;
            PLC.Auto[0] = true;
            // After the flags change, OperationMode returns true and a true event is expected to
            // follow.
            Assert.True(manager.OperationMode());
            Assert.True(Next(got));

            //手动优先于自动
            PLC.Manual[0] = true;
            // With both flags true the mode reads manual.
            Assert.False(manager.OperationMode());
            Assert.False(Next(got));
            // Clears Auto so later tests start in manual mode; Manual stays true.
            PLC.Auto[0] = false;
        }

        [Fact]
        public void AlarmFlagsTellSeriousAlarmFromWarning()
        {
            // Init is never called, yet the properties follow the flags as they change.
            IPLCManager manager = new WmxPLCManager();

            PLC.报警 = true;
            Assert.False(manager.IsCurrentAlarm);
            Assert.True(manager.IsCurrentWarning);

            // With both flags set, the serious alarm wins and IsCurrentWarning turns false.
            PLC.严重报警 = true;
            Assert.True(manager.IsCurrentAlarm);
            Assert.False(manager.IsCurrentWarning);

            PLC.报警 = PLC.严重报警 = false;
            Assert.False(manager.IsCurrentWarning);
        }

        [Fact]
        public void JobInfoIsWrittenFromIndexZeroAndReadBack()
        {
            IPLCManager manager = NewManager();
            var job = new JobData { JobId = "J-01", Count = 25, Done = true, Thickness = 0.7 };

            manager.SetUnitJobInfo(0, 1, job);

            // The first field, JobId, lands at data index 0 of cell 1 in unit 0.
            Assert.Equal("J-01", PLC.UnitObj[0].get_Data(1, 0));
            Assert.Equal(job, manager.GetUnitJobInfo<JobData>(0, 1));

            manager.SetUnitJobInfo(0, 0, new JobData { Count = 8 });
            // A null JobId reads back as "" rather than null; unset fields read back as their
            // defaults.
            Assert.Equal(new JobData { JobId = "", Count = 8 }, manager.GetUnitJobInfo<JobData>(0, 0));
        }

        [Fact]
        public void UnitObjectIsWrittenFromIndexHundredBesideTheJobInfo()
        {
            IPLCManager manager = NewManager();
            var job = new JobData { JobId = "J-02", Count = 3 };
            var cell = new CellData { Recipe = "R7", Temperature = -5, Cycles = 4000000000 };

            manager.SetUnitJobInfo(1, 0, job);
            // Job data at index 0 and unit data at index 100 of the same cell; reading both back
            // shows neither overwrote the other.
            manager.SetUnitObject(1, 0, cell);

            Assert.Equal("R7", PLC.UnitObj[1].get_Data(0, 100));
            Assert.Equal(cell, manager.GetUnitObject<CellData>(1, 0));
            Assert.Equal(job, manager.GetUnitJobInfo<JobData>(1, 0));

            manager.SetUnitObject(1, 0, new CellData { Cycles = 9 });
            // A null Recipe reads back as "", and Temperature falls back to 0.
            Assert.Equal(new CellData { Recipe = "", Cycles = 9 }, manager.GetUnitObject<CellData>(1, 0));
        }

        [Fact]
        public void AllUnitObjectsListEveryCellWithValveStageAndData()
        {
            IPLCManager manager = NewManager();
            var cell = new CellData { Recipe = "R9", Temperature = 60, Cycles = 12 };
            manager.SetUnitObject(1, 1, cell);
            PLC.UnitObj[1].Vacuum[1].Valve = true;

            var all = manager.GetAllUnitObject<CellData>();

            // Every cell is listed in unit order and then cell order: two units with two cells
            // each gives four rows.
            Assert.Equal(new[] { (0, 0), (0, 1), (1, 0), (1, 1) }, all.Select(x => (x.unit, x.cell)));
            // The last row carries the valve from Vacuum[1], the stage from the unit's remarks and
            // the data as written.
            Assert.Equal((1, 1, true, "Stage", cell), all[3]);
            Assert.Equal(("Loader", false), (all[0].stage, all[0].valve));
            // Resets the shared valve for later tests.
            PLC.UnitObj[1].Vacuum[1].Valve = false;
        }

        [Fact]
        public void UnitCellSetsAndGetsFieldsByNameInAnyCase()
        {
            IPLCManager manager = NewManager();

            // Field names match in any case, and Setter returns the same manager so calls chain.
            manager.UnitCell<JobData>(0, 0).Setter("jobid", "J-11").Setter("COUNT", 11);
            manager.UnitCell<CellData>(0, 0).Setter("Temperature", (short)80).Setter("recipe", "R1");

            Assert.Equal("J-11", manager.UnitCell<JobData>(0, 0).Getter<string>("JobId"));
            // A value written through Setter is seen by GetUnitJobInfo, so both read the same
            // stored data.
            Assert.Equal(11, manager.GetUnitJobInfo<JobData>(0, 0).Count);
            Assert.Equal((short)80, manager.UnitCell<CellData>(0, 0).Getter<short>("TEMPERATURE"));
            Assert.Equal("R1", manager.GetUnitObject<CellData>(0, 0).Recipe);

            manager.UnitCell<JobData>(0, 0).Setter<string>("JobId", null).Setter("Count", 12);
            manager.UnitCell<CellData>(0, 0).Setter<string>("Recipe", null).Setter("Cycles", 13u);
            var jobRead = manager.GetUnitJobInfo<JobData>(0, 0);
            Assert.Equal(("", 12), (jobRead.JobId, jobRead.Count));
            // Each Setter changes only its named field: Temperature keeps 80 after Cycles is set,
            // and the null Recipe reads back as "".
            Assert.Equal(new CellData { Recipe = "", Temperature = 80, Cycles = 13 }, manager.GetUnitObject<CellData>(0, 0));
        }

        [Fact]
        public void FailedReadIsLoggedAndGivesDefault()
        {
            var log = new RecordingLoggerProvider();
            // Attaches the recorder to the shared factory, so errors logged by the manager are
            // captured; it stays attached for the rest of the run.
            Garretor.Logging.LoggerFactory.Instance.AddProvider(log);
            IPLCManager manager = NewManager();

            // Unit 9 does not exist (there are two units); the read gives the default struct and
            // logs an error that names the method.
            Assert.Equal(default, manager.GetUnitObject<CellData>(9, 0));
            Assert.Equal(default, manager.GetUnitJobInfo<JobData>(9, 0));
            Assert.Contains(log.Errors, e => e.Contains("GetUnitObject"));
            Assert.Contains(log.Errors, e => e.Contains("GetUnitJobInfo"));

            var unitCell = manager.UnitCell<CellData>(0, 1).Setter("Recipe", "R3");
            // An unknown field name and a field whose text cannot become an int both give 0
            // instead of throwing.
            Assert.Equal(0, unitCell.Getter<int>("NoSuchField"));
            Assert.Equal(0, unitCell.Getter<int>("Recipe"));
        }

        /// <summary>
        /// Serves as both provider and logger and returns itself for every category; messages go
        /// into a concurrent queue so that logging from any thread can add to it.
        /// </summary>
        sealed class RecordingLoggerProvider : ILoggerProvider, ILogger
        {
            public ConcurrentQueue<string> Errors { get; } = new();

            public ILogger CreateLogger(string categoryName) => this;

            public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

            public bool IsEnabled(LogLevel logLevel) => true;

            public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
            {
                // Only Error entries are kept, and the test searches their formatted text for
                // method names.
                if (logLevel == LogLevel.Error)
                {
                    Errors.Enqueue(formatter(state, exception));
                }
            }

            public void Dispose()
            {
            }
        }
    }
}
