/*
 * A static, process-wide help path that any code can set and read.
 */
namespace Draberix.Help
{
    public static class WebHelp
    {
        public static string Path { get; set; }
    }
}
