/*
 * Empty per-session data for the module, with no fields to store.
 */
namespace Celeste.Mod.evmeTor
{
    public class evmeTorModuleSession : EverestModuleSession
    {
        public evmeTorModuleSession() { }
    }
}
