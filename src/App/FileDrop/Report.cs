/*
 * Declares Report, an Archive.Leaf carrying text metadata fields, a count and a list of segments.
 */
namespace App.FileDrop;

public class Report : Archive.Leaf {
    public string Title;
    public string Author;
    public string Summary;
    public string Notes;
    public string Source;
    public int Count;
    public System.Collections.Generic.List<App.Core.Segment> Chunks;
}
