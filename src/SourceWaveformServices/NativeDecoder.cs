/*
 * A concrete decoder that passes its id to the base class and defers all disposal work to it.
 */
using System.Runtime.ExceptionServices;

internal class NativeDecoder : NativeDecoderBase
{
    public NativeDecoder(int id) : base(id)
    {
    }

    [HandleProcessCorruptedStateExceptions]
    protected override void DisposeCore(bool disposing)
    {
        base.DisposeCore(disposing);
    }
}
