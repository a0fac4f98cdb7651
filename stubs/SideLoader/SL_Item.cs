namespace SideLoader
{
    // Stand-in for one of SideLoader's XML templates.
    public class SL_Item
    {
        public int ItemID;
        public string Name;
    }
}
