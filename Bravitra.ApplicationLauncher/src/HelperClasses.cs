/*
 * Declares an internal class whose only member is an empty constructor.
 */
namespace Bravitra.ApplicationLauncher;


internal class HelperClasses
{
    public HelperClasses() {

    }
}
