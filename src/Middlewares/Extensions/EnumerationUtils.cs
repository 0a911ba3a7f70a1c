/*
 * Builds a name-to-value dictionary from any enum, converting each member to the requested numeric
 * type.
 */
using System;
using System.Collections.Generic;

namespace Garretor.Middleware.Extensions
{
    public static class EnumerationUtils
    {
        /// <summary>
        /// 枚举转为字典，名称到值
        /// </summary>
        public static IDictionary<string, TValue> ToDictionary<TEnum, TValue>() where TEnum : struct, Enum
        {
            var dic = new Dictionary<string, TValue>();

            foreach (TEnum item in Enum.GetValues<TEnum>())
            {
                // For example, EQPStatus.Down gives 3 as ushort; enum members that share a value
                // yield the same name twice, and Add then throws.
                dic.Add(item.ToString(), (TValue)Convert.ChangeType(item, typeof(TValue)));
            }

            return dic;
        }
    }
}
