/*
 * An empty instruction whose object identity marks an insertion position.
 */
using System.Reflection.Emit;

namespace Fossil
{
    public sealed class SeekPoint : IFossilInstruction
    {
        public SeekPoint()
        {
        }
    }
}
