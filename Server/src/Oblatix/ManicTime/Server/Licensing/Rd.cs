/*
 * Returns a constant JSON document whose application object sets a release date and marks
 * overriding it as forbidden.
 */
using System.Reflection;

namespace Oblatix.ManicTime.Server.Licensing
{
    [Obfuscation(Exclude = false, Feature = "all", ApplyToMembers = true)]
    class Rd
    {
        public string G()
        {
            // Built from concatenated literals, so every call yields the same text.
            return "{\"application\":" + "{\"_releaseDateAllowOverride\":\"forbid\"," + "\"releaseDate\":" + "\"2024-03-01\"}}";
        }
    }
}
