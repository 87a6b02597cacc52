/*
 * Each property read loads a new Icon from the manifest resource
 * HDDActivity.Properties.<name>.ico, so repeated reads return separate instances and the caller
 * owns each one.
 */
using System.Drawing;
using System.Reflection;

namespace HddActivity.Properties
{
    // The tray icons, embedded from Properties\Busy.ico and Properties\Idle.ico.
    internal static class Resources
    {
        internal static Icon Busy
        {
            get { return loadIcon("Busy"); }
        }

        internal static Icon Idle
        {
            get { return loadIcon("Idle"); }
        }

        private static Icon loadIcon(string name)
        {
            return new Icon(Assembly.GetExecutingAssembly().GetManifestResourceStream("HDDActivity.Properties." + name + ".ico"));
        }
    }
}
