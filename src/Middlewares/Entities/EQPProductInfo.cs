/*
 * Carries one unit change event: the event type name, the unit and cell numbers, and the device's
 * extra strings.
 */
namespace Garretor.Middleware.Entities
{
    /// <summary>
    /// Unit/Cell上的产品改变信息
    /// </summary>
    public class EQPProductInfo
    {
        public string EventType { get; set; }

        public int UnitNo { get; set; }

        public int CellNo { get; set; }

        public string[] ExtraInfo { get; set; }
    }
}
