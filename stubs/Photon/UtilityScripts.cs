// Stand-in for the namespace Photon.Pun.UtilityScripts: src/ imports it but uses nothing from it.
namespace Photon.Pun.UtilityScripts
{
    // A namespace exists only while it holds a type.
    internal static class UtilityScriptsNamespace
    {
    }
}
