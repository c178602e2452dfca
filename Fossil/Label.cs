namespace Fossil
{
    /// <summary>
    /// Marks a position in the stream a branch can jump to
    /// </summary>
    public sealed class Label
    {
        /// <summary>
        /// Has no state, so two labels differ only by reference identity.
        /// </summary>
        public Label() { }
    }

    /// <summary>
    /// Places Label at this point in the instruction stream.
    /// </summary>
    sealed class FossilMarkLabel : IFossilInstruction
    {
        internal Label Label;

        internal FossilMarkLabel(Label l)
        {
            Label = l;
        }
    }
}
