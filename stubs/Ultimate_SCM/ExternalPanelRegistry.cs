// Stand-in for the Ultimate SCM mod (another mod, not on these machines): its registry of other mods' panels,
// which lists the panel command it is given.
using System;
using System.Reflection;

namespace UltimateSCM
{
    public static class ExternalPanelRegistry
    {
        public static void Register(string command, bool adminOnly, Assembly owner)
        {
            Console.WriteLine("[Ultimate SCM] Panel listed: " + command + (adminOnly ? " (admins only)" : "") + " from " + owner.GetName().Name + ".");
        }
    }
}
