/*
 * Declares an empty internal class with no members.
 */
using System.Management;

namespace Wiper.classes.USB
{
    internal class UsbDevice
    {
    }
}
