namespace SideLoader
{
    // Stand-in for one of SideLoader's XML templates.
    public class SL_Recipe
    {
        public string UID;
        public int ResultItemID;
    }
}
