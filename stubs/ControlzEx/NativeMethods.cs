// Stand-in for ControlzEx.Standard's native method holder: the code only names the ControlzEx.Standard namespace.
namespace ControlzEx.Standard
{
    public static class NativeMethods
    {
    }
}
