/*
 * Declares Leaf, which adds an integer id, a depth and a long key to EntryFlags.
 */
namespace Archive;

public class Leaf : App.Views.EntryFlags {
    public int Id;
    public int Depth;
    public long Key;
}
