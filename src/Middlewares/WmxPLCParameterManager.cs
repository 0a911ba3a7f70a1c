/*
 * Gives name-based, typed access to the data slots of one cell of a UnitObject. On first
 * construction for a given TObject, its public fields are numbered into a static name-to-slot map.
 * Numbering starts at 0 if TObject implements an interface named IJobInfo and at 100 otherwise,
 * the same layout WmxPLCManager uses for whole-struct reads and writes. Getter and Setter pick the
 * job or unit map by the same interface test, uppercase the name and look up the slot. They then
 * read or write the string stored there, converting it to TValue on reads.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

using Garretor.Middleware.Entities;
using PLCAP;

namespace Garretor.Middleware.PLCWmx
{
    public class WmxPLCParameterManager<TObject> : IPLCParameterManager<TObject>
        where TObject : struct
    {
        /// <summary>
        /// Together with _cellNum, fixes which unit and cell every Getter and Setter call on this
        /// instance touches.
        /// </summary>
        private readonly UnitObject _panel;
        private readonly int _cellNum;

        // 字段名称（大写）到数据序号的映射
        private static readonly Dictionary<string, int> JobInfoSequential = new Dictionary<string, int>();

        /// <summary>
        /// As static fields of a generic class, both maps exist once per TObject type and are
        /// shared by all instances for that type.
        /// </summary>
        private static readonly Dictionary<string, int> UnitObjectSequential = new Dictionary<string, int>();

        public WmxPLCParameterManager(UnitObject panel, int cellNum)
        {
            _panel = panel;
            _cellNum = cellNum;

            //如果是Job，以从0开始的序列号，int进行索引
            Type jobInfoType = typeof(TObject).GetInterface(typeof(IJobInfo).Name);
            // The interface is found by its simple name, not by type identity, so any interface
            // named IJobInfo selects the job numbering.
            if (jobInfoType != null)
            {
                // Filled only while empty, so the map is built on the first construction for this
                // TObject and reused afterwards.
                if (JobInfoSequential.Count <= 0)
                {
                    JobInfoInit();
                }
            }
            else    //否则，用100开始的序列号，int进行索引
            {
                if (UnitObjectSequential.Count <= 0)
                {
                    ObjectInfoInit();
                }
            }
        }

        private void JobInfoInit()
        {
            //获取成员变量数组
            FieldInfo[] fields = typeof(TObject).GetFields();

            int SequenceNo = WmxPLCManager.Data1_StartIndex;

            //遍历成员变量数组，建立名称到序号的映射
            foreach (FieldInfo field in fields)
            {
                // Keys are uppercased so that lookups ignore case; two fields whose names differ
                // only in case would make Add throw.
                JobInfoSequential.Add(field.Name.ToUpper(), SequenceNo);

                SequenceNo++;
            }
        }

        private void ObjectInfoInit()
        {
            //获取成员变量数组
            FieldInfo[] fields = typeof(TObject).GetFields();

            int SequenceNo = WmxPLCManager.Data2_StartIndex;

            //遍历成员变量数组，建立名称到序号的映射
            foreach (FieldInfo field in fields)
            {
                UnitObjectSequential.Add(field.Name.ToUpper(), SequenceNo);

                SequenceNo++;
            }
        }

        /// <summary>
        /// Parses Content as the type named by ParameterType; unlisted names such as Boolean or
        /// Double and failed parses return null. For example, 42 with Int32 returns a boxed int 42,
        /// while abc with Int32 returns null.
        /// </summary>
        private object StringToObject(string Content, string ParameterType)
        {
            switch (ParameterType.ToLower())
            {
                case "string":
                    return Content;
                case "uint16":
                    if (UInt16.TryParse(Content, out UInt16 uintRet1) == true)
                    {
                        return uintRet1;
                    }
                    break;
                case "int16":
                    if (Int16.TryParse(Content, out Int16 intRet2) == true)
                    {
                        return intRet2;
                    }
                    break;
                case "uint32":
                    if (UInt32.TryParse(Content, out UInt32 uintRet3) == true)
                    {
                        return uintRet3;
                    }
                    break;
                case "int32":
                    if (Int32.TryParse(Content, out Int32 intRet4) == true)
                    {
                        return intRet4;
                    }
                    break;
                case "uint64":
                    if (UInt64.TryParse(Content, out UInt64 uintRet5) == true)
                    {
                        return uintRet5;
                    }
                    break;
                case "int64":
                    if (Int64.TryParse(Content, out Int64 intRet6) == true)
                    {
                        return intRet6;
                    }
                    break;
                case "byte":
                    if (Byte.TryParse(Content, out Byte uintRet7) == true)
                    {
                        return uintRet7;
                    }
                    break;
                case "sbyte":
                    if (SByte.TryParse(Content, out SByte intRet8) == true)
                    {
                        return intRet8;
                    }
                    break;
            }

            return null;
        }

        private TValue JobInfoGetter<TValue>(string ParameterName)
        {
            string Name = ParameterName.ToUpper();

            if (JobInfoSequential.ContainsKey(Name))
            {
                int DataIndex = JobInfoSequential[Name];

                // The parse target comes from TValue's own name, so a non-null result always
                // unboxes to TValue in the cast below.
                object DataValue = StringToObject(_panel.get_Data(_cellNum, DataIndex), typeof(TValue).Name);

                if(DataValue != null)
                {
                    return (TValue)DataValue;
                }
                else
                {
                    Debug.WriteLine($"{ParameterName}" + "值转换格式不成功，目标格式" + $"{typeof(TValue).Name}");
                }
            }
            else
            {
                Debug.WriteLine($"{ParameterName}" + "字段不存在，目标格式" + $"{typeof(TValue).Name}");
            }

            // Unknown names and failed conversions only reach debug output and yield
            // default(TValue), so a 0 or null result looks the same as a stored 0 or null.
            return default;
        }

        private TValue UnitObjectGetter<TValue>(string ParameterName)
        {
            string Name = ParameterName.ToUpper();

            if (UnitObjectSequential.ContainsKey(Name))
            {
                int DataIndex = UnitObjectSequential[Name];

                object DataValue = StringToObject(_panel.get_Data(_cellNum, DataIndex), typeof(TValue).Name);

                if (DataValue != null)
                {
                    return (TValue)DataValue;
                }
                else
                {
                    Debug.WriteLine($"{ParameterName}" + "值转换格式不成功，目标格式" + $"{typeof(TValue).Name}");
                }
            }
            else
            {
                Debug.WriteLine($"{ParameterName}" + "字段不存在，目标格式" + $"{typeof(TValue).Name}");
            }

            return default;
        }

        private void JobInfoSetter<TValue>(string ParameterName, TValue ParameterValue)
        {
            string Name = ParameterName.ToUpper();

            if (JobInfoSequential.ContainsKey(Name))
            {
                int DataIndex = JobInfoSequential[Name];

                // The value is stored as its ToString() text and a null value as an empty string,
                // e.g. (ushort)7 becomes 7.
                _panel.set_Data(_cellNum, DataIndex, ParameterValue?.ToString() ?? String.Empty);
            }
            else
            {
                // An unknown name writes nothing to the PLC; the call only leaves these debug
                // messages.
                Debug.WriteLine($"{ParameterName}" + "字段不存在，目标格式" + $"{typeof(TValue).Name}");
                Debug.WriteLine($"{ParameterName}" + "值设置不成功，目标格式" + $"{typeof(TValue).Name}");
            }
        }

        private void UnitObjectSetter<TValue>(string ParameterName, TValue ParameterValue)
        {
            string Name = ParameterName.ToUpper();

            if (UnitObjectSequential.ContainsKey(Name))
            {
                int DataIndex = UnitObjectSequential[Name];

                _panel.set_Data(_cellNum, DataIndex, ParameterValue?.ToString() ?? String.Empty);
            }
            else
            {
                Debug.WriteLine($"{ParameterName}" + "字段不存在，目标格式" + $"{typeof(TValue).Name}");
                Debug.WriteLine($"{ParameterName}" + "值设置不成功，目标格式" + $"{typeof(TValue).Name}");
            }
        }

        /// <summary>
        /// Routes by the same interface-name test as the constructor; the Length check only skips
        /// the search when TObject implements no interfaces.
        /// </summary>
        public TValue Getter<TValue>(string ParameterName)
        {
            Type[] intfcInfos = typeof(TObject).GetInterfaces();
            if (intfcInfos.Length > 0)
            {
                if (intfcInfos.FirstOrDefault(i => i.Name == typeof(IJobInfo).Name) != null)
                {
                    return this.JobInfoGetter<TValue>(ParameterName);
                }
            }

            return this.UnitObjectGetter<TValue>(ParameterName);
        }

        public IPLCParameterManager<TObject> Setter<TValue>(string ParameterName, TValue ParameterValue)
        {
            //查找类型是否实现了IJobInfo接口
            Type[] intfcInfos = typeof(TObject).GetInterfaces();
            if (intfcInfos.Length > 0)
            {
                if (intfcInfos.FirstOrDefault(i => i.Name == typeof(IJobInfo).Name) != null)
                {
                    JobInfoSetter(ParameterName, ParameterValue);
                    // Returns this so calls can be chained, e.g. Setter(A, 1).Setter(B, 2).
                    return this;
                }
            }

            UnitObjectSetter(ParameterName, ParameterValue);

            return this;
        }
    }
}
