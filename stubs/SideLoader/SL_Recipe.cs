// Stand-in for one of SideLoader's XML templates.

namespace SideLoader
{
    public class SL_Recipe
    {
        public string UID;
        public int ResultItemID;
    }
}
