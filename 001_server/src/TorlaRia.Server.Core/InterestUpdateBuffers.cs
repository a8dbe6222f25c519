/*
 * Three reusable id lists that Clear empties together while keeping their capacity.
 */
namespace TorlaRia.Server.Core;

public sealed class InterestUpdateBuffers
{
    public readonly List<uint> Entered = new(128);
    public readonly List<uint> Left = new(128);
    public readonly List<uint> Relevant = new(640);

    public void Clear()
    {
        Entered.Clear();
        Left.Clear();
        Relevant.Clear();
    }
}
