/*
 * Registers a console command with an optional external panel assembly through reflection, so
 * there is no compile-time dependency on it. Returns false whenever that assembly, its registry
 * type or a Register(string, bool, Assembly) method is absent, or the call throws.
 */
using System;
using System.Linq;
using System.Reflection;

public static class SCMPanel
{
    /// <summary>
    /// An empty or whitespace command throws before the try block, so only that error reaches the
    /// caller. The command is trimmed and sent along with the assembly that contains SCMPanel.
    /// </summary>
    public static bool Register(string Command, bool AdminOnly = false)
    {
        if (string.IsNullOrWhiteSpace(Command))
        {
            throw new ArgumentException("Panel command cannot be empty.", "Command");
        }

        try
        {
            Assembly scm = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(a => string.Equals(a.GetName().Name, "Ultimate_SCM", StringComparison.OrdinalIgnoreCase));
            if (scm == null)
            {
                return false;
            }

            Type registry = scm.GetType("UltimateSCM.ExternalPanelRegistry", false, false);
            if (registry == null)
            {
                return false;
            }

            MethodInfo register = registry.GetMethod(
                "Register",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static,
                null,
                new Type[] { typeof(string), typeof(bool), typeof(Assembly) },
                null);
            if (register == null)
            {
                return false;
            }

            register.Invoke(null, new object[] { Command.Trim(), AdminOnly, typeof(SCMPanel).Assembly });
            return true;
        }
        catch
        {
            return false;
        }
    }
}
