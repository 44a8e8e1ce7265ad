/*
 * Declares Direction and Category enums for traversal direction and media category.
 */
namespace Imaging;

public enum Direction : int { Forward=0, Backward=1 }

public enum Category : byte { Unknown=0, UnknownAlt=1, Image=2, ImageAlt=3, Video=4, VideoAlt=5, Document=6, DocumentAlt=7 }
