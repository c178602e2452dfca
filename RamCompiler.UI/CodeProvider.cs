/*
 * Process-wide holder for the program text that every view reads.
 */
namespace RamCompiler.UI
{
    static class CodeProvider
    {
        public static string Code = "";
    }
}
