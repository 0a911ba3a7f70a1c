/*
 * Wraps the static PLC API from PLCAP behind IPLCManager. Init subscribes to the PLC's status,
 * login, logout, alarm and per-unit change events and raises them again as the .NET events
 * declared below. Init also starts a background loop that polls the manual/auto mode about once
 * per second. The status and user handlers update the shared CurrentStatusInfo and CurrentUserInfo
 * objects before raising their events. Typed struct data is read and written by reflection: each
 * public field maps to one PLC data slot of a unit cell, numbered in GetFields order from
 * Data1_StartIndex for IJobInfo structs and from Data2_StartIndex for other structs.
 */
using Garretor.Logging;
using Garretor.Middleware.Entities;
using Garretor.Middleware.Extensions;
using Microsoft.Extensions.Logging;
using PLCAP;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Garretor.Middleware.PLCWmx
{
    /// <summary>
    /// Wmx PLC管理器，统一管理PLC通讯
    /// </summary>
    public class WmxPLCManager : IPLCManager
    {
        /// <summary>
        /// Null if the logger factory throws in the constructor, which is why every use goes
        /// through ?. instead of a plain call.
        /// </summary>
        ILogger logger;

        /// <summary>
        /// $Unit.Data(Cell, No)型数据起始索引
        /// </summary>
        internal const int Data1_StartIndex = 0;

        /// <summary>
        /// $Unit.UnitD(No)类数据起始索引，基类字段不统计
        /// </summary>
        internal const int Data2_StartIndex = 100;

        /// <summary>
        /// EQP运行模式：关闭时为手动，开启时未自动；空值就未变化；主要是为了界面相关个数统计
        /// </summary>
        bool? EQPOperationMode;

        /// <summary>
        /// Cleared only by the ProcessExit handler registered in Init; the mode polling loop checks
        /// it before each pass.
        /// </summary>
        bool IsRunning = true;

        /// <summary>
        /// 当前登录人信息
        /// </summary>
        public EQPUserInfo CurrentUserInfo { get; private set; } = new();

        /// <summary>
        /// 当前机台状态信息
        /// </summary>
        public EQPStatusInfo CurrentStatusInfo { get; private set; } = new();

        /// <summary>
        /// Builds the enum name dictionaries; a failure is written to debug output and logged but
        /// not rethrown, so those dictionaries may stay null.
        /// </summary>
        public WmxPLCManager()
        {
            try
            {
                // Created first so that a failure in the following lines can still be logged.
                this.logger = LoggerFactory.Instance.CreateLogger<WmxPLCManager>();

                DicEnumEQPStatus = EnumerationUtils.ToDictionary<PLC.EQPStatus, ushort>();
                DicEnumUnitEvent = EnumerationUtils.ToDictionary<UnitObject.EventType, byte>();
            }
            catch (Exception ex)
            {
                string strEx = $"WmxPLCManager实例化时异常：{ex.Message}{Environment.NewLine}{ex.StackTrace}";
                Debug.WriteLine(strEx);
                logger?.LogError(strEx);
            }
        }

        #region PLC事件处理器声明
        /// <summary>
        /// 设备状态改变，发生时会更新CurrentStatusInfo
        /// </summary>
        /// <param name="Status">新状态</param>
        private void PLC_EQPCurrentStatusChange(PLC.EQPStatus Status)
        {
            // The status object is updated synchronously before the event is queued, so
            // CurrentStatusInfo shows the new status even when nobody is subscribed.
            this.CurrentStatusInfo.EQPStatusType = new(Status.ToString(), (ushort)Status);

            // Handlers run on a thread-pool thread, so they do not block the PLC's event thread;
            // they receive the shared CurrentStatusInfo instance, which a later status change may
            // already have overwritten by the time they run.
            Task.Run(() =>
            {
                //触发设备状态改变事件
                OnEQPStatusChanged?.Invoke(this, this.CurrentStatusInfo);
            });
        }

        /// <summary>
        /// Unit改变
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="Type">Event类型</param>
        /// <param name="Num">当前Event的Unit号</param>
        /// <param name="No">Cell编号</param>
        /// <param name="ExData">Extra数据</param>
        private void UnitObj_Change(object sender, UnitObject.EventType Type, int Num, int No, string[] ExData)
        {
            // Unlike the other handlers, this one raises its event synchronously on the thread
            // that fires the unit's Change event, and it builds a fresh object per call instead of
            // updating shared state.
            EQPProductInfo productInfo = new()
            {
                EventType = Type.ToString(),
                UnitNo = Num,
                CellNo = No,
                ExtraInfo = ExData
            };

            OnEQPUnitChanged?.Invoke(this, productInfo);
        }

        /// <summary>
        /// 用户更换（退出），发生时会更新CurrentUserInfo
        /// </summary>
        /// <param name="User">用户角色</param>
        /// <param name="Mode">0-登出，1-退出</param>
        /// <param name="LoginName">用户名</param>
        private void PLC_UserChageOut(Module1._User User, Module1.UserChageMode Mode, string LoginName)
        {
            // Auto is true only when Mode is UserChageMode.Auto; IsLogin is forced to false here
            // and to true in PLC_UserChageIn, while the other fields are filled the same way in
            // both.
            this.CurrentUserInfo.Auto = Mode == Module1.UserChageMode.Auto;
            this.CurrentUserInfo.IsLogin = false;
            this.CurrentUserInfo.UserName = LoginName;
            this.CurrentUserInfo.Role = User.ToString();

            // Raises the same event as login with the shared CurrentUserInfo object; subscribers
            // tell logout from login by IsLogin.
            Task.Run(() =>
            {
                OnEQPLoginoutChanged?.Invoke(this, this.CurrentUserInfo);
            });
        }

        /// <summary>
        /// 用户更换（进入），发生时会更新CurrentUserInfo
        /// </summary>
        /// <param name="User">用户角色</param>
        /// <param name="Mode">0-登入，1-自动登入</param>
        /// <param name="LoginName">用户名</param>
        private void PLC_UserChageIn(Module1._User User, Module1.UserChageMode Mode, string LoginName)
        {
            this.CurrentUserInfo.Auto = Mode == Module1.UserChageMode.Auto;
            this.CurrentUserInfo.IsLogin = true;
            this.CurrentUserInfo.UserName = LoginName;
            this.CurrentUserInfo.Role = User.ToString();

            Task.Run(() =>
            {
                OnEQPLoginoutChanged?.Invoke(this, this.CurrentUserInfo);
            });
        }

        /// <summary>
        /// 报警报告，当点击“恢复Prepare”，“恢复auto”时会复位
        /// </summary>
        /// <param name="e"></param>
        private void Alm_AlmReport(PLCAP.Alm.AlmStructure e)
        {
            // The TryParse result is ignored, so a UnitID that is not a plain integer, such as
            // Unit1, leaves nUnitId at 0.
            int.TryParse(e.UnitID, out int nUnitId);
            // Reserve0 holds the alarm time as a 14-digit year-to-second string and Reserve1 the
            // ADDR value as text; Happen is true only when State equals 1, so every other State
            // value is reported as not happening.
            EQPAlarmInfo info = new()
            {
                AlarmId = e.ALID.ToString(),
                UnitId = nUnitId,//必须是Unit1--n,
                Level = e.ALCD,     //'0' -情报 '1' - 警告， '2' - 重度警报
                TitleCN = e.Content_CN,
                TitleEN = e.Content_EN,
                DescribeCN = e.Remarks,
                Reserve0 = e.Date.ToString("yyyyMMddHHmmss"),
                Reserve1 = e.ADDR.ToString(),
                Happen = e.State == 1
            };

            // Raised on the thread pool; info is a new object per alarm, so later reports do not
            // overwrite it.
            Task.Run(() =>
            {
                OnEQPAlarmHappened?.Invoke(this, info);
            });
        }
        #endregion
        #region 属性
        /// <summary>
        /// 当前设备状态集合字典
        /// </summary>
        public IDictionary<string, ushort> DicEnumEQPStatus { get; private set; }

        /// <summary>
        /// 当前Unit事件状态字典
        /// </summary>
        public IDictionary<string, byte> DicEnumUnitEvent { get; private set; }

        /// <summary>
        /// true-有严重报警
        /// </summary>
        public bool IsCurrentAlarm
        {
            get
            {
                // Reads the PLC flag on every access; nothing is cached.
                if (PLC.严重报警)
                    return true;

                return false;
            }
        }

        /// <summary>
        /// true-有警告
        /// </summary>
        public bool IsCurrentWarning
        {
            get
            {
                // A warning counts only while 报警 is set and 严重报警 is not, so IsCurrentAlarm and
                // IsCurrentWarning are never both true.
                if (PLC.报警 && !PLC.严重报警)
                    return true;

                return false;
            }
        }
        #endregion

        #region 事件
        /// <summary>
        /// EQP报警产生
        /// </summary>
        public event EventHandler<EQPAlarmInfo>? OnEQPAlarmHappened;

        /// <summary>
        /// EQP状态发生变化
        /// </summary>
        public event EventHandler<EQPStatusInfo>? OnEQPStatusChanged;

        /// <summary>
        /// EQP内Unit改变，包含Unit及Unit上任何Cell
        /// </summary>
        public event EventHandler<EQPProductInfo>? OnEQPUnitChanged;

        /// <summary>
        /// 用户登录登出发生变化
        /// </summary>
        public event EventHandler<EQPUserInfo>? OnEQPLoginoutChanged;

        /// <summary>
        /// 运行模式改变，true-自动模式，false-手动模式
        /// </summary>
        public event EventHandler<bool>? OnOperationModeChanged;
        #endregion

        /// <summary>
        /// 是否为自动运行模式
        /// </summary>
        /// <returns></returns>
        public bool OperationMode()
        {
            // Manual is checked first, so if both Manual[0] and Auto[0] are set the result is
            // false; a null array or both bits clear also gives false.
            if (PLC.Manual != null && PLC.Manual[0])
                return false;

            if (PLC.Auto != null && PLC.Auto[0])
                return true;

            return false;
        }

        /// <summary>
        /// 初始化PLC
        /// </summary>
        /// <returns></returns>
        public bool Init()
        {
            // Becomes true only after all subscriptions and the polling task are set up; an
            // exception before that is logged, false is returned, and any subscriptions already
            // made stay in place.
            bool boolRet = false;

            try
            {
                #region 订阅事件
                //订阅EQP状态改变事件
                PLC.EQPCurrentStatusChange += this.PLC_EQPCurrentStatusChange;

                //订阅用户登录事件
                PLC.UserChageIn += this.PLC_UserChageIn;

                //订阅用户登出事件
                PLC.UserChageOut += this.PLC_UserChageOut;

                //订阅报警发生事件
                PLC.Alm.AlmReport += this.Alm_AlmReport;

                Debug.WriteLine($"Unit数：{PLC.UnitObj.Length}");

                //订阅Unit/Cell上事件，产品进入退出及信息改变等，譬如传送到/穿出，插入，插入穿出...
                for (int i = 0; i < PLC.UnitObj.Length; i++)
                {
                    // Null entries in UnitObj are skipped, so those units never raise
                    // OnEQPUnitChanged.
                    if (PLC.UnitObj[i] != null)
                    {
                        //订阅改变事件
                        PLC.UnitObj[i].Change += this.UnitObj_Change;

                        Debug.WriteLine($"第{i + 1}个Unit订阅Change事件！");
                    }
                }
                #endregion

                // LongRunning asks for a dedicated thread, since this loop sleeps for the life of
                // the process instead of returning its thread to the pool.
                Task.Factory.StartNew(() =>
                {
                    while (IsRunning)
                    {
                        //设备运行模式
                        try
                        {
                            // A non-null value means an earlier reading exists, and the event
                            // fires only on a difference: a stored true followed by a false
                            // reading raises OnOperationModeChanged(false) once, and later false
                            // readings raise nothing.
                            if(EQPOperationMode != null)
                            {
                                bool isAuto = OperationMode();
                                if (EQPOperationMode.Value != isAuto)
                                {
                                    EQPOperationMode = isAuto;
                                    OnOperationModeChanged?.Invoke(this, EQPOperationMode.Value);
                                }
                            }
                            else
                            {
                                //默认第一次运行时设备时自动还是手动
                                EQPOperationMode = OperationMode();
                                // The first successful reading always raises the event, giving
                                // subscribers an initial mode even though nothing changed.
                                OnOperationModeChanged?.Invoke(this, EQPOperationMode.Value);
                            }
                        }
                        catch (Exception ex)
                        {
                            // A failed reading leaves EQPOperationMode as it was and the loop
                            // continues.
                            Debug.WriteLine("设备运行模式获取错误:\r\n" + ex.ToString());
                        }
                        finally
                        {
                            // In finally so that the one-second wait also follows a failed
                            // reading, which keeps a persistent error from spinning the loop.
                            Thread.Sleep(1000);
                        }
                    }
                }, TaskCreationOptions.LongRunning);

                // Lets the polling loop end at process exit; it stops at its next check of
                // IsRunning.
                AppDomain.CurrentDomain.ProcessExit += (sender, e) => IsRunning = false;

                boolRet = true;
            }
            catch (Exception ex)
            {
                string strEx = $"WmxPLCManager初始化时异常：{ex.Message}{Environment.NewLine}{ex.StackTrace}";
                Debug.WriteLine(strEx);
                logger?.LogError(strEx);
            }

            return boolRet;
        }

        /// <summary>
        /// Returns a new parameter manager on each call, bound to the unit at index UnitNum; an
        /// out-of-range UnitNum throws here.
        /// </summary>
        public IPLCParameterManager<TObject> UnitCell<TObject>(int UnitNum, int CellNum) where TObject : struct => new WmxPLCParameterManager<TObject>(PLC.UnitObj[UnitNum], CellNum);

        public TObject GetUnitJobInfo<TObject>(int UnitNum, int CellNum) where TObject : struct, IJobInfo
        {
            // Boxed once so FieldInfo.SetValue writes into this single heap copy; setting fields
            // of an unboxed struct variable through reflection would only change a temporary copy.
            object boxedData = new TObject();

            try
            {
                //获取成员变量数组
                FieldInfo[] fields = typeof(TObject).GetFields();

                // The k-th field from GetFields reads slot Data1_StartIndex + k, e.g. a struct
                // with fields A, B, C reads slots 0, 1 and 2 of the cell.
                int Index = Data1_StartIndex;

                //遍历成员变量数组，赋值到相应的数据值
                foreach (FieldInfo field in fields)
                {
                    //按字段类型转换后赋值
                    SetValueByType(field, boxedData, PLC.UnitObj[UnitNum].get_Data(CellNum, Index));

                    Index++;
                }
            }
            catch (Exception ex)
            {
                // An exception ends the loop, so fields already read keep their values and the
                // rest stay default; the partly filled struct is still returned.
                string strEx = $"WmxPLCManager.GetUnitJobInfo时异常：{ex.Message}{Environment.NewLine}{ex.StackTrace}";
                Debug.WriteLine(strEx);
                logger?.LogError(strEx);
            }

            return (TObject)boxedData;
        }

        public TObject GetUnitObject<TObject>(int UnitNum, int CellNum) where TObject : struct
        {
            object boxedData = new TObject();

            try
            {
                //获取成员变量数组
                FieldInfo[] fields = typeof(TObject).GetFields();

                // Same mapping as GetUnitJobInfo but offset by Data2_StartIndex, so fields A, B, C
                // read slots 100, 101 and 102.
                int Index = Data2_StartIndex;

                //遍历成员变量数组，赋值到相应的数据值
                foreach (FieldInfo field in fields)
                {
                    //按字段类型转换后赋值
                    SetValueByType(field, boxedData, PLC.UnitObj[UnitNum].get_Data(CellNum, Index));

                    Index++;
                }
            }
            catch (Exception ex)
            {
                string strEx = $"WmxPLCManager.GetUnitObject时异常：{ex.Message}{Environment.NewLine}{ex.StackTrace}";
                Debug.WriteLine(strEx);
                logger?.LogError(strEx);
            }

            return (TObject)boxedData;
        }

        /// <summary>
        /// 获取Unit列表所有Unit实物及泛型数据
        /// </summary>
        /// <typeparam name="TObject"></typeparam>
        /// <returns></returns>
        public List<(int unit, int cell,bool valve, string stage, TObject data)> GetAllUnitObject<TObject>() where TObject : struct
        {
            // Holds one tuple per cell of every unit, for cells 0 to DataNum - 1; valve is that
            // cell's Vacuum valve flag and stage is the unit's Remarks text, shared by all its
            // cells.
            var lstData = new List<(int unit, int cell, bool valve, string stage, TObject data)>();

            for (int unitNo = 0; unitNo < PLC.UnitObj.Length; unitNo++)
            {
                var unit = PLC.UnitObj[unitNo];
                
                for(int cellNo = 0; cellNo < unit.DataNum; cellNo ++)
                {
                    bool isVacuum = PLC.UnitObj[unitNo].Vacuum[cellNo].Valve;
                    // Each cell is decoded through GetUnitObject, so a read error in one cell is
                    // logged there and yields a partly filled struct instead of stopping the list.
                    lstData.Add((unitNo,cellNo,isVacuum, PLC.UnitObj[unitNo].Remarks,GetUnitObject<TObject>(unitNo, cellNo)));
                }
            }

            return lstData;
        }

        /// <summary>
        /// Writes to the same slots GetUnitJobInfo reads; with no try/catch here, PLC exceptions
        /// reach the caller.
        /// </summary>
        public void SetUnitJobInfo<TObject>(int UnitNum, int CellNum, TObject ProductData) where TObject : struct, IJobInfo
        {
            //获取PLC寄存器的插入穿出Unit
            FieldInfo[] fields = typeof(TObject).GetFields();

            int Index = Data1_StartIndex;

            //遍历插入穿出Unit
            foreach (FieldInfo field in fields)
            {
                // Each value is stored as its ToString() text, e.g. true becomes True; a null
                // field value is stored as an empty string, which SetValueByType reads back as no
                // change for non-string fields.
                PLC.UnitObj[UnitNum].set_Data(CellNum, Index, field.GetValue(ProductData)?.ToString() ?? String.Empty);

                Index++;
            }
        }

        /// <summary>
        /// Mirror of SetUnitJobInfo that writes from Data2_StartIndex, matching GetUnitObject;
        /// exceptions also propagate.
        /// </summary>
        public void SetUnitObject<TObject>(int UnitNum, int CellNum, TObject UnitData) where TObject : struct
        {
            //获取PLC寄存器的插入穿出Unit
            FieldInfo[] fields = typeof(TObject).GetFields();

            int Index = Data2_StartIndex;

            //遍历插入穿出Unit
            foreach (FieldInfo field in fields)
            {
                PLC.UnitObj[UnitNum].set_Data(CellNum, Index, field.GetValue(UnitData)?.ToString() ?? String.Empty);

                Index++;
            }
        }

        #region 方法
        /// <summary>
        /// Chooses the conversion by the field type's short name; for every type except String, a
        /// null or empty Value leaves the field untouched, which on a freshly created struct means
        /// its default.
        /// </summary>
        private void SetValueByType(FieldInfo fieldInfo, object Target, string Value)
        {
            switch (fieldInfo.FieldType.Name)
            {
                case "String":
                    // Strings are stored exactly as received, null and empty included.
                    fieldInfo.SetValue(Target, Value);
                    break;
                case "Boolean":
                    if (!String.IsNullOrEmpty(Value))
                    {
                        // Convert.ToBoolean accepts only True or False text, ignoring case and
                        // surrounding white space; other text such as 1 throws FormatException,
                        // which the calling method catches.
                        fieldInfo.SetValue(Target, Convert.ToBoolean(Value));
                    }
                    break;
                case "SByte":
                    if (!String.IsNullOrEmpty(Value))
                    {
                        fieldInfo.SetValue(Target, Convert.ToSByte(Value));
                    }
                    break;
                case "Int16":
                    if (!String.IsNullOrEmpty(Value))
                    {
                        fieldInfo.SetValue(Target, Convert.ToInt16(Value));
                    }
                    break;
                case "Int32":
                    if (!String.IsNullOrEmpty(Value))
                    {
                        fieldInfo.SetValue(Target, Convert.ToInt32(Value));
                    }
                    break;
                case "Int64":
                    if (!String.IsNullOrEmpty(Value))
                    {
                        fieldInfo.SetValue(Target, Convert.ToInt64(Value));
                    }
                    break;
                case "Single":
                    if (!String.IsNullOrEmpty(Value))
                    {
                        // Single and Double are parsed with the current culture's number format.
                        fieldInfo.SetValue(Target, Convert.ToSingle(Value));
                    }
                    break;
                case "Double":
                    if (!String.IsNullOrEmpty(Value))
                    {
                        fieldInfo.SetValue(Target, Convert.ToDouble(Value));
                    }
                    break;
                case "Byte":
                    if (!String.IsNullOrEmpty(Value))
                    {
                        fieldInfo.SetValue(Target, Convert.ToByte(Value));
                    }
                    break;
                case "UInt16":
                    if (!String.IsNullOrEmpty(Value))
                    {
                        fieldInfo.SetValue(Target, Convert.ToUInt16(Value));
                    }
                    break;
                case "UInt32":
                    if (!String.IsNullOrEmpty(Value))
                    {
                        fieldInfo.SetValue(Target, Convert.ToUInt32(Value));
                    }
                    break;
                case "UInt64":
                    if (!String.IsNullOrEmpty(Value))
                    {
                        fieldInfo.SetValue(Target, Convert.ToUInt64(Value));
                    }
                    break;
                default:
                    if (!String.IsNullOrEmpty(Value))
                    {
                        // Any other field type receives the raw string, which SetValue accepts
                        // only if the field can hold a string; otherwise it throws and the
                        // caller's catch ends the read.
                        fieldInfo.SetValue(Target, Value);
                    }
                    break;
            }
        }
        #endregion
    }
}
