namespace Garretor.Middleware.Entities
{
    /// <summary>
    /// Job数据标记：实现此接口的结构体从数据索引0开始存放，其它结构体从100开始
    /// </summary>
    public interface IJobInfo
    {
    }
}
