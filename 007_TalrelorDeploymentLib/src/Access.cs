/*
 * Registry access-mask bits that DepRegistryKey combines for its native calls: read and write
 * rights, and the flags that choose the 32-bit or 64-bit registry view.
 */
namespace Talrelor.Deployment.Lib
{
    /// <summary>
    /// KEY_READ, KEY_WRITE, KEY_WOW64_32KEY and KEY_WOW64_64KEY.
    /// </summary>
    public enum Access
    {
        Read = 0x20019,
        Write = 0x20006,
        Key64Key = 0x0100,
        Key32Key = 0x0200
    }
}
