// Stand-in for one of SideLoader's XML templates.

namespace SideLoader
{
    public class SL_Item
    {
        public int ItemID;
        public string Name;
    }
}
