/*
 * Windows message and power-broadcast codes, sent or compared as raw integers.
 */
namespace BelneTec
{
    public enum WindowMessage
    {
        BROADCAST_QUERY_DENY = 0x424d5144,
        PBT_APMQUERYSUSPEND = 0,
        WM_POWERBROADCAST = 0x218,
        WM_SETTEXT = 12
    }
}
