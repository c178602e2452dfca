namespace Fossil
{
    /// <summary>
    /// An entry of the buffered instruction stream
    /// </summary>
    interface IFossilInstruction
    {
    }
}
