// Stands in for the creatable coclass of the AV engine's test manager.
namespace EpagManagerLib
{
    public class EpagTestManagerClass : EpagTestManager
    {
    }
}
