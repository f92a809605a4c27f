// Stands in for the info callback of the AV engine's COM type library: the engine asks its host
// a question and reads the host's answer from the out argument.
namespace EpagManagerLib
{
    public delegate void EpagInfoEventHandler(uint nType, string bsIn, out string pbsOut);
}
