/*
 * Loads text assets compiled into the assembly as manifest resources: each public getter passes a
 * fixed resource name to ReadEmbeddedResource, which reads the whole stream as text.
 */
using System;
using System.IO;
using System.Reflection;

namespace MibeFen.Utilities
{
    public static class ScriptTemplates
    {
        private static string ReadEmbeddedResource(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            using var stream = assembly.GetManifestResourceStream(resourceName);
            if (stream == null)
            {
                // A missing resource yields a comment-style error string instead of null or an
                // exception, so callers always get text back.
                return $"// ERROR: Could not find embedded resource '{resourceName}'. Please ensure the Build Action is set to 'Embedded Resource'.";
            }
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }

        public static string GetDefaultAutopilotScript()
        {
            return ReadEmbeddedResource("MibeFen.Utilities.default_autopilot.txt");
        }

        public static string GetPremiumAutopilotScript()
        {
            return ReadEmbeddedResource("MibeFen.Utilities.premium_autopilot.txt");
        }

        public static string GetWelcomeHtmlTemplate()
        {
            return ReadEmbeddedResource("MibeFen.Utilities.Welcome.html");
        }
    }
}
