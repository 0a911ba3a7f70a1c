// Stand-in for the vendor's PLC library PLCAP: the user roles and user change modes of the WMX PLC device.
namespace PLCAP
{
    public static class Module1
    {
        public enum _User
        {
            Operator = 0,
            Engineer = 1,
            Administrator = 2
        }

        public enum UserChageMode
        {
            Manual = 0,
            Auto = 1
        }
    }
}
