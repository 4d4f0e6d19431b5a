/*
 * Declares an empty internal class with no members.
 */
using System.Management;

namespace Wiper.classes
{
    internal class StorageQuery
    {
    }
}
