// Stands in for the event callback of the AV engine's COM type library: the engine reports each
// event with its numeric kind and its JSON text.
namespace EpagManagerLib
{
    public delegate void EpagEventHandler(uint nType, string bsData);
}
