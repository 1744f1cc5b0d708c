/*
 * Declares two callback delegate types, one without parameters and one taking an object array,
 * plus a two-valued On/Off state.
 */
namespace ECHostApp
{
    public delegate void InvokeDelegate();
    public delegate void InvokeDelegateUpdate(object[] param);

    public enum SettingsState
    {
        On,
        Off
    }
}
