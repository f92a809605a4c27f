// Stands in for the creatable coclass of the AV engine's policy manager.
namespace EpagManagerLib
{
    public class EpagManagerClass : EpagManager
    {
    }
}
