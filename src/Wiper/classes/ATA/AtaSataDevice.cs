/*
 * Declares an empty internal class with no members.
 */
using System.Management;

namespace Wiper.classes.ATA
{
    internal class AtaSataDevice
    {
    }
}
