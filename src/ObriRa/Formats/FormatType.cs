/*
 * Declares format categories, where Photos aliases Pictures and DiskImages aliases Other.
 */
namespace ObriRa.Formats;

public enum FormatType : int { Custom=0, Pictures=1, Video=2, Audio=3, Documents=4, Other=5, Photos=Pictures, DiskImages=Other }
