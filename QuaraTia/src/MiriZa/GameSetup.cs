/*
 * Holds a module-creation hook whose body is empty, so calling it does nothing.
 */
namespace MiriZa
{
    internal static class GameSetup
    {
        public static void OnModuleCreated()
        {
        }
    }
}
