using Garretor.Middleware.Entities;
using System;
using System.Collections.Generic;

namespace Garretor.Middleware
{
    /// <summary>
    /// PLC管理器，统一管理PLC通讯
    /// </summary>
    public interface IPLCManager
    {
        /// <summary>
        /// 当前登录人信息
        /// </summary>
        EQPUserInfo CurrentUserInfo { get; }

        /// <summary>
        /// 当前机台状态信息
        /// </summary>
        EQPStatusInfo CurrentStatusInfo { get; }

        /// <summary>
        /// 当前设备状态集合字典
        /// </summary>
        IDictionary<string, ushort> DicEnumEQPStatus { get; }

        /// <summary>
        /// 当前Unit事件状态字典
        /// </summary>
        IDictionary<string, byte> DicEnumUnitEvent { get; }

        /// <summary>
        /// true-有严重报警
        /// </summary>
        bool IsCurrentAlarm { get; }

        /// <summary>
        /// true-有警告
        /// </summary>
        bool IsCurrentWarning { get; }

        /// <summary>
        /// EQP报警产生
        /// </summary>
        event EventHandler<EQPAlarmInfo>? OnEQPAlarmHappened;

        /// <summary>
        /// EQP状态发生变化
        /// </summary>
        event EventHandler<EQPStatusInfo>? OnEQPStatusChanged;

        /// <summary>
        /// EQP内Unit改变，包含Unit及Unit上任何Cell
        /// </summary>
        event EventHandler<EQPProductInfo>? OnEQPUnitChanged;

        /// <summary>
        /// 用户登录登出发生变化
        /// </summary>
        event EventHandler<EQPUserInfo>? OnEQPLoginoutChanged;

        /// <summary>
        /// 运行模式改变，true-自动模式，false-手动模式
        /// </summary>
        event EventHandler<bool>? OnOperationModeChanged;

        /// <summary>
        /// 是否为自动运行模式
        /// </summary>
        bool OperationMode();

        /// <summary>
        /// 初始化PLC
        /// </summary>
        bool Init();

        /// <summary>
        /// 按字段名读写Unit上Cell的数据
        /// </summary>
        IPLCParameterManager<TObject> UnitCell<TObject>(int UnitNum, int CellNum) where TObject : struct;

        /// <summary>
        /// 读取Unit上Cell的Job数据
        /// </summary>
        TObject GetUnitJobInfo<TObject>(int UnitNum, int CellNum) where TObject : struct, IJobInfo;

        /// <summary>
        /// 读取Unit上Cell的Unit数据
        /// </summary>
        TObject GetUnitObject<TObject>(int UnitNum, int CellNum) where TObject : struct;

        /// <summary>
        /// 获取Unit列表所有Unit实物及泛型数据
        /// </summary>
        List<(int unit, int cell, bool valve, string stage, TObject data)> GetAllUnitObject<TObject>() where TObject : struct;

        /// <summary>
        /// 写入Unit上Cell的Job数据
        /// </summary>
        void SetUnitJobInfo<TObject>(int UnitNum, int CellNum, TObject ProductData) where TObject : struct, IJobInfo;

        /// <summary>
        /// 写入Unit上Cell的Unit数据
        /// </summary>
        void SetUnitObject<TObject>(int UnitNum, int CellNum, TObject UnitData) where TObject : struct;
    }
}
