/*
 * Empty fault details that name why an entity call failed.
 */
using System.Runtime.Serialization;

namespace MinoTia.EIS.FaultContracts
{
    [DataContract]
    public class IdentifierMustBeUnique
    {
    }

    [DataContract]
    public class EntityIdentifierDoesNotExist
    {
    }
}
