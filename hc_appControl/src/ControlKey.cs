/*
 * Declares ControlKey, an empty class whose constructor does nothing.
 */
using System.Windows.Automation;
using hc_appControl.Interface;

namespace hc_appControl
{
    public class ControlKey
    {
        public ControlKey()
        {

        }
    }
}
