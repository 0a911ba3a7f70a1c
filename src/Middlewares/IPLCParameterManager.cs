namespace Garretor.Middleware
{
    /// <summary>
    /// 按字段名称读写Unit上Cell的数据
    /// </summary>
    public interface IPLCParameterManager<TObject> where TObject : struct
    {
        /// <summary>
        /// 按字段名称（不区分大小写）读取
        /// </summary>
        TValue Getter<TValue>(string ParameterName);

        /// <summary>
        /// 按字段名称（不区分大小写）写入，可链式调用
        /// </summary>
        IPLCParameterManager<TObject> Setter<TValue>(string ParameterName, TValue ParameterValue);
    }
}
