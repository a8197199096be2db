/*
 * Plain data for one sticker: an id, a display name, a group and a width and height.
 */
namespace ImageViewer
{
    internal sealed class StickerDef
    {
        public string Id;
        public string Name;
        public string Group;
        public double W, H;

        public StickerDef(string id, string name, string group, double w, double h)
        {
            Id = id; Name = name; Group = group; W = w; H = h;
        }
    }
}
