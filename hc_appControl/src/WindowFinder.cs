/*
 * Declares an empty WindowFinder class with no members.
 */
namespace hc_appControl
{
    public class WindowFinder
    {
    }
}
